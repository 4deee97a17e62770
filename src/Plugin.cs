/*
 * The BepInEx entry point. Awake stores the logger and the assets folder and registers the English
 * names. It then waits for Jötunn's vanilla prefabs before building the statues, and applies every
 * Harmony patch in the assembly. Every player must have the mod, with versions matching up to the
 * minor number.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using BepInEx.Logging;
using System;
using System.IO;
using System.Reflection;

namespace PotatoPets;

[BepInPlugin(Id, "PotatoPets", Version)]
[BepInDependency(Jotunn.Main.ModGuid)]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
public class Plugin : BaseUnityPlugin
{
    public const string Id = "potato.pets";
    public const string Version = "1.0.0";

    internal const bool TestBuild = false;
    internal const string Tag = "[PotatoPets]";
    internal static ManualLogSource Log;

    private void Awake()
    {
        Log = Logger;
        // Info.Location is the plugin DLL, so assets are read from an "assets" folder next to it.
        Assets.Dir = Path.Combine(Path.GetDirectoryName(Info.Location), "assets");

        AddTranslations();

        // The pieces need vanilla prefabs and materials: wait for Jotunn to have them
        PrefabManager.OnVanillaPrefabsAvailable += AddPieces;

        // PatchAll finds the HarmonyPatch classes of ShipSteady.cs.
        new Harmony(Id).PatchAll(Assembly.GetExecutingAssembly());
    }

    internal static void Debug(string message) { }

    private static void AddPieces()
    {
        // Unsubscribing first means the statues are built once, even if the event fires again.
        PrefabManager.OnVanillaPrefabsAvailable -= AddPieces;

        try
        {
            // A failure is logged instead of thrown, so it can't stop other handlers of the event.
            Statues.Create();
        }
        catch (Exception e)
        {
            Log.LogError("Statues not added: " + e);
        }
    }

    private static void AddTranslations()
    {
        CustomLocalization localization = LocalizationManager.Instance.GetLocalization();
        string english = "English";

        // These keys match the $ tokens used in the PieceConfig of Statues.
        localization.AddTranslation(ref english, new System.Collections.Generic.Dictionary<string, string>
        {
            { "potatopets_tab", "Potato Pets" },

            { "piece_potatopets_dog_brown", "Pancho the Brave" },
            { "piece_potatopets_dog_brown_description", "Pancho, carved in brown stone, sitting tall and fearless." },

            { "piece_potatopets_dog_cream", "Pepper the Vigilant" },
            { "piece_potatopets_dog_cream_description", "Pepper, carved in pale stone, keeping watch over the hall." },
        });
    }
}

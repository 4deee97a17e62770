/*
 * Stops statues carrying ShipSteady from wearing or breaking for lack of support on a ship. On
 * counts a statue as on a ship when a Ship is among its parents or its ZDO stores a non-empty ship
 * parent value. Two Harmony prefixes on WearNTear use that test: one skips damage that comes
 * without a hit, the other clears support wear before each wear update.
 */
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace PotatoPets;

// Marks a statue that is spared support damage while it stands on a ship
public sealed class ShipSteady : MonoBehaviour
{
    private static readonly int ShipParentKey = "ShipBuild_ParentUUID".GetStableHashCode();

    // On a ship - either under a Ship object or with a ship parent stored in its ZDO
    internal static bool On(WearNTear wear)
    {
        // Pieces without the ShipSteady component are never treated as on a ship.
        if (wear.GetComponent<ShipSteady>() == null) return false;
        if (wear.GetComponentInParent<Ship>() != null) return true;
        ZNetView nview = wear.GetComponent<ZNetView>();
        // The ZDO is read only when a valid network view exists; an empty or absent value means no
        // ship.
        return nview != null && nview.IsValid() && !string.IsNullOrEmpty(nview.GetZDO().GetString(ShipParentKey, ""));
    }
}

// Damage that comes without a hit (missing support) is skipped for a statue on a ship;
// hits from weapons and tools still go through
[HarmonyPatch(typeof(WearNTear), nameof(WearNTear.ApplyDamage))]
internal static class ShipWear
{
    /// <summary>
    /// Priority.First runs this prefix before other mods' prefixes on ApplyDamage.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(WearNTear __instance, HitData hitData, ref bool __result)
    {
        // The original runs for any real hit, a null instance or a piece that isn't on a ship.
        if (hitData != null || __instance == null || !ShipSteady.On(__instance)) return true;

        // Setting the result to false and returning false skips ApplyDamage and reports that no
        // damage was done.
        __result = false;
        return false;
    }
}

// A statue on a ship doesn't wear for lack of support
[HarmonyPatch(typeof(WearNTear), nameof(WearNTear.UpdateWear))]
internal static class ShipSupportOff
{
    /// <summary>
    /// Priority.Last runs this after other prefixes, so the flag is cleared just before UpdateWear
    /// itself.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    private static void Prefix(WearNTear __instance)
    {
        if (__instance != null && __instance.m_noSupportWear && ShipSteady.On(__instance)) __instance.m_noSupportWear = false;
    }
}

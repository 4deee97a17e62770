// PotatoPets' jobs, run through Plugin and ZNetScene as the example starts them, and their branches.
// The engine's state is static, so the tests run one at a time.
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using PotatoPets;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PluginTests
{
    // BepInEx loads the plugin and the game loads its prefabs; returns the statues built
    private static GameObject[] Start(bool headless = false)
    {
        // Batch mode stands for a headless server, in which the plugin skips loading texture maps
        // and drawing icons, as the headless test checks.
        Application.isBatchMode = headless;
        // The piece list is static and outlives each test, so it is emptied first; otherwise
        // statues from an earlier Start would be counted again.
        PieceManager.Instance.Pieces.Clear();
        // Adding the Plugin component is what makes it load, and that load sets Assets.Dir back to
        // the assembly's assets folder, undoing any earlier AssetsWithout.
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        // The statues are built only once a ZNetScene appears, so this must come after the plugin
        // has loaded.
        new GameObject("_NetScene").AddComponent<ZNetScene>();
        return PieceManager.Instance.Pieces.Select(p => p.PiecePrefab).ToArray();
    }

    private static string Printed(Action action)
    {
        TextWriter console = Console.Out;
        StringWriter printed = new StringWriter();
        Console.SetOut(printed);
        // Console.Out is restored even when the action throws, so a failed assertion inside it
        // doesn't leave later output captured.
        try { action(); } finally { Console.SetOut(console); }
        return printed.ToString();
    }

    // Points Assets.Dir at a copy of the assets without the named files
    private static void AssetsWithout(params string[] files)
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        // Every other file is copied by name into the fresh temporary folder, so tests can delete
        // or overwrite assets there without touching the real folder.
        foreach (string file in Directory.GetFiles(Assets.Dir).Where(f => !files.Contains(Path.GetFileName(f)))) File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
        Assets.Dir = dir;
    }

    /// <summary>
    /// A statue has a single rendered model, so the first MeshRenderer found among its children
    /// carries its material.
    /// </summary>
    private static Material MaterialOf(GameObject go) => go.GetComponentsInChildren<MeshRenderer>()[0].sharedMaterial;

    [Fact]
    public void LoadingSetsTheAssetsFolderAndPatchesWear()
    {
        Start();
        Assert.Equal(Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "assets"), Assets.Dir);
        // Both wear methods must carry a Harmony prefix, since the ship test depends on those
        // prefixes to spare statues.
        Assert.NotEmpty(Harmony.GetPatchInfo(AccessTools.Method(typeof(WearNTear), "ApplyDamage")).Prefixes);
        Assert.NotEmpty(Harmony.GetPatchInfo(AccessTools.Method(typeof(WearNTear), "UpdateWear")).Prefixes);
    }

    [Fact]
    public void TextsResolveToEnglish()
    {
        Start();
        string[] keys = { "potatopets_tab", "piece_potatopets_dog_brown", "piece_potatopets_dog_cream", "piece_potatopets_dog_cream_description" };
        Assert.Equal(new[] { "Potato Pets", "Pancho the Brave", "Pepper the Vigilant", "Pepper, carved in pale stone, keeping watch over the hall." },
            keys.Select(key => LocalizationManager.Instance.TryTranslate("$" + key)));
    }

    [Fact]
    public void StatuesAreBuiltOnceFromTheStrippedPillar()
    {
        Start();
        // A second announcement must not add the statues again; the list below still holds exactly
        // two.
        new GameObject("_NetScene").AddComponent<ZNetScene>(); // Announced again
        Assert.Equal(new[] { "PotatoPets_DogBrown", "PotatoPets_DogCream" }, PieceManager.Instance.Pieces.Select(p => p.PiecePrefab.name));

        var custom = PieceManager.Instance.Pieces[1];
        GameObject go = custom.PiecePrefab;
        // The prefab is expected to have exactly one child, named "New", which in turn has exactly
        // one child holding the model.
        Transform shown = Assert.Single(go.transform.Cast<Transform>()), model = Assert.Single(shown.Cast<Transform>());
        Assert.Equal(("New", "model", "potato_dog_cream"), (shown.gameObject.name, model.gameObject.name, MaterialOf(go).name));
        // The pillar's own colliders and LOD group must be gone, leaving the model's convex mesh
        // collider as the only one.
        Assert.Empty(go.GetComponents<Collider>());
        Assert.Null(go.GetComponent<LODGroup>());
        MeshCollider collider = model.GetComponent<MeshCollider>();
        Assert.True(collider.convex);
        // The collider must share the rendered mesh, so the statue collides with the same shape
        // that is drawn.
        Assert.Same(model.GetComponent<MeshFilter>().sharedMesh, collider.sharedMesh);

        WearNTear wear = go.GetComponent<WearNTear>();
        Assert.All(new[] { wear.m_new, wear.m_worn, wear.m_broken }, state => Assert.Same(shown.gameObject, state));
        // The centre-of-mass height is rounded to three places so that float noise doesn't fail
        // the comparison.
        Assert.Equal((0.6f, WearNTear.MaterialType.Iron), (MathF.Round(wear.m_comOffset.y, 3), wear.m_materialType));
        RequirementConfig cost = custom.Config.Requirements.Single();
        Assert.Equal(("Hammer", "$potatopets_tab", "piece_stonecutter", "Stone", 20), (custom.Config.PieceTable, custom.Config.Category, custom.Config.CraftingStation, cost.Item, cost.Amount));
    }

    [Fact]
    public void AForeignOrMissingMeshIsRefusedAndLeavesOutThatStatueOnly()
    {
        Start();
        Mesh mesh = Assets.LoadMesh("dog_cream");
        // The cream mesh has 24 vertices and 36 triangle indices, which is 12 triangles, and
        // reaches 1.2 in height.
        Assert.Equal((24, 36, 1.2f), (mesh.vertexCount, mesh.triangles.Length, mesh.bounds.max.y));
        AssetsWithout("dog_brown.mesh");
        // The assertion runs inside Printed so that the warning it causes is captured as well.
        Assert.Contains("Missing", Printed(() => Assert.Null(Assets.LoadMesh("dog_brown"))));
        PieceManager.Instance.Pieces.Clear();
        // With only the brown mesh missing, Create still builds the cream statue and skips the
        // brown one.
        Statues.Create();
        Assert.Equal("PotatoPets_DogCream", Assert.Single(PieceManager.Instance.Pieces).PiecePrefab.name);

        // A file holding only these four characters is refused as not being a model.
        File.WriteAllText(Path.Combine(Assets.Dir, "dog_brown.mesh"), "PTM2");
        Assert.Contains("isn't a model file", Printed(() => Assert.Null(Assets.LoadMesh("dog_brown"))));
        // Renaming every loaded stone_pillar makes the lookup by name fail, so Create reports it
        // instead of building anything.
        foreach (GameObject pillar in Resources.FindObjectsOfTypeAll<GameObject>().Where(o => o.name == "stone_pillar")) pillar.name = "gone";
        Assert.Contains("stone_pillar not found", Printed(Statues.Create));
    }

    [Fact]
    public void TheMaterialCopiesIronchestWithThePetsMaps()
    {
        Material material = null;
        Start();
        // With every asset present, building the look prints nothing at all.
        Assert.Equal("", Printed(() => material = new PieceLook("dog_brown", brightness: 1f, shine: 0f, valueNoise: 0f).Material));
        Assert.Equal((1f, 0f, 0f), (material.GetFloat("_Metallic"), material.GetFloat("_MetallicAlphaGloss"), material.GetFloat("_ValueNoise")));
        // The first pixel of the main texture must be exactly 120, 72, 40 in byte terms.
        Assert.Equal(new Color(120 / 255f, 72 / 255f, 40 / 255f), material.GetTexture("_MainTex").GetPixels()[0]);
        Assert.Equal(("dog_brown_n", "dog_brown_m"), (material.GetTexture("_BumpMap").name, material.GetTexture("_MetallicTex").name));
    }

    [Fact]
    public void TheMaterialFallsBackAndWarnsOnMissingOrBrokenMaps()
    {
        Material material = null;
        Start();
        // Renaming every ironchest material forces the fallback, while the two file changes below
        // cover a missing map and an unreadable one.
        foreach (Material chest in Resources.FindObjectsOfTypeAll<Material>().Where(m => m.name == "ironchest")) chest.name = "gone";
        AssetsWithout("dog_brown_n.png");
        File.WriteAllText(Path.Combine(Assets.Dir, "dog_brown_m.png"), "not a picture");
        string printed = Printed(() => material = new PieceLook("dog_brown", 1f, 0f).Material);
        Assert.All(new[] { "ironchest wasn't found", "Missing", "Couldn't read" }, warning => Assert.Contains(warning, printed));
        // The casts use Unity's object truthiness: the main texture survives, while the missing
        // normal map and the unreadable metallic map are left unset.
        Assert.Equal((true, false, false), ((bool)material.GetTexture("_MainTex"), (bool)material.GetTexture("_BumpMap"), (bool)material.GetTexture("_MetallicTex")));
    }

    [Fact]
    public void EachStatueGetsAnIconDrawnFromItsMesh()
    {
        foreach (GameObject go in Start())
        {
            Texture2D icon = go.GetComponent<Piece>().m_icon.texture;
            Color[] pixels = icon.GetPixels();
            // Each icon is 128 by 128, and its corner is fully transparent.
            Assert.Equal((128, 128, 0f), (icon.width, icon.height, pixels[0].a));
            // The centre pixel's red channel matches the main texture's first pixel to three
            // decimals.
            Assert.Equal(MaterialOf(go).GetTexture("_MainTex").GetPixels()[0].r, pixels[64 * 128 + 64].r, 3);
            // Fitting scales the longer side of the crop to 118 pixels, so 118 rows of the middle
            // column are opaque.
            Assert.Equal(118, Enumerable.Range(0, 128).Count(y => pixels[y * 128 + 64].a > 0.5f)); // The box is taller than wide
        }
    }

    [Fact]
    public void FittingScalesTheCropAndFailedDrawingsGiveNoIcon()
    {
        // A 100 by 50 crop: scale 1.18, so 118 by 59 pixels at offsets 5 and 34.5
        Texture2D render = new Texture2D(200, 100, TextureFormat.RGBA32, false);
        Color[] source = new Color[200 * 100];
        // The white block covers x 50 to 149 and y 20 to 69. The rest stays at default Color,
        // whose alpha is 0.
        for (int y = 20; y < 70; y++) for (int x = 50; x < 150; x++) source[y * 200 + x] = Color.white;
        render.SetPixels(source);
        Color[] icon = PieceIcons.Fitted(render);
        // The middle row is opaque from column 5 through 122, which is 118 columns.
        Assert.Equal(Enumerable.Range(5, 118), Enumerable.Range(0, 128).Where(x => icon[64 * 128 + x].a > 0.5f));
        // The height lands on a half-pixel offset, so the edge pixels are partly covered and the
        // alpha is summed; it must total 59.
        Assert.Equal(59f, Enumerable.Range(0, 128).Sum(y => icon[y * 128 + 64].a), 3);

        // A render with no opaque pixel has no crop, so every icon pixel stays clear.
        Assert.All(PieceIcons.Fitted(new Texture2D(8, 8, TextureFormat.RGBA32, false)), c => Assert.Equal(0f, c.a));
        // An object with no mesh gives no drawing, and Draw returns null.
        Assert.Null(PieceIcons.Draw("empty", new GameObject("empty"), Quaternion.identity));
    }

    [Fact]
    public void AHeadlessServerLoadsNoMapsAndDrawsNoIcons()
    {
        GameObject[] statues = Start(headless: true);
        Assert.NotEmpty(statues);
        foreach (GameObject go in statues)
        {
            Assert.All(new[] { "_MainTex", "_BumpMap", "_MetallicTex" }, map => Assert.Null(MaterialOf(go).GetTexture(map)));
            // With no icon drawn, the statue keeps the pillar's 64-pixel icon.
            Assert.Equal(64, go.GetComponent<Piece>().m_icon.texture.width); // stone_pillar's icon
        }
    }

    [Fact]
    public void OnlyStatuesOnAShipAreSparedSupportDamage()
    {
        GameObject statue = Start()[0];
        GameObject ship = new GameObject("ship");
        ship.AddComponent<Ship>();
        ship.transform.position = new Vector3(0f, 1f, 0f);
        // Each placed copy sits at height 3, above the ship at height 1. It is marked as on a ship
        // either by being parented to the ship or by a ship-parent id written to its ZDO.
        WearNTear Place(GameObject prefab, Transform parent, string shipParent = null)
        {
            GameObject placed = UnityEngine.Object.Instantiate(prefab);
            placed.transform.SetParent(parent, false);
            placed.transform.position = new Vector3(0f, 3f, 0f);
            if (shipParent != null) placed.GetComponent<ZNetView>().GetZDO().Set("ShipBuild_ParentUUID".GetStableHashCode(), shipParent);
            return placed.GetComponent<WearNTear>();
        }

        foreach (WearNTear spared in new[] { Place(statue, ship.transform), Place(statue, null, "ship-1") })
        {
            // One wear update would break an unsupported piece, yet these spared statues survive
            // it.
            spared.UpdateWear(1f);
            // Damage without a hit is support damage and is refused, while the 10 from a real hit
            // lands and leaves 90 health.
            Assert.False(spared.ApplyDamage(10f, null));
            Assert.True(spared.ApplyDamage(10f, new HitData()));
            Assert.Equal(90f, spared.m_health);
        }
        // An empty ship parent, no ship at all, and a piece without ShipSteady on the ship
        foreach (WearNTear worn in new[] { Place(statue, null, ""), Place(statue, null), Place(PrefabManager.Cache.GetPrefab<GameObject>("stone_pillar"), ship.transform) })
        {
            worn.UpdateWear(1f);
            // Unity's truthiness turns false once the piece has been destroyed.
            Assert.False(worn); // Broken for lack of support
        }
    }
}

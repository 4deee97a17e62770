// The start: plays BepInEx loading PotatoPets, then the game loading its prefabs and running a ship.
// `dotnet run --project example` starts a client, `-- -batchmode` a dedicated server.
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using PotatoPets;
using UnityEngine;
using Object = UnityEngine.Object;

// 1. BepInEx loads the plugin: AddComponent runs Plugin.Awake
new GameObject("BepInEx_Manager").AddComponent<Plugin>();
Console.WriteLine($"Loaded {Plugin.Id} {Plugin.Version} as a {(Application.isBatchMode ? "dedicated server" : "client")}; assets in {Assets.Dir}");
Console.WriteLine("Harmony patched " + string.Join(", ", Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name)));

// 2. The game loads its prefabs and Jötunn announces them
new GameObject("_NetScene").AddComponent<ZNetScene>();

// 3. The pieces in the hammer, their $ texts translated
string T(string word) => LocalizationManager.Instance.TryTranslate(word);
foreach (var custom in PieceManager.Instance.Pieces)
{
    GameObject prefab = custom.PiecePrefab;
    Piece piece = prefab.GetComponent<Piece>();
    WearNTear wear = prefab.GetComponent<WearNTear>();
    Mesh mesh = prefab.GetComponentsInChildren<MeshFilter>()[0].sharedMesh;
    Material material = prefab.GetComponentsInChildren<MeshRenderer>()[0].sharedMaterial;
    string textures = string.Join(", ", new[] { "_MainTex", "_BumpMap", "_MetallicTex", "_MetallicGlossMap" }.Where(p => material.GetTexture(p)));
    Console.WriteLine($"{prefab.name}: \"{T(piece.m_name)}\", {T(piece.m_description)}");
    Console.WriteLine($"  table {custom.Config.PieceTable}, tab \"{T(custom.Config.Category)}\", at {custom.Config.CraftingStation}, costs {string.Join(", ", custom.Config.Requirements.Select(r => r.Amount + " " + r.Item))}");
    Console.WriteLine($"  {mesh.vertexCount} vertices, {mesh.triangles.Length / 3} triangles, comOffset {wear.m_comOffset}, material type {wear.m_materialType}");
    Console.WriteLine($"  material {material.name} holding {(textures == "" ? "no textures" : textures)}; icon {piece.m_icon.texture.width}x{piece.m_icon.texture.height}");
    if (Application.isBatchMode) continue;
    File.WriteAllBytes(prefab.name + "_icon.png", piece.m_icon.texture.EncodeToPNG());
    Console.WriteLine($"  icon written to {prefab.name}_icon.png");
}
if (PieceManager.Instance.Pieces.Count == 0) return;

// 4. A ship at deck height: statues on it, with a ship parent in the ZDO, on the ground and in the air
GameObject statue = PieceManager.Instance.Pieces[0].PiecePrefab;
GameObject ship = new GameObject("ship");
ship.AddComponent<Ship>();
ship.transform.position = new Vector3(0f, 1f, 0f);
GameObject Place(GameObject prefab, Transform parent, float y)
{
    GameObject placed = Object.Instantiate(prefab);
    placed.transform.SetParent(parent, false);
    placed.transform.position = new Vector3(0f, y, 0f);
    return placed;
}
var placed = new[]
{
    ("statue on the ship", Place(statue, ship.transform, 1f)),
    ("statue whose ZDO holds a ship parent", Place(statue, null, 3f)),
    ("statue on the ground", Place(statue, null, 0f)),
    ("statue in the air", Place(statue, null, 3f)),
    ("stone_pillar on the ship", Place(PrefabManager.Cache.GetPrefab<GameObject>("stone_pillar"), ship.transform, 1f)),
};
placed[1].Item2.GetComponent<ZNetView>().GetZDO().Set("ShipBuild_ParentUUID".GetStableHashCode(), "ship-1");
foreach ((string what, GameObject go) in placed)
{
    WearNTear wear = go.GetComponent<WearNTear>();
    string Health() => wear ? $"health {wear.m_health}" : "broken";
    wear.UpdateWear(1f);
    string worn = Health();
    if (wear) wear.ApplyDamage(10f, null);
    string hitless = Health();
    if (wear) wear.ApplyDamage(10f, new HitData());
    Console.WriteLine($"{what}: {worn} after wear, {hitless} after damage without a hit, {Health()} after a hit");
}

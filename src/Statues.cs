/*
 * Builds each statue piece. Create calls Make once per pet and catches each failure, so one bad
 * statue doesn't stop the other. Make loads the mesh and clones stone_pillar through Jötunn,
 * priced in stone at the stonecutter. It strips the pillar's children, colliders and LOD group,
 * then puts the mesh under one child used for every wear state. Finally it adds ShipSteady, draws
 * the icon from the finished prefab and registers the piece.
 */
using System;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace PotatoPets;

// Pancho and Pepper, carved in stone, in the hammer's own tab. Every statue is its own prefab,
// cloned from the vanilla stone_pillar and given the mod's mesh, material and icon
internal static class Statues
{
    /// <summary>
    /// Prefab is the piece's prefab name, Model the base name of its mesh and texture files, Title
    /// the middle of its translation keys, and Stone its cost.
    /// </summary>
    private struct Pet
    {
        internal string Prefab;
        internal string Model;
        internal string Title;
        internal int Stone;
    }

    private static readonly Pet[] Pets =
    {
        new Pet { Prefab = "PotatoPets_DogBrown", Model = "dog_brown", Title = "dog_brown", Stone = 20 },
        new Pet { Prefab = "PotatoPets_DogCream", Model = "dog_cream", Title = "dog_cream", Stone = 20 },
    };

    internal static void Create()
    {
        foreach (Pet pet in Pets)
        {
            try { Make(pet); }
            catch (Exception e) { Plugin.Log.LogError(pet.Prefab + " not added: " + e); }
        }
    }

    private static void Make(Pet pet)
    {
        Mesh mesh = Assets.LoadMesh(pet.Model, 1f);
        if (!mesh) { Debug.LogWarning(Plugin.Tag + " The " + pet.Model + " model is missing; no " + pet.Prefab + "."); return; }

        // The vanilla stone pillar, stripped of its children and colliders below
        const string template = "stone_pillar";
        PieceConfig config = new PieceConfig
        {
            Name = "$piece_potatopets_" + pet.Title,
            Description = "$piece_potatopets_" + pet.Title + "_description",
            PieceTable = "Hammer",
            Category = "$potatopets_tab",
            CraftingStation = "piece_stonecutter",
            Requirements = new[] { new RequirementConfig("Stone", pet.Stone, 0, true) },
        };
        CustomPiece customPiece = new CustomPiece(pet.Prefab, template, config);

        GameObject go = customPiece.PiecePrefab;
        if (!go) { Debug.LogWarning(Plugin.Tag + " " + template + " not found; no " + pet.Prefab + "."); return; }

        PieceLook look = new PieceLook(pet.Model, brightness: 1f, shine: 0f, valueNoise: 0f);

        // ToList copies the children first, because destroying them while enumerating the
        // transform would skip some.
        foreach (Transform child in go.transform.Cast<Transform>().ToList()) UnityEngine.Object.DestroyImmediate(child.gameObject);
        // Only the statue's own mesh collider is left after this.
        foreach (Collider collider in go.GetComponents<Collider>()) UnityEngine.Object.DestroyImmediate(collider);

        // The top of the mesh, which sets the centre of mass halfway up; a top at 1.2 gives an
        // offset of 0.6.
        float height = mesh.bounds.max.y;

        GameObject model = new GameObject("New") { layer = go.layer };
        model.transform.SetParent(go.transform, false);

        GameObject rock = new GameObject("model") { layer = go.layer };
        rock.transform.SetParent(model.transform, false);
        rock.AddComponent<MeshFilter>().sharedMesh = mesh;
        rock.AddComponent<MeshRenderer>().sharedMaterial = look.Material;
        MeshCollider collision = rock.AddComponent<MeshCollider>();
        collision.sharedMesh = mesh;
        // Convex makes the collider a hull around the mesh rather than its exact triangles.
        collision.convex = true;

        WearNTear wear = go.GetComponent<WearNTear>();
        // New, worn and broken all show the same model, and the pillar's wet look and fragments
        // are cleared.
        if (wear) { wear.m_new = model; wear.m_worn = model; wear.m_broken = model; wear.m_wet = null; wear.m_fragmentRoots = null; wear.m_comOffset = new Vector3(0f, height / 2f, 0f); wear.m_materialType = WearNTear.MaterialType.Iron; }

        LODGroup lod = go.GetComponent<LODGroup>();
        if (lod) UnityEngine.Object.DestroyImmediate(lod); // The pillar's LOD group would point at renderers that are gone

        Piece piece = go.GetComponent<Piece>();
        // The statue gives no comfort and can be placed somewhere other than the ground.
        if (piece) { piece.m_comfort = 0; piece.m_groundOnly = false; }
        go.AddComponent<ShipSteady>(); // Spared support damage while on a ship

        if (piece)
        {
            // Drawn only after the model is in place; a null icon leaves the pillar's own icon.
            Sprite icon = PieceIcons.FromRenderers(pet.Prefab, go, Quaternion.Euler(10f, 30f, 0f));
            if (icon) piece.m_icon = icon;

            Plugin.Debug("Statue " + pet.Prefab + ": " + mesh.vertexCount + " vertices, " + mesh.triangles.Length / 3 + " triangles, height " + height.ToString("0.00") + " m, icon " + (bool)icon);
        }

        // Registered last, once the prefab is fully built.
        PieceManager.Instance.AddPiece(customPiece);
    }
}

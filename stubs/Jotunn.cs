/*
 * A small working replacement of the Jötunn modding library, with what PotatoPets calls. Its
 * RenderManager is a plain stand-in of a renderer: an unlit orthographic picture drawn in software.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using N = System.Numerics;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    // Which players must have the mod, and how closely their versions must match, when they connect
    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibility : Attribute
    {
        public readonly CompatibilityLevel EnforceModOnClients;
        public readonly VersionStrictness EnforceSameVersion;
        public NetworkCompatibility(CompatibilityLevel level, VersionStrictness strictness) { EnforceModOnClients = level; EnforceSameVersion = strictness; }
    }
}

namespace Jotunn.Configs
{
    // Where a piece is built from and what it costs
    public class PieceConfig
    {
        public string Name, Description, PieceTable, Category, CraftingStation;
        public RequirementConfig[] Requirements;
    }

    public class RequirementConfig
    {
        public string Item;
        public int Amount, AmountPerLevel;
        public bool Recover;
        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover) => (Item, Amount, AmountPerLevel, Recover) = (item, amount, amountPerLevel, recover);
    }
}

namespace Jotunn.Entities
{
    // A clone of the vanilla prefab baseName named name, its Piece given the config's texts; no prefab when baseName isn't found
    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public PieceConfig Config { get; }

        public CustomPiece(string name, string baseName, PieceConfig config)
        {
            Config = config;
            GameObject vanilla = Managers.PrefabManager.Cache.GetPrefab<GameObject>(baseName);
            if (!vanilla) return;
            PiecePrefab = UnityEngine.Object.Instantiate(vanilla);
            PiecePrefab.name = name;
            Piece piece = PiecePrefab.GetComponent<Piece>();
            piece.m_name = config.Name;
            piece.m_description = config.Description;
        }
    }

    public class CustomLocalization
    {
        internal readonly Dictionary<(string language, string key), string> Texts = new Dictionary<(string, string), string>();

        public void AddTranslation(ref string language, Dictionary<string, string> texts)
        {
            foreach (KeyValuePair<string, string> text in texts) Texts[(language, text.Key)] = text.Value;
        }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        // Raised when the game has loaded its prefabs
        public static event Action OnVanillaPrefabsAvailable;
        internal static void VanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        public static class Cache
        {
            // The first live object of that type and name, or null
            public static T GetPrefab<T>(string name) where T : UnityEngine.Object => Resources.FindObjectsOfTypeAll<T>().FirstOrDefault(o => o.name == name);
        }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        private readonly CustomLocalization localization = new CustomLocalization();

        public CustomLocalization GetLocalization() => localization;

        // The English text of a $ token, or the word as it is
        public string TryTranslate(string word) => word.StartsWith('$') && localization.Texts.TryGetValue(("English", word.Substring(1)), out string text) ? text : word;
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();
        public readonly List<CustomPiece> Pieces = new List<CustomPiece>(); // The pieces added, in order
        public void AddPiece(CustomPiece piece) => Pieces.Add(piece);
    }

    public class GUIManager
    {
        // A dedicated server has no screen
        public static bool IsHeadless() => Application.isBatchMode;
    }

    public class RenderManager
    {
        public static RenderManager Instance { get; } = new RenderManager();

        public class RenderRequest
        {
            public RenderRequest(GameObject target) { Target = target; }
            public GameObject Target { get; }
            public Quaternion Rotation = Quaternion.identity;
            public int Width = 128, Height = 128;
            public bool UseCache = true; // This renderer keeps no cache
        }

        // Every visible mesh under the target, turned by Rotation and seen along +Z without perspective,
        // fitted into Width by Height with a margin; each triangle in its _MainTex colour at its UV,
        // white without one, and transparent elsewhere. Null when nothing is visible
        public Sprite Render(RenderRequest request)
        {
            int w = request.Width, h = request.Height;
            Matrix4x4 turn = Matrix4x4.TRS(default, request.Rotation, new Vector3(1f, 1f, 1f));
            List<(N.Vector3 at, N.Vector2 uv, Texture2D texture)> corners = new List<(N.Vector3, N.Vector2, Texture2D)>();
            foreach (MeshRenderer renderer in request.Target.GetComponentsInChildren<MeshRenderer>())
            {
                Mesh mesh = renderer.GetComponent<MeshFilter>()?.sharedMesh;
                if (!renderer.enabled || !mesh) continue;
                Matrix4x4 m = turn * renderer.transform.localToWorldMatrix;
                Texture2D texture = renderer.sharedMaterial?.GetTexture("_MainTex");
                foreach (int i in mesh.triangles) corners.Add((m.MultiplyPoint3x4(mesh.vertices[i]), new N.Vector2(mesh.uv[i].x, mesh.uv[i].y), texture));
            }
            if (corners.Count == 0) return null;

            // Centred, and scaled to leave a sixteenth of the picture free at each side
            N.Vector3 min = corners.Select(c => c.at).Aggregate(N.Vector3.Min), max = corners.Select(c => c.at).Aggregate(N.Vector3.Max);
            float scale = MathF.Min(w * 0.875f / (max.X - min.X), h * 0.875f / (max.Y - min.Y));
            N.Vector3 Screen(N.Vector3 p) => (p - (min + max) / 2) * new N.Vector3(scale, scale, 1f) + new N.Vector3(w / 2f, h / 2f, 0f);

            Color[] pixels = new Color[w * h];
            float[] depth = Enumerable.Repeat(float.MaxValue, w * h).ToArray();
            for (int t = 0; t < corners.Count; t += 3)
            {
                N.Vector3 a = Screen(corners[t].at), b = Screen(corners[t + 1].at), c = Screen(corners[t + 2].at);
                N.Vector3 lo = N.Vector3.Min(a, N.Vector3.Min(b, c)), hi = N.Vector3.Max(a, N.Vector3.Max(b, c));
                float area = Edge(a, b, c);
                if (MathF.Abs(area) < 1e-6f) continue;
                for (int y = Math.Max(0, (int)lo.Y); y <= Math.Min(h - 1, (int)hi.Y); y++) for (int x = Math.Max(0, (int)lo.X); x <= Math.Min(w - 1, (int)hi.X); x++)
                {
                    // Each corner's weight at the pixel's centre; the nearest triangle (smallest z) wins
                    N.Vector3 p = new N.Vector3(x + 0.5f, y + 0.5f, 0f);
                    float wa = Edge(b, c, p) / area, wb = Edge(c, a, p) / area, wc = 1f - wa - wb, z = wa * a.Z + wb * b.Z + wc * c.Z;
                    if (wa < 0f || wb < 0f || wc < 0f || z >= depth[y * w + x]) continue;
                    depth[y * w + x] = z;
                    N.Vector2 uv = wa * corners[t].uv + wb * corners[t + 1].uv + wc * corners[t + 2].uv;
                    pixels[y * w + x] = corners[t].texture ? corners[t].texture.GetPixelBilinear(uv.X, uv.Y) : Color.white;
                }
            }

            Texture2D picture = new Texture2D(w, h, TextureFormat.RGBA32, false);
            picture.SetPixels(pixels);
            return Sprite.Create(picture, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f));
        }

        private static float Edge(N.Vector3 a, N.Vector3 b, N.Vector3 p) => (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);
    }
}

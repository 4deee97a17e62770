/*
 * A plain stand-in for the game's own classes that PotatoPets touches, ZNetScene making the vanilla
 * prefabs that the mod clones.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    // The same number for the same text on every run and machine, unlike string.GetHashCode
    public static int GetStableHashCode(this string text)
    {
        uint hash = 2166136261;
        foreach (char c in text) hash = (hash ^ c) * 16777619;
        return unchecked((int)hash);
    }
}

// What struck a piece; damage without a hit has none
public class HitData { }

// A ship; pieces built on it sit under it
public class Ship : MonoBehaviour { }

// A networked object's saved values, by hashed key
public class ZDO
{
    private readonly Dictionary<int, string> strings = new Dictionary<int, string>();
    public string GetString(int hash, string defaultValue) => strings.TryGetValue(hash, out string value) ? value : defaultValue;
    public void Set(int hash, string value) => strings[hash] = value;
}

// Gives each object it wakes on its own ZDO
public class ZNetView : MonoBehaviour
{
    private ZDO zdo;
    private void Awake() => zdo = new ZDO();
    public bool IsValid() => zdo != null;
    public ZDO GetZDO() => zdo;
}

public class Piece : MonoBehaviour
{
    public string m_name, m_description;
    public Sprite m_icon;
    public int m_comfort;
    public bool m_groundOnly;
}

// A piece's health and wear
public class WearNTear : MonoBehaviour
{
    public enum MaterialType { Wood, Stone, Iron, HardWood }

    public GameObject m_new, m_worn, m_broken, m_wet;
    public GameObject[] m_fragmentRoots;
    public Vector3 m_comOffset;
    public MaterialType m_materialType;
    public bool m_noSupportWear = true; // It wears when it stands without support
    public float m_health = 100f;

    // Lowers health and breaks the piece at 0; returns whether damage was done
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ApplyDamage(float damage, HitData hitData)
    {
        m_health -= damage;
        if (m_health <= 0f) Object.DestroyImmediate(gameObject);
        return damage > 0f;
    }

    // Support is the ground at y = 0; a piece above it takes damage of all its health, without a hit
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWear(float time)
    {
        if (m_noSupportWear && transform.position.y > 0f) ApplyDamage(m_health, null);
    }
}

// The game's networked prefabs: makes the vanilla ones PotatoPets uses, then has Jötunn announce them
public class ZNetScene : MonoBehaviour
{
    private void Awake()
    {
        GameObject pillar = new GameObject("stone_pillar");
        Piece piece = pillar.AddComponent<Piece>();
        piece.m_name = "$piece_stonepillar";
        piece.m_icon = Sprite.Create(new Texture2D(64, 64, TextureFormat.RGBA32, false), new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
        pillar.AddComponent<WearNTear>().m_materialType = WearNTear.MaterialType.Stone;
        pillar.AddComponent<ZNetView>();
        pillar.AddComponent<BoxCollider>();
        pillar.AddComponent<LODGroup>();
        // A 1 by 2 by 1 box for each wear state, corner i at (bit 0, bit 1 times 2, bit 2) of i
        Mesh box = new Mesh { name = "stone_pillar", vertices = new Vector3[8], uv = new Vector2[8], triangles = new[] { 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3, 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6 } };
        for (int i = 0; i < 8; i++) box.vertices[i] = new Vector3(i & 1, (i >> 1 & 1) * 2, i >> 2 & 1);
        foreach (string state in new[] { "new", "worn", "broken" })
        {
            GameObject child = new GameObject(state);
            child.transform.SetParent(pillar.transform, false);
            child.AddComponent<MeshFilter>().sharedMesh = box;
            child.AddComponent<MeshRenderer>();
            child.SetActive(state == "new");
        }

        new Material(Shader.Find("Custom/Piece")) { name = "ironchest" };
        Jotunn.Managers.PrefabManager.VanillaPrefabsAvailable();
    }
}

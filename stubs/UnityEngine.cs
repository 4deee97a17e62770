/*
 * A plain stand-in for the Unity engine, with what PotatoPets, its example and its tests call. Nothing
 * is drawn on a screen; the maths runs on System.Numerics and PNG files go through StbImageSharp and
 * StbImageWriteSharp.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using StbImageSharp;
using StbImageWriteSharp;
using N = System.Numerics;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    // Every engine object. A destroyed one equals null and is false, as in Unity
    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        private bool destroyed;
        public string name { get; set; }

        public Object() { Live.Add(this); }

        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) => a ? (bool)b && ReferenceEquals(a, b) : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => base.GetHashCode();

        // A GameObject leaves its parent and goes with its children; a component leaves its GameObject
        public static void DestroyImmediate(Object o)
        {
            if (o is GameObject go) go.transform.SetParent(null, false);
            else if (o is Component c) c.gameObject.components.Remove(c);
            o.Destroy();
        }

        internal virtual void Destroy() { destroyed = true; Live.Remove(this); }

        // A copy of the whole hierarchy, components copied member by member, then woken as in Unity
        public static GameObject Instantiate(GameObject original)
        {
            List<Component> made = new List<Component>();
            GameObject copy = Copy(original, made);
            copy.name = original.name + "(Clone)";
            // Every copied component is woken, even one on an inactive object; Unity runs Awake
            // only once an object is active in the hierarchy.
            made.ForEach(GameObject.Awake);
            return copy;
        }

        private static GameObject Copy(GameObject original, List<Component> made)
        {
            GameObject copy = new GameObject(original.name) { layer = original.layer };
            copy.SetActive(original.activeSelf);
            Transform from = original.transform, to = copy.transform;
            (to.localPosition, to.localRotation, to.localScale) = (from.localPosition, from.localRotation, from.localScale);
            foreach (Component component in original.components)
            {
                // Copying member by member means a clone shares the original's arrays and keeps
                // its references to objects in the original's hierarchy. Unity gives the clone its
                // own serialized arrays and points references inside the copied hierarchy at the
                // copies.
                Component clone = (Component)component.MemberwiseClone();
                clone.gameObject = copy;
                Live.Add(clone);
                copy.components.Add(clone);
                made.Add(clone);
            }
            foreach (Transform child in from) Copy(child.gameObject, made).transform.SetParent(to, false);
            return copy;
        }
    }

    public static class Resources
    {
        // Every object not yet destroyed, prefabs and assets included
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public int layer { get; set; }
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; }

        public GameObject(string name) { this.name = name; transform = new Transform { gameObject = this }; }

        public void SetActive(bool value) => activeSelf = value;

        // Adds the component and runs its Awake, as Unity does: this is how BepInEx starts a plugin
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            components.Add(component);
            // Awake runs here even when this object is inactive, unlike Unity, which waits until
            // the object becomes active.
            Awake(component);
            return component;
        }

        internal static void Awake(Component c) => c.GetType().GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(c, null);

        /// <summary>
        /// The Transform is not in the component list, so asking for a Transform here gives null,
        /// while Unity returns the object's transform.
        /// </summary>
        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() where T : Component => components.OfType<T>().ToArray();

        // Its own and its children's; below an inactive object only with includeInactive
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : Component => !includeInactive && !activeSelf ? new T[0]
            : GetComponents<T>().Concat(transform.Cast<Transform>().SelectMany(t => t.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();

        public T GetComponentInParent<T>() where T : Component => GetComponent<T>() ?? transform.parent?.gameObject.GetComponentInParent<T>();

        internal override void Destroy()
        {
            base.Destroy();
            transform.Destroy();
            components.ForEach(c => c.Destroy());
            foreach (Transform child in transform) child.gameObject.Destroy();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() where T : Component => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component { public bool enabled { get; set; } = true; }
    public class MonoBehaviour : Behaviour { }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Material sharedMaterial { get => sharedMaterials.FirstOrDefault(); set => sharedMaterials = new[] { value }; }
    }

    public class MeshRenderer : Renderer { }
    public class MeshFilter : Component { public Mesh sharedMesh { get; set; } }
    public class Collider : Component { }
    public class BoxCollider : Collider { }
    public class MeshCollider : Collider { public Mesh sharedMesh { get; set; } public bool convex { get; set; } }
    public class LODGroup : Component { }

    // Position, rotation and scale relative to the parent, and the children, in order
    public class Transform : Component, IEnumerable
    {
        private readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);

        // The local position, rotation and scale stay: every caller passes worldPositionStays false
        public void SetParent(Transform value, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = value;
            value?.children.Add(this);
        }

        public Vector3 position
        {
            get => localToWorldMatrix.GetColumn(3);
            set => localPosition = parent == null ? value : parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        private Matrix4x4 local => Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 localToWorldMatrix => parent == null ? local : parent.localToWorldMatrix * local;

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public IEnumerator GetEnumerator() => children.GetEnumerator();
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 operator *(Vector3 v, float f) => new Vector3(v.x * f, v.y * f, v.z * f);
        public static implicit operator N.Vector3(Vector3 v) => new N.Vector3(v.x, v.y, v.z);
        public static implicit operator Vector3(N.Vector3 v) => new Vector3(v.X, v.Y, v.Z);
        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public float magnitude => MathF.Sqrt(x * x + y * y + z * z + w * w);
        public static implicit operator Vector3(Vector4 v) => new Vector3(v.x, v.y, v.z);
    }

    public struct Quaternion
    {
        private N.Quaternion q;
        public static Quaternion identity => N.Quaternion.Identity;

        // Degrees, turning about z, then x, then y
        public static Quaternion Euler(float x, float y, float z) => N.Quaternion.CreateFromYawPitchRoll(y * MathF.PI / 180f, x * MathF.PI / 180f, z * MathF.PI / 180f);

        // Turns +z onto forward and +y as near to upwards as it can
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            // A zero forward, or one parallel to upwards, yields NaN components here; for a zero
            // forward Unity returns the identity instead.
            N.Vector3 z = N.Vector3.Normalize(forward), x = N.Vector3.Normalize(N.Vector3.Cross(upwards, z)), y = N.Vector3.Cross(z, x);
            return N.Quaternion.CreateFromRotationMatrix(new N.Matrix4x4(x.X, x.Y, x.Z, 0f, y.X, y.Y, y.Z, 0f, z.X, z.Y, z.Z, 0f, 0f, 0f, 0f, 1f));
        }

        public static implicit operator N.Quaternion(Quaternion r) => r.q;
        public static implicit operator Quaternion(N.Quaternion r) => new Quaternion { q = r };
    }

    // Unity's matrix works on column vectors; m holds its transpose for System.Numerics' row vectors
    public struct Matrix4x4
    {
        internal N.Matrix4x4 m;

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) => new Matrix4x4 { m = N.Matrix4x4.CreateScale(s) * N.Matrix4x4.CreateFromQuaternion(q) * N.Matrix4x4.CreateTranslation(pos) };
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new Matrix4x4 { m = b.m * a.m };
        public Matrix4x4 inverse { get { N.Matrix4x4.Invert(m, out N.Matrix4x4 i); return new Matrix4x4 { m = i }; } }
        public Vector4 GetColumn(int i) => new Vector4(m[i, 0], m[i, 1], m[i, 2], m[i, 3]);
        public Vector3 MultiplyPoint3x4(Vector3 point) => N.Vector3.Transform(point, m);
    }

    public static class Mathf
    {
        public static int Min(int a, int b) => Math.Min(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
        public static Color operator +(Color x, Color y) => new Color(x.r + y.r, x.g + y.g, x.b + y.b, x.a + y.a);
        public static Color operator *(Color c, float f) => new Color(c.r * f, c.g * f, c.b * f, c.a * f);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Bounds { public Vector3 min, max; }

    public class Mesh : Object
    {
        public Vector3[] vertices, normals;
        public Vector2[] uv;
        public int[] triangles;
        public Rendering.IndexFormat indexFormat;
        public Bounds bounds;
        public int vertexCount => vertices.Length;

        public void RecalculateTangents() { } // Nothing here draws normal maps

        public void RecalculateBounds()
        {
            N.Vector3 min = new N.Vector3(float.MaxValue), max = -min;
            foreach (Vector3 v in vertices) { min = N.Vector3.Min(min, v); max = N.Vector3.Max(max, v); }
            bounds = new Bounds { min = min, max = max };
        }
    }

    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Repeat }
    public enum FilterMode { Point }

    // A texture with real pixels, its rows from the bottom up as in Unity
    public class Texture2D : Object
    {
        private Color[] pixels;
        public int width { get; private set; }
        public int height { get; private set; }
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear = false) => Resize(width, height);

        internal void Resize(int w, int h) { width = w; height = h; pixels = new Color[w * h]; }
        public Color[] GetPixels() => (Color[])pixels.Clone();
        /// <summary>
        /// Unity requires exactly width times height colours. Here a shorter array fills only the
        /// first pixels and a longer one throws.
        /// </summary>
        public void SetPixels(Color[] colors) => colors.CopyTo(pixels, 0);
        public void Apply() { } // There is no graphics card to upload to

        // Blends the four pixels around (u, v), whose centres sit at (i + 0.5) / size; edge pixels extend outwards
        public Color GetPixelBilinear(float u, float v)
        {
            float x = u * width - 0.5f, y = v * height - 0.5f;
            int x0 = (int)MathF.Floor(x), y0 = (int)MathF.Floor(y);
            float fx = x - x0, fy = y - y0;
            // Coordinates past the edge are clamped whatever wrapMode says, unlike Unity, where
            // the default Repeat wraps them round to the other side.
            Color At(int i, int j) => pixels[Math.Clamp(j, 0, height - 1) * width + Math.Clamp(i, 0, width - 1)];
            return (At(x0, y0) * (1 - fx) + At(x0 + 1, y0) * fx) * (1 - fy) + (At(x0, y0 + 1) * (1 - fx) + At(x0 + 1, y0 + 1) * fx) * fy;
        }
    }

    public static class ImageConversion
    {
        // Takes the PNG's size and pixels; false, and the texture as it was, for data that isn't an image
        public static bool LoadImage(this Texture2D texture, byte[] data, bool markNonReadable = false)
        {
            ImageResult image;
            try { image = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            texture.Resize(image.Width, image.Height);
            Color[] pixels = new Color[image.Width * image.Height];
            for (int i = 0; i < pixels.Length; i++)
            {
                int at = FromTop(i, image.Width, image.Height) * 4;
                pixels[i] = new Color(image.Data[at] / 255f, image.Data[at + 1] / 255f, image.Data[at + 2] / 255f, image.Data[at + 3] / 255f);
            }
            texture.SetPixels(pixels);
            return true;
        }

        public static byte[] EncodeToPNG(this Texture2D texture)
        {
            Color[] pixels = texture.GetPixels();
            byte[] data = new byte[pixels.Length * 4];
            for (int i = 0; i < pixels.Length; i++)
            {
                Color c = pixels[FromTop(i, texture.width, texture.height)];
                int at = i * 4;
                (data[at], data[at + 1], data[at + 2], data[at + 3]) = (Byte(c.r), Byte(c.g), Byte(c.b), Byte(c.a));
            }
            using MemoryStream png = new MemoryStream();
            new ImageWriter().WritePng(data, texture.width, texture.height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, png);
            return png.ToArray();
        }

        // PNG rows run from the top: the index of pixel i counted from the other end
        private static int FromTop(int i, int width, int height) => (height - 1 - i / width) * width + i % width;
        private static byte Byte(float f) => (byte)Math.Clamp(MathF.Round(f * 255f), 0f, 255f);
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        /// <summary>
        /// The rect and pivot are dropped and only the texture is kept.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, string[]> Known = new Dictionary<string, string[]>
        {
            ["Standard"] = new[] { "_Color", "_MainTex", "_Metallic", "_GlossMapScale", "_BumpScale", "_BumpMap", "_MetallicGlossMap" },
            ["Custom/Piece"] = new[] { "_Color", "_MainTex", "_BumpMap", "_BumpScale", "_Metallic", "_MetallicTex", "_MetallicAlphaGloss", "_MetalColor", "_ValueNoise", "_ValueNoiseVertex" },
        };

        internal string[] properties;

        // The engine's Standard shader and the game's piece shader; null for any other name
        public static Shader Find(string name) => Known.TryGetValue(name, out string[] properties) ? new Shader { name = name, properties = properties } : null;
    }

    public class Material : Object
    {
        private readonly Shader shader;
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; name = source.name; values = new Dictionary<string, object>(source.values); }

        public bool HasProperty(string name) => shader.properties.Contains(name);
        public void SetFloat(string name, float value) => values[name] = value;
        /// <summary>
        /// An unset property reads 0 here, while a Unity material starts with its shader's default
        /// values.
        /// </summary>
        public float GetFloat(string name) => values.TryGetValue(name, out object value) ? (float)value : 0f;
        public void SetColor(string name, Color value) => values[name] = value;
        public void SetTexture(string name, Texture2D value) => values[name] = value;
        public Texture2D GetTexture(string name) => values.GetValueOrDefault(name) as Texture2D;
    }

    public static class Debug
    {
        public static void LogWarning(object message) => Console.WriteLine("[Warning: Unity] " + message);
    }

    public static class Application
    {
        // A dedicated server is started with -batchmode; tests may set it
        public static bool isBatchMode { get; set; } = Environment.GetCommandLineArgs().Contains("-batchmode");
    }
}

/*
 * Makes hammer-menu sprites for a piece. FromRenderers copies the prefab's visible meshes under a
 * temporary object. Draw has Jötunn's RenderManager render that object at 256 pixels. Fitted then
 * crops the result to its opaque pixels and scales it into a centred 128-pixel square. Every
 * failure returns null, so the caller keeps the icon it already has, and the temporary object is
 * always destroyed.
 */
using Jotunn.Managers;
using UnityEngine;

namespace PotatoPets;

// The hammer menu's pictures, drawn from the mod's own pieces
internal static class PieceIcons
{
    internal const int Size = 128;
    internal const int RenderSize = 256; // Rendered bigger and scaled down
    internal const int Fit = 118;        // Of the 128, keeping a few pixels to spare

    // The drawn object cropped to its visible pixels and scaled to fit the picture, centred
    internal static Color[] Fitted(Texture2D source)
    {
        // The edges start inverted so the first opaque pixel sets all four; right stays -1 when no
        // pixel is opaque.
        int left = source.width, right = -1, bottom = source.height, top = -1;
        Color[] pixels = source.GetPixels();

        // Pixels with alpha above 0.5 count as the object; GetPixels is row-major starting at the
        // bottom row.
        for (int y = 0; y < source.height; y++) for (int x = 0; x < source.width; x++) if (pixels[y * source.width + x].a > 0.5f)
        {
            left = Mathf.Min(left, x);
            right = Mathf.Max(right, x);
            bottom = Mathf.Min(bottom, y);
            top = Mathf.Max(top, y);
        }

        Color[] result = new Color[Size * Size];
        // A fully transparent render gives an all-transparent icon.
        if (right < 0) return result;

        float width = right - left + 1, height = top - bottom + 1;
        // The longer side of the crop fills Fit pixels; a 100 by 50 crop gives scale 1.18, so 118
        // by 59 pixels with offsets 5 and 34.5.
        float scale = Fit / Mathf.Max(width, height);
        float ox = (Size - width * scale) / 2, oy = (Size - height * scale) / 2;

        for (int y = 0; y < Size; y++) for (int x = 0; x < Size; x++)
        {
            // Maps the centre of each output pixel back into source pixel coordinates.
            float sx = left + (x + 0.5f - ox) / scale, sy = bottom + (y + 0.5f - oy) / scale;
            // Output pixels that map more than one source pixel beyond the crop stay transparent.
            if (sx < left - 1 || sy < bottom - 1 || sx > right + 1 || sy > top + 1) continue;
            // GetPixelBilinear takes coordinates from 0 to 1, hence the division by the source
            // size.
            result[y * Size + x] = source.GetPixelBilinear(sx / source.width, sy / source.height);
        }

        return result;
    }

    // The picture drawn from copies of the object's visible mesh renderers
    internal static Sprite FromRenderers(string name, GameObject root, Quaternion rotation)
    {
        if (GUIManager.IsHeadless() || root == null) return null;

        GameObject shot = new GameObject(name + "_icon");
        try
        {
            Matrix4x4 toRoot = root.transform.worldToLocalMatrix; // So nesting in the prefab doesn't change where pieces land
            int drawn = 0;

            foreach (MeshRenderer renderer in root.GetComponentsInChildren<MeshRenderer>(true))
            {
                // GetComponentsInChildren with true also returns renderers under inactive objects,
                // so Shows filters those out here.
                if (!renderer.enabled || !Shows(renderer.transform, root.transform)) continue;
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null) continue;

                // The renderer's transform relative to the root; its columns give position, the
                // forward and up axes for the rotation, and the axis lengths for the scale.
                Matrix4x4 local = toRoot * renderer.transform.localToWorldMatrix;

                GameObject part = new GameObject("part");
                part.transform.SetParent(shot.transform, false);
                part.transform.localPosition = local.GetColumn(3);
                part.transform.localRotation = Quaternion.LookRotation(local.GetColumn(2), local.GetColumn(1));
                part.transform.localScale = new Vector3(local.GetColumn(0).magnitude, local.GetColumn(1).magnitude, local.GetColumn(2).magnitude);

                part.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                part.AddComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials;
                drawn++;
            }

            Plugin.Debug("Icon " + name + ": " + drawn + " meshes");
            return drawn > 0 ? Draw(name, shot, rotation) : null;
        }
        finally
        {
            // Runs on return or exception alike, so the copies never stay in the scene; the sprite
            // is already rendered by then.
            Object.DestroyImmediate(shot);
        }
    }

    // Visible only if no object between it and the root is turned off
    private static bool Shows(Transform t, Transform root)
    {
        // Walks parents up to, but not including, the root, so the root's own active state isn't
        // checked.
        for (; t != null && t != root; t = t.parent) if (!t.gameObject.activeSelf) return false;
        return true;
    }

    // A piece's picture, drawn by Jotunn's render manager at the given angle, then fitted
    internal static Sprite Draw(string name, GameObject go, Quaternion rotation)
    {
        try
        {
            go.transform.position = new Vector3(0f, -5000f, 0f);
            // UseCache false makes every call render afresh.
            Sprite drawn = RenderManager.Instance.Render(new RenderManager.RenderRequest(go) { Rotation = rotation, Width = RenderSize, Height = RenderSize, UseCache = false });
            if (drawn == null || drawn.texture == null) { Debug.LogWarning(Plugin.Tag + " Icon " + name + " not drawn; using a borrowed one."); return null; }

            Texture2D output = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
            output.SetPixels(Fitted(drawn.texture));
            output.Apply();

            // The sprite covers the whole 128-pixel texture with its pivot at the centre.
            Sprite sprite = Sprite.Create(output, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f));
            sprite.name = name + "_icon";
            return sprite;
        }
        catch (System.Exception e)
        {
            Debug.LogWarning(Plugin.Tag + " Icon " + name + " not drawn: " + e.Message);
            return null;
        }
    }
}

/*
 * Builds a piece material by copying a vanilla material from Jötunn's prefab cache, or by making a
 * new one on a built-in shader if that material isn't found. It then overrides shader settings
 * only where the shader has the property. A headless server stops there. Otherwise colour, normal
 * and metallic PNGs named after the piece are loaded from the assets folder. A missing or
 * unreadable texture only logs a warning and leaves the template's texture in place.
 */
using System.IO;
using Jotunn.Managers;
using UnityEngine;

namespace PotatoPets;

// A material copied from a vanilla piece's material, with its settings adjusted and the
// mod's own textures from the assets folder
internal sealed class PieceLook
{
    internal readonly Material Material;

    /// <summary>
    /// A negative shine or valueNoise, or a null metalColor, leaves those properties as the
    /// template has them; Statues passes brightness 1, shine 0 and valueNoise 0, giving a white
    /// tint, zero gloss and zero noise.
    /// </summary>
    internal PieceLook(string name, float brightness, float shine, string templateName = "ironchest", Color? metalColor = null, float valueNoise = -1f)
    {
        Material template = PrefabManager.Cache.GetPrefab<Material>(templateName);
        // Copying leaves the cached template's shared material unchanged.
        Material = template ? new Material(template) : new Material(Shader.Find("Custom/Piece") ?? Shader.Find("Standard"));
        if (!template) Plugin.Log.LogWarning("The material " + templateName + " wasn't found; using a plain one.");
        Material.name = "potato_" + name;

        if (Material.HasProperty("_Metallic")) Material.SetFloat("_Metallic", 1f);
        if (Material.HasProperty("_BumpScale")) Material.SetFloat("_BumpScale", 1f);
        // One value fills all three channels, so 0.5 would halve every colour of the textures.
        if (Material.HasProperty("_Color")) Material.SetColor("_Color", new Color(brightness, brightness, brightness));
        if (shine >= 0f && Material.HasProperty("_MetallicAlphaGloss")) Material.SetFloat("_MetallicAlphaGloss", shine);
        if (shine >= 0f && Material.HasProperty("_GlossMapScale")) Material.SetFloat("_GlossMapScale", shine);
        if (metalColor != null && Material.HasProperty("_MetalColor")) Material.SetColor("_MetalColor", metalColor.Value);
        if (valueNoise >= 0f && Material.HasProperty("_ValueNoise")) Material.SetFloat("_ValueNoise", valueNoise);
        if (valueNoise >= 0f && Material.HasProperty("_ValueNoiseVertex")) Material.SetFloat("_ValueNoiseVertex", 0f);

        if (GUIManager.IsHeadless()) return; // A server draws no textures: meshes and collision only

        SetTexture("_MainTex", name + "_d.png", false);
        // Normal and metallic maps are loaded as linear data; the colour map is loaded as sRGB.
        SetTexture("_BumpMap", name + "_n.png", true);
        Texture2D metallic = SetTexture("_MetallicTex", name + "_m.png", true);
        // The metallic texture is also given to _MetallicGlossMap when the shader has that
        // property.
        if (metallic && Material.HasProperty("_MetallicGlossMap")) Material.SetTexture("_MetallicGlossMap", metallic);
    }

    // Loads one map from the assets folder into the given property
    private Texture2D SetTexture(string property, string file, bool linear)
    {
        if (!Material.HasProperty(property)) return null;

        string path = Path.Combine(Assets.Dir, file);

        if (!File.Exists(path))
        {
            Plugin.Log.LogWarning("Missing " + path);
            return null;
        }

        // LoadImage replaces the 2x2 size with the image's own size; its true argument makes the
        // texture non-readable afterwards.
        Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear) { name = Path.GetFileNameWithoutExtension(file), wrapMode = TextureWrapMode.Repeat };

        if (!texture.LoadImage(File.ReadAllBytes(path), true))
        {
            Plugin.Log.LogWarning("Couldn't read " + path);
            return null;
        }

        // Point filtering keeps each texel sharp instead of blending neighbours.
        texture.filterMode = FilterMode.Point;
        Material.SetTexture(property, texture);
        return texture;
    }
}

/*
 * Reads a binary mesh file from the mod's assets folder into a Unity Mesh. The file holds a
 * four-character tag, a vertex count and an index count, then all positions, all normals, all UVs
 * and all indices, each as one block. Dir must be set before any load; a missing file or a wrong
 * tag logs an error and returns null.
 */
using System.IO;
using UnityEngine;

namespace PotatoPets;

// Loads the mod's meshes from the assets folder
internal static class Assets
{
    /// <summary>
    /// Set by Plugin.Awake to the assets folder beside the plugin DLL; LoadMesh and PieceLook both
    /// join file names onto it.
    /// </summary>
    internal static string Dir;

    // A mesh from pet_bake.py's file "PTM1", scaled by "size"
    internal static Mesh LoadMesh(string name, float size = 1f)
    {
        string path = Path.Combine(Dir, name + ".mesh");

        if (!File.Exists(path))
        {
            Plugin.Log.LogError("Missing " + path);
            return null;
        }

        using BinaryReader reader = new BinaryReader(File.OpenRead(path));
        if (new string(reader.ReadChars(4)) != "PTM1")
        {
            Plugin.Log.LogError(path + " isn't a model file from pet_bake.py.");
            return null;
        }

        int count = reader.ReadInt32();
        int indexCount = reader.ReadInt32(); // Three per triangle
        Vector3[] vertices = new Vector3[count];
        Vector3[] normals = new Vector3[count];
        Vector2[] uvs = new Vector2[count];
        int[] indices = new int[indexCount];

        // Only positions are scaled, so normals stay unit length; size 2 turns (0, 0.5, 0) into
        // (0, 1, 0).
        for (int i = 0; i < count; i++) vertices[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()) * size;
        for (int i = 0; i < count; i++) normals[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        for (int i = 0; i < count; i++) uvs[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
        for (int i = 0; i < indexCount; i++) indices[i] = reader.ReadInt32();

        Mesh mesh = new Mesh { name = "potato_" + name };
        if (count > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32; // More vertices than a 16-bit index covers
        mesh.vertices = vertices;
        mesh.normals = normals;
        mesh.uv = uvs;
        mesh.triangles = indices;
        // Tangents are computed from the normals and UVs set above; the bounds give Statues its
        // height.
        mesh.RecalculateTangents();
        mesh.RecalculateBounds();
        return mesh;
    }
}

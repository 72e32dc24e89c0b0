using UnityEngine;
using Object = UnityEngine.Object;

namespace BoneWinter;

/// <summary>
/// One published snow overlay: its mesh, the arrays it was made from, relative to origin, and the
/// untouched heights that footprints press below and Reset returns to.
/// </summary>
sealed class SnowImpressionPatch(MeshFilter filter, Mesh mesh, Vector3 origin, Vector3[] vertices, Vector3[] normals, Color32[] colors)
{
    /// <summary>
    /// Footprint semi-axes: 0.25 m along forward and 0.15 m across make an oval 0.5 m long and 0.3 m
    /// wide, which holds both feet of a standing player.
    /// </summary>
    const float Length = .25f, Width = .15f;
    /// <summary>Only vertices within 0.4 m of the contact's height are pressed, so snow on a roof above or a floor below stays.</summary>
    const float Reach = .4f;
    private readonly float[] untouched = Array.ConvertAll(vertices, vertex => vertex.y);
    private bool pressed;

    /// <summary>Every three vertices in order make one triangle, as SnowChunk adds them.</summary>
    internal static Mesh MakeMesh(Vector3[] vertices, Vector3[] normals, Color32[] colors)
    { Mesh mesh = new() { vertices = vertices, normals = normals, colors32 = colors, triangles = Enumerable.Range(0, vertices.Length).ToArray() };
        mesh.RecalculateBounds(); return mesh; }

    internal bool Stamp(Vector3 contact, Vector3 forward, float depth, float thickness)
    { Vector3 local = contact - origin; Bounds near = mesh.bounds; near.Expand(2 * Math.Max(Length, Reach));
        if (depth <= 0 || !near.Contains(local)) return false;
        // The oval's long axis is forward's horizontal part, or +z when forward points straight up or down.
        float x = forward.x, z = forward.z, size = MathF.Sqrt(x * x + z * z); if (size < 1e-4f) { x = 0; z = 1; } else { x /= size; z /= size; }
        bool moved = false;
        for (int i = 0; i < vertices.Length; i++)
        { Vector3 offset = vertices[i] - local; float ahead = (offset.x * x + offset.z * z) / Length, across = (offset.x * z - offset.z * x) / Width;
            float target = untouched[i] - depth * thickness;
            if (Math.Abs(offset.y) > Reach || ahead * ahead + across * across > 1 || vertices[i].y <= target) continue;
            vertices[i].y = target; moved = true; }
        pressed |= moved; return moved; }

    internal bool Reset()
    { if (!pressed) return false; for (int i = 0; i < vertices.Length; i++) vertices[i].y = untouched[i]; pressed = false; return true; }

    /// <summary>Writes the patch's arrays into the mesh, unless its overlay is gone.</summary>
    internal void Rebuild() { if (filter) { mesh.vertices = vertices; mesh.normals = normals; mesh.colors32 = colors; } }

    internal void Destroy() => Object.Destroy(mesh);
}

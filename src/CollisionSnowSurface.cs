using UnityEngine;

namespace BoneWinter;

/// <summary>
/// Rebuilds the tops of colliders where meshes could not be read: the world boxes of those meshes
/// are gathered, and each collider is sampled with downward rays where it overlaps them.
/// </summary>
sealed class CollisionSnowSurface
{
    /// <summary>Samples 0.5 m apart, the default Resolution, so a 24 m chunk's flat top takes 48 by 48 cells.</summary>
    const float Spacing = .5f;
    private readonly List<Bounds> missing = [];
    internal bool HasMissingMeshes => missing.Count > 0;
    internal void AddMissing(Bounds bounds) => missing.Add(bounds);

    /// <summary>Two triangles per grid cell, facing up; Valid is false when a corner missed or the face is too steep.</summary>
    internal IEnumerable<Triangle> Reconstruct(Collider collider, float minUp, Vector3? focus)
    { Bounds area = collider.bounds; List<(float X0, float Z0, float X1, float Z1, float Top, float Height)> cells = [];
        foreach (Bounds box in missing)
        { Vector3 min = new(Math.Max(area.min.x, box.min.x), Math.Max(area.min.y, box.min.y), Math.Max(area.min.z, box.min.z));
            Vector3 max = new(Math.Min(area.max.x, box.max.x), Math.Min(area.max.y, box.max.y), Math.Min(area.max.z, box.max.z));
            if (min.x > max.x || min.y > max.y || min.z > max.z) continue;
            int columns = Math.Max(1, (int)MathF.Ceiling((max.x - min.x) / Spacing)), rows = Math.Max(1, (int)MathF.Ceiling((max.z - min.z) / Spacing));
            float width = (max.x - min.x) / columns, depth = (max.z - min.z) / rows;
            for (int x = 0; x < columns; x++) for (int z = 0; z < rows; z++)
                cells.Add((min.x + x * width, min.z + z * depth, min.x + (x + 1) * width, min.z + (z + 1) * depth, max.y, max.y - min.y)); }
        if (focus is Vector3 player) cells.Sort((left, right) => Distance(left, player).CompareTo(Distance(right, player)));
        foreach ((float x0, float z0, float x1, float z1, float top, float height) in cells)
        { Vector3? a = Hit(x0, z0), b = Hit(x0, z1), c = Hit(x1, z0), d = Hit(x1, z1);
            // As for terrain cells, (x0,z0) (x0,z1) (x1,z0) winds upward.
            yield return Make(a, b, c); yield return Make(c, b, d);
            // Rays start 1 cm above the overlap and end 1 cm below it.
            Vector3? Hit(float x, float z) => collider.Raycast(new Ray(new(x, top + .01f, z), Vector3.down), out RaycastHit hit, height + .02f) ? hit.point : null; }

        Triangle Make(Vector3? a, Vector3? b, Vector3? c)
        { if (a is not Vector3 p || b is not Vector3 q || c is not Vector3 r) return default;
            Vector3 normal = Vector3.Cross(q - p, r - p); return new(normal.y > normal.magnitude * minUp, p, q, r); } }

    private static float Distance((float X0, float Z0, float X1, float Z1, float Top, float Height) cell, Vector3 focus)
    { float x = (cell.X0 + cell.X1) / 2 - focus.x, z = (cell.Z0 + cell.Z1) / 2 - focus.z; return x * x + z * z; }

    internal readonly record struct Triangle(bool Valid, Vector3 A, Vector3 B, Vector3 C);
}

using UnityEngine;

namespace BoneWinter;

/// <summary>How an area lies under roofs: open, wholly under one, or partly.</summary>
enum ShelterRegion { Exposed, Sheltered, Boundary }

/// <summary>Whether a point is under a roof, and the snow depth 0..1 it keeps.</summary>
readonly record struct Exposure(bool Covered, float Depth);

/// <summary>
/// Records possible roofs as heights in a horizontal grid of columns and answers whether surfaces
/// are sheltered: a roof shelters a surface when it lies more than clearance and at most roofRange
/// above it.
/// </summary>
sealed class SnowShelter(float clearance, float roofRange, float feather)
{
    /// <summary>Columns are 0.5 m wide, the default Resolution, so traced edges and columns line up.</summary>
    const float Cell = .5f;
    private readonly Dictionary<(int, int), List<(float Height, int Id)>> columns = [];
    private int count;

    /// <summary>
    /// Records the triangle's height over every column whose centre it covers, and over the column of
    /// its centroid so small roofs count; normalY, the unnormalised normal's y, is 0 for a triangle
    /// with no horizontal extent, which adds nothing.
    /// </summary>
    internal int AddTriangle(Vector3 a, Vector3 b, Vector3 c, float normalY)
    { int id = count++; if (Math.Abs(normalY) < 1e-6f) return id;
        Vector3 centroid = (a + b + c) / 3; Add(Column(centroid.x), Column(centroid.z), centroid.y, id);
        for (int x = Column(Math.Min(a.x, Math.Min(b.x, c.x))); x <= Column(Math.Max(a.x, Math.Max(b.x, c.x))); x++)
            for (int z = Column(Math.Min(a.z, Math.Min(b.z, c.z))); z <= Column(Math.Max(a.z, Math.Max(b.z, c.z))); z++)
            { float px = (x + .5f) * Cell, pz = (z + .5f) * Cell;
                // Barycentric weights of the column centre in the horizontal projection; all three are
                // non-negative inside the triangle.
                float wa = Area(b, c, px, pz) / normalY, wb = Area(c, a, px, pz) / normalY, wc = 1 - wa - wb;
                if (wa >= 0 && wb >= 0 && wc >= 0 && (x, z) != (Column(centroid.x), Column(centroid.z))) Add(x, z, wa * a.y + wb * b.y + wc * c.y, id); }
        return id; }

    /// <summary>The top of the collider's world bounds roofs the bounds' horizontal extent.</summary>
    internal void AddCollider(Collider collider)
    { Bounds bounds = collider.bounds; int id = count++;
        for (int x = Column(bounds.min.x); x <= Column(bounds.max.x); x++)
            for (int z = Column(bounds.min.z); z <= Column(bounds.max.z); z++) Add(x, z, bounds.max.y, id); }

    /// <summary>Orders each column's heights for the searches in Roofed, one column per step.</summary>
    internal IEnumerable<int> SortColumns()
    { foreach (List<(float Height, int Id)> column in columns.Values) { column.Sort((left, right) => left.Height.CompareTo(right.Height)); yield return column.Count; } }

    /// <summary>
    /// Classifies the points' horizontal area widened by the feather, with the surface's height in
    /// each column taken from the plane through the points; roofId is never a roof here.
    /// </summary>
    internal ShelterRegion Classify(Vector3 a, Vector3 b, Vector3 c, int roofId)
    { Vector3 normal = Vector3.Cross(b - a, c - a); bool flat = Math.Abs(normal.y) < 1e-6f; float average = (a.y + b.y + c.y) / 3;
        bool covered = false, open = false;
        for (int x = Column(Math.Min(a.x, Math.Min(b.x, c.x)) - feather); x <= Column(Math.Max(a.x, Math.Max(b.x, c.x)) + feather); x++)
            for (int z = Column(Math.Min(a.z, Math.Min(b.z, c.z)) - feather); z <= Column(Math.Max(a.z, Math.Max(b.z, c.z)) + feather); z++)
            { float px = (x + .5f) * Cell, pz = (z + .5f) * Cell;
                // A segment (collinear points) has no plane, so its average height stands for it.
                float height = flat ? average : a.y - (normal.x * (px - a.x) + normal.z * (pz - a.z)) / normal.y;
                if (Roofed(x, z, height, roofId)) covered = true; else open = true;
                if (covered && open) return ShelterRegion.Boundary; }
        return covered ? ShelterRegion.Sheltered : ShelterRegion.Exposed; }

    /// <summary>
    /// Depth is the horizontal distance to the nearest covered column within the feather, over the
    /// feather; the surface beside the point rises by slope per metre in x and z.
    /// </summary>
    internal Exposure Sample(Vector3 point, Vector2 slope)
    { int column = Column(point.x), row = Column(point.z);
        if (Roofed(column, row, point.y, -1)) return new(true, 0); if (feather <= 0) return new(false, 1);
        float nearest = feather; int reach = (int)MathF.Ceiling(feather / Cell);
        for (int x = column - reach; x <= column + reach; x++)
            for (int z = row - reach; z <= row + reach; z++)
            { float px = (x + .5f) * Cell, pz = (z + .5f) * Cell;
                // Distance to the nearest edge of the column, where its cover begins.
                float dx = Math.Max(0, Math.Abs(px - point.x) - Cell / 2), dz = Math.Max(0, Math.Abs(pz - point.z) - Cell / 2), distance = MathF.Sqrt(dx * dx + dz * dz);
                if (distance < nearest && Roofed(x, z, point.y + slope.x * (px - point.x) + slope.y * (pz - point.z), -1)) nearest = distance; }
        return new(false, nearest / feather); }

    private bool Roofed(int x, int z, float surface, int roofId)
    { if (!columns.TryGetValue((x, z), out List<(float Height, int Id)> column)) return false;
        // Binary search for the first height above the clearance, then walk up to the roof range.
        int low = 0, high = column.Count; while (low < high) { int middle = (low + high) / 2; if (column[middle].Height > surface + clearance) high = middle; else low = middle + 1; }
        for (int i = low; i < column.Count && column[i].Height <= surface + roofRange; i++) if (column[i].Id != roofId) return true;
        return false; }

    private void Add(int x, int z, float height, int id)
    { if (!columns.TryGetValue((x, z), out List<(float Height, int Id)> column)) columns.Add((x, z), column = []); column.Add((height, id)); }
    private static int Column(float position) => (int)MathF.Floor(position / Cell);
    /// <summary>Twice the signed horizontal area of (p, q, point), in the same sense as the normal's y.</summary>
    private static float Area(Vector3 p, Vector3 q, float x, float z) => (q.z - p.z) * (x - p.x) - (q.x - p.x) * (z - p.z);
}

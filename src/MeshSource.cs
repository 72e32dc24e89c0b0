using UnityEngine;

namespace BoneWinter;

/// <summary>
/// A mesh's local vertex positions and one index list per submesh, base vertex applied; a submesh
/// whose topology is not triangles has null, so Build skips it.
/// </summary>
sealed class MeshSource(Vector3[] vertices, int[][] indices)
{
    internal readonly Vector3[] Vertices = vertices;
    internal readonly int[][] Indices = indices;
    /// <summary>Memory held by both arrays: 12 bytes per position (three floats) and 4 per index.</summary>
    internal readonly long Bytes = vertices.Length * 12L + indices.Sum(list => (list?.Length ?? 0) * 4L);

    /// <summary>Reads a CPU-readable mesh.</summary>
    internal MeshSource(Mesh mesh) : this(mesh.vertices, Enumerable.Range(0, mesh.subMeshCount)
        .Select(sub => mesh.GetTopology(sub) == MeshTopology.Triangles ? mesh.GetIndices(sub) : null).ToArray()) { }
}

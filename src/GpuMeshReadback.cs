using UnityEngine;
using UnityEngine.Rendering;

namespace BoneWinter;

/// <summary>
/// Reads an unreadable mesh back from the GPU: the vertex stream holding positions and the index
/// buffer are requested at once, and Decode turns the bytes into a MeshSource once both arrived.
/// </summary>
sealed class GpuMeshReadback
{
    private readonly GraphicsBuffer vertexBuffer, indexBuffer;
    private readonly AsyncGPUReadbackRequest vertexRequest, indexRequest;
    private readonly int vertexCount, offset, stride; private readonly IndexFormat format;
    private readonly SubMeshDescriptor[] subMeshes;

    internal GpuMeshReadback(Mesh mesh)
    { int stream = mesh.GetVertexAttributeStream(VertexAttribute.Position);
        if (stream < 0) throw new InvalidOperationException("the mesh has no vertex positions");
        // Raw buffers can be read back byte for byte.
        mesh.vertexBufferTarget |= GraphicsBuffer.Target.Raw; mesh.indexBufferTarget |= GraphicsBuffer.Target.Raw;
        vertexCount = mesh.vertexCount; offset = mesh.GetVertexAttributeOffset(VertexAttribute.Position); stride = mesh.GetVertexBufferStride(stream);
        format = mesh.indexFormat; subMeshes = Enumerable.Range(0, mesh.subMeshCount).Select(mesh.GetSubMesh).ToArray();
        vertexBuffer = mesh.GetVertexBuffer(stream); indexBuffer = mesh.GetIndexBuffer();
        vertexRequest = AsyncGPUReadback.Request(vertexBuffer); indexRequest = AsyncGPUReadback.Request(indexBuffer); }

    internal bool Done => vertexRequest.done && indexRequest.done;

    internal MeshSource Decode()
    { if (!Done) throw new InvalidOperationException("the GPU readback has not finished");
        if (vertexRequest.hasError || indexRequest.hasError) throw new InvalidOperationException("the GPU readback failed");
        byte[] vertexData = vertexRequest.GetData<byte>().ToArray(), indexData = indexRequest.GetData<byte>().ToArray();
        // A position is three floats at the attribute's offset within each vertex's stride.
        Vector3[] vertices = new Vector3[vertexCount];
        for (int i = 0; i < vertexCount; i++) { int at = i * stride + offset;
            vertices[i] = new(BitConverter.ToSingle(vertexData, at), BitConverter.ToSingle(vertexData, at + 4), BitConverter.ToSingle(vertexData, at + 8)); }
        // 16-bit indices take 2 bytes and 32-bit ones 4.
        int[][] indices = subMeshes.Select(sub => sub.topology != MeshTopology.Triangles ? null : Enumerable.Range(sub.indexStart, sub.indexCount)
            .Select(i => sub.baseVertex + (format == IndexFormat.UInt16 ? BitConverter.ToUInt16(indexData, i * 2) : BitConverter.ToInt32(indexData, i * 4))).ToArray()).ToArray();
        return new(vertices, indices); }

    /// <summary>Releases both buffers; later calls do nothing more.</summary>
    internal void Cancel() { vertexBuffer.Dispose(); indexBuffer.Dispose(); }
}

using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

// The stand-in engine keeps its scenes in static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BoneWinter.Tests;

/// <summary>
/// One test's level: a freshly loaded scene, the console log captured, a SnowCoverage with its
/// options, and helpers that place objects and drive the build frame by frame.
/// </summary>
sealed class Level : IDisposable
{
    private readonly StringWriter output = new(); private readonly TextWriter console = Console.Out;
    internal readonly Scene Scene = SceneManager.CreateScene("Test level");
    internal readonly SnowCoverage Snow = new(new MelonLogger.Instance("test"));
    internal readonly CoverageOptions Options = new() { FrameBudget = 1000, Roughness = 0 };
    internal string Log => output.ToString();
    public Level() { Console.SetOut(output); SystemInfo.supportsAsyncGPUReadback = true; }
    public void Dispose() { Snow.Clear(); SceneManager.UnloadSceneAsync(Scene); Console.SetOut(console); }

    /// <summary>Generates and updates until the build logs its end; returns the frames it took.</summary>
    internal int Generate(Action betweenFrames = null)
    { Snow.Generate(new Material(Shader.Find("Standard")), Options); int frames = 0, start = Log.Length;
        while (!Log[start..].Contains("Snow coverage generated") && !Log[start..].Contains("Snow generation stopped") && frames++ < 10000) { Snow.Update(); betweenFrames?.Invoke(); Time.NextFrame(); }
        return frames; }

    internal static GameObject Place(Mesh mesh, Vector3 position)
    { GameObject item = new("Object"); item.transform.position = position; item.AddComponent<MeshFilter>().sharedMesh = mesh; item.AddComponent<MeshRenderer>(); return item; }

    /// <summary>An upward square of the given size around the local origin, raised by height.</summary>
    internal static Mesh Quad(float size, float height = 0)
    { float half = size / 2; Mesh mesh = new() { vertices = [new(-half, height, -half), new(-half, height, half), new(half, height, -half), new(half, height, half)] };
        mesh.triangles = [0, 1, 2, 2, 1, 3]; return mesh; }

    internal static MeshFilter[] Overlays() => Object.FindObjectsOfType<MeshFilter>().Where(filter => filter.gameObject.name == "Snow overlay").ToArray();

    /// <summary>World positions of every snow vertex, with its snow depth from the colour's alpha.</summary>
    internal static (Vector3 Point, float Depth)[] Snowflakes() => Overlays().SelectMany(filter =>
        filter.sharedMesh.vertices.Zip(filter.sharedMesh.colors32, (vertex, color) => (vertex + filter.transform.position, color.a / 255f))).ToArray();

    /// <summary>Heights of the snow triangles over the point (x, z), skirts left out.</summary>
    internal static float[] SnowAt(float x, float z)
    { List<float> heights = []; (Vector3 Point, float Depth)[] flakes = Snowflakes();
        for (int i = 0; i + 2 < flakes.Length; i += 3)
        { Vector3 a = flakes[i].Point, b = flakes[i + 1].Point, c = flakes[i + 2].Point;
            float area = (b.z - a.z) * (c.x - a.x) - (b.x - a.x) * (c.z - a.z); if (Math.Abs(area) < 1e-6f) continue;
            float wb = ((c.z - a.z) * (x - a.x) - (c.x - a.x) * (z - a.z)) / -area, wc = ((b.z - a.z) * (x - a.x) - (b.x - a.x) * (z - a.z)) / area;
            if (wb >= 0 && wc >= 0 && wb + wc <= 1) heights.Add(a.y + wb * (b.y - a.y) + wc * (c.y - a.y)); }
        return [.. heights]; }
}

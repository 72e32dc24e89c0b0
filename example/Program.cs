// Plays the loader's part for the mod: loads it through its MelonInfo, gives it a small scene built
// through the host stand-ins in stubs/ and drives its callbacks, printing what each step left behind.
using System.Reflection;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

MelonInfoAttribute info = Assembly.Load("BoneWinter").GetCustomAttribute<MelonInfoAttribute>();
MelonMod mod = (MelonMod)Activator.CreateInstance(info.SystemType); mod.OnInitializeMelon();
Scene scene = SceneManager.CreateScene("Winter yard");
// Readable ground, 10 m square, with a roof 3 m up over its +x half.
Place("Ground", Quad(10, 10), new(0, 0, 0));
Place("Roof", Quad(5, 10), new(2.5f, 3, 0));
// A platform whose mesh lives on the GPU only, so it is read back.
Mesh platform = Quad(4, 4); platform.UploadMeshData(true); Place("Platform", platform, new(10, 1, 0));
// A crate whose mesh holds no positions at all, leaving only its collider.
Mesh crate = new() { name = "Crate", bounds = new(new(0, .5f, 0), new(2, 1, 2)) }; crate.UploadMeshData(true);
Place("Crate", crate, new(-10, 0, 0)).AddComponent<BoxCollider>().center = new(0, .5f, 0);
// A 16 m terrain of 1 m cells that rises 0.1 m per metre along x.
TerrainData data = new() { heightmapResolution = 17, size = new(16, 2, 16) }; float[,] heights = new float[17, 17];
for (int z = 0; z < 17; z++) for (int x = 0; x < 17; x++) heights[z, x] = x * .05f;
data.SetHeights(0, 0, heights); GameObject land = new("Terrain"); land.transform.position = new(20, 0, -8); land.AddComponent<Terrain>().terrainData = data;
GameObject rig = new("Player rig"); rig.transform.position = new(24, .4f, -4);
rig.AddComponent<RigManager>();

mod.OnSceneWasInitialized(scene.handle, scene.name);
int frames = 0; TextWriter console = Console.Out; StringWriter log = new(); Console.SetOut(log);
while (!log.ToString().Contains("Snow coverage") && frames++ < 10000) { Time.NextFrame(); mod.OnUpdate(); }
Console.SetOut(console); Console.Write(log); Report($"generated in {frames} frames");
for (int step = 1; step <= 3; step++)
{ rig.transform.position += new Vector3(0, 0, 1); Frames(); Report($"player walked {step} m"); }
// The player leaves, so no new footprint is pressed, and the clear key resets the old ones.
Object.Destroy(rig); Input.Press(KeyCode.Backspace); Frames(); Report("rig gone and clear key pressed");
SceneManager.UnloadSceneAsync(scene); mod.OnSceneWasUnloaded(scene.handle, scene.name); Report("scene unloaded");

// Dirty patches are rebuilt one per frame, so a footprint across a chunk border takes a few frames.
void Frames() { for (int frame = 0; frame < 4; frame++) { mod.OnUpdate(); Time.NextFrame(); } }

GameObject Place(string name, Mesh mesh, Vector3 position)
{ GameObject item = new(name); item.transform.position = position; item.AddComponent<MeshFilter>().sharedMesh = mesh; item.AddComponent<MeshRenderer>(); return item; }

Mesh Quad(float width, float depth)
{ Mesh mesh = new() { vertices = [new(-width / 2, 0, -depth / 2), new(-width / 2, 0, depth / 2), new(width / 2, 0, -depth / 2), new(width / 2, 0, depth / 2)] };
    mesh.triangles = [0, 1, 2, 2, 1, 3]; return mesh; }

// Counts the overlays and finds the snow vertices within 0.3 m of the player's position, horizontally.
void Report(string step)
{ MeshFilter[] overlays = Object.FindObjectsOfType<MeshFilter>().Where(filter => filter.gameObject.name == "Snow overlay").ToArray();
    Vector3 player = rig ? rig.transform.position : new(24, .4f, -1);
    float[] under = overlays.SelectMany(filter => filter.sharedMesh.vertices.Select(vertex => vertex + filter.transform.position))
        .Where(vertex => Math.Abs(vertex.x - player.x) < .3f && Math.Abs(vertex.z - player.z) < .3f).Select(vertex => vertex.y).ToArray();
    Console.WriteLine($"{step}: {overlays.Length} snow overlays; snow under {player}: " + (under.Length == 0 ? "none" : $"lowest {under.Min():F3}, highest {under.Max():F3}"));
}

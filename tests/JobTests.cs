/*
 * Exercises the snow build end to end: a mod driven through its scene callbacks, mesh reading on
 * the CPU and by GPU readback with colliders as fallback, footprint stamping and its reset, and
 * roof sheltering, both through a full build and directly through SnowShelter.Classify. Most tests
 * open their own Level, whose Generate pumps updates until the build logs its end, then read
 * overlay heights back through Level.SnowAt.
 */
using System.Reflection;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

namespace BoneWinter.Tests;

public class JobTests
{
    [Fact]
    public void ModCoversTheLevelAndClearsItOnUnload()
    { using Level level = new(); Level.Place(Level.Quad(4), new(0, 0, 0));
        // Builds the mod as the loader would, from the type named by the MelonInfo attribute on
        // the assembly holding SnowCoverage.
        MelonMod mod = (MelonMod)Activator.CreateInstance(typeof(SnowCoverage).Assembly.GetCustomAttribute<MelonInfoAttribute>().SystemType);
        mod.OnInitializeMelon(); mod.OnSceneWasInitialized(level.Scene.handle, level.Scene.name);
        // The build spans frames, so updates are pumped until it logs completion; the cap of 100
        // frames keeps a stalled build from hanging the test, and the assertions below fail
        // instead.
        for (int frame = 0; frame < 100 && !level.Log.Contains("Snow coverage generated"); frame++) { mod.OnUpdate(); Time.NextFrame(); }
        Assert.NotEmpty(Level.Overlays()); Assert.All(Level.Overlays(), overlay => Assert.Equal("BoneWinter snow coverage", overlay.transform.parent.gameObject.name));
        mod.OnSceneWasUnloaded(level.Scene.handle, level.Scene.name);
        // Unloading the scene, with no Clear call, must remove every overlay.
        Assert.Empty(Level.Overlays());
    }

    [Fact]
    public void ReadsMeshesOnTheCpuAndThroughGpuReadbackSkippingNonTriangleSubmeshes()
    { using Level level = new(); level.Options.PreventShelteredSnow = false;
        // A 2 m square as triangles, and a square 5 m up given as lines, which would face up if read as triangles.
        Mesh Build() { Mesh mesh = new() { vertices = [new(-1, 0, -1), new(-1, 0, 1), new(1, 0, -1), new(1, 0, 1), new(-1, 5, -1), new(-1, 5, 1), new(1, 5, -1), new(1, 5, 1)] };
            // Submesh 1 reuses the same six indices with a base vertex of 4, so it addresses the
            // raised square; only submesh 0 is a triangle list.
            mesh.SetIndices([0, 1, 2, 2, 1, 3], MeshTopology.Triangles, 0); mesh.SetIndices([0, 1, 2, 2, 1, 3], MeshTopology.Lines, 1, true, 4); return mesh; }
        // UploadMeshData(true) makes this copy unreadable on the CPU, so its triangles can only
        // come back by GPU readback.
        Mesh hidden = Build(); hidden.UploadMeshData(true);
        Level.Place(Build(), new(0, 0, 0)); Level.Place(hidden, new(10, 0, 0));
        level.Generate();
        Assert.Contains("Recovered 1 GPU meshes", level.Log);
        // Exactly one height over each copy, ground 0 plus 0.053, so neither copy got snow from
        // its line submesh at 5 m.
        Assert.Equal(.053f, Level.SnowAt(.5f, .3f).Single(), 4); Assert.Equal(.053f, Level.SnowAt(10.5f, .3f).Single(), 4);
    }

    [Fact]
    public void FailedReadbackLeavesTheMeshToItsCollider()
    { using Level level = new(); level.Options.PreventShelteredSnow = false;
        Mesh hidden = Level.Quad(2, 1); hidden.UploadMeshData(true);
        // The default unit box centred half a metre up spans heights 0 to 1, so its top matches
        // the hidden square at height 1.
        GameObject block = Level.Place(hidden, new(0, 0, 0)); block.AddComponent<BoxCollider>().center = new(0, .5f, 0);
        // Destroying the mesh while its readback is pending makes the readback fail.
        level.Generate(() => Object.Destroy(hidden));
        // The failure is logged, and the collider was still sampled rather than yielding no
        // triangles.
        Assert.Contains("Could not read mesh", level.Log); Assert.DoesNotContain("sampled 0 collision", level.Log);
        // 1.053 is the box top at 1 plus the usual 0.053, so this snow came from the collider.
        Assert.Equal(1.053f, Level.SnowAt(.3f, .1f).Single(), 4);
    }

    [Fact]
    public void CollidersRebuildTopsOfUnreadableMeshesOnly()
    { using Level level = new(); level.Options.PreventShelteredSnow = false; SystemInfo.supportsAsyncGPUReadback = false;
        Mesh hidden = Level.Quad(2, 2); hidden.UploadMeshData(true);
        GameObject block = Level.Place(hidden, new(0, 0, 0)); BoxCollider box = block.AddComponent<BoxCollider>(); box.center = new(0, 1, 0); box.size = new(2, 2, 2);
        // A collider with no renderer at x = 10 must stay bare, since colliders only rebuild
        // meshes that couldn't be read.
        new GameObject("Elsewhere").AddComponent<BoxCollider>().transform.position = new(10, 0, 0);
        level.Generate();
        Assert.Contains("sampled 32 collision triangles", level.Log);
        // The 2 m box centred 1 m up has its top at 2, giving 2.053.
        Assert.Equal(2.053f, Level.SnowAt(.3f, .1f).Single(), 4);
        // Nothing on the block's sides below its top, and nothing on the collider outside the missing box.
        Assert.DoesNotContain(Level.Snowflakes(), flake => flake.Point.y < 1.9f);
        Assert.Empty(Level.SnowAt(10, 0));
    }

    [Fact]
    public void FootprintsPressTheSnowAndClearImpressionsRestoresIt()
    { using Level level = new(); Level.Place(Level.Quad(2), new(0, 0, 0)); level.Generate();
        Mesh mesh = Level.Overlays()[0].sharedMesh; Vector3[] before = mesh.vertices;
        // Depth 0, and a point 20 m away from any snow, both report no impression.
        Assert.False(level.Snow.Stamp(new(1, 0, 1), Vector3.forward, 0)); Assert.False(level.Snow.Stamp(new(20, 0, 1), Vector3.forward, 1));
        // Changes reach the mesh only after Update, so it runs before the vertices are read back.
        Assert.True(level.Snow.Stamp(new(1, 0, 1), Vector3.forward, 1)); level.Snow.Update();
        Vector3[] after = mesh.vertices;
        // Depth 1 presses a full thickness of 0.05 at the corner (1, 1) and nowhere else.
        Assert.All(Enumerable.Range(0, before.Length), i => Assert.Equal(before[i].x == 1 && before[i].z == 1 ? .05f : 0, before[i].y - after[i].y, 4));
        level.Snow.ClearImpressions(); level.Snow.Update();
        Assert.Equal(before, mesh.vertices);
    }

    [Fact]
    public void RoofsKeepGroundBareWithFeatheredEdges()
    { using Level level = new(); level.Options.EdgeSkirts = false;
        // The 5 m roof 3 m up spans x 0 to 5 and z -2.5 to 2.5, over part of the 10 m ground.
        Level.Place(Level.Quad(10), new(0, 0, 0)); Level.Place(Level.Quad(5), new(2.5f, 3, 0));
        level.Generate();
        // Under the roof only the roof's own snow, near 3.05, remains, with no height at ground
        // level.
        Assert.DoesNotContain(Level.SnowAt(2.6f, .3f), height => height < 1);
        // At x = -3.1, outside the roof, the ground has its full 0.053 layer.
        Assert.Equal(.053f, Level.SnowAt(-3.1f, .3f).Single(), 3);
        // Ground vertices with an alpha depth strictly between 0 and 1 form the feathered edge of
        // the bare area.
        Assert.Contains(Level.Snowflakes(), flake => flake.Point.y < 1 && flake.Depth is > 0 and < 1);
        level.Options.PreventShelteredSnow = false; level.Generate();
        // With sheltering off, the ground under the roof gets its layer too, the lowest height
        // there.
        Assert.Equal(.053f, Level.SnowAt(2.6f, .3f).Min(), 4);
    }

    [Fact]
    public void ClassifyFindsRegionsWithinClearanceAndRoofRange()
    { SnowShelter Shelter(float clearance, float range, out int roof)
        { SnowShelter shelter = new(clearance, range, .5f); roof = shelter.AddTriangle(new(0, 3, 0), new(0, 3, 10), new(10, 3, 0), 100);
            // SortColumns is enumerated to its end before any Classify call.
            foreach (int _ in shelter.SortColumns()) { } return shelter; }
        SnowShelter shelter = Shelter(.5f, 30, out int roof);
        Assert.Equal(ShelterRegion.Sheltered, shelter.Classify(new(1, 0, 1), new(1, 0, 2), new(2, 0, 1), -1));
        // Passing the roof's own index keeps it from sheltering the triangle, while -1 names no
        // own triangle.
        Assert.Equal(ShelterRegion.Exposed, shelter.Classify(new(1, 0, 1), new(1, 0, 2), new(2, 0, 1), roof));
        Assert.Equal(ShelterRegion.Exposed, shelter.Classify(new(-5, 0, 1), new(-5, 0, 2), new(-4, 0, 1), -1));
        // This triangle runs from x = -1 to 1, across the roof edge at x = 0, so only part of it
        // is covered.
        Assert.Equal(ShelterRegion.Boundary, shelter.Classify(new(-1, 0, 1), new(-1, 0, 2), new(1, 0, 1), -1));
        // The roof 3 m up is within a clearance of 4 m, and beyond a range of 2 m.
        Assert.Equal(ShelterRegion.Exposed, Shelter(4, 30, out _).Classify(new(1, 0, 1), new(1, 0, 2), new(2, 0, 1), -1));
        Assert.Equal(ShelterRegion.Exposed, Shelter(.5f, 2, out _).Classify(new(1, 0, 1), new(1, 0, 2), new(2, 0, 1), -1));
    }
}

/*
 * Checks which surfaces a full build covers and how it behaves under load or failure: upward
 * meshes and flat terrain get snow, while steep faces, lower LOD levels, water surfaces,
 * rigidbodies and held objects stay bare. A static batch is counted once, a zero frame budget
 * stretches the build over frames, and clearing or a failing collider scan leaves no overlays.
 */
using BoneLib;
using Il2CppSLZ.Marrow;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace BoneWinter.Tests;

public class SnowCoverageTests
{
    [Fact]
    public void CoversUpwardMeshesAndTerrainButNotSteepFaces()
    { using Level level = new(); level.Options.PreventShelteredSnow = false;
        Level.Place(Level.Quad(4), new(0, 0, 0));
        // A ramp rising 3 m over 1 m is about 72 degrees steep, past the 60 degree limit.
        Mesh ramp = new() { vertices = [new(0, 0, 0), new(0, 0, 2), new(1, 3, 0), new(1, 3, 2)] }; ramp.triangles = [0, 1, 2, 2, 1, 3];
        Level.Place(ramp, new(10, 0, 0));
        // A 9 by 9 heightmap of zeros on an 8 by 8 m terrain placed 1 m up gives a flat surface at
        // y 1 spanning x 20 to 28 and z 0 to 8.
        TerrainData data = new() { heightmapResolution = 9, size = new(8, 2, 8) }; data.SetHeights(0, 0, new float[9, 9]);
        GameObject land = new("Terrain"); land.transform.position = new(20, 1, 0); land.AddComponent<Terrain>().terrainData = data;
        level.Generate();
        // Thickness 0.05 plus the 3 mm lift.
        Assert.Equal(.053f, Level.SnowAt(.5f, .3f).Single(), 4);
        // The point (24.3, 4.6) lies on that terrain, so its height is 1 plus 0.053.
        Assert.Equal(1.053f, Level.SnowAt(24.3f, 4.6f).Single(), 4);
        // This point lies inside the ramp's footprint, x 10 to 11 and z 0 to 2.
        Assert.Empty(Level.SnowAt(10.5f, 1));
    }

    [Fact]
    public void LeavesLowerLodsLiquidsHeldObjectsAndBodiesBare()
    { using Level level = new();
        GameObject detailed = Level.Place(Level.Quad(2), new(0, 0, 0)), coarse = Level.Place(Level.Quad(2), new(5, 0, 0));
        // LOD 0 holds the detailed square and LOD 1 the coarse one, so only the coarse one should
        // be skipped.
        detailed.AddComponent<LODGroup>().SetLODs([new() { renderers = [detailed.GetComponent<MeshRenderer>()] }, new() { renderers = [coarse.GetComponent<MeshRenderer>()] }]);
        Level.Place(Level.Quad(2), new(10, 0, 0)).GetComponent<MeshRenderer>().sharedMaterial = new(Shader.Find("Custom/Water Surface"));
        Level.Place(Level.Quad(2), new(15, 0, 0)).AddComponent<Rigidbody>();
        GameObject rig = new("Rig"); RigManager manager = rig.AddComponent<RigManager>(); manager.leftHand = new GameObject("Hand").AddComponent<Hand>();
        manager.leftHand.attachedObject = Level.Place(Level.Quad(2), new(20, 0, 0));
        // Confirms that BoneLib's Player resolves this rig, so the build can see what its left
        // hand holds.
        Assert.Same(manager, Player.RigManager);
        level.Generate();
        Assert.NotEmpty(Level.SnowAt(0, 0));
        foreach (float x in new[] { 5f, 10, 15, 20 }) Assert.Empty(Level.SnowAt(x, 0));
    }

    [Fact]
    public void CoversStaticBatchOnce()
    { using Level level = new(); level.Options.PreventShelteredSnow = false;
        // Two 2 m squares combined into one mesh in the batch root's space, one submesh each.
        Mesh combined = new() { vertices = [new(-1, 0, -1), new(-1, 0, 1), new(1, 0, -1), new(1, 0, 1), new(4, 0, -1), new(4, 0, 1), new(6, 0, -1), new(6, 0, 1)] };
        // Four triangles in all, two per submesh.
        combined.SetIndices([0, 1, 2, 2, 1, 3], MeshTopology.Triangles, 0); combined.SetIndices([4, 5, 6, 6, 5, 7], MeshTopology.Triangles, 1);
        Transform root = new GameObject("Batch root").transform;
        foreach (float x in new[] { 0f, 5 })
        { MeshRenderer renderer = Level.Place(combined, new(x, 0, 0)).GetComponent<MeshRenderer>(); renderer.isPartOfStaticBatch = true; renderer.staticBatchRootTransform = root; }
        level.Generate();
        // Both renderers share the combined mesh and batch root, and the expected 4 is that mesh's
        // triangles taken once, not once per renderer.
        Assert.Contains("Snow coverage generated: 4 surface triangles", level.Log);
    }

    [Fact]
    public void TinyFrameBudgetSpreadsTheBuildOverFrames()
    { using Level level = new(); level.Options.FrameBudget = 0;
        Level.Place(Level.Quad(2), new(0, 0, 0)); Level.Place(Level.Quad(2), new(5, 0, 0));
        // With a budget of 0 the build must take more than 3 update frames yet still cover both
        // squares.
        Assert.True(level.Generate() > 3);
        Assert.NotEmpty(Level.SnowAt(0, 0)); Assert.NotEmpty(Level.SnowAt(5, 0));
    }

    /// <summary>A collider whose bounds can't be read, so the build fails while scanning colliders.</summary>
    sealed class BrokenCollider : Collider { public override Bounds bounds => throw new InvalidOperationException("broken collider"); }

    [Fact]
    public void ClearAndFailedBuildsLeaveNoSnow()
    { using Level level = new(); level.Options.UseColliders = true;
        Level.Place(Level.Quad(2), new(0, 0, 0)); level.Generate();
        GameObject root = Level.Overlays()[0].transform.parent.gameObject;
        level.Snow.Clear();
        // !root uses Unity's destroyed-object check, so Clear destroyed the overlay parent as
        // well.
        Assert.True(!root); Assert.Empty(Level.Overlays());
        new GameObject("Broken").AddComponent<BrokenCollider>(); level.Generate();
        // The exception text is logged with the stop message, and the failed build adds no
        // overlays.
        Assert.Contains("Snow generation stopped: System.InvalidOperationException: broken collider", level.Log);
        Assert.Empty(Level.Overlays());
    }
}

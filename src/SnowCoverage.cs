/*
 * Builds thin snow overlay meshes over a level's static scene meshes and terrain, spreading the
 * work across frames. Generate discards any earlier result and creates the Build enumerator, and
 * Update advances it one step per call until it finishes, stopping each step once the per-frame
 * time budget runs out. Build reads mesh data on the CPU or through GPU readbacks and keeps
 * upward-facing triangles. It then adds terrain cells and, where meshes could not be read,
 * triangles rebuilt from colliders, optionally trims sheltered areas, and publishes grid chunks as
 * child objects under one root. After generation, Stamp and ClearImpressions mark published
 * patches dirty, and Update rebuilds one of them per call.
 */
using BoneLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using MelonLoader;
using System.Collections;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Time = UnityEngine.Time;

namespace BoneWinter;

/// <summary>
/// Holds at most one generation at a time, because Generate calls Clear first; the published
/// patches in meshes stay alive until the next Clear.
/// </summary>
sealed class SnowCoverage(MelonLogger.Instance log)
{
    /// <summary>
    /// A chunk is published early once adding a primitive would pass 12000 vertices, which is 4000
    /// triangles; ChunkSize is the edge of the cubic grid cell, in world units, that chunks are
    /// keyed by.
    /// </summary>
    const int MaxChunkVertices = 12000; const float ChunkSize = 24;
    private readonly MelonLogger.Instance log = log;
    /// <summary>
    /// Restarted at the start of every Update step, so OutOfTime measures only the current frame's
    /// slice against options.FrameBudget in milliseconds.
    /// </summary>
    private readonly Stopwatch frame = new();
    private readonly List<SnowImpressionPatch> meshes = [];
    /// <summary>
    /// dirty is the rebuild order and queued mirrors its contents, so a patch waits in the queue at
    /// most once; pressed remembers patches stamped since the last ClearImpressions.
    /// </summary>
    private readonly Queue<SnowImpressionPatch> dirty = new();
    private readonly HashSet<SnowImpressionPatch> queued = [], pressed = [];
    /// <summary>
    /// Pending GPU readbacks keyed by mesh instance id, so CancelReadbacks can cancel all of them
    /// if generation ends or is cleared.
    /// </summary>
    private readonly Dictionary<int, GpuMeshReadback> readbacks = [];
    private GameObject root; private IEnumerator generation;
    private CoverageOptions options; private float minUp;
    private Material material; private int triangleCount, skippedMeshes, failedMeshes;
    /// <summary>
    /// Caps the triangles sampled from colliders for meshes that could not be read.
    /// </summary>
    const int MaxCollisionTriangles = 100000;

    internal void Generate(Material snow, CoverageOptions settings)
    { Clear(); if (!snow) return; material = snow; options = settings;
        // A triangle is a top surface when its unit normal's y is strictly above this cosine; with
        // Angle 60 the limit is 0.5 plus a tiny margin, so a face at exactly 60 degrees is left
        // bare, and with 90 exactly vertical faces are still rejected.
        minUp = Mathf.Cos(settings.Angle * Mathf.Deg2Rad) + .000001f;
        root = new GameObject("BoneWinter snow coverage"); RigManager player = Player.RigManager;
        // Without a player rig the origin is the world origin and the collision focus is null,
        // which turns off distance ordering of colliders later in Build.
        generation = Build(player ? player.transform.position : Vector3.zero, player ? player.transform.position : null);
    }

    internal void Update()
    { if (generation == null) { if (dirty.TryDequeue(out SnowImpressionPatch patch)) { queued.Remove(patch); patch.Rebuild(); } return; }
        // An exception anywhere in the enumerator is logged and Clear tears down the partial
        // result, so a failed build leaves no snow.
        frame.Restart(); try { if (!generation.MoveNext()) generation = null; }
        catch (Exception error) { log.Error($"Snow generation stopped: {error}"); Clear(); }
    }

    internal void Clear()
    { (generation as IDisposable)?.Dispose(); generation = null;
        // Destroy takes effect at the end of the frame, so the root is deactivated first to hide
        // the snow immediately.
        CancelReadbacks(); if (root) { root.SetActive(false); Object.Destroy(root); }
        foreach (SnowImpressionPatch patch in meshes) patch.Destroy();
        root = null; meshes.Clear(); dirty.Clear(); queued.Clear(); pressed.Clear();
    }

    internal bool Stamp(Vector3 contact, Vector3 forward, float depth)
    { if (generation != null || !root || depth <= 0) return false; bool changed = false;
        foreach (SnowImpressionPatch patch in meshes) if (patch.Stamp(contact, forward, depth, options.Thickness))
        { changed = true; pressed.Add(patch); Queue(patch); }
        return changed;
    }

    internal void ClearImpressions()
    { foreach (SnowImpressionPatch patch in pressed) if (patch.Reset()) Queue(patch); pressed.Clear(); }

    private void Queue(SnowImpressionPatch patch)
    { if (queued.Add(patch)) dirty.Enqueue(patch); }

    private bool OutOfTime => frame.Elapsed.TotalMilliseconds >= options.FrameBudget;
    private void CancelReadbacks()
    { foreach (GpuMeshReadback readback in readbacks.Values) readback.Cancel(); readbacks.Clear(); }
    private IEnumerator Build(Vector3 origin, Vector3? collisionFocus)
    {
        // Counters are reset per build; chunks maps grid cells to their chunk and is filled by
        // AddTop and AddSkirt.
        failedMeshes = skippedMeshes = triangleCount = 0; Dictionary<Vector3Int, SnowChunk> chunks = [];
        SnowShelter shelter = options.PreventShelteredSnow
            ? new SnowShelter(options.Clearance, options.RoofRange, options.Feather) : null;
        // With shelter on, accepted triangles go to surfaces for later trimming, and border edges
        // go to borders only when skirts are on; with shelter off both are null and snow is added
        // at once.
        List<Surface> surfaces = shelter == null ? null : []; List<Edge> borders = shelter != null && options.EdgeSkirts ? [] : null;
        CollisionSnowSurface collisionFallback = new();
        HashSet<int> noSnow = [];
        // Renderers that appear only in lower LOD levels and not in LOD0 go into noSnow, so a
        // model is covered once through its most detailed level. LOD0 is read first, so primary is
        // complete before other levels are checked.
        foreach (LODGroup group in Object.FindObjectsOfType<LODGroup>())
            if (group) { Il2CppReferenceArray<LOD> levels = group.GetLODs();
                HashSet<int> primary = [];
                for (int i = 0; i < levels.Length; i++) foreach (Renderer renderer in levels[i].renderers)
                { if (!renderer) continue; int id = renderer.GetInstanceID(); if (i == 0) primary.Add(id); else if (!primary.Contains(id)) noSnow.Add(id); }
                if (OutOfTime) yield return null;
            }
        // Statically batched renderers share one combined mesh; BatchKey groups them by mesh,
        // batch root and scene so that mesh is covered once using the batch root's matrix.
        Dictionary<BatchKey, StaticBatch> batches = [];
        List<(MeshFilter filter, MeshRenderer renderer, StaticBatch batch, float distance)> candidates = [];
        GameObject heldLeft = Player.GetObjectInHand(Player.LeftHand), heldRight = Player.GetObjectInHand(Player.RightHand);
        foreach (MeshFilter filter in Object.FindObjectsOfType<MeshFilter>(true))
        {
            MeshRenderer renderer = filter ? filter.GetComponent<MeshRenderer>() : null;
            if (renderer)
            {
            // A renderer is a candidate only when it is active, enabled, drawn, not an LOD-only
            // renderer and passes IsEnvironment.
            bool eligible = filter.gameObject.activeInHierarchy && renderer.enabled && !renderer.forceRenderingOff
                && !noSnow.Contains(renderer.GetInstanceID()) && IsEnvironment(filter, heldLeft, heldRight);
            // batchedMesh is set only for renderers inside a static batch.
            StaticBatch batch = null; Mesh batchedMesh = renderer.isPartOfStaticBatch ? filter.sharedMesh : null;
            if (batchedMesh) { Transform batchRoot = renderer.staticBatchRootTransform; BatchKey key = new(batchedMesh.GetInstanceID(),
                batchRoot ? batchRoot.GetInstanceID() : 0, filter.gameObject.scene.handle); if (!batches.TryGetValue(key, out batch)) batches.Add(key, batch = new StaticBatch(batchRoot)); batch.Add(renderer, eligible); }
            // SqrDistance is zero when the origin lies inside the bounds; this distance orders the
            // work nearest first.
            if (eligible) candidates.Add((filter, renderer, batch, renderer.bounds.SqrDistance(origin)));
            }
            if (OutOfTime) yield return null;
        }
        // Sorting nearest first makes snow near the player appear first and issues its readbacks
        // first.
        candidates.Sort((left, right) => left.distance.CompareTo(right.distance));
        // readCache reuses decoded meshes by instance id; rejected remembers ids that failed, so
        // later instances are skipped without another read.
        Dictionary<int, MeshSource> readCache = [];
        HashSet<int> rejected = [];
        bool gpuSupported = SystemInfo.supportsAsyncGPUReadback;
        // cachedBytes keeps the cache within 48 MiB (48L << 20 is 50,331,648 bytes).
        int recovered = 0; long cachedBytes = 0;
        for (int candidate = 0; candidate < candidates.Count; candidate++)
        {
        (MeshFilter filter, MeshRenderer renderer, StaticBatch batch, _) = candidates[candidate];
        // Checked again because objects may be destroyed or disabled during earlier yields.
        if (!filter || !filter.gameObject.activeInHierarchy || !renderer || !renderer.enabled) continue;
        // Only the first candidate of a batch covers the combined mesh; later members of the same
        // batch are skipped.
        if (batch is { Processed: true }) continue; if (batch != null) batch.Processed = true;
        Mesh mesh = filter.sharedMesh; if (!mesh) continue; int id = mesh.GetInstanceID();
        // A known failure counts as skipped, and its bounds are handed to the collider fallback.
        if (rejected.Contains(id)) { skippedMeshes++; AddMissingBounds(collisionFallback, renderer, batch); continue; }
        if (!readCache.TryGetValue(id, out MeshSource source))
        {
        if (mesh.isReadable)
        { try { source = new MeshSource(mesh); } catch (Exception error) { FailMesh(mesh, error); rejected.Add(id); } }
        else if (gpuSupported)
        {
            // Looks ahead up to 48 candidates and starts readbacks for unreadable meshes not yet
            // pending, rejected or cached. The current candidate always gets its readback, but
            // later ones stop once six are pending.
            for (int next = candidate; next < Math.Min(candidates.Count, candidate + 48); next++)
            { if (next > candidate && readbacks.Count >= 6) break;
              MeshFilter pending = candidates[next].filter; Mesh item = pending ? pending.sharedMesh : null;
              if (!item || item.isReadable) continue; int itemId = item.GetInstanceID();
              if (readbacks.ContainsKey(itemId) || rejected.Contains(itemId) || readCache.ContainsKey(itemId)) continue;
              try { readbacks.Add(itemId, new GpuMeshReadback(item)); } catch (Exception error) { rejected.Add(itemId); FailMesh(item, error); } }
            if (readbacks.Remove(id, out GpuMeshReadback readback))
            { float deadline = Time.realtimeSinceStartup + 2; while (!readback.Done && Time.realtimeSinceStartup < deadline) { readbacks[id] = readback; yield return null; }
                // Decode runs even when the deadline passed, and a decode error only logs, leaving
                // source null.
                readbacks.Remove(id); try { source = readback.Decode(); } catch (Exception error) { FailMesh(mesh, error); } readback.Cancel(); }
            if (source != null) recovered++;
        }
        // An unreadable mesh is counted, sent to the collider fallback and rejected, so its other
        // instances skip the read.
        if (source == null) { skippedMeshes++; AddMissingBounds(collisionFallback, renderer, batch); rejected.Add(id); if (OutOfTime) yield return null; continue; }
        // Meshes that would push the cache past 48 MiB are used once and not kept.
        if (cachedBytes + source.Bytes <= 48L << 20) { readCache.Add(id, source); cachedBytes += source.Bytes; }
        }
        // The world array holds only rotated and scaled vertices; the translation, offset, is
        // added per triangle in CollectSurface after the normal is computed.
        Matrix4x4 transform = batch == null ? filter.transform.localToWorldMatrix : batch.WorldMatrix;
        // A negative determinant, for example scale (-1, 1, 1), flips winding, so b and c are
        // swapped below to keep normals facing out.
        bool mirrored = transform.determinant < 0; Vector3 offset = transform.MultiplyPoint3x4(Vector3.zero);
        Vector3[] world = new Vector3[source.Vertices.Length];
        for (int i = 0; i < world.Length; i++) { world[i] = transform.MultiplyVector(source.Vertices[i]);
            if ((i & 511) == 0 && OutOfTime) yield return null; }
        // Static batches carry no per-renderer materials here; ShouldCover decides per submesh
        // from its bounds instead.
        Il2CppReferenceArray<Material> materials = batch == null ? renderer.sharedMaterials : null;
        // Edge keys are toggled per accepted triangle, so an edge shared by two top triangles
        // cancels out and only the border of each top region remains.
        Dictionary<EdgeKey, Edge> edges = options.EdgeSkirts ? [] : null;
        for (int sub = 0; sub < source.Indices.Length; sub++)
        { int[] item = source.Indices[sub]; if (item == null || (batch == null ? IsLiquidOrEffect(materials, sub) : !batch.ShouldCover(mesh.GetSubMesh(sub).bounds))) continue;
            for (int i = 0; i + 2 < item.Length; i += 3)
            { Vector3 a = world[item[i]], b = world[item[i + (mirrored ? 2 : 1)]], c = world[item[i + (mirrored ? 1 : 2)]];
                CollectSurface(chunks, shelter, surfaces, a, b, c, edges, offset);
                if ((i & 127) == 0 && OutOfTime) yield return null; }
        }
        // Without shelter, skirts are added at full depth right away; with shelter they wait for
        // classification in BuildSheltered.
        if (edges != null) foreach (Edge edge in edges.Values)
        { if (borders == null) AddSkirt(chunks, edge.A, edge.B, 1, 1);
        else borders.Add(edge); if (OutOfTime) yield return null; }
        // Releasing source lets a mesh that was not cached be collected during the remaining work.
        if (OutOfTime) yield return null; source = null; }
        // Cancels prefetched readbacks that the loop never consumed.
        CancelReadbacks();
        foreach (Terrain terrain in Object.FindObjectsOfType<Terrain>())
        {
            if (!terrain || !terrain.enabled || !terrain.drawHeightmap) continue; TerrainData data = terrain.terrainData; if (!data) continue;
            // resolution is the number of heightmap cells per side; a 513-sample heightmap gives
            // 512.
            Vector3 offset = terrain.GetPosition(); int resolution = data.heightmapResolution - 1;
            if (resolution < 1) continue;
            // Samples at most about 512 cells per side: 1024 cells give step 2 and 1000 give step
            // 2 (ceil of 1.95); the last row and column are clamped to resolution.
            int step = Mathf.Max(1, Mathf.CeilToInt(resolution / 512f)); Vector3 scale = data.heightmapScale;
            for (int z = 0; z < resolution; z += step)
            { int zNext = Mathf.Min(z + step, resolution); for (int x = 0; x < resolution; x += step)
              { int xNext = Mathf.Min(x + step, resolution);
                // The hole test uses the coarse cell's middle sample, clamped below resolution; x
                // 0 to 2 checks sample 1.
                if (!data.IsHole(Mathf.Min(resolution - 1, (x + xNext) / 2), Mathf.Min(resolution - 1, (z + zNext) / 2)))
                { Vector3 a = offset + new Vector3(x * scale.x, data.GetHeight(x, z), z * scale.z);
                  Vector3 b = offset + new Vector3(x * scale.x, data.GetHeight(x, zNext), zNext * scale.z);
                  Vector3 c = offset + new Vector3(xNext * scale.x, data.GetHeight(xNext, z), z * scale.z);
                  Vector3 d = offset + new Vector3(xNext * scale.x, data.GetHeight(xNext, zNext), zNext * scale.z);
                  // For a flat cell b - a points along +z and c - a along +x, so their cross
                  // product points straight up and both triangles face upward; points are already
                  // in world space, so no offset is added.
                  CollectSurface(chunks, shelter, surfaces, a, b, c, null, Vector3.zero);
                  CollectSurface(chunks, shelter, surfaces, c, b, d, null, Vector3.zero); }
                if ((x & 15) == 0 && OutOfTime) yield return null; }
            }
        }
        // Colliders are scanned when some meshes could not be read, or when shelter wants
        // colliders as roofs.
        int fallbackSurfaces = 0;
        if (collisionFallback.HasMissingMeshes || (shelter != null && options.UseColliders))
        {
            Il2CppArrayBase<Collider> colliders = Object.FindObjectsOfType<Collider>();
            // Distance ordering matters only for the fallback, so it is used only when meshes are
            // missing and a player focus exists; null colliders sort last.
            IEnumerable<Collider> ordered = !collisionFallback.HasMissingMeshes || collisionFocus == null ? colliders
                : colliders.OrderBy(c => c ? c.bounds.SqrDistance(origin) : float.PositiveInfinity);
            foreach (Collider collider in ordered)
            {
            // Keeps enabled, solid, non-rigidbody environment colliders outside the Ignore Raycast
            // layer, and leaves out the named ice sheet object.
            if (collider && collider.enabled && !collider.isTrigger && !collider.attachedRigidbody && (~Physics.IgnoreRaycastLayer & (1 << collider.gameObject.layer)) != 0
                && collider.gameObject.name != "BoneWinter ice sheet" && IsEnvironment(collider, heldLeft, heldRight))
            {
                if (shelter != null && options.UseColliders) shelter.AddCollider(collider);
                // Terrain colliders are skipped because terrain was already covered from its
                // heightmap.
                if (collisionFallback.HasMissingMeshes && fallbackSurfaces < MaxCollisionTriangles && collider.TryCast<TerrainCollider>() == null)
                    foreach (CollisionSnowSurface.Triangle triangle in collisionFallback.Reconstruct(collider, minUp, collisionFocus))
                    { if (triangle.Valid)
                        { CollectSurface(chunks, shelter, surfaces, triangle.A, triangle.B, triangle.C, null, Vector3.zero);
                            // The break leaves only this collider's triangles; the cap in the
                            // condition above stops every later collider.
                            if (++fallbackSurfaces == MaxCollisionTriangles) break; }
                        if (OutOfTime) yield return null; }
            }
            if (OutOfTime) yield return null;
        } }
        if (shelter != null)
        { foreach (int _ in shelter.SortColumns()) if (OutOfTime) yield return null;
            foreach (int _ in BuildSheltered(chunks, shelter, surfaces, borders)) yield return null; }
        // Publishes what is left; chunks already published early by GetChunk were cleared and
        // publish again only with new content.
        foreach (SnowChunk chunk in chunks.Values) { Publish(chunk); if (OutOfTime) yield return null; }
        log.Msg($"Snow coverage generated: {triangleCount:N0} surface triangles in {meshes.Count:N0} chunks. " +
            $"Recovered {recovered:N0} GPU meshes and sampled {fallbackSurfaces:N0} collision triangles. " +
            $"{skippedMeshes:N0} visual mesh instances were unavailable ({failedMeshes:N0} read errors).");
    }

    private static void AddMissingBounds(CollisionSnowSurface fallback, MeshRenderer renderer, StaticBatch batch)
    {
        // A batch reports the bounds of its own members instead of the shared renderer's bounds.
        if (batch == null) fallback.AddMissing(renderer.bounds); else batch.AddMissingBounds(fallback);
    }

    private void FailMesh(Mesh mesh, Exception error)
    { if (++failedMeshes <= 3) log.Warning("Could not read mesh '" + mesh.name + "': " + error.GetBaseException().Message); }
    static bool IsEnvironment(Component component, GameObject heldLeft, GameObject heldRight)
    {
        // Accepts only loaded scene objects outside DontDestroyOnLoad that have no physics body,
        // animator, player rig, entity or pool object above them and are not inside an object held
        // in either hand.
        GameObject instance = component.gameObject; Scene scene = instance.scene;
        if (!scene.IsValid() || !scene.isLoaded || scene.name == "DontDestroyOnLoad") return false;
        if (instance.GetComponentInParent<Rigidbody>() || instance.GetComponentInParent<Animator>()
            || instance.GetComponentInParent<RigManager>() || instance.GetComponentInParent<MarrowEntity>() || instance.GetComponentInParent<Poolee>()) return false;
        Transform transform = component.transform;
        return (!heldLeft || !transform.IsChildOf(heldLeft.transform)) && (!heldRight || !transform.IsChildOf(heldRight.transform));
    }

    static bool IsLiquidOrEffect(Il2CppReferenceArray<Material> materials, int index)
    {
        if (materials == null || materials.Length == 0) return false;
        // Submesh indices past the material list use the last material, so with two materials
        // submesh 3 checks material 1; no materials or a missing material means the submesh is
        // covered.
        Material material = materials[Math.Min(index, materials.Length - 1)];
        if (!material) return false;
        Shader shader = material.shader; string name = shader ? shader.name : string.Empty;
        return name.Contains("Water", StringComparison.OrdinalIgnoreCase) || name.Contains("Liquid", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Lava", StringComparison.OrdinalIgnoreCase) || name.Contains("Particle", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Decal", StringComparison.OrdinalIgnoreCase);
    }

    private void CollectSurface(Dictionary<Vector3Int, SnowChunk> chunks, SnowShelter shelter, List<Surface> surfaces,
        Vector3 a, Vector3 b, Vector3 c, Dictionary<EdgeKey, Edge> edges, Vector3 offset)
    {
        // The cross product's length is twice the triangle's area; degenerate or non-finite
        // triangles are dropped before anything is recorded.
        Vector3 normal = Vector3.Cross(b - a, c - a); float length = normal.magnitude;
        if (!float.IsFinite(length) || length < .000001f) return;
        a += offset; b += offset; c += offset;
        // Every solid triangle, steep or facing down, is offered to the shelter as a possible roof
        // before the slope test; -1 means no shelter.
        int roofId = shelter?.AddTriangle(a, b, c, normal.y) ?? -1;
        // Comparing against length * minUp avoids a division and equals testing the unit normal's
        // y.
        if (!(normal.y > length * minUp)) return;
        normal /= length;
        // Sheltered mode keeps the shelter's id for this triangle so Classify can be given it
        // later.
        if (surfaces == null) AddTop(chunks, a, b, c, normal, 1, 1, 1); else surfaces.Add(new(a, b, c, normal, roofId));
        if (edges != null) { ToggleEdge(edges, a, b, normal); ToggleEdge(edges, b, c, normal); ToggleEdge(edges, c, a, normal); }
    }

    /// <summary>
    /// Tracks the renderers of one static batch and their world bounds, and decides which submeshes
    /// of the combined mesh belong to eligible members and non-excluded materials.
    /// </summary>
    sealed class StaticBatch(Transform root)
    {
        internal Matrix4x4 WorldMatrix { get; } = root ? root.localToWorldMatrix : Matrix4x4.identity;
        private readonly List<Member> members = [];
        private bool allEligible = true;
        internal bool Processed;
        internal void Add(MeshRenderer renderer, bool eligible)
        {
            Il2CppReferenceArray<Material> materials = renderer.sharedMaterials;
            bool[] excluded = new bool[materials?.Length ?? 0];
            for (int i = 0; i < excluded.Length; i++) excluded[i] = IsLiquidOrEffect(materials, i);
            // allEligible stays true only while every member is eligible and none of its materials
            // is excluded, letting ShouldCover accept everything quickly.
            allEligible &= eligible && !excluded.Contains(true);
            members.Add(new(renderer.bounds, eligible, excluded));
        }

        internal void AddMissingBounds(CollisionSnowSurface fallback)
        {
            // Only eligible members with at least one coverable material, or no materials at all,
            // feed the collider fallback.
            foreach (Member member in members)
                if (member.Eligible && (member.Excluded.Length == 0 || member.Excluded.Contains(false))) fallback.AddMissing(member.Bounds);
        }

        internal bool ShouldCover(Bounds localBounds)
        {
            if (allEligible) return true;
            // Turns the local submesh box into a world axis-aligned box: each world extent is the
            // sum of the absolute projections of the three transformed local extents.
            Vector3 center = WorldMatrix.MultiplyPoint3x4(localBounds.center), extents = localBounds.extents;
            Vector3 x = WorldMatrix.MultiplyVector(new(extents.x, 0, 0)), y = WorldMatrix.MultiplyVector(new(0, extents.y, 0)),
                z = WorldMatrix.MultiplyVector(new(0, 0, extents.z));
            Vector3 reach = new(Mathf.Abs(x.x) + Mathf.Abs(y.x) + Mathf.Abs(z.x), Mathf.Abs(x.y) + Mathf.Abs(y.y) + Mathf.Abs(z.y), Mathf.Abs(x.z) + Mathf.Abs(y.z) + Mathf.Abs(z.z));
            Vector3 min = center - reach, max = center + reach; Member owner = null;
            float best = float.PositiveInfinity;
            // The owner is the member whose box, enlarged by 0.04 in size, holds the whole submesh
            // box, with ties broken by closest center and extents.
            foreach (Member member in members)
            { Bounds bounds = member.Bounds; bounds.Expand(.04f);
                if (!bounds.Contains(min) || !bounds.Contains(max)) continue;
                float distance = (member.Bounds.center - center).sqrMagnitude + (member.Bounds.extents - reach).sqrMagnitude;
                if (distance < best) { owner = member; best = distance; } }
            if (owner == null || !owner.Eligible) return false;
            // The n-th submesh matched to a member uses its n-th material, clamped to the last
            // one, which relies on submeshes being visited in index order.
            int material = owner.NextMaterial++;
            return owner.Excluded.Length == 0 || !owner.Excluded[Math.Min(material, owner.Excluded.Length - 1)];
        }

        private sealed class Member(Bounds bounds, bool eligible, bool[] excluded)
        {
            internal readonly Bounds Bounds = bounds;
            internal readonly bool Eligible = eligible;
            internal readonly bool[] Excluded = excluded;
            internal int NextMaterial;
        }
    }

    /// <summary>
    /// Collects one grid cell's triangles relative to Origin, the cell's lower corner, until
    /// Publish turns them into a mesh.
    /// </summary>
    sealed class SnowChunk(Vector3 origin)
    {
        internal readonly Vector3 Origin = origin;
        internal readonly List<Vector3> Vertices = [], Normals = [];
        internal readonly List<Color32> Colors = [];
        internal void Triangle(Vector3 a, Vector3 b, Vector3 c, Vector3 normal, float alphaA, float alphaB, float alphaC)
        {
            Vertices.Add(a - Origin); Vertices.Add(b - Origin); Vertices.Add(c - Origin);
            Normals.Add(normal); Normals.Add(normal); Normals.Add(normal);
            Colors.Add(CoverageColor(alphaA)); Colors.Add(CoverageColor(alphaB)); Colors.Add(CoverageColor(alphaC));
        }
        private static Color32 CoverageColor(float alpha)
        { return new(255, 255, 255, (byte)MathF.Round(alpha * 255f)); }
        internal void Clear() { Vertices.Clear(); Normals.Clear(); Colors.Clear(); }
    }

    readonly record struct BatchKey(int Mesh, int Root, int Scene);
    readonly struct EdgeKey : IEquatable<EdgeKey>
    { private readonly Vector3Int a, b;
        /// <summary>
        /// Endpoints are rounded to millimetres, so 0.0004 rounds to 0 and 0.0006 to 1; equality
        /// ignores endpoint order, and the XOR hash is symmetric so both orders hash alike.
        /// </summary>
        internal EdgeKey(Vector3 first, Vector3 second) { a = Vector3Int.RoundToInt(first * 1000); b = Vector3Int.RoundToInt(second * 1000); }
        public bool Equals(EdgeKey other) => a == other.a && b == other.b || a == other.b && b == other.a;
        public override bool Equals(object obj) => obj is EdgeKey other && Equals(other);
        public override int GetHashCode() => a.GetHashCode() ^ b.GetHashCode();
    }
    readonly record struct Surface(Vector3 A, Vector3 B, Vector3 C, Vector3 Normal, int RoofId);
    readonly record struct Edge(Vector3 A, Vector3 B, Vector3 Normal);
    readonly record struct SnowSample(Vector3 Point, bool Covered, float Depth);

    private IEnumerable<int> BuildSheltered(Dictionary<Vector3Int, SnowChunk> chunks, SnowShelter shelter,
        List<Surface> surfaces, List<Edge> borders)
    {
        // Explicit stacks of faces and segments replace recursion, so the subdivision can pause
        // when out of time.
        Stack<(Vector3, Vector3, Vector3, int)> faces = new();
        // Subdivision stops when the longest horizontal edge is no more than Resolution: a 4 m
        // edge with Resolution 0.5 splits at depths 0, 1 and 2 and becomes a leaf at depth 3 with
        // 0.5 m edges. Depth never goes past 8.
        float spacingSquared = options.Resolution * options.Resolution;
        foreach (Surface surface in surfaces)
        {
            Vector2 slope = SurfaceSlope(surface.Normal); faces.Push((surface.A, surface.B, surface.C, 0));
            while (faces.TryPop(out (Vector3 a, Vector3 b, Vector3 c, int depth) face))
            {
                ShelterRegion region = shelter.Classify(face.a, face.b, face.c, surface.RoofId);
                // Exposed faces are added whole, boundary faces are split or trimmed, and any
                // other region adds nothing.
                if (region == ShelterRegion.Exposed) AddTop(chunks, face.a, face.b, face.c, surface.Normal, 1, 1, 1);
                else if (region == ShelterRegion.Boundary)
                {
                    if (face.depth < 8 && Math.Max(HorizontalDistanceSquared(face.a, face.b),
                        Math.Max(HorizontalDistanceSquared(face.b, face.c), HorizontalDistanceSquared(face.c, face.a))) > spacingSquared)
                    {
                        Vector3 ab = (face.a + face.b) * .5f, bc = (face.b + face.c) * .5f, ca = (face.c + face.a) * .5f;
                        // Splitting by edge midpoints gives four faces with the parent's winding.
                        int depth = face.depth + 1; faces.Push((face.a, ab, ca, depth)); faces.Push((ab, face.b, bc, depth));
                        faces.Push((ca, bc, face.c, depth)); faces.Push((ab, bc, ca, depth));
                    }
                    else AddShelterLeaf(chunks, shelter, face.a, face.b, face.c, surface.Normal, slope);
                }
                if (OutOfTime) yield return 0;
            }
        }
        // Border skirts exist only when EdgeSkirts is on.
        if (borders == null) yield break;
        Stack<(Vector3, Vector3, int)> segments = new();
        foreach (Edge border in borders)
        { Vector2 slope = SurfaceSlope(border.Normal); segments.Push((border.A, border.B, 0));
            while (segments.TryPop(out (Vector3 a, Vector3 b, int depth) segment))
            { Vector3 middle = (segment.a + segment.b) * .5f; ShelterRegion region = shelter.Classify(segment.a, segment.b, middle, -1);
                if (region == ShelterRegion.Exposed) AddSkirt(chunks, segment.a, segment.b, 1, 1);
                else if (region == ShelterRegion.Boundary)
                {
                    if (segment.depth < 8 && HorizontalDistanceSquared(segment.a, segment.b) > spacingSquared)
                    { segments.Push((segment.a, middle, segment.depth + 1)); segments.Push((middle, segment.b, segment.depth + 1)); }
                    else { SnowSample center = Sample(shelter, middle, slope); AddShelteredSkirt(chunks, shelter,
                            Sample(shelter, segment.a, slope), center, slope); AddShelteredSkirt(chunks, shelter, center, Sample(shelter, segment.b, slope), slope); }
                }
                if (OutOfTime) yield return 0;
            }
        }
    }

    private void AddShelterLeaf(Dictionary<Vector3Int, SnowChunk> chunks, SnowShelter shelter, Vector3 a, Vector3 b, Vector3 c,
        Vector3 normal, Vector2 slope)
    {
        // Samples the corners and the centroid; the centroid reveals shelter inside a triangle
        // whose corners all agree.
        SnowSample sampleA = Sample(shelter, a, slope), sampleB = Sample(shelter, b, slope), sampleC = Sample(shelter, c, slope);
        SnowSample center = Sample(shelter, (a + b + c) / 3, slope);
        float corners = (sampleA.Depth + sampleB.Depth + sampleC.Depth) / 3;
        // && binds tighter than ||, so the face splits around the centroid when the corners agree
        // but the center differs, or when the open center's depth differs from the corner average
        // by more than 0.12.
        bool split = sampleA.Covered == sampleB.Covered && sampleB.Covered == sampleC.Covered &&
            sampleC.Covered != center.Covered || !center.Covered && Math.Abs(center.Depth - corners) > .12f;
        if (split)
        {
            ClipTop(chunks, shelter, sampleA, sampleB, center, normal, slope);
            ClipTop(chunks, shelter, sampleB, sampleC, center, normal, slope);
            ClipTop(chunks, shelter, sampleC, sampleA, center, normal, slope);
        }
        else ClipTop(chunks, shelter, sampleA, sampleB, sampleC, normal, slope);
    }

    private void ClipTop(Dictionary<Vector3Int, SnowChunk> chunks, SnowShelter shelter, SnowSample a, SnowSample b, SnowSample c, Vector3 normal, Vector2 slope)
    {
        // Counts covered corners: none keeps the whole triangle with its sampled depths, all three
        // keeps nothing.
        int covered = (a.Covered ? 1 : 0) + (b.Covered ? 1 : 0) + (c.Covered ? 1 : 0);
        if (covered == 0) { AddTop(chunks, a.Point, b.Point, c.Point, normal, a.Depth, b.Depth, c.Depth); return; }
        if (covered == 1)
        {
            // Cyclic rotation puts the single covered corner in a without changing the winding.
            if (b.Covered) { SnowSample temp = a; a = b; b = c; c = temp; }
            else if (c.Covered) { SnowSample temp = a; a = c; c = b; b = temp; }
            // Each lip is found by bisecting from an open corner toward the covered one, and the
            // remaining open quad is emitted as two triangles.
            SnowSample first = FindLip(shelter, b, a, slope), second = FindLip(shelter, c, a, slope);
            AddTop(chunks, first.Point, b.Point, c.Point, normal, first.Depth, b.Depth, c.Depth);
            AddTop(chunks, first.Point, c.Point, second.Point, normal, first.Depth, c.Depth, second.Depth);
        }
        else if (covered == 2)
        {
            // Cyclic rotation puts the single open corner in a, keeping the winding.
            if (!b.Covered) { SnowSample temp = a; a = b; b = c; c = temp; }
            else if (!c.Covered) { SnowSample temp = a; a = c; c = b; b = temp; }
            SnowSample first = FindLip(shelter, a, b, slope), second = FindLip(shelter, a, c, slope);
            AddTop(chunks, a.Point, first.Point, second.Point, normal, a.Depth, first.Depth, second.Depth);
        }
    }

    private void AddShelteredSkirt(Dictionary<Vector3Int, SnowChunk> chunks, SnowShelter shelter, SnowSample a, SnowSample b, Vector2 slope)
    {
        // A skirt is dropped when both ends are covered; a covered end is moved to the lip so the
        // skirt stops where the snow does.
        if (a.Covered && b.Covered) return;
        if (a.Covered) a = FindLip(shelter, b, a, slope);
        if (b.Covered) b = FindLip(shelter, a, b, slope);
        AddSkirt(chunks, a.Point, b.Point, a.Depth, b.Depth);
    }

    private SnowSample FindLip(SnowShelter shelter, SnowSample open, SnowSample covered, Vector2 slope)
    {
        // Seven bisection steps narrow the segment to 1/128 of its length, so a 0.5 m edge
        // resolves to about 3.9 mm.
        for (int i = 0; i < 7; i++)
        {
            SnowSample middle = Sample(shelter, (open.Point + covered.Point) * .5f, slope);
            if (middle.Covered) covered = middle; else open = middle;
        }
        // With feathering the lip has zero depth so the snow tapers away; otherwise it keeps full
        // thickness for a hard edge.
        return open with { Depth = options.Feather > 0 ? 0 : 1 };
    }

    private static SnowSample Sample(SnowShelter shelter, Vector3 point, Vector2 slope)
    { Exposure exposure = shelter.Sample(point, slope); return new(point, exposure.Covered, exposure.Depth); }

    /// <summary>
    /// Height change per unit x and z on the surface's plane: normal (-0.6, 0.8, 0) gives (0.75,
    /// 0). Normals reaching here passed the slope test, so y is positive.
    /// </summary>
    private static Vector2 SurfaceSlope(Vector3 normal) => new(-normal.x / normal.y, -normal.z / normal.y);
    private static float HorizontalDistanceSquared(Vector3 a, Vector3 b) { float x = a.x - b.x, z = a.z - b.z; return x * x + z * z; }

    private void AddTop(Dictionary<Vector3Int, SnowChunk> chunks, Vector3 a, Vector3 b, Vector3 c, Vector3 normal, float firstDepth, float secondDepth, float thirdDepth)
    { SnowChunk chunk = GetChunk(chunks, (a + b + c) / 3, 3);
        chunk.Triangle(Raise(a, firstDepth), Raise(b, secondDepth), Raise(c, thirdDepth), normal, firstDepth, secondDepth, thirdDepth);
        triangleCount++; }

    private static void ToggleEdge(Dictionary<EdgeKey, Edge> edges, Vector3 a, Vector3 b, Vector3 normal)
    { EdgeKey key = new(a, b); if (!edges.Remove(key)) edges.Add(key, new(a, b, normal)); }

    private Vector3 Raise(Vector3 point, float depth)
    {
        // Roughness adds Perlin noise of up to min(0.18 * Thickness, 0.009) * Roughness in either
        // direction; points with zero depth get none.
        float bump = 0; if (options.Roughness > 0 && depth > 0)
        { float noise = Mathf.PerlinNoise(point.x * 1.4f + point.y * .47f, point.z * 1.4f + 19.6f); bump = Mathf.Min(options.Thickness * .18f, .009f) * options.Roughness * (2 * noise - 1); }
        // Lifts the point 3 mm plus depth times the thickness: Thickness 0.05 at depth 1 without
        // roughness raises it 0.053.
        point.y += .003f + depth * (options.Thickness + bump);
        return point;
    }

    private void AddSkirt(Dictionary<Vector3Int, SnowChunk> chunks, Vector3 a, Vector3 b, float depthA, float depthB)
    {
        // The skirt faces sideways, perpendicular to the edge; an edge parallel to up has no such
        // direction and is skipped.
        Vector3 normal = Vector3.Cross(b - a, Vector3.up).normalized; if (normal.sqrMagnitude < .5f) return;
        SnowChunk chunk = GetChunk(chunks, (a + b) / 2, 6);
        Vector3 tallA = Raise(a, depthA), tallB = Raise(b, depthB);
        // The skirt's base sits 2 mm below the surface so no gap shows at its foot; two triangles
        // take six vertices.
        a.y -= .002f; b.y -= .002f;
        chunk.Triangle(tallA, a, tallB, normal, depthA, depthA, depthB); chunk.Triangle(tallB, a, b, normal, depthB, depthA, depthB);
    }

    private SnowChunk GetChunk(Dictionary<Vector3Int, SnowChunk> chunks, Vector3 center, int needed)
    {
        // Floor division maps points to cells, so x = -1 falls in cell -1 with origin -24.
        Vector3Int key = new(Mathf.FloorToInt(center.x / ChunkSize), Mathf.FloorToInt(center.y / ChunkSize), Mathf.FloorToInt(center.z / ChunkSize));
        if (!chunks.TryGetValue(key, out SnowChunk chunk)) chunks[key] = chunk = new((Vector3)key * ChunkSize);
        // A full chunk is published and emptied, then the same object keeps collecting for its
        // cell.
        if (chunk.Vertices.Count + needed > MaxChunkVertices) Publish(chunk);
        return chunk;
    }

    private void Publish(SnowChunk chunk)
    {
        // Empty chunks make no object, which also covers chunks emptied by an early publish.
        if (chunk.Vertices.Count == 0) return;
        // The overlay is placed at the chunk origin because the vertices are stored relative to
        // it.
        GameObject overlay = new("Snow overlay"); overlay.transform.SetParent(root.transform, false); overlay.transform.position = chunk.Origin;
        MeshFilter filter = overlay.AddComponent<MeshFilter>();
        Vector3[] vertices = chunk.Vertices.ToArray(), normals = chunk.Normals.ToArray(); Color32[] colors = chunk.Colors.ToArray();
        Mesh mesh = SnowImpressionPatch.MakeMesh(vertices, normals, colors);
        // The patch keeps its own arrays so later stamps and resets can rebuild the mesh without
        // reading it back.
        filter.sharedMesh = mesh; meshes.Add(new(filter, mesh, chunk.Origin, vertices, normals, colors));
        MeshRenderer renderer = overlay.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material; renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false; renderer.lightProbeUsage = LightProbeUsage.Off;
        renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
        // Emptying the lists lets the chunk refill after an early publish without duplicating
        // triangles.
        chunk.Clear();
    }
}

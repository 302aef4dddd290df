/*
 * Slows cart steering on ice, melts ice near active flame jets and lit fires, and draws the ice
 * sheet along with its break effects. A Harmony transpiler routes the cart's velocity step through
 * Steer, which limits how fast velocity can change when FenrirIce reports ice under the cart. Two
 * Update postfixes call FenrirIce.Melt on the host. FenrirIceVisuals expects Dirty for each
 * changed tile key, then Rebuild with the full tile map, which regroups only the dirty 8×8 chunks
 * into one four-submesh mesh each. Break emits fragment or vapor bursts from lazily made particle
 * systems, and Dispose releases the meshes, materials and texture it created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace Lorrato.MutantEnemies.Core;

/// <summary>
/// Rewrites CartSteer so that the single MoveTowards result written straight into the rigidbody's
/// linearVelocity comes from Steer instead. SteeringReady records whether the rewrite took place.
/// </summary>
[HarmonyPatch(typeof(PhysGrabCart), "CartSteer")]
internal static class IceCartMotion
{
    internal static bool SteeringReady { get; private set; }

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> code = [.. instructions];
        var move = AccessTools.Method(typeof(Vector3), nameof(Vector3.MoveTowards),
            [typeof(Vector3), typeof(Vector3), typeof(float)]);
        var setVelocity = AccessTools.PropertySetter(typeof(Rigidbody), nameof(Rigidbody.linearVelocity));
        // Collects every index where a call to MoveTowards(Vector3, Vector3, float) is directly
        // followed by the linearVelocity setter. The range stops one short of the end because i +
        // 1 is read, and a method that cannot be found yields no matches.
        int[] matches = [.. Enumerable.Range(0, code.Count - 1).Where(i =>
            move != null && setVelocity != null && code[i].Calls(move) && code[i + 1].Calls(setVelocity))];
        // Zero or several matches mean the method no longer has the expected shape, so the
        // instructions are returned unchanged and SteeringReady stays false.
        if (matches.Length != 1)
        {
            Log.Once("fenrir-cart-drive", "Fenrir: native cart steering changed, ice contact friction remains active.");
            return code;
        }

        int index = matches[0];
        // Loads argument 0, the cart instance, as Steer's fourth argument. Labels and exception
        // blocks move from the old call to this instruction, so branches that jumped to the call
        // still run the load first.
        CodeInstruction cart = new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(code[index]).MoveBlocksFrom(code[index]);

        code[index] = new CodeInstruction(OpCodes.Call,
            AccessTools.Method(typeof(IceCartMotion), nameof(Steer)));
        // Inserted before the replaced call, which leaves from, to, maxDelta and cart on the stack
        // in Steer's parameter order.
        code.Insert(index, cart);
        SteeringReady = true;
        return code;
    }

    /// <summary>
    /// Stands in for MoveTowards. On ice the per-call velocity change is cut to a fifth: a maxDelta
    /// of 1.5 becomes 0.3, so reaching the same target velocity takes five times as many steps.
    /// </summary>
    private static Vector3 Steer(Vector3 from, Vector3 to, float maxDelta, PhysGrabCart cart)
    {
        var manager = FenrirIce.Instance;
        // The tile count is checked first, so the position lookup is skipped while no ice exists.
        if (manager != null && manager.Tiles.Count > 0 && manager.HasIce(cart.transform.position))
            maxDelta *= 0.2f;
        return Vector3.MoveTowards(from, to, maxDelta);
    }
}

[HarmonyPatch(typeof(SemiZuperFlames), "Update")]
internal static class IceFlameJet
{
    private static void Postfix(SemiZuperFlames __instance)
    {
        // Runs on one frame in eight for each instance, with the instance id offsetting the frame
        // so different jets fall on different frames. Only the host melts ice, and only while the
        // native flag, read with a default of false, is set.
        if (((Time.frameCount + __instance.GetInstanceID()) & 7) != 0 ||
            !World.Host || !Native.Get(Native.ActiveFlames, __instance, false)) return;
        FenrirIce.Instance?.Melt(__instance.transform.position, __instance.transform.forward, 3.8f, 0.32f);
    }
}

[HarmonyPatch(typeof(Fire), "Update")]
internal static class IceOpenFire
{
    private static void Postfix(Fire __instance)
    {
        // Uses the same one-in-eight frame spreading as the flame jets. A fire with no prop light,
        // or whose light reads as off (default true), melts nothing.
        if (((Time.frameCount + __instance.GetInstanceID()) & 7) != 0 || !World.Host ||
            __instance.propLight == null || Native.Get(Native.PropLightOff, __instance.propLight, true)) return;
        // Passes a zero direction, unlike the flame jet, which passes its forward vector.
        FenrirIce.Instance?.Melt(__instance.transform.position, Vector3.zero, 1.05f, 0f);
    }
}

/// <summary>Chunked ice sheet meshes with an Arctic glaze and snowy rims, plus fragment and vapor effects.</summary>
internal sealed class FenrirIceVisuals : IDisposable
{
    private const string ArtResource = "Level/Arctic/Modules/Module - Arctic - P - 2 - Frozen Medbay";
    /// <summary>
    /// Height above the surface for the glaze and for the inner edge of the rim band; the outer rim
    /// edge sits at 0.004.
    /// </summary>
    private const float GlazeHeight = 0.02f;
    /// <summary>
    /// Number of tile keys along x and along z in one mesh chunk.
    /// </summary>
    private const int ChunkSize = 8;

    /// <summary>
    /// Index order is the side order used throughout: 0 back, 1 right, 2 front, 3 left, matching
    /// _joins, the Joins switch and the four-point groups in _rim.
    /// </summary>
    private static readonly Vector3Int[] Directions =
        [Vector3Int.back, Vector3Int.right, Vector3Int.forward, Vector3Int.left];

    private readonly Transform _parent;
    private Material[] _materials;
    private ParticleSystem _chips, _steam;
    private Mesh _chipMesh;
    private Material _steamMaterial;
    private Texture2D _steamMap;
    /// <summary>
    /// Captured once per Rebuild so that vertices computed in world space are stored relative to
    /// the parent.
    /// </summary>
    private Matrix4x4 _worldToLocal;

    /// <summary>
    /// Earliest Time.time for the next rebuild; calls before it return and leave their chunks
    /// dirty.
    /// </summary>
    private float _nextRebuild;

    internal bool UsesNativeIce { get; private set; }
    private readonly HashSet<Vector2Int> _dirty = new();
    private readonly Dictionary<Vector2Int, Chunk> _chunks = new();
    private readonly List<Vector3> _vertices = [];
    private readonly List<Vector2> _uv = [];
    /// <summary>
    /// Scratch index lists, one per submesh, in the order of _materials: glaze, snow rim, fissure,
    /// edge crystal.
    /// </summary>
    private readonly List<int>[] _faces = [new List<int>(), new List<int>(), new List<int>(), new List<int>()];
    /// <summary>
    /// Closed outline of the current tile with four points per side: side start, two interior
    /// points, side end. The segment from the last point of one side to the first point of the next
    /// is the corner cut.
    /// </summary>
    private readonly Vector2[] _rim = new Vector2[16];
    private readonly bool[] _joins = new bool[4];
    /// <summary>
    /// Tile keys grouped by chunk. The lists are cleared rather than removed so they are reused
    /// between rebuilds.
    /// </summary>
    private readonly Dictionary<Vector2Int, List<Vector3Int>> _buckets = new();

    internal FenrirIceVisuals(Transform parent)
    {
        _parent = parent;
    }

    /// <summary>
    /// Owns one chunk's GameObject and its mesh. The mesh is a separate object, so Destroy releases
    /// both.
    /// </summary>
    private sealed class Chunk
    {
        internal readonly GameObject Root;
        internal readonly Mesh Mesh = new() { name = "Fenrir ice sheet" };

        internal Chunk(Transform parent, Material[] materials)
        {
            Root = new GameObject("Fenrir ice sheet");
            Root.transform.SetParent(parent, false);
            Root.AddComponent<MeshFilter>().sharedMesh = Mesh;
            Renderer renderer = Root.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = materials;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = true;
            Mesh.MarkDynamic();
        }

        internal void Destroy()
        {
            UnityEngine.Object.Destroy(Root);
            UnityEngine.Object.Destroy(Mesh);
        }
    }

    /// <summary>
    /// Floor division keeps negative keys in the right chunk: x = -1 gives floor(-0.125) = -1,
    /// where integer division would give 0 and merge it with x = 0.
    /// </summary>
    private static Vector2Int ChunkOf(Vector3Int key) =>
        new(Mathf.FloorToInt(key.x / (float)ChunkSize), Mathf.FloorToInt(key.z / (float)ChunkSize));

    /// <summary>
    /// Marks the tile's chunk and the chunks of its four horizontal neighbours. A neighbour's
    /// straight or bulged edges depend on whether it joins this tile, and that neighbour may lie
    /// across a chunk border.
    /// </summary>
    internal void Dirty(Vector3Int key)
    {
        _dirty.Add(ChunkOf(key));
        foreach (var direction in Directions)
            _dirty.Add(ChunkOf(key + direction));
    }

    /// <summary>
    /// Runs once. The level prefab is searched for the two named materials, and the scan ends as
    /// soon as both are found.
    /// </summary>
    private void LoadArt()
    {
        if (_materials != null) return;
        var art = Resources.Load<GameObject>(ArtResource);
        Material nativeIce = null, snow = null;
        if (art != null)
            foreach (var renderer in art.GetComponentsInChildren<MeshRenderer>(true))
            {
                foreach (var material in renderer.sharedMaterials)
                {
                    if (material == null) continue;
                    if (material.name == "Arctic Ice Floor") nativeIce = material;
                    if (material.name == "Snow floor") snow = material;
                }
                if (nativeIce != null && snow != null) break;
            }

        UsesNativeIce = nativeIce != null;
        if (!UsesNativeIce)
            Log.Once("fenrir-ice-art", "Fenrir: the Arctic ice material was not found; using the lit fallback.");
        Shader standard = Shader.Find("Standard");
        // Copies are made so the tiling and tint changes below leave the level's own materials
        // untouched; without the source, a plain Standard material is used.
        Material glaze = nativeIce != null
            ? new Material(nativeIce)
            : new Material(standard) { color = new Color(0.35f, 0.6f, 0.68f) };
        glaze.name = "Fenrir glaze (Arctic Ice Floor)";
        // Each property is set only when the shader has it, which the Standard fallback may not.
        if (glaze.HasProperty("_Tiling")) glaze.SetVector("_Tiling", new Vector4(0.92f, 0.92f, 0, 0));
        if (glaze.HasProperty("_Tint_Mix"))
        {
            glaze.SetColor("_Tint_Color", new Color(0.62f, 0.84f, 0.95f));
            glaze.SetFloat("_Tint_Mix", 0.28f);
        }
        Material rim = snow != null
            ? new Material(snow)
            : new Material(standard) { color = new Color(0.7f, 0.84f, 0.89f) };
        rim.name = "Fenrir rim (Arctic Snow)";
        if (rim.HasProperty("_Tiling")) rim.SetVector("_Tiling", new Vector4(2.2f, 2.2f, 0, 0));
        Material fissure = new(standard)
        {
            name = "Fenrir fissures",
            color = new Color(0.065f, 0.15f, 0.2f)
        };
        fissure.SetFloat("_Glossiness", 0.56f);
        Material crystal = new(standard)
        {
            name = "Fenrir ice edge crystals",
            color = new Color(0.53f, 0.72f, 0.8f)
        };
        crystal.SetFloat("_Glossiness", 0.42f);
        crystal.EnableKeyword("_EMISSION");
        crystal.SetColor("_EmissionColor", new Color(0.038f, 0.088f, 0.11f));
        // The array order is the submesh order used by _faces and by Triangle's material argument.
        _materials = [glaze, rim, fissure, crystal];
    }

    internal void Rebuild(IReadOnlyDictionary<Vector3Int, IceTile> tiles)
    {
        if (_dirty.Count == 0) return;
        // With no graphics device no mesh is built and the dirty set is dropped.
        if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
        { _dirty.Clear(); return; }
        // Materials are loaded before the throttle check, so they exist even when this call builds
        // nothing.
        LoadArt();
        if (Time.time < _nextRebuild) return;
        _nextRebuild = Time.time + 0.08f;
        _worldToLocal = _parent.worldToLocalMatrix;

        // Only tiles in dirty chunks are bucketed, so the lookup tiles[key] below always finds its
        // key.
        foreach (var bucket in _buckets.Values) bucket.Clear();
        foreach (var pair in tiles)
        {
            Vector2Int chunkKey = ChunkOf(pair.Key);
            if (!_dirty.Contains(chunkKey)) continue;
            if (!_buckets.TryGetValue(chunkKey, out var bucket))
                _buckets[chunkKey] = bucket = [];
            bucket.Add(pair.Key);
        }

        foreach (var chunkKey in _dirty)
        {
            _vertices.Clear();
            _uv.Clear();
            foreach (var face in _faces) face.Clear();
            if (_buckets.TryGetValue(chunkKey, out var keys))
                foreach (var key in keys)
                    AddTile(key, tiles[key], tiles);

            // A dirty chunk left with no triangles loses its GameObject and mesh instead of
            // keeping an empty one.
            if (_vertices.Count == 0)
            {
                if (_chunks.TryGetValue(chunkKey, out var empty))
                {
                    empty.Destroy();
                    _chunks.Remove(chunkKey);
                }
                continue;
            }

            if (!_chunks.TryGetValue(chunkKey, out var chunk))
            {
                chunk = new Chunk(_parent, _materials);
                _chunks.Add(chunkKey, chunk);
            }
            Mesh mesh = chunk.Mesh;
            mesh.Clear();
            // Every triangle adds three fresh vertices, so a dense chunk can pass the 16-bit index
            // limit of 65535.
            if (_vertices.Count > 65535) mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(_vertices);
            mesh.SetUVs(0, _uv);
            mesh.subMeshCount = _faces.Length;
            // Bounds are skipped per submesh here; RecalculateBounds computes them once after all
            // submeshes are set.
            for (int i = 0; i < _faces.Length; i++) mesh.SetTriangles(_faces[i], i, false);
            // Vertices are not shared, so the recalculated normals are flat per triangle. Tangents
            // need both normals and UVs, so they come after.
            mesh.RecalculateNormals();
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
        }
        _dirty.Clear();
    }

    /// <summary>
    /// Builds one tile. Corners are chamfered and edges bulge only where there is no joining
    /// neighbour. Open edges get a glaze fan, a sloped snow band and sometimes a crystal shard, and
    /// weakened tiles get cracks.
    /// </summary>
    private void AddTile(Vector3Int key, IceTile tile, IReadOnlyDictionary<Vector3Int, IceTile> tiles)
    {
        IceSurface patch = tile.Surface;
        for (int i = 0; i < _joins.Length; i++)
            _joins[i] = Joins(key + Directions[i], patch, i, tiles);
        float left = patch.Left, right = patch.Right, back = patch.Back, front = patch.Front;
        // The smaller of width and depth scales the corner cuts, the bulges and the crack
        // threshold, so narrow tiles stay in proportion.
        float extent = Mathf.Min(right - left, front - back);

        // Fills the four rim points of one side. The two interior points sit 28–41% and 61–74%
        // along it. On an open side they are pushed inward by up to 10% of extent, while a joined
        // side stays straight to meet its neighbour.
        void Edge(int side, Vector2 from, Vector2 to, Vector2 inward)
        {
            int start = side * 4;
            _rim[start] = from;
            _rim[start + 3] = to;
            float bulge = _joins[side] ? 0f : extent * 0.1f;
            _rim[start + 1] = Vector2.Lerp(from, to, 0.28f + 0.13f * Variation(key, start + 30)) +
                inward * (bulge * Variation(key, start + 31));
            _rim[start + 2] = Vector2.Lerp(from, to, 0.61f + 0.13f * Variation(key, start + 32)) +
                inward * (bulge * Variation(key, start + 33));
        }

        float corner = extent * 0.19f;
        // A corner is cut only when neither side touching it joins. With extent 1 the cut is 0.19
        // × (0.4 to 0.92), which is between 0.076 and 0.175.
        float backLeft = _joins[0] || _joins[3] ? 0f : corner * Mathf.Lerp(0.4f, 0.92f, Variation(key, 0));
        float backRight = _joins[0] || _joins[1] ? 0f : corner * Mathf.Lerp(0.4f, 0.92f, Variation(key, 1));
        float frontRight = _joins[2] || _joins[1] ? 0f : corner * Mathf.Lerp(0.4f, 0.92f, Variation(key, 2));
        float frontLeft = _joins[2] || _joins[3] ? 0f : corner * Mathf.Lerp(0.4f, 0.92f, Variation(key, 3));
        Vector2 center = new((left + right) * 0.5f, (back + front) * 0.5f);
        // Sides are walked back left to right, right back to front, front right to left, then left
        // front to back, so the 16 points form one closed loop.
        Edge(0, new Vector2(left + backLeft, back), new Vector2(right - backRight, back), Vector2.up);
        Edge(1, new Vector2(right, back + backRight), new Vector2(right, front - frontRight), Vector2.left);
        Edge(2, new Vector2(right - frontRight, front), new Vector2(left + frontLeft, front), Vector2.down);
        Edge(3, new Vector2(left, front - frontLeft), new Vector2(left, back + backLeft), Vector2.right);

        for (int p = 0; p < _rim.Length; p++)
        {
            Vector2 from = _rim[p];
            Vector2 to = _rim[(p + 1) % _rim.Length];
            // Skips collapsed segments, such as a corner segment whose cut is zero.
            if ((from - to).sqrMagnitude < 1e-05f) continue;
            int side = p / 4;
            // A joined side, or the corner segment leading into a joined side, gets only a flat
            // glaze triangle, so the surface meets the neighbour without a rim.
            if (_joins[side] || p % 4 == 3 && _joins[(side + 1) % 4])
            {
                // Vertices are given as center, to, from, the reverse of the loop order; the glaze
                // fan below uses the same order.
                Triangle(Point(patch, center, GlazeHeight), Point(patch, to, GlazeHeight), Point(patch, from, GlazeHeight), 0);
                continue;
            }

            // Inner glaze points are pulled 9–18% toward the center, leaving room for the rim band
            // that slopes from glaze height down to 0.004 at the outline.
            float inFrom = Mathf.Lerp(0.09f, 0.18f, Variation(key, p + 4));
            float inTo = Mathf.Lerp(0.09f, 0.18f, Variation(key, (p + 1) % _rim.Length + 4));
            Vector3 glazeFrom = Point(patch, Vector2.Lerp(from, center, inFrom), GlazeHeight);
            Vector3 glazeTo = Point(patch, Vector2.Lerp(to, center, inTo), GlazeHeight);
            Vector3 rimFrom = Point(patch, from, 0.004f);
            Vector3 rimTo = Point(patch, to, 0.004f);
            Triangle(Point(patch, center, GlazeHeight), glazeTo, glazeFrom, 0);
            Triangle(glazeFrom, glazeTo, rimFrom, 1);
            Triangle(rimFrom, glazeTo, rimTo, 1);

            float crystal = Variation(key, p + 53);
            // Shards go only on side segments, not corner cuts, that are longer than about 0.118
            // (squared length 0.014), and only when the sample exceeds 0.16.
            if (p % 4 != 3 && (from - to).sqrMagnitude > 0.014f && crystal > 0.16f)
            {
                Vector3 a = Vector3.Lerp(rimFrom, rimTo, crystal * 0.42f);
                // The base spans 57% of the segment unless clipped at 98%. The tip lies 35% of the
                // way from the base midpoint toward the inner glaze edge.
                Vector3 b = Vector3.Lerp(rimFrom, rimTo, Mathf.Min(0.98f, crystal * 0.42f + 0.57f));
                Vector3 tip = Vector3.Lerp(Vector3.Lerp(glazeFrom, glazeTo, 0.52f), (a + b) * 0.5f, 0.65f);
                // A small lift keeps the shard just above the rim faces it overlaps.
                Vector3 lift = Vector3.up * 0.0018f;
                Triangle(tip + lift, b + lift, a + lift, 3);
            }
        }

        if (tile.Strength < 3 && extent > 0.19f)
        {
            Vector2 origin = Vector2.Lerp(center, _rim[1], Variation(key, 20) * 0.24f);
            // Crack count is 4 minus strength: strength 2 gives 2 cracks, 1 gives 3, and 0 gives
            // 4.
            int count = 3 - tile.Strength + 1;
            // Picks a starting rim point from 0 to 15. Crack n aims at rim point (first + 5n) mod
            // 16, so with first = 14 and three cracks they aim at points 14, 3 and 8.
            int first = (int)(Variation(key, 21) * 15.99f);
            for (int n = 0; n < count; n++)
            {
                Vector2 end = Vector2.Lerp(origin, _rim[(first + n * 5) % _rim.Length], 0.82f);
                Vector2 along = end - origin;
                // Each crack bends at 43% of its length, offset sideways by 19% of that length.
                Vector2 bend = origin + along * 0.43f + new Vector2(-along.y, along.x) * 0.19f;
                // Each half is drawn twice: a wider strip in the crystal material at 0.023, then a
                // narrower dark fissure strip just above it at 0.026.
                Fissure(patch, origin, bend, 0.023f, 0.023f, 3);
                Fissure(patch, bend, end, 0.016f, 0.023f, 3);
                Fissure(patch, origin, bend, 0.01f, 0.026f, 2);
                Fissure(patch, bend, end, 0.007f, 0.026f, 2);
            }
        }
    }

    /// <summary>
    /// A side joins when a tile at the neighbouring key, or one level above or below it, has its
    /// facing edge within 0.025 of this edge. Both surfaces must also be within 0.045 in height at
    /// the neighbour's center clamped into this tile. Example: a back edge at 2.0 against a front
    /// edge at 1.99 gives a gap of 0.01.
    /// </summary>
    private static bool Joins(Vector3Int other, IceSurface patch, int side, IReadOnlyDictionary<Vector3Int, IceTile> tiles)
    {
        for (int dy = -1; dy <= 1; dy++)
        {
            if (!tiles.TryGetValue(other + new Vector3Int(0, dy, 0), out var neighbour)) continue;
            IceSurface surface = neighbour.Surface;
            float gap = side switch
            {
                0 => patch.Back - surface.Front,
                1 => surface.Left - patch.Right,
                2 => surface.Back - patch.Front,
                _ => patch.Left - surface.Right
            };
            float x = Mathf.Clamp(surface.Center.x, patch.Left, patch.Right);
            float z = Mathf.Clamp(surface.Center.z, patch.Back, patch.Front);
            if (Mathf.Abs(gap) <= 0.025f && Mathf.Abs(patch.Height(x, z) - surface.Height(x, z)) < 0.045f)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Hashes the tile key and sample index to a value from 0 to 1 in 1024 steps, so the same tile
    /// always rebuilds with the same shape. The sample ranges 0–3, 4–19, 20–21, 30–45 and 53–68
    /// keep each shape parameter independent.
    /// </summary>
    private static float Variation(Vector3Int key, int sample)
    {
        int hash = key.x * 73856093 ^ key.y * 19349663 ^ key.z * 83492791 ^ sample * 1640531527;
        // The unsigned shift mixes high bits into the low ones before only the low 10 bits are
        // kept.
        return (uint)((hash ^ (hash >>> 16)) * -2048144777 & 1023) / 1023f;
    }

    /// <summary>
    /// Lifts a 2D outline point (x, z) to the surface height at that spot, plus an offset.
    /// </summary>
    private static Vector3 Point(IceSurface patch, Vector2 point, float above) =>
        new(point.x, patch.Height(point.x, point.y) + above, point.y);

    /// <summary>
    /// Builds a quad from one point to the other whose half-width narrows to 30% at the end, so
    /// cracks taper.
    /// </summary>
    private void Fissure(IceSurface patch, Vector2 from, Vector2 to, float width, float height, int material)
    {
        Vector2 direction = (to - from).normalized;
        Vector2 side = new Vector2(-direction.y, direction.x) * width;
        Vector3 startLeft = Point(patch, from + side, height);
        Vector3 startRight = Point(patch, from - side, height);
        Vector3 endLeft = Point(patch, to + side * 0.3f, height);
        Vector3 endRight = Point(patch, to - side * 0.3f, height);
        Triangle(startLeft, endRight, startRight, material);
        Triangle(startLeft, endLeft, endRight, material);
    }

    private void Triangle(Vector3 a, Vector3 b, Vector3 c, int material)
    {
        Vertex(a, material);
        Vertex(b, material);
        Vertex(c, material);
    }

    private void Vertex(Vector3 point, int material)
    {
        // Indexes the vertex about to be added; no vertex is reused between triangles.
        _faces[material].Add(_vertices.Count);
        _vertices.Add(_worldToLocal.MultiplyPoint3x4(point));
        // UVs come from world x and z before the local transform, so texture patterns line up
        // across tiles and chunks.
        _uv.Add(new Vector2(point.x, point.z));
    }

    /// <summary>
    /// The fragment and vapor systems are made once and reused. Moving a system for each new burst
    /// leaves earlier particles in place, because they simulate in world space.
    /// </summary>
    internal void Break(IceSurface patch, bool melt)
    {
        if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
        // Materials must exist here because the fragment system uses the glaze material.
        LoadArt();
        ParticleSystem system = melt
            ? (_steam != null ? _steam : _steam = Steam())
            : (_chips != null ? _chips : _chips = Chips());
        system.transform.position = patch.Center + Vector3.up * 0.05f;
        system.Emit(melt ? 6 : 8);
    }

    private ParticleSystem Emitter(string name, float lifetime, float speed, float size, float gravity)
    {
        var root = new GameObject(name);
        root.transform.SetParent(_parent, false);
        var system = root.AddComponent<ParticleSystem>();
        // Stopped and cleared right away so nothing plays. With emission disabled, particles
        // appear only through Emit.
        system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = system.main;
        main.loop = false;
        main.playOnAwake = false;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        // Each randomized value ranges from a fraction of the given maximum up to it: 65% for
        // lifetime, 48% for speed and 55% for size.
        main.startLifetime = new ParticleSystem.MinMaxCurve(lifetime * 0.65f, lifetime);
        main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.48f, speed);
        main.startSize = new ParticleSystem.MinMaxCurve(size * 0.55f, size);
        main.gravityModifier = gravity;
        main.maxParticles = 144;
        var emission = system.emission;
        emission.enabled = false;
        var shape = system.shape;
        shape.shapeType = ParticleSystemShapeType.Cone;
        // Rotating the cone -90° around x points its axis up, so particles spray upward in a 40°
        // cone from a 0.25 radius.
        shape.rotation = new Vector3(-90f, 0f, 0f);
        shape.radius = 0.25f;
        shape.angle = 40f;
        return system;
    }

    private ParticleSystem Chips()
    {
        var system = Emitter("Fenrir ice fragments", 0.52f, 2f, 0.12f, 0.72f);
        _chipMesh = new Mesh { name = "Fenrir ice fragment" };
        // A four-vertex tetrahedron with four faces; each fragment particle renders it with the
        // glaze material.
        _chipMesh.vertices =
        [
            new Vector3(-0.5f, 0f, -0.27f), new Vector3(0.5f, 0f, 0.12f),
            new Vector3(-0.06f, 0f, 0.43f), new Vector3(-0.04f, 0.22f, 0.03f)
        ];
        _chipMesh.uv = [Vector2.zero, Vector2.right, Vector2.up, new Vector2(0.4f, 0.4f)];
        _chipMesh.triangles = [0, 1, 2, 0, 3, 1, 1, 3, 2, 2, 3, 0];
        _chipMesh.RecalculateNormals();
        _chipMesh.RecalculateTangents();
        var renderer = system.GetComponent<ParticleSystemRenderer>();
        renderer.renderMode = ParticleSystemRenderMode.Mesh;
        renderer.mesh = _chipMesh;
        renderer.sharedMaterial = _materials[0];
        return system;
    }

    private ParticleSystem Steam()
    {
        // Negative gravity makes the vapor drift slowly upward.
        var system = Emitter("Fenrir melt vapor", 0.73f, 0.96f, 0.45f, -0.035f);
        _steamMap = new Texture2D(32, 32, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        var pixels = new Color[32 * 32];
        for (int y = 0; y < 32; y++)
            for (int x = 0; x < 32; x++)
            {
                // Distance of the pixel center from the texture center, scaled so the edges lie at
                // 1. Alpha is (1 − d)^1.75 × 0.52, about 0.48 near the center and zero at and
                // beyond the edge circle.
                float distance = new Vector2((x + 0.5f) * 2f / 32f - 1f, (y + 0.5f) * 2f / 32f - 1f).magnitude;
                pixels[y * 32 + x] = new Color(0.87f, 0.95f, 1f, Mathf.Pow(Mathf.Clamp01(1f - distance), 1.75f) * 0.52f);
            }
        _steamMap.SetPixels(pixels);
        // The CPU copy is released after upload, since the pixels are not changed again.
        _steamMap.Apply(false, true);
        _steamMaterial = new Material(Shader.Find("Particles/Standard Unlit")) { mainTexture = _steamMap };
        // Together with the _ALPHABLEND_ON keyword and disabled depth writes, these settings make
        // the vapor draw as alpha-blended transparency.
        _steamMaterial.SetFloat("_Mode", 2f);
        _steamMaterial.SetInt("_SrcBlend", 5);
        _steamMaterial.SetInt("_DstBlend", 10);
        _steamMaterial.SetInt("_ZWrite", 0);
        _steamMaterial.EnableKeyword("_ALPHABLEND_ON");
        _steamMaterial.renderQueue = 3000;
        system.GetComponent<ParticleSystemRenderer>().sharedMaterial = _steamMaterial;
        return system;
    }

    /// <summary>
    /// Destroys the chunk objects and meshes, the four materials made in LoadArt, the fragment
    /// mesh, and the vapor material and texture.
    /// </summary>
    public void Dispose()
    {
        foreach (var chunk in _chunks.Values) chunk.Destroy();
        if (_materials != null)
            foreach (var material in _materials)
                UnityEngine.Object.Destroy(material);
        if (_chipMesh != null) UnityEngine.Object.Destroy(_chipMesh);
        if (_steamMaterial != null) UnityEngine.Object.Destroy(_steamMaterial);
        if (_steamMap != null) UnityEngine.Object.Destroy(_steamMap);
    }
}

/*
 * Maps the generated level into room-to-room openings and answers which room a point is in, which
 * opening a walker came through and which door lies across from it. Build walks each pair of
 * linked path points in different rooms. It places each opening on a nearby connector or on the
 * first room's wall, measures its width and height with raycasts, and stores one LoomPortal per
 * distinct opening. For and Entry only see what the last Build stored, while At queries the
 * physics scene directly. LoomMirrorMath reflects points, directions and rotations across a plane.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Lorrato.MutantEnemies.Core;

// Derived from finished level connection points, not from preview or spawn positions.
internal readonly struct LoomPortal
{
    /// <summary>
    /// Normal points from room A toward room B; Build flips every candidate facing to agree with
    /// the A-to-B path.
    /// </summary>
    internal readonly RoomVolume A;
    internal readonly RoomVolume B;
    internal readonly Vector3 Floor;
    internal readonly Vector3 Normal;
    internal readonly float Width, Height;
    internal LoomPortal(RoomVolume a, RoomVolume b, Vector3 floor, Vector3 normal, float width, float height)
    { A = a; B = b; Floor = floor; Normal = normal; Width = width; Height = height; }
    /// <summary>
    /// Any room other than A, including one not on this portal, yields A.
    /// </summary>
    internal RoomVolume Other(RoomVolume room) => A == room ? B : A;
    /// <summary>
    /// Gives the direction that leads into the given room: -Normal into A, Normal into B.
    /// </summary>
    internal Vector3 Into(RoomVolume room) => A == room ? -Normal : Normal;
}

internal static class LoomMirrorMath
{
    /// <summary>
    /// Reflects across the plane through center; the formula assumes normal has unit length.
    /// </summary>
    internal static Vector3 Point(Vector3 point, Vector3 center, Vector3 normal)
        => point - 2f * Vector3.Dot(point - center, normal) * normal;
    internal static Vector3 Direction(Vector3 direction, Vector3 normal)
        => direction - 2f * Vector3.Dot(direction, normal) * normal;
    /// <summary>
    /// Only forward and up are reflected; LookRotation rebuilds a right-handed frame from them, so
    /// the result stays a proper rotation.
    /// </summary>
    internal static Quaternion Rotation(Quaternion rotation, Vector3 normal)
        => Quaternion.LookRotation(Direction(rotation * Vector3.forward, normal), Direction(rotation * Vector3.up, normal));
    /// <summary>
    /// Picks the door whose horizontal direction from the inside point best matches the direction
    /// from the entry door to that point, or -1 for fewer than two doors or an entry outside the
    /// list.
    /// </summary>
    internal static int Opposite(IReadOnlyList<Vector3> doors, int entry, Vector3 inside)
    {
        if (doors.Count < 2 || entry < 0 || entry >= doors.Count) return -1;
        Vector3 toInside = inside - doors[entry];
        toInside.y = 0f;
        // When inside lies within 0.1 m of the entry door, the average of all door positions is
        // used instead.
        if (toInside.sqrMagnitude < 0.01f)
        {
            Vector3 center = Vector3.zero;
            for (int i = 0; i < doors.Count; i++) center += doors[i];
            toInside = center / doors.Count - doors[entry];
            toInside.y = 0f;
        }
        toInside.Normalize();
        float best = float.MinValue; int result = -1;
        for (int i = 0; i < doors.Count; i++)
        {
            if (i == entry) continue;
            Vector3 candidate = doors[i] - inside;
            candidate.y = 0f;
            // Alignment dominates and distance only breaks near ties: with toInside (1,0,0), a
            // door 5 m ahead scores 100 + 0.05 = 100.05, while one 3 m to the side scores 0 +
            // 0.03.
            float score = Vector3.Dot(toInside, candidate.normalized) * 100f + candidate.magnitude * 0.01f;
            if (score > best) { result = i; best = score; }
        }
        return result;
    }
}

internal sealed class LoomRooms
{
    private readonly List<LoomPortal> _portals = new List<LoomPortal>();
    /// <summary>
    /// Shared overlap buffer; at most 32 colliders are considered per query.
    /// </summary>
    private readonly Collider[] _roomHits = new Collider[32];
    internal IReadOnlyList<LoomPortal> Portals => _portals;
    /// <summary>
    /// Returns the room volume containing a point 0.5 m above the foot, or null when none does.
    /// </summary>
    internal RoomVolume At(Vector3 foot, RoomVolume previous = null)
    {
        Vector3 sample = foot + Vector3.up * 0.5f;
        int count = Physics.OverlapSphereNonAlloc(sample, 0.04f, _roomHits, Layers.RoomVolume, QueryTriggerInteraction.Collide);
        RoomVolume best = null; int bestScore = int.MinValue;
        for (int i = 0; i < count; i++)
        {
            Collider collider = _roomHits[i];
            // Keeps only colliders whose closest point is within about 0.055 m (squared 0.003) of
            // the sample, which holds when the sample lies inside them.
            if (collider == null || collider.ClosestPoint(sample) - sample is Vector3 offset && offset.sqrMagnitude > 0.003f) continue;
            RoomVolume room = collider.GetComponentInParent<RoomVolume>();
            if (room == null) continue;
            // Priority volumes outrank others by 1000 plus their priority, and the previous room
            // wins ties by 1: two plain rooms score 0 and 1, so the previous one is kept.
            int score = (room.priorityVolume ? room.priority + 1000 : 0) + (room == previous ? 1 : 0);
            if (score > bestScore) { best = room; bestScore = score; }
        }
        return best;
    }
    private static readonly RaycastHit[] SolidHits = new RaycastHit[32];
    /// <summary>
    /// Rebuilds the portal list from scratch; it stays empty when no generated level exists.
    /// </summary>
    internal void Build()
    {
        _portals.Clear();
        var level = LevelGenerator.Instance;
        if (level == null || !level.Generated) return;
        // Semantic level connectors are more authoritative than raw post-processing geometry.
        var connectors = UnityEngine.Object.FindObjectsByType<ModuleConnectObject>(FindObjectsSortMode.None)
            .Where(d => d.ModuleConnecting).ToArray();
        HashSet<ulong> seen = new HashSet<ulong>();
        foreach (LevelPoint a in level.LevelPathPoints)
        {
            if (a == null || a.Room == null) continue;
            foreach (LevelPoint b in a.ConnectedPoints)
            {
                if (b == null || b.Room == null || b.Room == a.Room) continue;
                uint lo = (uint)a.GetInstanceID(), hi = (uint)b.GetInstanceID();
                // The smaller instance ID goes in the high 32 bits, so a-b and b-a produce one key
                // and each link is handled once.
                ulong key = ((ulong)Math.Min(lo, hi) << 32) | Math.Max(lo, hi);
                if (!seen.Add(key)) continue;
                Vector3 toward = b.transform.position - a.transform.position;
                toward.y = 0f;
                // Points closer than 0.1 m or further than 18 m apart horizontally give no portal.
                if (toward.sqrMagnitude < 0.01f || toward.magnitude > 18f) continue;
                Vector3 normal = toward.normalized;
                Vector3 floor = (a.transform.position + b.transform.position) * 0.5f;
                float nearest = 2.5f;
                // Connectors within 1.5 m of the a-b segment and within 2.5 m of the current floor
                // estimate move the floor onto themselves, and each accepted one tightens the
                // distance limit.
                foreach (ModuleConnectObject connector in connectors)
                {
                    if (World.DistanceToSegment(connector.transform.position, a.transform.position, b.transform.position) > 1.5f) continue;
                    if (Vector3.Distance(connector.transform.position, floor) > nearest) continue;
                    nearest = Vector3.Distance(connector.transform.position, floor);
                    floor = connector.transform.position;
                    Vector3 facing = connector.transform.forward; facing.y = 0f;
                    // A connector's forward sets the normal only when it tilts less than about 18
                    // degrees from horizontal (horizontal length squared above 0.9), flipped to
                    // agree with a-to-b.
                    if (facing.sqrMagnitude > 0.9f) normal = Vector3.Dot(facing, toward) >= 0f ? facing.normalized : -facing.normalized;
                }
                // Still 2.5 means no connector was accepted.
                if (nearest == 2.5f)
                {
                    // Without a connector, the nearest wall of the first room along the path marks the opening.
                    Ray ray = new Ray(b.transform.position + Vector3.up, -normal);
                    float closest = float.MaxValue;
                    foreach (Collider wall in a.Room.GetComponentsInChildren<Collider>())
                    {
                        // The ray starts 1 m above b and reaches 1 m past a; the nearest hit on
                        // a's colliders sets the floor 1 m below the hit point.
                        if (!wall.Raycast(ray, out RaycastHit hit, toward.magnitude + 1f) || hit.distance >= closest) continue;
                        closest = hit.distance; floor = hit.point - Vector3.up;
                        // Only near-vertical surfaces decide the facing.
                        if (Mathf.Abs(hit.normal.y) < 0.2f)
                            normal = Vector3.Dot(hit.normal, toward) >= 0f ? hit.normal : -hit.normal;
                    }
                }
                Vector3 lateral = Vector3.Cross(Vector3.up, normal);
                Vector3 center = floor + Vector3.up * 1.1f;
                // Side clearances are measured 1.1 m up, up to 3.5 m each way, and lateral points
                // to the right of normal.
                float leftGap = Clearance(center, -lateral, 3.5f), rightGap = Clearance(center, lateral, 3.5f);
                float width = Mathf.Clamp(leftGap + rightGap, 1.1f, 6f);
                // Centres the opening in the gap: left 1 m and right 3 m give width 4 and move the
                // floor 1 m toward the right.
                floor += lateral * ((rightGap - leftGap) * 0.5f);
                // Measured upward from 0.15 m above the floor: a ceiling hit at 2.85 m gives 3.0,
                // and results are held between 2 and 4.5 m.
                float height = Mathf.Clamp(Clearance(floor + Vector3.up * 0.15f, Vector3.up, 4.5f) + 0.15f, 2f, 4.5f);
                // Drops a candidate when the same room pair already has a portal within 2 m whose
                // normal is within about 49 degrees of parallel or antiparallel to this one.
                if (_portals.Any(p => ((p.A == a.Room && p.B == b.Room)
                    || (p.A == b.Room && p.B == a.Room))
                    && Vector3.Distance(p.Floor, floor) < 2f && Mathf.Abs(Vector3.Dot(p.Normal, normal)) > 0.65f)) continue;
                _portals.Add(new LoomPortal(a.Room, b.Room, floor, normal, width, height));
            }
        }
    }
    /// <summary>
    /// Returns the distance to the nearest counted hit along the ray, or limit when nothing counts.
    /// </summary>
    private static float Clearance(Vector3 origin, Vector3 direction, float limit)
    {
        int hitCount = Physics.RaycastNonAlloc(origin, direction, SolidHits, limit,
            Layers.DefaultPlayerOnlyStatic, QueryTriggerInteraction.Ignore);
        float distance = limit;
        // The hit buffer is not sorted by distance, so every hit is checked for the minimum.
        for (int h = 0; h < hitCount; h++)
        {
            RaycastHit hit = SolidHits[h]; Collider collider = hit.collider;
            // Enemies, players, grabbable objects and mirror gates don't bound an opening, and
            // hits within 0.06 m of the origin are ignored too.
            if (collider == null || collider.GetComponentInParent<EnemyParent>() != null
                || collider.GetComponentInParent<PlayerAvatar>() != null
                || collider.GetComponentInParent<PlayerController>() != null
                || collider.GetComponentInParent<PhysGrabObject>() != null
                || collider.GetComponentInParent<LoomMirrorGate>() != null) continue;
            if (hit.distance > 0.06f && hit.distance < distance) distance = hit.distance;
        }
        return distance;
    }
    /// <summary>
    /// Returns a new list, so callers may keep or change it without touching the portal set.
    /// </summary>
    internal List<LoomPortal> For(RoomVolume room) => _portals.Where(p => p.A == room || p.B == room).ToList();
    /// <summary>
    /// Finds the portal nearest to the pre-entry position whose far side is the previous room; if
    /// none leads there it retries over all portals, returning -1 only for an empty list.
    /// </summary>
    internal static int Entry(IReadOnlyList<LoomPortal> doors, RoomVolume current, RoomVolume previous, Vector3 before)
    {
        int index = -1; float best = float.MaxValue;
        for (int i = 0; i < doors.Count; i++)
        {
            if (previous != null && doors[i].Other(current) != previous) continue;
            float d = (doors[i].Floor - before).sqrMagnitude;
            if (d < best) { best = d; index = i; }
        }
        return index >= 0 || previous == null ? index : Entry(doors, current, null, before);
    }
}

/*
 * Plans a blade move around an upright board or door near a target, and checks that the whole move
 * fits the level. Choose gathers colliders around a point just ahead of the target's torso and
 * probes near-vertical faces on each one. For each face it builds two SwitchbladeRoute candidates,
 * one for each sweep direction. Each candidate is scored on how close the blade passes the target,
 * how far away the start is and how well it lines up. Only candidates that pass OpenRoute can win:
 * the hop, the pin check, the arc and the landing. Clear and RoomForBody are the shared sweep and
 * overlap tests, and both reuse static buffers.
 */
namespace Lorrato.MutantEnemies.Core;

using System;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// Point and Face are stored in the door transform's local space when a door is given, and in world
/// space otherwise. This lets Pivot and Normal follow the door as it swings. A DoorId of 0 marks a
/// route with no door.
/// </summary>
internal sealed class SwitchbladeRoute(int doorId, PhysGrabHinge door, Collider surface,
    Vector3 point, Vector3 face, int side)
{
    internal const float Radius = .84f, Shoulder = .54f, Edge = .67f;
    internal readonly PhysGrabHinge Door = door;
    internal readonly Collider Surface = surface;
    internal readonly Vector3 Point = point, Face = face;
    internal readonly int Side = side, DoorId = doorId;
    internal Vector3 Pivot => Door != null ? Door.transform.TransformPoint(Point) : Point;
    internal Vector3 Normal => StatuesAmbush.Flat(Door != null ? Door.transform.TransformDirection(Face) : Face).normalized;
    /// <summary>
    /// The angle runs from -90·Side at fraction 0, through 0 (straight along Normal) at 0.5, to
    /// +90·Side at 1. The result is a half-circle sweep from one side of the face, across its
    /// front, to the other side.
    /// </summary>
    internal Vector3 Out(float fraction)
        => Quaternion.AngleAxis(Side * (Mathf.Clamp01(fraction) * 180f - 90f), Vector3.up) * Normal;
    /// <summary>
    /// The body centre sits 0.54 out from the face and a further 0.84 along Out, lifted 0.06. At
    /// fraction 0.5 that puts it 1.38 in front of the pivot.
    /// </summary>
    internal Vector3 Center(float fraction) => Pivot + Vector3.up * .06f + Normal * Shoulder + Out(fraction) * Radius;
    internal Vector3 Tip(float fraction) => Center(fraction) + Out(fraction) * Edge;
    /// <summary>
    /// A route with no door stays valid. A door route is lost once the hinge is destroyed,
    /// disabled, broken or dead.
    /// </summary>
    internal bool Intact => DoorId == 0 || (Door != null && Door.isActiveAndEnabled && !SwitchbladeGeometry.Broken(Door));
}

internal sealed class SwitchbladeGeometry(Transform owner)
{
    /// <summary>
    /// These read PhysGrabHinge's private fields by name.
    /// </summary>
    static readonly AccessTools.FieldRef<PhysGrabHinge, bool> BrokenFlag =
        AccessTools.FieldRefAccess<PhysGrabHinge, bool>("broken");
    static readonly AccessTools.FieldRef<PhysGrabHinge, bool> DeadFlag =
        AccessTools.FieldRefAccess<PhysGrabHinge, bool>("dead");
    static readonly AccessTools.FieldRef<PhysGrabHinge, bool> Closed =
        AccessTools.FieldRefAccess<PhysGrabHinge, bool>("closed");
    internal static readonly int Solid = Layers.DefaultStaticHingePropsCart;
    internal const float BodyRadius = .32f;
    /// <summary>
    /// Hits and Occupied are static and shared, so each query's results are used up before the next
    /// query runs.
    /// </summary>
    static readonly RaycastHit[] Hits = new RaycastHit[64];
    static readonly Collider[] Occupied = new Collider[48];
    /// <summary>
    /// This buffer is kept per instance and apart from Hits, so the Clear calls nested inside
    /// Choose's candidate loop cannot overwrite the collider list being walked.
    /// </summary>
    readonly Collider[] _options = new Collider[192];

    internal static bool Broken(PhysGrabHinge hinge) => BrokenFlag(hinge) || DeadFlag(hinge);
    internal static bool Clear(Vector3 a, Vector3 b, float radius, Transform owner,
        Collider end = null, Rigidbody target = null, bool yieldLoot = false)
    {
        Vector3 delta = b - a; float distance = delta.magnitude;
        // A segment shorter than 0.004 counts as clear, with no cast.
        if (distance < .004f) return true;
        Vector3 direction = delta / distance;
        int count = radius > 0f ? Physics.SphereCastNonAlloc(a, radius, direction, Hits, distance, Solid,
            QueryTriggerInteraction.Ignore) : Physics.RaycastNonAlloc(a, direction, Hits, distance, Solid,
            QueryTriggerInteraction.Ignore);
        // A full buffer may have dropped hits, so it counts as blocked.
        if (count >= Hits.Length) return false;
        for (int i = 0; i < count; i++)
        {
            RaycastHit hit = Hits[i];
            if (hit.collider == null || hit.collider.transform.IsChildOf(owner)) continue;
            if (target != null && hit.rigidbody == target) continue;
            if (yieldLoot && hit.rigidbody != null && hit.rigidbody.TryGetComponent(out PhysGrabObject loot) &&
                RailgunPhysics.Movable(loot)) continue;
            // The end collider, or anything on its rigidbody, is allowed only when hit within the
            // last 0.19 of the path. Every other remaining hit blocks the path.
            if (!(end != null && (hit.collider == end || end.attachedRigidbody != null &&
                hit.rigidbody == end.attachedRigidbody) && hit.distance >= distance - .19f)) return false;
        }
        return true;
    }
    internal static bool RoomForBody(Vector3 p, Transform owner)
    {
        int count = Physics.OverlapSphereNonAlloc(p, BodyRadius, Occupied, Solid, QueryTriggerInteraction.Ignore);
        // A full buffer counts as occupied. Otherwise a single collider outside the owner fails
        // the check.
        if (count == Occupied.Length) return false;
        for (int i = 0; i < count; i++) if (!Occupied[i].transform.IsChildOf(owner)) return false;
        return true;
    }
    internal static bool CanPin(SwitchbladeRoute route, Vector3 torso, Transform owner)
    {
        Collider collider = route.Surface;
        if (!route.Intact || collider == null || !collider.enabled || !collider.gameObject.activeInHierarchy)
            return false;
        Vector3 toHinge = route.Pivot - torso;
        // The torso must be between 0.1 and 1.48 from the pivot (the square roots of 0.01 and
        // 2.1904).
        if (toHinge.sqrMagnitude >= 2.1904f || toHinge.sqrMagnitude <= .01f) return false;
        if (!collider.Raycast(new Ray(torso, toHinge.normalized), out RaycastHit hit, toHinge.magnitude + .16f))
            return false;
        // The ray must meet the surface within 0.18 of the pivot (√0.0324), and nothing else may
        // lie between the torso and that point.
        return (hit.point - route.Pivot).sqrMagnitude < .0324f && Clear(torso, hit.point, 0f, owner, collider);
    }
    internal SwitchbladeRoute Choose(Vector3 origin, Vector3 feet, Vector3 movement)
    {
        Vector3 previous = StatuesAmbush.Flat(feet - origin); Vector3 torso = feet + Vector3.up * .76f;
        // The target's flat distance must be between about 0.95 and 8.5, with a clear line from
        // origin to torso.
        if (previous.sqrMagnitude is < .9f or > 72.25f || !Clear(origin, torso, 0f, owner)) return null;
        previous.Normalize(); Vector3 lead = Vector3.ClampMagnitude(StatuesAmbush.Flat(movement) * .52f, 1.75f);
        // Movement leads the aim by 0.52 s, capped at 1.75. If the lead is under 0.2, the aim
        // point sits 0.62 beyond the torso along the approach.
        Vector3 target = torso + (lead.sqrMagnitude > .04f ? lead : previous * .62f);
        Vector3 heading = lead.normalized;
        int count = Physics.OverlapSphereNonAlloc(target, 3.25f, _options, Solid, QueryTriggerInteraction.Ignore);
        SwitchbladeRoute selected = null; float best = float.NegativeInfinity;
        for (int i = 0; i < count; i++)
        {
            Collider collider = _options[i];
            if (collider == null || collider.transform.IsChildOf(owner)) continue;
            Rigidbody body = collider.attachedRigidbody;
            PhysGrabHinge hinge = body != null ? body.GetComponent<PhysGrabHinge>() : null;
            // A rigidbody without a hinge is skipped. So is a broken or closed door. Static
            // colliders with no rigidbody go through.
            if (body != null && hinge == null || hinge != null && (Broken(hinge) || Closed(hinge))) continue;
            Bounds bounds = collider.bounds;
            // The bounds must reach the band from 0.42 to 1.16 above the feet. The probe height is
            // then set near 0.85 and kept 0.035 inside the bounds.
            if (bounds.max.y < feet.y + .42f || bounds.min.y > feet.y + 1.16f) continue;
            float y = Mathf.Clamp(feet.y + .85f, bounds.min.y + .035f, bounds.max.y - .035f);
            Vector3 near = bounds.ClosestPoint(target); near.y = y;
            Vector3 anchor = new(origin.x, y, origin.z);
            // Axis -1 probes the point nearest the target. Axes 0–3 probe points 0.13 in from each
            // X and Z edge, or the centre when the bounds are thinner than that.
            for (int axis = -1; axis < 4; axis++)
            {
                Vector3 seed = near;
                if (axis == 0) seed.x = bounds.min.x + Mathf.Min(.13f, bounds.extents.x);
                if (axis == 1) seed.x = bounds.max.x - Mathf.Min(.13f, bounds.extents.x);
                if (axis == 2) seed.z = bounds.min.z + Mathf.Min(.13f, bounds.extents.z);
                if (axis == 3) seed.z = bounds.max.z - Mathf.Min(.13f, bounds.extents.z);
                // The seed is skipped if it is more than about 3.32 from the target.
                if ((seed - target).sqrMagnitude > 11f) continue;
                Vector3 handst = seed - anchor;
                if (handst.sqrMagnitude < .5f || !collider.Raycast(new Ray(anchor, handst.normalized),
                    out RaycastHit grab, handst.magnitude + .24f)) continue;
                // A near-vertical face is required: a normal with |y| > 0.34 is rejected.
                if (Mathf.Abs(grab.normal.y) > .34f) continue; // shoulderable board/seat, not a drawer/lid top
                if ((grab.point - target).sqrMagnitude > 10.2f) continue;
                if (!Clear(anchor, grab.point, 0f, owner, collider)) continue;
                if (hinge != null)
                {
                    if (hinge.hingePoint == null) continue;
                    Vector3 offset = StatuesAmbush.Flat(grab.point - hinge.hingePoint.position);
                    // On a door, the grab must be at least 0.45 (flat) from the hinge point, so it
                    // lands on the swinging leaf.
                    if (offset.sqrMagnitude < .2025f) continue;
                }
                Vector3 normal = StatuesAmbush.Flat(grab.normal).normalized;
                PhysGrabObject loaded = hinge != null ? hinge.GetComponent<PhysGrabObject>() : null;
                if (hinge != null && loaded == null) continue;
                // The point is pushed 0.022 off the face so the pin ray in CanPin starts on the
                // correct side.
                Vector3 stable = grab.point + normal * .022f;
                int pivotId = loaded != null ? RailgunPhysics.Id(loaded) : 0;
                for (int side = -1; side <= 1; side += 2)
                {
                    SwitchbladeRoute route = new(pivotId, hinge, collider, hinge != null
                        ? hinge.transform.InverseTransformPoint(stable) : stable,
                        hinge != null ? hinge.transform.InverseTransformDirection(normal) : normal, side);
                    Vector3 edge = route.Center(0f); float start = Vector3.Distance(origin, edge);
                    if (start < .9f || start > 7.7f) continue;
                    // The arc start must lie roughly ahead along the approach. A cosine below 0.23
                    // (about 77°) is rejected.
                    if (Vector3.Dot(previous, StatuesAmbush.Flat(edge - origin).normalized) < .23f) continue;
                    float path = float.PositiveInfinity;
                    for (int s = 1; s <= 10; s++) { float f = s / 10f;
                        // Path is the closest the target point comes to the blade segment, sampled
                        // at fractions 0.1 to 1.0.
                        path = Mathf.Min(path, World.DistanceToSegment(target, route.Center(f), route.Tip(f))); }
                    // When the target moves faster than about 0.35 of lead, faces ahead in its
                    // direction of travel earn up to ±1.35.
                    float context = lead.sqrMagnitude > .12f ? Mathf.Clamp(Vector3.Dot(StatuesAmbush.Flat(stable - torso),
                        heading), -1.35f, 1.35f) : 0f;
                    // Example: a door route with path 0.5, start 4, full alignment and no context
                    // scores 1.05 − 0.825 − 1.12 + 0.6 = −0.295.
                    float score = (hinge != null ? 1.05f : 0f) - path * 1.65f - start * .28f +
                        Vector3.Dot(previous, StatuesAmbush.Flat(route.Center(.6f) - edge).normalized) * .6f +
                        context * 1.1f;
                    // OpenRoute is the costly test, so it runs only for a candidate that would
                    // beat the current best and whose blade passes within 2.1.
                    if (path <= 2.1f && score > best && OpenRoute(origin, route)) { best = score; selected = route; }
                }
            }
        }
        return selected;
    }
    internal static Vector3 Flight(Vector3 a, Vector3 b, float fraction)
    {
        float f = Mathf.Clamp01(fraction);
        // A straight line plus a parabola that rises to 0.69 at the midpoint (4·0.5·0.5·0.69).
        return Vector3.Lerp(a, b, f) + Vector3.up * (4f * f * (1f - f) * .69f);
    }
    bool OpenRoute(Vector3 origin, SwitchbladeRoute route)
    {
        Vector3 previous = origin, edge = route.Center(0f);
        // The hop is checked in four segments, each swept at body radius, with room for the body
        // at every sample point.
        for (int step = 1; step <= 4; step++)
        {
            Vector3 point = Flight(origin, edge, step / 4f);
            if (!Clear(previous, point, BodyRadius, owner) || !RoomForBody(point, owner)) return false;
            previous = point;
        }
        // The pin check is made from the hop's landing point, the arc start.
        if (!CanPin(route, edge, owner)) return false;
        // The arc is checked in eighths. Each blade sweep, from centre to tip, may pass movable
        // loot but nothing else.
        for (int step = 1; step <= 8; step++)
        {
            Vector3 point = route.Center(step / 8f);
            if (!Clear(previous, point, BodyRadius, owner) || !RoomForBody(point, owner) ||
                !Clear(point, route.Tip(step / 8f), .045f, owner, yieldLoot: true)) return false;
            previous = point;
        }
        // The final arc point must also pass FaultlinePaths.Floor with these limits.
        return FaultlinePaths.Floor(previous, owner, out _, .28f, 2.2f);
    }
}

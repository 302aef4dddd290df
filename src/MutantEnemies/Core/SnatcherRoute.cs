/*
 * Plans routes for dragging a cart to level path points far from every active extraction point.
 * TopFive gathers the extraction positions. TopFiveFrom builds spaced floor candidates, ranks them
 * by navmesh distance from the nearest extraction, and asks Path for routes, farthest first, until
 * it has five. Path takes a navmesh path, pushes sharp corners outward, then checks each leg with
 * a box sweep sized by HalfSize and with floor probes. The destination must also be free of
 * obstacles. The static hit and overlap buffers are shared by all of these calls.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace Lorrato.MutantEnemies.Core
{
    internal sealed class SnatchRoute
    {
        internal readonly Vector3[] Corners;
        internal readonly float ExtractionDistance;
        /// <summary>
        /// Corners comes from a complete navmesh path with at least two points, so the last one
        /// exists.
        /// </summary>
        internal Vector3 Destination => Corners[Corners.Length - 1];
        internal SnatchRoute(Vector3[] corners, float distance) { Corners = corners; ExtractionDistance = distance; }
    }

    internal static class SnatcherRoute
    {
        private static readonly RaycastHit[] Hits = new RaycastHit[64];
        private static readonly Collider[] Overlaps = new Collider[64];
        private static int Solid => Layers.DefaultHinge;

        internal static Vector3 Grip(PhysGrabCart cart)
        {
            // Falls back to 0.6 units above the cart's pivot when there is no handle.
            return cart.handlePoint != null ? cart.handlePoint.position : cart.transform.position + Vector3.up * 0.6f;
        }

        internal static bool Floor(Vector3 near, Transform owner, out Vector3 floor)
        {
            return DeathlightRoute.Floor(near, owner, out floor);
        }

        internal static float Distance(Vector3 from, Vector3 to)
        {
            // The start may snap up to 4 units onto the navmesh and the end only 2. Either
            // failing, or an incomplete path, gives infinity; otherwise the result is the summed
            // corner-to-corner length.
            if (!NavMesh.SamplePosition(from, out var a, 4f, NavMesh.AllAreas) || !NavMesh.SamplePosition(to, out var b, 2f, NavMesh.AllAreas))
                return float.PositiveInfinity;
            var path = new NavMeshPath();
            if (!NavMesh.CalculatePath(a.position, b.position, NavMesh.AllAreas, path) || path.status != NavMeshPathStatus.PathComplete)
                return float.PositiveInfinity;
            float length = 0f;
            for (var i = 1; i < path.corners.Length; i++) length += Vector3.Distance(path.corners[i - 1], path.corners[i]);
            return length;
        }

        /// <summary>
        /// Finds the half extents of the cart's own solid, enabled colliders, measured in the
        /// cart's local frame from each collider's eight box corners. With no such collider the
        /// bounds stay empty and the result is the minimum (0.3, 0.25, 0.45).
        /// </summary>
        internal static Vector3 HalfSize(PhysGrabObject cart)
        {
            var bounds = default(Bounds);
            var found = false;
            foreach (var part in cart.colliders)
            {
                var shape = part != null ? part.GetComponent<Collider>() : null;
                if (shape == null || !shape.enabled || shape.isTrigger || shape.attachedRigidbody != cart.rb) continue;
                Bounds local;
                bool mesh = true;
                if (shape is BoxCollider box) local = new Bounds(box.center, box.size);
                else if (shape is SphereCollider sphere) local = new Bounds(sphere.center, Vector3.one * sphere.radius * 2f);
                else if (shape is CapsuleCollider capsule)
                {
                    var size = Vector3.one * capsule.radius * 2f;
                    // Along the capsule's axis the size is its height, but never less than its
                    // diameter.
                    size[capsule.direction] = Mathf.Max(capsule.height, capsule.radius * 2f);
                    local = new Bounds(capsule.center, size);
                }
                else if (shape is MeshCollider hull && hull.sharedMesh != null) local = hull.sharedMesh.bounds;
                else { local = shape.bounds; mesh = false; }
                for (var x = -1; x <= 1; x += 2)
                    for (var y = -1; y <= 1; y += 2)
                        for (var z = -1; z <= 1; z += 2)
                        {
                            var point = local.center + Vector3.Scale(local.extents, new Vector3(x, y, z));
                            var world = cart.transform.InverseTransformPoint(mesh ? shape.transform.TransformPoint(point) : point);
                            if (!found) { bounds = new Bounds(world, Vector3.zero); found = true; } else bounds.Encapsulate(world);
                        }
            }
            // Each axis is clamped separately: x to 0.3–1.1, half height to 0.25–0.8, z to
            // 0.45–1.3.
            return new Vector3(
                Mathf.Clamp(bounds.extents.x, 0.3f, 1.1f),
                Mathf.Clamp(bounds.size.y * 0.5f, 0.25f, 0.8f),
                Mathf.Clamp(bounds.extents.z, 0.45f, 1.3f));
        }

        private static bool Obstacle(Collider shape, Transform owner, PhysGrabObject cart)
        {
            // Anything under the owner, on the cart's own rigidbody, or belonging to an enemy or a
            // player is not treated as blocking.
            return shape != null && !shape.transform.IsChildOf(owner) &&
                shape.attachedRigidbody != cart.rb &&
                shape.GetComponentInParent<EnemyParent>() == null &&
                shape.GetComponentInParent<PlayerAvatar>() == null &&
                shape.GetComponentInParent<PlayerController>() == null;
        }

        /// <summary>
        /// A leg passes when a box the cart's width, facing along its flat direction, sweeps it
        /// without a steep blocking hit, and the floor holds at the centre and both sides every
        /// 0.65 units. A 2-unit leg gives four steps, so five probe points.
        /// </summary>
        internal static bool ClearSegment(Vector3 from, Vector3 to, Transform owner, PhysGrabObject cart)
        {
            var offset = to - from; if (offset.sqrMagnitude < 0.001f) return true;
            var planar = Vector3.ProjectOnPlane(offset, Vector3.up);
            var rotation = planar.sqrMagnitude > 0.001f ? Quaternion.LookRotation(planar) : cart.transform.rotation;
            // 0.05 of side clearance is added, and the box is lifted half.y + 0.16 so it rides
            // above the floor.
            var half = HalfSize(cart); half.x += 0.05f;
            var count = Physics.BoxCastNonAlloc(from + Vector3.up * (half.y + 0.16f), half, offset.normalized,
                Hits, rotation, offset.magnitude, Solid, QueryTriggerInteraction.Ignore);
            // A full buffer may have missed hits, so the leg is treated as blocked.
            if (count >= Hits.Length) return false;
            for (var i = 0; i < count; i++)
                if (Obstacle(Hits[i].collider, owner, cart) && Hits[i].normal.y < 0.65f) return false;
            var samples = Mathf.Max(1, Mathf.CeilToInt(offset.magnitude / 0.65f));
            var side = rotation * Vector3.right * (half.x * 0.85f);
            for (var i = 0; i <= samples; i++)
            {
                var point = Vector3.Lerp(from, to, i / (float)samples);
                if (!Floor(point, owner, out _) || !Floor(point + side, owner, out _) || !Floor(point - side, owner, out _)) return false;
            }
            return true;
        }

        /// <summary>
        /// Returns null if the start is not within 2 units of the navmesh, the destination has no
        /// floor, or the path is incomplete. It also returns null if any final leg or the
        /// destination footprint is blocked. score is carried through as ExtractionDistance.
        /// </summary>
        internal static SnatchRoute Path(Vector3 from, Vector3 to, Transform owner, PhysGrabObject cart, float score = 0f)
        {
            if (!NavMesh.SamplePosition(from, out var start, 2f, NavMesh.AllAreas) || !Floor(to, owner, out var destination)) return null;
            var path = new NavMeshPath();
            if (!NavMesh.CalculatePath(start.position, destination, NavMesh.AllAreas, path) || path.status != NavMeshPathStatus.PathComplete || path.corners.Length < 2) return null;
            var corners = path.corners;
            for (var i = 1; i < corners.Length - 1; i++)
            {
                var incoming = Vector3.ProjectOnPlane(corners[i] - corners[i - 1], Vector3.up).normalized;
                var outgoing = Vector3.ProjectOnPlane(corners[i + 1] - corners[i], Vector3.up).normalized;
                // Turns of less than about 18 degrees are left alone.
                if (Vector3.Dot(incoming, outgoing) > 0.95f) continue;
                // incoming minus outgoing points to the outside of the bend, so the corner is
                // pushed wider. The first offset from 0.4 to 1.3 that passes floor, navmesh
                // line-of-sight and sweep checks wins.
                var handedness = (incoming - outgoing).normalized;
                foreach (var widen in new[] { 0.4f, 0.7f, 1f, 1.3f })
                {
                    if (!Floor(corners[i] + handedness * widen, owner, out var candidate)) continue;
                    if (NavMesh.Raycast(corners[i - 1], candidate, out _, NavMesh.AllAreas) || NavMesh.Raycast(candidate, corners[i + 1], out _, NavMesh.AllAreas)) continue;
                    if (!ClearSegment(corners[i - 1], candidate, owner, cart) || !ClearSegment(candidate, corners[i + 1], owner, cart)) continue;
                    // Corners are changed in place, so the next corner is tested against this
                    // moved one.
                    corners[i] = candidate; break;
                }
            }
            for (var i = 1; i < corners.Length; i++) if (!ClearSegment(corners[i - 1], corners[i], owner, cart)) return null;
            var half = HalfSize(cart);
            var count = Physics.OverlapBoxNonAlloc(destination + Vector3.up * (half.y + 0.16f), half, Overlaps, Quaternion.identity, Solid, QueryTriggerInteraction.Ignore);
            if (count >= Overlaps.Length) return null;
            for (var i = 0; i < count; i++) if (Obstacle(Overlaps[i], owner, cart)) return null;
            return new SnatchRoute(corners, score);
        }

        /// <summary>
        /// Only extraction points active in the hierarchy count.
        /// </summary>
        internal static System.Collections.Generic.List<SnatchRoute> TopFive(Vector3 from, Transform owner, PhysGrabObject cart)
        {
            var extractions = UnityEngine.Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None)
                .Where(e => e != null && e.gameObject.activeInHierarchy)
                .Select(e => e.transform.position)
                .ToArray();
            return TopFiveFrom(from, owner, cart, extractions);
        }

        internal static System.Collections.Generic.List<SnatchRoute> TopFiveFrom(Vector3 from, Transform owner, PhysGrabObject cart, Vector3[] extractions)
        {
            // With no extractions or no level generator, an empty list is returned.
            if (extractions.Length == 0 || LevelGenerator.Instance == null)
                return new System.Collections.Generic.List<SnatchRoute>();

            var candidates = new System.Collections.Generic.List<Vector3>();
            foreach (var point in LevelGenerator.Instance.LevelPathPoints)
            {
                if (point == null || point.Truck || !Floor(point.transform.position, owner, out var floor)) continue;
                // Truck points and points without floor are skipped, and a floor point within 1.5
                // units of an earlier accepted one is dropped.
                if (candidates.All(other => (other - floor).sqrMagnitude >= 1.5f * 1.5f)) candidates.Add(floor);
            }
            var ranked = candidates
                .Select(p => (Point: p, Distance: extractions.Min(e => Distance(e, p))))
                .Where(p => !float.IsInfinity(p.Distance) && p.Distance > 5f && (p.Point - from).sqrMagnitude > 16f)
                .OrderByDescending(p => p.Distance);
            var routes = new System.Collections.Generic.List<SnatchRoute>();
            foreach (var site in ranked)
            {
                // Sites within 1.5 units of an existing route's end are skipped, so the routes
                // spread out.
                if (routes.Any(p => (p.Destination - site.Point).sqrMagnitude < 1.5f * 1.5f)) continue;
                var route = Path(from, site.Point, owner, cart, site.Distance);
                if (route == null) continue;
                routes.Add(route);
                if (routes.Count == 5) break;
            }
            return routes;
        }
    }
}

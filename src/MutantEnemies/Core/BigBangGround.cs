/*
 * Ground queries for a large enemy's movement and attacks. Floor finds ground under a point,
 * Clearance tests whether a body capsule fits at a spot, and ClearSegment tests a straight move
 * between spots; the sidestep, jump-arc, breach-point, lane and drop-point searches are built on
 * these three. The physics queries share the static Overlap and Hits buffers, and each result is
 * read right after the fill, before another query reuses the buffer. Colliders under the owner
 * transform are always skipped. When smashProps is set, the mask switches to Architecture and
 * grabbable objects, hinges and players are passed through.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace Lorrato.MutantEnemies.Core
{
    internal static class BigBangGround
    {
        /// <summary>
        /// Shared non-allocating buffers. A query that returns 96 results counts as blocked,
        /// because further colliders may have been left out.
        /// </summary>
        private static readonly Collider[] Overlap = new Collider[96];
        private static readonly RaycastHit[] Hits = new RaycastHit[96];
        private static int Solid => Layers.DefaultHingeStatic;
        private static int Architecture => Layers.Default;

        internal static bool Floor(Vector3 point, Transform owner, out Vector3 floor)
        {
            // Only the hit point is kept. On failure the floor is the zero vector, so callers must
            // check the return value.
            if (FaultlinePaths.Floor(point, owner, out var hit, 1.2f, 6f)) { floor = hit.point; return true; }
            floor = default;
            return false;
        }

        /// <summary>
        /// Colliders a smashing move may pass through: anything with a grab object, hinge, player
        /// avatar or tumble component on itself or a parent.
        /// </summary>
        private static bool IsSmashingIgnorable(Collider col)
        {
            return col.GetComponentInParent<PhysGrabObject>() != null ||
                   col.GetComponentInParent<PhysGrabHinge>() != null ||
                   col.GetComponentInParent<PlayerAvatar>() != null ||
                   col.GetComponentInParent<PlayerTumble>() != null;
        }

        internal static bool Clearance(Vector3 floor, float radius, float height, Transform owner, bool smashProps = false)
        {
            // The radius is capped at 48% of the height so both end spheres fit. For example,
            // radius 1.5 and height 2 give r 0.96, p0 at 1.06 and p1 at max(1.06, 1.04) = 1.06, so
            // the capsule becomes a single sphere.
            var r = Mathf.Min(radius, height * 0.48f);
            var p0 = floor + Vector3.up * (r + 0.1f);
            var p1 = floor + Vector3.up * Mathf.Max(r + 0.1f, height - r);
            var mask = smashProps ? Architecture : Solid;
            var n = Physics.OverlapCapsuleNonAlloc(p0, p1, r, Overlap, mask, QueryTriggerInteraction.Ignore);
            if (n >= Overlap.Length) return false;
            for (var i = 0; i < n; i++)
            {
                var col = Overlap[i];
                if (col == null || col.transform.IsChildOf(owner)) continue;
                if (smashProps && IsSmashingIgnorable(col)) continue;
                return false;
            }
            // The side probes use 80% of the full radius, not r. Each starts 0.2 above the floor
            // and must land within 0.65 of its height, which rejects spots on ledges or steps.
            foreach (var dir in new[] { Vector3.forward, Vector3.back, Vector3.left, Vector3.right })
                if (!Floor(floor + dir * (radius * 0.8f) + Vector3.up * 0.2f, owner, out var side) ||
                    Mathf.Abs(side.y - floor.y) > 0.65f) return false;
            return true;
        }

        internal static bool ClearSegment(Vector3 from, Vector3 to, float radius, float height, Transform owner, bool navigation = true, bool smashProps = false, bool stepTolerance = false)
        {
            // Only the horizontal distance counts. Under 0.01 the move is clear without any test.
            var delta = to - from;
            delta.y = 0f;
            var distance = delta.magnitude;
            if (distance < 0.01f) return true;
            if (navigation)
            {
                // With navigation on, the start must sample onto the NavMesh within 2 m, and a
                // NavMesh raycast from there to the target must not hit an edge.
                if (!NavMesh.SamplePosition(from, out var fromOnMesh, 2f, NavMesh.AllAreas) ||
                    NavMesh.Raycast(fromOnMesh.position, to, out _, NavMesh.AllAreas)) return false;
            }
            // With step tolerance the sweep starts higher and slimmer, so a
            // low step edge is passed while a tall wall still blocks.
            var r = stepTolerance ? Mathf.Clamp(Mathf.Min(radius * 0.8f, height * 0.44f), 0.3f, radius) : Mathf.Min(radius, height * 0.47f);
            // As an example, radius 1 and height 2 with step tolerance give r 0.8, p0 at 1.08 and
            // p1 at 1.32. Without it they give r 0.94 and both ends at 1.06.
            var lower = stepTolerance ? 0.28f : 0.12f;
            var upper = stepTolerance ? height * 0.92f - r * 0.65f : height - r;
            var p0 = from + Vector3.up * (r + lower);
            var p1 = from + Vector3.up * Mathf.Max(r + lower, upper);
            var mask = smashProps ? Architecture : Solid;
            var n = Physics.CapsuleCastNonAlloc(p0, p1, r, delta / distance, Hits, distance, mask, QueryTriggerInteraction.Ignore);
            if (n >= Hits.Length) return false;
            // Hits whose normal.y is at least this value are treated as walkable slopes. Step
            // tolerance lets steeper faces through.
            var wallNormal = stepTolerance ? 0.45f : 0.6f;
            for (var i = 0; i < n; i++)
            {
                var hit = Hits[i];
                if (hit.collider == null || hit.transform.IsChildOf(owner)) continue;
                if (hit.normal.y >= wallNormal) continue;
                if (smashProps && IsSmashingIgnorable(hit.collider)) continue;
                return false;
            }
            var maximumDrop = stepTolerance ? 0.85f : 0.75f;
            // Floor is sampled every 0.7 m and compared with the start height rather than the
            // previous sample. At distance 2 the samples fall at 0.7 and 1.4; 2.1 exceeds 2.05, so
            // the end is left to the target checks below.
            for (var along = Mathf.Min(0.7f, distance); along <= distance + 0.05f; along += 0.7f)
                if (!Floor(from + delta / distance * Mathf.Min(along, distance), owner, out var floor) ||
                    Mathf.Abs(floor.y - from.y) > maximumDrop) return false;
            // The step-tolerant end check replaces Clearance. The target floor must lie within
            // 0.85 of the start, and the raised slim capsule is tested on Architecture while
            // ignoring smashable props, whatever smashProps is. No side probes are made.
            if (stepTolerance)
            {
                if (!Floor(to + Vector3.up * 0.2f, owner, out var target) ||
                    Mathf.Abs(target.y - from.y) > 0.85f) return false;
                var t0 = to + Vector3.up * (r + 0.28f);
                var t1 = to + Vector3.up * Mathf.Max(r + 0.28f, height * 0.92f - r * 0.65f);
                var tn = Physics.OverlapCapsuleNonAlloc(t0, t1, r, Overlap, Architecture, QueryTriggerInteraction.Ignore);
                if (tn >= Overlap.Length) return false;
                for (var i = 0; i < tn; i++)
                {
                    var col = Overlap[i];
                    if (col != null && !col.transform.IsChildOf(owner) && !IsSmashingIgnorable(col)) return false;
                }
                return true;
            }
            return Clearance(to, radius, height, owner, smashProps);
        }

        /// <summary>Finds a short clear step when the desired heading is
        /// blocked: the heading itself first, then a bounded fan of turns
        /// in 25-degree increments to either side. Failure leaves the
        /// caller idle.</summary>
        internal static bool TrySlideStep(Vector3 feet, Vector3 desiredDir, float speed, float radius, float height, Transform owner, out Vector3 moveDir)
        {
            desiredDir.y = 0f;
            if (desiredDir.sqrMagnitude < 0.001f) { moveDir = Vector3.zero; return false; }
            var normal = desiredDir.normalized;
            // The step scales with speed but is never shorter than 0.55; speed 5 gives 0.8.
            var stepSize = Mathf.Max(0.55f, speed * 0.16f);
            // Turns are tried from smallest to largest, alternating sides, up to 100 degrees.
            foreach (var delta in new[] { 0f, 25f, -25f, 50f, -50f, 75f, -75f, 100f, -100f })
            {
                var candidate = delta == 0f ? normal : Quaternion.Euler(0f, delta, 0f) * normal;
                // Navigation is off here; props are smashed through and low steps are tolerated.
                if (!ClearSegment(feet, feet + candidate * stepSize, radius, height, owner, false, true, true)) continue;
                moveDir = candidate;
                return true;
            }
            moveDir = Vector3.zero;
            return false;
        }

        /// <summary>Tries a few flight times for a ballistic jump to the
        /// landing point and keeps the first whose arc sweep is clear.</summary>
        internal static bool TryMultiArc(Vector3 boundsCenter, Vector3 landingFloor, float footOffset, float radius, float height, Transform owner, out Vector3 velocity, out float flightTime)
        {
            var targetFoot = landingFloor + Vector3.up * footOffset;
            foreach (var time in new[] { 0.85f, 1.05f, 0.65f })
            {
                // Under 9.81 gravity this velocity carries the bounds center to the target foot
                // point in exactly that time. The horizontal part is displacement over time, and
                // 0.5·g·t is added to the upward part; at 0.85 s that is about 4.17 m/s.
                var candidate = (targetFoot - boundsCenter) / time + Vector3.up * (0.5f * 9.81f * time);
                if (!FaultlinePaths.Arc(boundsCenter, candidate, time, radius * 0.92f, height * 0.92f, owner)) continue;
                velocity = candidate;
                flightTime = time;
                return true;
            }
            velocity = default;
            flightTime = 0f;
            return false;
        }

        /// <summary>
        /// Uses the level generator's path points when there are any. Otherwise it searches the
        /// scene for every LevelPoint on each call.
        /// </summary>
        internal static IReadOnlyList<LevelPoint> LevelPoints() =>
            LevelGenerator.Instance != null && LevelGenerator.Instance.LevelPathPoints != null &&
            LevelGenerator.Instance.LevelPathPoints.Count > 0
                ? (IReadOnlyList<LevelPoint>)LevelGenerator.Instance.LevelPathPoints
                : Object.FindObjectsByType<LevelPoint>(FindObjectsSortMode.None);

        /// <summary>Picks the level point nearest the target that lies
        /// between 5.5 m and 22 m from the boss, brings it closer to the
        /// target, has room for the body and can be reached by a clear
        /// jump arc.</summary>
        internal static bool FindBreachPoint(Vector3 bossFeet, Vector3 targetPos, Vector3 boundsCenter, float footOffset, float radius, float height, Transform owner, out Vector3 landing, out Vector3 velocity, out float flightTime)
        {
            landing = default;
            velocity = default;
            flightTime = 0f;
            var directDistance = Vector3.Distance(bossFeet, targetPos);
            foreach (var point in LevelPoints()
                .Where(p => p != null)
                .OrderBy(p => Vector3.SqrMagnitude(p.transform.position - targetPos)))
            {
                var position = point.transform.position;
                var reach = Vector3.Distance(bossFeet, position);
                // Rejects points closer than 5.5 or farther than 22 from the feet. A point must
                // also be at least 1.5 m nearer the target than the feet are; a direct distance of
                // 10 requires under 8.5.
                if (reach < 5.5f || reach > 22f || Vector3.Distance(position, targetPos) >= directDistance - 1.5f) continue;
                // Points are tried nearest the target first, so the first one that passes returns.
                if (!Floor(position, owner, out var floor) || !Clearance(floor, radius, height, owner, true) ||
                    !TryMultiArc(boundsCenter, floor, footOffset, radius, height, owner, out velocity, out flightTime)) continue;
                landing = floor;
                return true;
            }
            return false;
        }

        /// <summary>Marches a fan of lanes outward from the feet, depth by
        /// depth. A lane stops at the first blocked, floorless or too steep
        /// point; at most 24 floor points are returned.</summary>
        internal static Vector3[] FissureLanes(Vector3 feet, Vector3 forward, int laneCount, float range, Transform owner, float step = 1.9f)
        {
            forward.y = 0f;
            var goal = forward.sqrMagnitude > 0.01f ? forward.normalized : Vector3.forward;
            // Any laneCount of 5 or more gives five lanes; any other value gives three.
            var angles = laneCount >= 5 ? new[] { -34f, -17f, 0f, 17f, 34f } : new[] { -22f, 0f, 22f };
            // At least two depths. Range 12 with step 1.9 gives floor(10.6 / 1.9) = 5, with the
            // first depth 2 m out.
            var depths = Mathf.Max(2, Mathf.FloorToInt((range - 1.4f) / step));
            var points = new List<Vector3>(24);
            var blocked = new bool[angles.Length];
            var lane = new Vector3[angles.Length];
            for (var i = 0; i < angles.Length; i++) lane[i] = feet;
            // Points are added depth by depth, so the lanes interleave in the returned array.
            for (var depth = 0; depth < depths && points.Count < 24; depth++)
            {
                var d = 2f + depth * step;
                for (var i = 0; i < angles.Length && points.Count < 24; i++)
                {
                    if (blocked[i]) continue;
                    var n = Quaternion.Euler(0f, angles[i], 0f) * goal;
                    var point = feet + n * d;
                    // The candidate takes the lane's last floor height, so the floor probe starts
                    // near it. The line test runs 0.7 m above the ground.
                    point.y = lane[i].y;
                    if (World.Blocked(lane[i] + Vector3.up * 0.7f, point + Vector3.up * 0.7f, owner) ||
                        !Floor(point, owner, out var floor) ||
                        Mathf.Abs(floor.y - lane[i].y) > 1f) blocked[i] = true;
                    else
                    {
                        lane[i] = floor;
                        points.Add(floor);
                    }
                }
            }
            return points.ToArray();
        }

        internal static bool DropOrigin(Vector3 floor, Transform owner, out Vector3 origin)
        {
            origin = default;
            // A second probe from 0.1 above must land within 0.5, which confirms the floor is
            // stable.
            if (!Floor(floor + Vector3.up * 0.1f, owner, out var rediscovered) ||
                Vector3.Distance(floor, rediscovered) > 0.5f) return false;
            var height = 5f;
            // The drop origin sits 0.35 below the lowest ceiling within 5 m. A ceiling hit at 3
            // gives 2.65, and anything under 0.8 fails.
            var count = Physics.RaycastNonAlloc(floor + Vector3.up * 0.15f, Vector3.up, Hits, height, Solid, QueryTriggerInteraction.Ignore);
            if (count >= Hits.Length) return false;
            for (var i = 0; i < count; i++)
                if (Hits[i].collider != null && !Hits[i].transform.IsChildOf(owner))
                    height = Mathf.Min(height, Hits[i].distance - 0.35f);
            if (height < 0.8f) return false;
            origin = floor + Vector3.up * height;
            return true;
        }

        internal static Vector3[] Bombardment(Vector3 center, Vector3 target, Transform owner, int wave, float range, Vector3[] playerPositions = null)
        {
            var candidates = new List<Vector3>(8);

            // Adds a floor only if the probe point is within range of the center, has a drop
            // origin, and lies at least 5 m from every earlier pick. Eight picks at most.
            void Add(Vector3 near)
            {
                if (candidates.Count >= 8) return;
                if (Vector3.Distance(near, center) > range || !Floor(near, owner, out var floor) ||
                    !DropOrigin(floor, owner, out _) ||
                    candidates.Any(p => Vector3.Distance(p, floor) < 5f)) return;
                candidates.Add(floor);
            }

            // Priority order: player positions, then on later waves spots 5.2 m beyond each player
            // away from the center, then the target, level points, and finally a spiral.
            if (playerPositions != null)
            {
                foreach (var p in playerPositions) Add(p);
                if (wave > 0)
                    foreach (var p in playerPositions)
                    {
                        var away = p - center; away.y = 0f;
                        if (away.sqrMagnitude > 0.25f) Add(p + away.normalized * 5.2f);
                    }
            }
            Add(target);
            foreach (var point in LevelPoints()
                .Where(p => p != null && Vector3.Distance(p.transform.position, center) <= range)
                .OrderBy(p => Mathf.Abs(Mathf.Repeat(p.transform.position.x * 13.17f + p.transform.position.z * 7.31f + wave * 17.13f, 41f) - 20f)))
            {
                Add(point.transform.position);
                if (candidates.Count >= 8) break;
            }
            for (var i = 0; candidates.Count < 8 && i < 48; i++)
            {
                // A 137.5-degree step spreads the spiral angles, and each wave rotates them by 37
                // degrees.
                var angle = (i * 137.5f + wave * 37f) * Mathf.Deg2Rad;
                // Distances cycle through 7, 12.5, 18 and 23.5, then 27 on every fifth try.
                var distance = i % 5 == 4 ? 27f : 7f + i % 5 * 5.5f;
                Add(center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * distance);
            }
            return candidates.Take(8).ToArray();
        }
    }
}

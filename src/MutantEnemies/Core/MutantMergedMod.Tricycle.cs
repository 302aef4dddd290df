/*
 * Plans and tests plus-shaped ground hazards. Each one is a centre point plus four arm ends,
 * stored in a PointCount-length array with the centre at index 0. Trace walks each arm outward
 * over walkable floor until a step, drop, wall or drift stops it. TryPlan scores candidate spots
 * ahead of the player to pick a primary cross, then may add a relay cross that sits on one of the
 * primary's arms. Hits decides whether a point lies within a cross's centre disc or an arm strip,
 * at a height that counts and with line of sight. Floor probing and line-of-sight checks go
 * through FaultlinePaths.
 */
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using HarmonyLib;

namespace Lorrato.MutantEnemies.Core
{
    internal static class FusebellCross
    {
        internal const int PointCount = 5;
        internal const float Reach = 5.8f, HalfWidth = 0.64f, HitHeight = 1.45f;
        private const float FloorStep = 0.4f;
        /// <summary>
        /// Metres along the player's heading and to the side of it, measured from the player's
        /// navmesh position. For example, (2.65, 1.4) means 2.65 m ahead and 1.4 m to the side.
        /// </summary>
        private static readonly Vector2[] LeadOffsets =
        {
            new Vector2(2.75f, 0), new Vector2(3.85f, 0), new Vector2(1.65f, 0),
            new Vector2(2.65f, 1.4f), new Vector2(2.65f, -1.4f),
            new Vector2(0.85f, 2.0f), new Vector2(0.85f, -2.0f),
            new Vector2(-1.65f, 1.35f), new Vector2(-1.65f, -1.35f)
        };

        /// <summary>
        /// The arms point forward, right, back and left, because Cross(up, forward) gives the
        /// right-hand direction. A forward with almost no horizontal length falls back to world
        /// forward.
        /// </summary>
        internal static Vector3[] Trace(Vector3 floor, Vector3 forward, Transform root)
        {
            forward.y = 0f;
            forward = forward.sqrMagnitude > 0.01f ? forward.normalized : Vector3.forward;
            Vector3 side = Vector3.Cross(Vector3.up, forward);
            return new[]
            {
                floor,
                TraceArm(floor, forward, Reach, root),
                TraceArm(floor, side, Reach, root),
                TraceArm(floor, -forward, Reach, root),
                TraceArm(floor, -side, Reach, root)
            };
        }

        /// <summary>
        /// Re-walks each arm of an earlier preview only up to its old length, so arms can shrink to
        /// fit current geometry but never grow. An arm that was already collapsed stays at the
        /// centre.
        /// </summary>
        internal static Vector3[] Clip(Vector3[] preview, Transform root)
        {
            Vector3[] clipped = new Vector3[PointCount];
            Vector3 center = clipped[0] = preview[0];
            for (int index = 1; index < PointCount; index++)
            {
                Vector3 vector = Flat(preview[index] - center);
                clipped[index] = vector.sqrMagnitude < 0.001f ? center
                    : TraceArm(center, vector.normalized, vector.magnitude, root);
            }

            return clipped;
        }

        private static Vector3 TraceArm(Vector3 floor, Vector3 direction, float length, Transform root)
        {
            Vector3 usable = floor;
            float reached = 0f;
            while (reached < length - 0.005f)
            {
                reached = Mathf.Min(reached + FloorStep, length);
                Vector3 probe = floor + direction * reached;
                probe.y = usable.y;
                if (!FaultlinePaths.Floor(probe, root, out RaycastHit hit, 0.52f, 1.14f)
                    || Mathf.Abs(usable.y - hit.point.y) > 0.27f
                    || Mathf.Abs(hit.point.y - floor.y) > 0.95f
                    || !FaultlinePaths.Clear(usable + Vector3.up * 0.48f,
                        hit.point + Vector3.up * 0.48f, root))
                {
                    break;
                }

                usable = hit.point;
            }

            return usable;
        }

        /// <summary>
        /// Returns false only when the player is not near the navmesh or no primary cross
        /// qualifies. A true result can still leave relay null. The heading comes from travel
        /// first, then from the direction to the player, then world forward.
        /// </summary>
        internal static bool TryPlan(Vector3 origin, Vector3 player, Vector3 travel,
            Transform root, NavMeshQueryFilter filter, IReadOnlyList<Vector3> occupied,
            out Vector3[] primary, out Vector3[] relay)
        {
            primary = relay = null;
            if (!NavMesh.SamplePosition(player, out NavMeshHit playerHit, 1.25f, filter)) { return false; }

            Vector3 heading = Flat(travel).normalized;
            if (heading.sqrMagnitude < 0.5f) { heading = Flat(playerHit.position - origin).normalized; }
            if (heading.sqrMagnitude < 0.5f) { heading = Vector3.forward; }
            Vector3 side = Vector3.Cross(Vector3.up, heading);
            float best = float.NegativeInfinity;
            foreach (Vector2 offset in LeadOffsets)
            {
                if (!TryFloor(playerHit.position + heading * offset.x + side * offset.y,
                    playerHit.position, origin, root, filter, occupied, out Vector3 floor)) { continue; }

                Vector3 delta = Flat(floor - player);
                // Spots closer than 1.35 m (flat) to the player are never used.
                if (delta.sqrMagnitude < 1.35f * 1.35f) { continue; }

                // Rewards spots ahead of the player and distances near 2.85 m, and penalises
                // sideways offset. The longest possible arm adds at most 5.8 × 0.45 = 2.61 to the
                // rank, so a score that cannot beat the best even with that bonus skips the costly
                // Trace.
                float score = Vector3.Dot(delta, heading) * 0.55f
                    - Mathf.Abs(delta.magnitude - 2.85f) * 0.6f
                    - Mathf.Abs(Vector3.Dot(delta, side)) * 0.28f;
                if (score + 2.61f <= best) { continue; }

                Vector3[] crossing = Trace(floor, heading, root);
                float reach = LongestArm(crossing);
                if (reach < 1.55f) { continue; }

                float rank = score + reach * 0.45f;
                if (rank > best)
                {
                    primary = crossing;
                    best = rank;
                }
            }

            if (primary == null) { return false; }

            best = float.NegativeInfinity;
            // For each primary arm at least 2.55 m long, aims 0.25 m short of its end but no
            // further than 3.3 m. A 5.8 m arm gives 3.3 m, and a 3 m arm gives 2.75 m. The relay
            // must lie on the primary's own hit area and is turned 45° so its arms cover the
            // diagonals.
            for (int index = 1; index < PointCount; index++)
            {
                Vector3 vector = Flat(primary[index] - primary[0]);
                if (vector.magnitude < 2.55f) { continue; }

                Vector3 wanted = primary[0] + vector.normalized
                    * Mathf.Min(3.3f, vector.magnitude - 0.25f);
                if (!TryFloor(wanted, primary[0], origin, root, filter, occupied,
                    out Vector3 floor)) { continue; }

                vector = Flat(floor - player);
                if (vector.sqrMagnitude < 1.35f * 1.35f) { continue; }
                if (!Hits(primary, floor + Vector3.up * FloorStep, root, out _)) { continue; }

                Vector3[] crossing = Trace(floor, Quaternion.AngleAxis(45f, Vector3.up) * heading, root);
                float reach = LongestArm(crossing);
                if (reach < 1.55f) { continue; }

                float rank = reach + Vector3.Dot(Flat(floor - primary[0]), heading) * 0.38f;
                if (rank > best)
                {
                    relay = crossing;
                    best = rank;
                }
            }

            return true;
        }

        /// <summary>
        /// The spot must meet all of these: navmesh within 0.65 m, height within 0.9 m of `from`, a
        /// clear navmesh line from `from`, real floor underneath, a spark point 0.36 m up that is
        /// within 13 m of origin and in its line of sight with no solid, prop, cart, player or
        /// enemy inside 0.28 m, and at least 1.65 m from every occupied point.
        /// </summary>
        private static bool TryFloor(Vector3 wanted, Vector3 from, Vector3 origin,
            Transform root, NavMeshQueryFilter filter, IReadOnlyList<Vector3> occupied,
            out Vector3 floor)
        {
            floor = default(Vector3);
            if (!NavMesh.SamplePosition(wanted, out NavMeshHit sample, 0.65f, filter)
                || Mathf.Abs(sample.position.y - from.y) > 0.9f
                || NavMesh.Raycast(from, sample.position, out _, filter)
                || !FaultlinePaths.Floor(sample.position, root, out RaycastHit hit, 0.52f, 1.12f)) { return false; }

            floor = hit.point;
            Vector3 spark = floor + Vector3.up * 0.36f;
            if ((spark - origin).sqrMagnitude > 13f * 13f
                || !FaultlinePaths.Clear(origin, spark, root)
                || Physics.CheckSphere(spark, 0.28f,
                    FaultlinePaths.Solid | Layers.PropsCartPlayerEnemy, QueryTriggerInteraction.Ignore))
            {
                return false;
            }

            foreach (Vector3 used in occupied)
            {
                if ((used - floor).sqrMagnitude < 1.65f * 1.65f) { return false; }
            }

            return true;
        }

        /// <summary>
        /// Tests the centre disc (radius HalfWidth) first, then each arm as a strip. A point hits a
        /// strip when its projection falls within the arm's length and its perpendicular distance
        /// is within HalfWidth. The floor height is interpolated along the arm, and line of sight
        /// is taken from 0.52 m above the centre. outward is the flat direction from the centre, or
        /// the arm's direction, with world forward when the point sits almost on the centre.
        /// </summary>
        internal static bool Hits(Vector3[] cross, Vector3 point, Transform root, out Vector3 outward)
        {
            outward = default(Vector3);
            Vector3 mine = Flat(point - cross[0]);
            if (mine.sqrMagnitude <= HalfWidth * HalfWidth
                && Vertical(point.y, cross[0].y)
                && FaultlinePaths.Clear(cross[0] + Vector3.up * 0.52f, point, root))
            {
                outward = mine.sqrMagnitude > 0.02f ? mine.normalized : Vector3.forward;
                return true;
            }
            for (int index = 1; index < PointCount; index++)
            {
                Vector3 vector = Flat(cross[index] - cross[0]);
                float length = vector.magnitude;
                if (length < 0.05f) { continue; }

                Vector3 direction = vector / length;
                float along = Vector3.Dot(mine, direction);
                if (along < 0f || along > length || (mine - direction * along).sqrMagnitude > HalfWidth * HalfWidth) { continue; }
                if (!Vertical(point.y, Mathf.Lerp(cross[0].y, cross[index].y, along / length))
                    || !FaultlinePaths.Clear(cross[0] + Vector3.up * 0.52f, point, root)) { continue; }

                outward = direction;
                return true;
            }

            return false;
        }

        private static bool Vertical(float target, float floor)
        {
            // For a floor at 2.0, heights from 1.83 up to 3.45 count.
            return target >= floor - 0.17f
                && target <= floor + HitHeight;
        }

        private static float LongestArm(Vector3[] cross)
        {
            float longest = 0f;
            for (int index = 1; index < PointCount; index++)
            {
                longest = Mathf.Max(longest, Flat(cross[index] - cross[0]).magnitude);
            }
            return longest;
        }

        /// <summary>
        /// Drops height so distances and directions are measured on the ground plane.
        /// </summary>
        internal static Vector3 Flat(Vector3 value)
        {
            return new Vector3(value.x, 0f, value.z);
        }
    }
}

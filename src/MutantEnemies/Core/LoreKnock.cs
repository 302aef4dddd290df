/*
 * Picks where an ambush should aim, and keeps a ranked shortlist of positions for it. Approach
 * looks at living players within 36 units of a point, scores each player and each moving or held
 * cart near them, and returns the best one's position and flat heading. Offer keeps the best eight
 * positions in _ahead, sorted by rank and spaced apart. Safe screens a position against the aimed
 * foot point, nearby geometry, players and start-room level points. The _carts overlap buffer and
 * the _ahead/_count list are instance state reused on every call.
 */
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

namespace Lorrato.MutantEnemies.Core
{
    internal readonly struct KnockSite
    {
        internal readonly Vector3 Floor;
        internal readonly Vector3 Wall;
        internal readonly Vector3 Watch;
        internal readonly Vector3 WallNormal;

        internal KnockSite(Vector3 floor, Vector3 wall, Vector3 watch, Vector3 wallNormal)
        {
            Floor = floor;
            Wall = wall;
            Watch = watch;
            WallNormal = wallNormal;
        }
    }

    internal sealed class StatuesAmbush
    {
        private readonly Transform _owner;
        private readonly NavMeshQueryFilter _filter;
        private int _count;
        private readonly NavMeshPath _path = new NavMeshPath();
        private readonly Collider[] _carts = new Collider[96];
        /// <summary>
        /// Sorted from highest rank down, with _count slots in use. Entries are kept more than 1.5
        /// units apart by Offer.
        /// </summary>
        private readonly (Vector3 Point, float Rank)[] _ahead = new (Vector3, float)[8];
        private static readonly float[] WallAngles = { 90f, -90f, 45f, -45f, 125f, -125f };
        private static readonly HarmonyLib.AccessTools.FieldRef<PhysGrabber, PhysGrabObject> Grabbed =
            HarmonyLib.AccessTools.FieldRefAccess<PhysGrabber, PhysGrabObject>("grabbedPhysGrabObject");
        private static readonly HarmonyLib.AccessTools.FieldRef<PhysGrabCart, int> Load =
            HarmonyLib.AccessTools.FieldRefAccess<PhysGrabCart, int>("itemsInCartCount");

        internal StatuesAmbush(Transform owner, NavMeshAgent agent)
        {
            _owner = owner;
            _filter = new NavMeshQueryFilter
            {
                agentTypeID = agent != null ? agent.agentTypeID : 0,
                areaMask = agent != null ? agent.areaMask : NavMesh.AllAreas
            };
        }

        internal static Vector3 Flat(Vector3 v) { return new Vector3(v.x, 0f, v.z); }

        /// <summary>
        /// The best score wins. A player scores minus their distance, or 30 minus it while holding
        /// a valuable: at 10 units that is -10 or 20. A loaded cart scores 42, an empty one 24,
        /// minus the player's distance and the cart's offset from the player: 42 - 10 - 2 = 30.
        /// </summary>
        internal bool Approach(Vector3 child, out Vector3 foot, out Vector3 heading)
        {
            foot = heading = default;
            float best = float.NegativeInfinity;
            foreach (var player in World.Players)
            {
                if (!DeathlightRoute.Living(player)) continue;
                var at = player.transform.position;
                float steps = Vector3.Distance(child, at);
                if (steps > 36f) continue;
                // Falls back to the body's forward when there is no vision transform. The heading
                // is flattened, so looking straight up or down gives a near-zero vector, and the
                // final check rejects it.
                var look = Flat(player.PlayerVisionTarget?.VisionTransform?.forward ?? player.transform.forward).normalized;
                var grabbed = player.physGrabber != null ? Grabbed(player.physGrabber) : null;
                float carrying = grabbed != null && grabbed.TryGetComponent<ValuableObject>(out _)
                    ? 30f - steps : -steps;
                if (carrying > best) { best = carrying; foot = at; heading = look; }
                // _carts holds at most 96 hits, and the count is capped to match, so any extra
                // colliders are not seen.
                int near = Physics.OverlapSphereNonAlloc(at, 5f, _carts, Layers.Grab, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < near; i++)
                {
                    var body = _carts[i].attachedRigidbody;
                    if (body == null || !body.TryGetComponent<PhysGrabCart>(out var cart)) continue;
                    var travel = Flat(body.linearVelocity);
                    bool held = cart.GetComponent<PhysGrabObject>()?.playerGrabbing.Count > 0;
                    // A cart counts only if it is moving (squared flat speed of 0.12 or more) or
                    // if someone is holding it.
                    if (travel.sqrMagnitude < 0.12f && !held) continue;
                    float value = (Load(cart) > 0 ? 42f : 24f) - steps - (body.position - at).magnitude;
                    if (value > best)
                    {
                        best = value;
                        foot = new Vector3(body.position.x, at.y, body.position.z);
                        // A held but nearly still cart takes the player's look direction as its
                        // heading.
                        heading = travel.sqrMagnitude > 0.12f ? travel.normalized : look;
                    }
                }
            }
            // Fails when no living player is within range, or when the chosen heading is too short
            // to use.
            return best > float.NegativeInfinity && heading.sqrMagnitude > 0.5f;
        }

        /// <summary>
        /// When a point lies within 1.5 units of a stored one, the old entry is removed if the new
        /// rank is higher; otherwise the call returns with nothing changed. Only the first nearby
        /// entry is checked.
        /// </summary>
        private void Offer(Vector3 point, float rank)
        {
            for (int i = 0; i < _count; i++)
            {
                if ((_ahead[i].Point - point).sqrMagnitude >= 1.5f * 1.5f) continue;
                if (_ahead[i].Rank >= rank) return;
                for (int j = i + 1; j < _count; j++) _ahead[j - 1] = _ahead[j];
                _count--;
                break;
            }
            int slot = 0;
            while (slot < _count && _ahead[slot].Rank >= rank) slot++;
            if (slot >= _ahead.Length) return;
            // Shifts lower entries down one slot. When the list is full the lowest entry falls off
            // the end.
            for (int j = Mathf.Min(_count, _ahead.Length - 1); j > slot; j--) _ahead[j] = _ahead[j - 1];
            _ahead[slot] = (point, rank);
            _count = Mathf.Min(_count + 1, _ahead.Length);
        }

        /// <summary>
        /// Rejects a point if it is within 3.5 units of foot or more than 2.5 units above or below
        /// it. Also rejects it if a standing-sized capsule there touches solid or grab geometry, if
        /// a living player is within 3 units, or if a start-room level point is within 3.5 units.
        /// </summary>
        private bool Safe(Vector3 point, Vector3 foot)
        {
            var gap = point - foot;
            if (gap.sqrMagnitude < 12.25f || Mathf.Abs(point.y - foot.y) > 2.5f) return false;
            if (Physics.CheckCapsule(point + Vector3.up * 0.36f, point + Vector3.up * 3.24f, 0.32f,
                    FaultlinePaths.Solid | Layers.Grab, QueryTriggerInteraction.Ignore)) return false;
            foreach (var player in World.Players)
            {
                if (!DeathlightRoute.Living(player)) continue;
                gap = player.transform.position - point;
                if (gap.sqrMagnitude < 9f) return false;
            }
            foreach (var level in SemiFunc.LevelPointsGetInStartRoom())
            {
                if (level == null) continue;
                gap = level.transform.position - point;
                if (gap.sqrMagnitude < 12.25f) return false;
            }
            return true;
        }
    }
}

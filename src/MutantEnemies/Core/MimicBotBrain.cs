/*
 * Keeps one mimic's memory of the level and turns it into movement, looting, carrying and door
 * decisions. Each tick `Observe` records cells stood in and seen, reachable frontier points,
 * doorway cells, newly entered rooms and visible valuables, all limited to a 22.5m radius around
 * the owner's centre. `ResolveSink` sets `CurrentSink`, which `SelectBestLoot` and
 * `ResolveSecondaryCarryGoal` then read to choose cargo and where to drop it. `SelectScoutGoal`
 * explores when there is nothing to carry. `TryEngageBlockingDoor` starts a door push,
 * `TickDoorPhysics` runs it each tick, and `ReleaseDoor` ends it. The retry ledgers keep failed
 * props, goals, corners and doors out of selection for a number of seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lorrato.MutantEnemies.Mutations;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

namespace Lorrato.MutantEnemies.Core
{
    /// <summary>
    /// Navigation, looting and door-opening decisions for one necromancer mimic.
    /// </summary>
    internal sealed class MimicBotBrain
    {
        /// <summary>
        /// Goes up once for each non-truck room volume that `Observe` finds for the first time.
        /// `SelectScoutGoal` compares it with `_surveyedEpoch` to decide when to pause and look
        /// around.
        /// </summary>
        internal int ObservationEpoch { get; private set; }
        /// <summary>
        /// Counted at most once per engaged door, guarded by `_doorCounted`: either when the panel
        /// turns 38 degrees or when it is released as opened.
        /// </summary>
        internal int DoorsOpened { get; private set; }
        /// <summary>
        /// Goes up each time the mimic comes within 1.35m horizontally and 1.8m vertically of its
        /// current scout goal.
        /// </summary>
        internal int ScoutedFrontiers { get; private set; }
        /// <summary>
        /// Counts both drops on an extraction platform and drops at a staging point near players.
        /// </summary>
        internal int StagedDeliveries { get; private set; }
        /// <summary>
        /// Short tag for the most recent decision branch taken, such as "scout_frontier" or
        /// "unstick_backstep".
        /// </summary>
        internal string LastBotReason { get; private set; } = "init";
        /// <summary>
        /// Written only by `ResolveSink`. A cart takes priority over an extraction point, and
        /// `ScoutForEntrance` is the case with neither.
        /// </summary>
        internal MimicSinkKind CurrentSink { get; private set; }
        /// <summary>
        /// Non-null only while `CurrentSink` is `Extraction`.
        /// </summary>
        internal ExtractionPoint ActiveExtraction { get; private set; }
        /// <summary>
        /// Non-null from a successful `TryEngageBlockingDoor` until `ReleaseDoor`. `SelectGaze` and
        /// `TryEngageBlockingDoor` both check it first.
        /// </summary>
        internal PhysGrabObject ActiveDoor { get; private set; }
        internal Vector3 DoorAimPoint { get; private set; }
        internal Vector3 ScoutGoal => _scoutGoal;
        internal bool HasScoutGoal => _hasScoutGoal;

        /// <summary>
        /// Static, so one buffer serves every brain instance, and each query's results are read
        /// straight away in the same call. A query returns at most 64 colliders, and any beyond
        /// that are dropped.
        /// </summary>
        private static readonly Collider[] LocalOverlap = new Collider[64];
        /// <summary>
        /// Room probes only need a handful of overlaps, so 16 slots are enough.
        /// </summary>
        private static readonly Collider[] RoomOverlap = new Collider[16];
        /// <summary>
        /// Hit buffer for the door sphere cast in `TryEngageBlockingDoor`.
        /// </summary>
        private static readonly RaycastHit[] CastHits = new RaycastHit[32];
        /// <summary>
        /// Turn angles in degrees, tried from smallest to largest. The first clear one wins, so the
        /// mimic prefers the gentlest detour.
        /// </summary>
        private static readonly float[] DetourMagnitudes = { 35f, 65f, 90f, 130f, 165f };

        /// <summary>
        /// Number of `Observe` ticks the mimic has spent in each `Cell`. Frontier scoring penalises
        /// heavily visited cells.
        /// </summary>
        private readonly Dictionary<Vector3Int, int> _visits = new();
        /// <summary>
        /// The last NavMesh-snapped foot position in each visited cell. Used for backtracking and
        /// for picking staging spots.
        /// </summary>
        private readonly Dictionary<Vector3Int, Vector3> _visitedPositions = new();
        /// <summary>
        /// Cells the mimic has stood in or seen through an uncovered probe. `InformationGain`
        /// counts what is missing from this set.
        /// </summary>
        private readonly HashSet<Vector3Int> _observedFloor = new();
        /// <summary>
        /// Candidate scout points, keyed by cell. Entries are never removed here; distance, blocks
        /// and reach time filter them when `SelectScoutGoal` scores them.
        /// </summary>
        private readonly Dictionary<Vector3Int, Vector3> _frontiers = new();
        /// <summary>
        /// Cells of level points flagged `ModuleConnect`. `TryCrossDoorway` and the unbacktracked
        /// bonus both depend on them.
        /// </summary>
        private readonly HashSet<Vector3Int> _doorwayCells = new();
        /// <summary>
        /// The time each frontier cell was reached. That cell is skipped for 28 seconds afterwards.
        /// </summary>
        private readonly Dictionary<Vector3Int, double> _reachedFrontiers = new();
        /// <summary>
        /// Instance IDs of room volumes already entered. A first-time `Add` is what raises
        /// `ObservationEpoch`.
        /// </summary>
        private readonly HashSet<int> _enteredRooms = new();
        /// <summary>
        /// Hinged bodies already engaged once. Non-room hinged props in this set are not tried
        /// again.
        /// </summary>
        private readonly HashSet<int> _inspectedContainers = new();
        /// <summary>
        /// Remembered valuables, keyed by the `PhysGrabObject` instance ID.
        /// </summary>
        private readonly Dictionary<int, RememberedLoot> _loot = new();
        /// <summary>
        /// Involuntary drops per prop instance ID, kept for the life of the brain.
        /// </summary>
        private readonly Dictionary<int, int> _dropCounts = new();

        /// <summary>
        /// `BlockedLoot` and `BlockedDoors` are keyed by instance ID, while `BlockedGoals` and
        /// `BlockedCorners` are keyed by `Cell(...).GetHashCode()`. Each `Block` call gives its own
        /// duration.
        /// </summary>
        internal readonly MimicRetryLedger BlockedLoot = new();
        internal readonly MimicRetryLedger BlockedGoals = new();
        internal readonly MimicRetryLedger BlockedCorners = new();
        internal readonly MimicRetryLedger BlockedDoors = new();
        internal readonly MimicWaypointCursor Cursor = new();
        /// <summary>
        /// Tracks horizontal progress for `UpdateStuckRecovery`.
        /// </summary>
        internal readonly MimicDisplacementWatch TravelWatch = new();
        /// <summary>
        /// Stepped on every `ChooseMoveSpeed` call, including calls that do not sprint.
        /// </summary>
        internal readonly MimicSprintReserve Sprint = new();
        /// <summary>
        /// Drives the look-around pause in `SelectScoutGoal` and the sweeping gaze in `SelectGaze`.
        /// </summary>
        internal readonly MimicSurveyBudget Survey = new();

        /// <summary>
        /// Door state from `TryEngageBlockingDoor`: the hinge, the panel's starting rotation, the
        /// start time, whether the push direction has been flipped, and whether `DoorsOpened` has
        /// already counted this door.
        /// </summary>
        private PhysGrabHinge _doorHinge;
        private Quaternion _doorInitialRot;
        private double _doorStarted;
        private bool _doorReversed;
        private bool _doorCounted;
        /// <summary>
        /// The current scout goal. It stays set across calls until it is reached, becomes
        /// unreachable or blocked, or a second stall clears it.
        /// </summary>
        private Vector3 _scoutGoal;
        private bool _hasScoutGoal;
        /// <summary>
        /// Starts at -1, so the first `SelectScoutGoal` call, with epoch 0, already wants a survey.
        /// </summary>
        private int _surveyedEpoch = -1;
        /// <summary>
        /// Staging goal and settle timer for `ResolveSecondaryCarryGoal`. `_nextStageCarryAt` is a
        /// cooldown that stops `SelectBestLoot` from picking new loot when there is no open sink.
        /// </summary>
        private Vector3 _stageGoal;
        private bool _hasStageGoal;
        private double _stageSettleSince;
        private double _nextStageCarryAt;
        /// <summary>
        /// A short window after grabbing a prop off a raised surface, during which the hand is
        /// pulled to `_shelfPullPoint`.
        /// </summary>
        private double _shelfPullUntil;
        private Vector3 _shelfPullPoint;
        /// <summary>
        /// A committed sidestep: `TrySteerDetour` keeps heading to `_avoidancePoint` until
        /// `_avoidanceUntil`.
        /// </summary>
        private Vector3 _avoidancePoint;
        private double _avoidanceUntil;
        /// <summary>
        /// An active backstep from `UpdateStuckRecovery`: direction and end time.
        /// </summary>
        private double _recoverUntil;
        private Vector3 _recoverDir;
        /// <summary>
        /// Stalls since the last goal-level block. The second stall resets it to zero.
        /// </summary>
        private int _stallStage;
        /// <summary>
        /// The preferred detour side, either +1 or -1. It flips after a stall or when only the
        /// other side is clear.
        /// </summary>
        private int _detourSign = 1;
        /// <summary>
        /// Earliest time `TryLowStepHop` may return true again.
        /// </summary>
        private double _nextHopAt;
        /// <summary>
        /// Idle gaze point and the time at which a new one may be picked.
        /// </summary>
        private Vector3 _gazeTarget;
        private double _nextGazePick;

        /// <summary>
        /// A snapshot of one valuable, refreshed each time it passes the visibility checks in
        /// `TryRememberValuable`. `LastSeen` ages it out of `SelectBestLoot` after 25 seconds.
        /// </summary>
        internal sealed class RememberedLoot
        {
            internal PhysGrabObject Body;
            internal ValuableObject Valuable;
            internal Vector3 Position;
            internal double LastSeen;
            internal float Value;
            internal float Mass;
            internal bool Fragile;
        }

        /// <summary>
        /// Quantises a world position into 1.75m × 2m × 1.75m cells, flooring so negative
        /// coordinates round down. For example, (3.6, 1.0, -0.5) gives (2, 0, -1).
        /// </summary>
        internal static Vector3Int Cell(Vector3 p)
        {
            const float cell_x = 1.75f, cell_y = 2f, cell_z = 1.75f;
            return new(
                Mathf.FloorToInt(p.x / cell_x),
                Mathf.FloorToInt(p.y / cell_y),
                Mathf.FloorToInt(p.z / cell_z));
        }

        /// <summary>
        /// A null hinge counts as broken, so callers treat a missing hinge like a dead one.
        /// </summary>
        internal static bool IsHingeBroken(PhysGrabHinge hinge)
        {
            return hinge == null || Native.Get(Native.HingeBroken, hinge) || Native.Get(Native.HingeDead, hinge);
        }

        /// <summary>
        /// Any map-door marker on the hinge or its parents makes it a room door. Broken and null
        /// hinges never count.
        /// </summary>
        internal static bool IsRoomDoor(PhysGrabHinge hinge)
        {
            if (hinge == null || IsHingeBroken(hinge)) return false;
            if (hinge.GetComponent<DirtFinderMapDoor>() != null
                || hinge.GetComponentInParent<DirtFinderMapDoor>() != null
                || hinge.GetComponentInParent<DirtFinderMapDoorTarget>() != null)
            {
                return true;
            }

            // A jointed hinge counts as a door only when it is not part of a valuable or an item.
            return hinge.hingePoint != null && hinge.GetComponent<HingeJoint>() != null
                   && hinge.GetComponentInParent<ValuableObject>() == null
                   && hinge.GetComponentInParent<ItemAttributes>() == null;
        }

        /// <summary>
        /// A null or broken hinge counts as passable because there is nothing left to open.
        /// Otherwise the door must not be flagged closed, and its joint must be swung at least 46
        /// degrees in either direction. If no joint is found, it is not passable.
        /// </summary>
        internal static bool IsDoorPassable(PhysGrabHinge hinge)
        {
            if (hinge == null || IsHingeBroken(hinge)) return true;
            if (Native.Get(Native.HingeClosed, hinge)) return false;
            var joint = Native.Read<HingeJoint>(Native.HingeJoint, hinge) ?? hinge.GetComponent<HingeJoint>();
            return joint != null && Mathf.Abs(joint.angle) >= 46f;
        }

        /// <summary>
        /// Returns false for props that carry any of the listed hazard behaviour types, and the
        /// caller blocks those for 60 seconds. The price falls back from current price to original
        /// price to 450 when neither is a positive float. The prop is fragile if its name contains
        /// a breakable-material word or it carries one of the listed fragile behaviours. For
        /// example, "Crystal Orb" contains "crystal", so it is fragile.
        /// </summary>
        internal static bool ClassifyValuable(PhysGrabObject prop, ValuableObject valuable, out bool fragile, out float dollarValue)
        {
            fragile = false;
            object currentPriceValue = Native.ValuableCurrentPrice?.GetValue(valuable);
            if (currentPriceValue is float currentPrice && currentPrice > 0f) dollarValue = currentPrice;
            else if (Native.ValuableOriginalPrice?.GetValue(valuable) is float originalPrice && originalPrice > 0f) dollarValue = originalPrice;
            else dollarValue = 450f;
            // Lowercased once so the substring checks are case-insensitive.
            string lowerName = prop.name.ToLowerInvariant();
            if (lowerName.Contains("jar") || lowerName.Contains("vase") || lowerName.Contains("glass")
                || lowerName.Contains("potion") || lowerName.Contains("goblet") || lowerName.Contains("bottle")
                || lowerName.Contains("globe") || lowerName.Contains("cup") || lowerName.Contains("plate")
                || lowerName.Contains("dish") || lowerName.Contains("china") || lowerName.Contains("orb")
                || lowerName.Contains("crystal") || lowerName.Contains("diamond") || lowerName.Contains("mirror")
                || lowerName.Contains("porcelain") || lowerName.Contains("hourglass") || lowerName.Contains("cocktail"))
            {
                fragile = true;
            }
            // Includes inactive children, so a hazard component still counts when it is disabled.
            foreach (var behaviour in prop.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (behaviour == null) continue;
                switch (behaviour.GetType().Name)
                {
                    case "ValuableTray": case "ValuableLevitationPotion": case "ValuableCocktail":
                    case "ValuableStarWand": case "BlenderValuable": case "IceSawValuable":
                    case "ValuableEgg":
                        fragile = true;
                        break;
                    case "ValuableWarhead": case "PropaneTankTrap": case "ChompBookTrap":
                    case "FlamethrowerValuable": case "UraniumScript": case "ValuableDesertExplosiveTower":
                    case "ValuableDesertExplosiveTowerDynamite": case "ContagionValuable":
                        // A hazard match returns at once, even if an earlier check already marked
                        // the prop fragile.
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Drops any engaged door with the shorter unmoved block, and clears staging and shelf-pull
        /// state. This way a new carry starts clean.
        /// </summary>
        internal void ResetTransientCarry()
        {
            ReleaseDoor(false, World.Now);
            _hasStageGoal = false;
            _stageSettleSince = 0;
            _shelfPullUntil = 0;
        }

        /// <summary>
        /// Starts a shelf pull when the grabbed prop's centre is more than 0.55m above the feet.
        /// The pull point is 0.42m horizontally toward the feet and 0.08m up, held for 0.32
        /// seconds. For a prop at 1.2m over feet at 0, the hand first eases it back and off the
        /// ledge.
        /// </summary>
        internal void NoteGrabbed(PhysGrabObject prop, Vector3 feet, Vector3 forward, double now)
        {
            _hasStageGoal = false;
            _stageSettleSince = 0;
            if (prop.centerPoint.y > feet.y + 0.55f)
            {
                Vector3 away = Vector3.ProjectOnPlane(feet - prop.centerPoint, Vector3.up);
                // A prop directly overhead gives no horizontal direction, so the pull falls back
                // to straight backwards.
                if (away.sqrMagnitude < 0.01f) away = -forward;
                away.Normalize();
                _shelfPullPoint = prop.centerPoint + away * 0.42f + Vector3.up * 0.08f;
                _shelfPullUntil = now + 0.32;
            }
            else _shelfPullUntil = 0;
        }

        /// <summary>
        /// The first drop of a prop is only counted. The second and every later one block it for 25
        /// seconds.
        /// </summary>
        internal void NoteInvoluntaryDrop(int propId, double now)
        {
            int count = _dropCounts.TryGetValue(propId, out int previous) ? previous + 1 : 1;
            _dropCounts[propId] = count;
            if (count >= 2) BlockedLoot.Block(propId, now, 25);
        }

        /// <summary>
        /// Uses the pull point only while the window is open and nothing covers the path from the
        /// hand. Otherwise it reports the hand position and false.
        /// </summary>
        internal bool TryGetShelfPullTarget(Vector3 hand, out Vector3 target, double now)
        {
            if (now < _shelfPullUntil
                && !Heartbreak.Covered(hand, _shelfPullPoint, null))
            {
                target = _shelfPullPoint;
                return true;
            }
            target = hand;
            return false;
        }

        /// <summary>
        /// Order per tick: refresh the scene index, record the current cell, detect new rooms,
        /// probe a forward fan, gather nearby level points, then remember valuables. All points
        /// farther than 22.5m from the owner's centre are ignored.
        /// </summary>
        internal void Observe(Necromancer owner, NecromancerMimic self, MimicSceneIndex index, double now)
        {
            index.RefreshIfDue(now);
            Vector3 feet = self.transform.position;
            // Eye height depends on posture. It is used as the origin for the cover checks below.
            Vector3 eye = feet + Vector3.up * (self.Crouched ? 0.78f : 1.25f);
            Vector3 forward = self.transform.forward;
            Vector3 center = owner.Center;
            const float max_fog_distance = 22.5f;
            var cell = Cell(feet);
            _visits[cell] = _visits.TryGetValue(cell, out var visitCount) ? visitCount + 1 : 1;
            _observedFloor.Add(cell);
            // The snapped position is stored only if NavMesh lies within 1.5m. Without one, the
            // cell is counted but has no stored position for backtracking.
            if (NavMesh.SamplePosition(feet, out var feetNav, 1.5f, NavMesh.AllAreas))
                _visitedPositions[cell] = feetNav.position;

            // A zero mask means no room layer is set, so room detection is skipped and the epoch
            // cannot advance.
            if (Layers.RoomVolume != 0)
            {
                var count = Physics.OverlapSphereNonAlloc(feet + Vector3.up * 0.5f, 0.25f, RoomOverlap, Layers.RoomVolume,
                    QueryTriggerInteraction.Collide);
                for (int i = 0; i < count; i++)
                {
                    var room = RoomOverlap[i] != null ? RoomOverlap[i].GetComponentInParent<RoomVolume>() : null;
                    if (room != null && !room.Truck && _enteredRooms.Add(room.GetInstanceID())) ObservationEpoch++;
                }
            }

            // Five headings from -50 to +50 degrees around the facing yaw, each at three
            // distances, give 15 probes per tick.
            float yaw = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
            for (int offset = -50; offset <= 50; offset += 25)
            {
                Vector3 dir = Quaternion.Euler(0, yaw + offset, 0) * Vector3.forward;
                for (int distanceIndex = 0; distanceIndex < 3; distanceIndex++)
                {
                    float distance = distanceIndex switch { 0 => 2.6f, 1 => 5.6f, _ => 9.2f };
                    Vector3 ray = feet + dir * distance;
                    // A probe is skipped if it is outside the fog radius, off the NavMesh, more
                    // than 1.8m above or below the feet, or covered from the eye.
                    if ((ray - center).sqrMagnitude > max_fog_distance * max_fog_distance ||
                        !NavMesh.SamplePosition(ray, out var navHit, 0.9f, NavMesh.AllAreas) ||
                        Mathf.Abs(navHit.position.y - feet.y) > 1.8f ||
                        Heartbreak.Covered(eye, navHit.position + Vector3.up * 0.5f, self.transform)) continue;
                    var frontier = Cell(navHit.position);
                    _observedFloor.Add(frontier);
                    // Points between 1.25m and 1.8m of height difference mark floor as seen but do
                    // not become scout goals.
                    if (Mathf.Abs(navHit.position.y - feet.y) <= 1.25f) _frontiers[frontier] = navHit.position;
                }
            }

            foreach (var levelPoint in index.LevelPoints)
            {
                if (levelPoint == null) continue;
                var point = levelPoint.transform.position;
                var sqrDist = (point - feet).sqrMagnitude;
                // Squared limits: between about 1.87m and 18m from the feet. The cover check runs
                // only beyond 7m (49), so nearer points count even behind walls.
                if (sqrDist < 3.5f || sqrDist > 324f || (point - center).sqrMagnitude > max_fog_distance * max_fog_distance ||
                    (sqrDist > 49f && Heartbreak.Covered(eye, point + Vector3.up * 0.6f, self.transform)) ||
                    !NavMesh.SamplePosition(point, out var pointNav, 1.8f, NavMesh.AllAreas))
                {
                    continue;
                }
                var frontier = Cell(pointNav.position);
                _frontiers[frontier] = pointNav.position;
                // Level points flagged `ModuleConnect` also mark their cell as a doorway, for the
                // crossing logic.
                if (levelPoint.ModuleConnect) _doorwayCells.Add(frontier);
            }

            {
            var mask = Layers.Grab;
            // Two passes: grab-layer colliders within 8.5m, then indexed valuables within 15m
            // (225). A valuable found by both is just updated twice.
            var count = Physics.OverlapSphereNonAlloc(feet, 8.5f, LocalOverlap, mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                var collider = LocalOverlap[i];
                if (collider == null) continue;
                var valuable = collider.GetComponentInParent<ValuableObject>();
                if (valuable != null) TryRememberValuable(owner, self, valuable, eye, forward, feet, now);
            }
            foreach (var valuable in index.Valuables)
            {
                if (valuable == null) continue;
                if ((valuable.transform.position - feet).sqrMagnitude > 225f) continue;
                TryRememberValuable(owner, self, valuable, eye, forward, feet, now);
            }
            }
        }

        /// <summary>
        /// Adds or refreshes the memory of one valuable. It filters out heavy, large, held or
        /// blocked props. It forgets props already in a cart or in extraction. It requires the prop
        /// to be either close and unobstructed, or inside the view cone and uncovered.
        /// </summary>
        private void TryRememberValuable(
            Necromancer owner,
            NecromancerMimic self,
            ValuableObject valuable,
            Vector3 eye,
            Vector3 forward,
            Vector3 feet,
            double now)
        {
            var prop = valuable.GetComponent<PhysGrabObject>();
            // Props over 6.5 mass or above the Medium volume type are never remembered.
            if (prop == null || !Heartbreak.Eligible(prop) || prop.grabbed || owner.IsCarried(prop) ||
                prop.rb.mass > 6.5f || valuable.volumeType > ValuableVolume.Type.Medium) return;
            int propId = prop.GetInstanceID();
            if (BlockedLoot.IsBlocked(propId, now)) return;
            var impact = prop.GetComponent<PhysGrabObjectImpactDetector>();
            // Loot already in a cart or extraction zone is removed from memory so it is never
            // chosen again.
            if (Native.Get(Native.ObjectInCart, impact))
            {
                _loot.Remove(propId);
                return;
            }
            var room = prop.GetComponent<RoomVolumeCheck>();
            if (Native.Get(Native.RoomInExtraction, room))
            {
                _loot.Remove(propId);
                return;
            }

            Vector3 center = prop.centerPoint;
            // Stays 23m around the owner's centre, a little beyond the 22.5m fog radius.
            if ((center - owner.Center).sqrMagnitude > 23f * 23f) return;
            Vector3 toTarget = center - eye;
            // Squared distance from the feet, vertical included. It is compared with squared
            // thresholds below.
            float horizontalDistance = (center - feet).sqrMagnitude;
            // "Close" means within 4.8m with a clear line from 0.95m above the feet. No facing
            // check is needed.
            bool close = horizontalDistance <= 4.8f * 4.8f &&
                         !Heartbreak.Covered(feet + Vector3.up * 0.95f, center, self.transform);
            // "Visible" needs 15m range, a dot of at least 0.34 (about 70 degrees off forward),
            // and a clear line from the eye.
            bool visible = horizontalDistance <= 15f * 15f && toTarget.sqrMagnitude > 0.001f &&
                           Vector3.Dot(forward, toTarget.normalized) >= 0.34f &&
                           !Heartbreak.Covered(eye, center, self.transform);
            if (!close && !visible) return;

            bool fragile;
            float dollarValue;
            // Hazard props are blocked for 60 seconds and not stored.
            if (!ClassifyValuable(prop, valuable, out fragile, out dollarValue))
            {
                BlockedLoot.Block(propId, now, 60);
                return;
            }
            // The memory object is created once per prop ID, and its fields are overwritten on
            // each sighting.
            if (!_loot.TryGetValue(propId, out var memory))
            {
                memory = new RememberedLoot { Body = prop, Valuable = valuable };
                _loot[propId] = memory;
            }
            memory.Position = center;
            memory.LastSeen = now;
            memory.Value = dollarValue;
            memory.Mass = prop.rb.mass;
            memory.Fragile = fragile;
        }

        /// <summary>
        /// Returns the nearest cart within 20m of the feet and 26m of the owner's centre, or null.
        /// Both passes share `bestSqr`, so the index pass can only replace a physics hit with a
        /// strictly nearer cart.
        /// </summary>
        internal PhysGrabCart FindBestCart(Necromancer owner, Vector3 feet, MimicSceneIndex index)
        {
            PhysGrabCart best = null;
            float bestSqr = 20f * 20f;
            var mask = Layers.Grab;
            var count = Physics.OverlapSphereNonAlloc(feet, 9.5f, LocalOverlap, mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                var cart = LocalOverlap[i] != null ? LocalOverlap[i].GetComponentInParent<PhysGrabCart>() : null;
                if (cart == null || cart.GetComponent<PhysGrabObject>() == null) continue;
                float sqr = (cart.transform.position - feet).sqrMagnitude;
                if (sqr >= bestSqr || (cart.transform.position - owner.Center).sqrMagnitude > 26f * 26f) continue;
                bestSqr = sqr;
                best = cart;
            }
            foreach (var cart in index.Carts)
            {
                if (cart == null || cart.GetComponent<PhysGrabObject>() == null) continue;
                float sqr = (cart.transform.position - feet).sqrMagnitude;
                if (sqr >= bestSqr || (cart.transform.position - owner.Center).sqrMagnitude > 26f * 26f) continue;
                bestSqr = sqr;
                best = cart;
            }
            return best;
        }

        /// <summary>
        /// Only unlocked points with a platform whose state reads as `Active` qualify. A state that
        /// cannot be read as `ExtractionPoint.State` skips the point. The nearest one within 20m of
        /// the feet and 26m of the centre wins.
        /// </summary>
        internal ExtractionPoint FindActiveExtraction(Necromancer owner, Vector3 feet, MimicSceneIndex index)
        {
            ExtractionPoint best = null;
            float bestSqr = 20f * 20f;
            foreach (var point in index.Extractions)
            {
                if (point == null || point.isLocked || point.platform == null ||
                    Native.ExtractionState?.GetValue(point) is not ExtractionPoint.State state ||
                    state != ExtractionPoint.State.Active) continue;
                float sqr = (point.platform.position - feet).sqrMagnitude;
                if (sqr >= bestSqr || (point.platform.position - owner.Center).sqrMagnitude > 26f * 26f) continue;
                bestSqr = sqr;
                best = point;
            }
            return best;
        }

        /// <summary>
        /// Call this before `SelectBestLoot` and `ResolveSecondaryCarryGoal`, which both branch on
        /// `CurrentSink`.
        /// </summary>
        internal void ResolveSink(Necromancer owner, Vector3 feet, PhysGrabCart cart, MimicSceneIndex index)
        {
            if (cart != null)
            {
                ActiveExtraction = null;
                CurrentSink = MimicSinkKind.Cart;
                return;
            }
            ActiveExtraction = FindActiveExtraction(owner, feet, index);
            CurrentSink = ActiveExtraction != null ? MimicSinkKind.Extraction : MimicSinkKind.ScoutForEntrance;
        }

        /// <summary>
        /// Scores each fresh remembered item with `MimicBotRules.LootUtility`, using the path
        /// length from `planLength` (negative means unreachable), and returns the highest. On a tie
        /// the earlier item is kept. With no cart or extraction, nothing is chosen until the
        /// staging cooldown ends.
        /// </summary>
        internal PhysGrabObject SelectBestLoot(Necromancer owner, NecromancerMimic self, Func<Vector3, float> planLength, double now)
        {
            bool openSink = CurrentSink is MimicSinkKind.Cart or MimicSinkKind.Extraction;
            if (!openSink && now < _nextStageCarryAt) return null;
            PhysGrabObject best = null;
            double bestUtility = double.NegativeInfinity;
            // Stale keys are collected and removed after the loop, because changing `_loot` while
            // enumerating it would throw.
            var stale = new List<int>();
            foreach (var pair in _loot)
            {
                var item = pair.Value;
                // An entry is pruned if its body is gone, it has gone unseen for 25 seconds, it is
                // held or carried, or it is already in a cart or extraction zone.
                if (item.Body == null || item.Valuable == null || !Heartbreak.Eligible(item.Body) ||
                    now - item.LastSeen > 25 || item.Body.grabbed || owner.IsCarried(item.Body) ||
                    Native.Get(Native.ObjectInCart, item.Body.GetComponent<PhysGrabObjectImpactDetector>()) ||
                    Native.Get(Native.RoomInExtraction, item.Body.GetComponent<RoomVolumeCheck>()))
                {
                    stale.Add(pair.Key);
                    continue;
                }
                // Blocked items are skipped but kept in memory for when the block expires.
                if (BlockedLoot.IsBlocked(pair.Key, now)) continue;
                // Never plan two fakes for the same prop.
                if (owner.Fakes.Values.Any(other => other != null && other != self && (other.Carried == item.Body || other.Wanted == item.Body))) continue;
                float length = planLength(item.Body.centerPoint);
                if (length < 0f) continue;
                double utility = MimicBotRules.LootUtility(item.Value, length, item.Mass, item.Fragile, openSink);
                if (utility <= bestUtility) continue;
                bestUtility = utility;
                best = item.Body;
            }
            for (int i = 0; i < stale.Count; i++) _loot.Remove(stale[i]);
            return best;
        }

        /// <summary>
        /// Prefers the remembered classification. A prop that is not remembered is classified on
        /// the spot, and hazard props then report as not fragile.
        /// </summary>
        internal bool IsFragile(PhysGrabObject prop)
        {
            if (prop == null) return false;
            if (_loot.TryGetValue(prop.GetInstanceID(), out var memory)) return memory.Fragile;
            var valuable = prop.GetComponent<ValuableObject>();
            return valuable != null && ClassifyValuable(prop, valuable, out bool fragile, out float _) && fragile;
        }

        /// <summary>
        /// With an active extraction sink, it walks to an approach point and drops the cargo once
        /// it settles over the platform. Otherwise it picks a staging spot near a player or on
        /// known floor, holds the cargo there, and drops it once settled. It returns the walk goal
        /// and sets `liftTarget` and `readyToDrop`.
        /// </summary>
        internal Vector3 ResolveSecondaryCarryGoal(
            Necromancer owner,
            NecromancerMimic self,
            PlayerAvatar[] living,
            double now,
            out bool readyToDrop,
            out Vector3 liftTarget,
            float cargoBottom)
        {
            readyToDrop = false;
            var feet = self.transform.position;
            var item = self.Carried;
            liftTarget = self.HandPoint;

            // Release only settled cargo that is inside the zone or over its centre.
            if (CurrentSink == MimicSinkKind.Extraction && ActiveExtraction != null && ActiveExtraction.platform != null)
            {
                Vector3 point = ActiveExtraction.platform.position;
                // The horizontal direction from the platform to the mimic. When the mimic is over
                // the centre, it falls back to the extraction point's back.
                Vector3 floorNormal = Vector3.ProjectOnPlane(feet - point, Vector3.up);
                if (floorNormal.sqrMagnitude < 0.01f)
                    floorNormal = -ActiveExtraction.transform.forward;
                floorNormal.Normalize();
                // The approach point sits 1.65m from the platform centre, on the mimic's side.
                var zoneApproach = point + floorNormal * 1.65f;
                var zoneOffset = Vector3.ProjectOnPlane(feet - point, Vector3.up);
                // Drop handling starts only within 2.5m horizontally and with a clear line from
                // the cargo to just above the platform.
                if (zoneOffset.magnitude < 2.5f
                    && !Heartbreak.Covered(item.centerPoint, point + Vector3.up * 0.45f, self.transform))
                {
                    // The target hand height is the platform height plus `cargoBottom` plus 0.3.
                    float ownBottom = point.y + cargoBottom + 0.3f;
                    Vector3 subjectOffset = Vector3.ProjectOnPlane(item.centerPoint - point, Vector3.up);
                    // 0.1024 is 0.32 squared. Cargo more than 0.32m off-centre and below the
                    // target height is first raised straight up. Otherwise it is moved over the
                    // platform centre at that height.
                    liftTarget = subjectOffset.sqrMagnitude > 0.1024f && item.centerPoint.y < ownBottom - 0.08f
                        ? new(item.centerPoint.x, ownBottom, item.centerPoint.z)
                        : new(point.x, ownBottom, point.z);
                    bool vanillaInside = Native.Get(Native.RoomInExtraction, item.GetComponent<RoomVolumeCheck>());
                    // 0.2025 is 0.45 squared, so settled means slower than 0.45 m/s. It must also
                    // be inside the zone by the game's own room check, or within 0.3m of the
                    // centre and at least 0.08m above the platform.
                    bool settledOverlap = item.rb != null && item.rb.linearVelocity.sqrMagnitude < 0.20249999f
                                          && (vanillaInside
                                              || (subjectOffset.sqrMagnitude < 0.09f && item.centerPoint.y >= point.y + 0.08f));
                    if (settledOverlap)
                    {
                        // The delivered prop is blocked for 30 seconds so this mimic does not pick
                        // it right back up.
                        BlockedLoot.Block(item.GetInstanceID(), now, 30);
                        StagedDeliveries++;
                        LastBotReason = "delivered_to_extraction";
                        readyToDrop = true;
                    }
                }
                // Stop at the approach behind the squares rather than on top of the invisible volume.
                return zoneApproach;
            }

            // A staging goal that has drifted outside 22.5m of the owner's centre is re-picked.
            bool openGoal = _hasStageGoal && (owner.Center - _stageGoal).sqrMagnitude > 22.5f * 22.5f;
            if (!_hasStageGoal || openGoal)
            {
                // The nearest living player within 24m of the owner's centre.
                var preferredPlayer = living
                    .Where(p => (p.transform.position - owner.Center).sqrMagnitude <= 24f * 24f)
                    .OrderBy(p => (p.transform.position - feet).sqrMagnitude)
                    .FirstOrDefault();
                Vector3 preferred = Vector3.zero;
                // If that player is more than 3.5m away, the mimic stages 2.6m from them, on its
                // own side.
                if (preferredPlayer != null && Vector3.Distance(preferredPlayer.transform.position, feet) > 3.5f)
                {
                    var away = Vector3.ProjectOnPlane(feet - preferredPlayer.transform.position, Vector3.up);
                    if (away.sqrMagnitude < 0.01f) away = preferredPlayer.transform.forward;
                    preferred = preferredPlayer.transform.position + away.normalized * 2.6f;
                }
                else
                {
                    // Otherwise it picks a visited point between about 3.74m (√14) and 9m away and
                    // within 22m of the centre, closest to 5.5m. With no match the result is
                    // `Vector3.zero`, and it falls back to 55% of the way toward the owner's
                    // centre.
                    preferred = _visitedPositions.Values
                        .Where(p =>
                            (p - feet).sqrMagnitude > 14f &&
                            (p - feet).sqrMagnitude < 9f * 9f &&
                            (p - owner.Center).sqrMagnitude <= 22f * 22f)
                        .OrderBy(p => Mathf.Abs(Vector3.Distance(p, feet) - 5.5f))
                        .FirstOrDefault();
                    if (preferred == Vector3.zero)
                        preferred = Vector3.Lerp(feet, owner.Center, 0.55f);
                }
                if (NavMesh.SamplePosition(preferred, out var stageHit, 2f, NavMesh.AllAreas))
                    preferred = stageHit.position;
                _stageGoal = preferred;
                _hasStageGoal = true;
                _stageSettleSince = 0;
            }

            var flatOffset = Vector3.ProjectOnPlane(_stageGoal - feet, Vector3.up);
            // Within 1.35m of the staging goal, the cargo is held 0.7m ahead and `cargoBottom` +
            // 0.22 up, and a settle timer starts. It drops after 0.35 seconds once slower than
            // 0.65 m/s (0.4225), or after 1.2 seconds regardless.
            if (flatOffset.magnitude < 1.35f)
            {
                liftTarget = feet + self.transform.forward * 0.7f + Vector3.up * (cargoBottom + 0.22f);
                if (_stageSettleSince <= 0) _stageSettleSince = now;
                bool settled = item.rb != null && item.rb.linearVelocity.sqrMagnitude < 0.42249995f;
                if (now - _stageSettleSince > 0.35 && (settled || now - _stageSettleSince > 1.2))
                {
                    // The drop blocks the prop for 25 seconds and adds a 9-second cooldown before
                    // `SelectBestLoot` picks more loot without an open sink.
                    BlockedLoot.Block(item.GetInstanceID(), now, 25);
                    _nextStageCarryAt = now + 9;
                    _hasStageGoal = false;
                    StagedDeliveries++;
                    LastBotReason = "staged_loot_for_team";
                    readyToDrop = true;
                }
            }
            else _stageSettleSince = 0;
            return _stageGoal;
        }

        /// <summary>
        /// Counts the columns in the 5×5 block of cells around the point where none of the three
        /// layers (below, level, above) has been observed. The result is 0 to 25, and higher means
        /// more unexplored floor nearby.
        /// </summary>
        private int InformationGain(Vector3 point)
        {
            var c = Cell(point);
            int unknown = 0;
            for (int x = -2; x <= 2; x++)
                for (int z = -2; z <= 2; z++)
                    if (!_observedFloor.Contains(c + new Vector3Int(x, 0, z)) &&
                        !_observedFloor.Contains(c + new Vector3Int(x, -1, z)) &&
                        !_observedFloor.Contains(c + new Vector3Int(x, 1, z))) unknown++;
            return unknown;
        }

        /// <summary>
        /// When a reached scout goal lies in a doorway cell, continue through it to a NavMesh point about 2.5m
        /// beyond, trying straight ahead first and then 28 degrees to either side.
        /// </summary>
        private bool TryCrossDoorway(Vector3 doorway, Vector3 from, Vector3 fogCenter, out Vector3 beyond)
        {
            beyond = Vector3.zero;
            if (!_doorwayCells.Contains(Cell(doorway))) return false;
            // A mimic standing almost on the doorway (under about 0.22m) has no outward direction,
            // so no crossing is tried.
            var outward = Vector3.ProjectOnPlane(doorway - from, Vector3.up);
            if (outward.sqrMagnitude < 0.05f) return false;
            outward.Normalize();
            const float max_fog_sqr = 22.5f * 22.5f;
            float[] candidateYaw = { 0f, 28f, -28f };
            for (int yawIndex = 0; yawIndex < candidateYaw.Length; yawIndex++)
            {
                Vector3 ray = doorway + Quaternion.Euler(0, candidateYaw[yawIndex], 0) * outward * 2.5f;
                // A candidate must lie inside the fog radius, snap to NavMesh within 1.1m, and
                // stay within 1.3m of the doorway's height.
                if ((ray - fogCenter).sqrMagnitude > max_fog_sqr ||
                    !NavMesh.SamplePosition(ray, out var hit, 1.1f, NavMesh.AllAreas) ||
                    Mathf.Abs(hit.position.y - doorway.y) > 1.3f) continue;
                beyond = hit.position;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Always returns true with a goal. The steps are: a survey pause on entering a new room;
        /// keeping or advancing the current goal; seeding a ring of nearby points; scoring every
        /// frontier; backtracking to known floor; and finally patrolling a circle around a focus
        /// point.
        /// </summary>
        internal bool SelectScoutGoal(Necromancer owner, NecromancerMimic self, PlayerAvatar[] living, PhysGrabCart cart,
            Func<Vector3, float> planLength, double now, out Vector3 goal, out bool pauseForSurvey)
        {
            pauseForSurvey = false;
            const float max_fog_distance = 22.5f;
            var feet = self.transform.position;
            var fogCenter = owner.Center;
            const float max_fog_sqr = max_fog_distance * max_fog_distance;
            // The nearest living player, regardless of fog. It is used for the survey distance
            // check and the focus fallback.
            var persistentPlayer = living.OrderBy(p => (p.transform.position - feet).sqrMagnitude).FirstOrDefault();

            // On entering a new room, pause for a short look around unless a player is close.
            float nearestPlayerDistance = persistentPlayer != null
                ? Vector3.Distance(persistentPlayer.transform.position, feet) : 99f;
            // A player within 5.2m skips the survey without marking the epoch, so the survey stays
            // pending. Once `Survey.Begin` or `Survey.Continue` stops returning true, the epoch is
            // marked done.
            if (_surveyedEpoch != ObservationEpoch || Survey.Active)
            {
                const float survey_arrival = 5.2f;
                if (nearestPlayerDistance > survey_arrival)
                {
                    int surveySite = Cell(feet).GetHashCode();
                    if (Survey.Begin(surveySite, ObservationEpoch, now)
                        && Survey.Continue(now, 1.35))
                    {
                        LastBotReason = "survey_new_room";
                        goal = feet;
                        pauseForSurvey = true;
                        return true;
                    }
                    _surveyedEpoch = ObservationEpoch;
                }
            }

            if (_hasScoutGoal)
            {
                var flatDelta = Vector3.ProjectOnPlane(_scoutGoal - feet, Vector3.up);
                // 1.8225 is 1.35 squared. The goal counts as reached when it is close horizontally
                // and within 1.8m of height.
                if (flatDelta.sqrMagnitude <= 1.8225001f && Mathf.Abs(_scoutGoal.y - feet.y) < 1.8f)
                {
                    _reachedFrontiers[Cell(_scoutGoal)] = now;
                    ScoutedFrontiers++;
                    // A reached doorway goal leads on to a reachable point beyond it instead of a
                    // fresh search.
                    if (TryCrossDoorway(_scoutGoal, feet, fogCenter, out var beyond) && planLength(beyond) >= 0f)
                    {
                        _scoutGoal = beyond;
                        LastBotReason = "cross_doorway_frontier";
                        goal = _scoutGoal;
                        return true;
                    }
                    _hasScoutGoal = false;
                }
                else if (!BlockedGoals.IsBlocked(Cell(_scoutGoal).GetHashCode(), now) &&
                         (_scoutGoal - fogCenter).sqrMagnitude <= max_fog_sqr && planLength(_scoutGoal) >= 0f)
                {
                    goal = _scoutGoal;
                    return true;
                }
                else _hasScoutGoal = false;
            }

            // Eight points 5.2m away, 45 degrees apart, rotated by `Id` × 22.5 degrees. For
            // example, Id 1 probes 22.5, 67.5 and so on. Points that snap within 1.3m of the
            // feet's height become frontiers.
            for (int i = 0; i < 8; i++)
            {
                var ray = feet + Quaternion.Euler(0, i * 45f + self.Id * 22.5f, 0) * Vector3.forward * 5.2f;
                if ((ray - fogCenter).sqrMagnitude <= max_fog_sqr &&
                    NavMesh.SamplePosition(ray, out var hit, 1.6f, NavMesh.AllAreas) &&
                    Mathf.Abs(hit.position.y - feet.y) <= 1.3f)
                    _frontiers[Cell(hit.position)] = hit.position;
            }

            // An isolated player: inside 24m of the centre, between 5m and 14.5m from the mimic,
            // with no other living player within 7m of them.
            var detected = living.FirstOrDefault(p => (p.transform.position - fogCenter).sqrMagnitude <= 24f * 24f
                && Vector3.Distance(p.transform.position, feet) > 5f
                && Vector3.Distance(p.transform.position, feet) < 14.5f
                && !living.Any(other => other != p && (other.transform.position - p.transform.position).sqrMagnitude < 7f * 7f));
            goal = Vector3.zero;
            double bestScore = double.NegativeInfinity;
            // The focus point, in priority order: the isolated player, the cart, the nearest
            // player within 24m of the centre, and finally the fog centre.
            Vector3 playerGoal = detected != null ? detected.transform.position
                                 : (cart != null ? cart.transform.position
                                    : (persistentPlayer != null
                                       && (persistentPlayer.transform.position - fogCenter).sqrMagnitude <= 24f * 24f
                                        ? persistentPlayer.transform.position
                                        : fogCenter));
            foreach (var pair in _frontiers)
            {
                var point = pair.Value;
                var frontier = pair.Key;
                // A frontier is skipped if it is outside the fog, within 2.4m horizontally,
                // blocked, reached in the last 28 seconds, or unreachable.
                if ((point - fogCenter).sqrMagnitude > max_fog_sqr) continue;
                if (Vector3.ProjectOnPlane(point - feet, Vector3.up).sqrMagnitude < 2.4f * 2.4f) continue;
                if (BlockedGoals.IsBlocked(frontier.GetHashCode(), now)) continue;
                if (_reachedFrontiers.TryGetValue(frontier, out double reached) && now - reached < 28) continue;
                float pathLength = planLength(point);
                if (pathLength < 0f) continue;
                _visits.TryGetValue(frontier, out var visits);
                // A doorway cell the mimic has never stood in earns the unbacktracked flag.
                bool unbacktracked = _doorwayCells.Contains(frontier) && visits == 0;
                // A frontier is marked assigned when another mimic's destination lies within 3m
                // horizontally of it.
                bool assigned = owner.Fakes.Values.Any(other => other != null && other != self &&
                                                    Vector3.ProjectOnPlane(other.Destination - point, Vector3.up).sqrMagnitude < 3f * 3f);
                double playerDistance = Vector3.Distance(point, playerGoal);
                double score = MimicBotRules.FrontierScore(
                    InformationGain(point), visits, pathLength, unbacktracked, playerDistance, assigned);
                // Extra pull toward an isolated player: 12 minus the distance, clamped to between
                // -4 and 10. A point 5m from the player gets +7, 1m gets +10, and 20m gets -4.
                if (detected != null)
                    score += Mathf.Clamp(12f - Vector3.Distance(point, detected.transform.position), -4f, 10f);
                if (score <= bestScore) continue;
                bestScore = score;
                goal = point;
            }
            // The score stays at negative infinity only if no frontier passed the filters.
            if (bestScore > double.NegativeInfinity)
            {
                _scoutGoal = goal;
                _hasScoutGoal = true;
                LastBotReason = "scout_frontier";
                return true;
            }

            // With no usable frontier, fall back to known floor, preferring points about 9m away.
            foreach (var known in _visitedPositions.Values
                .Where(p => (p - fogCenter).sqrMagnitude <= max_fog_sqr && (p - feet).sqrMagnitude > 4f * 4f)
                .OrderBy(p => Mathf.Abs(Vector3.Distance(p, feet) - 9f)))
            {
                if (BlockedGoals.IsBlocked(Cell(known).GetHashCode(), now)) continue;
                if (planLength(known) < 0f) continue;
                _scoutGoal = known;
                _hasScoutGoal = true;
                LastBotReason = "backtrack_known_hub";
                goal = known;
                return true;
            }

            // The angle turns 0.35 radians per second, offset by `Id` × 2.2. This spreads mimics
            // around a 3.8m circle about the focus point. The patrol point is not checked with
            // `planLength`.
            float phase = (float)((now * 0.35 + self.Id * 2.2) % (Math.PI * 2));
            Vector3 patrol = playerGoal + new Vector3(Mathf.Sin(phase), 0, Mathf.Cos(phase)) * 3.8f;
            if (NavMesh.SamplePosition(patrol, out var patrolHit, 2.5f, NavMesh.AllAreas)) patrol = patrolHit.position;
            LastBotReason = "patrol_perimeter";
            goal = patrol;
            return true;
        }

        /// <summary>
        /// Returns true at once while a door is already engaged, and never engages one while
        /// carrying. A sphere cast of radius 0.24m, from 0.85m high along `direction` for 1.15m on
        /// the hinge layer, picks the nearest closed, live, unblocked hinge with a clear line to
        /// its centre.
        /// </summary>
        internal bool TryEngageBlockingDoor(NecromancerMimic self, Vector3 direction, double now)
        {
            if (ActiveDoor != null) return true;
            if (self.Carried != null || direction.sqrMagnitude < 0.01f) return false;
            var origin = self.transform.position + Vector3.up * 0.85f;
            var count = Physics.SphereCastNonAlloc(origin, 0.24f, direction.normalized, CastHits, 1.15f, Layers.Hinge,
                QueryTriggerInteraction.Ignore);
            float best = float.PositiveInfinity;
            PhysGrabHinge door = null;
            PhysGrabObject body = null;
            for (int i = 0; i < count; i++)
            {
                var hit = CastHits[i];
                // Hits are not assumed to be sorted, so each candidate is compared against the
                // best distance so far, and the mimic's own colliders are ignored.
                if (hit.collider == null || hit.transform.IsChildOf(self.transform) || hit.distance >= best) continue;
                var hinge = hit.collider.GetComponentInParent<PhysGrabHinge>();
                // Doors that are already passable need no push.
                if (hinge == null || IsHingeBroken(hinge) || IsDoorPassable(hinge)) continue;
                var candidate = hinge.GetComponent<PhysGrabObject>();
                if (candidate == null || Native.Get(Native.PhysObjectDead, candidate) ||
                    BlockedDoors.IsBlocked(candidate.GetInstanceID(), now)) continue;
                // Hinged props that are not room doors are tried only once.
                if (!IsRoomDoor(hinge) && _inspectedContainers.Contains(candidate.GetInstanceID())) continue;
                // The door's own transform is passed to the cover check, so the panel itself does
                // not count as cover.
                if (Heartbreak.Covered(self.transform.position + Vector3.up * 1f, candidate.centerPoint, candidate.transform)) continue;
                best = hit.distance;
                door = hinge;
                body = candidate;
            }
            if (body == null || door == null) return false;
            ActiveDoor = body;
            _doorHinge = door;
            _doorInitialRot = body.transform.rotation;
            _doorStarted = now;
            _doorReversed = false;
            _doorCounted = false;
            // Recording the body here is what limits non-room hinged props to a single attempt.
            _inspectedContainers.Add(body.GetInstanceID());
            DoorAimPoint = ComputeDoorHandlePoint(body, door);
            LastBotReason = "open_hinged_door";
            return true;
        }

        /// <summary>
        /// Returns a point 0.65m from the hinge along the horizontal panel direction, 0.08m up. It
        /// falls back to the panel's right axis, then to world forward, when the panel centre sits
        /// over the hinge.
        /// </summary>
        private static Vector3 ComputeDoorHandlePoint(PhysGrabObject door, PhysGrabHinge hinge)
        {
            // Push horizontally across the panel and at its edge. Its centre of mass alone generates no swing.
            var hingePoint = hinge.hingePoint != null ? hinge.hingePoint.position : door.transform.position;
            var panelAxis = Vector3.ProjectOnPlane(door.centerPoint - hingePoint, Vector3.up);
            if (panelAxis.sqrMagnitude < 0.005f)
                panelAxis = Vector3.ProjectOnPlane(door.transform.right, Vector3.up);
            if (panelAxis.sqrMagnitude < 0.005f) panelAxis = Vector3.forward;
            panelAxis.Normalize();
            return hingePoint + panelAxis * 0.65f + Vector3.up * 0.08f;
        }

        /// <summary>
        /// Runs once per tick while a door is engaged and returns true while the push continues. It
        /// releases the door when the door is gone, dead, broken or grabbed, after 2 seconds, at 58
        /// degrees of turn, or once it is passable.
        /// </summary>
        internal bool TickDoorPhysics(NecromancerMimic self, double now, out Vector3 stepVelocity, out Vector3 lookDirection)
        {
            stepVelocity = Vector3.zero;
            lookDirection = self.transform.forward;
            if (ActiveDoor == null || _doorHinge == null) return false;
            if (!ActiveDoor.isActiveAndEnabled || Native.Get(Native.PhysObjectDead, ActiveDoor) ||
                IsHingeBroken(_doorHinge) || ActiveDoor.grabbed)
            {
                ReleaseDoor(false, now);
                return false;
            }

            // Turn is measured from the rotation stored at engage time, so it works in either
            // swing direction.
            float moved = Quaternion.Angle(_doorInitialRot, ActiveDoor.transform.rotation);
            if (moved >= 38f && !_doorCounted)
            {
                _doorCounted = true;
                DoorsOpened++;
            }
            // Give up on a door after two seconds, and let go as soon as it is open.
            if (now - _doorStarted >= 2.0 || moved >= 58f || IsDoorPassable(_doorHinge))
            {
                // 22 degrees of turn or a passable hinge counts as opened. `ReleaseDoor` then
                // blocks the door for 6.5 seconds instead of 5.
                bool opened = moved >= 22f || IsDoorPassable(_doorHinge);
                if (opened && !_doorCounted)
                {
                    _doorCounted = true;
                    DoorsOpened++;
                }
                ReleaseDoor(opened, now);
                return false;
            }

            // A closed door is made non-kinematic, woken and given the hinge's open impulse. The
            // hinge's close-disable timer is set to 4 on every tick of the push.
            if (Native.Get(Native.HingeClosed, _doorHinge))
            {
                ActiveDoor.OverrideKinematic(0f);
                ActiveDoor.rb?.WakeUp();
                Native.HingeOpenImpulse?.Invoke(_doorHinge, null);
                Native.HingeCloseDisableTimer?.SetValue(_doorHinge, 4f);
            }
            else
            {
                ActiveDoor.OverrideKinematic(0f);
                Native.HingeCloseDisableTimer?.SetValue(_doorHinge, 4f);
            }

            var hingePoint = _doorHinge.hingePoint != null ? _doorHinge.hingePoint.position : ActiveDoor.transform.position;
            var panelAxis = Vector3.ProjectOnPlane(ActiveDoor.centerPoint - hingePoint, Vector3.up);
            if (panelAxis.sqrMagnitude < 0.005f)
                panelAxis = Vector3.ProjectOnPlane(ActiveDoor.transform.right, Vector3.up);
            if (panelAxis.sqrMagnitude < 0.005f) panelAxis = Vector3.forward;
            panelAxis.Normalize();
            DoorAimPoint = hingePoint + panelAxis * 0.65f + Vector3.up * 0.08f;
            // The force direction is horizontal and perpendicular to the panel. A positive sign
            // points it toward the mimic's side of the panel, so the first attempt pulls the door
            // toward the mimic.
            var tangent = Vector3.Cross(Vector3.up, panelAxis).normalized;
            var sideOffset = Vector3.ProjectOnPlane(self.transform.position - ActiveDoor.centerPoint, Vector3.up);
            float sign = Vector3.Dot(tangent, sideOffset) >= 0 ? 1f : -1f;
            // If the door has turned less than 15 degrees after 0.75 seconds, the push direction
            // flips for the rest of this engagement.
            if (now - _doorStarted > 0.75 && moved < 15f) _doorReversed = true;
            if (_doorReversed) sign = -sign;
            if (ActiveDoor.rb != null && !ActiveDoor.rb.isKinematic)
            {
                ActiveDoor.rb.WakeUp();
                ActiveDoor.rb.AddForceAtPosition(tangent * (sign * 12.5f),
                    DoorAimPoint, ForceMode.Acceleration);
                // Angular speed is capped at 4.2 radians per second so the panel does not fling
                // open.
                if (ActiveDoor.rb.angularVelocity.sqrMagnitude > 4.2f * 4.2f)
                    ActiveDoor.rb.angularVelocity = Vector3.ClampMagnitude(ActiveDoor.rb.angularVelocity, 4.2f);
            }
            Vector3 toHinge = sideOffset.sqrMagnitude > 0.01f ? sideOffset.normalized : -self.transform.forward;
            // While the force points toward the mimic's side and it is within 1.35m of the panel
            // centre, it steps 0.65m away and slightly toward the free edge at 1.45 m/s. This
            // happens only where NavMesh lies within 0.45m of its height.
            if (Vector3.Dot(tangent * sign, toHinge) > 0f && sideOffset.magnitude < 1.35f)
            {
                Vector3 crossStep = (toHinge + panelAxis * 0.4f).normalized;
                if (NavMesh.SamplePosition(self.transform.position + crossStep * 0.65f, out var stepHit, 0.5f, NavMesh.AllAreas) &&
                    Mathf.Abs(stepHit.position.y - self.transform.position.y) < 0.45f)
                    stepVelocity = crossStep * 1.45f;
            }
            Vector3 look = Vector3.ProjectOnPlane(DoorAimPoint - self.transform.position, Vector3.up);
            if (look.sqrMagnitude > 0.01f) lookDirection = look.normalized;
            return true;
        }

        /// <summary>
        /// Blocks the door for 6.5 seconds after a push that opened it, and for 5 seconds
        /// otherwise, before clearing the engagement.
        /// </summary>
        internal void ReleaseDoor(bool moved, double now)
        {
            if (ActiveDoor != null) BlockedDoors.Block(ActiveDoor.GetInstanceID(), now, moved ? 6.5 : 5);
            ActiveDoor = null;
            _doorHinge = null;
        }

        /// <summary>
        /// Keeps an earlier sidestep while its window lasts and a 0.6m step toward it is clear.
        /// Otherwise it tries each angle in `DetourMagnitudes`, preferred side first. For example,
        /// if 35 degrees on the preferred side is blocked but -35 is clear and on NavMesh, the
        /// preferred side flips and the mimic commits 0.95m along it for 0.85 seconds.
        /// </summary>
        internal bool TrySteerDetour(Vector3 feet, Vector3 desiredDir, Func<Vector3, float, bool> clearStep,
            double now, out Vector3 steered)
        {
            steered = desiredDir;
            if (now < _avoidanceUntil)
            {
                Vector3 toSide = Vector3.ProjectOnPlane(_avoidancePoint - feet, Vector3.up);
                if (toSide.sqrMagnitude > 0.16f && clearStep(toSide.normalized, 0.6f))
                {
                    steered = toSide.normalized;
                    return true;
                }
                _avoidanceUntil = 0;
            }

            for (int i = 0; i < DetourMagnitudes.Length; i++)
            {
                float degrees = DetourMagnitudes[i];
                for (int side = 0; side < 2; side++)
                {
                    float signed = degrees * (side == 0 ? _detourSign : -_detourSign);
                    Vector3 candidate = Quaternion.Euler(0, signed, 0) * desiredDir;
                    if (!clearStep(candidate, 0.65f) ||
                        !UnityEngine.AI.NavMesh.SamplePosition(feet + candidate * 0.75f, out var hit, 0.45f, UnityEngine.AI.NavMesh.AllAreas) ||
                        Mathf.Abs(hit.position.y - feet.y) > 0.45f)
                        continue;
                    if (side != 0) _detourSign = -_detourSign;
                    // Turns of 65 degrees or more commit further (1.55m) and for longer (1.4
                    // seconds) than small corrections.
                    _avoidancePoint = feet + candidate * (degrees >= 65f ? 1.55f : 0.95f);
                    _avoidanceUntil = now + (degrees >= 65f ? 1.4 : 0.85);
                    steered = candidate;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reports whether a hop onto a low step ahead is possible. The step must be walkable
        /// (normal y at least 0.65, about 49 degrees of slope) and rise between 0.08m and 0.55m.
        /// There must be headroom above the feet, and the call is subject to a 1.5-second cooldown.
        /// Carrying is allowed only with non-fragile cargo of 2.5 mass or less.
        /// </summary>
        internal bool TryLowStepHop(Vector3 feet, Vector3 direction, bool crouched,
            PhysGrabObject carried, double now)
        {
            if (crouched || now < _nextHopAt || direction.sqrMagnitude < 0.01f) return false;
            if (carried != null && (carried.rb == null || carried.rb.mass > 2.5f || IsFragile(carried))) return false;
            var probe = feet + direction.normalized * 0.85f + Vector3.up * 1.15f;
            // The ray starts 0.85m ahead and 1.15m up and is 1.45m long. It finds surfaces between
            // 1.15m above and 0.3m below the feet.
            if (!Physics.Raycast(probe, Vector3.down, out var hit, 1.45f, Layers.Default, QueryTriggerInteraction.Ignore))
                return false;
            float rise = hit.point.y - feet.y;
            if (hit.normal.y < 0.65f || rise < 0.08f || rise > 0.55f) return false;
            const float radius = 0.21f, height = 0.62f;
            // Headroom capsule over the feet: for a 0.5m rise, y is max(0.75, 0.82), so it checks
            // from 0.82m to 1.44m above the feet.
            float y = Mathf.Max(feet.y + 0.75f, hit.point.y + 0.32f);
            if (Physics.CheckCapsule(new Vector3(feet.x, y, feet.z), new Vector3(feet.x, y + height, feet.z),
                radius, Layers.Default, QueryTriggerInteraction.Ignore))
                return false;
            _nextHopAt = now + 1.5;
            return true;
        }

        /// <summary>
        /// Continues an active backstep at 1.65 m/s. It resets tracking when the mimic is barely
        /// trying to move. When `TravelWatch` reports a stall, it flips the detour side, blocks the
        /// current corner for 18 seconds, and backs off 70 degrees from reverse for 0.55 seconds.
        /// Every second stall also blocks the goal cell and any wanted loot, and clears the scout
        /// goal.
        /// </summary>
        internal bool UpdateStuckRecovery(NecromancerMimic self, Vector3 desiredVelocity, Vector3 currentCorner,
            Vector3 currentGoal, double now, out Vector3 recoveryVelocity)
        {
            recoveryVelocity = Vector3.zero;
            var feet = self.transform.position;
            if (now < _recoverUntil && _recoverDir.sqrMagnitude > 0.01f)
            {
                recoveryVelocity = _recoverDir * 1.65f;
                return true;
            }
            if (desiredVelocity.sqrMagnitude < 0.2f)
            {
                TravelWatch.Reset(feet.x, feet.z, now);
                _stallStage = 0;
                return false;
            }
            if (!TravelWatch.Stalled(feet.x, feet.z, now, 0.32, 1.15)) return false;

            TravelWatch.Reset(feet.x, feet.z, now);
            _stallStage++;
            _detourSign = -_detourSign;
            _avoidanceUntil = 0;
            // `Vector3.zero` stands for no current corner, so that case blocks nothing.
            if (currentCorner != Vector3.zero) BlockedCorners.Block(Cell(currentCorner).GetHashCode(), now, 18);
            var backward = -desiredVelocity.normalized;
            var escape = Quaternion.Euler(0, 70f * _detourSign, 0) * backward;
            _recoverDir = escape.normalized;
            _recoverUntil = now + 0.55;
            LastBotReason = "unstick_backstep";
            if (_stallStage >= 2)
            {
                _stallStage = 0;
                BlockedGoals.Block(Cell(currentGoal).GetHashCode(), now, 18);
                if (self.Wanted != null)
                {
                    BlockedLoot.Block(self.Wanted.GetInstanceID(), now, 18);
                    self.ClearWanted();
                }
                _hasScoutGoal = false;
            }
            recoveryVelocity = _recoverDir * 1.65f;
            return true;
        }

        /// <summary>
        /// Speed priority: crouched 1.25, revealed 4.2 (sprint forced), sidestep 1.6. Otherwise it
        /// is 3.35 when `Sprint.Step` grants a sprint and 2.2 when it does not. `Sprint.Step` runs
        /// on every path, so the reserve always advances by `dt`.
        /// </summary>
        internal float ChooseMoveSpeed(bool crouched, bool sidestep, bool revealed, PhysGrabObject carried,
            Vector3 feet, Vector3 activeCorner, Vector3 goal, Vector3 forward, double dt)
        {
            if (crouched)
            {
                Sprint.Step(false, false, dt);
                return 1.25f;
            }
            if (revealed)
            {
                Sprint.Step(true, true, dt);
                return 4.2f;
            }
            if (sidestep)
            {
                Sprint.Step(false, false, dt);
                return 1.6f;
            }
            float remaining = Vector3.ProjectOnPlane(goal - feet, Vector3.up).magnitude;
            var cornerVec = Vector3.ProjectOnPlane(activeCorner - feet, Vector3.up);
            float cornerPastScrambling = cornerVec.magnitude;
            float cornerAngle = cornerVec.sqrMagnitude > 0.01f
                ? Vector3.Angle(forward, cornerVec)
                : 0f;
            // Sprinting needs light, non-fragile cargo (3 mass or less) or none. The goal must be
            // more than 3.2m away, or more than 4.2m with cargo. The next corner must be over 1.8m
            // away and within 34 degrees of facing.
            bool wantsSprint = (carried == null || (!IsFragile(carried) && (carried.rb == null || carried.rb.mass <= 3f))) &&
                               remaining > 3.2f && cornerPastScrambling > 1.8f && cornerAngle < 34f &&
                               (carried == null || remaining > 4.2f);
            if (!Sprint.Step(wantsSprint, false, dt)) return 2.2f;
            return 3.35f;
        }

        /// <summary>
        /// Look priority: the victim's chest, the door aim point, wanted loot, the survey sweep,
        /// then carried or remote loot. Otherwise an idle target is held until its timer ends or it
        /// comes within 0.5m of the eye.
        /// </summary>
        internal Vector3 SelectGaze(NecromancerMimic self, PhysGrabObject heldOrRemoteLoot, PlayerAvatar victim, double now)
        {
            var eye = self.transform.position + Vector3.up * (self.Crouched ? 0.78f : 1.18f);
            if (victim != null) return World.Chest(victim);
            if (ActiveDoor != null) return DoorAimPoint;
            if (self.Wanted != null) return self.Wanted.centerPoint;
            if (Survey.Active)
            {
                // Only head/torso height, left and right of ordinary travel. Never sweep the feet or the ceiling.
                float angle = Mathf.Lerp(-68f, 68f, (float)Survey.Progress) * (self.Id % 2 == 0 ? 1f : -1f);
                float height = Mathf.Sin((float)Survey.Progress * Mathf.PI * 2f) * 0.28f;
                var surveyDir = Quaternion.Euler(0, angle, 0) * self.transform.forward;
                return eye + surveyDir * 4.5f + Vector3.up * height;
            }
            if (heldOrRemoteLoot != null)
            {
                // About one slot in three, the mimic checks the loot. Otherwise it looks ahead to
                // the next corner at chest height.
                if ((int)(now * 1.4 + self.Id) % 3 == 0) return heldOrRemoteLoot.centerPoint;
                return self.NextCornerPoint.HasValue ? self.NextCornerPoint.Value + Vector3.up * 0.95f
                    : heldOrRemoteLoot.centerPoint;
            }
            if (now < _nextGazePick && (_gazeTarget - eye).sqrMagnitude >= 0.25f) return _gazeTarget;
            // A pseudo-random slot from 0 to 4, taken from time and `Id`. Slot 0 looks at a player
            // within 8m, and slot 1 glances 34 degrees to one side. Any other slot, or slot 0 with
            // no near player, looks at the next corner or straight ahead.
            int choice = (int)(now * 1.7 + self.Id * 3) % 5;
            var nearbyPlayer = World.Players.Where(World.Alive)
                .OrderBy(p => (p.transform.position - self.transform.position).sqrMagnitude)
                .FirstOrDefault();
            if (choice == 0 && nearbyPlayer != null &&
                (nearbyPlayer.transform.position - self.transform.position).sqrMagnitude < 8f * 8f)
            {
                _gazeTarget = World.Chest(nearbyPlayer);
                _nextGazePick = now + 0.95;
            }
            else if (choice == 1)
            {
                // The glance side alternates each whole second, offset by `Id`.
                float side = (int)(now + self.Id) % 2 == 0 ? 34f : -34f;
                _gazeTarget = eye + Quaternion.Euler(0, side, 0) * self.transform.forward * 3.8f + Vector3.down * 0.18f;
                _nextGazePick = now + 0.75;
            }
            else if (self.NextCornerPoint.HasValue)
            {
                _gazeTarget = self.NextCornerPoint.Value + Vector3.up * 1f;
                _nextGazePick = now + 0.85;
            }
            else
            {
                _gazeTarget = eye + self.transform.forward * 3.6f;
                _nextGazePick = now + 1.1;
            }
            return _gazeTarget;
        }
    }
}

/*
 * Turns an enemy that runs the EnemyValuableThrower behaviour into one that picks up nearby
 * physics objects, charges a visible tell and launches them at a player with an impulse. It can
 * also hold a second medium-or-larger valuable in front of itself as a shield. The internal entry
 * points (SelectAmmo, ApproachAmmo, FollowAmmo, Aim, RequestThrow) act only on the host and move
 * the native state machine through GoToTarget, PickUpTarget, TargetPlayer and Throw. Tick adds
 * host-side preloading, threat and shield scans, delayed launches and periodic pose sync. Other
 * peers see this only through Broadcast events (pose, charge, throw, hit, clear), which OnEvent
 * turns into sound, the electric tell and armed RailgunProjectile components. A static Preloads
 * map, shared by every instance, records which Railgun has claimed an object so two instances do
 * not preload the same item.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using Lorrato.MutantEnemies.Core;

namespace Lorrato.MutantEnemies.Mutations
{
    public sealed class Railgun : Mutation
    {
        /// <summary>
        /// Length of the charge tell in seconds. BeginCharge sets _chargeUntil this far ahead, and
        /// OnEvent clamps the replicated remaining charge to it, which keeps RenderTell's ratio
        /// _chargeRemaining / TellSeconds within 0..1.
        /// </summary>
        internal const float TellSeconds = 0.90f;
        /// <summary>
        /// Radius of the preload overlap scan, and the upper distance passed to
        /// SemiFunc.LevelPointGet when picking patrol points.
        /// </summary>
        internal const float PreloadRange = 10f;
        /// <summary>
        /// Minimum seconds between preload scans. RenderTell also passes it as the last argument of
        /// the hum update.
        /// </summary>
        internal const float PreloadEvery = 0.8f;
        /// <summary>
        /// Seconds between new patrol destinations while an item is preloaded.
        /// </summary>
        internal const float PatrolEvery = 4f;
        /// <summary>
        /// Within this distance, armed ammo counts as already in hand. It also caps the hold reach
        /// in FollowAmmo and bounds the disarm distance in ObserveThreats.
        /// </summary>
        internal const float ArmedReach = 2.5f;
        /// <summary>
        /// Preload claims shared across all Railgun instances, keyed by object with the claiming
        /// instance as value. Entries leave through Unclaim or Prune; destroyed Unity objects
        /// compare equal to null, which is how Prune finds stale keys and values.
        /// </summary>
        static readonly Dictionary<PhysGrabObject, Railgun> Preloads
            = new Dictionary<PhysGrabObject, Railgun>();
        /// <summary>
        /// Reflected EnemyVision field that NoticeWhileLoaded reads to get the player who triggered
        /// vision.
        /// </summary>
        static readonly FieldInfo VisionPlayer = AccessTools.Field(typeof(EnemyVision),
            "onVisionTriggeredPlayer");
        /// <summary>
        /// True while carrying or seeking an item picked up with no target in sight.
        /// NoticeWhileLoaded or SelectAmmo turns it into _armed.
        /// </summary>
        bool _preloading;
        /// <summary>
        /// Set when a preload ends because a player was noticed. The next SelectAmmo call consumes
        /// it and tries to fire the already-loaded item instead of searching again.
        /// </summary>
        bool _armed;
        double _preloadAt;
        double _patrolAt;
        internal bool Preloading => _preloading;
        internal bool Armed => _armed;
        /// <summary>
        /// True only when a non-null, active instance holds the claim, so stale entries left for
        /// Prune read as unclaimed.
        /// </summary>
        internal static bool ClaimedByRailgun(PhysGrabObject obj)
        { Railgun rail; return Preloads.TryGetValue(obj, out rail) && rail != null && rail.Active; }
        /// <summary>
        /// Keys are collected first because a Dictionary cannot be changed while it is enumerated.
        /// </summary>
        internal static void Prune()
        {
            var remove = new List<PhysGrabObject>();
            foreach (var pair in Preloads)
                if (pair.Key == null || pair.Value == null) remove.Add(pair.Key);
            for (int i = 0; i < remove.Count; i++) Preloads.Remove(remove[i]);
        }
        /// <summary>
        /// Reused path buffer so LoadedPatrol can test reachability without allocating.
        /// </summary>
        readonly NavMeshPath _patrolPath = new NavMeshPath();
        /// <summary>
        /// Looping charge hum. Its clip is resolved through NativeSounds.Variant with a delegate
        /// reading ItemStaffTorque's chargeUpSoundLoop.
        /// </summary>
        readonly NativeSoundLoop _hum = new NativeSoundLoop("railgun.charge.loop", () => NativeSounds.Variant(
            "railgun.charge.loop",
            () => NativeSounds.ItemPart<ItemStaffTorque>()?.chargeUpSoundLoop, 1f, 1f));
        /// <summary>
        /// Projectiles armed by ThrowEvent. Tick drops entries that are destroyed or no longer
        /// Armed, and ClearLocal ends the rest.
        /// </summary>
        readonly List<RailgunProjectile> _shots = new List<RailgunProjectile>();
        /// <summary>
        /// Instance ID mapped to the time until which that object is skipped by every scan. Entries
        /// are set 8 seconds ahead after a seek timeout or a blocked hold.
        /// </summary>
        readonly Dictionary<int, double> _failed = new Dictionary<int, double>();
        /// <summary>
        /// Overlap buffer shared by all four sphere scans. NonAlloc fills at most 128 colliders and
        /// drops the rest, and each scan reads only the count it got back.
        /// </summary>
        readonly Collider[] _overlap = new Collider[128];
        /// <summary>
        /// Deduplicates objects with several colliders within a single scan. It is cleared at the
        /// start of each scan that uses it.
        /// </summary>
        readonly HashSet<int> _seen = new HashSet<int>();
        /// <summary>
        /// Event kinds carried by Broadcast and dispatched in OnEvent. Pose, charge and throw also
        /// check payload array lengths before use.
        /// </summary>
        internal const int PoseEvent = 1;
        internal const int ChargeEvent = 2;
        internal const int ThrowEvent = 3;
        internal const int HitEvent = 4;
        internal const int ClearEvent = 5;
        EnemyValuableThrower _native;
        PhysGrabObject _shield;
        /// <summary>
        /// Last object given to SetAmmo. SetAmmo compares against it to know when the vehicle lease
        /// must be restored.
        /// </summary>
        PhysGrabObject _held;
        /// <summary>
        /// Client-side copies of ammo and shield resolved from PoseEvent ids. They drive RenderTell
        /// on every peer.
        /// </summary>
        PhysGrabObject _visualAmmo;
        PhysGrabObject _visualShield;
        RailgunVehicleLease _vehicle;
        NativeElectricVisual _tell;
        /// <summary>
        /// Last position judged dangerous. Its use in aiming and facing is limited by _guardUntil,
        /// which each detection pushes 0.4 seconds ahead.
        /// </summary>
        Vector3 _threat;
        Vector3 _approach;
        Vector3 _fleeGoal;
        double _chargeUntil;
        double _nextSearch;
        double _nextSync;
        double _nextThreat;
        double _guardUntil;
        double _disarmAfter;
        double _seekUntil;
        /// <summary>
        /// Zero means not blocked. Otherwise it holds the time holding first failed, and 2.5
        /// seconds of continuous failure drops the object.
        /// </summary>
        double _holdBlocked;
        double _shieldBlocked;
        double _nextFleePlan;
        bool _pendingThrow;
        /// <summary>
        /// Diagnostic summary of the last preload scan, with the candidate count and whether one
        /// was picked.
        /// </summary>
        internal string PreloadDetail { get; private set; } = "";
        float _chargeRemaining;
        double _visualUntil;
        /// <summary>
        /// Ids from the previous pose sync. SyncPose uses them to send one final all-zero pose
        /// after everything is dropped.
        /// </summary>
        int _lastAmmo;
        int _lastShield;
        EnemyRigidbody _rig;
        public Railgun()
        {
        }
        public override string MutationName => "Railgun";
        protected override Color? AuraColor => new Color32(205, 165, 89, 255);
        internal bool IsFleeScavenging { get; private set; }
        /// <summary>
        /// Counts detached doors launched by this instance. Launch increments it once per door
        /// shot.
        /// </summary>
        internal int DetachedDoorsUsed { get; private set; }
        /// <summary>
        /// Ammunition lives in the native thrower's valuable field, read through reflection.
        /// SetAmmo writes the same field, so the two stay in step.
        /// </summary>
        internal PhysGrabObject Ammunition => Native.Read<PhysGrabObject>(Native.RugratValuable, _native);
        /// <summary>
        /// Uses the explicit shield if one is held. Otherwise the ammo itself acts as the shield
        /// when it is a ValuableObject.
        /// </summary>
        internal PhysGrabObject Shield =>
            _shield != null ? _shield : Ammunition?.GetComponent<ValuableObject>() != null ? Ammunition : null;
        internal Transform OwnerRoot => Root;
        /// <summary>
        /// Falls back to one unit above the transform when there is no enemy center.
        /// </summary>
        internal Vector3 Center => Enemy?.CenterTransform.position ?? transform.position + Vector3.up;
        internal Vector3 GuardDirection => _threat - Center;
        internal bool Charging => _chargeUntil > World.Now;
        internal bool ShotLive => Active && Enemy != null && !Enemy.IsStunned();
        /// <summary>
        /// Gates every AI decision to the host and to an active, unstunned enemy.
        /// </summary>
        internal bool Ready => Host && ShotLive;
        EnemyNavMeshAgent Navigation => Native.Read<EnemyNavMeshAgent>(Native.EnemyNavigation, Enemy);
        internal void NativeAction(Action action) => Guard("native Rugrat hook", action);
        protected override void Setup()
        {
            _native = GetComponent<EnemyValuableThrower>();
            _rig = Native.Read<EnemyRigidbody>(Native.EnemyBody, Enemy);
        }
        /// <summary>
        /// Calls the native state-update method through reflection. The null-conditional makes it a
        /// no-op when the method was not resolved.
        /// </summary>
        void State(EnemyValuableThrower.State state)
            => Native.RugratUpdateState?.Invoke(_native, new object[] { state });
        /// <summary>
        /// When the held object changes, the previous vehicle lease is restored and dropped before
        /// the native field is rewritten.
        /// </summary>
        void SetAmmo(PhysGrabObject obj)
        {
            if (_held != obj)
            {
                _vehicle?.Restore();
                _vehicle = null;
            }
            _held = obj;
            Native.RugratValuable?.SetValue(_native, obj);
        }
        /// <summary>
        /// Runs when the native behaviour wants a valuable. It first tries to fire a preloaded or
        /// armed item, then falls back to a throttled scavenge search, burst flight, or leaving.
        /// </summary>
        internal void SelectAmmo()
        {
            if (!Ready || _native == null) return;
            // With no living target, any preload is abandoned and the item dropped.
            if (!World.Alive(Target)) { EndPreload(true); return; }
            // Preloading is promoted to armed here so the item already carried is used instead of
            // a fresh search.
            if (_preloading) { _preloading = false; _armed = true; }
            if (_armed)
            {
                var loaded = Ammunition;
                // Armed is consumed once, and this instance's claims are released whether or not
                // the loaded item can still be used.
                _armed = false;
                Unclaim();
                if (RailgunPhysics.CanCarry(loaded) && loaded.playerGrabbing.Count == 0)
                {
                    // Example: an item whose bounds center is 2 m from Center is within 2.5 m, so
                    // the enemy aims at once. At 3 m it walks to an approach point first.
                    if (Vector3.Distance(RailgunPhysics.Bounds(loaded).center, Center) <= ArmedReach)
                    {
                        _holdBlocked = 0;
                        State(EnemyValuableThrower.State.TargetPlayer);
                        return;
                    }
                    Vector3 armedApproach;
                    if (RailgunPhysics.Approach(transform.position, loaded, out armedApproach))
                    {
                        _approach = armedApproach;
                        _seekUntil = World.Now + 7;
                        State(EnemyValuableThrower.State.GoToTarget);
                        return;
                    }
                }
            }
            // Scavenge searches are throttled to four per second; the armed shortcut above is not
            // throttled.
            if (World.Now < _nextSearch) return;
            _nextSearch = World.Now + 0.25;
            // Clears ammo, charge and pending throw so a stale throw cannot fire on the next pick.
            SetAmmo(null);
            _pendingThrow = false;
            _chargeUntil = 0;
            PhysGrabObject bestAmmo;
            Vector3 bestApproach;
            if (TryFindBestScavengeTarget(out bestAmmo, out bestApproach))
            {
                SetAmmo(bestAmmo);
                _approach = bestApproach;
                _seekUntil = World.Now + 7;
                State(EnemyValuableThrower.State.GoToTarget);
                // With ammo now set and state GoToTarget, this call only marks flee scavenging and
                // applies the speed override when a player is close enough.
                StepUnarmedBurstFlee(false);
            }
            else if (StepUnarmedBurstFlee(true))
            {
            }
            else { Navigation.Stop(0.15f); State(EnemyValuableThrower.State.Leave); }
        }
        /// <summary>
        /// Detached doors are accepted before the Movable check. The other kinds require a movable
        /// object and are split into weapon, valuable, or anything else (cart or vehicle). When
        /// false is returned, kind is left as Valuable.
        /// </summary>
        static bool ClassifyScavenge(PhysGrabObject obj, out RailgunScavengeKind kind)
        {
            kind = RailgunScavengeKind.Valuable;
            if (obj == null) return false;
            if (RailgunPhysics.IsDetachedDoor(obj)) { kind = RailgunScavengeKind.DetachedDoor; return true; }
            if (!RailgunPhysics.Movable(obj)) return false;
            if (obj.GetComponentInChildren<ItemMelee>() != null || obj.GetComponentInChildren<ItemGun>() != null)
                kind = RailgunScavengeKind.Weapon;
            else if (obj.GetComponent<ValuableObject>() != null) kind = RailgunScavengeKind.Valuable;
            else kind = RailgunScavengeKind.CartOrVehicle;
            return true;
        }
        /// <summary>
        /// Scores reachable objects within 18 m and keeps the highest. On a tie, the earlier
        /// collider wins. Each candidate needs a clear line from Center and a reachable approach
        /// point.
        /// </summary>
        bool TryFindBestScavengeTarget(out PhysGrabObject best, out Vector3 approach)
        {
            best = null;
            approach = default(Vector3);
            float bestScore = float.NegativeInfinity;
            _seen.Clear();
            int count = Physics.OverlapSphereNonAlloc(Center, 18f, _overlap, Layers.PropsHingeCart,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                var collider = _overlap[i];
                if (collider == null) continue;
                var obj = collider.GetComponentInParent<PhysGrabObject>();
                RailgunScavengeKind kind;
                if (!ClassifyScavenge(obj, out kind) || obj == _shield) continue;
                if (!_seen.Add(obj.GetInstanceID())) continue;
                double retry;
                if (_failed.TryGetValue(obj.GetInstanceID(), out retry) && retry > World.Now) continue;
                var point = RailgunPhysics.Bounds(obj).center;
                Vector3 a;
                if (!RailgunPhysics.Clear(Center, point, Root, obj, null, null)
                    || !RailgunPhysics.Approach(transform.position, obj, out a)) continue;
                // The threat term is the distance from the object to the nearest living player's
                // chest. With no living players, it defaults to 15 m.
                float nearestThreat = float.MaxValue;
                foreach (var player in World.Players)
                    if (DeathlightRoute.Living(player))
                        nearestThreat = Mathf.Min(nearestThreat, Vector3.Distance(
                            point, World.Chest(player)));
                if (nearestThreat == float.MaxValue) nearestThreat = 15f;
                float score = RailgunRules.ScoreScavengeCandidate(kind,
                    Vector3.Distance(transform.position, a), nearestThreat, obj.playerGrabbing.Count > 0);
                if (score > bestScore) { best = obj; bestScore = score; approach = a; }
            }
            return best != null;
        }
        /// <summary>
        /// Walks to the chosen approach point, marking the object as failed if the seek deadline (7
        /// or 9 seconds) passes. It switches to PickUpTarget once the object is close and visible.
        /// </summary>
        internal void ApproachAmmo()
        {
            if (!Ready) return;
            var obj = Ammunition;
            if (!RailgunPhysics.CanCarry(obj)) { SetAmmo(null); State(EnemyValuableThrower.State.GetValuable); return; }
            var bounds = RailgunPhysics.Bounds(obj);
            if (World.Now >= _seekUntil)
            {
                _failed[obj.GetInstanceID()] = World.Now + 8;
                SetAmmo(null);
                State(EnemyValuableThrower.State.GetValuable);
                return;
            }
            Navigation.SetDestination(_approach);
            // During flee scavenging, it uses the same agent and rigidbody overrides as
            // StepUnarmedBurstFlee.
            if (IsFleeScavenging)
            {
                Navigation.OverrideAgent(7.2f, 24f, 0.25f);
                if (_rig != null && _rig.enabled)
                    _rig.OverrideFollowPosition(0.25f, 7.2f, 36f);
            }
            // Measured to the nearest point on the bounds, not the center. Example: bounds center
            // 2.2 m away with a 0.5 m half-extent along that line gives 1.7 m, under 1.85, so
            // pickup starts.
            var point = bounds.ClosestPoint(Center);
            if (Vector3.Distance(Center, point) > 1.85f
                || !RailgunPhysics.Clear(Center, bounds.center, Root, obj, null, null)) return;
            // Players holding the object are released first so the pickup is not contested.
            RailgunPhysics.ReleasePlayers(obj);
            Navigation.ResetPath();
            State(EnemyValuableThrower.State.PickUpTarget);
            _holdBlocked = 0;
        }
        /// <summary>
        /// Keeps the carried object in front of the enemy each call, and gives up after 2.5 seconds
        /// of failed holding.
        /// </summary>
        internal void FollowAmmo()
        {
            if (!Ready) return;
            var obj = Ammunition;
            if (!RailgunPhysics.CanCarry(obj))
            {
                SetAmmo(null);
                if (_native.currentState == EnemyValuableThrower.State.PickUpTarget
                    || _native.currentState == EnemyValuableThrower.State.TargetPlayer)
                    State(EnemyValuableThrower.State.GetValuable);
                return;
            }
            if (_held != obj) SetAmmo(obj);
            // A lease is created once per held object. SetAmmo restores it when the held object
            // changes.
            if (_vehicle == null) _vehicle = new RailgunVehicleLease(obj);
            // Renewed each call for 0.15 seconds, so a held melee weapon cannot swing while
            // carried.
            obj.GetComponentInChildren<ItemMelee>()?.OverrideSwingDisable(0.15f);
            // Facing priority: the threat during the guard window, then the target's chest, then
            // transform forward.
            var direction = World.Now < _guardUntil ? _threat - Center
                : World.Alive(Target) ? World.Chest(Target) - Center : transform.forward;
            if (direction.sqrMagnitude < 0.01f) direction = transform.forward;
            direction.Normalize();
            var flat = new Vector3(direction.x, 0, direction.z).normalized;
            if (flat.sqrMagnitude < 0.01f) flat = transform.forward;
            var bounds = RailgunPhysics.Bounds(obj);
            // Example: extents magnitude 0.4 gives a reach of 0.4 + 0.7 = 1.1 m. A large item with
            // 4 m extents is capped at 2.5 + 0.7 = 3.2 m.
            var reach = Mathf.Clamp(bounds.extents.magnitude, 0.2f, ArmedReach) + 0.7f;
            var side = Vector3.Cross(Vector3.up, flat);
            // Cross(up, flat) points to the right of flat, so with a separate shield the ammo is
            // held 0.65 m to the left, clear of the shield.
            var point = Center + flat * reach + (_shield != null ? -side * 0.65f : Vector3.zero);
            // The ShieldRotation orientation applies only when the ammo doubles as the shield;
            // otherwise the native pickup target's rotation is used.
            var rotation = Shield == obj ? ShieldRotation(obj, direction)
                : _native.pickupTarget.rotation;
            if (!RailgunPhysics.Hold(obj, point, rotation, Root, true)
                || Vector3.Distance(bounds.center, point) > 3.5f)
            {
                if (_holdBlocked == 0) _holdBlocked = World.Now;
                if (World.Now - _holdBlocked > 2.5)
                {
                    _failed[obj.GetInstanceID()] = World.Now + 8;
                    SetAmmo(null);
                    State(EnemyValuableThrower.State.GetValuable);
                }
            }
            else _holdBlocked = 0;
        }
        /// <summary>
        /// Turns the thinnest axis of the bounding box toward the direction so the broad face
        /// covers it. Example: sizes (1, 0.1, 1) choose up. Ties between y and the others fall
        /// through to the x/z comparison.
        /// </summary>
        static Quaternion ShieldRotation(PhysGrabObject obj, Vector3 direction)
        {
            var sizes = obj.boundingBox;
            var local = sizes.y < sizes.x && sizes.y < sizes.z ? Vector3.up
                : sizes.x < sizes.z ? Vector3.right : Vector3.forward;
            return Quaternion.FromToRotation(local, direction);
        }
        /// <summary>
        /// Runs each frame in TargetPlayer. Preloaded enemies patrol instead, and a blocked line
        /// cancels the charge and walks toward the target.
        /// </summary>
        internal void Aim()
        {
            if (!Ready) return;
            if (_preloading) { LoadedPatrol(); return; }
            if (!World.Alive(Target)) return;
            if (!RailgunPhysics.CanCarry(Ammunition))
            {
                SetAmmo(null);
                _chargeUntil = 0;
                State(EnemyValuableThrower.State.GetValuable);
                return;
            }
            Navigation.Stop(0.15f);
            if (World.Blocked(Center, World.Chest(Target), Root))
            {
                _chargeUntil = 0;
                _pendingThrow = false;
                Navigation.SetDestination(Target.transform.position);
                return;
            }
            // A _chargeUntil of 0 means no charge is running, so the tell starts once per aim.
            // Throw is requested once it has elapsed.
            if (_chargeUntil == 0) BeginCharge();
            if (World.Now >= _chargeUntil) State(EnemyValuableThrower.State.Throw);
        }
        /// <summary>
        /// The charge duration is broadcast so peers play the charge sound only while the event's
        /// age is below it.
        /// </summary>
        void BeginCharge()
        {
            _chargeUntil = World.Now + TellSeconds;
            Broadcast(ChargeEvent, new[] { Center }, null, new[] { TellSeconds });
            SyncPose();
        }
        /// <summary>
        /// Marks the throw as pending. If the charge has not finished, Tick calls Launch once
        /// _chargeUntil passes.
        /// </summary>
        internal void RequestThrow()
        {
            if (!Ready || Ammunition == null || !World.Alive(Target)) return;
            if (_chargeUntil == 0) BeginCharge();
            _pendingThrow = true;
            if (World.Now >= _chargeUntil) Launch();
        }
        /// <summary>
        /// Rechecks every condition at release, since the target or line of fire may have changed
        /// during the charge.
        /// </summary>
        void Launch()
        {
            var obj = Ammunition;
            var target = Target;
            if (!Ready || !RailgunPhysics.CanCarry(obj) || !World.Alive(target)
                || World.Blocked(RailgunPhysics.Bounds(obj).center, World.Chest(target), Root))
            {
                _pendingThrow = false;
                _chargeUntil = 0;
                return;
            }
            var doorShot = RailgunPhysics.IsDetachedDoor(obj);
            if (doorShot) DetachedDoorsUsed++;
            RailgunPhysics.ReleasePlayers(obj);
            obj.ResetMass();
            var direction = target.PlayerVisionTarget.VisionTransform.position
                - RailgunPhysics.Bounds(obj).center;
            // Aims halfway between the enemy's forward and the vector to the target's vision
            // point.
            direction = Vector3.Lerp(transform.forward, direction, 0.5f);
            // Impulse scales with mass up to a cap. Example: mass 3 gives 60, mass 8 is capped at
            // 100, and a door of mass 8 gives min(192, 150) = 150.
            var force = doorShot ? Mathf.Min(24 * obj.rb.mass, 150)
                : Mathf.Min(20 * obj.rb.mass, 100);
            // Ammo is cleared before the impulse so the native hold no longer pulls the object
            // back.
            SetAmmo(null);
            obj.rb.AddForce(direction * force, ForceMode.Impulse);
            obj.rb.AddTorque(obj.transform.right * 0.5f, ForceMode.Impulse);
            _pendingThrow = false;
            _chargeUntil = 0;
            // The plugin's charge seconds (0.25–15), impact multiplier (1–100) and speed
            // multiplier (1–3) are clamped before sending. OnEvent uses the first value both as
            // the event lifetime and as a parameter of Arm.
            Broadcast(ThrowEvent, new[] { RailgunPhysics.Bounds(obj).center },
                new[] { RailgunPhysics.Id(obj), World.Id(target) },
                new[] {
                    Mathf.Clamp(MergedEnemyMod.Plugin.RailgunChargeSeconds.Value, 0.25f, 15f),
                    Mathf.Clamp(MergedEnemyMod.Plugin.RailgunImpactMultiplier.Value, 1f, 100f),
                    Mathf.Clamp(MergedEnemyMod.Plugin.RailgunSpeedMultiplier.Value, 1f, 3f)
                });
            SyncPose();
        }
        /// <summary>
        /// When calm (Idle, Roam or Investigate) and empty-handed, this scans every 0.8 seconds for
        /// the nearest reachable item within 10 m. It claims the item in Preloads and walks to it
        /// with a 9-second deadline.
        /// </summary>
        void TryPreload()
        {
            if (!Ready || _preloading || _armed || Ammunition != null
                || World.Now < _preloadAt) return;
            switch (_native.currentState)
            {
                case EnemyValuableThrower.State.Idle:
                case EnemyValuableThrower.State.Roam:
                case EnemyValuableThrower.State.Investigate:
                    break;
                default: return;
            }
            _preloadAt = World.Now + PreloadEvery;
            PhysGrabObject best = null;
            float bestDistance = float.MaxValue;
            Vector3 bestApproach = default(Vector3);
            int seen = 0;
            _seen.Clear();
            int count = Physics.OverlapSphereNonAlloc(Center, PreloadRange, _overlap,
                Layers.PropsHingeCart, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                var obj = _overlap[i] != null ? _overlap[i].GetComponentInParent<PhysGrabObject>() : null;
                RailgunScavengeKind kind;
                if (!ClassifyScavenge(obj, out kind)) continue;
                var valuable = obj.GetComponent<ValuableObject>();
                // Skips the shield, anything grabbed, and valuables larger than Big.
                if (obj == _shield || obj.grabbed || obj.playerGrabbing.Count > 0
                    || (valuable != null && valuable.volumeType > ValuableVolume.Type.Big))
                    continue;
                if (!_seen.Add(obj.GetInstanceID())) continue;
                double retry;
                if (_failed.TryGetValue(obj.GetInstanceID(), out retry) && retry > World.Now) continue;
                Railgun claimed;
                if (Preloads.TryGetValue(obj, out claimed) && claimed != null
                    && claimed != this && claimed.Active) continue;
                // Do not claim items taken by a Hooligan — wait for it to finish.
                if (Trickster.ReservedByHooligan(obj)) continue;
                // Counts candidates that passed all filters, for PreloadDetail.
                seen++;
                var point = RailgunPhysics.Bounds(obj).center;
                var distance = Vector3.Distance(Center, point);
                Vector3 approach;
                // Distance is checked first, so the line and path tests run only for candidates
                // nearer than the current best.
                if (distance >= bestDistance
                    || !RailgunPhysics.Clear(Center, point, Root, obj, null, null)
                    || !RailgunPhysics.Approach(transform.position, obj, out approach)) continue;
                best = obj;
                bestDistance = distance;
                bestApproach = approach;
            }
            PreloadDetail = "seen " + seen + "; found " + (best != null ? true : false);
            if (best == null) return;
            Preloads[best] = this;
            _preloading = true;
            SetAmmo(best);
            _approach = bestApproach;
            _seekUntil = World.Now + 9;
            State(EnemyValuableThrower.State.GoToTarget);
        }
        /// <summary>
        /// While preloaded, it drops the item if a player grabs it. Otherwise it wanders between
        /// reachable level points and turns to face its horizontal motion.
        /// </summary>
        void LoadedPatrol()
        {
            var obj = Ammunition;
            if (!RailgunPhysics.CanCarry(obj) || obj.playerGrabbing.Count > 0)
            {
                EndPreload(true);
                return;
            }
            if (World.Now >= _patrolAt)
            {
                _patrolAt = World.Now + PatrolEvery;
                // Up to five level points are tried. A point is used only if both it and the enemy
                // snap to the navmesh and a complete path joins them.
                for (int i = 0; i < 5; i++)
                {
                var point = SemiFunc.LevelPointGet(transform.position, 2f, PreloadRange);
                NavMeshHit hit, self;
                if (point == null || !NavMesh.SamplePosition(point.transform.position, out hit, 1f, NavMesh.AllAreas)
                    || !NavMesh.SamplePosition(transform.position, out self, 2f, NavMesh.AllAreas)
                    || !NavMesh.CalculatePath(self.position, hit.position, NavMesh.AllAreas,
                        _patrolPath) || _patrolPath.status != NavMeshPathStatus.PathComplete) continue;
                Navigation.SetDestination(hit.position);
                    break;
                }
            }
            var agent = GetComponent<NavMeshAgent>();
            var velocity = agent != null ? agent.velocity : Vector3.zero;
            velocity.y = 0;
            // Turns at most 180 degrees per second toward the horizontal velocity, and only when
            // speed exceeds about 0.14 m/s.
            if (velocity.sqrMagnitude > 0.02f) transform.rotation = Quaternion.RotateTowards(
                transform.rotation, Quaternion.LookRotation(velocity), 180f * Time.deltaTime);
        }
        /// <summary>
        /// When vision has triggered on a living player during a preload, the preload becomes
        /// armed. The native state is written directly to Idle rather than through State.
        /// </summary>
        internal void NoticeWhileLoaded()
        {
            if (!_preloading || !Ready || _native == null) return;
            var vision = GetComponent<EnemyVision>();
            if (!World.Alive(vision != null ? VisionPlayer.GetValue(vision) as PlayerAvatar : null)) return;
            _preloading = false;
            _armed = true;
            _native.currentState = EnemyValuableThrower.State.Idle;
        }
        /// <summary>
        /// Removes this instance's claims and any whose claimant is null; keys are collected first
        /// so the dictionary is not changed during enumeration.
        /// </summary>
        void Unclaim()
        {
            var remove = new List<PhysGrabObject>();
            foreach (var pair in Preloads)
                if (pair.Value == this || pair.Value == null) remove.Add(pair.Key);
            foreach (var key in remove) Preloads.Remove(key);
        }
        /// <summary>
        /// Always clears the preload flags and claims. Only a host with drop set also releases
        /// ammo, delays the next preload by 1.5 seconds, and returns to Idle when a preload was
        /// running or the state was GetValuable.
        /// </summary>
        void EndPreload(bool drop)
        {
            bool preload = _preloading || _armed;
            _preloading = false;
            _armed = false;
            Unclaim();
            if (!drop || !Host) return;
            SetAmmo(null);
            _chargeUntil = 0;
            _pendingThrow = false;
            _preloadAt = World.Now + 1.5;
            if (preload || _native.currentState == EnemyValuableThrower.State.GetValuable)
            {
                State(EnemyValuableThrower.State.Idle);
            }
        }
        /// <summary>
        /// AI runs only on the host. The tell rendering and shot pruning at the end run on every
        /// peer.
        /// </summary>
        protected override void Tick()
        {
            if (Host)
            {
                // Armed while the native state is PlayerNotice: the carried item is kept in hand.
                if (_armed && _native.currentState == EnemyValuableThrower.State.PlayerNotice)
                    FollowAmmo();
                StepUnarmedBurstFlee(false);
                TryPreload();
                // Threat and shield scans run ten times a second.
                if (World.Now >= _nextThreat)
                {
                    _nextThreat = World.Now + 0.10;
                    ObserveThreats();
                    FindShield();
                }
                // A shield that stops being movable or is grabbed by a player is dropped.
                if (_shield != null)
                {
                    if (!RailgunPhysics.Movable(_shield) || _shield.playerGrabbing.Count > 0)
                        _shield = null;
                    else
                    {
                        var direction = World.Now < _guardUntil ? _threat - Center
                            : World.Alive(Target) ? World.Chest(Target) - Center : transform.forward;
                        if (direction.sqrMagnitude > 0.01f)
                        {
                            direction.Normalize();
                            var bounds = RailgunPhysics.Bounds(_shield);
                            // The shield is held 0.85 m plus up to 1 m of its extents toward the
                            // threat. Example: extents magnitude 0.6 places it 1.45 m out.
                            if (RailgunPhysics.Hold(_shield, Center + direction * (
                                        0.85f + Mathf.Min(1f, bounds.extents.magnitude)),
                                    ShieldRotation(_shield, direction), Root, false))
                                _shieldBlocked = 0;
                            else if (_shieldBlocked == 0) _shieldBlocked = World.Now;
                            else if (World.Now - _shieldBlocked > 2.5)
                            {
                                _failed[_shield.GetInstanceID()] = World.Now + 8;
                                _shield = null;
                                _shieldBlocked = 0;
                            }
                        }
                    }
                }
                if (_pendingThrow && World.Now >= _chargeUntil) Launch();
                // Pose is sent about every 0.15 seconds. OnEvent keeps visuals for 0.5 seconds, so
                // one lost event does not blank the tell.
                if (World.Now >= _nextSync) { _nextSync = World.Now + 0.15; SyncPose(); }
            }
            RenderTell();
            _shots.RemoveAll(shot => shot == null || !shot.Armed);
        }
        /// <summary>
        /// While engaged and without a shield, the first suitable nearby valuable becomes the
        /// shield. Candidates must be medium or larger, within 2.8 m by bounds center, and visible.
        /// Collider order from the overlap decides ties.
        /// </summary>
        void FindShield()
        {
            if (_shield != null || !PhaseRules.Engaged(Phase)) return;
            int count = Physics.OverlapSphereNonAlloc(Center, 2.8f, _overlap, Layers.PhysGrabObject,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                var collider = _overlap[i];
                if (collider == null) continue;
                var obj = collider.GetComponentInParent<PhysGrabObject>();
                var valuable = obj?.GetComponent<ValuableObject>();
                if (!RailgunPhysics.Movable(obj) || obj == Ammunition || valuable == null
                    || obj.GetComponent<RailgunProjectile>()?.Armed == true) continue;
                double failedAt;
                if (_failed.TryGetValue(obj.GetInstanceID(), out failedAt) && failedAt > World.Now) continue;
                if (valuable.volumeType < ValuableVolume.Type.Medium || obj.playerGrabbing.Count > 0) continue;
                // The overlap matches colliders touching the sphere, so the bounds center is
                // checked against 2.8 m again.
                if (Vector3.Distance(RailgunPhysics.Bounds(obj).center, Center) > 2.8f) continue;
                if (!RailgunPhysics.Clear(Center, RailgunPhysics.Bounds(obj).center, Root, obj,
                        null, null)) continue;
                _shield = obj;
                return;
            }
        }
        /// <summary>
        /// Detects danger in two passes. First, fast objects predicted to pass within 1.2 m in the
        /// next 0.7 seconds. Then, nearby players whose held object is swinging, closing, or a gun
        /// pointed at the enemy. A close player may be disarmed.
        /// </summary>
        void ObserveThreats()
        {
            int count = Physics.OverlapSphereNonAlloc(Center, 6f, _overlap, Layers.PhysGrabObject,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                var collider = _overlap[i];
                if (collider == null) continue;
                var obj = collider.GetComponentInParent<PhysGrabObject>();
                if (!RailgunPhysics.Movable(obj) || obj == Ammunition || obj == _shield
                    || obj.GetComponent<RailgunProjectile>()?.Armed == true) continue;
                var point = RailgunPhysics.Bounds(obj).center;
                var v = obj.rb.linearVelocity;
                // Only objects faster than 3 m/s (squared speed 9) and moving toward Center are
                // considered.
                if (v.sqrMagnitude < 9 || Vector3.Dot(v, Center - point) < 0) continue;
                // Time of closest approach, clamped to 0–0.7 s. Example: 4 m away at 8 m/s head-on
                // gives t = 32/64 = 0.5 and a predicted point at Center, so it is a threat. At 5 m
                // and 5 m/s, t clamps to 0.7 and leaves it 1.5 m out, so it is ignored.
                var t = Mathf.Clamp(Vector3.Dot(Center - point, v) / v.sqrMagnitude, 0f, 0.70f);
                if (Vector3.Distance(point + v * t, Center) > 1.2f
                    || !RailgunPhysics.Clear(point, Center, Root, obj, _shield, Ammunition)) continue;
                _threat = point;
                _guardUntil = World.Now + 0.4;
            }
            foreach (var player in World.Players)
            {
                if (!World.Alive(player) || Vector3.Distance(Center, World.Chest(player)) > 12f) continue;
                var grabber = Native.Read<PhysGrabber>(Native.AvatarGrabber, player);
                var obj = grabber != null ? Native.Read<PhysGrabObject>(Native.GrabberObject, grabber) : null;
                if (!RailgunPhysics.Movable(obj)) continue;
                var melee = obj.GetComponentInChildren<ItemMelee>();
                var gun = obj.GetComponentInChildren<ItemGun>();
                var point = RailgunPhysics.Bounds(obj).center;
                float distance = Vector3.Distance(point, Center);
                bool closing = Vector3.Dot(obj.rb.linearVelocity, (Center - point).normalized) > 2f;
                // A dot product above 0.8 means the player's view is within about 37 degrees of
                // the line to the enemy.
                bool aiming = gun != null
                    && Vector3.Dot(player.PlayerVisionTarget.VisionTransform.forward,
                        (Center - World.Chest(player)).normalized) > 0.8f;
                if (((melee != null && melee.IsSwinging()) || closing || aiming)
                    && RailgunPhysics.Clear(point, Center, Root, obj, _shield, Ammunition))
                {
                    _threat = point;
                    _guardUntil = World.Now + 0.4;
                    // Disarming needs the object within 2.5 m, a 3-second cooldown, and a swing or
                    // closing motion; aiming alone never disarms.
                    if (distance <= ArmedReach && World.Now >= _disarmAfter
                        && (closing || (melee != null && melee.IsSwinging())))
                    {
                        _disarmAfter = World.Now + 3;
                        RailgunPhysics.ReleasePlayers(obj);
                        melee?.OverrideSwingDisable(1.1f);
                        var loaded = Ammunition;
                        // The previous ammo becomes the shield when it is a valuable and no shield
                        // is held.
                        if (_shield == null && loaded?.GetComponent<ValuableObject>() != null)
                            _shield = loaded;
                        // The player's own item becomes the ammo. The target is rewritten to that
                        // player and a charge starts at once. Returning ends the scan after one
                        // disarm.
                        SetAmmo(obj);
                        _chargeUntil = 0;
                        _pendingThrow = false;
                        Brain.Species.Target?.SetValue(_native, player);
                        Brain.Refresh();
                        State(EnemyValuableThrower.State.TargetPlayer);
                        BeginCharge();
                        return;
                    }
                }
            }
        }
        /// <summary>
        /// Returns true while it turns toward the threat (360 degrees per second, horizontally),
        /// which happens only during the guard window with some shield.
        /// </summary>
        internal bool FaceThreat()
        {
            if (!Ready || Shield == null || World.Now >= _guardUntil) return false;
            var direction = _threat - Center;
            direction.y = 0;
            if (direction.sqrMagnitude < 0.01f) return false;
            transform.rotation = Quaternion.RotateTowards(transform.rotation,
                Quaternion.LookRotation(direction), 360f * Time.deltaTime);
            return true;
        }
        /// <summary>
        /// Raycasts only against the shield's own solid colliders on its rigidbody. The ray stops 5
        /// cm short of the target. On the first hit it refreshes the guard, breaks the shield at
        /// the hit point, and reports the shot as blocked.
        /// </summary>
        internal bool Blocks(Vector3 origin, Vector3 target)
        {
            var shield = Shield;
            if (!Ready || shield == null || shield.dead || shield.playerGrabbing.Count > 0) return false;
            var flat = target - origin;
            if (flat.sqrMagnitude < 0.01f) return false;
            var ray = new Ray(origin, flat.normalized);
            foreach (var collider in shield.GetComponentsInChildren<Collider>())
            {
                RaycastHit hit;
                if (!collider.enabled || collider.isTrigger || collider.attachedRigidbody != shield.rb
                    || !collider.Raycast(ray, out hit, flat.magnitude - 0.05f)) continue;
                _threat = origin;
                _guardUntil = World.Now + 0.4;
                RailgunPhysics.Impact(shield)?.BreakMedium(hit.point, false);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Sends ids of 0 for missing items. When nothing is held now or at the last sync and no
        /// charge runs, it stays silent, so exactly one all-zero pose follows a drop.
        /// </summary>
        void SyncPose()
        {
            int ammo = Ammunition != null ? RailgunPhysics.Id(Ammunition) : 0;
            int shield = _shield != null ? RailgunPhysics.Id(_shield) : 0;
            if (ammo == 0 && shield == 0 && _lastAmmo == 0 && _lastShield == 0
                && _chargeUntil == 0) return;
            _lastAmmo = ammo;
            _lastShield = shield;
            // The point is the threat during the guard window, otherwise Center. The value is the
            // charge seconds left, never negative.
            Broadcast(PoseEvent, new[] { World.Now < _guardUntil ? _threat : Center },
                new[] { ammo, shield }, new[] { (float)Math.Max(0, _chargeUntil - World.Now) });
        }
        /// <summary>
        /// Damage is applied by each receiving peer in OnEvent, not here.
        /// </summary>
        internal void ProjectileHit(PlayerAvatar player, int damage, Vector3 point)
            => Broadcast(HitEvent, new[] { point }, new[] { World.Id(player), damage }, null);
        /// <summary>
        /// Clear is handled even when inactive. The other kinds are dropped when inactive or when
        /// their payload has the wrong shape or is too old.
        /// </summary>
        protected override void OnEvent(in MutationEvent e)
        {
            if (e.Kind == ClearEvent) { ClearLocal(); return; }
            if (!Active) return;
            if (e.Kind == PoseEvent && e.Ids.Length == 2 && e.Values.Length == 1
                && e.Points.Length == 1 && e.Age < 0.7f)
            {
                _visualAmmo = e.Ids[0] != 0 ? RailgunPhysics.Find(e.Ids[0]) : null;
                _visualShield = e.Ids[1] != 0 ? RailgunPhysics.Find(e.Ids[1]) : null;
                // Subtracts the event's age from the sent remaining charge. Example: 0.6 s sent,
                // received 0.1 s late, shows 0.5 s.
                _chargeRemaining = Mathf.Clamp(e.Values[0] - Mathf.Max(0f, e.Age), 0f, TellSeconds);
                _visualUntil = World.Now + 0.5;
            }
            else if (e.Kind == ChargeEvent && e.Points.Length == 1 && e.Values.Length == 1 && e.Age < e.Values[0])
                NativeSounds.Play(NativeSounds.Variant("railgun.charge",
                    () => NativeSounds.ItemPart<ItemStaffTorque>()?.chargeUpSound, 1f, 1f), e.Points[0], 1f);
            else if (e.Kind == ThrowEvent && e.Ids.Length == 2 && e.Values.Length == 3 && e.Age < e.Values[0])
            {
                var obj = RailgunPhysics.Find(e.Ids[0]);
                if (obj == null || obj.rb == null) return;
                // Reuses an existing projectile component on the object, otherwise adds one. The
                // host flag is passed so only the host's copy acts with authority.
                var shot = obj.GetComponent<RailgunProjectile>()
                    ?? obj.gameObject.AddComponent<RailgunProjectile>();
                shot.Arm(this, obj, World.Player(e.Ids[1]), e.Values[0], Mathf.Max(0f, e.Age),
                    e.Values[1], e.Values[2], Host);
                if (!_shots.Contains(shot)) _shots.Add(shot);
                NativeSounds.Play(NativeSounds.Variant("railgun.shot",
                    () => NativeSounds.ItemPart<ItemStaffTorque>()?.lightning01Sound, 1f, 1f),
                    obj.transform.position, 1f);
                _chargeRemaining = 0;
            }
            else if (e.Kind == HitEvent && e.Ids.Length == 2 && e.Points.Length == 1 && e.Age < 1
                && e.Ids[1] > 0 && e.Ids[1] <= 100000)
            {
                var player = World.Player(e.Ids[0]);
                if (World.Alive(player)) World.Hurt(player, e.Ids[1], Enemy);
            }
        }
        /// <summary>
        /// Shows the hum and electric arc while charge remains, a pose arrived within 0.5 seconds,
        /// and the ammo is known. Between poses it counts down by frame time.
        /// </summary>
        void RenderTell()
        {
            bool showTell = _chargeRemaining > 0 && World.Now < _visualUntil && _visualAmmo != null;
            // Example: the third argument rises from 0.85 at the start of a charge to 1.3 when it
            // completes.
            _hum.Update(showTell, Center,
                0.85f + (1f - _chargeRemaining / TellSeconds) * 0.45f, PreloadEvery);
            if (!showTell)
            {
                if (_tell != null) { Destroy(_tell.gameObject); _tell = null; }
                return;
            }
            if (_tell == null) _tell = NativeElectricVisual.Create(transform);
            var loadedPoint = RailgunPhysics.Bounds(_visualAmmo).center;
            // Arc width grows from 0.025 to 0.055 as the charge completes.
            _tell.Draw(Center, loadedPoint, 0.15f,
                0.025f + (1f - _chargeRemaining / TellSeconds) * 0.030f, 0.12f);
            _chargeRemaining = Mathf.Max(0f, _chargeRemaining - Time.deltaTime);
        }
        /// <summary>
        /// Returns true when burst flight is in effect, which SelectAmmo uses to avoid leaving. It
        /// is blocked while carrying ammo in aiming-related states or while preloaded or armed.
        /// Only calm or seeking native states allow it.
        /// </summary>
        bool StepUnarmedBurstFlee(bool forcePlan)
        {
            PlayerAvatar nearest = null;
            var nearestDistance = float.MaxValue;
            foreach (var player in World.Players)
                if (DeathlightRoute.Living(player))
                {
                    var distance = Vector3.Distance(transform.position, player.transform.position);
                    if (distance < nearestDistance) { nearest = player; nearestDistance = distance; }
                }

            bool hasAmmo = Ammunition != null;
            // GoToTarget is not in this list, so seeking ammo can still count as flee scavenging.
            bool blockedByAiming = hasAmmo && (_armed || _preloading
                || _native.currentState == EnemyValuableThrower.State.PlayerNotice
                || _native.currentState == EnemyValuableThrower.State.PickUpTarget
                || _native.currentState == EnemyValuableThrower.State.TargetPlayer
                || _native.currentState == EnemyValuableThrower.State.Throw);
            if (!Ready || blockedByAiming || !RailgunRules.ShouldBurstFlee(false, nearest != null, nearestDistance))
            {
                IsFleeScavenging = false;
                return false;
            }
            if (_native.currentState != EnemyValuableThrower.State.Idle
                && _native.currentState != EnemyValuableThrower.State.Roam
                && _native.currentState != EnemyValuableThrower.State.Investigate
                && _native.currentState != EnemyValuableThrower.State.PlayerNotice
                && _native.currentState != EnemyValuableThrower.State.GetValuable
                && _native.currentState != EnemyValuableThrower.State.GoToTarget
                && _native.currentState != EnemyValuableThrower.State.Leave)
            {
                IsFleeScavenging = false;
                return false;
            }

            IsFleeScavenging = true;

            var agent = Navigation;
            var navAgent = agent != null ? Native.Read<NavMeshAgent>(Native.NavigationAgent, agent) : null;
            if (agent != null && navAgent != null && navAgent.enabled && navAgent.isOnNavMesh)
            {
                agent.OverrideAgent(7.2f, 24f, 0.25f);
                if (_rig != null && _rig.enabled)
                    _rig.OverrideFollowPosition(0.25f, 7.2f, 36f);
            }

            // Already heading to ammo: the speed override suffices and no replan is made.
            if (_native.currentState == EnemyValuableThrower.State.GoToTarget && Ammunition != null)
                return true;

            // Replans about every 0.28 seconds, or at once when forced. A scavenge target wins
            // over an escape point.
            if (World.Now >= _nextFleePlan || forcePlan)
            {
                _nextFleePlan = World.Now + 0.28;
                PhysGrabObject bestAmmo;
                Vector3 bestApproach;
                if (TryFindBestScavengeTarget(out bestAmmo, out bestApproach))
                {
                    SetAmmo(bestAmmo);
                    _approach = bestApproach;
                    _seekUntil = World.Now + 7;
                    State(EnemyValuableThrower.State.GoToTarget);
                    return true;
                }

                Vector3 escapePoint;
                if (agent != null && navAgent != null && navAgent.enabled && navAgent.isOnNavMesh 
                    && nearest != null && TryFindBestEscapePoint(nearest.transform.position, out escapePoint))
                {
                    _fleeGoal = escapePoint;
                    agent.SetDestination(_fleeGoal);
                }
            }
            else if (agent != null && navAgent != null && navAgent.enabled && navAgent.isOnNavMesh && _fleeGoal != Vector3.zero)
            {
                agent.SetDestination(_fleeGoal);
            }

            return true;
        }
        /// <summary>
        /// Samples eight headings fanned around the away-from-threat direction, then one level
        /// point. Each sample is snapped to the navmesh within 2 m and scored by RailgunRules.
        /// </summary>
        bool TryFindBestEscapePoint(Vector3 threatPos, out Vector3 escapePoint)
        {
            escapePoint = transform.position;
            float bestScore = float.NegativeInfinity;
            var origin = transform.position;
            var threatDir = StatuesAmbush.Flat(origin - threatPos).normalized;
            // When the threat sits on the enemy, the direction is undefined, so world forward is
            // used.
            if (threatDir.sqrMagnitude < 0.05f) threatDir = Vector3.forward;

            for (int seg = 0; seg < 8; seg++)
            {
                // Offsets are (seg - 3.5) × 38: -133, -95, -57, -19, 19, 57, 95 and 133 degrees,
                // so no sample points straight away.
                var offsetAngle = (seg - 3.5f) * 38f;
                var dir = Quaternion.AngleAxis(offsetAngle, Vector3.up) * threatDir;
                // The distance is random between 5.5 and 11.5 m, so repeated plans explore
                // different points.
                var raySamplePos = origin + dir * UnityEngine.Random.Range(5.5f, 11.5f);
                NavMeshHit edgeHit;
                if (NavMesh.SamplePosition(raySamplePos, out edgeHit, 2f, NavMesh.AllAreas))
                {
                    float distToPlayer = Vector3.Distance(edgeHit.position, threatPos);
                    float distFromSelf = Vector3.Distance(edgeHit.position, origin);
                    bool validForward = Vector3.Dot((edgeHit.position - origin).normalized, threatDir) > 0.1f;
                    float score = RailgunRules.ScoreEscapePoint(distToPlayer, distFromSelf, validForward);
                    if (score > bestScore) { bestScore = score; escapePoint = edgeHit.position; }
                }
            }

            var lp = SemiFunc.LevelPointGet(origin, 6f, 16f);
            if (lp != null)
            {
                NavMeshHit lpHit;
                if (NavMesh.SamplePosition(lp.transform.position, out lpHit, 2f, NavMesh.AllAreas))
                {
                    float distToPlayer = Vector3.Distance(lpHit.position, threatPos);
                    float distToSelf = Vector3.Distance(lpHit.position, origin);
                    // For the level point, forward means it ends farther from the threat than the
                    // enemy is now.
                    bool validForward = distToPlayer > Vector3.Distance(origin, threatPos);
                    float score = RailgunRules.ScoreEscapePoint(distToPlayer, distToSelf, validForward);
                    if (score > bestScore) { escapePoint = lpHit.position; }
                }
            }

            return bestScore > float.NegativeInfinity;
        }
        /// <summary>
        /// Drops only peer-local effects: hum, tell, visual ids and armed shots.
        /// </summary>
        void ClearLocal()
        {
            _hum.Stop();
            _chargeRemaining = 0;
            _visualAmmo = _visualShield = null;
            if (_tell != null) { Destroy(_tell.gameObject); _tell = null; }
            foreach (var shot in _shots) if (shot != null) shot.End();
            _shots.Clear();
        }
        /// <summary>
        /// Fully resets carrying, shield, charge and preload state. The host then broadcasts Clear
        /// so other peers drop their visuals too.
        /// </summary>
        protected override void Interrupted()
        {
            SetAmmo(null);
            _shield = null;
            _chargeUntil = 0;
            _pendingThrow = false;
            _preloading = false;
            _armed = false;
            Unclaim();
            ClearLocal();
            if (Host) Broadcast(ClearEvent);
        }
        /// <summary>
        /// Releases claims and the vehicle lease through SetAmmo, and clears local visuals without
        /// broadcasting.
        /// </summary>
        void OnDestroy()
        {
            _preloading = false;
            _armed = false;
            Unclaim();
            SetAmmo(null);
            ClearLocal();
        }
    }
}

/*
 * Turns a tricycle enemy into a charge layer that senses a nearby visible player, plants
 * cross-shaped charges near them, and detonates those charges on fuse timers, bell rings or chain
 * reactions, while steering through the native tricycle states. The host makes every decision in
 * Tick and broadcasts plant, warn, fire, clear and rush events. Every peer, the host included,
 * applies those events in OnEvent, which checks them and keeps its own charge list, visuals,
 * sounds and damage to local players. Charges enter _charges only through an accepted PlantEvent,
 * so the host's fuse logic works on what the event handler accepted. Two Harmony prefixes send the
 * native bell-obstruction and roam-aggro state code into this class.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Lorrato.MergedEnemyMod;
using Lorrato.MutantEnemies.Core;
using UnityEngine;
using UnityEngine.AI;
using static Lorrato.MutantEnemies.Core.Phase;
using static Lorrato.MutantEnemies.Core.FusebellCross;
using static Lorrato.MutantEnemies.Core.FaultlinePaths;
using static Lorrato.MutantEnemies.Core.FusebellNative;
using static Lorrato.MutantEnemies.Core.Native;
using static Lorrato.MutantEnemies.Core.Layers;
using static Lorrato.MutantEnemies.Core.NativeSounds;
using static Lorrato.MutantEnemies.Core.World;

namespace Lorrato.MutantEnemies.Mutations;

public sealed class Fusebell : Mutation
{
    /// <summary>
    /// Capacity caps live charges per enemy, and Damage is the amount each local hit deals.
    /// </summary>
    internal const int Id = 40, Capacity = 6, Damage = 34;
    /// <summary>
    /// Fuses are in seconds, and a relay charge gets the longer one. Both warning leads fall inside
    /// the .51 to .79 window that OnEvent accepts for warnings.
    /// </summary>
    internal const float FastFuse = 2.6F, RelayFuse = 5.9F, BellWarning = .78F, ChainWarning = .52F;
    internal const string Title = "Fusebell";
    internal static readonly Color32 Tint = new(139, 208, 57, 255);
    /// <summary>
    /// Sight is in metres. MinWarningOnClient is how long a warning must have been visible on this
    /// machine before it can hurt. HitInterval is the per-player damage cooldown.
    /// </summary>
    const float Sight = 15, MinWarningOnClient = .24F, HitInterval = .75F;
    const int PlantEvent = 1, WarnEvent = 2, FireEvent = 3, ClearEvent = 4, RushEvent = 5;
    /// <summary>
    /// The table is static, so the cooldown is shared by all Fusebell instances, and its entries do
    /// not keep a player alive.
    /// </summary>
    static readonly ConditionalWeakTable<PlayerAvatar, HitCooldown> Hits = new();
    static readonly int LooseItems = PropsHingeCart;
    readonly List<Charge> _charges = new(Capacity);
    readonly List<Vector3> _occupied = new(Capacity);
    /// <summary>
    /// Fixed buffer for the overlap query, so at most 100 colliders are seen per blast.
    /// </summary>
    readonly Collider[] _objects = new Collider[100];
    /// <summary>
    /// Lets a body with several colliders be pushed only once per blast.
    /// </summary>
    readonly HashSet<Rigidbody> _pushed = new();
    EnemyTricycle _bella;
    EnemyRigidbody _rig;
    EnemyNavMeshAgent _navigation;
    NavMeshAgent _agent;
    NavMeshQueryFilter _filter;
    PlayerAvatar _target;
    Vector3 _lastSeenPoint, _travel, _driveGoal;
    double _lastSeen, _nextSense, _nextCourse, _nextPlace, _nextBell, _rushAt, _rushReady, _holdUntil, _retaliateUntil;
    bool _visible, _drive;
    int _serial;

    public override string MutationName => Title;
    protected override Color? AuraColor => Tint;
    internal bool SuppressesObstructionBell => isActiveAndEnabled && !Faulted;
    internal Vector3 Origin => Enemy?.CenterTransform == null ? transform.position : Enemy.CenterTransform.position;
    /// <summary>
    /// Opens a 1.4 second window in which Tick tries a short retaliation rush.
    /// </summary>
    internal void Pressured() { if (Host) _retaliateUntil = Now + 1.4; }

    protected override void Setup()
    {
        _bella = (EnemyTricycle)Brain.Controller;
        _rig = Read<EnemyRigidbody>(EnemyBody, Enemy);
        _navigation = Read<EnemyNavMeshAgent>(EnemyNavigation, Enemy);
        _agent = Read<NavMeshAgent>(NavigationAgent, _navigation);
        // Setup fails loudly unless the body, navigation, agent and native bell access are all
        // present.
        if (_rig == null || _navigation == null || _agent == null || !Ready)
            throw new InvalidOperationException("Native Bella movement and bell are required.");
        // Mirrors the agent's type and area mask, so sampled points are reachable by this agent.
        _filter = new() { agentTypeID = _agent.agentTypeID, areaMask = _agent.areaMask };
    }

    protected override void Tick()
    {
        // Only the host decides; clients only react through OnEvent.
        if (!Host) return;
        if (!SemiFunc.RunIsLevel()) { Reset(); return; }
        double now = Now;
        // Fuses advance before the stun and attack checks, so charges still warn and fire while
        // the enemy is busy.
        TickFuses(now);
        if (now >= _nextSense) ReadTarget(now);
        if (Phase == Attacking || _bella.currentState == EnemyTricycle.State.Stun) return;
        if (!Alive(_target)) { if (_drive) ReleaseDrive(); return; }
        // Priority order is bell, then scheduled rush, then retaliation rush, then placement; a
        // failed placement falls back to a 4.5 m rush.
        if (_visible)
        {
            ConsiderBell(now);
            if (_rushAt > 0 && now >= _rushAt && !AnyWarning())
            {
                _rushAt = 0;
                if (TryRush(now, 9.5F)) return;
            }
            if (now < _retaliateUntil && !AnyWarning() && TryRush(now, 6))
            {
                _retaliateUntil = 0;
                return;
            }
            if (now >= _nextPlace && _charges.Count < Capacity)
            {
                // A failed placement retries after .95 s, and a successful one waits 3.8 s.
                _nextPlace = now + .95;
                if (TryPlace(_target)) _nextPlace = now + 3.8;
                else if (TryRush(now, 4.5F)) return;
            }
        }
        // Not driving starts pursuit at once; while driving, the goal is refreshed every .24 s.
        if (!_drive || now >= _nextCourse) { _nextCourse = now + .24; Pursue(); }
    }

    /// <summary>
    /// Runs every .18 s. The current target is kept out to Sight+.65, which is looser than the
    /// range for picking a new one, so the target does not flicker at the edge. The target is
    /// dropped after 1.45 s unseen.
    /// </summary>
    void ReadTarget(double now)
    {
        _nextSense = now + .18;
        Vector3 from = Origin; PlayerAvatar previous = _target;
        _visible = Sees(_target, from, Sight + .65F);
        if (!_visible)
        {
            // 225 is Sight squared, so only players within 15 m can be picked, and the nearest
            // visible one wins.
            float closest = 225;
            foreach (PlayerAvatar player in Players)
            {
                if (!Alive(player)) continue;
                float distance = (Chest(player) - from).sqrMagnitude;
                if (distance >= closest || !Sees(player, from, Sight)) continue;
                _target = player; closest = distance; _visible = true;
            }
        }
        if (_visible)
        {
            Vector3 point = _target.transform.position;
            float elapsed = Mathf.Max(.06F, (float)(now - _lastSeen));
            Vector3 delta = Flat(point - _lastSeenPoint);
            // The velocity estimate keeps going only for the same target, seen within .8 s, that
            // moved less than 4 m flat. Example: 1.2 m in .2 s gives 6 m/s (clamped to 7), and the
            // estimate moves 62% of the way toward that.
            if (previous == _target && elapsed < .8F && delta.sqrMagnitude < 16)
                _travel = Vector3.Lerp(_travel, Vector3.ClampMagnitude(delta / elapsed, 7), .62F);
            else _travel = Vector3.zero;
            _lastSeenPoint = point; _lastSeen = now;
        }
        else if (now - _lastSeen > 1.45) { _target = null; _travel = Vector3.zero; _rushAt = 0; }
    }

    /// <summary>
    /// A player is seen when alive, not dead, within range, less than 2.3 m apart in height, and
    /// with a clear line against Root.
    /// </summary>
    bool Sees(PlayerAvatar player, Vector3 from, float range)
    {
        if (!Alive(player) || Get(PlayerDead, player, false)) return false;
        Vector3 chest = Chest(player);
        return (from - chest).sqrMagnitude <= range * range && Mathf.Abs(from.y - chest.y) < 2.3f &&
               Clear(from, chest, Root);
    }

    /// <summary>
    /// Aims at a point beyond the player on the side facing the enemy: 2.1 m out with no charges
    /// and 3.25 m out once charges exist. It falls back to sampling the last seen point, and
    /// releases the drive if both samples fail.
    /// </summary>
    void Pursue()
    {
        Vector3 away = Flat(_rig.transform.position - _lastSeenPoint).normalized;
        Vector3 goal = _visible ? _lastSeenPoint + away * (_charges.Count == 0 ? 2.1F : 3.25F) : _lastSeenPoint;
        if (!NavMesh.SamplePosition(goal, out var route, 1.65F, _filter) &&
            !NavMesh.SamplePosition(_lastSeenPoint, out route, 1.25F, _filter))
        {
            if (_drive) ReleaseDrive();
            return;
        }
        _drive = true; _driveGoal = route.position;
        // Entering RoamAggro lets the chase patch hand steering to DriveChase.
        ChangeState.Invoke(_bella, EnemyTricycle.State.RoamAggro);
    }

    /// <summary>
    /// Called from the RoamAggro prefix. Returning true replaces the native state for that frame.
    /// During a hold the destination becomes the enemy's own nearest navmesh point, so it stops.
    /// Facing follows agent velocity, or points toward the last seen spot when nearly still.
    /// </summary>
    internal bool DriveChase()
    {
        if (!Host || !_drive || !Active || _navigation == null || _rig == null) return false;
        Guard("native tricycle steering", () =>
        {
            Vector3 position = _rig.transform.position;
            _rig.OverrideFollowPosition(.2F, 6.4F, 36);
            if (Now < _holdUntil && NavMesh.SamplePosition(position, out var local, 1.1F, _filter))
                _navigation.SetDestination(local.position);
            else _navigation.SetDestination(_driveGoal);
            Vector3 facing = _agent.isOnNavMesh ? Flat(_agent.velocity) : Vector3.zero;
            if (facing.sqrMagnitude < .04F) facing = Flat(_lastSeenPoint - position);
            if (facing.sqrMagnitude > .04F) Turn.Invoke(_bella, Quaternion.LookRotation(facing), 180);
        });
        // If Faulted is set after the steering block, this returns false and the native state code
        // runs instead.
        return !Faulted;
    }

    /// <summary>
    /// Switches to RoamIdle only from RoamAggro, so a spin attack or stun state is not overwritten.
    /// </summary>
    void ReleaseDrive()
    {
        _drive = false;
        if (Brain.StateName == "RoamAggro")
            ChangeState.Invoke(_bella, EnemyTricycle.State.RoamIdle);
    }

    /// <summary>
    /// A rush needs the 4.5 s cooldown to have passed, no active hold, and the target seen within
    /// the given range. The rush event lets every peer set the native attack fields before the spin
    /// attack starts.
    /// </summary>
    bool TryRush(double now, float range)
    {
        if (now < _rushReady || now < _holdUntil || !Sees(_target, Origin, range)) return false;
        _drive = false; _rushReady = now + 4.5;
        Broadcast(RushEvent, null, new[] { World.Id(_target) });
        ChangeState.Invoke(_bella, EnemyTricycle.State.SpinAttack);
        return true;
    }

    /// <summary>
    /// Existing charge centres are passed as occupied. The aim direction is the estimated velocity
    /// when its squared speed is at least .35, otherwise the line from enemy to player. An optional
    /// second plan is placed as a relay charge if there is still room.
    /// </summary>
    bool TryPlace(PlayerAvatar target)
    {
        Vector3 from = Origin;
        if (!Sees(target, from, Sight + .65F)) return false;
        _occupied.Clear();
        foreach (Charge charge in _charges) _occupied.Add(charge.Plan[0]);
        if (!TryPlan(from, target.transform.position,
                _travel.sqrMagnitude >= .35F ? _travel : target.transform.position - from,
                Root, _filter, _occupied, out var lanes, out var split)) return false;
        Place(lanes, from, false);
        if (split != null && _charges.Count < Capacity) Place(split, from, true);
        // A .42 s hold makes DriveChase park the enemy briefly after planting.
        _holdUntil = Now + .42;
        return true;
    }

    void Place(Vector3[] lanes, Vector3 from, bool relay)
    {
        // The packet holds the five cross points plus the enemy origin in slot 5. OnEvent rejects
        // the plant if that origin is more than Sight from the centre.
        Vector3[] packet = new Vector3[6];
        Array.Copy(lanes, packet, 5);
        packet[5] = from;
        // Pre-increment makes ids start at 1, because OnEvent rejects ids of 0 or less. Flag 1
        // marks a relay charge and picks RelayFuse.
        Broadcast(PlantEvent, packet, new[] { ++_serial, relay ? 1 : 0 },
            new[] { relay ? RelayFuse : FastFuse });
    }

    /// <summary>
    /// Scores ringable charges. It skips charges younger than .85 s, due within .93 s, or without a
    /// clear line from the enemy. A charge must cover the player's chest now or .7 s ahead;
    /// covering the ahead point gives 2. Each other charge caught in the blast that will not fire
    /// on its own first adds 2.5 plus up to 1.4, and distance subtracts .15 per metre. Example:
    /// ahead only, one caught charge due 3 s later, 4 m away: 2 + 2.5 + 1.05 - .6 = 4.95.
    /// </summary>
    void ConsiderBell(double now)
    {
        if (_target == null || now < _nextBell || AnyWarning()) return;
        Vector3 chest = Chest(_target), future = chest + _travel * .7F;
        Charge choice = null; float score = float.NegativeInfinity;
        foreach (Charge charge in _charges)
        {
            if (now - charge.Planted < .85 || charge.Due - now <= .93F ||
                !Clear(Origin, charge.Plan[0] + Vector3.up * .36F, Root)) continue;
            bool hitsNow = FusebellCross.Hits(charge.Plan, chest, Root, out _);
            bool hitsAhead = FusebellCross.Hits(charge.Plan, future, Root, out _);
            if (!hitsNow && !hitsAhead) continue;
            float value = hitsAhead ? 2 : 0;
            foreach (Charge other in _charges)
                if (!ReferenceEquals(other, charge) && other.Due > now + BellWarning + .52F &&
                    FusebellCross.Hits(charge.Plan, other.Plan[0] + Vector3.up * .35F, Root, out _))
                    value += 2.5F + Mathf.Clamp((float)(other.Due - charge.Due) * .35F, 0, 1.4F);
            value -= Vector3.Distance(chest, charge.Plan[0]) * .15F;
            if (value > score) { choice = charge; score = value; }
        }
        if (choice == null) return;
        // Bell cooldown is 2.4 s. The rush set for .35 s later also waits for AnyWarning to clear,
        // so it follows the blast.
        _nextBell = now + 2.4; _holdUntil = now + .35; _rushAt = now + .35;
        Warn(choice, FusebellIgnition.Bell, BellWarning, choice.Plan[0]);
    }

    /// <summary>
    /// While any charge is warning, no new bell or rush starts.
    /// </summary>
    bool AnyWarning() { foreach (Charge charge in _charges) if (charge.Warning != null) return true; return false; }

    /// <summary>
    /// Two stages per charge: with no warning it sends a timer warning once inside the last
    /// BellWarning seconds; once warned it fires when Due passes. Iterating backwards keeps
    /// unvisited indices valid if the current entry is removed.
    /// </summary>
    void TickFuses(double now)
    {
        for (int index = _charges.Count - 1; index >= 0; index--)
        {
            Charge charge = _charges[index];
            if (charge.Warning == null)
            {
                if (now >= charge.Due - BellWarning)
                    Warn(charge, FusebellIgnition.Timer, BellWarning, charge.Plan[0]);
                continue;
            }
            if (now < charge.Due) continue;
            Fire(charge, now);
        }
    }

    void Warn(Charge charge, FusebellIgnition source, float lead, Vector3 sparkFrom)
    {
        Vector3[] packet = new Vector3[6];
        // Clip trims the plan against Root, and slot 5 carries where the spark starts.
        Array.Copy(Clip(charge.Plan, Root), packet, 5);
        packet[5] = sparkFrom;
        Broadcast(WarnEvent, packet, new[] { charge.Id, (int)source }, new[] { lead });
    }

    /// <summary>
    /// After the blast event and loot push, other charges that are unwarned, at least .5 s old, not
    /// due within .52 s, and covered by this blast get a chain warning sparked from this centre. A
    /// rush is then scheduled .52 s out.
    /// </summary>
    void Fire(Charge charge, double now)
    {
        Vector3[] lanes = Clip(charge.Warning, Root);
        Broadcast(FireEvent, lanes, new[] { charge.Id });
        PushLoot(lanes);
        foreach (Charge next in _charges)
        {
            if (next.Warning != null || now - next.Planted < .5 || next.Due <= now + .52F) continue;
            if (FusebellCross.Hits(lanes, next.Plan[0] + Vector3.up * .35F, Root, out _))
                Warn(next, FusebellIgnition.Chain, ChainWarning, lanes[0]);
        }
        _rushAt = now + .52;
    }

    /// <summary>
    /// Runs on every peer. Events more than .2 s in the future are rejected.
    /// </summary>
    protected override void OnEvent(in MutationEvent e)
    {
        if (e.Kind == ClearEvent) { ClearPots(); return; }
        if (e.Kind == RushEvent)
        {
            if (!Active || e.Ids.Length != 1 || e.Age is < -.2F or > 1) return;
            // Sets the native target and attack timers so every peer's spin attack agrees.
            FusebellNative.Target.SetValue(_bella, Player(e.Ids[0]));
            AttackTime.SetValue(_bella, 0F);
            AttackLimit.SetValue(_bella, 3.2F);
            LastSeen.SetValue(_bella, 7F);
            return;
        }
        if (!Active || e.Age is < -.2F || e.Ids.Length == 0 || e.Ids[0] <= 0 || !ValidCross(e.Points)) return;
        int id = e.Ids[0]; int found = _charges.FindIndex(charge => charge.Id == id);
        if (e.Kind == PlantEvent)
        {
            if (found >= 0 || _charges.Count >= Capacity || e.Points.Length != 6 || e.Ids.Length != 2 ||
                e.Ids[1] is < 0 or > 1 || e.Values.Length != 1 || e.Values[0] < FastFuse - .01F ||
                e.Values[0] > RelayFuse + .01F || e.Age > e.Values[0] + .3F ||
                Vector3.Distance(e.Points[0], e.Points[5]) > Sight) return;
            // Keeping _serial at least as high as any seen id stops later local ids from reusing
            // it.
            _serial = Math.Max(_serial, id);
            Lorrato.MutantEnemies.Core.FusebellChargeVisual visual = Spawn<Lorrato.MutantEnemies.Core.FusebellChargeVisual>("charge");
            Vector3[] lanes = Cross(e.Points);
            visual.Place(lanes, e.Points[5], e.Time, e.Values[0], e.Ids[1] == 1);
            _charges.Add(new(id, lanes, visual, e.Time, e.Values[0]));
            return;
        }
        // Warn and fire events must match the stored centre within about .11 m.
        if (found < 0 || (e.Points[0] - _charges[found].Plan[0]).sqrMagnitude > .012F) return;
        Charge charge = _charges[found];
        if (e.Kind == WarnEvent)
        {
            // Accepts one warning per charge. Its clipped lanes must stay inside the planted
            // cross, and its age must be under its lead.
            if (charge.Warning != null || e.Points.Length != 6 || e.Ids.Length != 2 || e.Ids[1] is < 0 or > 2 ||
                e.Values.Length != 1 || e.Values[0] < .51F || e.Values[0] > .79F ||
                e.Age > e.Values[0] || !InsidePreview(charge.Plan, e.Points)) return;
            FusebellIgnition source = (FusebellIgnition)e.Ids[1];
            // Due is rebased on the warning time, so the blast lands one lead after the warning.
            charge.Warning = Cross(e.Points); charge.Due = e.Time + e.Values[0];
            // Local clock, compared against MinWarningOnClient before damage is applied.
            charge.SeenWarning = Time.unscaledTimeAsDouble;
            if (charge.Visual != null) charge.Visual.Arm(charge.Warning, source, e.Time, e.Values[0], e.Points[5]);
            if (source == FusebellIgnition.Bell) Ring.Invoke(_bella);
            Play(Variant(source == FusebellIgnition.Chain ? "fusebell.chain" : "fusebell.hiss",
                static () => Lorrato.MergedEnemyMod.Plugin.GetGrenadeItem()?.prefab?.Prefab?.GetComponent<ItemGrenade>()?.soundTick,
                source == FusebellIgnition.Chain ? 1.23F : .88F, .71F), e.Points[0]);
            return;
        }
        if (e.Kind == FireEvent && e.Points.Length == 5 && e.Ids.Length == 1 && e.Age <= .65F)
        {
            _charges.RemoveAt(found);
            // A charge that was never warned, or whose blast reaches outside its warning, is
            // removed silently with no damage.
            if (charge.Warning == null || !InsidePreview(charge.Warning, e.Points))
            {
                if (charge.Visual != null) Destroy(charge.Visual.gameObject);
                return;
            }
            if (charge.Visual != null) charge.Visual.Fire(e.Points, e.Time);
            // Damage needs the warning shown locally for at least .24 s and the fire event no
            // older than .42 s.
            if (Time.unscaledTimeAsDouble - charge.SeenWarning >= MinWarningOnClient && e.Age <= .42F) HurtLocalPlayers(e.Points);
        }
    }

    static Vector3[] Cross(Vector3[] packet) { Vector3[] lanes = new Vector3[5]; Array.Copy(packet, lanes, lanes.Length); return lanes; }

    /// <summary>
    /// Each arm must sit within 1 m vertically and 5.84 m horizontally of the centre.
    /// </summary>
    static bool ValidCross(Vector3[] points)
    {
        if (points.Length < 5) return false;
        for (int lane = 1; lane < 5; lane++)
        {
            Vector3 local = points[lane] - points[0];
            if (Mathf.Abs(local.y) > 1 || Flat(local).magnitude > 5.84F) return false;
        }
        return true;
    }

    /// <summary>
    /// Each live arm may be at most .07 m longer than the preview arm and must point within about
    /// 8.5 degrees of it (cosine .989). Arms shorter than .1 m skip the angle test.
    /// </summary>
    static bool InsidePreview(Vector3[] preview, Vector3[] live)
    {
        for (int lane = 1; lane < 5; lane++)
        {
            Vector3 direction = Flat(preview[lane] - preview[0]);
            Vector3 edge = Flat(live[lane] - live[0]);
            if (edge.magnitude > direction.magnitude + .07F ||
                edge.sqrMagnitude > .01F && Vector3.Dot(direction.normalized, edge.normalized) < .989F)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Each peer damages only its own local players; the shared cooldown blocks repeat hits for .75
    /// s.
    /// </summary>
    void HurtLocalPlayers(Vector3[] lanes)
    {
        float now = Time.unscaledTime;
        foreach (PlayerAvatar player in Players)
        {
            if (!Alive(player) || !IsLocal(player) ||
                !FusebellCross.Hits(lanes, Chest(player), Root, out _)) continue;
            HitCooldown cooldown = Hits.GetValue(player, _ => new());
            if (now < cooldown.Until) continue;
            cooldown.Until = now + HitInterval;
            Hurt(player, Damage, Enemy);
        }
    }

    /// <summary>
    /// Pushes loose physics objects whose centre of mass lies in the blast, along the blast's
    /// outward direction. Kinematic, held, enemy-owned and tumbling-player objects are skipped.
    /// </summary>
    void PushLoot(Vector3[] lanes)
    {
        _pushed.Clear();
        int count = Physics.OverlapSphereNonAlloc(lanes[0], 6.3F, _objects, LooseItems,
            QueryTriggerInteraction.Ignore);
        for (int index = 0; index < count; index++)
        {
            PhysGrabObject item = _objects[index]?.GetComponentInParent<PhysGrabObject>();
            Rigidbody body = item?.rb;
            if (body == null || body.isKinematic || !_pushed.Add(body) || item.playerGrabbing.Count > 0 ||
                item.GetComponentInParent<EnemyParent>() != null ||
                item.GetComponentInParent<PlayerTumble>() != null ||
                !FusebellCross.Hits(lanes, body.worldCenterOfMass, Root, out Vector3 outward)) continue;
            // Lighter bodies fly faster: mass 10 gives 4/sqrt(4) = 2 m/s, and mass 1 hits the 3.7
            // cap.
            float force = Mathf.Clamp(4 / Mathf.Sqrt(Mathf.Max(1, body.mass * .4F)), 1.2F, 3.7F);
            body.AddForce(outward * force + Vector3.up * .37F, ForceMode.VelocityChange);
        }
        // Clearing the buffer drops the collider references until the next blast.
        Array.Clear(_objects, 0, count);
    }

    void ClearPots()
    {
        foreach (Charge charge in _charges)
            if (charge.Visual != null) { charge.Visual.gameObject.SetActive(false); Destroy(charge.Visual.gameObject); }
        _charges.Clear();
    }

    /// <summary>
    /// Only the host in a level with charges tells peers to clear, but local state is always wiped.
    /// </summary>
    void Reset()
    {
        if (Host && _charges.Count > 0 && gameObject.activeInHierarchy && SemiFunc.RunIsLevel())
            Broadcast(ClearEvent);
        ClearPots();
        _drive = _visible = false; _target = null;
        _lastSeen = _nextSense = _nextCourse = _rushAt = _holdUntil = _retaliateUntil = 0; _travel = Vector3.zero;
    }

    protected override void Interrupted() => Reset();

    /// <summary>
    /// Plan is the planted cross with the centre at index 0. Warning is null until a warning is
    /// accepted, and Due is rebased at that point.
    /// </summary>
    sealed class Charge
    {
        internal readonly int Id;
        internal readonly Vector3[] Plan;
        internal readonly Lorrato.MutantEnemies.Core.FusebellChargeVisual Visual;
        internal readonly double Planted;
        internal double Due, SeenWarning;
        internal Vector3[] Warning;

        internal Charge(int id, Vector3[] plan, Lorrato.MutantEnemies.Core.FusebellChargeVisual visual,
            double planted, float fuse)
        {
            Id = id; Plan = plan; Visual = visual; Planted = planted; Due = planted + fuse;
        }
    }

    sealed class HitCooldown { internal float Until; }
}

/// <summary>
/// Skips the native obstruction bell while the mutation is active and not faulted. A bell that
/// would have increased becomes a retaliation window instead.
/// </summary>
[HarmonyPatch(typeof(EnemyTricycle), "GotoBellState")]
static class FusebellObstructionPatch
{
    static bool Prefix(EnemyTricycle __instance, bool _increaseFirst)
    {
        Fusebell fusebell = __instance.GetComponent<Fusebell>();
        if (fusebell?.SuppressesObstructionBell != true) return true;
        if (_increaseFirst) fusebell.Pressured();
        return false;
    }
}

/// <summary>
/// The native RoamAggro code runs only when DriveChase did not take over steering.
/// </summary>
[HarmonyPatch(typeof(EnemyTricycle), "StateRoamAggro")]
static class FusebellChasePatch
{
    static bool Prefix(EnemyTricycle __instance)
    {
        return __instance.GetComponent<Fusebell>()?.DriveChase() != true;
    }
}

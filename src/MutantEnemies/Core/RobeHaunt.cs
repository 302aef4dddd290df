/*
 * Drives a robe enemy on the host only: while it chases a live player it builds a charge, and when
 * the charge fills it summons up to two echo copies of itself. While idle it walks to chosen floor
 * sites and plants up to two dolls, later relocating one when a better site exists. A doll can
 * start an ambush, which teleports or activates the robe at that doll. Bind must run first, since
 * Update does nothing while _mutation is null. RobeNative reads and writes the robe's private
 * fields, and the Harmony patches below scale speed by RobeSpeed.Multiplier, keep echoes out of
 * parent setup and despawn, and redirect spawning to Arrival.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace Lorrato.MutantEnemies.Core;

public sealed class RobeHaunt : MonoBehaviour {
    internal const int MutationId = 27;
    internal const int DollLimit = 2, ShadowLimit = 2;
    /// <summary>
    /// Charge rises by PursuitCharge per second of pursuit, so it reaches WarnAt after 15 seconds
    /// and the cap of 100 after 20.
    /// </summary>
    internal const float PursuitCharge = 5f, WarnAt = 75f,
        ChargeEchoLife = 12f, DollEchoLife = 15f, SwapCooldown = 6f;
    /// <summary>
    /// Event codes passed to _mutation.Signal together with the robe's foot position.
    /// </summary>
    internal const int WarnEvent = 1, SnapEvent = 2;
    readonly List<RobeEcho> _echoes = new(2);
    readonly List<RobeDoll> _dolls = new(2);
    readonly RobePlacement _placement = new();
    RobeSpeed _speed;
    bool _warned, _stunnedLast;
    Mutations.Threadwraith _mutation;
    EnemyRobe _robe;
    EnemyHealth _health;
    Enemy _enemy;
    PlayerAvatar _pendingTarget;
    RobeSite? _site;
    RobeDoll _recovering;
    /// <summary>
    /// _lastSafeFoot is the last foot position that RobePlacement.Floor resolved, sampled every
    /// 0.35 s, and it is the fallback point for placing an echo.
    /// </summary>
    Vector3? _retreat, _lastSafeFoot;
    float _charge;
    bool _activeLast;
    /// <summary>
    /// These are absolute times on the World.Now clock; each gate passes once now reaches it, and
    /// setting one to 0 makes its action run at once.
    /// </summary>
    double _nextPlan, _routeDeadline, _nextMotion, _nextSwap,
        _nextSummon, _nextFootSample, _nextRelocation;

    internal EnemyParent Parent { get; private set; }
    internal Vector3? Arrival { get; private set; }
    internal IReadOnlyList<RobeDoll> Dolls => _dolls;
    internal float Charge => _charge;
    internal static bool InLevel =>
        LevelGenerator.Instance != null && LevelGenerator.Instance.Generated &&
        RunManager.instance != null && SemiFunc.RunIsLevel() &&
        GameDirector.instance != null &&
        GameDirector.instance.currentState == GameDirector.gameState.Main;

    internal void Bind(
        Mutations.Threadwraith mutation, EnemyRobe robe, EnemyParent parent) {
        _mutation = mutation; _robe = robe;
        _health = robe.GetComponent<EnemyHealth>();
        _enemy = robe.GetComponent<Enemy>(); Parent = parent;
        // The first planting plan starts 8 to 12 seconds after binding.
        _nextPlan = World.Now + UnityEngine.Random.Range(8f, ChargeEchoLife);
        // An existing RobeSpeed is reused so that only one multiplier exists, and every patch
        // below looks for this component.
        _speed = _robe.TryGetComponent(out RobeSpeed r) ? r : _robe.gameObject.AddComponent<RobeSpeed>();
        SyncSpeed();
    }

    void SyncSpeed() {
        // A robe without echoes moves at RobeNative.SoloSpeed (1.35x); with any echo it returns to
        // normal speed.
        if (_speed) _speed.Multiplier = _echoes.Count > 0 ? 1f : RobeNative.SoloSpeed;
    }

    internal void Track(RobeDoll doll) {
        if (!_dolls.Contains(doll)) _dolls.Add(doll);
    }

    /// <summary>
    /// Reading Shadows also prunes echoes that were destroyed or retired, walking backwards so that
    /// RemoveAt skips nothing, which keeps the count limited to live echoes.
    /// </summary>
    internal int Shadows {
        get {
            for (int i = _echoes.Count - 1; i >= 0; i--)
                if (_echoes[i] == null || _echoes[i].Retired) _echoes.RemoveAt(i);
            return _echoes.Count;
        }
    }

    void DispelShadows() {
        foreach (RobeEcho echo in _echoes)
            if (echo) echo.Dispel();
        _echoes.Clear(); SyncSpeed();
    }

    void Update() {
        // The host only; it also waits for a bound, unfaulted mutation and the main level state.
        if (!World.Host || _mutation == null || _mutation.Faulted || !InLevel) return;
        for (int i = _dolls.Count - 1; i >= 0; i--)
            if (_dolls[i] == null || _dolls[i].Broken) _dolls.RemoveAt(i);
        double now = World.Now;
        _placement.ObserveTraffic(now);
        int shadows = Shadows;
        if (_speed) _speed.Multiplier = shadows > 0 ? 1f : RobeNative.SoloSpeed;
        // _activeLast is true only if the robe was active on the previous frame, so echoes and
        // dolls are cleared when death begins after active play.
        if (_activeLast && RobeNative.Dying(_health)) {
            DispelShadows();
            foreach (RobeDoll doll in _dolls) if (doll) doll.Crumble();
        }

        // When the robe stops being spawned, enabled and alive, all plan and charge state is reset
        // once, on the first inactive frame.
        if (!Native.Get(Native.ParentSpawned, Parent, false) || !_robe.isActiveAndEnabled ||
            RobeNative.Dead(_health)) {
            if (_activeLast) {
                _warned = _stunnedLast = false;
                _site = null; _recovering = null; _retreat = null;
                _lastSafeFoot = null; _pendingTarget = null; _charge = 0;
            }
            _activeLast = false;
            return;
        }
        _activeLast = true;
        bool stunned = RobeNative.Stunned(_robe, _enemy);
        // Reacts only to the first frame of a stun. SnapEvent fires only if there were echoes or
        // the charge had passed WarnAt, and then echoes and charge are cleared.
        if (stunned && !_stunnedLast) {
            if (shadows > 0 || _charge >= WarnAt)
                _mutation.Signal(SnapEvent, RobeNative.Foot(_enemy));
            DispelShadows(); shadows = 0; _charge = 0f; _warned = false;
        }
        _stunnedLast = stunned;

        // A target deferred by TryAmbush during a stun is applied on the first unstunned frame,
        // and dropped if that player is no longer alive.
        if (!World.Alive(_pendingTarget)) _pendingTarget = null;
        else if (!stunned) {
            RobeNative.Hunt(_robe, _pendingTarget);
            _pendingTarget = null;
        }
        bool pursuing = RobeNative.Pursuing(_robe.currentState);
        PlayerAvatar quarry = RobeNative.Target(_robe);
        // Charge grows only while the robe is unstunned and pursuing a live quarry with fewer than
        // two echoes. At 60 fps each frame adds about 5 × 0.0167 ≈ 0.083.
        float charge = !stunned && pursuing && World.Alive(quarry) && shadows < ShadowLimit
            ? PursuitCharge : 0f;
        _charge = Mathf.Min(100f, _charge + charge * Time.deltaTime);
        Vector3 foot = RobeNative.Foot(_enemy);
        // The warning fires once per charge cycle; _warned resets whenever the charge is spent or
        // a stun clears it.
        if (!_warned && _charge >= WarnAt) { _warned = true; _mutation.Signal(WarnEvent, foot); }
        if (now >= _nextFootSample) {
            _nextFootSample = now + 0.35; if (RobePlacement.Floor(foot, transform, out Vector3 sampled))
                _lastSafeFoot = sampled;
        }

        // While the charge sits at 100, a summon is tried every 0.3 s. The charge is spent only
        // when an echo is actually created, so failed placements keep retrying.
        if (_charge >= 100f && now >= _nextSummon && shadows < ShadowLimit && !stunned) {
            _nextSummon = now + 0.3;
            // Placement is tried near the current foot first, then near the last safe foot sample.
            bool placed = RobePlacement.TryEchoNear(foot, transform, null, out Vector3 home) ||
                (_lastSafeFoot is Vector3 safe &&
                    RobePlacement.TryEchoNear(safe, transform, null, out home));
            if (placed && RobeActors.Summon(
                    this, home, _robe.transform.rotation, quarry, null) is RobeEcho echo) {
                _echoes.Add(echo); SyncSpeed(); _charge = 0f; _warned = false;
            }
        }

        // Sites are only worked on in Idle, Roam or Investigate. If a route or retreat was in
        // progress, the next plan is pushed at least 2 s out.
        if (stunned || !RobeNative.CanInvestigate(_robe.currentState)) {
            if (_site != null || _retreat != null)
                _nextPlan = Math.Max(_nextPlan, now + 2.0);
            _site = null; _recovering = null; _retreat = null; return;
        }
        MoveAndPlant(foot, now);
    }

    /// <summary>
    /// Works in priority order: finish a doll recovery, then finish a retreat, then plan or walk to
    /// a new site. Each stage returns after calling Guide, so only one destination is set per
    /// frame.
    /// </summary>
    void MoveAndPlant(Vector3 foot, double now) {
        if (_recovering) {
            RobeDoll old = _recovering;
            // A recovery is abandoned if its replacement site was lost, its deadline passed, or
            // the doll can no longer be moved.
            if (_site == null || now >= _routeDeadline || !old.CanRelocate(now)) {
                _recovering = null; _site = null; return;
            }
            // Squared distances are compared: the robe must come within 2.2 m of the old doll.
            if ((foot - old.Floor).sqrMagnitude > 2.2f * 2.2f) { Guide(old.Floor, now); return; }
            // A blocked line at 0.6 m height makes the robe wait here until the line clears or the
            // deadline ends the recovery.
            if (World.Blocked(foot + Vector3.up * 0.6f, old.Floor + Vector3.up * 0.6f, transform)) return;
            // After the old doll is removed, control falls through with _site still holding the
            // replacement, on a fresh 14 s route deadline.
            RobeActors.Remove(old.gameObject); _dolls.Remove(old);
            _recovering = null; _routeDeadline = now + 14.0; _nextMotion = 0;
        }

        // The retreat ends when the robe is within √3 ≈ 1.73 m of the point or the deadline
        // passes.
        if (_retreat is Vector3 point) {
            if (now < _routeDeadline && (foot - point).sqrMagnitude > 3f) {
                Guide(point, now); return;
            }
            _retreat = null;
        }
        // At the doll limit nothing new is planted; relocation of an existing doll is considered
        // instead.
        if (_dolls.Count >= DollLimit) { _site = null; PlanRelocation(foot, now); return; }

        // The default value is only a placeholder; it is replaced below whenever _site was null.
        RobeSite site = _site ?? default;
        if (_site == null) {
            if (now < _nextPlan) return;
            // Plans are made at most every 3 s, and Choose may return no site.
            _nextPlan = now + 3.0; _site = _placement.Choose(foot, transform, _dolls);
            if (_site is not RobeSite chosen) return;
            site = chosen; _routeDeadline = now + 11.0; _nextMotion = 0;
        }
        if (now >= _routeDeadline) { _site = null; _nextPlan = now + 3.0; return; }
        // Squared distances again: the robe must come within 2.4 m of the site before planting.
        if ((foot - site.Floor).sqrMagnitude > 2.4f * 2.4f) {
            Guide(site.Floor, now); return;
        }
        if (!RobePlacement.CanPlant(site.Floor, foot, transform, _dolls)) {
            _site = null; _nextPlan = now + 3.0; return;
        }
        _site = null;
        RobeDoll doll = RobeActors.Plant(this, site.Floor, site.Facing, site.Kind);
        // After a successful plant the next plan waits 16 to 23 s; after a failed one it waits
        // only 3 s.
        _nextPlan = doll ? now + UnityEngine.Random.Range(16f, 23f) : now + 3.0;
        if (doll == null) return;
        // The site is recorded, and a retreat point away from it gets 9 s to be reached.
        _placement.Remember(site); _retreat = _placement.Retreat(site.Floor, foot);
        _routeDeadline = now + 9.0; _nextMotion = 0;
        if (_retreat is Vector3 withdraw) Guide(withdraw, now);
    }

    /// <summary>
    /// Relocation is checked at most every 9 s, or every 26 s after one has started.
    /// </summary>
    void PlanRelocation(Vector3 foot, double now) {
        if (now < _nextRelocation) return;
        _nextRelocation = now + 9.0;
        foreach (RobeDoll doll in _dolls) {
            if (!doll.CanRelocate(now) || !_placement.CanRecover(foot, doll.Floor, transform)) continue;
            RobeSite? replacement = _placement.Choose(doll.Floor, transform, _dolls);
            // Only the first doll whose replacement site has better traffic is picked. Setting
            // _recovering and _site hands the work to MoveAndPlant, which walks to the old doll,
            // removes it, then plants at the new site.
            if (replacement is RobeSite site && _placement.BetterTraffic(doll.Floor, site.Floor)) {
                _recovering = doll; _site = site; _routeDeadline = now + 13.0;
                _nextRelocation = now + 26.0; _nextMotion = 0; Guide(doll.Floor, now); return;
            }
        }
    }

    /// <summary>
    /// Destination updates are throttled to one every 0.45 s.
    /// </summary>
    void Guide(Vector3 point, double now) {
        if (now < _nextMotion) return;
        _nextMotion = now + 0.45; RobeNative.Investigate(_robe, point);
    }

    /// <summary>
    /// Called for a doll that wants to ambush a target; any failed guard returns false before any
    /// state changes.
    /// </summary>
    internal bool TryAmbush(RobeDoll doll, PlayerAvatar target) {
        if (!World.Host || !InLevel || doll == null || doll.Hunting || doll.Broken ||
            !World.Alive(target) || _mutation == null || _mutation.Faulted ||
            World.Now < _nextSwap || RobeNative.Dying(_health) || Shadows >= ShadowLimit) return false;
        // An inactive robe is activated at the arrival point rather than teleported.
        bool active = Native.Get(Native.ParentSpawned, Parent, false) &&
            _robe.isActiveAndEnabled && !RobeNative.Dead(_health);
        if (!RobePlacement.TryArrival(
                doll.Floor, transform, doll.transform, out Vector3 arrival, false)) return false;
        Vector3 current = active ? RobeNative.Foot(_enemy) : arrival;
        // 2.25 is 1.5 m squared. If the active robe stands at least 1.5 m from the arrival point,
        // the echo appears where the robe stands. Otherwise, including the inactive case, where
        // current equals arrival, the echo is placed near the arrival.
        bool spaced = active && (current - arrival).sqrMagnitude >= 2.25f;
        if (!(spaced
            ? RobePlacement.TryArrival(current, transform, doll.transform, out current, false)
            : RobePlacement.TryEchoNear(arrival, transform, doll.transform, out current))) return false;
        var rotation = _robe.transform.rotation;
        var echo = RobeActors.Summon(this, current, rotation, target, doll);
        if (echo == null) return false;
        _echoes.Add(echo); SyncSpeed(); _site = null; _recovering = null;
        _retreat = null; _nextSwap = World.Now + 6.0;
        // Further ambushes are blocked for 6 s and planting for at least 3 s.
        _nextPlan = Math.Max(_nextPlan, World.Now + 3.0); doll.BeginHunt();
        if (active) RobeNative.Teleport(_enemy, arrival);
        else {
            // Arrival is set only for the duration of Activate, so RobeDollRespawnPatch moves this
            // spawn to it; finally clears it even if activation throws.
            Arrival = arrival;
            try { RobeNative.Activate(Parent); }
            finally { Arrival = null; }
        }
        // A stunned robe cannot start a hunt now, so the target is stored for Update to apply.
        if (RobeNative.Stunned(_robe, _enemy)) _pendingTarget = target;
        else RobeNative.Hunt(_robe, target);
        RobeArt.Cue(_robe, arrival, true); return true;
    }
}

// The robe exposes no target setter or revival API.
static class RobeNative {
    static readonly HarmonyLib.AccessTools.FieldRef<EnemyRobe, PlayerAvatar> TargetRef =
        HarmonyLib.AccessTools.FieldRefAccess<EnemyRobe, PlayerAvatar>("targetPlayer");
    static readonly HarmonyLib.AccessTools.FieldRef<EnemyRobe, Vector3> Destination =
        HarmonyLib.AccessTools.FieldRefAccess<EnemyRobe, Vector3>("agentDestination");
    static readonly HarmonyLib.AccessTools.FieldRef<EnemyRobe, float> ChaseTimer =
        HarmonyLib.AccessTools.FieldRefAccess<EnemyRobe, float>("chaseTimer");
    static readonly HarmonyLib.AccessTools.FieldRef<EnemyRobe, float> ChaseTime =
        HarmonyLib.AccessTools.FieldRefAccess<EnemyRobe, float>("chaseTime");
    static readonly HarmonyLib.AccessTools.FieldRef<EnemyRobe, bool> StateImpulse =
        HarmonyLib.AccessTools.FieldRefAccess<EnemyRobe, bool>("stateImpulse");
    static readonly Action<EnemyRobe, EnemyRobe.State> SetState =
        HarmonyLib.AccessTools.MethodDelegate<Action<EnemyRobe, EnemyRobe.State>>(
            HarmonyLib.AccessTools.Method(typeof(EnemyRobe), "UpdateState",
                null, null));
    static readonly Action<EnemyParent> Spawn =
        HarmonyLib.AccessTools.MethodDelegate<Action<EnemyParent>>(
            Native.EnemyParentSpawn);
    static readonly HarmonyLib.AccessTools.FieldRef<Enemy, bool> NativeMaster =
        HarmonyLib.AccessTools.FieldRefAccess<Enemy, bool>("MasterClient");
    static readonly HarmonyLib.AccessTools.FieldRef<PhysGrabObject, bool> BodyMaster =
        HarmonyLib.AccessTools.FieldRefAccess<PhysGrabObject, bool>("isMaster");
    static readonly HarmonyLib.AccessTools.FieldRef<EnemyRigidbody, float> NotMoving =
        HarmonyLib.AccessTools.FieldRefAccess<EnemyRigidbody, float>("notMovingTimer");
    internal const float SoloSpeed = 1.35f;
    internal const float EchoStun = 4.5f;
    /// <summary>
    /// True when both the UpdateState method and the parent spawn method resolved to delegates.
    /// </summary>
    internal static bool Ready => SetState != null && Spawn != null;

    internal static PlayerAvatar Target(EnemyRobe robe) => TargetRef(robe);
    internal static EnemyRigidbody Body(Enemy enemy) =>
        Native.Read<EnemyRigidbody>(Native.EnemyBody, enemy);
    internal static EnemyNavMeshAgent Navigation(Enemy enemy) =>
        Native.Read<EnemyNavMeshAgent>(Native.EnemyNavigation, enemy);
    internal static bool Dead(EnemyHealth health) =>
        Native.Get(Native.EnemyDead, health, false) || Dying(health);
    internal static bool Dying(EnemyHealth health) =>
        Native.Get(Native.EnemyDeadImpulse, health, false);
    /// <summary>
    /// The robe counts as stunned by the enemy flag or by a positive timer on its stun state
    /// component.
    /// </summary>
    internal static bool Stunned(EnemyRobe robe, Enemy enemy) =>
        enemy.IsStunned() || (robe.GetComponent<EnemyStateStunned>() is EnemyStateStunned r &&
            r.stunTimer > 0f);
    internal static bool Pursuing(EnemyRobe.State state) => state switch {
        EnemyRobe.State.TargetPlayer or EnemyRobe.State.LookUnderStart or
        EnemyRobe.State.LookUnder or EnemyRobe.State.LookUnderAttack or
        EnemyRobe.State.SeekPlayer or EnemyRobe.State.Attack => true,
        _ => false,
    };
    internal static bool CanInvestigate(EnemyRobe.State state) => state switch {
        EnemyRobe.State.Idle or EnemyRobe.State.Roam or
        EnemyRobe.State.Investigate => true,
        _ => false,
    };
    internal static Vector3 Foot(Enemy enemy) {
        EnemyRigidbody body = Body(enemy);
        // The foot is the rigidbody position lowered by the rig's foot offset, or the enemy
        // transform when there is no body.
        float offset = body != null && Native.RigFootOffset?.GetValue(body) is float f ? f : 0f;
        return body != null ? body.transform.position - Vector3.up * offset : enemy.transform.position;
    }

    internal static void Investigate(EnemyRobe robe, Vector3 point) {
        Destination(robe) = point;
        // UpdateState is called only when the robe is not already investigating; otherwise just
        // the destination changes.
        if (robe.currentState != EnemyRobe.State.Investigate) SetState(robe, EnemyRobe.State.Investigate);
    }

    internal static void Hunt(EnemyRobe robe, PlayerAvatar target) {
        // Both chase timers are zeroed and, in multiplayer, the target is sent to other clients
        // over RPC. A robe already in TargetPlayer has its state impulse set, since its state does
        // not change.
        TargetRef(robe) = target; ChaseTimer(robe) = ChaseTime(robe) = 0f;
        if (SemiFunc.IsMultiplayer())
            robe.GetComponent<PhotonView>().RPC("TargetPlayerRPC",
                Photon.Pun.RpcTarget.Others, target.photonView.ViewID);
        if (robe.currentState == EnemyRobe.State.TargetPlayer) StateImpulse(robe) = true;
        else SetState(robe, EnemyRobe.State.TargetPlayer);
    }

    internal static void ClearLostTarget(EnemyRobe robe) {
        // With a live target this does nothing; otherwise chase timers clear and pursuit states
        // drop to Idle.
        if (World.Alive(Target(robe))) return;
        ChaseTime(robe) = ChaseTimer(robe) = 0f;
        if (Pursuing(robe.currentState)) SetState(robe, EnemyRobe.State.Idle);
    }

    internal static void Activate(EnemyParent parent) => Spawn(parent);

    internal static void Teleport(Enemy enemy, Vector3 floor) {
        EnemyNavMeshAgent nav = Navigation(enemy);
        // The path is cleared before the teleport and the agent is warped to match, then the
        // not-moving timer is zeroed.
        nav?.ResetPath(); enemy.EnemyTeleported(floor); nav?.Warp(floor);
        EnemyRigidbody body = Body(enemy);
        if (body != null) NotMoving(body) = 0f;
    }

    internal static void StartEcho(
        Enemy enemy, EnemyRobe robe, Vector3 floor, PlayerAvatar target) {
        // An echo is marked master and spawned by hand, its grab object is marked master and
        // spawned with a non-kinematic body, and then it is teleported and set to hunt or roam.
        NativeMaster(enemy) = true; enemy.CurrentState = EnemyState.Roaming;
        enemy.Spawn();
        EnemyRigidbody body = Body(enemy);
        Rigidbody rb = Native.Read<Rigidbody>(Native.RigBody, body);
        PhysGrabObject grab = body.GetComponent<PhysGrabObject>();
        BodyMaster(grab) = true; grab.spawned = true; rb.isKinematic = false;
        Teleport(enemy, floor);
        if (World.Alive(target)) Hunt(robe, target);
        else SetState(robe, EnemyRobe.State.Roam);
    }
}

[HarmonyLib.HarmonyPatch(typeof(EnemyRobe), "Update")]
static class RobeLostTargetPatch {
    static void Prefix(EnemyRobe __instance) {
        // Runs before each robe update, but only for robes carrying RobeSpeed.
        if (World.Host && __instance.TryGetComponent(out RobeSpeed _))
            RobeNative.ClearLostTarget(__instance);
    }
}

public sealed class RobeSpeed : MonoBehaviour {
    /// <summary>
    /// Read by the three speed patches below on the host.
    /// </summary>
    internal float Multiplier = 1f;
}

[HarmonyLib.HarmonyPatch(typeof(EnemyNavMeshAgent), "Update")]
static class RobeDefaultSpeedPatch {
    static void Postfix(EnemyNavMeshAgent __instance, UnityEngine.AI.NavMeshAgent ___Agent,
        float ___DefaultSpeed, float ___OverrideTimer) {
        // Runs only when no override is active; overridden speeds are scaled in the OverrideAgent
        // prefix instead.
        if (___OverrideTimer <= 0f && ___Agent != null && World.Host &&
            __instance.TryGetComponent(out RobeSpeed speed))
            ___Agent.speed = ___DefaultSpeed * speed.Multiplier;
    }
}

[HarmonyLib.HarmonyPatch(typeof(EnemyNavMeshAgent), "OverrideAgent")]
static class RobeOverrideSpeedPatch {
    static void Prefix(EnemyNavMeshAgent __instance, ref float speed) {
        if (World.Host && __instance.TryGetComponent(out RobeSpeed robeSpeed))
            speed *= robeSpeed.Multiplier;
    }
}

[HarmonyLib.HarmonyPatch(typeof(EnemyRigidbody), "Update")]
static class RobeFollowSpeedPatch {
    /// <summary>
    /// Runs after the rigidbody's update, so the follow speed it used is scaled for the next frame.
    /// </summary>
    static void Postfix(EnemyRigidbody __instance, ref float ___positionSpeed) {
        if (World.Host && __instance.enemy != null &&
            __instance.enemy.TryGetComponent(out RobeSpeed speed))
            ___positionSpeed *= speed.Multiplier;
    }
}

// An echo skips its parent's setup and is never despawned through it.
[HarmonyLib.HarmonyPatch(typeof(EnemyParent), "Setup")]
static class RobeEchoSetupPatch {
    static bool Prefix(EnemyParent __instance, ref System.Collections.IEnumerator __result) {
        if (!__instance.TryGetComponent(out RobeEcho _)) return true;
        // Returning false skips the original setup, and the empty coroutine is a finished
        // enumerator that callers can still run.
        __result = Empty(); return false;
    }
    static System.Collections.IEnumerator Empty() { yield break; }
}

[HarmonyLib.HarmonyPatch(typeof(EnemyParent), "Despawn")]
static class RobeEchoDespawnPatch {
    /// <summary>
    /// Returning false for an echo skips the original despawn.
    /// </summary>
    static bool Prefix(EnemyParent __instance) => !__instance.TryGetComponent(out RobeEcho _);
}

[HarmonyLib.HarmonyPatch(typeof(SemiFunc), "EnemyGetIndex")]
static class RobeEchoDeathCreditPatch {
    static void Postfix(Enemy _enemy, ref int __result) {
        // Acts only when the native lookup failed (a negative index) for a RobeSpeed enemy, and
        // gives the echo its source enemy's index instead.
        if (__result >= 0 || _enemy == null || !_enemy.TryGetComponent(out RobeSpeed _)) return;
        var source = _enemy.GetComponentInParent<RobeEcho>()?.Source;
        if (source != null && EnemyDirector.instance != null)
            __result = EnemyDirector.instance.enemiesSpawned.IndexOf(source);
    }
}

// While an ambush activates the robe, it spawns at the chosen arrival point.
[HarmonyLib.HarmonyPatch(typeof(SemiFunc), "EnemySpawn")]
static class RobeDollRespawnPatch {
    /// <summary>
    /// First priority puts this prefix ahead of other prefixes. It teleports the enemy to the
    /// arrival point, reports success and skips the original spawn.
    /// </summary>
    [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.First)]
    static bool Prefix(Enemy enemy, ref bool __result) {
        if (!World.Host || enemy.GetComponentInParent<RobeHaunt>()?.Arrival is not Vector3 arrival) return true;
        RobeNative.Teleport(enemy, arrival); __result = true; return false;
    }
}

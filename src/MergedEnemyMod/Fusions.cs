/*
 * Gives three enemy types extra attacks and a recurring aura glow, and multiplies each one's
 * health once on the master or in single player. Faultline and Kaleidoscope act only on the
 * master. They watch the host enemy's state and send an RPC to every client, and each client
 * builds its own crack field or prism sweep. Each client hurts only its local player. Railgun
 * works through a Harmony patch on EnemyValuableThrower.Throw. The prefix reads the valuable about
 * to be thrown, and the postfix hands it to ArmProjectile, which boosts the valuable's impact and
 * speed and attaches a timed trail and light on each client.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace Lorrato.MergedEnemyMod;

/// <summary>Faultline: on attack, opens three ground cracks toward the nearest player that become harmful after a warning.</summary>
public class FaultlineFusion : MonoBehaviour
{
    internal static readonly Color AuraColor = new(1f, 0.55f, 0.08f);
    private EnemySlowWalker _walker;
    private Enemy _enemy;
    private EnemyHealth _health;
    private PhotonView _pv;
    private bool _hpDone;
    private float _glowTimer;
    private bool _stateInitialized;
    private bool _burstRunning;
    private EnemySlowWalker.State _previousState;

    /// <summary>
    /// Scales health in Awake on the master or in single player only, with a floor of 1.
    /// EnsureHealth later copies this scaled value into the current-health value.
    /// </summary>
    private void Awake()
    {
        _walker = GetComponent<EnemySlowWalker>();
        _enemy = _walker != null ? _walker.enemy : GetComponent<Enemy>();
        _health = GetComponentInParent<EnemyHealth>() ?? GetComponentInChildren<EnemyHealth>();
        _pv = GetComponent<PhotonView>();
        if (SemiFunc.IsMasterClientOrSingleplayer() && _health != null)
            _health.health = Mathf.Max(1, Mathf.RoundToInt(_health.health * Plugin.CurrentHealthMultiplier(_health.health)));
        FusionShared.ApplyMutationGlow(transform, AuraColor);
    }

    private void Update()
    {
        // Re-applies the aura every 2 seconds on every client.
        _glowTimer -= Time.deltaTime;
        if (_glowTimer <= 0f) { _glowTimer = 2f; FusionShared.ApplyMutationGlow(transform, AuraColor); }

        // Clients stop here, so attack detection and the health sync run only on the master.
        if (!SemiFunc.IsMasterClientOrSingleplayer() || _walker == null) return;
        EnsureHealth();
        var state = _walker.currentState;
        // The first frame only records the state. An enemy that spawns already in Attack does not
        // erupt until it leaves Attack and enters it again.
        if (!_stateInitialized) { _previousState = state; _stateInitialized = true; return; }
        if (state != _previousState)
        {
            // Fires only on the change into Attack, so each attack gives one burst. _burstRunning
            // blocks a second burst while the 0.4 s guard is still running.
            if (state == EnemySlowWalker.State.Attack && !_burstRunning)
                StartCoroutine(EruptionLine());
            _previousState = state;
        }
    }

    private IEnumerator EruptionLine()
    {
        _burstRunning = true;
        // Aims from the enemy's center when there is one, and keeps only the horizontal direction.
        // If no player is within 40 units, or the player is almost straight above or below, it
        // falls back to the enemy's forward direction.
        var origin = _enemy != null && _enemy.CenterTransform != null ? _enemy.CenterTransform.position : transform.position;
        var target = FusionShared.NearestPlayer(origin, 40f);
        var aim = target != null ? target.transform.position - origin : transform.forward;
        aim.y = 0f;
        if (aim.sqrMagnitude < 0.01f) aim = transform.forward;
        aim.Normalize();
        // The crack origin sits 0.8 units ahead of the enemy on the ground.
        origin = FusionShared.ProjectToGround(origin + aim * 0.8f);
        // Branch length is the count clamped to 1–8 times the spacing with a floor of 0.5. For
        // example, count 3 and spacing 2 give 6; count 20 and spacing 0.3 give 8 × 0.5 = 4.
        var length = Mathf.Clamp(Plugin.FaultlineEruptionCount.Value, 1, 8) * Mathf.Max(0.5f, Plugin.FaultlineEruptionSpacing.Value);
        // The side branches are the aim direction turned 38° left and right about the vertical
        // axis.
        var left = ClipBranchToCover(origin, Quaternion.Euler(0f, -38f, 0f) * aim, length);
        var center = ClipBranchToCover(origin, aim, length);
        var right = ClipBranchToCover(origin, Quaternion.Euler(0f, 38f, 0f) * aim, length);
        var warning = Mathf.Max(0.2f, Plugin.FaultlineEruptionDelay.Value);
        if (SemiFunc.IsMultiplayer() && _pv != null)
            _pv.RPC("FaultlineCracksRPC", RpcTarget.All, origin, left, center, right, warning);
        else
            FaultlineCracksRPC(origin, left, center, right, warning);
        // This short guard is the only cooldown between bursts.
        yield return new WaitForSeconds(0.4f);
        _burstRunning = false;
    }

    /// <summary>
    /// Shortens one branch so it stops at cover. If the direction is vertical or zero, it returns
    /// the origin, which makes a zero-length branch.
    /// </summary>
    private Vector3 ClipBranchToCover(Vector3 origin, Vector3 direction, float length)
    {
        direction.y = 0f;
        if (direction.sqrMagnitude < 0.01f) return origin;
        direction.Normalize();
        var sourceRoot = _enemy != null ? _enemy.GetComponentInParent<EnemyParent>()?.transform : null;
        // The cover test runs 0.32 units above the ground, so the floor itself does not clip it.
        var start = origin + Vector3.up * 0.32f;
        var end = FusionShared.ClipToDefaultCover(start, direction, length, sourceRoot, 0.08f, 0.18f);
        // Projects the clipped hit back onto the flat branch line before grounding it, so the
        // endpoint stays on the branch. For example, a hit 4 units along gives origin + direction
        // × 4.
        return FusionShared.ProjectToGround(origin + direction * Vector3.Dot(end - start, direction));
    }

    [PunRPC]
    private void FaultlineCracksRPC(Vector3 origin, Vector3 endLeft, Vector3 endCenter, Vector3 endRight, float warning,
        PhotonMessageInfo info = default)
    {
        // In multiplayer, calls are dropped unless SemiFunc.MasterOnlyRPC accepts the sender.
        // Every client that accepts the call builds its own crack field, which lives for 7.5 s.
        if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(info)) return;
        var ends = new[] { endLeft, endCenter, endRight };
        var fieldObject = new GameObject("LorratoFaultlinePersistentCracks");
        var field = fieldObject.AddComponent<FaultlineCrackField>();
        field.Initialize(origin, ends, warning, 7.5f, Mathf.Max(0.15f, Plugin.FaultlineEruptionSize.Value),
            Mathf.Max(0, Plugin.FaultlineEruptionDamage.Value), _enemy);
    }

    /// <summary>
    /// Runs once, after the health scaling in Awake, to make the current health match the scaled
    /// value.
    /// </summary>
    private void EnsureHealth()
    {
        if (_hpDone || _health == null) return;
        _hpDone = true;
        FusionShared.SetHealthCurrent(_health, _health.health);
    }

    /// <summary>
    /// Stops a pending burst guard. Without this, _burstRunning could stay true after the enemy is
    /// re-enabled.
    /// </summary>
    private void OnDisable()
    {
        StopAllCoroutines();
        _burstRunning = false;
    }
}

/// <summary>
/// Holds one set of cracks on one client: a warning phase, then a harmful phase that ends when its
/// lifetime runs out. Its timing is local to each client, so clients can drift slightly.
/// </summary>
public class FaultlineCrackField : MonoBehaviour
{
    private readonly List<LineRenderer> _lines = new();
    private readonly List<Material> _materials = new();
    private Vector3 _origin;
    private Vector3[] _ends;
    private float _warning;
    private float _lifetime;
    private float _width;
    private int _damage;
    private Enemy _source;
    private float _age;
    private float _nextHit;

    /// <summary>
    /// Builds one child LineRenderer per endpoint. The lines are drawn at 30% of the hit width, but
    /// never thinner than 0.07. Each material is tracked so OnDestroy can release it.
    /// </summary>
    public void Initialize(Vector3 origin, Vector3[] ends, float warning, float lifetime, float width, int damage, Enemy source)
    {
        _origin = origin;
        _ends = ends;
        _warning = warning;
        _lifetime = lifetime;
        _width = width;
        _damage = damage;
        _source = source;
        foreach (var end in ends)
        {
            var lineObject = new GameObject("CrackBranch");
            lineObject.transform.SetParent(transform, false);
            var line = lineObject.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = 2;
            // Both points are lifted 0.07 units so the line sits just above the ground.
            line.SetPosition(0, origin + Vector3.up * 0.07f);
            line.SetPosition(1, end + Vector3.up * 0.07f);
            line.widthMultiplier = Mathf.Max(0.07f, width * 0.3f);
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            var material = MutationArt.NewTellMaterial();
            if (material != null)
            {
                line.sharedMaterial = material;
                _materials.Add(material);
            }
            _lines.Add(line);
        }
    }

    private void Update()
    {
        _age += Time.deltaTime;
        // If the warning is longer than the lifetime, the field is destroyed before it ever
        // becomes harmful.
        var hot = _age >= _warning;
        var fade = Mathf.Clamp01((_lifetime - _age) / 1.2f);
        // During the warning, alpha pulses between 0.35 and 0.95. Once hot, alpha holds at 1 until
        // the last 1.2 s, then fades with a floor of 0.1. For example, at age 7.0 of 7.5, fade is
        // 0.5 / 1.2 ≈ 0.42.
        var alpha = hot ? Mathf.Max(0.1f, fade) : 0.35f + Mathf.Abs(Mathf.Sin(_age * 11f)) * 0.6f;
        // A green channel of 0.7 gives amber during the warning; 0.28 gives a deeper red-orange
        // once harmful.
        var color = new Color(1f, hot ? 0.28f : 0.7f, 0.02f, alpha);
        foreach (var line in _lines) if (line != null) line.startColor = line.endColor = color;
        // _nextHit is shared by the whole field, so after one hit the field waits at least 0.25 s,
        // or the configured cooldown, before it can hit again.
        if (hot && Time.time >= _nextHit)
        {
            foreach (var player in FusionShared.AllPlayers())
            {
                // Only the local player is checked, so each client applies damage to its own
                // player.
                if (!FusionShared.IsLocalPlayer(player) || FusionShared.IsPlayerDisabled(player)) continue;
                var hit = false;
                foreach (var end in _ends)
                {
                    // The player is hit if their position lies within the hit width of any branch
                    // segment.
                    if (FusionShared.DistanceToSegment(player.transform.position, _origin, end) <= _width) { hit = true; break; }
                }
                if (!hit) continue;
                var sourceRoot = _source != null ? _source.GetComponentInParent<EnemyParent>()?.transform : null;
                // A player behind cover between the raised origin and themselves is skipped, and a
                // skipped player does not start the cooldown.
                if (FusionShared.HasDefaultCover(_origin + Vector3.up * 0.35f, player.transform.position + Vector3.up * 0.35f, sourceRoot, 0.08f, 0.18f))
                    continue;
                _nextHit = Time.time + Mathf.Max(0.25f, Plugin.FaultlineHitCooldown.Value);
                FusionShared.HurtOwnedPlayer(player, _damage, _origin, _source);
                // Any failure of the upward push is ignored, so the damage already dealt still
                // counts.
                try { player.ForceImpulse(Vector3.up * 5f); } catch { }
                break;
            }
        }
        if (_age >= _lifetime) Destroy(gameObject);
    }

    private void OnDestroy()
    {
        foreach (var material in _materials) if (material != null) Destroy(material);
    }
}

/// <summary>Kaleidoscope: while the beam attack runs, periodically drops a prism sweep on the beam's impact point (at most two at a time).</summary>
public class KaleidoscopeFusion : MonoBehaviour
{
    internal static readonly Color AuraColor = new(0.1f, 0.95f, 1f);
    /// <summary>
    /// The reflected beam field is cached statically and shared by every Kaleidoscope instance.
    /// </summary>
    private static System.Reflection.FieldInfo _hitPositionField;
    private EnemyBeamer _beamer;
    private Enemy _enemy;
    private EnemyHealth _health;
    private PhotonView _pv;
    private bool _hpDone;
    private float _glowTimer;
    private float _volleyTimer;

    /// <summary>
    /// Checked on every client. A stunned, despawning, disabled or dead enemy makes Update clear
    /// this client's prisms and blocks new ones in the RPC.
    /// </summary>
    private bool Interrupted =>
        _enemy == null || !_enemy.isActiveAndEnabled || _enemy.IsStunned() || _enemy.CurrentState == EnemyState.Despawn
        || _health != null && (ReworkAccess.Read<bool>(_health, "dead", false) || ReworkAccess.Read<bool>(_health, "deadImpulse", false));

    private void Awake()
    {
        _beamer = GetComponent<EnemyBeamer>();
        _enemy = GetComponent<Enemy>() ?? GetComponentInParent<Enemy>();
        _health = GetComponentInParent<EnemyHealth>() ?? GetComponentInChildren<EnemyHealth>();
        _pv = GetComponent<PhotonView>();
        _hitPositionField ??= typeof(EnemyBeamer).GetField("hitPosition",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
        // Refreshes the PhotonView's component cache so it finds this component's RPC method.
        if (_pv != null) _pv.RefreshRpcMonoBehaviourCache();
        if (SemiFunc.IsMasterClientOrSingleplayer() && _health != null)
            _health.health = Mathf.Max(1, Mathf.RoundToInt(_health.health * Plugin.CurrentHealthMultiplier(_health.health)));
        FusionShared.ApplyMutationGlow(transform, AuraColor);
    }

    private void Update()
    {
        _glowTimer -= Time.deltaTime;
        if (_glowTimer <= 0f) { _glowTimer = 2f; FusionShared.ApplyMutationGlow(transform, AuraColor); }

        EnsureHealth();
        if (Interrupted) { ClearPrisms(); return; }
        if (!SemiFunc.IsMasterClientOrSingleplayer() || _beamer == null) return;
        // Resetting to zero outside Attack makes the first volley fire on the first Attack frame.
        if (_beamer.currentState != EnemyBeamer.State.Attack) { _volleyTimer = 0f; return; }

        _volleyTimer -= Time.deltaTime;
        if (_volleyTimer > 0f) return;
        // The period between volleys is the warning (at least 0.4) plus the interval (at least 1)
        // plus 0.4. For example, a warning of 1 and an interval of 2 give 3.4 s.
        _volleyTimer = Mathf.Max(0.4f, Plugin.KaleidoscopeWarningSeconds.Value)
            + Mathf.Max(1f, Plugin.KaleidoscopeVolleyInterval.Value) + 0.4f;
        FireVolley();
    }

    private void FireVolley()
    {
        var origin = _enemy != null && _enemy.CenterTransform != null ? _enemy.CenterTransform.position : transform.position;
        var target = FusionShared.NearestPlayer(origin, 60f);
        // With no player within 60 units, nothing fires and the timer still restarts.
        if (target == null) return;
        var anchor = ReadImpactPoint();
        // An impact point within 0.5 units of the enemy, or more than 80 units away, is treated as
        // unusable and replaced by the target's position.
        if ((anchor - origin).sqrMagnitude < 0.25f || (anchor - origin).sqrMagnitude > 80f * 80f) anchor = target.transform.position;
        var sourceRoot = _enemy?.GetComponentInParent<EnemyParent>()?.transform;
        // Tries the impact point first, then the player's position. If neither projects onto a
        // surface, the volley is skipped.
        if (!GroundHazard.TryProject(anchor, target.transform.position, sourceRoot, out var center) &&
            !GroundHazard.TryProject(target.transform.position, target.transform.position, sourceRoot, out center))
            return;
        // The sweep faces horizontally away from the enemy, through the chosen center.
        var forward = center - origin;
        forward.y = 0f;
        if (forward.sqrMagnitude < 0.01f) forward = transform.forward;
        forward.Normalize();
        var warning = Mathf.Max(0.1f, Plugin.KaleidoscopeWarningSeconds.Value);
        if (SemiFunc.IsMultiplayer() && _pv != null)
            _pv.RPC("KaleidoscopePrismRPC", RpcTarget.All, center, forward, warning);
        else
            KaleidoscopePrismRPC(center, forward, warning);
    }

    private Vector3 ReadImpactPoint()
    {
        // Any reflection failure falls back to the enemy's own position, which then goes through
        // the range check in FireVolley.
        try { if (_hitPositionField?.GetValue(_beamer) is Vector3 point) return point; } catch { }
        return transform.position;
    }

    [PunRPC]
    private void KaleidoscopePrismRPC(Vector3 center, Vector3 forward, float warning, PhotonMessageInfo info = default)
    {
        if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(info)) return;
        if (Interrupted) return;
        // Removes destroyed sweeps before counting, so finished sweeps free their slots. The limit
        // of two applies per enemy on each client.
        _prisms.RemoveAll(prism => prism == null);
        if (_prisms.Count >= 2) return;
        var prism = new GameObject("LorratoKaleidoscopePrism").AddComponent<KaleidoscopePrismSweep>();
        prism.Initialize(center, forward, Mathf.Max(0.1f, warning), Mathf.Max(1f, Plugin.KaleidoscopeVolleyInterval.Value),
            Mathf.Max(1f, Plugin.KaleidoscopeMarkSpacing.Value), Mathf.Max(0.1f, Plugin.KaleidoscopeBlastSize.Value),
            Mathf.Max(0, Plugin.KaleidoscopeBlastDamage.Value), _enemy);
        _prisms.Add(prism);
    }

    /// <summary>
    /// Only the master or single player writes current health here. On clients the call just marks
    /// the sync as done.
    /// </summary>
    private void EnsureHealth()
    {
        if (_hpDone || _health == null) return;
        _hpDone = true;
        if (SemiFunc.IsMasterClientOrSingleplayer()) FusionShared.SetHealthCurrent(_health, _health.health);
    }

    private void OnDisable()
    {
        ClearPrisms();
        _volleyTimer = 0f;
    }

    /// <summary>
    /// Deactivates each sweep before destroying it, so it stops at once instead of at the end of
    /// the frame.
    /// </summary>
    private void ClearPrisms()
    {
        foreach (var prism in _prisms)
            if (prism != null) { prism.gameObject.SetActive(false); Destroy(prism.gameObject); }
        _prisms.Clear();
    }

    private readonly List<KaleidoscopePrismSweep> _prisms = new();
}

/// <summary>Railgun fusion. Captures the projectile thrown by
/// EnemyValuableThrower.Throw via a Harmony patch (identified by its PhotonView viewID), boosts its impact multiplier, velocity, and adds a glow and trail for the configured charge duration. In multiplayer the trail is replicated with a separate RPC keyed by viewID; solo plays it locally.</summary>
public class RailgunFusion : MonoBehaviour
{
    internal static readonly Color AuraColor = new(0.05f, 0.75f, 1f);
    private static System.Reflection.FieldInfo _valuableTargetField;
    private EnemyValuableThrower _thrower;
    private EnemyHealth _health;
    private PhotonView _pv;
    private bool _hpDone;
    private float _glowTimer;
    /// <summary>
    /// Starting at -10 means the first projectile is never treated as a repeat.
    /// </summary>
    private float _lastProjectileTime = -10f;
    private int _lastProjectileId;

    private void Awake()
    {
        _thrower = GetComponent<EnemyValuableThrower>();
        _health = GetComponentInParent<EnemyHealth>() ?? GetComponentInChildren<EnemyHealth>();
        _pv = GetComponent<PhotonView>();
        _valuableTargetField ??= typeof(EnemyValuableThrower).GetField("valuableTarget",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
        if (SemiFunc.IsMasterClientOrSingleplayer() && _health != null)
            _health.health = Mathf.Max(1, Mathf.RoundToInt(_health.health * Plugin.CurrentHealthMultiplier(_health.health)));
        FusionShared.ApplyMutationGlow(transform, AuraColor);
    }

    private void Update()
    {
        _glowTimer -= Time.deltaTime;
        if (_glowTimer <= 0f) { _glowTimer = 2f; FusionShared.ApplyMutationGlow(transform, AuraColor); }
        if (SemiFunc.IsMasterClientOrSingleplayer()) EnsureHealth();
    }

    /// <summary>Reads the thrower's current valuable target (private field, via reflection) before it is thrown.</summary>
    internal static PhysGrabObject CaptureProjectile(EnemyValuableThrower thrower)
    {
        try
        {
            _valuableTargetField ??= typeof(EnemyValuableThrower).GetField("valuableTarget",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
            return _valuableTargetField?.GetValue(thrower) as PhysGrabObject;
        }
        catch { return null; }
    }

    internal void ArmProjectile(PhysGrabObject projectile)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || projectile == null || projectile.rb == null) return;
        var photonView = projectile.GetComponent<PhotonView>() ?? projectile.GetComponentInParent<PhotonView>();
        var viewId = photonView != null ? photonView.ViewID : 0;
        // A projectile is identified by its network view ID, or by its instance ID when it has no
        // PhotonView.
        var identity = viewId != 0 ? viewId : projectile.GetInstanceID();
        // The same projectile armed again within 0.25 s is ignored, so one throw cannot stack
        // boosts.
        if (identity == _lastProjectileId && Time.time - _lastProjectileTime < 0.25f) return;
        _lastProjectileId = identity;
        _lastProjectileTime = Time.time;

        var seconds = Mathf.Max(0.25f, Plugin.RailgunChargeSeconds.Value);
        FusionShared.BoostThrownImpact(projectile, Mathf.Max(1f, Plugin.RailgunImpactMultiplier.Value), seconds);
        StartCoroutine(BoostVelocity(projectile));
        // The visual is sent as an RPC only when the projectile has a network ID. Otherwise only
        // the master's copy gets the trail.
        if (SemiFunc.IsMultiplayer() && _pv != null && viewId != 0)
            _pv.RPC("RailgunChargeRPC", RpcTarget.All, viewId, seconds);
        else
            RailgunProjectileVisual.Attach(projectile, seconds, AuraColor);
    }

    /// <summary>Boosts the projectile's initial velocity on the physics tick after launch.</summary>
    private IEnumerator BoostVelocity(PhysGrabObject projectile)
    {
        // Checks over at most two physics steps. A projectile moving slower than 0.5 units/s on
        // both steps is never boosted.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            yield return new WaitForFixedUpdate();
            if (projectile == null || projectile.rb == null) yield break;
            var velocity = projectile.rb.linearVelocity;
            if (velocity.sqrMagnitude < 0.25f) continue;
            var multiplier = Mathf.Clamp(Plugin.RailgunSpeedMultiplier.Value, 1f, 3f);
            // The multiplier is clamped to 1–3 and the result capped at 40. For example, 15 × 2
            // gives 30, and 25 × 2 gives 40. A projectile already above 40 is slowed to 40.
            var targetSpeed = Mathf.Min(40f, velocity.magnitude * multiplier);
            projectile.rb.linearVelocity = velocity.normalized * targetSpeed;
            yield break;
        }
    }

    /// <summary>Replicated trail spawn (master-only sender): finds the projectile by its viewID and attaches the visual.</summary>
    [PunRPC]
    private void RailgunChargeRPC(int projectileViewId, float seconds, PhotonMessageInfo info = default)
    {
        if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(info)) return;
        try
        {
            var target = PhotonView.Find(projectileViewId);
            if (target == null) return;
            // The PhysGrabObject is searched for on the found object itself, then its parents,
            // then its children.
            var grab = target.GetComponent<PhysGrabObject>() ?? target.GetComponentInParent<PhysGrabObject>()
                ?? target.GetComponentInChildren<PhysGrabObject>();
            if (grab != null) RailgunProjectileVisual.Attach(grab, seconds, AuraColor);
        }
        catch { }
    }

    private void EnsureHealth()
    {
        if (_hpDone || _health == null) return;
        _hpDone = true;
        FusionShared.SetHealthCurrent(_health, _health.health);
    }
}

/// <summary>Harmony prefix/postfix on EnemyValuableThrower.Throw. The prefix captures the PhysGrabObject about to be thrown
/// (private valuableTarget field read via reflection in CaptureProjectile); the postfix arms the Railgun boost on it.</summary>
[HarmonyLib.HarmonyPatch(typeof(EnemyValuableThrower), "Throw")]
internal static class EnemyValuableThrower_Throw_RailgunPatch
{
    /// <summary>
    /// The target is read before Throw runs and passed to the postfix through Harmony's __state.
    /// </summary>
    private static void Prefix(EnemyValuableThrower __instance, ref PhysGrabObject __state)
    {
        __state = RailgunFusion.CaptureProjectile(__instance);
    }

    private static void Postfix(EnemyValuableThrower __instance, PhysGrabObject __state)
    {
        // Only throwers that carry a RailgunFusion are affected; any other EnemyValuableThrower is
        // left alone.
        __instance.GetComponent<RailgunFusion>()?.ArmProjectile(__state);
    }
}

/// <summary>Charge visual on a thrown projectile: TrailRenderer + point Light attached to the object's transform and removed after the configured charge duration.</summary>
public class RailgunProjectileVisual : MonoBehaviour
{
    private GameObject _effect;
    private Material _material;
    private float _remaining;

    public static void Attach(PhysGrabObject projectile, float seconds, Color color)
    {
        if (projectile == null) return;
        // Reuses an existing visual if there is one, so repeated attaches extend the time instead
        // of adding a second trail.
        var visual = projectile.GetComponent<RailgunProjectileVisual>() ?? projectile.gameObject.AddComponent<RailgunProjectileVisual>();
        visual.Initialize(seconds, color);
    }

    private void Initialize(float seconds, Color color)
    {
        // The remaining time only grows; a shorter call never cuts a longer charge.
        _remaining = Mathf.Max(_remaining, seconds);
        if (_effect != null) return;
        _effect = new GameObject("LorratoRailgunCharge");
        _effect.transform.SetParent(transform, false);
        _effect.transform.localPosition = Vector3.zero;
        var light = _effect.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = color;
        light.range = 3.5f;
        light.intensity = 7f;
        light.shadows = LightShadows.None;
        var trail = _effect.AddComponent<TrailRenderer>();
        // The trail fades from nearly opaque to fully transparent over 0.45 s.
        trail.time = 0.45f;
        trail.startWidth = 0.14f;
        trail.endWidth = 0.015f;
        trail.startColor = new Color(color.r, color.g, color.b, 0.95f);
        trail.endColor = new Color(color.r, color.g, color.b, 0f);
        trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        trail.receiveShadows = false;
        _material = MutationArt.NewTellMaterial();
        if (_material != null) trail.sharedMaterial = _material;
    }

    private void Update()
    {
        _remaining -= Time.deltaTime;
        // Destroying only this component triggers OnDestroy, which removes the light and trail
        // child and the material.
        if (_remaining <= 0f) Destroy(this);
    }

    private void OnDestroy()
    {
        if (_effect != null) Destroy(_effect);
        if (_material != null) Destroy(_material);
    }
}

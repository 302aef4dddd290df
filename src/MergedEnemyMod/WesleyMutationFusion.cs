/*
 * Drives one mutated enemy's extra attack. Awake finds the enemy's components and, on the master
 * or in singleplayer, scales its health; Initialize must then set the kind, or Update does
 * nothing. On the master, Update waits for the next attack time, picks the nearest player in range
 * and checks the shot, and TriggerAttack turns config values into warning, size, width or force,
 * and damage. WesleyAttackRPC then runs on every client, each spawning its own hazard object into
 * a list capped at four that is cleared when the enemy is interrupted or disabled.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace Lorrato.MergedEnemyMod;

public sealed class WesleyMutationFusion : MonoBehaviour
{
    private WesleyMutationKind _kind;
    private bool _initialized;
    private bool _hpReady;
    private bool _missingViewLogged;
    private Enemy _enemy;
    private EnemyHealth _health;
    private PhysGrabObject _body;
    private PhotonView _view;
    /// <summary>
    /// Time.time at which the next attack may start; every failed or blocked attempt pushes it
    /// later.
    /// </summary>
    private float _nextAttack;
    private float _glowTimer;
    private readonly List<GameObject> _hazards = new();

    /// <summary>
    /// True while the enemy is missing, inactive, despawning or stunned, or while its health's dead
    /// or deadImpulse field, read by name with false as fallback, is set.
    /// </summary>
    private bool Interrupted => _enemy == null || !_enemy.isActiveAndEnabled ||
        _enemy.CurrentState == EnemyState.Despawn || _enemy.IsStunned() ||
        _health != null && (ReworkAccess.Read<bool>(_health, "dead", false) || ReworkAccess.Read<bool>(_health, "deadImpulse", false));

    internal WesleyMutationKind Kind => _kind;
    /// <summary>
    /// Prefers the grabbable body's rigidbody position, then the enemy's center transform, then
    /// this object's own position.
    /// </summary>
    internal Vector3 SourcePosition => _body?.rb is var body && body != null ? body.position : _enemy?.CenterTransform != null ? _enemy.CenterTransform.position : transform.position;
    internal bool CanAttack => isActiveAndEnabled && _initialized && !Interrupted;

    private void Awake()
    {
        _enemy = GetComponentInChildren<Enemy>(true) ?? GetComponentInParent<Enemy>();
        _health = GetComponentInChildren<EnemyHealth>(true) ?? GetComponentInParent<EnemyHealth>();
        _body = GetComponentInChildren<PhysGrabObject>(true) ?? GetComponentInParent<PhysGrabObject>();
        _view = GetComponent<PhotonView>() ?? GetComponentInChildren<PhotonView>(true) ?? GetComponentInParent<PhotonView>();
        // Health is floored at 1; a multiplier of 1.5 turns 100 into 150. Update copies the result
        // into current health once.
        if (SemiFunc.IsMasterClientOrSingleplayer() && _health != null)
            _health.health = Mathf.Max(1, Mathf.RoundToInt(_health.health * Plugin.CurrentHealthMultiplier(_health.health)));
    }

    internal void Initialize(WesleyMutationKind kind)
    {
        _kind = kind;
        _initialized = true;
        if (kind == WesleyMutationKind.Effigy && GetComponent<EffigyAnimationGuard>() == null)
            gameObject.AddComponent<EffigyAnimationGuard>().Initialize();
        if (_view != null)
            _view.RefreshRpcMonoBehaviourCache();
        // Salt ranges from 0 to 2.3: the view ID, or the instance ID if there is none, is combined
        // by xor with (kind value + 1)·397, then taken modulo 24, made positive and multiplied by
        // .1. With view ID 1001 and kind value 0: 1001 xor 397 = 612, remainder 12, salt 1.2.
        var salt = Mathf.Abs(((_view != null && _view.ViewID != 0 ? _view.ViewID : GetInstanceID()) ^ ((int)kind + 1) * 397) % 24) * 0.1f;
        // Sets the first attack delay: Hydroshock waits .8 s plus up to .35, Flashpoint and Effigy
        // 1.2 s plus up to .46, and the rest 3.5 s plus up to 2.3. A salt of 1.2 gives Hydroshock
        // .98 s.
        _nextAttack = Time.time + (kind == WesleyMutationKind.Hydroshock ? 0.8f + salt * 0.15f : kind is WesleyMutationKind.Flashpoint or WesleyMutationKind.Effigy ? 1.2f + salt * 0.2f : 3.5f + salt);
        FusionShared.ApplyMutationGlow(transform, AuraColor(kind));
    }

    private void Update()
    {
        if (!_initialized) return;
        if (!_hpReady)
        {
            _hpReady = true;
            if (SemiFunc.IsMasterClientOrSingleplayer() && _health != null)
                FusionShared.SetHealthCurrent(_health, _health.health);
        }
        _glowTimer -= Time.deltaTime;
        if (_glowTimer <= 0f)
        {
            _glowTimer = 2f;
            FusionShared.ApplyMutationGlow(transform, AuraColor(_kind));
        }
        // Runs on every client before the master check, so each one drops its own hazards; the
        // next attack stays at least 1 s away.
        if (Interrupted)
        {
            ClearHazards();
            _nextAttack = Mathf.Max(_nextAttack, Time.time + 1f);
            return;
        }
        if (!SemiFunc.IsMasterClientOrSingleplayer() || Time.time < _nextAttack) return;
        if (_enemy == null || _enemy.CurrentState == EnemyState.Despawn ||
            _health != null && FusionShared.GetHealthCurrent(_health) <= 0)
        { _nextAttack = Time.time + 1f; return; }
        // In multiplayer the RPC needs a real view ID; without one the attack logs a single
        // warning and retries every 5 s.
        if (SemiFunc.IsMultiplayer() && (_view == null || _view.ViewID == 0))
        {
            if (!_missingViewLogged)
            {
                _missingViewLogged = true;
                Plugin.Log.LogWarning("[Wesley Mutations] Enemy has no usable PhotonView; optional attack disabled to prevent desync.");
            }
            _nextAttack = Time.time + 5f;
            return;
        }
        var origin = SourcePosition;
        // A Hydroshock target must be within the wave's reach: target range 10 and radius 6 give
        // min(10, 6) = 6. Range is at least 4, and the radius stays within 3 to 50.
        float attackRange = _kind == WesleyMutationKind.Hydroshock
            ? Mathf.Min(Mathf.Max(4f, Plugin.WesleyTargetRange.Value),
                Mathf.Clamp(Plugin.HydroshockRadius.Value, 3f, 50f))
            : Mathf.Max(4f, Plugin.WesleyTargetRange.Value);
        var target = FusionShared.NearestPlayer(origin, attackRange);
        if (target == null) { _nextAttack = Time.time + 1f; return; }
        bool frontAttack = _kind == WesleyMutationKind.Hydroshock || _kind == WesleyMutationKind.Flashpoint || _kind == WesleyMutationKind.Effigy;
        // Hydroshock, Flashpoint and Effigy need a clear line from .6 above the origin to the
        // target's chest, ignoring the enemy's own parent; a blocked line retries after .3 s.
        if (frontAttack && !ReworkAccess.Clear(origin + Vector3.up * .6f, ReworkAccess.Chest(target), _enemy?.GetComponentInParent<EnemyParent>()?.transform))
        { _nextAttack = Time.time + .3f; return; }
        // Only one live Effigy hazard at a time; _nextAttack is left unchanged, so the check
        // repeats every frame.
        if (_kind == WesleyMutationKind.Effigy && _hazards.Exists(hazard => hazard != null && hazard.activeInHierarchy))
            return;
        TriggerAttack(target);
        float cooldown = _kind == WesleyMutationKind.Hydroshock ? Mathf.Clamp(Plugin.HydroshockCooldown.Value, 2.5f, 60f) :
            _kind == WesleyMutationKind.Flashpoint ? Mathf.Clamp(Plugin.FlashpointCooldown.Value, 3f, 60f) :
            _kind == WesleyMutationKind.Effigy ? Mathf.Clamp(Plugin.EffigyCooldown.Value, 4f, 60f) :
            Mathf.Max(3f, Plugin.WesleyAttackCooldown.Value);
        // Barrage takes 1.5 s off before the 2.5 s floor: a base of 3 becomes 1.5, is raised to
        // 2.5, and then random jitter of up to 1.5 s is added (.35 for Hydroshock). The cooldown
        // applies even if TriggerAttack sends nothing.
        float barrageReduction = _kind == WesleyMutationKind.Barrage ? -1.5f : 0f;
        _nextAttack = Time.time + Mathf.Max(2.5f, cooldown + barrageReduction) +
            UnityEngine.Random.Range(0f, _kind == WesleyMutationKind.Hydroshock ? .35f : 1.5f);
    }

    private void TriggerAttack(PlayerAvatar target)
    {
        var origin = SourcePosition + Vector3.up * 0.6f;
        Vector3 aim = target.transform.position;
        // Flashpoint and Effigy aim at the target's ground point; if no ground point is found, no
        // attack is sent.
        if ((_kind == WesleyMutationKind.Flashpoint || _kind == WesleyMutationKind.Effigy) &&
            !GroundHazard.TryProject(aim, aim, _enemy?.GetComponentInParent<EnemyParent>()?.transform, out aim))
            return;
        var dir = target.transform.position + Vector3.up * 0.8f - origin;
        // Only Barrage keeps vertical aim; a direction shorter than .1 falls back to this object's
        // forward.
        if (_kind != WesleyMutationKind.Barrage) dir.y = 0f;
        if (dir.sqrMagnitude < .01f) dir = transform.forward;
        dir.Normalize();
        int targetViewId = target.photonView != null ? target.photonView.ViewID : 0;
        // Effigy's warning is at least 4 s and grows with the escape distance: a distance of 10
        // gives 10 / 2 + .5 = 5.5 s.
        float warning = _kind == WesleyMutationKind.Hydroshock ? Mathf.Clamp(Plugin.HydroshockWarning.Value, .45f, 10f) :
            _kind == WesleyMutationKind.Flashpoint ? WesleyFeedbackRules.Warning(_kind, Plugin.FlashpointWarning.Value) :
            _kind == WesleyMutationKind.Effigy ? Mathf.Max(4f,
                Plugin.EffigyWarning.Value,
                Mathf.Max(2f, Plugin.EffigyEscapeDistance.Value) / 2f + .5f) :
            Mathf.Max(.45f, Plugin.WesleyWarningSeconds.Value);
        float extent = _kind == WesleyMutationKind.Hydroshock ? Mathf.Clamp(Plugin.HydroshockRadius.Value, 3f, 50f) :
            _kind == WesleyMutationKind.Flashpoint ? Mathf.Max(1.5f, Plugin.FlashpointRadius.Value) :
            _kind == WesleyMutationKind.Scrambler ? Mathf.Max(3f, Plugin.ScramblerRadius.Value) :
            _kind == WesleyMutationKind.Crossfire ? Mathf.Max(4f, Plugin.CrossfireLength.Value) :
            _kind == WesleyMutationKind.Barrage ? Mathf.Max(6f, Plugin.BarrageLength.Value) :
            Mathf.Max(2f, Plugin.EffigyEscapeDistance.Value);
        float secondary = _kind == WesleyMutationKind.Scrambler ? Mathf.Max(0f, Plugin.ScramblerForce.Value) :
            _kind == WesleyMutationKind.Crossfire ? Mathf.Max(.2f, Plugin.CrossfireHalfWidth.Value) :
            _kind == WesleyMutationKind.Barrage ? Mathf.Max(.15f, Plugin.BarrageHalfWidth.Value) : 0f;
        int damage = _kind == WesleyMutationKind.Hydroshock ? Mathf.Max(0, Plugin.HydroshockDamage.Value) :
            _kind == WesleyMutationKind.Flashpoint ? Mathf.Max(0, Plugin.FlashpointDamage.Value) :
            _kind == WesleyMutationKind.Scrambler ? Mathf.Max(0, Plugin.ScramblerDamage.Value) :
            _kind == WesleyMutationKind.Crossfire ? Mathf.Max(0, Plugin.CrossfireDamage.Value) :
            _kind == WesleyMutationKind.Barrage ? Mathf.Max(0, Plugin.BarrageDamage.Value) :
            Mathf.Max(0, Plugin.EffigyDamage.Value);
        // Hydroshock replaces its origin with the ground point GroundHazard.TryProject finds from
        // the origin and the target, and sends nothing if that fails.
        if (_kind == WesleyMutationKind.Hydroshock &&
            !GroundHazard.TryProject(origin, target.transform.position, _enemy?.GetComponentInParent<EnemyParent>()?.transform, out origin))
            return;
        // RpcTarget.All includes the sender, so the master spawns its own hazard through the same
        // RPC; without multiplayer, the method is called directly with an empty PhotonMessageInfo.
        if (SemiFunc.IsMultiplayer() && _view != null)
            _view.RPC(nameof(WesleyAttackRPC), RpcTarget.All, (int)_kind, origin, aim, dir, targetViewId,
                warning, extent, secondary, damage);
        else
            WesleyAttackRPC((int)_kind, origin, aim, dir, targetViewId, warning, extent, secondary, damage, new PhotonMessageInfo());
    }

    /// <summary>
    /// Starts an Effigy attack on a given player, skipping Update's range and line checks but
    /// keeping the master, CanAttack, cooldown, alive-target and single-hazard rules; the cooldown
    /// set here has no jitter.
    /// </summary>
    internal void WarnNativeVictim(PlayerAvatar target)
    {
        if (_kind != WesleyMutationKind.Effigy || !SemiFunc.IsMasterClientOrSingleplayer() || !CanAttack ||
            Time.time < _nextAttack || !ReworkAccess.Alive(target) ||
            _hazards.Exists(hazard => hazard != null && hazard.activeInHierarchy))
            return;
        TriggerAttack(target);
        _nextAttack = Time.time + Mathf.Clamp(Plugin.EffigyCooldown.Value, 4f, 60f);
    }

    [PunRPC]
    private void WesleyAttackRPC(int kindValue, Vector3 origin, Vector3 target, Vector3 forward, int targetViewId,
        float warning, float extent, float secondary, int damage, PhotonMessageInfo info = default)
    {
        if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(info)) return;
        // The kind must match this enemy's and lie between 0 and 5.
        if (!_initialized || Interrupted || kindValue != (int)_kind || kindValue < 0 ||
            kindValue > 5) return;
        // Destroyed hazards compare equal to null in Unity, so pruning them first means the cap of
        // four counts only live ones.
        _hazards.RemoveAll(item => item == null);
        if (_hazards.Count >= 4) return;
        var hazard = SpawnHazard((WesleyMutationKind)kindValue, origin, target, forward, targetViewId,
            WesleyFeedbackRules.Warning((WesleyMutationKind)kindValue, warning), Mathf.Max(.1f, extent),
            Mathf.Max(0f, secondary), Mathf.Max(0, damage));
        if (hazard != null) _hazards.Add(hazard);
    }

    private GameObject SpawnHazard(WesleyMutationKind kind, Vector3 origin, Vector3 target, Vector3 forward,
        int targetViewId, float warning, float extent, float secondary, int damage)
    {
        // Hazards are new root objects, not children of the enemy. Hydroshock and Barrage start at
        // the origin, Scrambler at its ground projection, and Flashpoint and Crossfire at the aim
        // point; the default branch builds an Effigy from the target's view ID.
        switch (kind)
        {
            case WesleyMutationKind.Hydroshock:
                var shock = new GameObject("LorratoWesleyHydroshock");
                shock.AddComponent<WesleyHydroshockHazard>().Initialize(origin, _enemy, warning, extent, damage);
                return shock;
            case WesleyMutationKind.Flashpoint:
                var flash = new GameObject("LorratoWesleyFlashpoint");
                flash.AddComponent<WesleyFlashpointHazard>().Initialize(target, _enemy, warning, extent, damage);
                return flash;
            case WesleyMutationKind.Scrambler:
                var scramble = new GameObject("LorratoWesleyScrambler");
                scramble.AddComponent<WesleyScramblerHazard>().Initialize(FusionShared.ProjectToGround(origin), _enemy, warning, extent, secondary, damage);
                return scramble;
            case WesleyMutationKind.Crossfire:
                var cross = new GameObject("LorratoWesleyCrossfire");
                cross.AddComponent<WesleyCrossfireHazard>().Initialize(target, forward, _enemy, warning, extent, secondary, damage);
                return cross;
            case WesleyMutationKind.Barrage:
                var barrage = new GameObject("LorratoWesleyBarrage");
                barrage.AddComponent<WesleyBarrageHazard>().Initialize(origin, forward, _enemy, warning, extent, secondary, damage);
                return barrage;
            default:
                var effigy = new GameObject("LorratoWesleyEffigy");
                effigy.AddComponent<WesleyEffigyHazard>().Initialize(targetViewId, target, _enemy, warning, extent, damage);
                return effigy;
        }
    }

    private void ClearHazards()
    {
        // Hiding first removes hazards this frame, because Destroy only takes effect at the end of
        // the frame.
        foreach (var hazard in _hazards)
            if (hazard != null) { hazard.SetActive(false); Destroy(hazard); }
        _hazards.Clear();
    }

    private void OnDisable() => ClearHazards();

    /// <summary>
    /// The default color covers Effigy and any other kind value.
    /// </summary>
    internal static Color AuraColor(WesleyMutationKind kind) => kind switch
    {
        WesleyMutationKind.Hydroshock => new Color(.05f, .7f, 1f),
        WesleyMutationKind.Flashpoint => new Color(1f, .28f, .02f),
        WesleyMutationKind.Scrambler => new Color(.25f, 1f, .35f),
        WesleyMutationKind.Crossfire => new Color(1f, .05f, .2f),
        WesleyMutationKind.Barrage => new Color(1f, .78f, .08f),
        _ => new Color(.8f, .15f, 1f),
    };
}

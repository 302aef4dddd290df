/*
 * Once Elsa enters an engaged small state, runs a countdown of ElsaCountdownSeconds and shows a
 * warning ring in its last second. On the host it also keeps her in AggroSmall with her nav agent
 * disabled. At zero the host sends a player-only blast at the ground under her centre and switches
 * her to Despawn. The countdown is cancelled while she is big and goes off once per engagement,
 * re-arming only after she leaves the engaged states. Clients run the same countdown for the ring,
 * but only the host acts. Private EnemyElsa and Enemy members are reached by reflection and cached
 * in static fields.
 */
using System;
using System.Reflection;
using Photon.Pun;
using UnityEngine;

namespace Lorrato.MergedEnemyMod;

public class ElsaFusion : MonoBehaviour
{
    internal static readonly Color AuraColor = new(0.6f, 0.9f, 1f);

    /// <summary>
    /// Reflection lookups are cached statically, so each is done once for all instances.
    /// </summary>
    private static MethodInfo _updateStateMethod;
    private static MethodInfo _isBigMethod;

    private EnemyElsa _elsa;
    private Enemy _enemy;
    private EnemyHealth _health;
    private PhotonView _pv;
    private bool _hpDone;
    private float _glowTimer;
    /// <summary>
    /// _counting means a countdown is running; _done means the blast already fired for the current
    /// engagement.
    /// </summary>
    private bool _counting, _done;
    private float _countdown;
    private bool _finalRingShown;

    private static PropertyInfo _navAgentProp;
    private static FieldInfo _navAgentField;
    private static MethodInfo _navDisableMethod;

    private void Awake()
    {
        _elsa = GetComponent<EnemyElsa>();
        _enemy = _elsa != null ? _elsa.enemy : GetComponent<Enemy>();
        _health = GetComponentInParent<EnemyHealth>() ?? GetComponentInChildren<EnemyHealth>();
        _pv = GetComponent<PhotonView>();

        if (SemiFunc.IsMasterClientOrSingleplayer() && _health != null)
            _health.health = Mathf.Max(1, Mathf.RoundToInt(_health.health * Plugin.CurrentHealthMultiplier(_health.health)));

        FusionShared.ApplyMutationGlow(transform, AuraColor);
    }

    private void Update()
    {
        _glowTimer -= Time.deltaTime;
        if (_glowTimer <= 0f)
        {
            _glowTimer = 2f;
            FusionShared.ApplyMutationGlow(transform, AuraColor);
        }

        if (_elsa == null)
            return;

        // While Elsa is big the countdown is off until she is small again.
        if (IsBig(_elsa))
        {
            // Being big clears the countdown, the once-per-engagement flag and the ring flag.
            _counting = false;
            _done = false;
            _finalRingShown = false;
            return;
        }

        // Re-arm once she is no longer engaged.
        if (!_counting && !IsEngagedSmall(_elsa.currentState))
            _done = false;

        // Goes off once per engagement.
        if (_done)
            return;

        // Despawn counts as engaged, so after the blast sets Despawn, the countdown does not
        // re-arm on the host.
        bool smallAggroed = IsEngagedSmall(_elsa.currentState);
        if (!_counting && smallAggroed)
        {
            _counting = true;
            // For example, a setting of 5 takes about 300 frames at 60 frames per second.
            _countdown = Plugin.ElsaCountdownSeconds.Value;
            _finalRingShown = false;
        }

        if (!_counting)
            return;

        _countdown -= Time.deltaTime;

        // The ring shows once, in the final second. A countdown set at 1 or less shows it on the
        // first frame; one at 0 or less never does.
        if (!_finalRingShown && _countdown > 0f && _countdown <= 1f)
        {
            _finalRingShown = true;
            // Ring radius is 1.35 times the blast size, at least 0.25, and it lasts for the
            // remaining countdown, at least 0.1 seconds.
            FusionShared.SpawnWarningRing(
                FusionShared.ProjectToGround(transform.position),
                AuraColor,
                0.15f,
                Mathf.Max(0.25f, Plugin.ElsaTransformBlastSize.Value * 1.35f),
                Mathf.Max(0.1f, _countdown));
        }

        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            EnsureHpDoubled();

            // Keep Elsa frozen in AggroSmall while the countdown runs,
            // so she stays still instead of wandering off.
            FreezeAgent(_elsa.enemy);
            // State is forced back every host frame while counting, so other state changes are
            // undone until the blast.
            if (_elsa.currentState != EnemyElsa.State.AggroSmall)
                InvokeUpdateState(_elsa, EnemyElsa.State.AggroSmall);

            if (_countdown <= 0f)
            {
                _done = true;
                // Clearing _counting while _done stays set keeps the countdown from restarting
                // until she leaves the engaged states.
                _counting = false;

                SendTransformBlast();
                InvokeUpdateState(_elsa, EnemyElsa.State.Despawn);
            }
        }
        else if (_countdown <= 0f)
        {
            // Clients only stop their countdown; the blast and the state change come from the
            // host.
            _counting = false;
        }
    }

    private void SendTransformBlast()
    {
        // Uses the enemy's centre transform when there is one, then projects it to the ground.
        Vector3 position = _enemy != null && _enemy.CenterTransform != null
            ? _enemy.CenterTransform.position
            : transform.position;
        position = FusionShared.ProjectToGround(position);

        if (SemiFunc.IsMultiplayer() && _pv != null)
            _pv.RPC(nameof(FenrirTransformBlastRPC), RpcTarget.All, position);
        else
            FenrirTransformBlastRPC(position);
    }

    [PunRPC]
    private void FenrirTransformBlastRPC(Vector3 position, PhotonMessageInfo info = default)
    {
        if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(info))
            return;

        // Size is at least 0.1 and damage at least 0; the explosion is given the enemy as its
        // source.
        FusionShared.ExplodePlayerOnly(
            position,
            Mathf.Max(0.1f, Plugin.ElsaTransformBlastSize.Value),
            Mathf.Max(0, Plugin.ElsaTransformBlastDamage.Value),
            2.3f,
            _enemy);
    }

    private void EnsureHpDoubled()
    {
        // Runs once, on the first host frame of a countdown, passing the already-scaled health to
        // SetHealthCurrent.
        if (_hpDone) return;
        if (_health == null) return;
        _hpDone = true;
        FusionShared.SetHealthCurrent(_health, _health.health);
    }

    private static bool IsEngagedSmall(EnemyElsa.State s) =>
        s == EnemyElsa.State.AggroSmall || s == EnemyElsa.State.Pursue
        || s == EnemyElsa.State.SmallToBig || s == EnemyElsa.State.Transform
        || s == EnemyElsa.State.Despawn;

    private static bool IsBig(EnemyElsa elsa)
    {
        try
        {
            if (_isBigMethod == null)
                _isBigMethod = typeof(EnemyElsa).GetMethod("IsBig",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // A null result from the invoke counts as not big; any reflection failure also returns
            // false.
            return _isBigMethod != null && (bool)(_isBigMethod.Invoke(elsa, null) ?? false);
        }
        catch { return false; }
    }

    // Stop the Enemy's NavMeshAgent: look up the NavMeshAgent property first,
    // then a field of the same name.
    private static void FreezeAgent(Enemy enemy)
    {
        try
        {
            if (enemy == null) return;

            object agent = null;
            if (_navAgentProp == null)
                _navAgentProp = typeof(Enemy).GetProperty("NavMeshAgent",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (_navAgentProp != null) agent = _navAgentProp.GetValue(enemy);

            if (agent == null)
            {
                if (_navAgentField == null)
                    _navAgentField = typeof(Enemy).GetField("NavMeshAgent",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                agent = _navAgentField?.GetValue(enemy);
            }

            if (agent == null) return;

            if (_navDisableMethod == null)
                _navDisableMethod = agent.GetType().GetMethod("Disable", new[] { typeof(float) });
            // Disables for 0.3 seconds; the host calls this every frame while counting, so the
            // agent stays stopped.
            _navDisableMethod?.Invoke(agent, new object[] { 0.3f });
        }
        catch { }
    }

    private static void InvokeUpdateState(EnemyElsa elsa, EnemyElsa.State state)
    {
        try
        {
            if (_updateStateMethod == null)
                _updateStateMethod = typeof(EnemyElsa).GetMethod("UpdateState",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            _updateStateMethod?.Invoke(elsa, new object[] { state });
        }
        catch (Exception e)
        {
            // Unlike the other reflection helpers, a failed state change is logged, not silently
            // ignored.
            Plugin.Log.LogError($"[Elsa] UpdateState error: {e}");
        }
    }
}

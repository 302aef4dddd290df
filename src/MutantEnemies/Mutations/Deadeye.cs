/*
 * Gives the Huntsman enemy a ricochet variant. Its native shot RPC is replaced by a local replay
 * of the shot's visuals and sound, after which the host launches a ricochet shot through a lazily
 * created DeadeyeField. If the hunter dies without having fired in its current life, one shot is
 * queued from the gun tip. A spawn postfix resets the per-life state when the hunter respawns
 * idle.
 */
using HarmonyLib;
using Lorrato.MutantEnemies.Core;
using Photon.Pun;
using UnityEngine;

namespace Lorrato.MutantEnemies.Mutations;

public sealed class Deadeye : Mutation
{
    private EnemyHunter _hunter;
    private EnemyRigidbody _body;
    private DeadeyeField _field;
    private bool _fired;
    private bool _deathHandled;
    private Vector3 _lastFoot;
    private float _walked;
    private double _dropAfter;

    internal const bool DropsMines = false;
    public override string MutationName => "Ricochet";
    protected override Color? AuraColor => new Color32(173, 110, 68, 255);

    internal DeadeyeField Field => _field;
    internal bool FiredThisLife => _fired;
    internal EnemyHunter Controller => _hunter;

    /// <summary>
    /// Throws when the hunter, its rigidbody or its health is missing, so the mutation never runs
    /// without them.
    /// </summary>
    protected override void Setup()
    {
        _hunter = GetComponent<EnemyHunter>();
        _body = Native.Read<EnemyRigidbody>(Native.EnemyBody, Enemy);
        if (_hunter == null || _body == null || Health == null)
            throw new System.InvalidOperationException("The native Huntsman API is unavailable.");
        _lastFoot = _body.transform.position;
        _dropAfter = World.Now + 2d;
        Health.onDeathStart.AddListener(OnDeath);
    }

    /// <summary>
    /// Created on first use and cached until BeginLife clears it.
    /// </summary>
    private DeadeyeField EnsureField() => _field != null ? _field : _field = DeadeyeAssets.Create(_hunter);

    /// <summary>
    /// Clears the fired and death flags and the cached field, so the next shot creates a new field.
    /// </summary>
    internal void BeginLife()
    {
        _fired = _deathHandled = false;
        _field = null;
        _walked = 0f;
        _lastFoot = _body.transform.position;
        _dropAfter = World.Now + 2d;
    }

    /// <summary>
    /// Replays the native shot's visible effects: it hides the hurt collider and tracer line and
    /// plays muzzle particles, sounds and camera shake. It then hands the hit point to Fired.
    /// </summary>
    internal void Shoot(Vector3 hit)
    {
        Guard("native shot presentation", () =>
        {
            _hunter.hurtCollider.gameObject.SetActive(false);
            _hunter.lineRenderer.gameObject.SetActive(false);
            _hunter.shootEffectTransform.SetPositionAndRotation(_hunter.gunTipTransform.position, _hunter.gunTipTransform.rotation);
            foreach (ParticleSystem particle in _hunter.shootEffects) particle.Play();
            _hunter.enemyHunterAlwaysActive.Trigger();
            Light light = _hunter.enemyHunterAlwaysActive.hitLight.GetComponent<Light>();
            if (light != null) light.enabled = false;
            _hunter.soundShoot.Play(_hunter.gunTipTransform.position, 1f, 1f, 1f, 1f);
            _hunter.soundShootGlobal.Play(_hunter.gunTipTransform.position, 1f, 1f, 1f, 1f);
            GameDirector.instance.CameraShake.ShakeDistance(5f, 3f, 15f, _hunter.gunTipTransform.position, 0.5f);
            Fired(hit);
        });
    }

    /// <summary>
    /// Host only. Aims from the gun tip at the hit point, using the barrel's forward when the hit
    /// is within about 0.03 units of the tip; the life counts as fired only when Launch succeeds.
    /// </summary>
    internal void Fired(Vector3 hit)
    {
        if (!Host || !Active) return;
        Guard("visible ricochet shot", () =>
        {
            Vector3 origin = _hunter.gunTipTransform.position;
            Vector3 direction = hit - origin;
            if (direction.sqrMagnitude < .001f) direction = _hunter.gunTipTransform.forward;
            if (EnsureField().Launch(origin, direction.normalized, false)) _fired = true;
        });
    }

    /// <summary>
    /// Runs once per life, host only, and queues a shot only if none was fired.
    /// </summary>
    private void OnDeath()
    {
        if (!Host || _deathHandled || Faulted) return;
        _deathHandled = true;
        Guard("unfired death discharge", () => { if (!_fired) EnsureField().QueueDeathShot(_hunter.gunTipTransform.position, _hunter.gunTipTransform.forward); });
    }

    protected override void Tick()
    {
        if (!Host) return;
        // This variant is deliberately not a lawful mine-laying hunter; do not observe native stride placement.
    }

    /// <summary>
    /// Restarts stride tracking from the body's current position.
    /// </summary>
    protected override void Interrupted()
    {
        _walked = 0f;
        if (_body != null) _lastFoot = _body.transform.position;
    }

    /// <summary>
    /// Removes the death listener added in Setup.
    /// </summary>
    private void OnDestroy()
    {
        if (Health != null) Health.onDeathStart.RemoveListener(OnDeath);
    }

    protected override void OnEvent(in MutationEvent e)
    {
    }
}

[HarmonyPatch(typeof(EnemyHunter), "ShootRPC")]
internal static class DeadeyeVisibleShotPatch
{
    /// <summary>
    /// Returning false skips the native ShootRPC. Hunters without the mutation, or with a faulted
    /// one, run the original. In multiplayer, calls that MasterOnlyRPC rejects are dropped
    /// entirely.
    /// </summary>
    private static bool Prefix(EnemyHunter __instance, Vector3 _hitPosition, PhotonMessageInfo _info)
    {
        Deadeye mutation = __instance.GetComponent<Deadeye>();
        if (mutation == null || mutation.Faulted) return true;
        if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(_info)) return false;
        mutation.Shoot(_hitPosition);
        return false;
    }
}

[HarmonyPatch(typeof(EnemyHunter), "OnSpawn")]
internal static class DeadeyeLifePatch
{
    /// <summary>
    /// Only a spawn into the Idle state resets the per-life state.
    /// </summary>
    private static void Postfix(EnemyHunter __instance)
    {
        if (__instance.currentState == EnemyHunter.State.Idle)
            __instance.GetComponent<Deadeye>()?.BeginLife();
    }
}

/*
 * On the master client or in singleplayer, watches the slow-mouth enemy's state. Each change into
 * Chase or Attack infects nearby valuables, and at most once every three seconds it also spawns a
 * spore cloud on the ground below the enemy. In multiplayer both go out as RPCs to all clients.
 * The handlers drop calls that SemiFunc.MasterOnlyRPC rejects. Each instance keeps at most three
 * clouds. An infected valuable gets a pulsing light; the first time it goes from not grabbed to
 * grabbed, it triggers a player-only explosion, hurts players nearby, pushes the local player away
 * and removes itself.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace Lorrato.MergedEnemyMod;

public class ContagionFusion : MonoBehaviour
{
    internal static readonly Color AuraColor = new(0.2f, 1f, 0.12f);

    private EnemySlowMouth _mouth;
    /// <summary>
    /// Clouds this instance has spawned, oldest first.
    /// </summary>
    private readonly List<ContagionSporeCloud> _clouds = new();
    private float _nextCloudTime;
    private Enemy _enemy;
    private EnemyHealth _health;
    private PhotonView _pv;
    private EnemySlowMouth.State _previousState;
    private bool _stateReady, _hpDone;
    private float _glowTimer;

    private void Awake()
    {
        _mouth = GetComponent<EnemySlowMouth>();
        _enemy = GetComponent<Enemy>() ?? GetComponentInParent<Enemy>();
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

        if (!SemiFunc.IsMasterClientOrSingleplayer() || _mouth == null)
            return;

        EnsureHealth();

        EnemySlowMouth.State state = _mouth.currentState;
        // The first host frame only records the state, so an enemy that starts in Chase is not
        // treated as changing into it.
        if (!_stateReady)
        {
            _previousState = state;
            _stateReady = true;
            return;
        }

        if (state != _previousState)
        {
            // Only a change of state counts, so Chase followed by Attack infects loot twice.
            if (state == EnemySlowMouth.State.Chase || state == EnemySlowMouth.State.Attack)
            {
                InfectNearbyLoot();
                if (Time.time >= _nextCloudTime)
                {
                    // The three-second cooldown limits clouds only; loot infection is not
                    // throttled.
                    _nextCloudTime = Time.time + 3f;
                    Vector3 center = FusionShared.ProjectToGround(transform.position);
                    // The RPC reaches this client too; in singleplayer the handler is called
                    // directly with a default info.
                    if (SemiFunc.IsMultiplayer() && _pv != null)
                        _pv.RPC(nameof(SporeCloudRPC), RpcTarget.All, center);
                    else
                        SporeCloudRPC(center);
                }
            }

            _previousState = state;
        }
    }

    [PunRPC]
    private void SporeCloudRPC(Vector3 center, PhotonMessageInfo info = default)
    {
        if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(info))
            return;

        // Destroyed clouds are dropped first so the cap counts only live ones; with three live
        // clouds, a fourth destroys the oldest.
        _clouds.RemoveAll(cloud => cloud == null);
        if (_clouds.Count >= 3)
        {
            Destroy(_clouds[0].gameObject);
            _clouds.RemoveAt(0);
        }

        var cloud = new GameObject("LorratoContagionSporeCloud").AddComponent<ContagionSporeCloud>();
        // Settings are clamped: radius 0.5 to 20, lifetime 1 to 60 seconds, exposure at least 0.25
        // seconds, damage at least 0.
        cloud.Initialize(
            center,
            _enemy,
            Mathf.Clamp(Plugin.ContagionCloudRadius.Value, 0.5f, 20f),
            Mathf.Clamp(Plugin.ContagionCloudLifetime.Value, 1f, 60f),
            Mathf.Max(0.25f, Plugin.ContagionExposureSeconds.Value),
            Mathf.Max(0, Plugin.ContagionTrapDamage.Value));
        _clouds.Add(cloud);
    }

    private void OnDisable()
    {
        foreach (ContagionSporeCloud cloud in _clouds)
            if (cloud != null)
                Destroy(cloud.gameObject);
        _clouds.Clear();
        // Clearing these makes a re-enabled instance record its state afresh, with no cloud
        // cooldown pending.
        _stateReady = false;
        _nextCloudTime = 0f;
    }

    private void InfectNearbyLoot()
    {
        // The limit of 1 to 12 is used up only by objects actually infected or sent by RPC.
        int remaining = Mathf.Clamp(Plugin.ContagionInfectCount.Value, 1, 12);
        foreach (PhysGrabObject obj in FusionShared.PhysObjectsInRadius(
                     transform.position,
                     Mathf.Max(1f, Plugin.ContagionInfectRadius.Value)))
        {
            if (remaining <= 0)
                break;
            // Skips objects with no ValuableObject parent and objects already infected.
            if (obj == null || obj.GetComponentInParent<ValuableObject>() == null || obj.GetComponent<ContagionValuable>() != null)
                continue;

            PhotonView view = obj.GetComponent<PhotonView>() ?? obj.GetComponentInParent<PhotonView>();
            if (SemiFunc.IsMultiplayer())
            {
                // Objects with no network view ID are skipped without using up the limit.
                if (_pv == null || view == null || view.ViewID == 0) continue;
                _pv.RPC(nameof(InfectValuableRPC), RpcTarget.All, view.ViewID);
            }
            else
            {
                AddInfection(obj);
            }

            remaining--;
        }
    }

    [PunRPC]
    private void InfectValuableRPC(int viewId, PhotonMessageInfo info = default)
    {
        if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(info))
            return;
        try
        {
            PhotonView view = PhotonView.Find(viewId);
            // Resolves the view to a PhysGrabObject on it or its children; any exception is
            // swallowed so one bad ID cannot break the handler.
            PhysGrabObject obj = view == null ? null : view.GetComponent<PhysGrabObject>() ?? view.GetComponentInChildren<PhysGrabObject>();
            if (obj != null)
                AddInfection(obj);
        }
        catch
        {
        }
    }

    private void AddInfection(PhysGrabObject obj)
    {
        // Guards against infecting the same object twice on a client.
        if (obj.GetComponent<ContagionValuable>() != null)
            return;
        obj.gameObject.AddComponent<ContagionValuable>().Initialize(obj, _enemy);
    }

    private void EnsureHealth()
    {
        if (_hpDone) return;
        if (_health == null) return;
        _hpDone = true;
        FusionShared.SetHealthCurrent(_health, _health.health);
    }
}

public class ContagionValuable : MonoBehaviour
{
    private PhysGrabObject _object;
    private Enemy _source;
    private Light _light;
    private bool _wasGrabbed, _spent;

    public void Initialize(PhysGrabObject obj, Enemy source)
    {
        _object = obj;
        _source = source;
        // Starting from the current grab state means an object already held when infected triggers
        // only after it is released and grabbed again.
        _wasGrabbed = obj.grabbed;

        var lightObject = new GameObject("LorratoContagionInfection");
        lightObject.transform.SetParent(transform, false);
        _light = lightObject.AddComponent<Light>();
        _light.type = LightType.Point;
        _light.color = ContagionFusion.AuraColor;
        _light.range = 2.3f;
        _light.intensity = 5f;
        _light.shadows = LightShadows.None;
    }

    private void Update()
    {
        if (_object == null)
        {
            Destroy(this);
            return;
        }

        if (_light != null)
            _light.intensity = 4f + Mathf.Sin(Time.time * 8f) * 1.5f;

        bool grabbed = _object.grabbed;
        // Fires on the rising edge of grabbed, and only once because _spent stays set.
        if (!_spent && grabbed && !_wasGrabbed)
            TriggerTrap();
        _wasGrabbed = grabbed;
    }

    private void TriggerTrap()
    {
        _spent = true;
        Vector3 position = transform.position;
        float size = Mathf.Max(0.2f, Plugin.ContagionTrapSize.Value);
        // The explosion is given zero damage; damage comes from HurtOwnedPlayer below.
        FusionShared.ExplodePlayerOnly(position, size, 0, 1.4f, _source);

        // Hit radius is 2.7 times the trap size; a size of 1 reaches 2.7 units.
        float radius = size * 2.7f;
        foreach (PlayerAvatar player in FusionShared.PlayersInRadius(position, radius))
        {
            FusionShared.HurtOwnedPlayer(player, Mathf.Max(0, Plugin.ContagionTrapDamage.Value), position, _source);
            if (FusionShared.IsLocalPlayer(player))
            {
                Vector3 away = player.transform.position - position;
                away.y = 0f;
                // The push is horizontal away from the trap plus 3 upward; a player standing right
                // on the trap gets 8 straight up.
                try { player.ForceImpulse((away.sqrMagnitude > 0.01f ? away.normalized : Vector3.up) * 5f + Vector3.up * 3f); }
                catch { }
            }
        }
        // Removing the component runs OnDestroy, which deletes the infection light.
        Destroy(this);
    }

    private void OnDestroy()
    {
        if (_light != null) Destroy(_light.gameObject);
    }
}

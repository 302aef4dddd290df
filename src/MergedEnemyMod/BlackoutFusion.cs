/*
 * While the robe enemy is in a chase, hide or attack state, dims nearby non-directional lights. On
 * the master client or in singleplayer it also raises its NavMeshAgent speed and acceleration. In
 * any other state it puts both back. All instances share a static table holding each dimmed
 * light's intensity before its first dimming and the instance IDs dimming it, so a light is
 * restored only when its last owner lets go. Each instance rebuilds its own owned set on a timer.
 * Health is scaled once in Awake on the host and passed to FusionShared.SetHealthCurrent on the
 * first host Update.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace Lorrato.MergedEnemyMod;

public class BlackoutFusion : MonoBehaviour
{
    internal static readonly Color AuraColor = new(0.22f, 0.02f, 0.4f);

    private EnemyRobe _robe;
    private Enemy _enemy;
    private EnemyHealth _health;
    private NavMeshAgent _agent;
    /// <summary>
    /// Lights this instance has put its ID on; _nextLights and _staleLights are scratch collections
    /// reused on each refresh.
    /// </summary>
    private readonly HashSet<Light> _ownedLights = new();
    private readonly HashSet<Light> _nextLights = new();
    private readonly List<Light> _staleLights = new();
    /// <summary>
    /// Key in DimmedLight.Owners, so two live fusions never count as the same owner.
    /// </summary>
    private int _ownerId;
    private bool _hpDone, _agentValuesCaptured;
    /// <summary>
    /// _baseSpeed and _baseAcceleration are the agent values captured once and written back
    /// whenever the enemy is not dark.
    /// </summary>
    private float _baseSpeed, _baseAcceleration, _glowTimer, _scanTimer;

    /// <summary>
    /// Static and shared by every instance: each light currently dimmed, mapped to its intensity
    /// before dimming and its owners.
    /// </summary>
    private static readonly Dictionary<Light, DimmedLight> DimmedLights = new();
    private static Light[] _frameLights = Array.Empty<Light>();
    /// <summary>
    /// Frame stamp for _frameLights, so FindObjectsByType runs at most once per frame however many
    /// instances refresh in that frame.
    /// </summary>
    private static int _lightScanFrame = -1;

    private sealed class DimmedLight
    {
        internal readonly float OriginalIntensity;
        internal readonly HashSet<int> Owners = new();

        internal DimmedLight(float originalIntensity)
        {
            OriginalIntensity = originalIntensity;
        }
    }

    private void Awake()
    {
        _robe = GetComponent<EnemyRobe>();
        _enemy = GetComponent<Enemy>() ?? GetComponentInParent<Enemy>();
        _health = GetComponentInParent<EnemyHealth>() ?? GetComponentInChildren<EnemyHealth>();
        _ownerId = GetInstanceID();
        CaptureAgent();
        // Scaled health is rounded and kept at least 1; for example 100 with a multiplier of 1.5
        // becomes 150.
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

        bool dark = _robe != null && IsDarkState(_robe.currentState);
        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            EnsureHealth();
            ApplyPursuitSpeed(dark);
        }

        if (!dark)
        {
            // Leaving the dark states restores owned lights at once instead of waiting for the
            // scan timer.
            ReleaseAllLights();
            return;
        }

        _scanTimer -= Time.deltaTime;
        if (_scanTimer > 0f) return;
        // The configured interval is floored at 0.1 seconds so a zero or negative setting cannot
        // rescan every frame.
        _scanTimer = Mathf.Max(0.1f, Plugin.BlackoutRefreshInterval.Value);
        RefreshLights();
    }

    private void RefreshLights()
    {
        float radius = Mathf.Max(1f, Plugin.BlackoutRadius.Value);
        _nextLights.Clear();
        if (_lightScanFrame != Time.frameCount)
        {
            _frameLights = FindObjectsByType<Light>(FindObjectsSortMode.None);
            _lightScanFrame = Time.frameCount;
        }
        foreach (Light light in _frameLights)
        {
            // Skips disabled and directional lights, mutation aura lights by name, and lights
            // inside this enemy's own hierarchy.
            if (light == null || !light.enabled || light.type == LightType.Directional
                || light.gameObject.name == "LorratoMutationAura" || light.transform.IsChildOf(transform))
                continue;
            if (Vector3.Distance(transform.position, light.transform.position) > radius)
                continue;

            _nextLights.Add(light);
            // Lights already owned are acquired again on each refresh; the owner HashSet keeps one
            // entry per instance and the minimum keeps the intensity from rising.
            AcquireLight(light);
        }

        _staleLights.Clear();
        foreach (Light light in _ownedLights)
        {
            // A destroyed light still reaches ReleaseLight, which uses a reference null check, so
            // its table entry is removed.
            if (light == null) ReleaseLight(light);
            else if (!_nextLights.Contains(light)) _staleLights.Add(light);
        }
        foreach (Light light in _staleLights)
            ReleaseLight(light);
        // The owned set becomes exactly the lights found in this scan.
        _ownedLights.Clear();
        foreach (Light light in _nextLights)
            _ownedLights.Add(light);
        _nextLights.Clear();
        _staleLights.Clear();
    }

    private void CaptureAgent()
    {
        if (_agentValuesCaptured) return;
        _agent ??= FusionShared.GetUnityAgent(_enemy);
        // With no agent found yet, capture is tried again from ApplyPursuitSpeed on every host
        // Update.
        if (_agent == null) return;
        _baseSpeed = _agent.speed;
        _baseAcceleration = _agent.acceleration;
        _agentValuesCaptured = true;
    }

    private void ApplyPursuitSpeed(bool active)
    {
        CaptureAgent();
        if (_agent == null || !_agentValuesCaptured) return;

        if (active)
        {
            // The multiplier is floored at 1 so the blackout never slows the enemy; a base speed
            // of 3 and acceleration of 8 with 1.5 become 4.5 and 12.
            float mult = Mathf.Max(1f, Plugin.BlackoutSpeedMultiplier.Value);
            _agent.speed = Mathf.Max(0.1f, _baseSpeed * mult);
            _agent.acceleration = Mathf.Max(_baseAcceleration, _baseAcceleration * mult);
        }
        else
        {
            _agent.speed = _baseSpeed;
            _agent.acceleration = _baseAcceleration;
        }
    }

    private void AcquireLight(Light light)
    {
        if (!DimmedLights.TryGetValue(light, out DimmedLight dimmed))
        {
            // The original intensity is recorded only when the first instance dims the light, so
            // later owners never store an already-dimmed value.
            dimmed = new DimmedLight(light.intensity);
            DimmedLights[light] = dimmed;
        }
        dimmed.Owners.Add(_ownerId);
        // Example: an original of 2 and a multiplier of 0.2 give a target of 0.4.
        float mult = Mathf.Clamp01(Plugin.BlackoutLightMultiplier.Value);
        // Keep a dimmer bulb dimmer if it is smaller than the blackout target.
        light.intensity = Mathf.Min(light.intensity, dimmed.OriginalIntensity * mult);
    }

    private void ReleaseLight(Light light)
    {
        if (light is null) return;
        if (!DimmedLights.TryGetValue(light, out DimmedLight dimmed)) return;
        dimmed.Owners.Remove(_ownerId);
        // Other instances still dim this light, so its intensity stays lowered.
        if (dimmed.Owners.Count > 0) return;

        // The Unity null check skips writing to a destroyed light, but its entry is still removed.
        if (light != null) light.intensity = dimmed.OriginalIntensity;
        DimmedLights.Remove(light);
    }

    private void ReleaseAllLights()
    {
        if (_ownedLights.Count == 0) return;
        foreach (Light light in _ownedLights)
            ReleaseLight(light);
        _ownedLights.Clear();
        // With no light dimmed by anyone, the cached scan is dropped so it holds no old Light
        // references.
        if (DimmedLights.Count == 0)
        {
            _frameLights = Array.Empty<Light>();
            _lightScanFrame = -1;
        }
    }

    private static bool IsDarkState(EnemyRobe.State state) =>
        state == EnemyRobe.State.Chase || state == EnemyRobe.State.ChaseFar || state == EnemyRobe.State.RunToHide
        || state == EnemyRobe.State.RunToHideFar || state == EnemyRobe.State.RunToHideImmobilized
        || state == EnemyRobe.State.Attack || state == EnemyRobe.State.AttackMulti;

    private void EnsureHealth()
    {
        // Runs once; it is retried only while _health is missing.
        if (_hpDone) return;
        if (_health == null) return;
        _hpDone = true;
        FusionShared.SetHealthCurrent(_health, _health.health);
    }

    private void OnDisable()
    {
        ReleaseAllLights();
        // Writes the captured base values back, if any were captured, so a disabled enemy does not
        // keep the pursuit speed.
        ApplyPursuitSpeed(false);
    }

    private void OnDestroy()
    {
        ReleaseAllLights();
        ApplyPursuitSpeed(false);
    }
}

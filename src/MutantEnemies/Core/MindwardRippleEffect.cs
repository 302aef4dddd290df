/*
 * Plays a short hit effect on the ward shell. The effect has three parts: a spinning disc that
 * grows outward, an optional ricochet streak, and a burst of sparks. Awake builds all three once.
 * Each Play call reuses them: it places the effect on the shell and restarts the streak and
 * sparks. Update then animates the effect for 0.42 s and hands the object back through
 * MindwardArt.ReturnRipple. ResetForPool clears the timer, streak and sparks.
 */
using UnityEngine;

namespace Lorrato.MutantEnemies.Core;

/// <summary>Hit spark on the ward shell (cosmetic only).</summary>
internal sealed class MindwardRippleEffect : MonoBehaviour
{
    /// <summary>
    /// Full lifetime in seconds. Both the disc's growth and the streak's fade are measured as
    /// fractions of it.
    /// </summary>
    private const float Duration = 0.42f;

    private Transform _disc;
    private LineRenderer _ricochetLine;
    private ParticleSystem _sparks;
    private float _age;
    private bool _hasRicochet;

    /// <summary>
    /// All parts are children built here with MindwardArt's shared mesh and materials, so every
    /// Play reuses them without allocating.
    /// </summary>
    private void Awake()
    {
        MindwardArt.Prewarm();
        var discGo = new GameObject("RippleDisc");
        discGo.transform.SetParent(transform, false);
        discGo.AddComponent<MeshFilter>().sharedMesh = MindwardArt.RippleMesh;
        var dr = discGo.AddComponent<MeshRenderer>();
        dr.sharedMaterial = MindwardArt.RippleMaterial;
        dr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        dr.receiveShadows = false;
        dr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
        _disc = discGo.transform;

        var lineGo = new GameObject("RicochetStreak");
        lineGo.transform.SetParent(transform, false);
        _ricochetLine = lineGo.AddComponent<LineRenderer>();
        // World-space points are used because Play writes the streak endpoints as absolute
        // positions from the hit point.
        _ricochetLine.useWorldSpace = true;
        _ricochetLine.positionCount = 2;
        _ricochetLine.sharedMaterial = MindwardArt.RippleMaterial;
        _ricochetLine.startColor = Color.white;
        _ricochetLine.endColor = MindwardArt.RingPersonalColor;
        _ricochetLine.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        _ricochetLine.receiveShadows = false;
        _ricochetLine.enabled = false;

        var sparkGo = new GameObject("DeflectSparks");
        sparkGo.transform.SetParent(transform, false);
        _sparks = sparkGo.AddComponent<ParticleSystem>();
        var main = _sparks.main;
        main.loop = false;
        main.playOnAwake = false;
        main.duration = 0.35f;
        main.startLifetime = 0.28f;
        main.startSpeed = new ParticleSystem.MinMaxCurve(2.2f, 5.2f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.06f, 0.14f);
        main.gravityModifier = 0.15f;
        main.startColor = new ParticleSystem.MinMaxGradient(Color.white, MindwardArt.RingPersonalColor);
        // With the rate at zero and a single burst of 10 at time 0, each Play emits exactly one
        // burst; at most 16 particles exist at once.
        main.maxParticles = 16;
        var emission = _sparks.emission;
        emission.rateOverTime = 0f;
        emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 10) });
        var shape = _sparks.shape;
        shape.shapeType = ParticleSystemShapeType.Hemisphere;
        shape.radius = 0.12f;
        var psr = sparkGo.GetComponent<ParticleSystemRenderer>();
        psr.sharedMaterial = MindwardArt.ParticleMaterial;
        psr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        psr.receiveShadows = false;
    }

    internal void Play(Vector3 hitPoint, Vector3 outwardNormal, bool withRicochet, Vector3 incomingDir)
    {
        _age = 0f;
        // A near-zero normal falls back to world up, so the placement and reflection below still
        // get a usable direction.
        var n = outwardNormal.sqrMagnitude > 0.001f ? outwardNormal.normalized : Vector3.up;
        // The effect is raised 0.02 along the normal off the hit point and oriented with
        // World.SafeLook using that normal.
        transform.SetPositionAndRotation(hitPoint + n * 0.02f, World.SafeLook(n, Vector3.up, Vector3.forward));
        _disc.localScale = Vector3.one * 0.22f;
        if (withRicochet && incomingDir.sqrMagnitude > 0.001f)
        {
            // The incoming direction is mirrored about the shell normal, and the streak is drawn
            // 2.4 units along the result.
            var reflected = Vector3.Reflect(incomingDir.normalized, n).normalized;
            _hasRicochet = true;
            _ricochetLine.enabled = true;
            _ricochetLine.SetPosition(0, hitPoint);
            _ricochetLine.SetPosition(1, hitPoint + reflected * 2.4f);
            _ricochetLine.widthMultiplier = 0.09f;
        }
        else
        {
            _hasRicochet = false;
            _ricochetLine.enabled = false;
        }
        // Stopping with clear before Play restarts the burst from scratch, even if a previous
        // hit's sparks are still alive.
        _sparks.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        _sparks.Play();
    }

    /// <summary>
    /// Clears the timer, the ricochet flag, the streak and the sparks; the disc scale is left for
    /// the next Play to set.
    /// </summary>
    internal void ResetForPool()
    {
        _age = 0f;
        _hasRicochet = false;
        if (_ricochetLine != null) _ricochetLine.enabled = false;
        if (_sparks != null) _sparks.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
    }

    private void Update()
    {
        _age += Time.deltaTime;
        if (_age >= Duration)
        {
            // Returns right after handing back, so this frame never animates an expired effect.
            MindwardArt.ReturnRipple(this);
            return;
        }
        var t = _age / Duration;
        // Quadratic ease-out: fast at first, slowing near the end. At t = 0.5, ease = 0.75, so the
        // disc scale is 0.24 + 0.91 × 0.75 ≈ 0.92.
        var ease = 1f - (1f - t) * (1f - t);
        var s = Mathf.Lerp(0.24f, 1.15f, ease);
        _disc.localScale = Vector3.one * s;
        _disc.localRotation = Quaternion.Euler(0f, 0f, _age * 160f);
        if (_hasRicochet)
        {
            // The streak thins linearly from 0.09 and is hidden once t passes 0.55, which is about
            // 0.23 s into the 0.42 s life.
            var w = Mathf.Lerp(0.09f, 0.004f, t);
            _ricochetLine.widthMultiplier = w;
            if (t > 0.55f) _ricochetLine.enabled = false;
        }
    }
}

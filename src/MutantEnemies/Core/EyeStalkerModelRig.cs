/*
 * Builds and animates the Eye-Stalker's visual rig under an enemy's transform: one socket ring,
 * six hinged iris petals and four orbiting focus lenses, each spawned through EyeStalkerArt.Piece.
 * The constructor lays the parts out, then calls Animate with zero time so every eased value snaps
 * to its target. Each Animate call eases the petal hinge, lens orbit speed, radius and scale
 * toward targets chosen by the dormant, ambushing and stalk inputs. It then writes one emission
 * colour to every collected renderer through a shared property block. After Dispose deactivates
 * and destroys the rig, Animate does nothing.
 */
using UnityEngine;

namespace Lorrato.MutantEnemies.Core;

internal sealed class EyeStalkerModelRig
{
    private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");
    private const int PetalCount = 6;
    private const int LensCount = 4;
    private readonly Transform _root;
    private readonly Transform _socket;
    private readonly Transform[] _petalPivots = new Transform[PetalCount];
    private readonly Transform[] _lensNodes = new Transform[LensCount];
    private readonly System.Collections.Generic.List<Renderer> _renderers = new();
    private readonly MaterialPropertyBlock _block = new();
    /// <summary>
    /// _hingeDeg is the petals' opening angle, from 0 (closed) to 82 (fully open, the ambush
    /// target).
    /// </summary>
    private float _phase, _hingeDeg = 52f, _orbitSpeed = 24f, _orbitAngle;
    private float _lensRadius = 1.06f, _lensScale = 0.95f;
    private bool _attached;

    /// <summary>
    /// For example, a hinge of 41° gives 1 − 41/82 = 0.5.
    /// </summary>
    internal float ClosedRatio => Mathf.Clamp01(1f - _hingeDeg / 82f);
    internal int PetalMeshesCount => _petalPivots.Length;
    internal int LensMeshesCount => _lensNodes.Length;

    internal EyeStalkerModelRig(EnemyCeilingEye eye)
    {
        _root = new GameObject("EyeStalker Rig").transform;
        _root.SetParent(eye.transform, false);
        _root.localPosition = Vector3.zero;
        _root.localRotation = Quaternion.identity;

        _socket = EyeStalkerArt.Piece("SocketRing", _root);
        _socket.localPosition = new Vector3(0f, 0f, -0.02f);
        _socket.localRotation = Quaternion.identity;
        _socket.localScale = Vector3.one;
        RegisterRenderers(_socket.gameObject);

        for (var i = 0; i < PetalCount; i++)
        {
            var angle = i * (Mathf.PI * 2f / PetalCount);
            var pivot = new GameObject("EyeStalker PetalPivot " + i).transform;
            pivot.SetParent(_root, false);
            pivot.localPosition = new Vector3(Mathf.Cos(angle) * 0.78f, Mathf.Sin(angle) * 0.78f, 0.24f);
            // First spins the pivot to its 60° slot around Z, then tilts it by the hinge around
            // its own Y. The hinge therefore acts in each petal's rotated frame.
            pivot.localRotation = Quaternion.Euler(0f, 0f, i * 60f) * Quaternion.Euler(0f, _hingeDeg, 0f);
            var petal = EyeStalkerArt.Piece("IrisPetal", pivot);
            petal.localPosition = Vector3.zero;
            petal.localRotation = Quaternion.identity;
            petal.localScale = Vector3.one;
            RegisterRenderers(petal.gameObject);
            _petalPivots[i] = pivot;
        }

        for (var i = 0; i < LensCount; i++)
        {
            var lens = EyeStalkerArt.Piece("FocusLens", _root);
            var angle = i * (Mathf.PI / 2f);
            lens.localPosition = new Vector3(Mathf.Cos(angle) * _lensRadius, Mathf.Sin(angle) * _lensRadius, 0.78f);
            lens.localRotation = Quaternion.identity;
            lens.localScale = Vector3.one * _lensScale;
            RegisterRenderers(lens.gameObject);
            _lensNodes[i] = lens;
        }

        // _attached starts false, so this activates the root. The dt-0 Animate then snaps to the
        // stalk-0 targets: hinge 46°, orbit speed 24, radius 1.04 and lens scale 0.9.
        ApplyActive(true);
        Animate(0f, false, false, 0f, false);
    }

    private void RegisterRenderers(GameObject go)
    {
        var renderer = go.GetComponent<Renderer>();
        if (renderer != null) _renderers.Add(renderer);
    }

    internal void ApplyActive(bool active)
    {
        // Repeated calls with the same state are ignored.
        if (_attached == active) return;
        _attached = active;
        if (_root != null) _root.gameObject.SetActive(active);
    }

    internal void Animate(float dt, bool dormant, bool ambushing, float stalkNormalized, bool finalExtraction)
    {
        if (!_attached || _root == null) return;
        _phase += dt;

        // Targets are closed when dormant and fully open when ambushing. Otherwise the angle runs
        // 46°–64° with stalk, so stalk 0.5 gives 55°.
        var targetHinge = dormant ? 0f : ambushing ? 82f : Mathf.Lerp(46f, 64f, Mathf.Clamp01(stalkNormalized));
        var hingeRate = ambushing ? 460f : dormant ? 260f : 140f;
        // A non-positive dt adds a step of 1000, which reaches any target at once. The constructor
        // relies on this.
        _hingeDeg = Mathf.MoveTowards(_hingeDeg, targetHinge, dt * hingeRate + (dt <= 0f ? 1000f : 0f));

        // Pulse swings between 0 and 1. Its rate is 11 while ambushing, otherwise 3.2 plus 5 ×
        // stalk, which gives 8.2 at stalk 1.
        var pulse = 0.5f + 0.5f * Mathf.Sin(_phase * (ambushing ? 11f : 3.2f + stalkNormalized * 5f));
        for (var i = 0; i < PetalCount; i++)
        {
            if (_petalPivots[i] == null) continue;
            // Each petal wobbles with its own phase. The wobble is larger while ambushing and
            // absent while dormant.
            var offset = dormant ? 0f : Mathf.Sin(_phase * 2.5f + i * 1.05f) * (ambushing ? 4.5f : 2.2f);
            _petalPivots[i].localRotation = Quaternion.Euler(0f, 0f, i * 60f) * Quaternion.Euler(0f, _hingeDeg + offset, 0f);
        }

        // The orbit angle accumulates current speed × dt. A change in speed therefore alters only
        // the ring's future motion.
        var targetOrbit = ambushing ? 135f : dormant ? 10f : Mathf.Lerp(24f, 88f, stalkNormalized);
        _orbitSpeed = Mathf.MoveTowards(_orbitSpeed, targetOrbit, dt * 180f + (dt <= 0f ? 1000f : 0f));
        var targetRadius = dormant ? 0.94f : ambushing ? 1.28f : Mathf.Lerp(1.04f, 1.16f, stalkNormalized);
        var targetLensScale = dormant ? 0.72f : ambushing ? 1.12f : Mathf.Lerp(0.9f, 1.05f, stalkNormalized);
        _lensRadius = Mathf.MoveTowards(_lensRadius, targetRadius, dt * 0.9f + (dt <= 0f ? 10f : 0f));
        _lensScale = Mathf.MoveTowards(_lensScale, targetLensScale, dt * 1.6f + (dt <= 0f ? 10f : 0f));
        // Wrapping to one turn in radians keeps the angle from growing without bound.
        _orbitAngle = Mathf.Repeat(_orbitAngle + dt * _orbitSpeed * Mathf.Deg2Rad, Mathf.PI * 2f);
        var lensHeight = dormant ? 0.48f : ambushing ? 0.96f : 0.78f;
        for (var i = 0; i < LensCount; i++)
        {
            var lens = _lensNodes[i];
            if (lens == null) continue;
            var angle = _orbitAngle + i * (Mathf.PI / 2f);
            var sway = dormant ? 0f : Mathf.Sin(_phase * 3.8f + i * 1.5f) * 0.055f;
            lens.localPosition = new Vector3(Mathf.Cos(angle) * _lensRadius, Mathf.Sin(angle) * _lensRadius, lensHeight + sway);
            // Turns each lens to its ring angle, then tilts it and spins it about its own Z at 65°
            // per second of phase, offset 90° per lens.
            lens.localRotation = Quaternion.Euler(0f, 0f, angle * Mathf.Rad2Deg)
                * Quaternion.Euler(dormant ? 0f : ambushing ? 16f : 7f, 0f, _phase * 65f + i * 90f);
            lens.localScale = Vector3.one * _lensScale;
        }

        // For example, stalking at 0.8 gives 0.14 + 1.41 × 0.8 ≈ 1.27, plus up to 0.35 from the
        // pulse because stalk is above 0.55.
        var emission = dormant ? 0.05f
            : ambushing ? (finalExtraction ? 2.4f : 1.95f) + 0.55f * pulse
            : Mathf.Lerp(0.14f, 1.55f, stalkNormalized) + (stalkNormalized > 0.55f ? 0.35f * pulse : 0f);
        var emissionColor = finalExtraction && ambushing ? new Color(1f, 0.65f, 0.95f) : Color.white;
        // One block is applied to every renderer and overrides only _EmissionColor, leaving the
        // shared armour material unchanged.
        _block.SetColor(EmissionColorId, emissionColor * emission);
        foreach (var renderer in _renderers)
            if (renderer != null) renderer.SetPropertyBlock(_block);
    }

    internal void Dispose()
    {
        // Clears _attached, so any later Animate call returns early.
        ApplyActive(false);
        if (_root != null) Object.Destroy(_root.gameObject);
        _renderers.Clear();
    }
}

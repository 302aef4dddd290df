using System.Collections.Generic;
using Lorrato.MutantEnemies.Mutations;
using UnityEngine;
using static Lorrato.MutantEnemies.Core.World;

namespace Lorrato.MutantEnemies.Core;

/// <summary>
/// Armour shell drawn over the live Bang head. Pieces are parented to the skull and the
/// upper and lower talk mounts, and the glow, furnace light and embers follow the fight state.
/// </summary>
public sealed class BigBangVisuals : MonoBehaviour
{
    /// <summary>
    /// Cached once so the per-frame SetColor call doesn't look up the property name again.
    /// </summary>
    private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");

    private EnemyBang _bang;
    private Transform _skullAnchor;
    private Transform _upperMount;
    private Transform _lowerMount;
    private Transform _crown;
    private Transform _ram;
    private Transform _reactor;
    private Transform _ringA;
    private Transform _ringB;
    private Transform _mortarL;
    private Transform _mortarR;
    private Transform _jawGuard;
    private Transform _mouthCore;
    private Transform _eyeL;
    private Transform _eyeR;
    /// <summary>
    /// Every piece made by Add lands here. OnDestroy destroys exactly these, and ModelPartCount
    /// counts them.
    /// </summary>
    private readonly List<Transform> _armorParts = new();

    private Vector3 _mortarLBase;
    private Vector3 _mortarRBase;
    private readonly List<Renderer> _glowRenderers = new();
    /// <summary>
    /// One block is shared by all glow renderers. It is cleared and refilled every frame, so it
    /// only ever carries the emission colour.
    /// </summary>
    private readonly MaterialPropertyBlock _block = new();
    private Quaternion _headRest = Quaternion.identity;
    private Quaternion _topRest = Quaternion.identity;
    private Quaternion _botRest = Quaternion.identity;
    private Quaternion _headCurr = Quaternion.identity;
    private Quaternion _topCurr = Quaternion.identity;
    private Quaternion _botCurr = Quaternion.identity;

    private Light _furnaceLight;
    private ParticleSystem _embers;
    private float _recoil;
    private float _spinAngle;
    private float _emberNext;

    internal int ModelPartCount => _armorParts.Count;

    /// <summary>Map a point authored in SKULL-space into mount-space. Skull mounts skip the
    /// cross-transform entirely.</summary>
    private Vector3 ToMount(Transform mount, Vector3 skullLocalPos)
        => ReferenceEquals(mount, _skullAnchor) ? skullLocalPos : mount.InverseTransformPoint(_skullAnchor.TransformPoint(skullLocalPos));

    /// <summary>
    /// Every piece is recorded for cleanup. If it has a renderer, it also gets the per-frame
    /// emission colour, which also overrides any material set on it afterwards.
    /// </summary>
    private Transform Add(string meshName, Transform parent, Vector3 localPos, Quaternion localRot, float scale)
    {
        var piece = BigBangArt.Piece(meshName, parent, null);
        piece.localPosition = localPos;
        piece.localRotation = localRot;
        piece.localScale = Vector3.one * scale;
        _armorParts.Add(piece);
        var renderer = piece.GetComponent<Renderer>();
        if (renderer != null)
        {
            _glowRenderers.Add(renderer);
        }
        return piece;
    }

    // =====================================================================
    // Build: measure the head, then place shell plates around it
    // =====================================================================

    internal void Attach(EnemyBang bang)
    {
        _bang = bang;
        // The fallback chain ends at this transform, so the skull anchor is never null after
        // Attach.
        _skullAnchor = bang.headLookAtSource != null ? bang.headLookAtSource
            : bang.rotationTransform != null ? bang.rotationTransform
            : transform;
        // A missing talk mount falls back to the skull. ToMount then passes points through
        // unchanged, and UpdatePose won't write a talk pose onto it.
        _upperMount = bang.talkTopSource != null ? bang.talkTopSource : _skullAnchor;
        _lowerMount = bang.talkBottomSource != null ? bang.talkBottomSource : _skullAnchor;

        // Rest rotations must be captured before any pose is applied, because every later target
        // is built as rest times an offset.
        _headRest = _skullAnchor.localRotation;
        _headCurr = _headRest;
        _topRest = _upperMount.localRotation;
        _topCurr = _topRest;
        _botRest = _lowerMount.localRotation;
        _botCurr = _botRest;

        // Measure the head in skull-local space and place the plates around that point.
        var bounds = MeasureLocalSkullBounds();
        var center = bounds.center;
        // Uses the wider of x/z, clamped to 0.18–0.55. For example, extents x 0.30 and z 0.25 give
        // half 0.30 and shell 0.606.
        float half = Mathf.Clamp(Mathf.Max(bounds.extents.x, bounds.extents.z), 0.18f, 0.55f);
        float height = Mathf.Clamp(bounds.extents.y, 0.18f, 0.55f);
        float shell = half * 2.02f; // the crown just clears the skull's silhouette

        _crown = Add("BossCrown", _upperMount, ToMount(_upperMount, center + Vector3.up * (height * 0.1f)), Quaternion.identity, shell);
        _ram = Add("RamBrow", _upperMount, ToMount(_upperMount, center + Vector3.up * (height * 0.18f)), Quaternion.identity, shell * 1.03f);
        // Parented straight to the skull, so these positions are already skull-local and skip
        // ToMount.
        _reactor = Add("BackReactor", _skullAnchor, center + Vector3.back * (half * 0.12f), Quaternion.identity, half * 1.9f);
        // Ring positions are in the reactor's local space, so the reactor's scale of half*1.9
        // multiplies both their offset and their size.
        _ringA = Add("CoreRing", _reactor, new Vector3(0f, 0.05f, -0.82f), Quaternion.identity, 0.96f);
        _ringB = Add("CoreRing", _reactor, new Vector3(0f, 0.05f, -0.88f), Quaternion.Euler(0f, 0f, 15f), 1.24f);
        // Stored because UpdatePose rewrites the pod positions every frame as base minus the
        // recoil offset.
        _mortarLBase = center + new Vector3(-half * 1.02f, height * 0.88f, -half * 0.3f);
        _mortarRBase = center + new Vector3(half * 1.02f, height * 0.88f, -half * 0.3f);
        _mortarL = Add("MortarPod", _skullAnchor, _mortarLBase, Quaternion.Euler(-38f, -12f, 0f), half * 1.62f);
        _mortarR = Add("MortarPod", _skullAnchor, _mortarRBase, Quaternion.Euler(-38f, 12f, 0f), half * 1.62f);
        _jawGuard = Add("JawGuard", _lowerMount, ToMount(_lowerMount, center + Vector3.down * (height * 0.1f)), Quaternion.identity, shell * 1.02f);
        _mouthCore = Add("MouthCore", _skullAnchor, center + Vector3.forward * (half * 0.24f) + Vector3.down * (height * 0.1f), Quaternion.identity, half * 1.32f);

        var mouthRenderer = _mouthCore.GetComponent<Renderer>();
        if (mouthRenderer != null)
        {
            mouthRenderer.sharedMaterial = BigBangArt.CoreGlowMaterial;
        }

        _eyeL = Add("EyeEmber", _upperMount, ToMount(_upperMount, center + new Vector3(-half * 0.38f, height * 0.14f, half * 0.92f)), Quaternion.Euler(0f, -14f, 0f), half * 1.72f);
        _eyeR = Add("EyeEmber", _upperMount, ToMount(_upperMount, center + new Vector3(half * 0.38f, height * 0.14f, half * 0.92f)), Quaternion.Euler(0f, 14f, 0f), half * 1.72f);

        BuildEffects(center + Vector3.back * (half * 0.72f));
    }

    /// <summary>
    /// Union every active head renderer's mesh bounds in skull-local space. A fixed fallback box
    /// is used when nothing is found or the result is degenerate.
    /// </summary>
    private Bounds MeasureLocalSkullBounds()
    {
        // Placeholder only. The first transformed corner replaces it, so the origin never leaks
        // into a real measurement.
        var bounds = new Bounds(Vector3.zero, Vector3.one * 0.45f);
        bool found = false;
        Matrix4x4 toSkull = _skullAnchor.worldToLocalMatrix;

        void EncapsulateBounds(Matrix4x4 localToWorld, Bounds localBounds)
        {
            // All 8 corners are mapped, because after rotation any corner of the local box can be
            // the extreme in skull space.
            Matrix4x4 localToSkull = toSkull * localToWorld;
            Vector3 min = localBounds.min;
            Vector3 max = localBounds.max;
            for (int xIndex = 0; xIndex < 2; xIndex++)
            {
                for (int yIndex = 0; yIndex < 2; yIndex++)
                {
                    for (int zIndex = 0; zIndex < 2; zIndex++)
                    {
                        var corner = new Vector3(
                            xIndex == 0 ? min.x : max.x,
                            yIndex == 0 ? min.y : max.y,
                            zIndex == 0 ? min.z : max.z);
                        Vector3 transformed = localToSkull.MultiplyPoint3x4(corner);
                        if (!found)
                        {
                            bounds = new Bounds(transformed, Vector3.zero);
                            found = true;
                        }
                        else
                        {
                            bounds.Encapsulate(transformed);
                        }
                    }
                }
            }
        }

        if (_bang.headObjects != null)
        {
            foreach (var headObject in _bang.headObjects)
            {
                // Inactive head objects are skipped so hidden head variants don't inflate the
                // shell.
                if (headObject == null || !headObject.activeSelf)
                {
                    continue;
                }

                foreach (var renderer in headObject.GetComponentsInChildren<Renderer>(false))
                {
                    if (renderer is MeshRenderer)
                    {
                        var filter = renderer.GetComponent<MeshFilter>();
                        Mesh mesh = filter != null ? filter.sharedMesh : null;
                        if (mesh != null)
                        {
                            EncapsulateBounds(renderer.transform.localToWorldMatrix, mesh.bounds);
                        }
                    }
                    else if (renderer is SkinnedMeshRenderer smr && smr.sharedMesh != null)
                    {
                        // Skinned renderers contribute their renderer-local bounds.
                        EncapsulateBounds(renderer.transform.localToWorldMatrix, smr.localBounds);
                    }
                }
            }
        }

        // This rejects a box whose extents vector is shorter than 0.02. The fallback has extents
        // 0.23/0.24/0.23, which gives half 0.23 and height 0.24.
        if (!found || bounds.extents.sqrMagnitude < 0.0004f)
        {
            return new Bounds(new Vector3(0f, 0.08f, 0f), new Vector3(0.46f, 0.48f, 0.46f));
        }
        return bounds;
    }

    private void BuildEffects(Vector3 reactorPos)
    {
        var lightGo = new GameObject("Big Bang furnace light");
        lightGo.transform.SetParent(_skullAnchor, false);
        lightGo.transform.localPosition = reactorPos + Vector3.up * 0.1f;
        _furnaceLight = lightGo.AddComponent<Light>();
        _furnaceLight.type = LightType.Point;
        _furnaceLight.range = 10f;
        _furnaceLight.intensity = 1.6f;
        _furnaceLight.color = BigBangArt.Phase1Color;
        _furnaceLight.shadows = LightShadows.None;

        var emberGo = new GameObject("Big Bang reactor embers");
        // Parented to the reactor so the embers ride its position. World simulation below lets
        // emitted particles trail behind as the head moves.
        emberGo.transform.SetParent(_reactor != null ? _reactor : _skullAnchor, false);
        emberGo.transform.localPosition = new Vector3(0f, 0.15f, -0.75f);
        _embers = emberGo.AddComponent<ParticleSystem>();
        // The looping default is stopped and cleared at once. With an emission rate of 0,
        // particles come only from the Emit calls in UpdatePose.
        _embers.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = _embers.main;
        main.loop = false;
        main.playOnAwake = false;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.45f, 0.95f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(1.4f, 4.2f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.14f, 0.34f);
        // Negative gravity makes the embers drift upward.
        main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.35f);
        main.startColor = new ParticleSystem.MinMaxGradient(BigBangArt.Phase1Color, BigBangArt.Phase3Color);
        // Caps the burst. At 3 per emit every 0.06 s, up to 0.95 s lifetimes can approach this
        // limit.
        main.maxParticles = 64;
        var emission = _embers.emission;
        emission.rateOverTime = new ParticleSystem.MinMaxCurve(0f);
        var shape = _embers.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 0.65f;
        var particleRenderer = _embers.GetComponent<ParticleSystemRenderer>();
        particleRenderer.sharedMaterial = BigBangArt.EmberParticleMaterial;
        particleRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        particleRenderer.receiveShadows = false;
    }

    /// <summary>
    /// Max keeps a weaker trigger from cutting a stronger recoil short. Decay is 4.5 per second, so
    /// strength 1 clears in about 0.22 s.
    /// </summary>
    internal void TriggerMortarRecoil(float strength = 1f) => _recoil = Mathf.Max(_recoil, strength);

    /// <summary>
    /// Adds the renderer of every active armour part whose renderer is enabled.
    /// </summary>
    internal void CollectRenderers(List<Renderer> destination)
    {
        for (int i = 0; i < _armorParts.Count; i++)
        {
            var part = _armorParts[i];
            if (part == null || !part.gameObject.activeInHierarchy)
            {
                continue;
            }

            var renderer = part.GetComponent<Renderer>();
            if (renderer != null && renderer.enabled)
            {
                destination.Add(renderer);
            }
        }
    }

    // =====================================================================
    // Per-frame choreography.
    // =====================================================================

    internal void UpdatePose(BigBangAction action, int stage, float dt, Vector3 bodyForward, Vector3? lookPoint,
        bool superArmored, bool stunned, bool coreExposed = false)
    {
        if (_bang == null || _skullAnchor == null)
        {
            return;
        }

        float time = Time.time;
        _recoil = Mathf.Max(0f, _recoil - dt * 4.5f);

        // Tell (about 0..1) drives the jaw opening, the mouth breath and the glow. The idle
        // default wobbles between 0.06 and 0.22.
        float tell = action switch
        {
            BigBangAction.HeadbuttTell => 0.92f,
            BigBangAction.Headbutt => 0.12f,
            BigBangAction.RollTell => 0.5f,
            BigBangAction.Roll => 0.65f,
            BigBangAction.SlamTell => 0.4f,
            BigBangAction.Airborne => 0.85f,
            BigBangAction.VolleyTell => 0.35f,
            BigBangAction.Volley => 0.45f,
            BigBangAction.ScatterTell => 0.78f,
            BigBangAction.Scatter => 1f,
            BigBangAction.NovaTell => 0.85f,
            BigBangAction.NovaFire => 1f,
            BigBangAction.PhaseShift => 1f,
            BigBangAction.BigBangTell => 0.9f,
            BigBangAction.Bombardment => 0.75f,
            BigBangAction.BreachTell => 0.55f,
            BigBangAction.BreachLeap => 0.75f,
            BigBangAction.Stunned => 0.4f,
            _ => 0.14f + 0.08f * Mathf.Sin(time * 2.4f),
        };

        // Two bones, opposite pitch: the upper skull and the mandible.
        float pitch = -tell * 26f;
        // At tell 1, the skull pitches -26° and the mandible opens 54°.
        float mandible = tell * 54f;
        var topTarget = _topRest * Quaternion.Euler(pitch, 0f, 0f);
        var botTarget = _botRest * Quaternion.Euler(mandible, 0f, 0f);
        float followSpeed = action == BigBangAction.Headbutt ? 26f : 11f;
        // Frame-rate-independent smoothing. At speed 11 and 60 fps, each frame closes about 17% of
        // the gap.
        _topCurr = Quaternion.Slerp(_topCurr, topTarget, 1f - Mathf.Exp(-dt * followSpeed));
        _botCurr = Quaternion.Slerp(_botCurr, botTarget, 1f - Mathf.Exp(-dt * followSpeed));
        // When a mount is the skull itself, its rotation is owned by the gaze step below.
        if (!ReferenceEquals(_upperMount, _skullAnchor))
        {
            _upperMount.localRotation = _topCurr;
        }
        if (!ReferenceEquals(_lowerMount, _skullAnchor))
        {
            _lowerMount.localRotation = _botCurr;
        }

        // Gaze: turn the skull toward the look point, clamped around its rest pose, then tilt the
        // muzzle per action.
        Vector3 facing = bodyForward;
        if (lookPoint.HasValue)
        {
            Vector3 toTarget = lookPoint.Value - _skullAnchor.position;
            // Look points within 0.5 m are ignored because the direction there is unstable, so the
            // body forward is kept.
            if (toTarget.sqrMagnitude > 0.25f)
            {
                facing = toTarget.normalized;
            }
        }
        float muzzle = action switch
        {
            BigBangAction.HeadbuttTell or BigBangAction.Headbutt => 22f,
            BigBangAction.BigBangTell or BigBangAction.Bombardment or BigBangAction.PhaseShift => -24f,
            BigBangAction.Recover => 14f,
            BigBangAction.Stunned => 18f,
            _ => 0f,
        };
        var gazeWorld = World.SafeLook(facing, Vector3.up, bodyForward);
        // The gaze is computed in world space but written as localRotation, so it is converted
        // into the parent's space first.
        var parentWorld = _skullAnchor.parent != null ? _skullAnchor.parent.rotation : Quaternion.identity;
        var headTarget = Quaternion.Inverse(parentWorld) * gazeWorld;
        // The gaze is clamped to 52° from the rest pose. The muzzle tilt is applied after the
        // clamp, so the total can exceed it.
        headTarget = Quaternion.RotateTowards(_headRest, headTarget, 52f) * Quaternion.Euler(muzzle, 0f, 0f);
        _headCurr = Quaternion.Slerp(_headCurr, headTarget, 1f - Mathf.Exp(-dt * 9f));
        _skullAnchor.localRotation = _headCurr;

        // Furnace spin rate: idle, then hotter with the phase.
        float spinRate = stunned ? 15f
            : action is BigBangAction.Airborne or BigBangAction.Roll or BigBangAction.PhaseShift ? 580f
            : coreExposed ? 420f + 160f * Mathf.Sin(time * 17f)
            : stage >= 2 ? 340f : stage == 1 ? 190f : 75f;
        // Wrapping keeps the angle small, so precision holds over long fights.
        _spinAngle = (_spinAngle + spinRate * dt) % 360f;
        if (_ringA != null)
        {
            _ringA.localRotation = Quaternion.Euler(0f, 0f, _spinAngle);
        }
        if (_ringB != null)
        {
            _ringB.localRotation = Quaternion.Euler(14f * Mathf.Sin(time * 2.1f), 0f, -_spinAngle * 1.35f);
        }

        if (_mortarL != null)
        {
            // Recoil along the mortar's own -forward.
            _mortarL.localPosition = _mortarLBase - _mortarL.localRotation * (Vector3.forward * (0.09f * _recoil));
        }
        if (_mortarR != null)
        {
            _mortarR.localPosition = _mortarRBase - _mortarR.localRotation * (Vector3.forward * (0.09f * _recoil));
        }

        // The mouth core breathes, larger as it charges.
        if (_mouthCore != null)
        {
            // This overrides the scale set in Attach. At tell 0 and stage 0, breath is 0.72±0.14,
            // so the scale is about 0.16–0.24.
            float breath = 0.72f + tell * 0.75f + 0.14f * Mathf.Sin(time * (10f + stage * 6f));
            _mouthCore.localScale = Vector3.one * (0.28f * breath);
            _mouthCore.localRotation = Quaternion.Euler(time * 95f, time * 140f, time * 65f);
        }

        // Live color and glow intensity.
        var color = stunned ? BigBangArt.StunColor
            : superArmored ? Color.Lerp(BigBangArt.Phase3Color, BigBangArt.ArmorColor, 0.5f + 0.5f * Mathf.Sin(time * 14f))
            : coreExposed ? Color.Lerp(BigBangArt.ExposedColor, Color.white, 0.5f + 0.5f * Mathf.Sin(time * 22f))
            : stage >= 2 ? BigBangArt.Phase3Color : stage == 1 ? BigBangArt.Phase2Color : BigBangArt.Phase1Color;
        // While stunned, the glow flickers as a square wave between 0.45 and 0.15.
        float intensity = stunned ? (Mathf.Sin(time * 28f) > 0f ? 0.45f : 0.15f)
            : action is BigBangAction.Airborne or BigBangAction.Roll
                or BigBangAction.BigBangTell or BigBangAction.Bombardment ? 2.2f
            : coreExposed ? 2.6f
            : 0.75f + stage * 0.45f + tell * 0.45f;

        _block.Clear();
        _block.SetColor(EmissionColorId, color * intensity);
        for (int i = 0; i < _glowRenderers.Count; i++)
        {
            var renderer = _glowRenderers[i];
            if (renderer != null)
            {
                renderer.SetPropertyBlock(_block);
            }
        }

        if (_furnaceLight != null)
        {
            _furnaceLight.color = color;
            _furnaceLight.intensity = stunned ? 0.6f : 1.5f + stage * 0.65f + (superArmored ? 1.2f : coreExposed ? 1.4f : 0f);
        }

        // Embers rain from the furnace, faster as it burns hotter.
        if (_embers != null && !stunned && time >= _emberNext)
        {
            // The interval is 0.06 s when exposed, 0.09 s at stage 2+ or armoured, and 0.22 s
            // otherwise. Nothing is emitted while stunned.
            _emberNext = time + (coreExposed ? 0.06f : stage >= 2 || superArmored ? 0.09f : 0.22f);
            var main = _embers.main;
            main.startColor = color;
            _embers.Emit(stage >= 2 || superArmored || coreExposed ? 3 : 1);
        }
    }

    /// <summary>
    /// The pieces are parented to the enemy's bones, not to this object, so they would outlive this
    /// component unless destroyed here.
    /// </summary>
    private void OnDestroy()
    {
        for (int i = 0; i < _armorParts.Count; i++)
        {
            if (_armorParts[i] != null)
            {
                UnityEngine.Object.Destroy(_armorParts[i].gameObject);
            }
        }
        _armorParts.Clear();
    }
}

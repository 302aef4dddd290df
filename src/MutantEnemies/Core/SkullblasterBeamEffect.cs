/*
 * Draws a two-phase beam effect: a charge phase, where a glowing muzzle, spinning rings, plasma
 * arcs and an aim line grow toward a locked target, then a fire phase that draws a layered beam
 * from the mouth to a hit point. Awake builds every child mesh, line, particle system and light
 * once. BeginCharge and BeginFire set the timing and switch which children are visible.
 * RefreshVisuals, run from both Update and LateUpdate, places everything from the time since the
 * phase started and publishes the current endpoints. When firing outlasts its duration the
 * component passes itself to SkullblasterArt.ReturnBeam, and ResetForPool clears the phase state
 * and hides the parts.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace Lorrato.MutantEnemies.Core
{
    /// <summary>
    /// Each instance owns its child visuals; BeginCharge, BeginFire and RefreshVisuals use the
    /// parts Awake creates, so they must run after Awake.
    /// </summary>
    internal sealed class SkullblasterBeamEffect : MonoBehaviour
    {
        /// <summary>
        /// The count also sets the spacing of the rings along the beam: each starts 1/5 of a cycle
        /// after the previous one.
        /// </summary>
        private const int ShockRingCount = 5;
        private const int BeamArcCount = 2;
        private const int ChargeArcCount = 3;
        /// <summary>
        /// Ribbon points are spread evenly with i/(RibbonSegments-1), so the first sits on the
        /// origin and the last on the end point.
        /// </summary>
        private const int RibbonSegments = 28;
        /// <summary>
        /// Distance passed to World.Reach for both the charge aim line and the fired beam.
        /// </summary>
        private const float BeamRange = 22f;
        /// <summary>
        /// The loops read this array's Length, so its size alone decides how many aperture rings
        /// are built and animated.
        /// </summary>
        private readonly Transform[] _chargeRings = new Transform[3];
        private readonly Transform[] _shockRings = new Transform[ShockRingCount];
        private readonly LineRenderer[] _beamArcs = new LineRenderer[BeamArcCount];
        private readonly LineRenderer[] _chargeArcs = new LineRenderer[ChargeArcCount];
        /// <summary>
        /// Shared point buffer for the beam arcs; its length of 16 is also their point count, and
        /// DrawBolt reuses it only when asked for exactly that many points.
        /// </summary>
        private readonly Vector3[] _arcScratch = new Vector3[16];
        /// <summary>
        /// Reused every fire frame so the ribbon positions need no new array.
        /// </summary>
        private readonly Vector3[] _ribbonScratch = new Vector3[RibbonSegments];
        /// <summary>
        /// Separate property blocks let each beam piece scroll its own texture offset without
        /// touching the shared materials.
        /// </summary>
        private readonly MaterialPropertyBlock _streamBlock = new MaterialPropertyBlock();
        private readonly MaterialPropertyBlock _ribbonCoreBlock = new MaterialPropertyBlock();
        private readonly MaterialPropertyBlock _ribbonGlowBlock = new MaterialPropertyBlock();
        /// <summary>
        /// Cached shader id for the tiling and offset vector (x,y tiling, z,w offset) written every
        /// fire frame.
        /// </summary>
        private static readonly int MainTexStId = Shader.PropertyToID("_MainTex_ST");

        private Transform _ownerRoot;
        private Func<Vector3> _mouthAnchor;
        private Transform _muzzleCore;
        private Transform _muzzleCrown;
        private Transform _innerBeam;
        private Transform _streamBeam;
        private Transform _helixA;
        private Transform _helixB;
        private Transform _impactSphere;
        private Transform _impactCrown;
        private Transform _impactScorchRing;
        private Transform _aimReticle;
        private LineRenderer _aimLineOuter;
        private LineRenderer _aimLineCore;
        private LineRenderer _beamCoreRibbon;
        private LineRenderer _beamGlowRibbon;
        private ParticleSystem _muzzleParticles;
        private ParticleSystem _impactParticles;
        private Renderer _streamRenderer;
        private Light _muzzleLight;
        private Light _impactLight;
        /// <summary>
        /// _firing picks which branch RefreshVisuals runs; _phaseStart is read against World.Now,
        /// and _duration is the windup or fire length of the current phase.
        /// </summary>
        private bool _firing;
        private double _phaseStart;
        private float _duration;
        /// <summary>
        /// Only BeginFire sets _lockedStart; _lockedTarget is the aim point in both phases.
        /// </summary>
        private Vector3 _lockedStart;
        private Vector3 _lockedTarget;

        /// <summary>
        /// Reads false after ResetForPool because _duration is zeroed there, while both Begin
        /// methods clamp it to at least 0.1.
        /// </summary>
        internal bool IsCharging => gameObject.activeSelf && !_firing && _duration > 0f;
        internal bool IsFiring => gameObject.activeSelf && _firing;
        /// <summary>
        /// Both endpoints are rewritten on every RefreshVisuals call in either phase, except on the
        /// frame a fired beam expires.
        /// </summary>
        internal Vector3 CurrentStart { get; private set; }
        internal Vector3 CurrentEnd { get; private set; }

        private void Awake()
        {
            // Prewarm runs before any of the art meshes and materials below are read.
            SkullblasterArt.Prewarm();
            _muzzleCore = MakePart("Muzzle core", SkullblasterArt.SphereMesh, SkullblasterArt.CoreMaterial);
            _muzzleCrown = MakePart("Muzzle blast crown", SkullblasterArt.BurstCrownMesh, SkullblasterArt.VfxMeshMaterial);
            for (var i = 0; i < _chargeRings.Length; i++)
                _chargeRings[i] = MakePart("Charge aperture ring " + i, SkullblasterArt.ShockRingMesh, SkullblasterArt.VfxMeshMaterial);
            _innerBeam = MakePart("Beam inner core", SkullblasterArt.CylinderMesh, SkullblasterArt.CoreMaterial);
            _streamBeam = MakePart("Beam plasma stream", SkullblasterArt.StreamCylinderMesh, SkullblasterArt.StreamMaterial);
            // Cached so the stream's property block can be set each frame without a component
            // lookup.
            _streamRenderer = _streamBeam.GetComponent<Renderer>();
            _helixA = MakePart("Beam helix A", SkullblasterArt.HelixMesh, SkullblasterArt.VfxMeshMaterial);
            _helixB = MakePart("Beam helix B", SkullblasterArt.HelixMesh, SkullblasterArt.SheathMaterial);
            _beamCoreRibbon = MakeLine("Beam plasma ribbon core", RibbonSegments, SkullblasterArt.RibbonCoreMaterial);
            // View alignment turns the flat ribbons toward the camera, and Stretch maps the
            // texture once over the whole line so the tiling in _MainTex_ST sets how often it
            // repeats.
            _beamCoreRibbon.alignment = LineAlignment.View;
            _beamCoreRibbon.textureMode = LineTextureMode.Stretch;
            _beamCoreRibbon.numCapVertices = 4;
            _beamGlowRibbon = MakeLine("Beam plasma ribbon glow", RibbonSegments, SkullblasterArt.RibbonGlowMaterial);
            _beamGlowRibbon.alignment = LineAlignment.View;
            _beamGlowRibbon.textureMode = LineTextureMode.Stretch;
            _beamGlowRibbon.numCapVertices = 4;
            for (var i = 0; i < ShockRingCount; i++)
                _shockRings[i] = MakePart("Beam shock ring " + i, SkullblasterArt.ShockRingMesh, SkullblasterArt.VfxMeshMaterial);
            _impactSphere = MakePart("Beam impact flare", SkullblasterArt.SphereMesh, SkullblasterArt.CoreMaterial);
            _impactCrown = MakePart("Beam impact crown", SkullblasterArt.BurstCrownMesh, SkullblasterArt.VfxMeshMaterial);
            _impactScorchRing = MakePart("Beam impact scorch ring", SkullblasterArt.ShockRingMesh, SkullblasterArt.SheathMaterial);
            _aimReticle = MakePart("Aim lock reticle", SkullblasterArt.ShockRingMesh, SkullblasterArt.SheathMaterial);
            _aimLineOuter = MakeLine("Aim lock outer", 2, SkullblasterArt.SheathMaterial);
            _aimLineCore = MakeLine("Aim lock core", 2, SkullblasterArt.LineMaterial);
            for (var i = 0; i < BeamArcCount; i++)
                _beamArcs[i] = MakeLine("Beam plasma arc " + i, _arcScratch.Length, SkullblasterArt.LineMaterial);
            for (var i = 0; i < ChargeArcCount; i++)
                _chargeArcs[i] = MakeLine("Charge plasma arc " + i, 8, SkullblasterArt.SheathMaterial);
            _muzzleParticles = MakeSparkSystem("Muzzle plasma spray", true);
            _impactParticles = MakeSparkSystem("Impact plasma sparks", false);
            var muzzleLightObject = new GameObject("Muzzle light");
            muzzleLightObject.transform.SetParent(transform, false);
            _muzzleLight = muzzleLightObject.AddComponent<Light>();
            _muzzleLight.type = LightType.Point;
            _muzzleLight.color = SkullblasterArt.Cyan;
            _muzzleLight.range = 2.6f;
            _muzzleLight.shadows = LightShadows.None;
            var impactLightObject = new GameObject("Impact light");
            impactLightObject.transform.SetParent(transform, false);
            _impactLight = impactLightObject.AddComponent<Light>();
            _impactLight.type = LightType.Point;
            _impactLight.color = SkullblasterArt.PaleCyan;
            _impactLight.range = 2.8f;
            _impactLight.shadows = LightShadows.None;
            // The impact light starts off; the muzzle light stays enabled and is driven only
            // through its intensity.
            _impactLight.enabled = false;
            // Hides every fire-phase part.
            SetFireObjectsActive(false);
        }

        /// <summary>
        /// Creates a child mesh with shadows, light and reflection probes and motion vectors all
        /// turned off, so the effect adds no shadow or probe work.
        /// </summary>
        private Transform MakePart(string name, Mesh mesh, Material material)
        {
            var obj = new GameObject(name);
            obj.transform.SetParent(transform, false);
            obj.AddComponent<MeshFilter>().sharedMesh = mesh;
            Renderer renderer = obj.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = LightProbeUsage.Off;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            renderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            return obj.transform;
        }

        /// <summary>
        /// Lines are world-space, so their positions are raw world points, and start disabled until
        /// a phase turns them on.
        /// </summary>
        private LineRenderer MakeLine(string name, int count, Material mat)
        {
            var obj = new GameObject(name);
            obj.transform.SetParent(transform, false);
            LineRenderer line = obj.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = count;
            line.sharedMaterial = mat;
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.enabled = false;
            return line;
        }

        /// <summary>
        /// forwardCone picks the muzzle setup (18° cone, speed 7–14, life 0.24 s, 55 per second) or
        /// the impact setup (hemisphere, speed 2.8–7.2, life 0.34 s, 75 per second).
        /// </summary>
        private ParticleSystem MakeSparkSystem(string name, bool forwardCone)
        {
            var obj = new GameObject(name);
            obj.transform.SetParent(transform, false);
            ParticleSystem system = obj.AddComponent<ParticleSystem>();
            var main = system.main;
            main.loop = true;
            // Looping but not played on awake; the fire path calls Play.
            main.playOnAwake = false;
            // World simulation leaves emitted sparks where they spawned while the emitter moves
            // with the beam each frame.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = forwardCone ? 0.24f : 0.34f;
            main.startSpeed = new ParticleSystem.MinMaxCurve(forwardCone ? 7f : 2.8f, forwardCone ? 14f : 7.2f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.06f, 0.16f);
            main.startColor = new ParticleSystem.MinMaxGradient(Color.white, SkullblasterArt.Cyan);
            main.maxParticles = 64;
            var emission = system.emission;
            emission.enabled = true;
            emission.rateOverTime = forwardCone ? 55f : 75f;
            var shape = system.shape;
            shape.enabled = true;
            if (forwardCone)
            {
                shape.shapeType = ParticleSystemShapeType.Cone;
                shape.angle = 18f;
                shape.radius = 0.16f;
            }
            else
            {
                shape.shapeType = ParticleSystemShapeType.Hemisphere;
                shape.radius = 0.22f;
            }
            var sizeOverLife = system.sizeOverLifetime;
            sizeOverLife.enabled = true;
            // Each spark shrinks linearly from full size at birth to zero at death.
            sizeOverLife.size = new ParticleSystem.MinMaxCurve(1f,
                new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f)));
            ParticleSystemRenderer renderer = system.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = SkullblasterArt.ParticleMaterial;
            // Stretch mode draws sparks as streaks along their velocity, lengthened by the scales
            // set below.
            renderer.renderMode = ParticleSystemRenderMode.Stretch;
            renderer.velocityScale = 0.08f;
            renderer.lengthScale = 2.2f;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return system;
        }

        /// <summary>
        /// Toggles only the fire-phase parts; the muzzle core, aim line, reticle, charge rings and
        /// charge arcs are handled by the Begin methods and ResetForPool.
        /// </summary>
        private void SetFireObjectsActive(bool active)
        {
            _innerBeam.gameObject.SetActive(active);
            _streamBeam.gameObject.SetActive(active);
            _beamCoreRibbon.enabled = active;
            _beamGlowRibbon.enabled = active;
            _helixA.gameObject.SetActive(active);
            _helixB.gameObject.SetActive(active);
            _muzzleCrown.gameObject.SetActive(active);
            _impactSphere.gameObject.SetActive(active);
            _impactCrown.gameObject.SetActive(active);
            _impactScorchRing.gameObject.SetActive(active);
            _impactLight.enabled = active;
            for (var i = 0; i < _shockRings.Length; i++)
                _shockRings[i].gameObject.SetActive(active);
            for (var i = 0; i < _beamArcs.Length; i++)
                _beamArcs[i].enabled = active;
            // Turning parts on does not start the particles; callers that enable the beam call
            // Play themselves, while turning off stops emission and clears the live sparks at
            // once.
            if (!active)
            {
                _muzzleParticles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                _impactParticles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
        }

        /// <summary>
        /// Clears the phase state so both IsCharging and IsFiring read false, drops the mouth
        /// anchor and owner references, and hides charge and fire parts alike.
        /// </summary>
        internal void ResetForPool()
        {
            _firing = false;
            _duration = 0f;
            _mouthAnchor = null;
            _ownerRoot = null;
            if (_aimLineOuter != null) _aimLineOuter.enabled = false;
            if (_aimLineCore != null) _aimLineCore.enabled = false;
            if (_aimReticle != null) _aimReticle.gameObject.SetActive(false);
            for (var i = 0; i < _chargeRings.Length; i++)
                if (_chargeRings[i] != null) _chargeRings[i].gameObject.SetActive(false);
            for (var i = 0; i < _chargeArcs.Length; i++)
                if (_chargeArcs[i] != null) _chargeArcs[i].enabled = false;
            if (_muzzleCore != null) _muzzleCore.gameObject.SetActive(false);
            if (_muzzleLight != null) _muzzleLight.intensity = 0f;
            SetFireObjectsActive(false);
        }

        /// <summary>
        /// Starts the windup: startedAt is compared with World.Now to compute age, and the mouth
        /// anchor is stored so the charge visuals follow it each frame.
        /// </summary>
        internal void BeginCharge(Func<Vector3> mouthAnchor, Transform ownerRoot, Vector3 lockedTarget,
            double startedAt, float windup)
        {
            _mouthAnchor = mouthAnchor;
            _ownerRoot = ownerRoot;
            _lockedTarget = lockedTarget;
            _phaseStart = startedAt;
            // Clamped to 0.1 s so the progress ratio always has a positive length.
            _duration = Mathf.Max(0.1f, windup);
            _firing = false;
            _muzzleCore.gameObject.SetActive(true);
            _aimLineOuter.enabled = true;
            _aimLineCore.enabled = true;
            _aimReticle.gameObject.SetActive(true);
            for (var i = 0; i < _chargeRings.Length; i++)
                _chargeRings[i].gameObject.SetActive(true);
            for (var i = 0; i < _chargeArcs.Length; i++)
                _chargeArcs[i].enabled = true;
            // Hides any fire parts left from an earlier beam before the charge is drawn.
            SetFireObjectsActive(false);
            RefreshVisuals();
        }

        /// <summary>
        /// Locks the beam's start and aim point; _mouthAnchor from BeginCharge is kept, so the
        /// drawn origin can still follow the mouth while firing.
        /// </summary>
        internal void BeginFire(Vector3 start, Vector3 end, Transform ownerRoot, double startedAt, float duration)
        {
            _ownerRoot = ownerRoot;
            _lockedStart = start;
            _lockedTarget = end;
            _phaseStart = startedAt;
            _duration = Mathf.Max(0.1f, duration);
            _firing = true;
            _muzzleCore.gameObject.SetActive(true);
            _aimLineOuter.enabled = false;
            _aimLineCore.enabled = false;
            _aimReticle.gameObject.SetActive(false);
            for (var i = 0; i < _chargeRings.Length; i++)
                _chargeRings[i].gameObject.SetActive(false);
            for (var i = 0; i < _chargeArcs.Length; i++)
                _chargeArcs[i].enabled = false;
            SetFireObjectsActive(true);
            // Play is called only when not already playing, so repeated calls do not restart the
            // sprays.
            if (!_muzzleParticles.isPlaying) _muzzleParticles.Play();
            if (!_impactParticles.isPlaying) _impactParticles.Play();
            RefreshVisuals();
        }

        /// <summary>
        /// Refreshing here and again in LateUpdate means positions are recomputed after other
        /// scripts have moved the mouth in the same frame.
        /// </summary>
        private void Update()
        {
            RefreshVisuals();
        }

        private void LateUpdate()
        {
            RefreshVisuals();
        }

        private void RefreshVisuals()
        {
            // Age is held at zero when startedAt is ahead of World.Now, so the phase shows its
            // starting state.
            var age = Mathf.Max(0f, (float)(World.Now - _phaseStart));
            // The 0.05 floor guards the zeroed duration after a reset. Example: age 0.6, duration
            // 1.2 gives progress 0.5.
            var progress = Mathf.Clamp01(age / Mathf.Max(0.05f, _duration));
            if (!_firing)
            {
                // While charging the origin tracks the mouth anchor, falling back to _lockedStart
                // when none is set.
                Vector3 currentOrigin = _mouthAnchor != null ? _mouthAnchor.Invoke() : _lockedStart;
                Vector3 currentAim = _lockedTarget - currentOrigin;
                // A near-zero aim would give no look direction, so straight forward is used
                // instead.
                if (currentAim.sqrMagnitude < 0.001f)
                    currentAim = Vector3.forward;
                Vector3 currentEnd = World.Reach(currentOrigin, currentAim, BeamRange, _ownerRoot);
                CurrentStart = currentOrigin;
                CurrentEnd = currentEnd;
                var currentDirection = currentAim.normalized;
                var currentRotation = Quaternion.LookRotation(currentDirection, Vector3.up);
                // Oscillates between 0.76 and 1.0 to flicker the core.
                var pulse = 0.88f + 0.12f * Mathf.Sin(age * 42f);
                var coreScale = Mathf.Lerp(0.045f, 0.145f, progress) * pulse;
                _muzzleCore.SetPositionAndRotation(currentOrigin, currentRotation);
                _muzzleCore.localScale = Vector3.one * coreScale;
                for (var i = 0; i < _chargeRings.Length; i++)
                {
                    // Rings pull toward the mouth as charge builds: ring 2 sits 0.42 ahead at
                    // progress 0 and 0.294 at progress 1.
                    var distance = 0.14f + i * 0.14f * (1f - progress * 0.45f);
                    // Alternate rings spin in opposite directions, at 320, 480 and 800 degrees per
                    // second, starting 45° apart.
                    var spin = (i % 2 == 0 ? 1f : -1f) * age * (320f + i * 160f) + i * 45f;
                    // The first ring shrinks from 0.24 to 0.13, while the last goes from 0.18 to
                    // 0.17.
                    var scale = Mathf.Lerp(0.24f - i * 0.03f, 0.13f + i * 0.02f, progress);
                    _chargeRings[i].SetPositionAndRotation(currentOrigin + currentDirection * distance,
                        currentRotation * Quaternion.Euler(0f, 0f, spin));
                    _chargeRings[i].localScale = Vector3.one * scale;
                }
                Vector3 chargeAxisA = currentRotation * Vector3.right;
                Vector3 chargeAxisB = currentRotation * Vector3.up;
                for (var i = 0; i < _chargeArcs.Length; i++)
                {
                    var line = _chargeArcs[i];
                    // The three arcs sit 120° apart around the aim axis and circle at 5.5 radians
                    // per second.
                    var phase = age * 5.5f + i * (Mathf.PI * 2f / ChargeArcCount);
                    var offset = chargeAxisA * Mathf.Cos(phase) + chargeAxisB * Mathf.Sin(phase);
                    var chargeFrom = currentOrigin + currentDirection * 0.28f +
                        offset * Mathf.Lerp(0.32f, 0.16f, progress);
                    // Each arc runs from a point 0.28 ahead of the mouth back into it, its radius
                    // closing from 0.32 to 0.16 and its jitter easing by up to 30% as progress
                    // rises.
                    DrawBolt(line, chargeFrom, currentOrigin, age * 18f + i * 11f,
                        0.06f * (1f - progress * 0.3f), 8);
                    line.widthMultiplier = Mathf.Lerp(0.010f, 0.022f, progress);
                    line.startColor = SkullblasterArt.Cyan;
                    line.endColor = Color.white;
                }
                _muzzleLight.transform.position = currentOrigin + currentDirection * 0.85f;
                _muzzleLight.intensity = Mathf.Lerp(0.08f, 0.24f, progress);
                // Past 72% progress the aim line and its colours blink between 10% and 100% alpha.
                var reticlePulse = progress > 0.72f ? 0.55f + 0.45f * Mathf.Sin(age * 58f) : 1f;
                _aimLineOuter.SetPosition(0, currentOrigin);
                _aimLineOuter.SetPosition(1, currentEnd);
                _aimLineOuter.widthMultiplier = Mathf.Lerp(0.025f, 0.065f, progress);
                _aimLineOuter.startColor = new Color(0.12f, 0.8f, 1f, 0.45f * reticlePulse);
                _aimLineOuter.endColor = new Color(0.12f, 0.8f, 1f, 0.28f * reticlePulse);
                _aimLineCore.SetPosition(0, currentOrigin);
                _aimLineCore.SetPosition(1, currentEnd);
                _aimLineCore.widthMultiplier = Mathf.Lerp(0.008f, 0.020f, progress);
                _aimLineCore.startColor = new Color(1f, 1f, 1f, 0.90f * reticlePulse);
                _aimLineCore.endColor = new Color(0.65f, 0.95f, 1f, 0.70f * reticlePulse);
                // The reticle sits 0.04 short of the end point along the aim and spins at 240
                // degrees per second.
                _aimReticle.SetPositionAndRotation(currentEnd - currentDirection * 0.04f,
                    currentRotation * Quaternion.Euler(0f, 0f, age * 240f));
                _aimReticle.localScale = Vector3.one * Mathf.Lerp(0.24f, 0.13f, progress);
                // Returning here keeps the fire logic out of the charge phase; charging never
                // times out and holds at progress 1 until BeginFire or a reset.
                return;
            }
            // Firing ends here; returning right after means nothing is drawn for the expired beam
            // this frame.
            if (age >= _duration)
            {
                SkullblasterArt.ReturnBeam(this);
                return;
            }
            Vector3 origin = _mouthAnchor != null ? _mouthAnchor.Invoke() : _lockedStart;
            // The direction stays locked to the fire-time start and target even while the origin
            // follows the mouth.
            Vector3 aim = _lockedTarget - _lockedStart;
            if (aim.sqrMagnitude < 0.001f)
                aim = Vector3.forward;
            Vector3 end = World.Reach(origin, aim, BeamRange, _ownerRoot);
            Vector3 segment = end - origin;
            float length = segment.magnitude;
            CurrentStart = origin;
            CurrentEnd = end;
            // Too short a beam hides the fire parts; the check below shows them again once the
            // length recovers.
            if (length < 0.04f)
            {
                SetFireObjectsActive(false);
                return;
            }
            // The inner beam's active flag serves as the marker for whether the fire parts are
            // currently shown.
            if (!_innerBeam.gameObject.activeSelf)
            {
                SetFireObjectsActive(true);
                if (!_muzzleParticles.isPlaying) _muzzleParticles.Play();
                if (!_impactParticles.isPlaying) _impactParticles.Play();
            }
            Vector3 direction = segment / length;
            Quaternion rotation = Quaternion.LookRotation(direction, Vector3.up);
            // Every width, scale and light intensity below is multiplied by this envelope from
            // SkullblasterRules, so it shapes the beam's rise and fall over progress.
            float envelope = SkullblasterRules.BeamEnvelope(progress);
            float ripple = 1f + 0.08f * Mathf.Sin(age * 72f);
            float innerRadius = 0.068f * envelope * ripple;
            float streamRadius = 0.132f * envelope * (1f + 0.06f * Mathf.Cos(age * 58f));
            // The stream tiles along V at 0.45 repeats per unit (a 10-unit beam gives 4.5, never
            // under 0.5) and scrolls at 11.5 per second.
            _streamBlock.SetVector(MainTexStId,
                new Vector4(1f, Mathf.Max(0.5f, length * 0.45f), 0f, -age * 11.5f));
            _streamRenderer.SetPropertyBlock(_streamBlock);
            // The ribbons tile along U instead, matching a line's Stretch texture mode, and scroll
            // at their own speeds.
            _ribbonCoreBlock.SetVector(MainTexStId,
                new Vector4(Mathf.Max(1.5f, length * 0.65f), 1f, -age * 12.5f, 0f));
            _beamCoreRibbon.SetPropertyBlock(_ribbonCoreBlock);
            _ribbonGlowBlock.SetVector(MainTexStId,
                new Vector4(Mathf.Max(1f, length * 0.4f), 1f, -age * 7.5f, 0f));
            _beamGlowRibbon.SetPropertyBlock(_ribbonGlowBlock);
            _muzzleCore.SetPositionAndRotation(origin, rotation);
            _muzzleCore.localScale = Vector3.one * (0.21f * envelope * ripple);
            _muzzleCrown.SetPositionAndRotation(origin + direction * 0.08f, rotation * Quaternion.Euler(0f, 0f, age * 360f));
            _muzzleCrown.localScale = Vector3.one * (0.36f * envelope * ripple);
            _innerBeam.SetPositionAndRotation(origin, rotation);
            // Cylinder parts are placed at the origin, turned along the beam, and given the beam
            // length as their z scale.
            _innerBeam.localScale = new Vector3(innerRadius, innerRadius, length);
            _streamBeam.SetPositionAndRotation(origin, rotation);
            _streamBeam.localScale = new Vector3(streamRadius, streamRadius, length);
            // Example: i=0 gives along 0 (origin) and i=27 gives along 1 (end point).
            for (var i = 0; i < RibbonSegments; i++)
            {
                float along = i / (RibbonSegments - 1f);
                _ribbonScratch[i] = origin + direction * (length * along);
            }
            _beamCoreRibbon.positionCount = RibbonSegments;
            _beamCoreRibbon.SetPositions(_ribbonScratch);
            _beamCoreRibbon.widthMultiplier = 0.34f * envelope * ripple;
            _beamCoreRibbon.startColor = Color.white;
            _beamCoreRibbon.endColor = new Color(0.86f, 0.98f, 1f, 0.95f);
            _beamGlowRibbon.positionCount = RibbonSegments;
            _beamGlowRibbon.SetPositions(_ribbonScratch);
            _beamGlowRibbon.widthMultiplier = 0.78f * envelope;
            _beamGlowRibbon.startColor = new Color(0.50f, 0.9f, 1f, 0.92f);
            _beamGlowRibbon.endColor = new Color(0.16f, 0.76f, 1f, 0.82f);
            var helixScale = 0.24f * envelope;
            // The two helices counter-rotate at 680 and 520 degrees per second; B starts 90°
            // offset and is 14% wider.
            _helixA.SetPositionAndRotation(origin, rotation * Quaternion.Euler(0f, 0f, age * 680f));
            _helixA.localScale = new Vector3(helixScale, helixScale, length);
            _helixB.SetPositionAndRotation(origin, rotation * Quaternion.Euler(0f, 0f, -age * 520f + 90f));
            _helixB.localScale = new Vector3(helixScale * 1.14f, helixScale * 1.14f, length);
            for (var i = 0; i < ShockRingCount; i++)
            {
                // Each ring loops from 0.18 units to 94% of the length every 1/2.4 ≈ 0.42 s, the
                // five staggered by a fifth of a cycle.
                float phase = (age * 2.4f + i / (float)ShockRingCount) % 1f;
                float distance = Mathf.Lerp(0.18f, length * 0.94f, phase);
                // Scale peaks mid-travel at 0.46 times envelope and is 0.30 times envelope at both
                // ends.
                float scale = (0.30f + 0.16f * Mathf.Sin(phase * Mathf.PI)) * envelope;
                _shockRings[i].SetPositionAndRotation(origin + direction * distance,
                    rotation * Quaternion.Euler(0f, 0f, age * 520f + i * 36f));
                _shockRings[i].localScale = new Vector3(scale, scale, 1.1f * envelope);
            }
            for (var i = 0; i < BeamArcCount; i++)
            {
                var line = _beamArcs[i];
                // The two arcs use different phase offsets so their wobble never lines up.
                DrawBolt(line, origin, end, age * 24f + i * 19.3f, 0.27f * envelope, _arcScratch.Length);
                line.widthMultiplier = 0.024f * envelope;
                line.startColor = Color.white;
                line.endColor = SkullblasterArt.Cyan;
            }
            _impactSphere.SetPositionAndRotation(end, rotation);
            _impactSphere.localScale = Vector3.one * (0.28f * envelope * ripple);
            // The impact crown and scorch ring face back toward the origin, turning in opposite
            // directions.
            _impactCrown.SetPositionAndRotation(end - direction * 0.06f,
                Quaternion.LookRotation(-direction, Vector3.up) * Quaternion.Euler(0f, 0f, -age * 420f));
            _impactCrown.localScale = Vector3.one * (0.52f * envelope * ripple);
            _impactScorchRing.SetPositionAndRotation(end - direction * 0.04f,
                Quaternion.LookRotation(-direction, Vector3.up) * Quaternion.Euler(0f, 0f, age * 310f));
            _impactScorchRing.localScale = Vector3.one * (0.48f * envelope);
            // Muzzle sparks fire along the beam; impact sparks spray back from just short of the
            // end.
            _muzzleParticles.transform.SetPositionAndRotation(origin + direction * 0.12f, rotation);
            _impactParticles.transform.SetPositionAndRotation(end - direction * 0.10f,
                Quaternion.LookRotation(-direction, Vector3.up));
            _muzzleLight.transform.position = origin + direction * 0.85f;
            _muzzleLight.intensity = 0.34f * envelope;
            _impactLight.transform.position = end - direction * 0.45f;
            _impactLight.intensity = 0.38f * envelope;
        }

        /// <summary>
        /// Builds a jagged line from from to to: each point is offset sideways by two mixed sine
        /// waves, scaled by a fade that is zero at both ends so the bolt stays pinned to its
        /// endpoints.
        /// </summary>
        private void DrawBolt(LineRenderer line, Vector3 from, Vector3 to, float phase, float amplitude, int count)
        {
            Vector3 segment = to - from;
            float length = segment.magnitude;
            // Below 0.05 units the direction would be unstable, so the line keeps its previous
            // points.
            if (length < 0.05f)
                return;
            Vector3 direction = segment / length;
            // World up is used as the cross-product seed unless the bolt is nearly vertical, where
            // right avoids a near-zero side vector.
            Vector3 sideSeed = Mathf.Abs(direction.y) < 0.9f ? Vector3.up : Vector3.right;
            Vector3 side = Vector3.Cross(sideSeed, direction).normalized;
            Vector3 plane = Vector3.Cross(direction, side).normalized;
            // Callers pass counts of 8 and 16, so travel below never divides by zero.
            Vector3[] points = count == _arcScratch.Length ? _arcScratch : new Vector3[count];
            for (var i = 0; i < count; i++)
            {
                float travel = i / (float)(count - 1);
                // Example: travel 0.5 gives fade 1, full amplitude; travel 0 or 1 gives fade 0.
                float fade = Mathf.Sin(travel * Mathf.PI);
                float wobbleA = Mathf.Sin(travel * 17.3f + phase) * 0.65f +
                                Mathf.Cos(travel * 31.7f - phase * 1.4f) * 0.35f;
                float wobbleB = Mathf.Cos(travel * 19.1f - phase * 1.2f) * 0.65f +
                                Mathf.Sin(travel * 29.3f + phase * 1.7f) * 0.35f;
                points[i] = Vector3.Lerp(from, to, travel) + (side * wobbleA + plane * wobbleB) * (amplitude * fade);
            }
            line.positionCount = count;
            line.SetPositions(points);
        }
    }
}

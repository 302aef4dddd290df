/*
 * Plays the game's EnemySnatcherDeathVisual death effect by hand on a snapshot of another object's
 * visible meshes, reaching the effect's private fields and methods by name. The constructor copies
 * the source renderers into a hidden model and adds a disabled effect component. Begin must run
 * once before Animate, Zap or Burst do anything. Animate, called each frame, spins the model and
 * ticks build-up, lightning, zap and the loop sound until Burst splits the copies into parts;
 * after that it only advances the fade. The static Prewarm resolves the reflected members,
 * preloads sounds and briefly draws the effect's materials.
 */
using System.Reflection;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace Lorrato.MutantEnemies.Core {
    internal sealed class PonyDeathProjection : System.IDisposable {
        private static readonly System.Type NativeType = typeof(EnemySnatcherDeathVisual);
        /// <summary>
        /// Lookups are cached after the first success. A failed lookup throws before the
        /// assignment, so nothing is cached and the next call searches again.
        /// </summary>
        private static readonly Dictionary<string, FieldInfo> Fields =
            new Dictionary<string, FieldInfo>();
        private static readonly Dictionary<string, MethodInfo> Methods =
            new Dictionary<string, MethodInfo>();
        /// <summary>
        /// _cubePrefab is tested with ReferenceEquals in both sound fallbacks, so it is loaded
        /// again only while the reference itself is null.
        /// </summary>
        private static GameObject _mineStunPrefab, _linePrefab, _cubePrefab;
        private static Mesh _warmupMesh;
        /// <summary>
        /// These flags are never reset, so each warmup section runs at most once per process;
        /// _audioWarmed is set only after a native Pony part has been found.
        /// </summary>
        private static bool _shadersWarmed, _reflectionWarmed, _audioWarmed;

        private static FieldInfo Field(string name) {
            if (!Fields.TryGetValue(name, out var field))
                Fields[name] = field = AccessTools.Field(NativeType, name) ??
                    throw new System.MissingFieldException(NativeType.FullName, name);
            return field;
        }
        private static MethodInfo Method(string name) {
            if (!Methods.TryGetValue(name, out var method))
                Methods[name] = method = AccessTools.Method(NativeType, name, null, null) ??
                    throw new System.MissingMethodException(NativeType.FullName, name);
            return method;
        }
        private void Set(string name, object value) { Field(name).SetValue(Effect, value); }
        private void Call(string name, params object[] args) { Method(name).Invoke(Effect, args); }

        /// <summary>
        /// Can be called repeatedly. scene receives the warmup objects, and nearPoint is their
        /// position only when there is no main camera.
        /// </summary>
        internal static void Prewarm(Scene scene, Vector3 nearPoint) {
            if (!_reflectionWarmed) {
                _reflectionWarmed = true;
                foreach (string name in new[] { "poseAnimator", "limbBones", "lightningLimbs",
                        "stateTimer", "buildUpWeight", "objectZapBeam", "objectZapOrigin",
                        "objectZapPoint", "objectZapTimer", "pinkColor", "purpleColor", "lightningColor",
                        "bodyColor" }) {
                    // Failures are swallowed, so an absent member does not stop prewarming; the
                    // same lookup throws later when Set, Call or ApplyTint uses it.
                    try { Field(name); }
                    catch {}
                }
                foreach (var name in new[] { "SourceColorApply", "DeathLightTick", "LightningFadeTick",
                        "ObjectZapTick", "LightningImpulseEmit", "ObjectZapBeamCreate", "PartCreate",
                        "StateSet", "StateBurst", "StateFade" }) {
                    try { Method(name); }
                    catch {}
                }
            }
            var pony = NativeSounds.EnemyPart<EnemySnatcher>();
            if (_mineStunPrefab == null) _mineStunPrefab =
                    Resources.Load<GameObject>("Items/Item Mine Stun");
            if (_linePrefab == null) _linePrefab = Resources.Load<GameObject>("Items/Line Between Two Points");
            // While no Pony part is available, this block is skipped and retried on the next call.
            if (!_audioWarmed && pony != null) {
                // Loop fallback order: the Pony's build-up loop if it holds at least one sound,
                // else the cube valuable's finalBuildUpLoop read through CubeLoopField, else null.
                // The constructor repeats this chain.
                var loopClip = NativeSounds.Preload("singularity.pony-death.loop", () =>
                    { var n = pony?.soundDeathBuildUpLoop;
                      if (n != null && n.Sounds != null && n.Sounds.Length > 0) return n;
                      if (ReferenceEquals(_cubePrefab, null)) _cubePrefab = Resources.Load<GameObject>(
                          "Valuables/04 Big/Valuable Wizard Cube of Knowledge");
                      var wizard = _cubePrefab?.GetComponent<ValuableCubeOfKnowledge>();
                      return wizard != null
                          ? CubeLoopField?.GetValue(wizard) as Sound : null; }, 1f, 1f);
                NativeSounds.Preload("singularity.pony-death.voice", () => pony.soundDeath, 1f, 1f);
                NativeSounds.Preload("singularity.pony-death.release", () => pony.soundDespawn, 1f, 1f);
                var stunItem = _mineStunPrefab?.GetComponent<ItemMineStun>();
                if (stunItem?.soundElectricity != null)
                    NativeSounds.PreloadClips(stunItem.soundElectricity);
                NativeSoundLoop.WarmOnce(loopClip);
                _audioWarmed = true;
            }
            // _shadersWarmed is set before any drawing, so a throw below is not retried; with a
            // null graphics device nothing is drawn.
            if (_shadersWarmed || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
            _shadersWarmed = true;
            if (!scene.IsValid()) scene = SceneManager.GetActiveScene();
            if (_warmupMesh == null) {
                _warmupMesh = new Mesh { name = "Pony death shader warmup",
                    vertices = new[] { new Vector3(0, 0, 0), new Vector3(0, 1, 0),
                        new Vector3(1, 0, 0) },
                    normals = new[] { Vector3.back, Vector3.back, Vector3.back },
                    uv = new[] { Vector2.zero, Vector2.up, Vector2.right },
                    triangles = new[] { 0, 1, 2 }, hideFlags = HideFlags.HideAndDontSave };
            }
            var camera = Camera.main;
            var pos = camera != null ? camera.transform.position + camera.transform.forward * 1.5f
                : nearPoint;
            if (pony != null) {
                // stripOverlay is true for the two Pony particle materials and false for the stun
                // lightning, which instead has camera fading and soft particles turned off.
                WarmParticleMaterial(scene, pos, "bits", pony.particleBits, true);
                WarmParticleMaterial(scene, pos, "impact", pony.particleImpact, true);
            }
            WarmParticleMaterial(scene, pos, "lightning",
                _mineStunPrefab?.GetComponent<ItemMineStun>()?.particleLightning, false);
            var lineMaterial = _linePrefab?.transform.Find("Line")?.GetComponent<LineRenderer>()
                ?.sharedMaterial;
            // The prefab's shared line material is drawn directly, so owned is false and it is not
            // destroyed with the warmup object.
            if (lineMaterial != null) SpawnWarmup(scene, pos, "zap", lineMaterial, false);
        }
        private static void WarmParticleMaterial(Scene scene, Vector3 pos, string tag,
                ParticleSystem particles, bool stripOverlay) {
            // Draws a copy, not the shared particle material; the copy is handed over as owned and
            // destroyed with its warmup object.
            var source = particles != null
                ? particles.GetComponent<ParticleSystemRenderer>()?.sharedMaterial : null;
            if (source == null) return;
            var mat = new Material(source);
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);
            if (stripOverlay) {
                if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", Color.black);
                mat.DisableKeyword("_COLORADDSUBDIFF_ON");
                mat.DisableKeyword("_COLOROVERLAY_ON");
                mat.DisableKeyword("_COLORCOLOR_ON");
            } else {
                if (mat.HasProperty("_CameraFadingEnabled")) mat.SetFloat("_CameraFadingEnabled", 0f);
                if (mat.HasProperty("_SoftParticlesEnabled")) mat.SetFloat("_SoftParticlesEnabled", 0f);
                mat.DisableKeyword("_FADING_ON");
            }
            SpawnWarmup(scene, pos, tag, mat, true);
        }
        private static void SpawnWarmup(Scene scene, Vector3 pos, string tag, Material mat,
                bool owned) {
            if (_warmupMesh == null) return;
            var obj = new GameObject("Pony death shader prewarm " + tag);
            if (scene.IsValid() && obj.scene != scene) SceneManager.MoveGameObjectToScene(obj, scene);
            obj.transform.position = pos;
            obj.transform.localScale = Vector3.one * 0.0004f;
            obj.AddComponent<MeshFilter>().sharedMesh = _warmupMesh;
            var renderer = obj.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = mat;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false; renderer.lightProbeUsage = LightProbeUsage.Off;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            renderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            if (owned) obj.AddComponent<WarmupMaterialDispose>().Owned = mat;
            // After 0.2 seconds the object goes, and for owned materials WarmupMaterialDispose
            // then destroys the copy.
            Object.Destroy(obj, 0.2f);
        }

        private readonly EnemySnatcher _profile;
        /// <summary>
        /// _baked holds only meshes baked from skinned renderers, which Dispose destroys; meshes
        /// taken from MeshFilters are shared and left alone.
        /// </summary>
        private readonly Transform _model; private readonly List<Mesh> _baked = new List<Mesh>();
        private readonly List<MeshRenderer> _renderers = new List<MeshRenderer>();
        internal readonly EnemySnatcherDeathVisual Effect;
        internal int RendererCount { get { return _renderers.Count; } }
        private readonly NativeSoundLoop _sound;
        /// <summary>
        /// _begun gates Animate, Zap and Burst; _burst switches Animate to the fade path, with
        /// _fadeTime counting seconds since then.
        /// </summary>
        private bool _begun, _burst;
        private float _fadeTime;
        private double _lightningAt;

        /// <summary>
        /// Throws InvalidOperationException when no native Pony part is found; clown picks the
        /// object names and the SingularityDeathTint flag.
        /// </summary>
        internal PonyDeathProjection(Transform owner, Transform source, Vector3 origin,
                bool clown = false) {
            _profile = NativeSounds.EnemyPart<EnemySnatcher>() ??
                throw new System.InvalidOperationException("Native Pony unavailable.");
            var name = clown ? "Kaleidoscope" : "Singularity";
            _model = new GameObject(name + " native body death snapshot").transform;
            _model.SetParent(owner, false);
            // Inactive children are included. Disabled or forced-off renderers are skipped, as are
            // renderers that are neither skinned nor MeshRenderer, and meshes with no vertices.
            foreach (var renderer in source.GetComponentsInChildren<Renderer>(true)) {
                if (!renderer.enabled || renderer.forceRenderingOff) continue;
                Mesh mesh = null;
                if (renderer is SkinnedMeshRenderer skinned) {
                    mesh = new Mesh { name = name + " death baked " + renderer.name };
                    skinned.BakeMesh(mesh); _baked.Add(mesh);
                } else if (renderer is MeshRenderer) mesh = renderer.GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null || mesh.vertexCount == 0) continue;
                var child = new GameObject(renderer.name).transform;
                child.SetParent(_model, false);
                child.position = renderer.transform.position;
                child.rotation = renderer.transform.rotation;
                // localScale takes the source's lossyScale, which gives the same world size only
                // while owner has unit scale.
                child.localScale = renderer.transform.lossyScale;
                child.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
                var copy = child.gameObject.AddComponent<MeshRenderer>();
                copy.sharedMaterials = renderer.sharedMaterials;
                copy.shadowCastingMode = renderer.shadowCastingMode;
                copy.receiveShadows = renderer.receiveShadows;
                var propertyBlock = new MaterialPropertyBlock();
                renderer.GetPropertyBlock(propertyBlock);
                copy.SetPropertyBlock(propertyBlock);
                _renderers.Add(copy);
            }
            _model.gameObject.SetActive(false);
            var renderRoot = new GameObject(name + " Pony death renderer");
            renderRoot.transform.SetParent(owner, false);
            renderRoot.AddComponent<SingularityDeathTint>().Clown = clown;
            Effect = renderRoot.AddComponent<EnemySnatcherDeathVisual>();
            Effect.enabled = false;   // Driven manually, not by Update().
            _sound = new NativeSoundLoop("singularity.pony-death", () =>
                NativeSounds.Variant("singularity.pony-death.loop", () => {
                    var n = _profile.soundDeathBuildUpLoop;
                    if (n != null && n.Sounds != null && n.Sounds.Length > 0) return n;
                    if (ReferenceEquals(_cubePrefab, null)) _cubePrefab = Resources.Load<GameObject>(
                        "Valuables/04 Big/Valuable Wizard Cube of Knowledge");
                    var wizard = _cubePrefab?.GetComponent<ValuableCubeOfKnowledge>();
                    return wizard != null ? CubeLoopField?.GetValue(wizard) as Sound : null;
                }, 1f, 1f));
        }
        internal void Begin(Vector3 direction) {
            // Runs once. After Setup, the effect's poseAnimator is nulled and its limbBones and
            // lightningLimbs lists are emptied; each clear is skipped if the field does not hold
            // an IList.
            if (_begun) return;
            _begun = true;
            _model.gameObject.SetActive(true);
            Effect.Setup(_profile, _model, direction);
            Set("poseAnimator", null);
            (Field("limbBones").GetValue(Effect) as System.Collections.IList)?.Clear();
            (Field("lightningLimbs").GetValue(Effect) as System.Collections.IList)?.Clear();
            NativeSounds.Play(NativeSounds.Variant("singularity.pony-death.voice",
                () => _profile.soundDeath, 1f, 1f), Effect.transform.position, 1f);
        }
        internal void Animate(Vector3 center, float age, float duration) {
            if (!_begun || Effect == null) return;
            // For example, age 1.5 of duration 3 gives t = 0.5.
            float t = Mathf.Clamp01(age / duration);
            // After Burst, stateTimer receives the seconds since the burst and StateFade runs;
            // nothing moves and no sound is updated.
            if (_burst) {
                _fadeTime += Time.deltaTime;
                Set("stateTimer", _fadeTime);
                Call("StateFade");
                return;
            }
            Effect.transform.position = center;
            _model.localPosition = center - _model.parent.position;
            // Duration times t³/3 is the integral of t² over age, so the spin rate grows as
            // deathSpinSpeed·t². With deathSpinSpeed 360 and duration 3, t = 1 gives 360 degrees
            // and t = 0.5 gives 45.
            float spin = _profile.deathSpinSpeed * duration * t * t * t / 3f;
            _model.localRotation = Quaternion.Euler(Mathf.Sin(age * 31f) * t * 4f, spin,
                Mathf.Cos(age * 37f) * t * 4f);
            Set("buildUpWeight", 1f);
            Call("SourceColorApply");
            Call("DeathLightTick", t);
            Call("LightningFadeTick");
            Call("ObjectZapTick");
            // The gap to the next impulse shrinks with t²: 0.35 s at t = 0, about 0.29 s at t =
            // 0.5 and 0.12 s at t = 1.
            if (World.Now >= _lightningAt) {
                _lightningAt = World.Now + Mathf.Lerp(0.35f, 0.12f, t * t);
                // The source point cycles through the copies at about 13 steps per second; age 1.0
                // with 5 copies picks index 13 % 5 = 3. With no copies, center is used.
                var renderer = _renderers.Count > 0 ? _renderers[(int)(age * 13f) % _renderers.Count] : null;
                Call("LightningImpulseEmit", renderer != null ? renderer.bounds.center : center, t);
            }
            // The last two arguments move from deathBuildUpPitch.x to .y and from 0 to 0.6 as t
            // goes from 0 to 1.
            _sound.Update(true, center,
                Mathf.Lerp(_profile.deathBuildUpPitch.x, _profile.deathBuildUpPitch.y, t),
                t * 0.6f);
        }
        internal void Zap(Vector3 origin, Vector3 point) {
            // Creates the native beam on first use, then sets its endpoints and a 0.16 timer for
            // the ObjectZapTick that Animate calls.
            if (!_begun || _burst || Effect == null) return;
            var beam = Field("objectZapBeam").GetValue(Effect) as Object;
            if (beam == null) Call("ObjectZapBeamCreate");
            Set("objectZapOrigin", origin);
            Set("objectZapPoint", point);
            Set("objectZapTimer", 0.16f);
        }
        internal void Burst() {
            if (!_begun || _burst || Effect == null) return;
            // The loop sound stops first, and each copy is passed to PartCreate before all copies
            // are hidden at the end.
            _burst = true; _sound.Stop();
            foreach (var renderer in _renderers) if (renderer != null) Call("PartCreate", renderer);
            // The state enum type is read from StateSet's first parameter, and the integer 1 is
            // converted to it with Enum.ToObject.
            var stateType = Method("StateSet").GetParameters()[0].ParameterType;
            Call("StateSet", System.Enum.ToObject(stateType, 1));
            Call("StateBurst");
            NativeSounds.Play(NativeSounds.Variant("singularity.pony-death.release",
                () => _profile.soundDespawn, 1f, 1f), Effect.transform.position, 1f);
            foreach (var renderer in _renderers) if (renderer != null) renderer.enabled = false;
        }
        public void Dispose() {
            _sound.Stop();
            if (Effect != null) Object.Destroy(Effect.gameObject);
            if (_model != null) Object.Destroy(_model.gameObject);
            foreach (var mesh in _baked) if (mesh != null) Object.Destroy(mesh);
            _baked.Clear();
        }

        private sealed class WarmupMaterialDispose : MonoBehaviour {
            internal Material Owned;
            private void OnDestroy() { if (Owned != null) Object.Destroy(Owned); }
        }
        /// <summary>
        /// Static, so it can tint any EnemySnatcherDeathVisual. clown selects the first colour of
        /// each pair, and an absent field throws from Field.
        /// </summary>
        internal static void ApplyTint(EnemySnatcherDeathVisual effect, bool clown) {
            Field("pinkColor").SetValue(effect, clown ? ClownArt.Copper :
                new UnityEngine.Color(0.2f, 0.52f, 1f));
            Field("purpleColor").SetValue(effect, clown ? new UnityEngine.Color(
                0.3f, 0.045f, 0.13f) : new UnityEngine.Color(0.055f, 0.075f, 0.22f));
            Field("lightningColor").SetValue(effect, clown ? new UnityEngine.Color(
                1f, 0.76f, 0.4f) : new UnityEngine.Color(0.65f, 0.88f, 1f));
            Field("bodyColor").SetValue(effect, clown ? new UnityEngine.Color(
                0.115f, 0.035f, 0.068f) : new UnityEngine.Color(0.025f, 0.04f, 0.11f));
        }
        /// <summary>
        /// Resolved once when the class initialises. AccessTools.Field returns null for an absent
        /// field, and the ?. in both fallbacks then yields null.
        /// </summary>
        private static readonly FieldInfo CubeLoopField = AccessTools.Field(
            typeof(ValuableCubeOfKnowledge), "finalBuildUpLoop");
    }
}

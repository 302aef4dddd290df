/*
 * Builds and runs a breakable doll prop for a robe enemy. RobeArt lazily creates shared
 * eight-sided meshes and Standard-shader materials, assembles them into a doll hierarchy, swaps
 * renderer materials for darkened copies, and warms shaders and audio with tiny short-lived
 * renderers. RobeDoll is a networked grab object that is bound to a RobeHaunt source, either
 * directly through Bind or from Photon instantiation data. Once armed, the host polls nearby
 * players and asks the source to ambush. Changes between the resting and hunting forms are applied
 * locally, then sent as a buffered RPC with a revision number so older updates are dropped.
 */
#pragma warning disable CS0105
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Lorrato.MutantEnemies.Core;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace Lorrato.MutantEnemies.Core
{
    /// <summary>
    /// Shared assets live in static fields and are rebuilt whenever a field compares equal to null,
    /// so a destroyed asset is recreated on the next request.
    /// </summary>
    internal static class RobeArt
    {
        static Mesh _cloak, _hood, _mask, _bead;
        static Material _cloth, _leather, _bone, _twine, _eye;
        static bool _shadersWarmed;
        static bool _audioWarmed;
        /// <summary>
        /// Maps each original material to its darkened copy, so a source is copied at most once and
        /// WarmScene can reach the shaders of every copy.
        /// </summary>
        static readonly Dictionary<Material, Material> EchoMaterials = new Dictionary<Material, Material>();

        /// <summary>
        /// Replaces every material on mesh and skinned renderers under body, inactive ones
        /// included, with a cached darkened copy. Color properties the shader lacks are skipped by
        /// Paint.
        /// </summary>
        internal static void Blacken(Transform body)
        {
            foreach (var renderer in body.GetComponentsInChildren<Renderer>(true))
            {
                // Particle and other renderer types keep their own materials.
                if (!(renderer is MeshRenderer || renderer is SkinnedMeshRenderer)) continue;
                // The sharedMaterials getter returns an array, so the edited array has to be
                // assigned back after the loop for the swap to take effect.
                var materials = renderer.sharedMaterials;
                for (var i = 0; i < materials.Length; i++)
                {
                    var source = materials[i];
                    if (source == null) continue;
                    // A cached copy that Unity has destroyed compares equal to null, so it is
                    // rebuilt here rather than reused.
                    if (!EchoMaterials.TryGetValue(source, out var shade) || shade == null)
                    {
                        shade = new Material(source) { name = "Threadwraith shade " + source.name, hideFlags = HideFlags.HideAndDontSave };
                        var color = new Color(0.072f, 0.054f, 0.095f);
                        Paint(shade, "_Color", color);
                        Paint(shade, "_BaseColor", color);
                        Paint(shade, "_AlbedoColor", color);
                        Paint(shade, "_EmissionColor", new Color(0.025f, 0.012f, 0.049f));
                        Paint(shade, "_FresnelColor", new Color(0.21f, 0.11f, 0.32f));
                        EchoMaterials[source] = shade;
                    }
                    materials[i] = shade;
                }
                renderer.sharedMaterials = materials;
            }
        }

        /// <summary>
        /// Writes only properties the shader has and keeps the existing alpha; a property with
        /// alpha 0.5 keeps 0.5 and takes the new RGB.
        /// </summary>
        static void Paint(Material material, string property, Color shade)
        {
            if (!material.HasProperty(property)) return;
            shade.a = material.GetColor(property).a;
            material.SetColor(property, shade);
        }

        /// <summary>
        /// Builds doll assets only when one of the two shaders Material() tries can be found, so no
        /// material is created with a null shader.
        /// </summary>
        internal static void Prewarm()
        {
            if (Shader.Find("Standard") == null && Shader.Find("Semiwork/Standard") == null) return;
            EnsureDollAssets();
        }

        /// <summary>
        /// Registers the two named sound variants with lazy clip sources and preloads the robe
        /// animator's clips. The flag is set only when a robe was found or both named sounds
        /// resolved, so otherwise the next call tries again.
        /// </summary>
        internal static void WarmAudio(EnemyRobe source = null)
        {
            if (_audioWarmed) return;
            // With no robe passed in, one is looked up through EnemyPart.
            var warmRobe = source ?? NativeSounds.EnemyPart<EnemyRobe>();
            NativeSounds.Preload("threadwraith.unravel",
                () => warmRobe?.robeAnim?.sfxIdleBreak, 0.73f, 0.62f);
            NativeSounds.Preload("threadwraith.thread-snap",
                () => warmRobe?.robeAnim?.sfxHurt, 1.14f, 0.46f);
            if (warmRobe?.robeAnim != null)
            {
                NativeSounds.PreloadClips(warmRobe.robeAnim.sfxIdleBreak);
                NativeSounds.PreloadClips(warmRobe.robeAnim.sfxHurt);
                NativeSounds.PreloadClips(warmRobe.robeAnim.sfxAttack);
                NativeSounds.PreloadClips(warmRobe.robeAnim.sfxAttackGlobal);
                NativeSounds.PreloadClips(warmRobe.robeAnim.sfxStunStart);
            }
            // && binds tighter than ||, so this reads: a robe was found, or both named sounds
            // resolved.
            _audioWarmed = warmRobe != null || NativeSounds.Resolved("threadwraith.unravel")
                && NativeSounds.Resolved("threadwraith.thread-snap");
        }

        // One hidden art pass per session fills the graphics backend's cache
        // and removes itself shortly after.
        internal static void WarmScene(Scene scene, EnemyRobe liveRobe, Vector3 nearPoint)
        {
            // Assets and audio are ensured on every call; only the shader pass below is guarded.
            // With a null graphics device the pass is skipped without setting the flag.
            EnsureDollAssets();
            WarmAudio(liveRobe);
            if (_shadersWarmed || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
            // The flag is set before spawning, so later calls in the session never spawn again,
            // even if this pass had nothing to warm.
            _shadersWarmed = true;
            if (!scene.IsValid()) scene = SceneManager.GetActiveScene();
            var camera = Camera.main;
            // Places the warmup objects 1.5 units in front of the main camera so they are in view;
            // nearPoint is used when there is no main camera.
            var at = camera != null ? camera.transform.position + camera.transform.forward * 1.5f : nearPoint;
            if (_cloak != null && _cloth != null) SpawnShaderWarmup(scene, at, "doll-cloth", _cloak, _cloth);
            if (_bead != null && _eye != null) SpawnShaderWarmup(scene, at, "doll-eye", _bead, _eye);
            // Each distinct shader gets one warmup object; Add returns false for a shader already
            // seen, which skips duplicates across darkened and particle materials.
            var shaders = new HashSet<Shader>();
            foreach (var material in EchoMaterials.Values)
            {
                if (material == null || material.shader == null || !shaders.Add(material.shader) || _bead == null) continue;
                SpawnShaderWarmup(scene, at, "echo", _bead, material);
            }
            if (liveRobe?.robeAnim != null && _bead != null)
            {
                // Covers the live robe's particle renderers, inactive ones included, reusing the
                // tapered bead mesh as the carrier.
                foreach (var renderer in liveRobe.robeAnim.GetComponentsInChildren<ParticleSystemRenderer>(true))
                {
                    if (renderer != null && renderer.sharedMaterial != null && renderer.sharedMaterial.shader != null
                        && shaders.Add(renderer.sharedMaterial.shader))
                        SpawnShaderWarmup(scene, at, "robe-fx", _bead, renderer.sharedMaterial);
                }
            }
        }

        /// <summary>
        /// Spawns a 0.0004-scale object rendering mesh with mat and destroys it after 0.2 seconds.
        /// Shadows, probes and motion vectors are switched off so it adds no work beyond drawing
        /// the material.
        /// </summary>
        static void SpawnShaderWarmup(Scene scene, Vector3 pos, string tag, Mesh mesh, Material mat)
        {
            var item = new GameObject("Threadwraith shader prewarm " + tag);
            // A new GameObject lands in the active scene, so it is moved when the target scene
            // differs.
            if (scene.IsValid() && item.scene != scene) SceneManager.MoveGameObjectToScene(item, scene);
            item.transform.position = pos;
            item.transform.localScale = Vector3.one * 0.0004f;
            item.AddComponent<MeshFilter>().sharedMesh = mesh;
            Renderer r = item.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.lightProbeUsage = LightProbeUsage.Off;
            r.reflectionProbeUsage = ReflectionProbeUsage.Off;
            r.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            Object.Destroy(item, 0.2f);
        }

        /// <summary>
        /// Each asset is created only while its field is null. Mesh ring tuples are (height, x
        /// radius, z radius), from bottom ring to top ring.
        /// </summary>
        static void EnsureDollAssets()
        {
            if (_cloth == null) _cloth = Material("soot-dyed fabric", new Color(0.11f, 0.078f, 0.12f));
            if (_leather == null) _leather = Material("frayed hem", new Color(0.18f, 0.118f, 0.13f));
            if (_bone == null) _bone = Material("worn painted wood", new Color(0.44f, 0.34f, 0.3f));
            if (_twine == null) _twine = Material("linen thread", new Color(0.63f, 0.47f, 0.35f));
            // The eye's base emission color here is the same color DollModel.Pose scales per
            // renderer for its glow.
            if (_eye == null)
            {
                _eye = Material("violet glass", new Color(0.2f, 0.1f, 0.29f));
                _eye.EnableKeyword("_EMISSION");
                _eye.SetColor("_EmissionColor", new Color(0.19f, 0.07f, 0.32f));
            }
            if (_cloak == null)
                _cloak = Mesh("torn cloak",
                    (0, 0.24f, 0.16f), (0.1f, 0.25f, 0.17f), (0.37f, 0.17f, 0.115f), (0.53f, 0.19f, 0.095f), (0.62f, 0.08f, 0.061f));
            if (_hood == null)
                _hood = Mesh("pointed hood",
                    (-0.12f, 0.094f, 0.082f), (-0.063f, 0.155f, 0.12f), (0.063f, 0.143f, 0.13f), (0.17f, 0.055f, 0.061f), (0.205f, 0.009f, 0.013f));
            if (_mask == null)
                _mask = Mesh("carved oval",
                    (-1, 0.42f, 0.39f), (-0.5f, 0.83f, 0.79f), (0.36f, 1, 1), (0.85f, 0.58f, 0.6f), (1, 0.25f, 0.28f));
            if (_bead == null)
                _bead = Mesh("tapered joint",
                    (-1, 0.53f, 0.53f), (-0.42f, 1, 1), (0.53f, 0.92f, 0.92f), (1, 0.38f, 0.38f));
        }

        // Standalone doll pieces

        internal sealed class DollModel
        {
            internal readonly Transform Root;
            private readonly Transform _head;
            private readonly Renderer[] _eyes;
            /// <summary>
            /// Smoothed head yaw in degrees, carried from one Pose call to the next.
            /// </summary>
            private float _turn = 0.0f;
            private readonly MaterialPropertyBlock _pulse = new MaterialPropertyBlock();
            /// <summary>
            /// Starts at -1 so the first Pose always writes the property block, since any computed
            /// glow differs from it by at least 0.05.
            /// </summary>
            private float _glow = -1f;

            internal DollModel(Transform root, Transform head, Renderer[] eyes)
            {
                Root = root;
                _head = head;
                _eyes = eyes;
            }
            /// <summary>
            /// Called every frame while resting. The doll grows over 0.4 seconds: at age 0 the
            /// scale is (0.87, 0.28, 0.87), at 0.2 grow is 0.5, giving (0.935, 0.64, 0.935), and
            /// from 0.4 on it is full size.
            /// </summary>
            internal void Pose(float age, bool armed, Vector3? watching = null)
            {
                float grow = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age / 0.4f));
                Root.localScale = new Vector3(0.87f + 0.13f * grow, 0.28f + 0.72f * grow, 0.87f + 0.13f * grow);
                var target = 0f;
                if (watching.HasValue)
                {
                    var pt = watching.GetValueOrDefault();
                    // The watched point in the doll's local space; Atan2(x, z) is the yaw from
                    // local forward, so local (1, 0, 1) gives 45 degrees, clamped to ±70.
                    var dir = Root.InverseTransformPoint(pt);
                    target = Mathf.Clamp(Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg, -70f, 70f);
                }
                // Eases toward the target at a rate tied to frame time: at 60 fps the factor is
                // 0.1 per frame.
                _turn = Mathf.Lerp(_turn, target, Mathf.Clamp01(Time.deltaTime * 6f));
                _head.localRotation = watching.HasValue ?
                    Quaternion.Euler(-2f, _turn, Mathf.Sin(age * 9f) * 2.5f) :
                    Quaternion.Euler(4 + Mathf.Sin(age * 1.3f) * 3, Mathf.Sin(age * 0.92f) * 10 + _turn, -9);
                // Unarmed eyes sit at 0.13, armed idle eyes at 1, and armed eyes watching a player
                // pulse between 2.4 and 4.0.
                var glow = !armed ? 0.13f : (watching.HasValue ? 3.2f + Mathf.Sin(age * 18f) * 0.8f : 1f);
                // Changes under 0.05 are skipped, so the property blocks are not rewritten every
                // frame.
                if (Mathf.Abs(glow - _glow) < 0.05f) return;
                _glow = glow;
                _pulse.SetColor("_EmissionColor", new Color(0.19f, 0.07f, 0.32f) * glow);
                foreach (var eye in _eyes) eye.SetPropertyBlock(_pulse);
            }
        }

        /// <summary>
        /// Builds the doll under owner: a root node holding a cloak, collar and mirrored limbs, and
        /// a hood joint holding the hood, face, eyes and mouth. The hood joint becomes the turning
        /// head, and the two eye renderers are kept for the glow.
        /// </summary>
        internal static DollModel MakeDoll(Transform owner)
        {
            EnsureDollAssets();
            Transform d = Node(owner, "Threadwraith doll model", Vector3.zero);
            Piece(d, "patched cloak", _cloak, _cloth, Vector3.zero, Vector3.one);
            Piece(d, "rolled collar", _bead, _leather, new Vector3(0, 0.56f, 0.012f), new Vector3(0.148f, 0.05f, 0.106f));
            Transform h = Node(d, "stitched hood joint", new Vector3(0.007f, 0.689f, 0.009f));
            Piece(h, "hood", _hood, _cloth, Vector3.zero, Vector3.one);
            Piece(h, "carved face", _mask, _bone, new Vector3(0, -0.025f, 0.088f), new Vector3(0.105f, 0.111f, 0.042f));
            var e = new Renderer[2];
            for (var i = 0; i < 2; i++)
            {
                // side -1 or 1 mirrors both the x offset and the roll angle of each paired piece.
                var side = i == 0 ? -1f : 1f;
                e[i] = Piece(h, "recessed glass eye", _bead, _eye, new Vector3(side * 0.048f, 0.002f, 0.127f), new Vector3(0.018f, 0.015f, 0.01f));
                Piece(d, "sleeve", _bead, _leather, new Vector3(side * 0.174f, 0.441f, 0.033f), new Vector3(0.045f, 0.108f, 0.042f), side * 25f);
                Piece(d, "carved hand", _bead, _bone, new Vector3(side * 0.217f, 0.355f, 0.062f), new Vector3(0.031f, 0.048f, 0.02f), side * 26f);
                Piece(d, "hem knot", _bead, _twine, new Vector3(side * 0.155f, 0.18f, 0.128f), new Vector3(0.027f, 0.031f, 0.019f), side * 30f);
            }
            // Five stitches alternate sides and tilt, each rising 0.064 and moving back 0.013 from
            // the one before it.
            for (var i = 0; i < 5; i++)
                Piece(d, "cross stitch", _bead, _twine,
                    new Vector3((i % 2 == 0 ? -1f : 1f) * 0.013f, 0.19f + 0.064f * i, 0.155f - 0.013f * i),
                    new Vector3(0.008f, 0.031f, 0.008f), i % 2 == 0 ? -58f : 57f);
            Piece(h, "threaded mouth", _bead, _leather, new Vector3(0.01f, -0.063f, 0.125f), new Vector3(0.007f, 0.04f, 0.006f), 81f);
            return new DollModel(d, h, e);
        }

        /// <summary>
        /// Plays the unravel variant when emerging and the thread-snap variant otherwise, each with
        /// a lazily evaluated clip source. Every call shown passes null for robe, so the clip comes
        /// from the EnemyPart lookup.
        /// </summary>
        internal static void Cue(EnemyRobe robe, Vector3 at, bool emerging)
        {
            NativeSounds.Play(emerging
                    ? NativeSounds.Variant("threadwraith.unravel",
                        () => robe?.robeAnim.sfxIdleBreak ?? NativeSounds.EnemyPart<EnemyRobe>()?.robeAnim.sfxIdleBreak,
                        0.73f, 0.62f)
                    : NativeSounds.Variant("threadwraith.thread-snap",
                        () => NativeSounds.EnemyPart<EnemyRobe>()?.robeAnim.sfxHurt, 1.14f, 0.46f), at, 1f);
        }

        /// <summary>
        /// SetParent with worldPositionStays false makes the following localPosition relative to
        /// owner.
        /// </summary>
        static Transform Node(Transform owner, string name, Vector3 at)
        {
            Transform t = new GameObject(name).transform;
            t.SetParent(owner, false);
            t.localPosition = at;
            return t;
        }

        /// <summary>
        /// Rotation is only a roll about local z, used to tilt mirrored pieces. The renderer is
        /// returned so MakeDoll can collect the eye renderers.
        /// </summary>
        static Renderer Piece(Transform owner, string name, Mesh mesh, Material material, Vector3 at, Vector3 scale,
            float angle = 0f)
        {
            Transform t = Node(owner, name, at);
            t.localScale = scale;
            t.localRotation = Quaternion.Euler(0, 0, angle);
            t.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            Renderer r = t.gameObject.AddComponent<MeshRenderer>();
            r.sharedMaterial = material;
            return r;
        }

        /// <summary>
        /// Uses Standard, falling back to Semiwork/Standard, with a fixed glossiness of 0.23.
        /// </summary>
        static Material Material(string name, Color color)
        {
            var m = new Material(Shader.Find("Standard") ?? Shader.Find("Semiwork/Standard"))
            { name = "Threadwraith " + name, color = color, hideFlags = HideFlags.HideAndDontSave };
            m.SetFloat("_Glossiness", 0.23f);
            return m;
        }

        // Eight-sided capped solids.
        static Mesh Mesh(string name, params (float y, float x, float z)[] rings)
        {
            var vertices = new List<Vector3>();
            var indices = new List<int>();
            // Vertex on a ring at one of eight sides. Sides are offset by half a step (22.5
            // degrees), and separate x and z radii give an elliptical cross-section.
            Vector3 At(int ring, int side)
            {
                var ry = rings[ring];
                var a = (side + 0.5f) * Mathf.PI * 2f / 8f;
                return new Vector3(Mathf.Sin(a) * ry.x, ry.y, Mathf.Cos(a) * ry.z);
            }
            void Face(Vector3 a, Vector3 b, Vector3 c)
            {
                // Each triangle gets its own three vertices, so RecalculateNormals produces flat,
                // faceted shading.
                int i = vertices.Count;
                vertices.Add(a);
                vertices.Add(b);
                vertices.Add(c);
                indices.Add(i);
                indices.Add(i + 1);
                indices.Add(i + 2);
            }
            var last = rings.Length - 1;
            for (var s = 0; s < 8; s++)
            {
                // Wraps side 7 back to 0 to close the loop.
                var n = (s + 1) % 8;
                for (var r = 0; r < last; r++)
                {
                    var a = At(r, s);
                    var b = At(r, n);
                    var c = At(r + 1, n);
                    var d = At(r + 1, s);
                    // Two triangles span each quad between ring r and ring r+1.
                    Face(a, b, c);
                    Face(a, c, d);
                }
                // Fans cap the bottom and top rings from a point on the axis, with opposite
                // winding so both caps face outward. The five-ring cloak gives 8 × (4 × 2 + 2) =
                // 80 triangles and 240 vertices.
                Face(Vector3.up * rings[0].y, At(0, n), At(0, s));
                Face(Vector3.up * rings[last].y, At(last, s), At(last, n));
            }
            var m = new Mesh { name = "Threadwraith " + name, hideFlags = HideFlags.HideAndDontSave };
            m.SetVertices(vertices);
            m.SetTriangles(indices, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }
    }

    /// <summary>
    /// A networked grab prop that waits at a floor point, watches for players, and hands a victim
    /// to its RobeHaunt source. It switches between a visible resting form and a hidden hunting
    /// form, and is removed by the host after it breaks or fails to bind.
    /// </summary>
    public sealed class RobeDoll : MonoBehaviour, IPunInstantiateMagicCallback
    {
        /// <summary>
        /// Radius is the detection distance; Dwell is how long, in World.Now units, a player must
        /// stay seen before becoming a victim.
        /// </summary>
        internal const float Radius = 6f;
        internal const float Dwell = 1.1f, Rearm = 10f;

        PhotonView _view;
        PhysGrabObject _physics;
        PhysGrabObjectImpactDetector _detector;
        Collider _hitbox;
        RobeArt.DollModel _art;
        RobeHaunt _source;
        /// <summary>
        /// _revision increases with each form update and orders them.
        /// </summary>
        int _sourceId, _revision;
        bool _bound, _broken, _crumbled;
        double _armedAt, _pollAt, _born, _removeAt, _lastApproach, _watchAt;
        Vector3? _watched;
        /// <summary>
        /// _entered maps a player id to when that player was first continuously seen; _inside and
        /// _left are scratch sets reused on each poll.
        /// </summary>
        readonly Dictionary<int, double> _entered = new Dictionary<int, double>();
        readonly HashSet<int> _inside = new HashSet<int>();
        readonly List<int> _left = new List<int>();
        internal int NetworkId => _view.ViewID;
        internal bool Hunting { get; private set; }
        internal bool Broken => _broken;
        internal RobeSiteKind SiteKind { get; private set; }
        internal Vector3 Floor { get; private set; }

        /// <summary>
        /// Allows relocation only for a bound, resting, unbroken doll, at least 50 after arming and
        /// 32 after the last approach, with no living player within 8 units (64 squared).
        /// </summary>
        internal bool CanRelocate(double now)
        {
            if (!_bound || Hunting || _broken || now < _armedAt + 50 || now < _lastApproach + 32) return false;
            foreach (var p in World.Players)
                if (World.Alive(p) && (p.transform.position - Floor).sqrMagnitude < 64f) return false;
            return true;
        }

        /// <summary>
        /// Break is hooked to the impact detector's destroy event; Floor starts at the spawn
        /// position until a form update moves it.
        /// </summary>
        void Awake()
        {
            _view = GetComponent<PhotonView>();
            _physics = GetComponent<PhysGrabObject>();
            _detector = GetComponent<PhysGrabObjectImpactDetector>();
            _hitbox = GetComponentInChildren<CapsuleCollider>();
            _detector.onDestroy.AddListener(Break);
            _art = RobeArt.MakeDoll(transform);
            _born = World.Now;
            Floor = transform.position;
        }

        /// <summary>
        /// Accepts only room views created by the master, with seven data entries: a tag string at
        /// 3, a positive source view id at 4, a site kind 0 to 4 at 5 and a valid armed time at 6.
        /// Any mismatch leaves the doll unbound, so Update hides it and the host removes it.
        /// </summary>
        public void OnPhotonInstantiate(PhotonMessageInfo info)
        {
            if (!_view.IsRoomView || !SemiFunc.MasterOnlyRPC(info)) return;
            var d = _view.InstantiationData;
            if (d == null || d.Length != 7 || (d[3] as string) != "lorrato.threadwraith.doll.v2" || !(d[4] is int i)
                || i <= 0 || !(d[5] is int k) || k < 0 || k > 4
                || !(d[6] is double a) || !RobeActors.ValidTime(a, World.Now + 2)) return;
            _sourceId = i;
            SiteKind = (RobeSiteKind)k;
            _armedAt = a;
            _bound = true;
        }

        /// <summary>
        /// Binds on the host with a direct source reference, so the view-id lookup in Update is not
        /// needed.
        /// </summary>
        internal void Bind(RobeHaunt source, RobeSiteKind kind, double armedAt)
        {
            _source = source;
            SiteKind = kind;
            _armedAt = armedAt;
            _bound = true;
        }

        void Update()
        {
            var now = World.Now;
            if (!_bound)
            {
                // The source RPC and doll buffer are independent. If only the
                // doll survived, clients hide it and the master removes it.
                _hitbox.enabled = false;
                _art.Root.gameObject.SetActive(false);
                if (World.Host) RobeActors.Remove(gameObject);
                return;
            }
            if (!_broken)
            {
                // Renewed every frame so the grab override never lapses while the doll is intact.
                _physics.OverrideGrabDisable(0.2f);
                // Pose runs only while resting; the doll counts as armed once now reaches
                // _armedAt.
                if (!Hunting) _art.Pose((float)(now - _born), now >= _armedAt, Watching(now));
                // The doll can buffer before its source shade does, so the
                // lookup is retried until the shade exists.
                if (_source == null)
                {
                    _source = PhotonView.Find(_sourceId)?.GetComponent<RobeHaunt>();
                    if (_source != null) _source.Track(this);
                }
            }
            // Everything below is host-only.
            if (!World.Host) return;
            if (_broken)
            {
                if (now >= _removeAt) RobeActors.Remove(gameObject);
                return;
            }
            // A source that has not appeared within 5 of the doll's birth gets the doll removed.
            if (_source == null) { if (now > _born + 5) RobeActors.Remove(gameObject); return; }
            // Polling is limited to once every 0.07 and starts only after arming, while resting
            // and in a level.
            if (Hunting || now < _armedAt || now < _pollAt || !RobeHaunt.InLevel) return;
            _pollAt = now + 0.07;
            var victim = Observe(now);
            if (victim != null) _source.TryAmbush(this, victim);
        }

        /// <summary>
        /// Cached for 0.15. Returns the position of the nearest living player within 6 units (36
        /// squared), or null before arming or when no one is near.
        /// </summary>
        Vector3? Watching(double now)
        {
            if (now < _armedAt) return null;
            if (now < _watchAt) return _watched;
            _watchAt = now + 0.15;
            _watched = null;
            var nearSq = 36f;
            foreach (var p in World.Players)
            {
                if (!World.Alive(p)) continue;
                var sq = (p.transform.position - Floor).sqrMagnitude;
                if (sq < nearSq) { nearSq = sq; _watched = p.transform.position; }
            }
            return _watched;
        }

        /// <summary>
        /// Host-only and one-shot; destroys the doll through the impact detector, the same path a
        /// hard collision takes.
        /// </summary>
        internal void Crumble()
        {
            if (!World.Host || !_bound || _broken || Hunting || _crumbled) return;
            _crumbled = true;
            _detector.DestroyObject(true, false);
        }

        /// <summary>
        /// Tracks living players within Radius who have a clear line from 0.62 above Floor to their
        /// chest. The victim is the one seen longest, once past Dwell: if A was first seen at 10.0
        /// and B at 10.5, then at 11.7 both qualify and A is chosen.
        /// </summary>
        PlayerAvatar Observe(double now)
        {
            _inside.Clear();
            PlayerAvatar victim = null;
            var oldest = double.MaxValue;
            foreach (var p in World.Players)
            {
                if (!World.Alive(p)) continue;
                if ((p.transform.position - Floor).sqrMagnitude > Radius * Radius) continue;
                if (World.Blocked(Floor + Vector3.up * 0.62f, World.Chest(p), transform)) continue;
                var id = World.Id(p);
                // Any player seen counts as an approach, which delays CanRelocate.
                _lastApproach = now;
                _inside.Add(id);
                if (!_entered.TryGetValue(id, out var since)) _entered[id] = since = now;
                if (now - since >= Dwell && since < oldest)
                {
                    victim = p;
                    oldest = since;
                }
            }
            // Ids of players no longer seen are collected first, because a Dictionary cannot be
            // changed while its keys are being enumerated; their timers restart on return.
            _left.Clear();
            foreach (var id in _entered.Keys)
                if (!_inside.Contains(id)) _left.Add(id);
            foreach (var id in _left) _entered.Remove(id);
            return victim;
        }

        /// <summary>
        /// Switches to the hunting form at the current floor; armed time 0 matters only once the
        /// doll returns.
        /// </summary>
        internal void BeginHunt() => Publish(true, Floor, transform.rotation, 0);

        /// <summary>
        /// Only while hunting. Lands on the proven arrival point if RobePlacement finds one,
        /// otherwise on the old Floor, and rearms 10 later.
        /// </summary>
        internal void ReturnToFloor(Vector3 echoFloor, Transform echo, Quaternion facing)
        {
            if (_broken || !Hunting) return;
            var floor = RobePlacement.TryArrival(echoFloor, echo, transform, out var proven, true)
                ? proven : Floor;
            Publish(false, floor, facing, World.Now + 10);
        }

        /// <summary>
        /// The host applies the form locally first. In a room it then replaces the buffered RPC, so
        /// late joiners receive only the newest form.
        /// </summary>
        void Publish(bool hunting, Vector3 floor, Quaternion facing, double armedAt)
        {
            if (!World.Host) return;
            var revision = _revision + 1;
            var yaw = facing.eulerAngles.y;
            AcceptForm(revision, hunting, floor, yaw, armedAt);
            if (!SemiFunc.IsMultiplayer() || !PhotonNetwork.InRoom) return;
            PhotonNetwork.RemoveBufferedRPCs(_view.ViewID, nameof(DollFormRPC));
            _view.RPC(nameof(DollFormRPC), RpcTarget.OthersBuffered, revision, hunting, floor, yaw, armedAt);
        }

        [PunRPC]
        public void DollFormRPC(int revision, bool hunting, Vector3 floor, float yaw, double armedAt,
            PhotonMessageInfo info = default(PhotonMessageInfo))
        {
            // Drops updates not from the master, not newer than the current revision, or with
            // non-finite values. The armed-time bound of now+11 leaves room for the 10 rearm
            // delay.
            if (!_bound || _broken || !SemiFunc.IsMultiplayer() || !SemiFunc.MasterOnlyRPC(info) || revision <= _revision
                || !World.Finite(floor) || !World.Finite(yaw) || !RobeActors.ValidTime(armedAt, World.Now + 11)) return;
            AcceptForm(revision, hunting, floor, yaw, armedAt);
        }

        /// <summary>
        /// Resetting _born replays Pose's grow animation and restarts the 5 source grace period.
        /// Entry timers are cleared, the transform and rigidbody are moved together, art and hitbox
        /// are hidden while hunting, and the unravel cue plays when hunting begins, the snap cue
        /// otherwise.
        /// </summary>
        void AcceptForm(int revision, bool hunting, Vector3 floor, float yaw, double armedAt)
        {
            _revision = revision;
            Hunting = hunting;
            Floor = floor;
            _armedAt = armedAt;
            _born = World.Now;
            _lastApproach = _born;
            _entered.Clear();
            var rotation = Quaternion.Euler(0, yaw, 0);
            transform.SetPositionAndRotation(floor, rotation);
            _physics.rb.position = floor;
            _physics.rb.rotation = rotation;
            _hitbox.enabled = !hunting;
            _art.Root.gameObject.SetActive(!hunting);
            RobeArt.Cue(null, floor, hunting);
        }

        void OnCollisionEnter(Collision hit)
        {
            // Only a hit with relative speed squared of at least 27 (about 5.2 units per second)
            // counts.
            if (!World.Host || !_bound || _broken || Hunting || hit.relativeVelocity.sqrMagnitude < 27f) return;
            var other = hit.rigidbody != null ? hit.rigidbody.GetComponent<PhysGrabObject>() : null;
            // Breaks only for another grabbable object that is neither a tumbling player nor an
            // enemy body.
            if (other != null && other.GetComponent<PlayerTumble>() == null && other.GetComponent<EnemyRigidbody>() == null)
                _detector.DestroyObject(true, false);
        }

        /// <summary>
        /// Runs once. It hides the doll, plays the snap cue and schedules removal 0.15 later, which
        /// the host carries out in Update.
        /// </summary>
        void Break()
        {
            if (_broken) return;
            _broken = true;
            _hitbox.enabled = false;
            _art.Root.gameObject.SetActive(false);
            _removeAt = World.Now + 0.15;
            RobeArt.Cue(null, Floor, false);
        }

        void OnDestroy()
        {
            // Unhooks Break so the detector no longer holds a handler for this component.
            if (_detector != null) _detector.onDestroy.RemoveListener(Break);
        }
    }
}

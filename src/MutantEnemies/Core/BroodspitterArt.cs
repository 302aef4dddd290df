/*
 * Builds and caches the Broodspitter's shared visual and audio assets, and runs a small pool of
 * bile-burst effects. Meshes and the flesh material come from an OBJ/MTL pair embedded in the
 * assembly and are parsed once on first use. The flesh material gets generated diffuse and
 * emission atlases. The splash and droplet materials are created lazily and kept in static fields
 * for the whole process. WarmScene is the usual entry point: it forces those lazy loads, preloads
 * sounds, builds the pool for the scene, and briefly renders two tiny copies so their shaders
 * compile. BroodBurstEffect instances are taken through SpawnBurst and hand themselves back
 * through ReturnBurst when their 0.55 s animation ends.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;
using Shader = UnityEngine.Shader;

namespace Lorrato.MutantEnemies.Core
{
    /// <summary>Broodspitter visuals: meshes loaded from the embedded OBJ/MTL model, procedural
    /// flesh and emission atlases, bile splash and droplet materials, larva and vomit audio, and a
    /// three-shot prewarmed burst effect pool.</summary>
    internal static class BroodspitterArt
    {
        /// <summary>
        /// These two colors are the ends of the random start-color range given to the burst
        /// droplets.
        /// </summary>
        internal static readonly Color BileGreen = new Color(0.62f, 0.9f, 0.24f, 1f);
        internal static readonly Color PaleBile = new Color(0.86f, 0.99f, 0.48f, 1f);

        /// <summary>
        /// Maps each OBJ object name to its mesh; it is filled only by EnsureObjLoaded, which
        /// clears it before parsing.
        /// </summary>
        private static readonly Dictionary<string, Mesh> ObjMeshes = new Dictionary<string, Mesh>();
        private static Material _sacMaterial;
        private static Material _splashMaterial;
        private static Material _particleMat;
        private static Texture2D _dropletTex;
        /// <summary>
        /// Holds inactive effects parented under _poolHolder, and every entry is meant to belong to
        /// the scene recorded in _poolSceneHandle.
        /// </summary>
        private static readonly Stack<BroodBurstEffect> BurstPool = new Stack<BroodBurstEffect>();
        private static GameObject _larvaPrefab;
        private static Transform _poolHolder;
        /// <summary>
        /// Starts at -1 so the first EnsureBurstPool call never matches and always builds a holder.
        /// </summary>
        private static int _poolSceneHandle = -1;
        /// <summary>
        /// Set once per process, so the shader warm-up runs on the first WarmScene only, whatever
        /// scene follows.
        /// </summary>
        private static bool _shadersWarmed;
        internal const string LarvaResourcePath = "Larva/Larva";
        /// <summary>
        /// Resources.Load is retried on each access while it returns null, and cached once it
        /// succeeds.
        /// </summary>
        internal static GameObject LarvaPrefab =>
            _larvaPrefab != null ? _larvaPrefab : (_larvaPrefab = Resources.Load<GameObject>(LarvaResourcePath));
        /// <summary>
        /// Reads the backing fields directly instead of the lazy properties, so checking health
        /// never triggers a load or a throw.
        /// </summary>
        internal static bool AssetsHealthy =>
            _sacMaterial != null && _splashMaterial != null && _particleMat != null && _dropletTex != null &&
            ObjMeshes.ContainsKey("DorsalBroodCluster") && ObjMeshes.ContainsKey("JawPustules") &&
            ObjMeshes.ContainsKey("TailPustule") && ObjMeshes.ContainsKey("HostPustuleCollar") &&
            ObjMeshes.ContainsKey("BileSplash");
        /// <summary>
        /// Parts and SacMaterial both trigger the one-time OBJ parse; the other three properties
        /// rebuild themselves whenever Unity reports the cached object as null, including after it
        /// has been destroyed.
        /// </summary>
        internal static IReadOnlyDictionary<string, Mesh> Parts { get { EnsureObjLoaded(); return ObjMeshes; } }
        internal static Material SacMaterial { get { EnsureObjLoaded(); return _sacMaterial; } }
        internal static Material SplashMaterial => _splashMaterial != null ? _splashMaterial : (_splashMaterial = BuildSplashMaterial());
        internal static Material DropletParticleMaterial => _particleMat != null ? _particleMat : (_particleMat = BuildParticleMaterial());
        internal static Texture2D DropletTexture => _dropletTex != null ? _dropletTex : (_dropletTex = BuildDropletTexture());

        internal static void Prewarm()
        {
            // EnsureObjLoaded throws when none of these three shaders exists, so this check lets
            // Prewarm skip the model instead of failing.
            if (Shader.Find("Standard") != null || Shader.Find("Semiwork/Standard") != null || Shader.Find("Sprites/Default") != null)
            {
                EnsureObjLoaded();
            }
            // Discarding each property value is enough to run its lazy getter and cache the asset.
            _ = LarvaPrefab;
            _ = SplashMaterial;
            _ = DropletParticleMaterial;
            _ = DropletTexture;
        }

        internal static void WarmAudio()
        {
            // The larva component is looked up once and captured by the lambdas below, so each
            // getter reads that same component.
            Larva larva = LarvaPrefab != null ? LarvaPrefab.GetComponent<Larva>() : null;
            NativeSounds.Preload("broodspitter.pop", () => larva != null ? larva.soundDestroySplat : null, 1.08f, 0.95f);
            NativeSounds.Preload("broodspitter.larva.notice", () => larva != null ? larva.soundNotice : null, 1.12f, 0.85f);
            NativeSounds.Preload("broodspitter.larva.land", () => larva != null ? larva.soundLand : null, 1.04f, 0.8f);
            // The vomit sound is read from another enemy type's part rather than from the larva;
            // the null-conditional chain gives null if any link is missing.
            NativeSounds.Preload("broodspitter.vomit", () => NativeSounds.EnemyPart<EnemySlowMouth>()?.semiPuke?.soundPukeStart, 0.88f, 0.9f);
        }

        /// <summary>Prepares the scene-owned burst pool and, once, shows tiny short-lived copies of
        /// the cluster and splash so their shaders are compiled ahead of use.</summary>
        internal static void WarmScene(Scene scene, Vector3 nearPoint)
        {
            Prewarm();
            WarmAudio();
            // An invalid scene falls back to the active scene, so the pool and warm-up objects
            // always land in a real scene.
            if (!scene.IsValid()) scene = SceneManager.GetActiveScene();
            EnsureBurstPool(scene);
            // With a null graphics device nothing renders, so the warm-up is skipped while the
            // pool is still built above.
            if (_shadersWarmed || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                return;
            }
            _shadersWarmed = true;
            Camera camera = Camera.main;
            // The warm-up copies are placed 1.5 units in front of the main camera so they are
            // inside the view; without a main camera the caller's point is used.
            Vector3 point = camera != null ? camera.transform.position + camera.transform.forward * 1.5f : nearPoint;
            SpawnWarmup(scene, point, "cluster", Parts["DorsalBroodCluster"], SacMaterial);
            SpawnWarmup(scene, point, "splash", Parts["BileSplash"], SplashMaterial);
        }

        /// <summary>A tiny renderer that lives for a tenth of a second.</summary>
        private static void SpawnWarmup(Scene scene, Vector3 pos, string tag, Mesh mesh, Material mat)
        {
            var go = new GameObject("Broodspitter prewarm " + tag);
            // New GameObjects start in the active scene, so they are moved when a different target
            // scene was given.
            if (scene.IsValid() && go.scene != scene) SceneManager.MoveGameObjectToScene(go, scene);
            go.transform.position = pos;
            // A scale of 0.0004 keeps the mesh practically invisible while it is still drawn,
            // which is what makes the shader compile.
            go.transform.localScale = Vector3.one * 0.0004f;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            Renderer rend = go.AddComponent<MeshRenderer>();
            rend.sharedMaterial = mat;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;
            rend.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            // The copy is destroyed after 0.1 s, which gives it a few frames to render first.
            UnityEngine.Object.Destroy(go, 0.1f);
        }

        internal static void EnsureBurstPool(Scene scene)
        {
            if (!scene.IsValid()) scene = SceneManager.GetActiveScene();
            // The pool is kept while its holder still exists and the scene handle matches; a scene
            // change or a destroyed holder leads to a full rebuild.
            if (_poolHolder != null && _poolSceneHandle == scene.handle) return;
            // Effects pooled for an earlier scene are popped and destroyed before the new holder
            // is made.
            while (BurstPool.Count > 0)
            {
                BroodBurstEffect stale = BurstPool.Pop();
                if (stale != null && stale.gameObject != null) UnityEngine.Object.Destroy(stale.gameObject);
            }
            if (_poolHolder != null) UnityEngine.Object.Destroy(_poolHolder.gameObject);
            var holder = new GameObject("Broodspitter burst pool");
            if (scene.IsValid() && holder.scene != scene) SceneManager.MoveGameObjectToScene(holder, scene);
            _poolHolder = holder.transform;
            _poolSceneHandle = scene.handle;
            // Three effects are prebuilt; SpawnBurst creates more on demand, and ReturnBurst
            // pushes those back too, so the stack can grow past three.
            for (int i = 0; i < 3; i++)
            {
                BurstPool.Push(CreateBurstEffect(scene));
            }
        }

        private static BroodBurstEffect CreateBurstEffect(Scene scene)
        {
            var go = new GameObject("Broodspitter bile pop");
            // Effects are parented under the holder when one exists, which also puts them in the
            // holder's scene.
            if (_poolHolder != null) go.transform.SetParent(_poolHolder, false);
            else if (scene.IsValid() && go.scene != scene) SceneManager.MoveGameObjectToScene(go, scene);
            // The GameObject is still active here, so Unity runs BroodBurstEffect.Awake
            // immediately and the crown and particle system are built now, not at first spawn.
            var fx = go.AddComponent<BroodBurstEffect>();
            go.SetActive(false);
            return fx;
        }

        internal static void SpawnBurst(Scene scene, Vector3 position, Vector3 normal)
        {
            EnsureBurstPool(scene);
            BroodBurstEffect fx = null;
            // Entries that are null, destroyed or in another scene are popped and dropped until a
            // usable one turns up.
            while (BurstPool.Count > 0 && fx == null)
            {
                BroodBurstEffect candidate = BurstPool.Pop();
                if (candidate != null && candidate.gameObject != null && candidate.gameObject.scene == scene) fx = candidate;
            }
            if (fx == null) fx = CreateBurstEffect(scene);
            // Re-parenting with worldPositionStays false keeps the effect under the holder; Play
            // then sets the world pose.
            fx.transform.SetParent(_poolHolder, false);
            fx.gameObject.SetActive(true);
            fx.Play(position, normal);
        }

        internal static void ReturnBurst(BroodBurstEffect fx)
        {
            if (fx == null || fx.gameObject == null) return;
            fx.ResetForPool();
            // An effect from a scene other than the holder's is destroyed instead of pooled, which
            // keeps the stack limited to one scene.
            if (_poolHolder == null || fx.gameObject.scene != _poolHolder.gameObject.scene)
            {
                fx.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(fx.gameObject);
                return;
            }
            // The effect is deactivated before it is pushed, which stops its Update, so a pooled
            // effect never ticks.
            fx.gameObject.SetActive(false);
            fx.transform.SetParent(_poolHolder, false);
            BurstPool.Push(fx);
        }

        /// <summary>A separate visual piece built from one named model part under the given parent.</summary>
        internal static Transform Piece(string partName, Transform parent)
        {
            EnsureObjLoaded();
            var go = new GameObject("Broodspitter " + partName);
            go.transform.SetParent(parent, false);
            // An unknown part name throws KeyNotFoundException from the dictionary indexer.
            go.AddComponent<MeshFilter>().sharedMesh = ObjMeshes[partName];
            Renderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = _sacMaterial;
            // Only BileSplash is treated as see-through: it neither casts nor receives shadows,
            // while every other part does both.
            bool transparent = partName == "BileSplash";
            r.shadowCastingMode = transparent ? UnityEngine.Rendering.ShadowCastingMode.Off : UnityEngine.Rendering.ShadowCastingMode.On;
            r.receiveShadows = !transparent;
            r.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            r.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            r.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            return go.transform;
        }

        private static string ReadEmbedded(string ext)
        {
            // The resource name is the fixed prefix plus the extension, such as "mtl" or "obj"; a
            // missing resource throws instead of handing a null stream to the reader.
            using (Stream s = typeof(BroodspitterArt).Assembly.GetManifestResourceStream(
                "Lorrato.MutantEnemies.broodspitter." + ext) ?? throw new InvalidOperationException("Broodspitter model missing: " + ext))
            using (var reader = new StreamReader(s))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Invariant culture makes "0.5" parse the same under every system locale.
        /// </summary>
        private static float F(string value) => float.Parse(value, CultureInfo.InvariantCulture);

        private static void EnsureObjLoaded()
        {
            // _sacMaterial is assigned only at the very end, so a parse that throws partway leaves
            // it null and the next access reparses from scratch.
            if (_sacMaterial != null) return;
            ObjMeshes.Clear();
            var materialIndexes = new Dictionary<string, int>();
            var diffuse = new List<Color>();
            var emission = new List<Color>();
            string currentMaterial = "";
            foreach (var raw in ReadEmbedded("mtl").Split('\n'))
            {
                string[] p = raw.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // A Kd line is attached to the most recent newmtl name; a Kd before any newmtl is
                // stored under the empty string.
                if (p.Length == 2 && p[0] == "newmtl") currentMaterial = p[1];
                if (p.Length == 4 && p[0] == "Kd")
                {
                    // The index is the material's cell position in both atlases; a second Kd for
                    // the same name adds another cell and moves the index to it.
                    materialIndexes[currentMaterial] = diffuse.Count;
                    diffuse.Add(new Color(F(p[1]), F(p[2]), F(p[3])));
                    // Only these three material names get a non-black emission color; every other
                    // material emits black.
                    emission.Add(currentMaterial == "LarvaCore" ? new Color(0.62f, 0.94f, 0.25f) :
                        currentMaterial == "BileGlow" ? new Color(0.30f, 0.56f, 0.08f) :
                        currentMaterial == "SlimeRim" ? new Color(0.10f, 0.18f, 0.03f) : Color.black);
                }
            }

            var positions = new List<Vector3>();
            var normalsIn = new List<Vector3>();
            var uvsIn = new List<Vector2>();
            var verts = new List<Vector3>();
            var vn = new List<Vector3>();
            var uv = new List<Vector2>();
            var tris = new List<int>();
            string partName = "";
            int materialIndex = 0;
            void Save()
            {
                // The local function flushes the vertices gathered so far into a mesh named after
                // the current part; it ignores an empty buffer or an unnamed part, so the call on
                // the first "o" line does nothing.
                if (verts.Count == 0 || string.IsNullOrEmpty(partName)) return;
                var mesh = new Mesh { name = "Broodspitter " + partName, hideFlags = HideFlags.HideAndDontSave };
                mesh.SetVertices(verts); mesh.SetNormals(vn); mesh.SetUVs(0, uv); mesh.SetTriangles(tris, 0);
                // UploadMeshData(false) sends the data to the GPU while keeping it readable on the
                // CPU.
                mesh.RecalculateBounds(); mesh.UploadMeshData(false); ObjMeshes[partName] = mesh;
                verts.Clear(); vn.Clear(); uv.Clear(); tris.Clear();
            }
            foreach (var raw in ReadEmbedded("obj").Split('\n'))
            {
                string[] p = raw.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (p.Length == 0) continue;
                switch (p[0])
                {
                    // Each "o" line closes the previous object before the new name takes effect;
                    // the Save call after the loop closes the last one.
                    case "o": Save(); partName = p[1]; break;
                    case "v": positions.Add(new Vector3(F(p[1]), F(p[2]), F(p[3]))); break;
                    case "vt": uvsIn.Add(new Vector2(F(p[1]), F(p[2]))); break;
                    case "vn": normalsIn.Add(new Vector3(F(p[1]), F(p[2]), F(p[3]))); break;
                    // An unknown material name throws KeyNotFoundException, because
                    // materialIndexes is read with the indexer.
                    case "usemtl": materialIndex = materialIndexes[p[1]]; break;
                    case "f":
                        // Only three-corner faces are accepted, and each corner must have a normal
                        // index in its third slot.
                        if (p.Length != 4) throw new InvalidOperationException("Broodspitter model must be triangulated.");
                        for (int c = 1; c <= 3; c++)
                        {
                            string[] refs = p[c].Split('/');
                            verts.Add(positions[int.Parse(refs[0], CultureInfo.InvariantCulture) - 1]);
                            bool hasTexcoord = refs.Length >= 2 && !string.IsNullOrEmpty(refs[1]);
                            // OBJ indices are 1-based, hence the minus one. A corner without a
                            // texture coordinate gets the center of its material's atlas cell:
                            // with 4 materials and index 1, u = 1.5 / 4 = 0.375, the middle of the
                            // cell spanning 0.25 to 0.5.
                            uv.Add(hasTexcoord ? uvsIn[int.Parse(refs[1], CultureInfo.InvariantCulture) - 1] : new Vector2((materialIndex + 0.5f) / diffuse.Count, 0.5f));
                            vn.Add(normalsIn[int.Parse(refs[2], CultureInfo.InvariantCulture) - 1]);
                            // Corners are never shared between faces, so each triangle index just
                            // equals its vertex position and the mesh shading comes out flat per
                            // face.
                            tris.Add(tris.Count);
                        }
                        break;
                }
            }
            Save();
            // Checked after parsing so that a model missing any required part fails here with its
            // name, instead of failing later inside Piece or AssetsHealthy.
            foreach (string name in new[] { "DorsalBroodCluster", "JawPustules", "TailPustule", "HostPustuleCollar", "BileSplash" })
            {
                if (!ObjMeshes.ContainsKey(name)) throw new InvalidOperationException("Broodspitter model incomplete: " + name);
            }
            // The first shader found among the three is used, and the same fallback order is
            // checked in Prewarm.
            _sacMaterial = new Material(Shader.Find("Standard") ?? Shader.Find("Semiwork/Standard") ??
                Shader.Find("Sprites/Default") ?? throw new InvalidOperationException("Broodspitter lit shader unavailable."))
            {
                name = "Broodspitter organic flesh and larva cysts",
                mainTexture = AtlasTex(diffuse, "Broodspitter flesh atlas", false),
                enableInstancing = true,
                hideFlags = HideFlags.HideAndDontSave
            };
            if (_sacMaterial.HasProperty("_Glossiness")) _sacMaterial.SetFloat("_Glossiness", 0.36f);
            if (_sacMaterial.HasProperty("_Metallic")) _sacMaterial.SetFloat("_Metallic", 0.02f);
            // Emission is set up only when the chosen shader has an emission map, so a fallback
            // shader without one just gets no glow.
            if (_sacMaterial.HasProperty("_EmissionMap"))
            {
                _sacMaterial.SetTexture("_EmissionMap", AtlasTex(emission, "Broodspitter bile emission atlas", true));
                _sacMaterial.EnableKeyword("_EMISSION");
                _sacMaterial.SetColor("_EmissionColor", Color.white * 0.65f);
            }
        }

        private static Texture2D AtlasTex(List<Color> values, string texName, bool emitMap)
        {
            const int FaceSize = 32;
            // The atlas is one row of 32-pixel cells, one per MTL color, in the order the colors
            // were read; 5 colors give a 160x32 texture.
            int width = values.Count * FaceSize;
            Texture2D atlas = new Texture2D(width, FaceSize, TextureFormat.RGBA32, false)
            {
                name = texName,
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave
            };
            var pixels = new Color[width * FaceSize];
            for (int material = 0; material < values.Count; material++)
            {
                Color value = values[material];
                // Only the last three cells in MTL order get any emission strength; all earlier
                // cells stay black in the emission atlas whatever color they hold.
                bool isEmitted = material >= values.Count - 3;
                for (int y = 0; y < FaceSize; y++)
                {
                    for (int x = 0; x < FaceSize; x++)
                    {
                        int hash = material * 73856093 ^ x * 19349663 ^ y * 83492791;
                        hash = (hash ^ (int)((uint)hash >> 13)) * 1540483477;
                        // The integer hash of the cell index and pixel position gives a repeatable
                        // noise value from -0.5 to about 0.5.
                        float grain = (((hash ^ (int)((uint)hash >> 15)) & 255) / 255f) - 0.5f;
                        if (emitMap)
                        {
                            // Emitting pixels range from 0.70 to 0.94 times the cell's emission
                            // color.
                            float strength = isEmitted ? 0.82f + 0.24f * grain : 0f;
                            pixels[y * width + material * FaceSize + x] = value * strength;
                        }
                        else
                        {
                            // Grain varies brightness by about ±7%, and every fifth row is lifted
                            // by 0.04 while the other rows drop by 0.02, which gives faint
                            // stripes; each channel is then clamped to 0–1.
                            float grade = 1f + grain * 0.14f + (y % 5 == 0 ? 0.04f : -0.02f);
                            pixels[y * width + material * FaceSize + x] = new Color(Mathf.Clamp01(value.r * grade),
                                Mathf.Clamp01(value.g * grade), Mathf.Clamp01(value.b * grade), 1f);
                        }
                    }
                }
            }
            atlas.SetPixels(pixels);
            // No mipmaps are built, and passing true frees the CPU copy, so the atlas can't be
            // read back or edited afterwards.
            atlas.Apply(false, true);
            return atlas;
        }

        /// <summary>Translucent bile-green material for the splash crown.</summary>
        private static Material BuildSplashMaterial() => new Material(
            Shader.Find("Sprites/Default") ?? Shader.Find("Particles/Standard Unlit") ??
            Shader.Find("Standard") ?? throw new InvalidOperationException("Broodspitter splash shader unavailable."))
        {
            name = "Broodspitter bile splash",
            color = new Color(0.76f, 0.96f, 0.34f, 0.85f),
            hideFlags = HideFlags.HideAndDontSave
        };

        /// <summary>Bile-green droplet particle material using the soft droplet texture.</summary>
        private static Material BuildParticleMaterial() => new Material(
            Shader.Find("Sprites/Default") ?? Shader.Find("Particles/Standard Unlit") ??
            Shader.Find("Standard") ?? throw new InvalidOperationException("Broodspitter particle shader unavailable."))
        {
            name = "Broodspitter bile droplet",
            color = new Color(0.72f, 0.96f, 0.28f, 0.92f),
            mainTexture = DropletTexture,
            hideFlags = HideFlags.HideAndDontSave
        };

        /// <summary>Soft round drop with a squared radial alpha falloff, 32x32 RGBA32.</summary>
        private static Texture2D BuildDropletTexture()
        {
            const int Size = 32;
            var pixels = new Color32[Size * Size];
            for (int y = 0; y < Size; y++)
            {
                float v = (y + 0.5f) / Size * 2f - 1f;
                for (int x = 0; x < Size; x++)
                {
                    float u = (x + 0.5f) / Size * 2f - 1f;
                    float d = Mathf.Sqrt(u * u + v * v);
                    float falloff = Mathf.Clamp01(1f - d);
                    // Squaring the linear falloff softens the edge: at half the radius the alpha
                    // is 0.25 × 255, which rounds to 64, and from the edge outward it is 0.
                    falloff *= falloff;
                    // Every pixel has the same green; only alpha changes across the disc.
                    pixels[y * Size + x] = new Color32(198, 250, 88, (byte)Mathf.RoundToInt(falloff * 255f));
                }
            }
            var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false)
            {
                name = "Broodspitter droplet tex",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.HideAndDontSave
            };
            tex.SetPixels32(pixels);
            tex.Apply(false, true);
            return tex;
        }
    }

    /// <summary>Short-lived 3D bile splash for a popped cyst or planted egg: the crown grows with a
    /// quadratic ease-out while fading in size and spinning, plus a burst of bile droplets. Pooled.</summary>
    internal sealed class BroodBurstEffect : MonoBehaviour
    {
        /// <summary>
        /// Droplets live 0.42 s from a burst at time zero, so all have expired before the effect
        /// returns itself at 0.55 s.
        /// </summary>
        private const float Lifetime = 0.55f;
        private Transform _crown;
        private ParticleSystem _droplets;
        private float _age;
        private Vector3 _origin;
        private Quaternion _rot;

        /// <summary>
        /// Runs once per instance at creation, so every later Play reuses this same crown and
        /// particle system.
        /// </summary>
        private void Awake()
        {
            BroodspitterArt.Prewarm();
            _crown = BroodspitterArt.Piece("BileSplash", transform);
            // Piece assigns the flesh material, so it is replaced here with the translucent splash
            // material.
            _crown.GetComponent<Renderer>().sharedMaterial = BroodspitterArt.SplashMaterial;
            var particleGo = new GameObject("Bile droplets");
            particleGo.transform.SetParent(transform, false);
            _droplets = particleGo.AddComponent<ParticleSystem>();
            var main = _droplets.main;
            main.loop = false;
            main.playOnAwake = false;
            main.duration = 0.45f;
            main.startLifetime = 0.42f;
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.6f, 4.2f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.18f);
            main.gravityModifier = 0.9f;
            main.startColor = new ParticleSystem.MinMaxGradient(BroodspitterArt.BileGreen, BroodspitterArt.PaleBile);
            main.maxParticles = 24;
            var emission = _droplets.emission;
            emission.rateOverTime = 0f;
            // Emission is a single burst of 12 droplets at time zero with no continuous rate,
            // within the 24-particle cap.
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 12) });
            var shape = _droplets.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.16f;
            var pr = _droplets.GetComponent<ParticleSystemRenderer>();
            pr.sharedMaterial = BroodspitterArt.DropletParticleMaterial;
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            pr.receiveShadows = false;
        }

        internal void Play(Vector3 position, Vector3 normal)
        {
            _age = 0f;
            _origin = position;
            // Normals shorter than 0.1 are treated as missing and replaced by up, which avoids
            // normalizing a near-zero vector.
            Vector3 dir = normal.sqrMagnitude > 0.01f ? normal.normalized : Vector3.up;
            _rot = World.SafeLook(dir, Vector3.up, Vector3.forward);
            transform.SetPositionAndRotation(_origin, _rot);
            _crown.localScale = Vector3.one * 0.18f;
            // Stopping and clearing first makes a reused effect restart its burst from zero
            // instead of resuming leftover droplets.
            _droplets.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            _droplets.Play();
        }

        /// <summary>
        /// Called by ReturnBurst before the effect is deactivated, so a pooled effect carries no
        /// running droplets into its next Play.
        /// </summary>
        internal void ResetForPool()
        {
            _age = 0f;
            if (_droplets != null) _droplets.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        private void Update()
        {
            _age += Time.deltaTime;
            // The return happens before any more scaling, so the last frame leaves the crown at
            // its last computed size.
            if (_age >= Lifetime) { BroodspitterArt.ReturnBurst(this); return; }
            float p = _age / Lifetime;
            // The ease-out is 1 − (1 − p)², for example 0.75 at p = 0.5.
            float eased = 1f - (1f - p) * (1f - p);
            // Growth toward 0.62 is offset by a shrink factor that falls to 0.25: at p = 0.5 the
            // scale is 0.51 × 0.625 ≈ 0.32, and near the end it is about 0.155. The 0.02 floor
            // keeps the crown from collapsing.
            float scale = Mathf.Lerp(0.18f, 0.62f, eased) * (1f - p * 0.75f);
            _crown.localScale = Vector3.one * Mathf.Max(0.02f, scale);
            // The crown spins at 240 degrees per second around its local Z, which points along the
            // surface normal, so it turns about 132 degrees over the full lifetime.
            _crown.localRotation = Quaternion.Euler(0f, 0f, _age * 240f);
        }
    }
}

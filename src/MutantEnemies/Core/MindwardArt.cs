using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Rendering = UnityEngine.Rendering;

namespace Lorrato.MutantEnemies.Core
{
    /// <summary>
    /// The Mindward's three-dimensional art direction: a soft psychic-blue force-field
    /// dome carrying a procedural hex lattice, a luminous floating torus, a psychic-energy
    /// ripple, and a shatter that bursts outward into crystalline shards — all authored in code.
    ///
    /// Everything here is built client-side: meshes, a procedural 128×128 lattice texture,
    /// materials on shaders that already exist in the game, and a scene-local effect pool.
    /// No AssetBundle asset is introduced.
    /// </summary>
    internal static class MindwardArt
    {
        /// <summary>
        /// True when every shared mesh, texture and material has been built.
        /// </summary>
        internal static bool AssetsHealthy =>
            _domeMesh != null && _ringMesh != null && _rippleMesh != null && _shardMesh != null &&
            _hexTexture != null && _glowDotTexture != null && _personalDomeMat != null &&
            _expandedDomeMat != null && _interiorDomeMat != null && _ringPersonalMat != null &&
            _ringExpandedMat != null && _rippleMat != null && _shardMat != null && _particleMat != null;

        // -------------------------------------------------------------------------------------
        // Meshes
        // -------------------------------------------------------------------------------------

        private static Mesh _domeMesh;
        private static Mesh _ringMesh;
        private static Mesh _rippleMesh;
        private static Mesh _shardMesh;

        /// <summary>
        /// A unit sphere (radius 1) subdivided from an octahedron. Flat-shaded triangles
        /// (3 unshared verts each) with longitude/latitude UVs so the lattice texture tiles
        /// across the facets.
        /// </summary>
        internal static Mesh DomeMesh => _domeMesh != null ? _domeMesh : (_domeMesh = BuildSphereMesh(2));

        /// <summary>
        /// A glowing torus in the XZ plane with a constant vertex colour, for the held/soul ring.
        /// </summary>
        internal static Mesh RingMesh => _ringMesh != null ? _ringMesh : (_ringMesh = BuildRingMesh(48, 0.011f));

        /// <summary>
        /// A pair of flat, flipped annular sheets facing +Z and -Z for the deflect energy
        /// ripple. This gives the effect a hollow, two-sided energy look instead of a solid,
        /// disc-like cap.
        /// </summary>
        internal static Mesh RippleMesh => _rippleMesh != null ? _rippleMesh : (_rippleMesh = BuildRippleDiscMesh(24));

        /// <summary>
        /// A small diamond crystal shard for the shatter burst (constant pale vertex colour so
        /// a per-renderer tint then reads on it).
        /// </summary>
        internal static Mesh ShardMesh => _shardMesh != null ? _shardMesh : (_shardMesh = BuildShardMesh());

        // -------------------------------------------------------------------------------------
        // Lattice texture (procedural hex pattern, built once at runtime as RGBA32)
        // -------------------------------------------------------------------------------------

        private static Texture2D _hexTexture;
        private static Texture2D _glowDotTexture;

        /// <summary>
        /// A 128×128 luminous hex-lattice texture (blue lattice lines on a faint translucent
        /// base, so materials tint it and the emission pass picks the lines up as glowing strands).
        /// Wraps with Repeat.
        /// </summary>
        internal static Texture2D HexTexture => _hexTexture != null
            ? _hexTexture
            : (_hexTexture = BuildHexGridTexture());

        /// <summary>
        /// A tiny soft radial glow texture for the sparks that drift off the shatter shards.
        /// </summary>
        internal static Texture2D GlowDotTexture => _glowDotTexture != null
            ? _glowDotTexture
            : (_glowDotTexture = BuildGlowDotTexture());

        // -------------------------------------------------------------------------------------
        // Materials (Standard shader, with particle/sprite fallbacks)
        // -------------------------------------------------------------------------------------

        /// <summary>Personal material's exact RGBA (alpha separate from colour.a, which vertex tints use).</summary>
        internal static readonly Color PersonalColor = new Color(0.22f, 0.58f, 1.0f, 0.44f);

        /// <summary>Expanded material's exact RGBA.</summary>
        internal static readonly Color ExpandedColor = new Color(0.48f, 0.30f, 1.0f, 0.48f);

        /// <summary>Interior mirror-lattice's exact RGBA.</summary>
        internal static readonly Color InteriorColor = new Color(0.36f, 0.42f, 1.0f, 0.18f);

        /// <summary>Personal ring's exact RGBA.</summary>
        internal static readonly Color RingPersonalColor = new Color(0.38f, 0.82f, 1.0f, 0.80f);

        /// <summary>Expanded ring's exact RGBA.</summary>
        internal static readonly Color RingExpandedColor = new Color(0.68f, 0.44f, 1.0f, 0.84f);

        /// <summary>Ripple's exact RGBA.</summary>
        internal static readonly Color RippleColor = new Color(0.62f, 0.90f, 1.0f, 0.90f);

        private static Material _personalDomeMat;
        private static Material _expandedDomeMat;
        private static Material _interiorDomeMat;
        private static Material _ringPersonalMat;
        private static Material _ringExpandedMat;
        private static Material _rippleMat;
        private static Material _shardMat;
        private static Material _particleMat;

        /// <summary>
        /// Each getter tests with Unity's overloaded null, so a material that has been destroyed
        /// counts as missing and is rebuilt on next access.
        /// </summary>
        internal static Material PersonalDomeMaterial =>
            _personalDomeMat != null ? _personalDomeMat : (_personalDomeMat = BuildShaderMaterial("Mindward personal dome", PersonalColor, HexTexture, new Color(0.20f, 0.52f, 0.92f)));

        internal static Material ExpandedDomeMaterial =>
            _expandedDomeMat != null ? _expandedDomeMat : (_expandedDomeMat = BuildShaderMaterial("Mindward expanded dome", ExpandedColor, HexTexture, new Color(0.42f, 0.24f, 0.92f)));

        internal static Material InteriorDomeMaterial =>
            _interiorDomeMat != null ? _interiorDomeMat : (_interiorDomeMat = BuildShaderMaterial("Mindward interior dome", InteriorColor, HexTexture, new Color(0.18f, 0.24f, 0.58f)));

        internal static Material RingPersonalMaterial =>
            _ringPersonalMat != null ? _ringPersonalMat : (_ringPersonalMat = BuildShaderMaterial("Mindward personal ring", RingPersonalColor, null, new Color(0.30f, 0.68f, 0.92f)));

        internal static Material RingExpandedMaterial =>
            _ringExpandedMat != null ? _ringExpandedMat : (_ringExpandedMat = BuildShaderMaterial("Mindward expanded ring", RingExpandedColor, null, new Color(0.52f, 0.30f, 0.92f)));

        internal static Material RippleMaterial =>
            _rippleMat != null ? _rippleMat : (_rippleMat = BuildShaderMaterial("Mindward deflect ripple", RippleColor, null, new Color(0.65f, 0.90f, 1.0f)));

        internal static Material ShardMaterial =>
            _shardMat != null ? _shardMat : (_shardMat = BuildShaderMaterial("Mindward shatter shard", new Color(0.58f, 0.86f, 1.0f, 0.88f), null, new Color(0.42f, 0.72f, 0.95f)));

        internal static Material ParticleMaterial =>
            _particleMat != null ? _particleMat : (_particleMat = BuildShaderMaterial("Mindward spark particle", new Color(0.65f, 0.92f, 1.0f, 0.92f), GlowDotTexture, new Color(0.5f, 0.80f, 0.95f)));

        /// <summary>Force every shared mesh/texture/material to materialise now, ahead of the
        /// fight, so the lazy builders do not run inside the spawn path.</summary>
        internal static void Prewarm()
        {
            // The shader-free items come first. The material builders below read HexTexture and
            // GlowDotTexture, which are therefore already built.
            _ = DomeMesh;
            _ = RingMesh;
            _ = RippleMesh;
            _ = ShardMesh;
            _ = HexTexture;
            _ = GlowDotTexture;

            // Material builds need a real shader. Without any of the candidates the builder
            // would throw, so stop here. Meshes and textures above are shader-free and safe to warm.
            if (Shader.Find("Particles/Standard Unlit") == null
                && Shader.Find("Sprites/Default") == null
                && Shader.Find("Standard") == null)
                return;

            _ = PersonalDomeMaterial;
            _ = ExpandedDomeMaterial;
            _ = InteriorDomeMaterial;
            _ = RingPersonalMaterial;
            _ = RingExpandedMaterial;
            _ = RippleMaterial;
            _ = ShardMaterial;
            _ = ParticleMaterial;
        }

        /// <summary>Preload the Mindward's six scripted cues as native sounds, borrowing the
        /// Floater's own sounds: the charge-attack loop as the continuous hum, the charge-attack
        /// start as the expand swell, AttackUpLocal as the deflect, MoveShort as the ricochet,
        /// AttackDownLocal as the shatter and MoveLong as the reform. The hum's loop is then
        /// warmed once.</summary>
        internal static void WarmAudio()
        {
            // Only the hum's Sound is kept, because it is the one passed to WarmOnce. The sources
            // are lambdas, so nothing is read from the Floater here, and a null Floater or
            // animator makes a lambda yield null.
            Sound humSfx = NativeSounds.Preload("mindward.hum",
                () => NativeSounds.EnemyPart<EnemyFloater>()?.animator?.sfxChargeAttackLoop,
                pitch: 0.72f, volume: 0.30f);
            NativeSounds.Preload("mindward.expand",
                () => NativeSounds.EnemyPart<EnemyFloater>()?.animator?.sfxChargeAttackStart,
                pitch: 0.85f, volume: 0.55f);
            NativeSounds.Preload("mindward.deflect",
                () => NativeSounds.EnemyPart<EnemyFloater>()?.animator?.sfxAttackUpLocal,
                pitch: 1.42f, volume: 0.58f);
            NativeSounds.Preload("mindward.ricochet",
                () => NativeSounds.EnemyPart<EnemyFloater>()?.animator?.sfxMoveShort,
                pitch: 1.65f, volume: 0.42f);
            NativeSounds.Preload("mindward.shatter",
                () => NativeSounds.EnemyPart<EnemyFloater>()?.animator?.sfxAttackDownLocal,
                pitch: 1.35f, volume: 0.72f);
            NativeSounds.Preload("mindward.reform",
                () => NativeSounds.EnemyPart<EnemyFloater>()?.animator?.sfxMoveLong,
                pitch: 1.25f, volume: 0.45f);
            NativeSoundLoop.WarmOnce(humSfx);
        }

        private static bool _shadersWarmed;

        /// <summary>One-time GPU warmup: binding a shader for the first time costs a few ms, and
        /// doing it in the spawn path was a hitch risk on a cold client. Spawns a tiny throwaway
        /// mesh per material that destroys itself shortly after.</summary>
        internal static void WarmScene(Scene scene, Vector3 nearPoint)
        {
            Prewarm();
            WarmAudio();
            if (!scene.IsValid())
                scene = SceneManager.GetActiveScene();
            // Pools are ensured before the once-only guard, so every scene gets its pool, even on
            // a device with no GPU or after the shaders were warmed.
            EnsurePools(scene);

            // A Null graphics device has no GPU, so there is nothing to warm. The flag is static,
            // so warming happens once per process, not once per scene.
            if (_shadersWarmed || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
                return;
            // Set before spawning, so a later call never repeats the warmup, even if a spawn below
            // throws.
            _shadersWarmed = true;

            // Warm the shaders the VFX users actually bind: right in front of the camera so
            // culling cannot skip the throwaway mesh, at a tiny scale so it is a single
            // invisible speck if anything does see it.
            Camera cam = Camera.main;
            // Falls back to the caller's point when no camera is tagged MainCamera.
            Vector3 p = cam != null ? cam.transform.position + cam.transform.forward * 1.5f : nearPoint;
            SpawnWarmup(scene, p, "dome", DomeMesh, PersonalDomeMaterial);
            SpawnWarmup(scene, p, "ring", RingMesh, RingPersonalMaterial);
            SpawnWarmup(scene, p, "ripple", RippleMesh, RippleMaterial);
        }

        private static void SpawnWarmup(Scene scene, Vector3 pos, string tag, Mesh mesh, Material mat)
        {
            GameObject go = new GameObject("Mindward prewarm " + tag);
            // A new GameObject lands in the active scene. Moving it ties its lifetime to the
            // target scene instead.
            if (scene.IsValid() && go.scene != scene)
                SceneManager.MoveGameObjectToScene(go, scene);
            go.transform.position = pos;
            // At this scale the radius-1 meshes are about 0.0008 units across.
            go.transform.localScale = Vector3.one * 0.0004f;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            Renderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            // Shadows and light probes are off, so the speck stays out of shadow maps and probe
            // sampling.
            r.shadowCastingMode = Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.lightProbeUsage = Rendering.LightProbeUsage.Off;
            // 0.15 s leaves a few frames for the renderer to draw it, and so bind the shader,
            // before it goes.
            Object.Destroy(go, 0.15f);
        }

        // -------------------------------------------------------------------------------------
        // Scene-local effect pools — rapid repeated deflects/shatters reuse components/GameObjects
        // instead of spawning them fresh each time. Pools are rebuilt in the current scene on
        // scene change.
        // -------------------------------------------------------------------------------------

        private static readonly Stack<MindwardRippleEffect> RipplePool = new Stack<MindwardRippleEffect>(4);
        private static readonly Stack<MindwardShatterEffect> ShatterPool = new Stack<MindwardShatterEffect>(2);

        /// <summary>The shared holder for pooled effect GameObjects. It lives in the scene, so it
        /// unloads with the scene.</summary>
        private static Transform _poolHolder;

        /// <summary>The scene the current pool was built in; a mismatch means the scene changed and
        /// the pool is rebuilt.</summary>
        private static int _poolSceneHandle = -1;
        /// <summary>
        /// Four ripples and PoolSize / 2 = 2 shatters are pre-built per scene.
        /// </summary>
        private const int PoolSize = 4;

        /// <summary>(Re)build the scene pool: once per scene, reused for every deflect/shatter in
        /// that scene. Pre-allocates 4 ripple and 2 shatter GameObjects.</summary>
        private static void EnsurePools(Scene scene)
        {
            if (!scene.IsValid())
                scene = SceneManager.GetActiveScene();
            // Already rooted in this scene → reuse it.
            if (_poolHolder != null && _poolSceneHandle == scene.handle)
                return;
            // Drain any pooled components from the old scene.
            while (RipplePool.Count > 0)
            {
                MindwardRippleEffect old = RipplePool.Pop();
                // Unity's null check is true for objects already destroyed with the old scene, so
                // those are skipped rather than destroyed again.
                if (old != null && old.gameObject != null)
                    Object.Destroy(old.gameObject);
            }
            while (ShatterPool.Count > 0)
            {
                MindwardShatterEffect old = ShatterPool.Pop();
                if (old != null && old.gameObject != null)
                    Object.Destroy(old.gameObject);
            }
            // Destroy the old holder if it still exists.
            if (_poolHolder != null)
                Object.Destroy(_poolHolder.gameObject);
            // Fresh holder for this scene, moved into the scene so it dies with it.
            GameObject holder = new GameObject("Mindward VFX pool");
            // The holder is a root object, which is what MoveGameObjectToScene requires. Pooled
            // effects parented under it unload with the scene.
            if (scene.IsValid() && holder.scene != scene)
                SceneManager.MoveGameObjectToScene(holder, scene);
            _poolHolder = holder.transform;
            _poolSceneHandle = scene.handle;

            for (int i = 0; i < PoolSize; i++)
                RipplePool.Push(CreateRipple(scene));
            for (int i = 0; i < PoolSize / 2; i++)
                ShatterPool.Push(CreateShatter(scene));
        }

        private static MindwardRippleEffect CreateRipple(Scene scene)
        {
            GameObject go = new GameObject("Mindward ripple");
            // Parent under the holder when one exists. Otherwise the object is moved straight into
            // the scene, so it still unloads with it.
            if (_poolHolder != null)
                go.transform.SetParent(_poolHolder, false);
            else if (scene.IsValid() && go.scene != scene)
                SceneManager.MoveGameObjectToScene(go, scene);
            // AddComponent on an active object runs Awake immediately. Deactivating afterwards
            // means later reuse only pays for OnEnable.
            MindwardRippleEffect fx = go.AddComponent<MindwardRippleEffect>();
            go.SetActive(false);
            return fx;
        }

        private static MindwardShatterEffect CreateShatter(Scene scene)
        {
            GameObject go = new GameObject("Mindward shatter");
            if (_poolHolder != null)
                go.transform.SetParent(_poolHolder, false);
            else if (scene.IsValid() && go.scene != scene)
                SceneManager.MoveGameObjectToScene(go, scene);
            MindwardShatterEffect fx = go.AddComponent<MindwardShatterEffect>();
            go.SetActive(false);
            return fx;
        }

        /// <summary>Spawn a pooled ripple. Pops a ready component off the pool (or creates one),
        /// activates it and plays it at the hit.</summary>
        internal static void SpawnDeflect(Scene scene, Vector3 hitPoint, Vector3 outwardNormal,
                                          bool withRicochet = false, Vector3 incomingDir = default)
        {
            if (!scene.IsValid())
                scene = SceneManager.GetActiveScene();
            EnsurePools(scene);
            MindwardRippleEffect fx = null;
            // Stale entries, whether destroyed or from another scene, are popped and dropped, not
            // returned.
            while (RipplePool.Count > 0 && fx == null)
            {
                MindwardRippleEffect candidate = RipplePool.Pop();
                if (candidate != null && candidate.gameObject != null
                    && candidate.gameObject.scene == scene)
                    fx = candidate;
            }
            // An empty pool falls back to a fresh instance. ReturnRipple pushes every
            // current-scene instance back, so the pool can grow past PoolSize after overlapping
            // deflects.
            if (fx == null)
                fx = CreateRipple(scene);
            fx.transform.SetParent(_poolHolder, false);
            // Activated before Play, because an inactive GameObject gets no Update calls and
            // cannot start coroutines.
            fx.gameObject.SetActive(true);
            fx.Play(hitPoint, outwardNormal, withRicochet, incomingDir);
        }

        /// <summary>Return a ripple to the pool after its burst finishes.</summary>
        internal static void ReturnRipple(MindwardRippleEffect fx)
        {
            if (fx == null || fx.gameObject == null)
                return;
            fx.ResetForPool();
            // Only instances in the holder's scene are pooled. Anything else is destroyed, so the
            // stack never keeps objects a scene unload would delete.
            if (_poolHolder == null || fx.gameObject.scene != _poolHolder.gameObject.scene)
            {
                fx.gameObject.SetActive(false);
                Object.Destroy(fx.gameObject); // from a previous scene
                return;
            }
            fx.gameObject.SetActive(false);
            fx.transform.SetParent(_poolHolder, false);
            RipplePool.Push(fx);
        }

        /// <summary>Spawn a pooled shatter burst. Same reuse pattern as <see cref="SpawnDeflect"/>.</summary>
        internal static void SpawnShatter(Scene scene, Vector3 center, float radius)
        {
            if (!scene.IsValid())
                scene = SceneManager.GetActiveScene();
            EnsurePools(scene);
            MindwardShatterEffect fx = null;
            // Same stale-entry filtering as SpawnDeflect, and the pool likewise grows when an
            // empty pool forces a fresh instance.
            while (ShatterPool.Count > 0 && fx == null)
            {
                MindwardShatterEffect candidate = ShatterPool.Pop();
                if (candidate != null && candidate.gameObject != null
                    && candidate.gameObject.scene == scene)
                    fx = candidate;
            }
            if (fx == null)
                fx = CreateShatter(scene);
            fx.transform.SetParent(_poolHolder, false);
            fx.gameObject.SetActive(true);
            fx.Play(center, radius);
        }

        /// <summary>Return a shatter burst to the pool after it finishes.</summary>
        internal static void ReturnShatter(MindwardShatterEffect fx)
        {
            if (fx == null || fx.gameObject == null)
                return;
            fx.ResetForPool();
            // Same scene rule as ReturnRipple: a shatter from another scene is destroyed, not
            // pooled.
            if (_poolHolder == null || fx.gameObject.scene != _poolHolder.gameObject.scene)
            {
                fx.gameObject.SetActive(false);
                Object.Destroy(fx.gameObject);
                return;
            }
            fx.gameObject.SetActive(false);
            fx.transform.SetParent(_poolHolder, false);
            ShatterPool.Push(fx);
        }

        // -------------------------------------------------------------------------------------
        // Private builders
        // -------------------------------------------------------------------------------------

        /// <summary>A translucent material tinted by <paramref name="color"/>, optionally carrying
        /// a texture. On the Standard shader the texture also drives the emission map, so its
        /// lattice lines glow brighter than the shield body.</summary>
        private static Material BuildShaderMaterial(string name, Color color, Texture2D tex, Color emissionColor)
        {
            // Standard is preferred. Throwing when none of the three exists is why Prewarm checks
            // the same three shaders before touching any material.
            Shader standardShader = Shader.Find("Standard")
                ?? Shader.Find("Particles/Standard Unlit")
                ?? Shader.Find("Sprites/Default")
                ?? throw new System.InvalidOperationException("No shader available for " + name);
            Material mat = new Material(standardShader)
            {
                name = name,
                color = color,
                mainTexture = tex,
                hideFlags = HideFlags.HideAndDontSave,
            };
            if (standardShader.name == "Standard")
            {
                // Standard's own Transparent preset (Material Editor "Transparent" mode).
                mat.SetFloat("_Mode", 2f);
                mat.SetInt("_SrcBlend", 5);               // SrcAlpha
                mat.SetInt("_DstBlend", 10);              // OneMinusSrcAlpha
                // With no depth writes, the dome's far side and anything behind it still blend
                // through.
                mat.SetInt("_ZWrite", 0);
                mat.SetFloat("_Glossiness", 0.65f);
                mat.SetFloat("_Metallic", 0.05f);
                mat.DisableKeyword("_ALPHATEST_ON");
                mat.EnableKeyword("_ALPHABLEND_ON");
                mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                // 3050 is past the Transparent queue (3000), so these draw after ordinary
                // transparent geometry.
                mat.renderQueue = 3050;

                // Emission: the lattice lines themselves glow (self-lit).
                mat.EnableKeyword("_EMISSION");
                if (tex != null)
                    mat.SetTexture("_EmissionMap", tex);
                mat.SetColor("_EmissionColor", emissionColor);
            }
            else if (standardShader.name == "Particles/Standard Unlit")
            {
                mat.SetFloat("_Mode", 2f);
                mat.SetInt("_SrcBlend", 5);
                mat.SetInt("_DstBlend", 10);
                mat.SetInt("_ZWrite", 0);
                // A value of 2 selects back-face culling.
                mat.SetInt("_Cull", 2);
                mat.DisableKeyword("_ALPHATEST_ON");
                mat.EnableKeyword("_ALPHABLEND_ON");
                mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                mat.renderQueue = 3050;
            }
            return mat;
        }

        /// <summary>A 128×128 luminous hex lattice texture: two diagonal sine families plus
        /// horizontal rings, sharpened into thin lines, on a faint translucent base (the
        /// material's own alpha then controls overall dome opacity on top).</summary>
        private static Texture2D BuildHexGridTexture()
        {
            const int Size = 128;
            Color32[] pixels = new Color32[Size * Size];
            for (int row = 0; row < Size; row++)
            {
                float rowUV = row / (float)Size;
                for (int col = 0; col < Size; col++)
                {
                    float uvx = col / (float)Size;
                    // Three line families: two diagonals and horizontal rings.
                    float hexA = Mathf.Abs(Mathf.Sin((uvx * 6f + rowUV * 3f) * Mathf.PI));
                    float hexB = Mathf.Abs(Mathf.Sin((uvx * 6f - rowUV * 3f) * Mathf.PI));
                    float rings = Mathf.Abs(Mathf.Sin(rowUV * 6f * Mathf.PI));
                    // Sharpen each family into a thin line and keep the strongest.
                    float lattice = Mathf.Max(
                        Mathf.Pow(1f - Mathf.Clamp01(hexA * 5.2f), 2f),
                        Mathf.Max(
                            Mathf.Pow(1f - Mathf.Clamp01(hexB * 5.2f), 2f),
                            Mathf.Pow(1f - Mathf.Clamp01(rings * 5.2f), 2f)));
                    // lattice 0 gives the faint base (45, 115, 235, alpha 22). lattice 1 gives a
                    // full line pixel (150, 230, 255, alpha 220).
                    byte r = (byte)Mathf.RoundToInt(Mathf.Lerp(45f, 150f, lattice));
                    byte g = (byte)Mathf.RoundToInt(Mathf.Lerp(115f, 230f, lattice));
                    byte b = (byte)Mathf.RoundToInt(Mathf.Lerp(235f, 255f, lattice));
                    byte a = (byte)Mathf.Clamp(Mathf.RoundToInt(Mathf.Lerp(22f, 220f, lattice)), 22, 220);
                    pixels[row * Size + col] = new Color32(r, g, b, a);
                }
            }

            Texture2D tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false)
            {
                name = "Mindward psychic hex lattice",
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.HideAndDontSave,
            };
            tex.SetPixels32(pixels);
            // No mipmaps, and the CPU-side copy is released, so the pixels cannot be read or
            // rewritten after this call.
            tex.Apply(false, true);
            return tex;
        }

        /// <summary>A 32-px pale soft-dot for the shatter-spark particles: radial falloff from a
        /// solid center to a fully transparent rim.</summary>
        private static Texture2D BuildGlowDotTexture()
        {
            const int Size = 32;
            Color32[] pixels = new Color32[Size * Size];
            for (int y = 0; y < Size; y++)
            {
                // Pixel centres are mapped to −1..1, so the dot is symmetric about the middle of
                // the 32×32 grid.
                float dy = ((y + 0.5f) / Size) * 2f - 1f;
                for (int x = 0; x < Size; x++)
                {
                    float dx = ((x + 0.5f) / Size) * 2f - 1f;
                    float d = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                    // Squaring softens the falloff: at half radius 0.5 becomes 0.25, giving alpha
                    // 64. In the corners the distance exceeds 1, so alpha is 0.
                    d *= d;
                    pixels[y * Size + x] = new Color32(190, 230, 255, (byte)Mathf.RoundToInt(d * 255f));
                }
            }
            // Clamp stops bilinear filtering from pulling the opposite edge into the rim.
            Texture2D tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false)
            {
                name = "Mindward spark dot",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.HideAndDontSave,
            };
            tex.SetPixels32(pixels);
            tex.Apply(false, true);
            return tex;
        }

        /// <summary>A unit sphere (radius 1) subdivided from an octahedron, flat-shaded with
        /// 3 unshared vertices per triangle. UVs are longitude/latitude scaled by 2, so the
        /// repeating texture tiles twice across each axis. Vertex colours are constant white
        /// (the material tint drives the look).</summary>
        private static Mesh BuildSphereMesh(int subdivisions)
        {
            List<Vector3> verts = new List<Vector3>
            {
                Vector3.up, Vector3.down,
                Vector3.left, Vector3.right,
                Vector3.forward, Vector3.back,
            };
            List<int> tris = new List<int>
            {
                0, 4, 3,  0, 3, 5,  0, 5, 2,  0, 2, 4,
                1, 3, 4,  1, 5, 3,  1, 2, 5,  1, 4, 2,
            };

            for (int sub = 0; sub < subdivisions; sub++)
            {
                Dictionary<long, int> cache = new Dictionary<long, int>();
                int Mid(int a, int b)
                {
                    // Order-independent edge key: the smaller index goes in the high 32 bits, so
                    // edges (a,b) and (b,a) share one midpoint and neighbouring triangles stay
                    // joined without cracks. The cache is rebuilt each pass because the previous
                    // pass's indices form new edges.
                    long key = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
                    if (cache.TryGetValue(key, out int existing))
                        return existing;
                    int idx = verts.Count;
                    verts.Add(((verts[a] + verts[b]) * 0.5f).normalized);
                    cache[key] = idx;
                    return idx;
                }
                List<int> next = new List<int>(tris.Count * 4);
                for (int t = 0; t < tris.Count; t += 3)
                {
                    int a = tris[t], b = tris[t + 1], c = tris[t + 2];
                    int ab = Mid(a, b), bc = Mid(b, c), ca = Mid(c, a);
                    // Each triangle becomes four (three corner triangles plus the middle one),
                    // keeping the parent's winding. With subdivisions 2 that is 8 → 32 → 128
                    // triangles, flattened below into 384 vertices.
                    next.AddRange(new[] { a, ab, ca, b, bc, ab, c, ca, bc, ab, bc, ca });
                }
                tris = next;
            }

            List<Vector3> outVerts = new List<Vector3>(tris.Count);
            List<Vector3> outNormals = new List<Vector3>(tris.Count);
            List<Vector2> outUvs = new List<Vector2>(tris.Count);
            List<Color32> outColors = new List<Color32>(tris.Count);
            List<int> outTris = new List<int>(tris.Count);
            Color32 white = new Color32(255, 255, 255, 255);

            for (int tris0 = 0; tris0 < tris.Count; tris0 += 3)
            {
                Vector3 v0 = verts[tris[tris0]];
                Vector3 v1 = verts[tris[tris0 + 1]];
                Vector3 v2 = verts[tris[tris0 + 2]];
                // Longitude in 0..1.
                float u0 = Mathf.Atan2(v0.z, v0.x) / (Mathf.PI * 2f) + 0.5f;
                float u1 = Mathf.Atan2(v1.z, v1.x) / (Mathf.PI * 2f) + 0.5f;
                float u2 = Mathf.Atan2(v2.z, v2.x) / (Mathf.PI * 2f) + 0.5f;
                // Degenerate pole verts (x,z ≈ 0) have arbitrary atan2 — snap to the neighbours' U.
                if (v0.x * v0.x + v0.z * v0.z < 0.0001f) u0 = (u1 + u2) * 0.5f;
                // This runs before the seam test, which therefore sees the snapped value rather
                // than atan2's arbitrary result at a pole. x² + z² < 0.0001 means within 0.01 of
                // the Y axis.
                if (v1.x * v1.x + v1.z * v1.z < 0.0001f) u1 = (u0 + u2) * 0.5f;
                if (v2.x * v2.x + v2.z * v2.z < 0.0001f) u2 = (u0 + u1) * 0.5f;
                // Detect a triangle straddling the ±π seam (U values differ by most of the
                // range) and unwrap by +1 for its low side so the lattice stays continuous.
                if (Mathf.Max(u0, Mathf.Max(u1, u2)) - Mathf.Min(u0, Mathf.Min(u1, u2)) > 0.5f)
                {
                    if (u0 < 0.5f) u0 += 1f;
                    if (u1 < 0.5f) u1 += 1f;
                    if (u2 < 0.5f) u2 += 1f;
                }
                // Asin maps height −1..1 to latitude −π/2..π/2, so V runs from 0 at the bottom
                // pole to 1 at the top. The clamp keeps a normalised y that rounds just past ±1
                // from producing NaN.
                float va0 = Mathf.Asin(Mathf.Clamp(v0.y, -1f, 1f)) / Mathf.PI + 0.5f;
                float va1 = Mathf.Asin(Mathf.Clamp(v1.y, -1f, 1f)) / Mathf.PI + 0.5f;
                float va2 = Mathf.Asin(Mathf.Clamp(v2.y, -1f, 1f)) / Mathf.PI + 0.5f;

                // Each triangle gets its own three vertices, so its seam-unwrapped U values never
                // clash with a neighbour sharing the corner.
                int start = outVerts.Count;
                // On a unit sphere a point's position is also its outward normal. UVs are doubled,
                // so the lattice repeats twice around and twice from pole to pole.
                outVerts.Add(v0); outNormals.Add(v0); outUvs.Add(new Vector2(u0 * 2f, va0 * 2f)); outColors.Add(white);
                outVerts.Add(v1); outNormals.Add(v1); outUvs.Add(new Vector2(u1 * 2f, va1 * 2f)); outColors.Add(white);
                outVerts.Add(v2); outNormals.Add(v2); outUvs.Add(new Vector2(u2 * 2f, va2 * 2f)); outColors.Add(white);
                outTris.Add(start); outTris.Add(start + 1); outTris.Add(start + 2);
            }

            Mesh mesh = new Mesh
            {
                name = "Mindward force-field dome",
                hideFlags = HideFlags.HideAndDontSave,
            };
            mesh.SetVertices(outVerts);
            mesh.SetNormals(outNormals);
            mesh.SetUVs(0, outUvs);
            mesh.SetColors(outColors);
            mesh.SetTriangles(outTris, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>A torus in the XZ plane (a floating ring) with a constant white vertex colour.</summary>
        private static Mesh BuildRingMesh(int segments, float tubeRadius)
        {
            List<Vector3> verts = new List<Vector3>();
            List<Color32> colors = new List<Color32>();
            List<int> tris = new List<int>();
            Color32 white = new Color32(255, 255, 255, 255);

            for (int i = 0; i < segments; i++)
            {
                float a = (i / (float)segments) * Mathf.PI * 2f;
                Vector3 ringCenter = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                for (int j = 0; j < 6; j++)
                {
                    float b = (j / 6f) * Mathf.PI * 2f;
                    // ringCenter is unit length and lies in XZ, so it doubles as the outward
                    // direction for the tube's cross-section. Each slice is a hexagon of six
                    // vertices around a ring of radius 1.
                    verts.Add(ringCenter + ringCenter * (Mathf.Cos(b) * tubeRadius) + Vector3.up * (Mathf.Sin(b) * tubeRadius));
                    colors.Add(white);
                }
            }
            for (int i = 0; i < segments; i++)
            {
                // Modulo wraps the last segment and the last tube vertex back to index 0, closing
                // the torus without duplicate seam vertices. 48 segments × 6 gives 288 vertices
                // and 576 triangles, and the shared vertices let RecalculateNormals smooth the
                // tube.
                int ni = (i + 1) % segments;
                for (int j = 0; j < 6; j++)
                {
                    int nj = (j + 1) % 6;
                    int a = i * 6 + j, b = ni * 6 + j, c = ni * 6 + nj, d = i * 6 + nj;
                    tris.AddRange(new[] { a, b, c, a, c, d });
                }
            }

            Mesh mesh = new Mesh
            {
                name = "Mindward gyro ring",
                hideFlags = HideFlags.HideAndDontSave,
            };
            mesh.SetVertices(verts);
            mesh.SetColors(colors);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>A two-sided annular disc in the XY plane for the deflect ripple: a front sheet
        /// facing +Z and a flipped back sheet facing -Z. The inner edge is faint and the outer
        /// edge bright, so the per-renderer tint drives the glow.</summary>
        private static Mesh BuildRippleDiscMesh(int segments)
        {
            const float innerRadius = 0.72f;
            const float outerRadius = 1.0f;
            List<Vector3> verts = new List<Vector3>(segments * 4);
            List<Vector3> normals = new List<Vector3>(segments * 4);
            List<Color32> colors = new List<Color32>(segments * 4);
            List<int> tris = new List<int>(segments * 12);
            Color32 white = new Color32(255, 255, 255, 235);
            Color32 innerWhite = new Color32(190, 235, 255, 45);

            for (int pass = 0; pass < 2; pass++)
            {
                int passStart = verts.Count;
                Vector3 normal = pass == 0 ? Vector3.forward : Vector3.back;
                for (int i = 0; i < segments; i++)
                {
                    float angle = (i / (float)segments) * Mathf.PI * 2f;
                    float cos = Mathf.Cos(angle);
                    float sin = Mathf.Sin(angle);
                    verts.Add(new Vector3(cos * innerRadius, sin * innerRadius, 0f));
                    verts.Add(new Vector3(cos * outerRadius, sin * outerRadius, 0f));
                    normals.Add(normal);
                    normals.Add(normal);
                    colors.Add(innerWhite);
                    colors.Add(white);
                }

                for (int i = 0; i < segments; i++)
                {
                    int nextI = (i + 1) % segments;
                    int a = passStart + i * 2, b = a + 1;
                    int c = passStart + nextI * 2, d = c + 1;
                    // The back sheet uses the reverse winding of the same quad, so under back-face
                    // culling one sheet shows from each side. With 24 segments this is 96 vertices
                    // and 288 indices, matching the list capacities.
                    if (pass == 0)
                        tris.AddRange(new[] { a, b, d, a, d, c });
                    else
                        tris.AddRange(new[] { a, d, b, a, c, d });
                }
            }

            Mesh mesh = new Mesh
            {
                name = "Mindward deflect ripple",
                hideFlags = HideFlags.HideAndDontSave,
            };
            mesh.SetVertices(verts);
            mesh.SetNormals(normals);
            mesh.SetColors(colors);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>A small diamond crystal shard with a constant pale vertex colour.</summary>
        private static Mesh BuildShardMesh()
        {
            Vector3[] verts = new[]
            {
                new Vector3(0f, 0.22f, 0f),
                new Vector3(0.14f, 0f, 0.03f),
                new Vector3(0f, -0.22f, 0f),
                new Vector3(-0.14f, 0f, 0.03f),
                new Vector3(0f, 0f, -0.05f),
            };
            // The first two triangles form the flat front face. The other four fan around vertex
            // 4, set back at z = −0.05, forming a shallow pyramid behind it. The shard is 0.44
            // tall and 0.28 wide.
            int[] tris =
            {
                0, 1, 3, 1, 2, 3,
                0, 4, 1, 1, 4, 2, 2, 4, 3, 3, 4, 0,
            };
            Color32[] colors = new[]
            {
                new Color32(215, 240, 255, 255), new Color32(215, 240, 255, 255), new Color32(215, 240, 255, 255),
                new Color32(215, 240, 255, 255), new Color32(215, 240, 255, 255),
            };
            Mesh mesh = new Mesh
            {
                name = "Mindward crystal shard",
                hideFlags = HideFlags.HideAndDontSave,
                vertices = verts,
                colors32 = colors,
                triangles = tris,
            };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}

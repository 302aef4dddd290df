/*
 * Builds the Big Bang enemy's meshes, textures and materials from an OBJ model and MTL palette
 * embedded in the assembly, and hands out scene objects and glow settings based on them. Load
 * parses the MTL into a colour palette with matching emission colours, turns each OBJ object into
 * its own Mesh and bakes two noisy atlas textures that the armor and telegraph materials share.
 * The additive VFX materials and the dot texture are built lazily and separately from Load.
 * WarmScene, Prewarm and WarmAudio create these assets and sounds ahead of time, Piece places a
 * named part under a parent, and Glow tints a part through one shared property block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace Lorrato.MutantEnemies.Core
{
    /// <summary>
    /// Big Bang model and materials, loaded from the embedded OBJ/MTL resources. Each OBJ face corner becomes
    /// its own vertex in an explicit local mesh, and material glow is driven through property blocks.
    /// </summary>
    internal static class BigBangArt
    {
        /// <summary>
        /// Holds one mesh per OBJ object, keyed by the name on its "o" line. It is filled by Load
        /// and is only complete once the required-part check there has passed.
        /// </summary>
        static readonly Dictionary<string, Mesh> Meshes = new Dictionary<string, Mesh>();
        static Material _armorMaterial, _telegraphMaterial, _shockwaveMaterial, _skyBeamMaterial;
        static Material _coreGlowMaterial, _fillDiscMaterial, _emberParticleMaterial;
        static Texture2D _glowDotTex;
        /// <summary>
        /// A single block is reused by every Glow call, which clears it first so values from an
        /// earlier part do not carry over.
        /// </summary>
        static readonly MaterialPropertyBlock Block = new MaterialPropertyBlock();
        static readonly int ColorId = Shader.PropertyToID("_Color");
        static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");
        internal static readonly Color Phase1Color = new Color(0.96f, 0.42f, 0.14f, 1f);
        internal static readonly Color Phase2Color = new Color(1.00f, 0.22f, 0.16f, 1f);
        internal static readonly Color Phase3Color = new Color(1.00f, 0.28f, 0.62f, 1f);
        internal static readonly Color ArmorColor = new Color(0.98f, 0.82f, 0.24f, 1f);
        internal static readonly Color StunColor = new Color(0.28f, 0.88f, 1.00f, 1f);
        internal static readonly Color ExposedColor = new Color(0.24f, 0.96f, 1.00f, 1f);
        /// <summary>
        /// These accessors call Load first, so the first read of any of them triggers the whole
        /// parse and bake. The getters below it skip Load and build only their own material.
        /// </summary>
        internal static IReadOnlyDictionary<string, Mesh> Parts { get { Load(); return Meshes; } }
        internal static Material ArmorMaterial { get { Load(); return _armorMaterial; } }
        internal static Material TelegraphMaterial { get { Load(); return _telegraphMaterial; } }
        internal static Material ShockwaveMaterial { get { return _shockwaveMaterial != null ? _shockwaveMaterial : (_shockwaveMaterial = MakeAdditive("BigBangShockwaveMat", new Color(1.0f, 0.42f, 0.14f, 0.88f))); } }
        internal static Material SkyBeamMaterial { get { return _skyBeamMaterial != null ? _skyBeamMaterial : (_skyBeamMaterial = MakeAdditive("BigBangSkyBeamMat", new Color(1.0f, 0.26f, 0.34f, 0.46f))); } }
        internal static Material CoreGlowMaterial { get { return _coreGlowMaterial != null ? _coreGlowMaterial : (_coreGlowMaterial = MakeAdditive("BigBangCoreGlowMat", new Color(1.0f, 0.62f, 0.24f, 0.92f))); } }
        internal static Material FillDiscMaterial { get { return _fillDiscMaterial != null ? _fillDiscMaterial : (_fillDiscMaterial = MakeAdditive("BigBangFillDiscMat", new Color(0.98f, 0.26f, 0.32f, 0.34f))); } }
        internal static Material EmberParticleMaterial { get { return _emberParticleMaterial != null ? _emberParticleMaterial : (_emberParticleMaterial = MakeParticleMaterial("BigBangEmberParticleMat", new Color(1.00f, 0.52f, 0.16f, 0.92f))); } }
        internal static Texture2D GlowDotTexture { get { return _glowDotTex != null ? _glowDotTex : (_glowDotTex = BuildGlowDotTexture()); } }

        /// <summary>
        /// Opens the resource whose name is the fixed prefix plus the given extension and returns
        /// its full text. A missing resource throws rather than returning null.
        /// </summary>
        static string Read(string extension)
        {
            var assembly = typeof(BigBangArt).Assembly;
            using (Stream stream = assembly.GetManifestResourceStream("Lorrato.MutantEnemies.bigbang." + extension) ??
                                   throw new InvalidOperationException("Big Bang model missing: " + extension))
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// Load throws when none of its lit shaders can be found, so it runs here only if one
        /// exists. The additive materials are touched regardless, because they carry their own
        /// fallback chain.
        /// </summary>
        internal static void Prewarm()
        {
            bool ready = Shader.Find("Standard") != null || Shader.Find("Semiwork/Standard") != null || Shader.Find("Sprites/Default") != null;
            if (ready) Load();
            _ = ShockwaveMaterial; _ = SkyBeamMaterial; _ = CoreGlowMaterial; _ = FillDiscMaterial; _ = EmberParticleMaterial;
        }

        static bool _audioWarmed;

        /// <summary>
        /// Queues each sound by key with its two numeric settings and warms the fuse loop. The flag
        /// is set from whether the first cue reports resolved, so later calls try again until it
        /// does.
        /// </summary>
        internal static void WarmAudio()
        {
            if (_audioWarmed) return;
            NativeSounds.Preload("bigbang:cue-0", () => NativeSounds.EnemyPart<EnemyBangAnim>()?.soundFuseTell, 0.65f, 1.20f);
            NativeSounds.Preload("bigbang:cue-1", () => NativeSounds.EnemyPart<EnemyBangAnim>()?.soundJumpSFX, 0.65f, 1.20f);
            NativeSounds.Preload("bigbang:cue-2", () => NativeSounds.EnemyPart<EnemyBangAnim>()?.soundExplosionTell, 0.62f, 1.25f);
            NativeSounds.Preload("bigbang:cue-3", () => NativeSounds.EnemyPart<EnemyBangAnim>()?.soundLandSFX, 0.65f, 1.20f);
            NativeSounds.Preload("bigbang:bite", () => NativeSounds.EnemyPart<EnemyBangAnim>()?.soundImpactHeavy, 0.72f, 1.15f);
            NativeSounds.Preload("bigbang:phase", () => NativeSounds.EnemyPart<EnemySlowWalkerAnim>()?.sfxNoticeVoice, 0.62f, 1.25f);
            NativeSounds.Preload("bigbang:nova", () => NativeSounds.EnemyPart<EnemyBeamer>()?.laser?.soundLaserStart, 0.76f, 1.0f);
            Sound fuse = NativeSounds.EnemyPart<EnemyBangAnim>()?.soundFuseLoop;
            if (fuse != null) NativeSoundLoop.WarmOnce(fuse);
            _audioWarmed = NativeSounds.Resolved("bigbang:cue-0");
        }

        internal static void WarmScene(Scene scene, Vector3 nearPoint)
        {
            Prewarm(); WarmAudio();
            // An invalid scene falls back to the active one, so warmup objects still get moved
            // into a real scene.
            if (!scene.IsValid()) scene = SceneManager.GetActiveScene();
            if (_shadersWarmed) return;
            // Skipped when there is no graphics device (the Null device type), since nothing can
            // be drawn there. The flag is set only on this path, so a later call on a real device
            // still warms the shaders.
            if (SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null)
            {
                _shadersWarmed = true;
                var cam = Camera.main;
                // The objects go 1.5 units in front of the main camera so they land in view.
                // nearPoint is used only when there is no main camera.
                Vector3 pos = cam != null ? cam.transform.position + cam.transform.forward * 1.5f : nearPoint;
                SpawnShaderWarmup(scene, pos, "armor", Parts["BossCrown"], ArmorMaterial);
                SpawnShaderWarmup(scene, pos, "shock", Parts["ShockRing"], ShockwaveMaterial);
                SpawnShaderWarmup(scene, pos, "beam", Parts["SkyBeam"], SkyBeamMaterial);
            }
        }
        static bool _shadersWarmed;

        /// <summary>
        /// Creates a throwaway renderer with the given mesh and material so the material gets drawn
        /// once. At 0.0004 scale it is practically invisible, and it is destroyed after 0.2
        /// seconds. Shadows, probes and motion vectors are turned off so only the material's own
        /// pass is drawn.
        /// </summary>
        static void SpawnShaderWarmup(Scene scene, Vector3 pos, string tag, Mesh mesh, Material mat)
        {
            var go = new GameObject("Big Bang shader prewarm " + tag);
            if (scene.IsValid() && go.scene != scene) SceneManager.MoveGameObjectToScene(go, scene);
            go.transform.position = pos;
            go.transform.localScale = Vector3.one * 0.0004f;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = mat;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = LightProbeUsage.Off;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            renderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            UnityEngine.Object.Destroy(go, 0.2f);
        }

        static void Load()
        {
            // The armor material is assigned last, so it being non-null means a full load has
            // completed. Clearing Meshes lets a load that threw partway be redone from scratch.
            if (_armorMaterial != null) return;
            Meshes.Clear();
            var colorIndex = new Dictionary<string, int>(); var palette = new List<Color>(); var emission = new List<Color>();
            string material = "";
            // MTL pass: "newmtl" sets the current material and "Kd" records its diffuse colour.
            // colorIndex maps the material name to its palette slot, and emission keeps the same
            // slot order. Four named materials get fixed emission colours and the rest get black.
            // A material without a Kd line gets no slot, so a later "usemtl" naming it throws.
            foreach (string raw in Read("mtl").Split('\n'))
            {
                string[] p = raw.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (p.Length == 2 && p[0] == "newmtl") material = p[1];
                if (p.Length != 4 || p[0] != "Kd") continue;
                colorIndex[material] = palette.Count;
                palette.Add(new Color(F(p[1]), F(p[2]), F(p[3])));
                emission.Add(material == "EmberCore" ? new Color(0.78f, 0.18f, 0.04f) :
                    material == "MagmaHot" ? new Color(0.95f, 0.52f, 0.12f) :
                    material == "SupernovaPink" ? new Color(0.92f, 0.16f, 0.48f) :
                    material == "HazardGold" ? new Color(0.82f, 0.58f, 0.10f) : Color.black);
            }
            // v and vn hold every position and normal in the file, because OBJ face indices are
            // 1-based and count across the whole file, not per object. The other four lists hold
            // only the object currently being built.
            var v = new List<Vector3>(); var vn = new List<Vector3>();
            var vertices = new List<Vector3>(); var normals = new List<Vector3>(); var uv = new List<Vector2>(); var indices = new List<int>();
            string name = "";
            // Turns the buffered corners into a mesh under the current object name and empties the
            // buffers for the next object. Calls with no corners or no name are ignored, which
            // covers the first "o" line.
            void Save()
            {
                if (vertices.Count == 0 || string.IsNullOrEmpty(name)) return;
                var mesh = new Mesh { name = "Big Bang " + name, hideFlags = HideFlags.HideAndDontSave };
                mesh.SetVertices(vertices); mesh.SetNormals(normals); mesh.SetUVs(0, uv); mesh.SetTriangles(indices, 0);
                mesh.RecalculateBounds(); mesh.UploadMeshData(false); Meshes[name] = mesh;
                vertices.Clear(); normals.Clear(); uv.Clear(); indices.Clear();
            }
            int activeIndex = 0;
            foreach (string raw in Read("obj").Split('\n'))
            {
                string[] p = raw.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (p.Length == 0) continue;
                if (p[0] == "o") { Save(); name = p[1]; continue; }
                if (p[0] == "v") { v.Add(new Vector3(F(p[1]), F(p[2]), F(p[3]))); continue; }
                if (p[0] == "vn") { vn.Add(new Vector3(F(p[1]), F(p[2]), F(p[3]))); continue; }
                if (p[0] == "usemtl") { activeIndex = colorIndex[p[1]]; continue; }
                if (p[0] != "f") continue;
                // Only three-corner faces are accepted. The corner format must include a normal
                // index in its third slash field, so both "v/vt/vn" and "v//vn" work.
                if (p.Length != 4) throw new InvalidOperationException("Big Bang model must be triangulated.");
                for (int i = 1; i < 4; i++)
                {
                    var f = p[i].Split('/');
                    // Each corner becomes its own vertex, and its index is simply its position in
                    // the list, so no vertices are shared and every face keeps its file normal.
                    Vector3 position = v[int.Parse(f[0], CultureInfo.InvariantCulture) - 1];
                    vertices.Add(position);
                    normals.Add(vn[int.Parse(f[2], CultureInfo.InvariantCulture) - 1]);
                    // Deterministic UV breakup within the material's atlas cell.
                    float local = Mathf.Repeat(position.x * 2.7f + position.z * 1.9f, 1f);
                    float scan = Mathf.Repeat(position.y * 3.1f + position.x * 1.3f, 1f);
                    // U falls inside the active material's atlas cell, between 12% and 88% of its
                    // width, so point sampling never reaches a neighbouring cell. For example,
                    // with 5 palette entries, slot 2 and local 0.5 give (2 + 0.12 + 0.38) / 5 =
                    // 0.5, the centre of the cell spanning 0.4 to 0.6.
                    uv.Add(new Vector2((activeIndex + 0.12f + 0.76f * local) / palette.Count, 0.08f + 0.84f * scan));
                    indices.Add(indices.Count);
                }
            }
            Save();
            // Every part name used elsewhere in this class must exist. Checking here turns a
            // missing object into a clear error at load time instead of a failed dictionary lookup
            // later.
            foreach (string required in new[] { "Segment", "Arrow", "Impact", "FillDisc", "SkyBeam", "ShockRing", "BossCrown", "RamBrow", "BackReactor", "CoreRing", "MortarPod", "JawGuard", "MouthCore", "EyeEmber" })
                if (!Meshes.ContainsKey(required)) throw new InvalidOperationException("Big Bang model incomplete: " + required);

            Shader litShader = Shader.Find("Standard") ?? Shader.Find("Semiwork/Standard") ?? Shader.Find("Sprites/Default") ?? throw new InvalidOperationException("Native lit shader unavailable.");
            // Bakes one 32x32 cell per palette entry, side by side. A per-pixel integer hash of
            // cell, x and y gives repeatable noise from -0.5 to 0.5. In the emission atlas, only
            // cells from index 4 onward glow, at 0.85 plus or minus 0.125 times their colour. In
            // the albedo atlas, the first three cells get stronger noise and are darkened along
            // three edges, and every channel is clamped to 0 to 1.
            Texture2D GritAtlasTex(List<Color> values, string texName, bool isEmission)
            {
                int width = 32 * values.Count, height = 32;
                Texture2D atlas = new Texture2D(width, height, TextureFormat.RGBA32, false)
                {
                    name = texName, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp,
                    hideFlags = HideFlags.HideAndDontSave
                };
                Color[] pix = new Color[width * height];
                for (int p = 0; p < values.Count; p++) {
                    var col = values[p];
                    bool emitStripe = p >= 4;
                    for (int y = 0; y < height; y++) for (int x = 0; x < 32; x++) {
                        int hash = (p * 73856093) ^ (x * 19349663) ^ (y * 83492791);
                        int m = (hash ^ (int)((uint)hash >> 13)) * 1540483477;
                        float noise = ((uint)((m ^ (m >> 15)) & 255)) / 255f - 0.5f;
                        if (isEmission) {
                            float em = emitStripe ? 0.85f + 0.25f * noise : 0.0f;
                            pix[y * width + p * 32 + x] = col * em;
                        } else {
                            float scratch = (p < 3 && (x == 0 || y == 0 || x == 31)) ? -0.1f : 0f;
                            float shade = 1f + noise * (p < 3 ? 0.14f : 0.08f) + scratch;
                            pix[y * width + p * 32 + x] = new Color(Mathf.Clamp01(col.r * shade), Mathf.Clamp01(col.g * shade), Mathf.Clamp01(col.b * shade), 1f);
                        }
                    }
                }
                // Apply with no mipmaps and makeNoLongerReadable set uploads the pixels and drops
                // the CPU copy, so these pixels cannot be read back afterwards.
                atlas.SetPixels(pix); atlas.Apply(false, true);
                return atlas;
            }
            Texture2D palTex = GritAtlasTex(palette, "Big Bang iron and ember albedo atlas", false);
            Texture2D emTex = GritAtlasTex(emission, "Big Bang magma emission atlas", true);
            _armorMaterial = new Material(litShader) { name = "Big Bang painted dreadnought iron", mainTexture = palTex, enableInstancing = true, hideFlags = HideFlags.HideAndDontSave };
            // Each setting is applied only if the chosen shader has that property, since the
            // fallback shaders may lack gloss, metallic or emission inputs.
            if (_armorMaterial.HasProperty("_Glossiness")) _armorMaterial.SetFloat("_Glossiness", 0.22f);
            if (_armorMaterial.HasProperty("_Metallic")) _armorMaterial.SetFloat("_Metallic", 0.35f);
            if (_armorMaterial.HasProperty("_EmissionMap")) {
                _armorMaterial.SetTexture("_EmissionMap", emTex);
                _armorMaterial.EnableKeyword("_EMISSION");
                // The emission map is scaled by a fixed intensity here. Glow later replaces
                // _EmissionColor per renderer through the property block.
                _armorMaterial.SetColor("_EmissionColor", Color.white * 0.65f);
            }
            _telegraphMaterial = new Material(litShader) { name = "Big Bang charcoal and amber warning inlays", mainTexture = palTex, enableInstancing = true, hideFlags = HideFlags.HideAndDontSave };
            if (_telegraphMaterial.HasProperty("_Glossiness")) _telegraphMaterial.SetFloat("_Glossiness", 0.12f);
            if (_telegraphMaterial.HasProperty("_Metallic")) _telegraphMaterial.SetFloat("_Metallic", 0.05f);
            if (_telegraphMaterial.HasProperty("_EmissionMap")) {
                _telegraphMaterial.SetTexture("_EmissionMap", emTex);
                _telegraphMaterial.EnableKeyword("_EMISSION");
                _telegraphMaterial.SetColor("_EmissionColor", Color.white * 0.45f);
            }
        }

        /// <summary>
        /// Tries shaders in order and throws only if all four are missing. Only the particle shader
        /// gets blending set up: source alpha plus one for additive light, no depth writes and the
        /// transparent queue. The fallbacks keep their default blending and just take the colour.
        /// </summary>
        static Material MakeAdditive(string matName, Color color)
        {
            Shader shader = Shader.Find("Particles/Standard Unlit") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color") ?? Shader.Find("Standard")
                ?? throw new InvalidOperationException("Additive VFX shader unavailable.");
            var m = new Material(shader) { name = matName, color = color, hideFlags = HideFlags.HideAndDontSave };
            if (shader.name == "Particles/Standard Unlit")
            {
                m.SetFloat("_Mode", 1); m.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha); m.SetInt("_DstBlend", (int)BlendMode.One);
                m.SetInt("_ZWrite", 0); m.DisableKeyword("_ALPHATEST_ON"); m.DisableKeyword("_ALPHABLEND_ON"); m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                m.renderQueue = (int)RenderQueue.Transparent;
            }
            return m;
        }

        // Additive particle material with a soft dot texture.
        static Material MakeParticleMaterial(string matName, Color color)
        {
            Material mat = MakeAdditive(matName, color);
            mat.mainTexture = GlowDotTexture;
            return mat;
        }

        /// <summary>
        /// Fills a 32x32 texture with a warm white dot whose alpha comes from distance to the
        /// centre in -1 to 1 space. For pixel (15,15), d is about 0.044, so alpha is 0.956 squared,
        /// about 0.914, or 233 of 255. Pixels at d of 1 or more are fully transparent.
        /// </summary>
        static Texture2D BuildGlowDotTexture()
        {
            const int size = 32;
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                float dy = ((y + 0.5f) / size) * 2f - 1f;
                for (int x = 0; x < size; x++)
                {
                    float dx = ((x + 0.5f) / size) * 2f - 1f;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    // Squared falloff: full glow at center, soft tail to the edge, transparent past 1.0.
                    float a = Mathf.Clamp01(1f - d);
                    a *= a;
                    pixels[y * size + x] = new Color32(255, 220, 175, (byte)Mathf.RoundToInt(a * 255f));
                }
            }
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                name = "Big Bang ember spark dot",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.HideAndDontSave
            };
            tex.SetPixels32(pixels);
            tex.Apply(false, true);
            return tex;
        }

        /// <summary>
        /// Uses the invariant culture so decimal points in the model files parse the same in every
        /// locale.
        /// </summary>
        static float F(string value) => float.Parse(value, CultureInfo.InvariantCulture);

        /// <summary>
        /// Builds a child object holding the named mesh. An unknown name throws from the dictionary
        /// lookup. Telegraph shapes get the telegraph material unless an override is given, and
        /// everything else gets the armor material. Glow shapes and the three small glowing parts
        /// cast no shadows. CoreRing still receives shadows, while glow shapes, EyeEmber and
        /// MouthCore do not.
        /// </summary>
        internal static Transform Piece(string name, Transform parent, Material overrideMaterial = null)
        {
            Load();
            var go = new GameObject("Big Bang model " + name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = Meshes[name];
            var r = go.AddComponent<MeshRenderer>();
            bool isGlow = name == "Segment" || name == "Arrow" || name == "Impact" || name == "FillDisc" || name == "SkyBeam" || name == "ShockRing";
            r.sharedMaterial = overrideMaterial ?? (isGlow ? TelegraphMaterial : ArmorMaterial);
            bool isTinyGlow = name == "EyeEmber" || name == "MouthCore" || name == "CoreRing";
            r.shadowCastingMode = (isGlow || isTinyGlow) ? ShadowCastingMode.Off : ShadowCastingMode.On;
            r.receiveShadows = !(isGlow || name == "EyeEmber" || name == "MouthCore");
            r.lightProbeUsage = LightProbeUsage.Off; r.reflectionProbeUsage = ReflectionProbeUsage.Off;
            r.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            return go.transform;
        }

        internal static void Glow(Transform part, float amount)
        {
            Glow(part, Color.white, amount);
        }

        /// <summary>
        /// Sets both the base colour and the emission colour on the renderer. Emission is the
        /// colour scaled by amount clamped to 0 to 3.2, so an amount of 5 gives colour times 3.2,
        /// and a negative amount gives black. Parts without a Renderer are left unchanged.
        /// </summary>
        internal static void Glow(Transform part, Color color, float amount)
        {
            var r = part.GetComponent<Renderer>();
            if (r == null) return;
            Block.Clear(); Block.SetColor(ColorId, color);
            Block.SetColor(EmissionColorId, color * Mathf.Clamp(amount, 0f, 3.2f));
            r.SetPropertyBlock(Block);
        }
    }
}

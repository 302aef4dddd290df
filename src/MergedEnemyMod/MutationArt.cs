/*
 * Generates low-poly mutant attack artwork at runtime and supplies the materials, telegraph
 * textures and dust bursts that go with it. Create is the main entry: it takes a cached mesh for
 * the kind and accent, or has Build make one with the nested Builder. Builder emits flat-colored
 * triangles grouped into one submesh per distinct color, and MaterialsFor turns each recorded
 * submesh color into a material slot. Shaders come from an embedded asset bundle that LoadShaders
 * tries once, with the Standard shader or built-in sprite/unlit shaders as fallbacks. The mesh,
 * color, material, shader and mask caches are static and shared by every caller.
 */
using System.Collections.Generic;
using System.IO;
using Lorrato.MutantEnemies.Core;
using UnityEngine;

namespace Lorrato.MergedEnemyMod
{
    // Native mutant attack artwork: hand-carved bone/iron/flesh mesh with solid color-based
    // lit materials. Everything is generated at runtime.
    public static class MutationArt
    {
        /// <summary>
        /// Keyed by kind plus the accent's RGB hex, so alpha is ignored. For example "skull" with
        /// pure red becomes "skullFF0000", and accents that differ only in alpha share one mesh.
        /// </summary>
        private static readonly Dictionary<string, Mesh> Meshes = new Dictionary<string, Mesh>();
        /// <summary>
        /// Holds the solid colors of each built mesh, in submesh order, so MaterialsFor can give
        /// submesh i a material of color i.
        /// </summary>
        private static readonly Dictionary<Mesh, Color[]> SubmeshColors = new Dictionary<Mesh, Color[]>();
        /// <summary>
        /// Keyed by exact float color, so two nearly equal colors still get separate materials.
        /// </summary>
        private static readonly Dictionary<Color, Material> LitMaterials = new Dictionary<Color, Material>();
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static Shader _lit;

        // The game's Standard shader, looked up by name or among the loaded shaders
        // so the mod doesn't need to ship its own shader asset.
        private static Shader LitShader()
        {
            // A found shader is cached. A failed search is not, so each later call searches again.
            if (_lit != null) return _lit;
            // Shader.Find only returns shaders that are already loaded or included in the build.
            foreach (var name in new[] { "Standard", "Semiwork/Standard" })
            {
                var shader = Shader.Find(name);
                if (shader != null && shader.isSupported) return _lit = shader;
            }
            // This second pass scans every loaded Shader object and is only reached when both name
            // lookups failed.
            foreach (var shader in Resources.FindObjectsOfTypeAll<Shader>())
                if ((shader.name == "Standard" || shader.name == "Semiwork/Standard")
                    && shader.isSupported) return _lit = shader;
            // A null result makes MaterialsFor fall back to the shared Surface material for every
            // slot.
            return null;
        }

        // The mod's own GPU shaders, loaded from an asset bundle embedded in the
        // plugin assembly. If they fail on this device, native fallback shaders are used.
        private static AssetBundle _bundle;
        private static bool _bundleChecked;
        public static bool ReducedParticles;

        public static void LoadShaders()
        {
            // The flag is set before any work, so a missing resource or a failed bundle load is
            // never retried on later calls.
            if (_bundleChecked) return;
            _bundleChecked = true;
            Shader[] loaded;
            // Reads the bundle from the plugin assembly's manifest resources rather than from a
            // file on disk.
            using (var stream = typeof(MutationArt).Assembly.GetManifestResourceStream(
                       "Lorrato.MergedEnemyMod.mutantart"))
            {
                if (stream == null)
                {
                    Plugin.Log.LogInfo("[Art] Using the game's native lit shader for mutant attack art.");
                    return;
                }
                using (var memory = new MemoryStream())
                {
                    // AssetBundle.LoadFromMemory takes a byte array, so the resource stream is
                    // first copied into a MemoryStream.
                    stream.CopyTo(memory); _bundle = AssetBundle.LoadFromMemory(memory.ToArray());
                }
            }
            if (_bundle == null)
            {
                Plugin.Log.LogWarning("[Art] Shader bundle could not be loaded by this Unity version; using native fallback shaders.");
                return;
            }
            // Unsupported shaders are only logged here. ShaderAsset checks isSupported again on
            // every lookup and falls back per shader.
            loaded = _bundle.LoadAllAssets<Shader>();
            foreach (var shader in loaded) if (!shader.isSupported)
                    Plugin.Log.LogWarning("[Art] Shader " + shader.name + " is not supported on this device; using a native fallback.");
            Plugin.Log.LogInfo(string.Format("[Art] Loaded {0} mutant art shader(s).", loaded.Length));
        }

        /// <summary>
        /// Makes sure the bundle has been tried, then finds the shader by name. If that shader is
        /// missing or unsupported it uses Sprites/Default, then Unlit/Texture, and throws only when
        /// neither exists.
        /// </summary>
        private static Shader ShaderAsset(string name)
        {
            LoadShaders(); var shader = Shader.Find(name);
            if (shader != null && shader.isSupported) return shader;
            return Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Texture") ??
                throw new System.InvalidOperationException("No native shader available for mutant art");
        }

        /// <summary>
        /// Created lazily and shared by every renderer that uses it. HideAndDontSave keeps it out
        /// of the hierarchy and out of saved scenes.
        /// </summary>
        public static Material Surface
        {
            get
            {
                if (_surface == null)
                {
                    _surface = new Material(ShaderAsset("Lorrato/MutantSurface"))
                    {
                        name = "Mutant shared matte bone and iron",
                        hideFlags = HideFlags.HideAndDontSave
                    };
                }
                return _surface;
            }
        }

        /// <summary>
        /// True only when the bundle's surface shader resolved. It reads Surface, so the first call
        /// creates that material and triggers LoadShaders.
        /// </summary>
        internal static bool CustomSurface
        {
            get { return Surface.shader.name == "Lorrato/MutantSurface"; }
        }

        private static Material _surface;

        /// <summary>
        /// A mesh with no palette entry gets a single white slot. With the custom surface, or when
        /// no Standard shader is found, every slot is the shared Surface material. Otherwise each
        /// palette color gets its own cached Standard material, so a palette of Bone, Socket and a
        /// tinted white yields three materials.
        /// </summary>
        private static Material[] MaterialsFor(Mesh mesh)
        {
            var palette = SubmeshColors.TryGetValue(mesh, out var colors)
                ? colors : new[] { Color.white };
            var materials = new Material[palette.Length];
            var lit = CustomSurface ? null : LitShader();
            for (var i = 0; i < palette.Length; i++)
            {
                if (lit == null) { materials[i] = Surface; continue; }
                // The null check also catches a cached material that Unity has destroyed, which is
                // then rebuilt and replaces the cache entry.
                if (!LitMaterials.TryGetValue(palette[i], out var material) || material == null)
                {
                    material = new Material(lit) { name = "Mutant lit " + ColorUtility.ToHtmlStringRGB(palette[i]), color = palette[i],
                        hideFlags = HideFlags.HideAndDontSave };
                    // HasProperty guards allow for a shader without these properties. A gloss of
                    // 0.12 and zero metallic give a matte, non-metal look.
                    if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0.12f);
                    if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0f);
                    LitMaterials[palette[i]] = material;
                }
                materials[i] = material;
            }
            return materials;
        }

        // Live telegraph glow that preserves the individual part colors.
        public static void Tint(Renderer renderer, MaterialPropertyBlock block, Color multiply)
        {
            // Reads each slot's base color from the shared material and writes the product into a
            // per-index property block, so the shared materials stay unchanged. A base of (0.5,
            // 0.4, 0.2) times (2, 1, 1) gives (1.0, 0.4, 0.2) with the original alpha.
            var materials = renderer.sharedMaterials;
            for (var i = 0; i < materials.Length; i++)
            {
                var material = materials[i];
                if (material == null || !material.HasProperty(ColorId)) continue;
                var baseColor = material.GetColor(ColorId);
                // Fetching the existing block first keeps any other properties already set for
                // that slot. The one block passed in is reused for every index.
                renderer.GetPropertyBlock(block, i);
                block.SetColor(ColorId, new Color(baseColor.r * multiply.r,
                    baseColor.g * multiply.g, baseColor.b * multiply.b, baseColor.a));
                renderer.SetPropertyBlock(block, i);
            }
        }

        // Telegraph material: native tell style, falling back to a sprite shader.
        public static Material NewTellMaterial()
        {
            var native = NativeTellStyle.NewMaterial();
            // The fallback builds a new material on every call. It returns null when neither
            // built-in shader exists, so callers must handle null.
            if (native != null) return native;
            var shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            return shader != null ? new Material(shader) : null;
        }

        // Line-telegraph material: native tell style, or a weathered warning mask
        // that fades towards both edges of the ribbon.
        public static Material NewRibbonMaterial()
        {
            var native = NativeTellStyle.NewMaterial();
            if (native != null) return native;
            // The mask texture is built once and shared by all ribbon materials, but each call
            // still returns a new material.
            if (_mask == null)
            {
                // A 128 by 32 texture with no mipmaps. Repeat wrapping lets the pattern tile along
                // the length of the line.
                _mask = new Texture2D(128, 32, TextureFormat.RGBA32, false)
                {
                    name = "Weathered spirit ribbon",
                    wrapMode = TextureWrapMode.Repeat,
                    hideFlags = HideFlags.HideAndDontSave
                };
                var pixels = new Color[128 * 32];
                for (var y = 0; y < 32; y++)
                    for (var x = 0; x < 128; x++)
                    {
                        // u is the distance from the ribbon's centre row: y 0 and y 31 give 1, and
                        // y 15 gives about 0.03.
                        var u = Mathf.Abs((y / 31f) * 2f - 1f);
                        // wave stays between about 0.64 and 1.0 and gives the ribbon its uneven
                        // grey grain.
                        var wave = 0.82f
                            + 0.12f * Mathf.Sin(x * 0.61f + y * 0.38f)
                            + 0.06f * Mathf.Cos(x * 1.91f - y * 1.0f);
                        // Opaque through the middle and clear at the edges. At the centre, u near
                        // 0 with wave 0.82 gives 3.28, clamped to 1. At an edge row, u is 1, and
                        // wave at most 1 gives 0. The fade happens where u comes within 0.25 of
                        // wave, which makes the border ragged.
                        var alpha = Mathf.Clamp01((wave - u) * 4f);
                        pixels[y * 128 + x] = new Color(wave, wave, wave, alpha);
                    }
                _mask.SetPixels(pixels);
                // No mipmap update. makeNoLongerReadable drops the CPU copy, so the pixels cannot
                // be read or written again afterwards.
                _mask.Apply(false, true);
            }
            // ShaderAsset may return a sprite or unlit fallback here, so the ribbon then shows the
            // mask without the bundle's wisp shader.
            return new Material(ShaderAsset("Lorrato/MutantWisp"))
            {
                name = "Mutant weathered warning",
                mainTexture = _mask
            };
        }

        public static void DressLine(LineRenderer line)
        {
            // Assigns a new ribbon material on every call. Widths above 0.06 are kept, and
            // narrower lines are raised to 0.06.
            line.sharedMaterial = NewRibbonMaterial();
            line.widthMultiplier = Mathf.Max(line.widthMultiplier, 0.06f);
            line.numCapVertices = 2; line.numCornerVertices = 2;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
        }

        /// <summary>
        /// The mesh is shared by every object created with the same kind and accent, so changing it
        /// changes all of them. Position is set in world space after parenting, and scale is local.
        /// </summary>
        public static GameObject Create(string kind, Transform parent, Vector3 position,
            Vector3 scale, Color accent)
        {
            var key = kind + ColorUtility.ToHtmlStringRGB(accent);
            // A cached mesh that Unity has destroyed compares equal to null, so it is rebuilt and
            // the cache entry is replaced.
            if (!Meshes.TryGetValue(key, out var mesh) || mesh == null) Meshes[key] = mesh = Build(kind, accent);
            var art = new GameObject("Mutant art - " + kind);
            art.transform.SetParent(parent, false);
            art.transform.position = position;
            art.transform.localScale = scale;
            art.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = art.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = MaterialsFor(mesh);
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return art;
        }

        private static readonly Color Bone = new Color(0.78f, 0.75f, 0.61f);
        private static readonly Color Socket = new Color(0.045f, 0.025f, 0.045f);
        private static readonly Color Iron = new Color(0.27f, 0.3f, 0.29f);
        private static readonly Color Flesh = new Color(0.29f, 0.075f, 0.11f);

        /// <summary>
        /// Unknown kinds fall to the final branch. white is Bone moved 52% toward the accent, so
        /// pure red gives about (0.894, 0.36, 0.293).
        /// </summary>
        private static Mesh Build(string kind, Color accent)
        {
            var b = new Builder();
            var white = Color.Lerp(Bone, accent, 0.52f);

            // Skull and ritual share the same head. Ritual then adds three horns on top.
            if (kind == "skull" || kind == "ritual")
            {
                b.Tube(new[] { new Vector3(0, -0.18f, -0.03f), new Vector3(0, 0.03f, -0.02f),
                    new Vector3(0, 0.23f, -0.04f), new Vector3(0, 0.34f, -0.08f) },
                    new[] { 0.2f, 0.33f, 0.29f, 0.11f }, Bone, 8, 0.86f);
                // side takes the values -1 and +1, mirroring the eye socket, brow, pupil and cheek
                // bone on each side.
                for (var side = -1; side <= 1; side += 2)
                {
                    var eye = new Vector3(side * 0.14f, 0.1f, 0.277f);
                    b.Disc(eye, new Vector2(0.108f, 0.095f), Socket, 5);
                    b.Bone(eye + new Vector3(-0.1f, 0.09f, 0.027f), eye + new Vector3(0.1f, 0.1f, 0.025f),
                        0.045f, Bone);
                    b.Disc(eye + new Vector3(0, -0.015f, 0.003f), new Vector2(0.035f, 0.023f), white, 4);
                    b.Bone(new Vector3(side * 0.23f, -0.04f, 0.13f),
                        new Vector3(side * 0.23f, -0.25f, 0.18f), 0.06f, Bone);
                }
                b.Tri(new Vector3(-0.048f, 0.012f, 0.308f), new Vector3(0, -0.092f, 0.33f),
                    new Vector3(0.048f, 0.012f, 0.308f), Socket);
                b.Tube(new[] { new Vector3(-0.22f, -0.23f, 0.12f), new Vector3(-0.16f, -0.28f, 0.25f),
                    new Vector3(0, -0.29f, 0.3f), new Vector3(0.16f, -0.28f, 0.25f),
                    new Vector3(0.22f, -0.23f, 0.12f) }, new[] { 0.055f, 0.05f, 0.055f, 0.05f, 0.055f }, Bone, 5);
                // Seven teeth at x offsets from -3 to 3 steps. Even teeth end at y -0.235 and odd
                // ones at -0.21, so the tooth line is uneven.
                for (var i = 0; i < 7; i++)
                    b.Bone(new Vector3((i - 3) * 0.052f, -0.12f, 0.29f),
                        new Vector3((i - 3) * 0.05f, -0.235f + (i % 2) * 0.025f, 0.3f), 0.024f, Bone);
                if (kind == "ritual")
                    for (var i = 0; i < 3; i++)
                    {
                        // The three horns are spaced 120 degrees apart, running from radius 0.2 at
                        // the base to 0.35 at the tip.
                        var a = i * Mathf.PI * 2f / 3f;
                        b.Bone(new Vector3(Mathf.Cos(a) * 0.2f, 0.26f, Mathf.Sin(a) * 0.2f),
                            new Vector3(Mathf.Cos(a) * 0.35f, 0.6f, Mathf.Sin(a) * 0.35f), 0.05f, white);
                    }
            }
            else if (kind == "hand")
            {
                b.Tube(new[] { new Vector3(0, -0.23f, -0.05f), Vector3.zero, new Vector3(0, 0.13f, 0f) },
                    new[] { 0.085f, 0.17f, 0.13f }, Bone, 6, 0.55f);
                for (var i = 0; i < 4; i++)
                {
                    // Fingers sit at x -0.135, -0.045, 0.045 and 0.135. top is 0.3475 for the
                    // outer two and 0.4025 for the inner two, so the middle fingers reach highest.
                    var x = (i - 1.5f) * 0.09f;
                    var top = 0.43f - Mathf.Abs(i - 1.5f) * 0.055f;
                    b.Tube(new[] { new Vector3(x, 0.09f, 0f), new Vector3(x * 1.12f, top * 0.6f, 0.035f),
                        new Vector3(x * 1.14f, top, 0.12f), new Vector3(x * 1.04f, top - 0.02f, 0.23f) },
                        new[] { 0.045f, 0.038f, 0.030f, 0.009f }, Bone, 5);
                }
                // The thumb branches from the negative-x side of the palm.
                b.Tube(new[] { new Vector3(-0.11f, -0.03f, 0f), new Vector3(-0.27f, 0.12f, 0.07f),
                    new Vector3(-0.23f, 0.25f, 0.19f) }, new[] { 0.065f, 0.045f, 0.012f }, Bone, 5);
                b.Bone(new Vector3(-0.08f, 0.01f, 0.09f), new Vector3(0.07f, 0.13f, 0.08f), 0.014f, white);
            }
            else if (kind == "tooth" || kind == "molar")
            {
                if (kind == "molar")
                {
                    // A molar is a squat body with four cusps at the plus and minus x and z
                    // corners.
                    b.Tube(new[] { new Vector3(0, -0.42f, 0), new Vector3(0, -0.1f, 0), new Vector3(0, 0.27f, 0) },
                        new[] { 0.21f, 0.47f, 0.40f }, white, 7, 0.86f);
                    for (var x = -1; x <= 1; x += 2)
                        for (var z = -1; z <= 1; z += 2)
                            b.Tube(new[] { new Vector3(x * 0.2f, 0.2f, z * 0.19f),
                                new Vector3(x * 0.21f, 0.48f, z * 0.2f) }, new[] { 0.23f, 0.07f }, Bone, 5);
                }
                else
                {
                    b.Tube(new[] { new Vector3(0, -0.5f, 0), new Vector3(0, -0.15f, 0),
                        new Vector3(0.06f, 0.21f, 0.015f), new Vector3(0.10f, 0.5f, 0.07f) },
                        new[] { 0.27f, 0.33f, 0.19f, 0.015f }, Bone, 5, 0.82f);
                }
            }
            else if (kind == "gum")
            {
                // 25 points over 24 steps make point 24 land on point 0, closing a unit circle in
                // the XZ plane. The radii cycle through 0.085, 0.097 and 0.109.
                var ring = new Vector3[25];
                var radii = new float[25];
                for (var i = 0; i < ring.Length; i++)
                {
                    var a = i * Mathf.PI * 2f / 24f;
                    ring[i] = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                    radii[i] = 0.085f + (i % 3) * 0.012f;
                }
                b.Tube(ring, radii, Flesh, 5);
            }
            else if (kind == "fork")
            {
                // The fork is an iron shaft, a crossbar, two tines with tinted edge highlights and
                // a brown collar at the base.
                b.Bone(new Vector3(0, -0.45f, 0), new Vector3(0, 0.02f, 0), 0.065f, Iron);
                b.Bone(new Vector3(-0.22f, -0.04f, 0), new Vector3(0.22f, -0.04f, 0), 0.070f, Iron);
                for (var x = -1; x <= 1; x += 2)
                {
                    b.Tube(new[] { new Vector3(x * 0.18f, -0.06f, 0), new Vector3(x * 0.23f, 0.12f, 0),
                        new Vector3(x * 0.22f, 0.40f, 0.015f) }, new[] { 0.07f, 0.058f, 0.035f }, Iron, 5);
                    b.Bone(new Vector3(x * 0.225f, 0.13f, -0.045f), new Vector3(x * 0.215f, 0.35f, -0.035f),
                        0.016f, white);
                }
                b.Tube(new[] { new Vector3(0, -0.4f, 0), new Vector3(0, -0.32f, 0) }, new[] { 0.12f, 0.10f },
                    new Color(0.39f, 0.22f, 0.12f), 6);
            }
            else if (kind == "thorn")
            {
                var deep = Color.Lerp(new Color(0.16f, 0.12f, 0.10f), accent, 0.18f);
                b.Tube(new[] { new Vector3(0, -0.5f, 0), new Vector3(-0.05f, -0.1f, 0),
                    new Vector3(0.05f, 0.25f, 0.02f), new Vector3(0.18f, 0.5f, 0) },
                    new[] { 0.14f, 0.10f, 0.055f, 0.005f }, deep, 5);
                for (var i = 0; i < 4; i++)
                {
                    // Side barbs alternate right and left at y -0.25, -0.09, 0.07 and 0.23,
                    // switching between tinted white and Bone.
                    var side = i % 2 == 0 ? 1f : -1f;
                    var y = -0.25f + i * 0.16f;
                    b.Tube(new[] { new Vector3(0, y, 0), new Vector3(side * 0.2f, y + 0.1f, 0.03f),
                        new Vector3(side * 0.27f, y + 0.28f, 0f) }, new[] { 0.065f, 0.04f, 0.004f },
                        i % 2 == 0 ? white : Bone, 5);
                }
            }
            else if (kind == "vine")
            {
                var rot = Color.Lerp(new Color(0.18f, 0.08f, 0.12f), accent, 0.38f);
                b.Tube(new[] { Vector3.down * 0.51f, Vector3.down * 0.27f, Vector3.up * 0.28f,
                    Vector3.up * 0.51f }, new[] { 0.31f, 0.49f, 0.42f, 0.31f }, rot, 6);
                b.Tube(new[] { new Vector3(0.29f, -0.27f, 0.12f), new Vector3(0.53f, 0.04f, 0.18f),
                    new Vector3(0.63f, 0.39f, 0.04f) }, new[] { 0.14f, 0.08f, 0.002f }, white, 4);
            }
            else if (kind == "boot")
            {
                var dark = Color.Lerp(new Color(0.15f, 0.09f, 0.18f), accent, 0.25f);
                b.Tube(new[] { new Vector3(0, -0.25f, -0.05f), new Vector3(0, -0.06f, -0.02f),
                    new Vector3(0, 0.3f, -0.08f) }, new[] { 0.19f, 0.23f, 0.15f }, dark, 6, 0.9f);
                b.Tube(new[] { new Vector3(0, -0.12f, -0.14f), new Vector3(0, -0.14f, 0.14f),
                    new Vector3(0, -0.03f, 0.40f) }, new[] { 0.18f, 0.22f, 0.04f }, dark, 6);
                b.Bone(new Vector3(-0.18f, 0.13f, -0.02f), new Vector3(0.18f, 0.13f, -0.02f), 0.045f, white);
            }
            else if (kind == "prism")
            {
                // The prism runs along +Z from 0 to 1 with a four-sided cross-section flattened to
                // half height.
                b.Tube(new[] { new Vector3(0, 0, 0), new Vector3(0, 0, 0.14f), new Vector3(0, 0, 0.82f),
                    new Vector3(0, 0, 1f) }, new[] { 0.06f, 0.5f, 0.3f, 0.015f },
                    Color.Lerp(Bone, accent, 0.65f), 4, 0.5f);
            }
            else if (kind == "batteryCrystal")
            {
                var crystal = Color.Lerp(new Color(0.08f, 0.22f, 0.29f), accent, 0.46f);
                b.Tube(new[] { new Vector3(0, -0.45f, 0), new Vector3(-0.02f, -0.22f, 0), new Vector3(0.01f, 0.23f, 0),
                    new Vector3(0.03f, 0.48f, 0) }, new[] { 0.05f, 0.28f, 0.24f, 0.004f }, crystal, 6, 0.84f);
                // Three shards spaced 120 degrees apart, each ending 0.035 higher than the one
                // before.
                for (var i = 0; i < 3; i++)
                {
                    var a = i * Mathf.PI * 2f / 3f;
                    var v = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                    b.Tube(new[] { v * 0.13f + Vector3.down * 0.3f, v * 0.31f, v * 0.4f + Vector3.up * (0.23f + i * 0.035f) },
                        new[] { 0.09f, 0.12f, 0.003f }, Color.Lerp(crystal, accent, 0.35f), 5);
                }
                b.Bone(new Vector3(-0.09f, -0.22f, 0.23f), new Vector3(0.06f, 0.19f, 0.21f), 0.018f,
                    Color.Lerp(Bone, accent, 0.65f));
            }
            else if (kind == "orbCrown")
            {
                // 19 points over 18 steps close the ring, with point 18 equal to point 0.
                var ringPoints = new Vector3[19];
                var radii = new float[19];
                for (var i = 0; i < ringPoints.Length; i++)
                {
                    var a = i * Mathf.PI * 2f / 18f;
                    ringPoints[i] = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                    radii[i] = 0.035f;
                }
                b.Tube(ringPoints, radii, Color.Lerp(Iron, accent, 0.35f), 4);
                // Six spikes rise outward from just inside the ring's radius.
                for (var i = 0; i < 6; i++)
                {
                    var a = i * Mathf.PI * 2f / 6f;
                    var v = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                    b.Tube(new[] { v * 0.98f, v * 1.13f + Vector3.up * 0.12f, v * 1.2f + Vector3.up * 0.28f },
                        new[] { 0.09f, 0.065f, 0.005f }, Color.Lerp(Bone, accent, 0.65f), 4);
                }
            }
            else if (kind == "pod")
            {
                b.Tube(new[] { new Vector3(0, -0.15f, 0), new Vector3(0, 0.05f, 0), new Vector3(0, 0.23f, 0),
                    new Vector3(0, 0.3f, 0) }, new[] { 0.12f, 0.33f, 0.24f, 0.04f },
                    Color.Lerp(new Color(0.18f, 0.23f, 0.07f), accent, 0.24f), 7, 0.85f);
                for (var i = 0; i < 5; i++)
                {
                    var a = i * Mathf.PI * 2f / 5f;
                    b.Bone(new Vector3(Mathf.Cos(a) * 0.18f, 0.18f, Mathf.Sin(a) * 0.18f),
                        new Vector3(Mathf.Cos(a) * 0.27f, 0.36f, Mathf.Sin(a) * 0.27f), 0.04f, white);
                }
            }
            else
            {
                // The kind "round" gets a seven-sided body and any other unlisted kind gets four
                // sides, colored directly with the accent.
                b.Tube(new[] { new Vector3(0, -0.5f, 0), new Vector3(0, -0.33f, 0), new Vector3(0, 0.3f, 0),
                    new Vector3(0, 0.5f, 0) }, new[] { 0.32f, 0.56f, 0.52f, 0.28f }, accent,
                    kind == "round" ? 7 : 4);
            }
            // Finish reports the distinct part colors in submesh order. Storing them against the
            // mesh lets MaterialsFor line materials up with the submeshes.
            var mesh = b.Finish("Mutant crafted " + kind, out var colors);
            SubmeshColors[mesh] = colors;
            return mesh;
        }

        /// <summary>
        /// Every triangle gets its own three vertices, so faces keep flat colors and flat normals.
        /// Triangles are grouped into parts by their solid color.
        /// </summary>
        private sealed class Builder
        {
            private readonly List<Vector3> vertices = new List<Vector3>();
            private readonly List<Color> colors = new List<Color>();
            private readonly List<Color> parts = new List<Color>();
            private readonly List<List<int>> partIndices = new List<List<int>>();
            /// <summary>
            /// The part key is the color passed in with alpha forced to 1, matched by exact
            /// equality through a linear search. The grain and shading below only change the vertex
            /// colors, not the key.
            /// </summary>
            internal void Tri(Vector3 a, Vector3 b, Vector3 c, Color color)
            {
                var start = vertices.Count;
                vertices.Add(a); vertices.Add(b); vertices.Add(c);
                var opaque = color; opaque.a = 1f;
                var part = parts.IndexOf(opaque);
                if (part < 0) { part = parts.Count; parts.Add(opaque); partIndices.Add(new List<int>()); }
                var tris = partIndices[part];
                // deterministic grain, plus baked directional shading when the
                // mod's own surface shader is not in use
                var noise = 0.91f + 0.09f * Mathf.Abs(Mathf.Sin(start * 1.723f));
                // Reading Surface here creates that material and tries the bundle. Shading is
                // baked into the vertex colors only when the bundle's surface shader is not in
                // use.
                if (MutationArt.Surface.shader.name != "Lorrato/MutantSurface")
                {
                    var normal = Vector3.Cross(b - a, c - a).normalized;
                    // Uses a fixed light direction and gives a factor from 0.68 to 1.0. A face
                    // pointing straight up has a dot of 0.86, giving about 0.955.
                    noise *= 0.68f + 0.32f * Mathf.Clamp01(Vector3.Dot(normal, new Vector3(0.35f, 0.86f, -0.36f)));
                }
                // Multiplying a Color also scales its alpha, so alpha is reset to 1 afterwards.
                color *= noise; color.a = 1f;
                colors.Add(color); colors.Add(color); colors.Add(color);
                tris.Add(start); tris.Add(start + 1); tris.Add(start + 2);
            }
            /// <summary>
            /// Draws a triangle fan in the plane parallel to XY through center, stretched into an
            /// ellipse by size.
            /// </summary>
            internal void Disc(Vector3 center, Vector2 size, Color color, int sides)
            {
                for (var i = 0; i < sides; i++)
                {
                    var a0 = i * Mathf.PI * 2f / sides;
                    var a1 = (i + 1) * Mathf.PI * 2f / sides;
                    Tri(center, center + new Vector3(Mathf.Cos(a0) * size.x, Mathf.Sin(a0) * size.y, 0),
                        center + new Vector3(Mathf.Cos(a1) * size.x, Mathf.Sin(a1) * size.y, 0), color);
                }
            }
            internal void Bone(Vector3 a, Vector3 b, float width, Color color)
            {
                // The bone swells at 18% of its length and tapers to 55% at b. A width of 0.045
                // gives radii of about 0.034, 0.045, 0.037 and 0.025.
                Tube(new[] { a, Vector3.Lerp(a, b, 0.18f), Vector3.Lerp(a, b, 0.8f), b },
                    new[] { width * 0.75f, width, width * 0.82f, width * 0.55f }, color, 5);
            }
            /// <summary>
            /// radii must hold one entry per point. flatten scales the ring's second axis, turning
            /// the cross-section into an ellipse.
            /// </summary>
            internal void Tube(Vector3[] points, float[] radii, Color color, int sides = 6,
                float flatten = 1f)
            {
                var previous = new Vector3[points.Length, sides];
                for (var p = 0; p < points.Length; p++)
                {
                    // Central difference for the tangent, with one-sided differences at the two
                    // ends.
                    var tangent = (points[Mathf.Min(p + 1, points.Length - 1)] -
                                   points[Mathf.Max(0, p - 1)]);
                    // Coincident neighbours would give a zero tangent, so straight up is used
                    // instead.
                    tangent = tangent.sqrMagnitude < 0.00001f ? Vector3.up : tangent.normalized;
                    // The reference axis switches to forward when the tangent is near vertical,
                    // which avoids crossing two almost parallel vectors. Each ring's frame is
                    // computed on its own, so rings can twist where that switch happens.
                    var side = Vector3.Cross(tangent, Mathf.Abs(tangent.y) < 0.8f ? Vector3.up : Vector3.forward).normalized;
                    var up = Vector3.Cross(tangent, side).normalized;
                    for (var i = 0; i < sides; i++)
                    {
                        // The 0.25 offset turns each ring a quarter step, so a four-sided tube
                        // sits diamond-on.
                        var angle = (i + 0.25f) * Mathf.PI * 2f / sides;
                        previous[p, i] = points[p] + (side * Mathf.Cos(angle) +
                            up * Mathf.Sin(angle) * flatten) * radii[p];
                    }
                }
                // Each pair of neighbouring rings is stitched with two triangles per side.
                for (var p = 0; p < points.Length - 1; p++)
                    for (var i = 0; i < sides; i++)
                    {
                        var j = (i + 1) % sides;
                        Tri(previous[p, i], previous[p + 1, j], previous[p + 1, i], color);
                        Tri(previous[p, i], previous[p, j], previous[p + 1, j], color);
                    }
                // Closes both ends with fans from the first and last points, using opposite
                // winding at the two ends.
                for (var i = 0; i < sides; i++)
                {
                    var j = (i + 1) % sides;
                    Tri(points[0], previous[0, j], previous[0, i], color);
                    var last = points.Length - 1;
                    Tri(points[last], previous[last, i], previous[last, j], color);
                }
            }
            internal Mesh Finish(string name, out Color[] partColors)
            {
                var mesh = new Mesh { name = name, hideFlags = HideFlags.HideAndDontSave };
                // All submeshes index into one shared vertex list. RecalculateNormals on unshared
                // vertices yields flat per-face normals.
                mesh.SetVertices(vertices); mesh.SetColors(colors);
                // one submesh per solid color so the lit shader gives each part its own material
                mesh.subMeshCount = partIndices.Count;
                for (var i = 0; i < partIndices.Count; i++) mesh.SetTriangles(partIndices[i], i);
                mesh.RecalculateNormals(); mesh.RecalculateBounds();
                partColors = parts.ToArray();
                return mesh;
            }
        }

        private static Texture2D _mask;

        /// <summary>
        /// No burst starts while 8 are active. The radius is clamped to between 0.2 and 3, so a
        /// request of 5 becomes 3.
        /// </summary>
        public static void Burst(Vector3 position, Color accent, float radius)
        {
            if (MutationArtBurst.Active >= 8) return;
            var fx = new GameObject("Mutant bone dust impact");
            fx.transform.position = position;
            fx.AddComponent<MutationArtBurst>().Initialize(accent, Mathf.Clamp(radius, 0.2f, 3f));
        }
    }
}

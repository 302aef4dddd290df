/*
 * Builds the Hercules enemy's art from embedded resources on first use: the MTL gives one palette
 * slot per material, the OBJ gives one mesh per object, and both textures of the armor material
 * are atlases of those slots. Static fields hold all state, and _armorMaterial doubles as the
 * loaded flag, so every member that needs meshes or armor calls EnsureLoaded first. Piece spawns a
 * renderer child from a loaded mesh, while the three sprite materials are created lazily and
 * independently of the model.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace Lorrato.MutantEnemies.Core
{
    /// <summary>
    /// Embedded model and materials for the Hercules enemy: meshes from the bundled OBJ/MTL, a Standard
    /// material backed by palette atlases, and sprite materials for the effects.
    /// </summary>
    internal static class HerculesArt
    {
        static Material _armorMaterial;
        static Material _arcMaterial;
        static Material _ringMaterial;
        static Material _shockMaterial;

        /// <summary>Meshes from the embedded OBJ, one per object.</summary>
        internal static IReadOnlyDictionary<string, Mesh> Parts
        {
            get
            {
                EnsureLoaded();
                return ObjMeshes;
            }
        }
        internal static Material ArmorMaterial { get { EnsureLoaded(); return _armorMaterial; } }
        /// <summary>
        /// Each sprite material is created on first read and then cached in its field.
        /// </summary>
        internal static Material ArcMaterial => _arcMaterial != null ? _arcMaterial : _arcMaterial = MakeSpritesMat("Hercules throw arc material");
        internal static Material RingMaterial => _ringMaterial != null ? _ringMaterial : _ringMaterial = MakeSpritesMat("Hercules leap ring material");
        internal static Material ShockMaterial => _shockMaterial != null ? _shockMaterial : _shockMaterial = MakeSpritesMat("Hercules slam shock material");

        /// <summary>
        /// This does not load anything: before EnsureLoaded succeeds it is false, and reading the
        /// sprite properties creates those materials as a side effect.
        /// </summary>
        internal static bool AssetsHealthy => _armorMaterial != null && ObjMeshes.ContainsKey("LaurelCrown") && ObjMeshes.ContainsKey("TitanPauldron")
            && ObjMeshes.ContainsKey("PowerGauntlet") && ObjMeshes.ContainsKey("HeroBelt")
            && ArcMaterial != null && RingMaterial != null && ShockMaterial != null;

        internal static void Prewarm()
        {
            // The model loads only when a shader in EnsureLoaded's fallback chain exists, so that
            // lookup will not throw here.
            if (Shader.Find("Standard") != null || Shader.Find("Semiwork/Standard") != null || Shader.Find("Sprites/Default") != null) EnsureLoaded();
            _ = ArcMaterial; _ = RingMaterial; _ = ShockMaterial;
        }

        /// <summary>One OBJ part as a collider-free child using the armor material.</summary>
        internal static Transform Piece(string partName, Transform parent)
        {
            EnsureLoaded();
            var go = new GameObject("Hercules " + partName);
            go.transform.SetParent(parent, false);
            // partName must be an object name from the OBJ; any other key throws
            // KeyNotFoundException.
            go.AddComponent<MeshFilter>().sharedMesh = ObjMeshes[partName];
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = _armorMaterial;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            renderer.receiveShadows = true;
            renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            renderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            return go.transform;
        }

        static string ReadEmbedded(string ext)
        {
            // A missing resource throws at once instead of producing an empty model.
            using (var stream = typeof(HerculesArt).Assembly.GetManifestResourceStream(
                "Lorrato.MutantEnemies.hercules." + ext) ?? throw new InvalidOperationException("Hercules model missing: " + ext))
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// Invariant culture keeps decimal points parsing the same under any system locale.
        /// </summary>
        static float F(string value) => float.Parse(value, CultureInfo.InvariantCulture);

        static void EnsureLoaded()
        {
            // _armorMaterial is assigned only after parsing succeeds, so a throw partway leaves it
            // null and the next call starts over; the Clear below drops meshes kept from such an
            // attempt.
            if (_armorMaterial != null) return;
            ObjMeshes.Clear();

            // Palette atlases (albedo + emission): one 24x24 noisy band per material, with about
            // +-5% value variation in the albedo.
            var pieceIndex = new Dictionary<string, int>();
            var albedo = new List<Color>();
            var emission = new List<Color>();
            string pendingMat = "";
            foreach (string line in ReadEmbedded("mtl").Split('\n'))
            {
                string[] parts = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 2 && parts[0] == "newmtl") pendingMat = parts[1];
                if (parts.Length == 4 && parts[0] == "Kd")
                {
                    // The slot index is the material's position in the atlas. A later Kd for the
                    // same name overwrites its index, and a Kd before any newmtl is stored under
                    // the empty name.
                    pieceIndex[pendingMat] = albedo.Count;
                    albedo.Add(new Color(F(parts[1]), F(parts[2]), F(parts[3])));
                    // Only these three material names get an emission color; every other slot is
                    // black and never glows.
                    emission.Add(pendingMat == "EmberCore" ? new Color(1.00f, 0.56f, 0.16f)
                               : pendingMat == "OlympianGold" ? new Color(0.55f, 0.36f, 0.08f)
                               : pendingMat == "CrimsonPlume" ? new Color(0.32f, 0.06f, 0.04f) : Color.black);
                }
            }

            // Each OBJ object becomes its own mesh, keyed by the object name.
            var verts = new List<Vector3>();
            var normals = new List<Vector3>();
            var positions = new List<Vector3>();
            var normalsRaw = new List<Vector3>();
            var uvRaw = new List<Vector2>();
            var uvOut = new List<Vector2>();
            var tris = new List<int>();
            string partName = "";
            // Flushes the current object's triangles into a mesh. It clears only the per-mesh
            // lists, because OBJ position, UV and normal indices are global across objects.
            void Save()
            {
                // An empty or unnamed object produces no mesh.
                if (verts.Count == 0 || string.IsNullOrEmpty(partName)) return;
                var mesh = new Mesh { name = "Hercules " + partName, hideFlags = HideFlags.HideAndDontSave };
                mesh.SetVertices(verts);
                mesh.SetNormals(normals);
                mesh.SetUVs(0, uvOut);
                mesh.SetTriangles(tris, 0);
                mesh.RecalculateBounds();
                mesh.UploadMeshData(false);
                ObjMeshes[partName] = mesh;
                verts.Clear(); normals.Clear(); uvOut.Clear(); tris.Clear();
            }
            int currentMat = 0;
            foreach (string line in ReadEmbedded("obj").Split('\n'))
            {
                string[] parts = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0) continue;
                switch (parts[0])
                {
                    // A new object line closes the previous object before taking the new name.
                    case "o": Save(); partName = parts[1]; break;
                    case "v": positions.Add(new Vector3(F(parts[1]), F(parts[2]), F(parts[3]))); break;
                    case "vt": uvRaw.Add(new Vector2(F(parts[1]), F(parts[2]))); break;
                    case "vn": normalsRaw.Add(new Vector3(F(parts[1]), F(parts[2]), F(parts[3]))); break;
                    // A material missing from the MTL throws KeyNotFoundException.
                    case "usemtl": currentMat = pieceIndex[parts[1]]; break;
                    case "f":
                        // Four tokens means the keyword plus exactly three corners, so quads and
                        // n-gons are rejected.
                        if (parts.Length != 4) throw new InvalidOperationException("Hercules model must be triangulated.");
                        for (int i = 1; i <= 3; i++)
                        {
                            string[] ix = parts[i].Split('/');
                            // OBJ indices are 1-based, hence the minus one.
                            verts.Add(positions[int.Parse(ix[0], CultureInfo.InvariantCulture) - 1]);
                            // A corner without a UV samples the centre of its material's band.
                            // With 3 slots and slot 1: u = (1 + .5) / 3 = .5 and v = .5, the
                            // middle of texels 24-47 in the 72-pixel-wide atlas.
                            uvOut.Add(ix.Length >= 2 && ix[1].Length > 0
                                ? uvRaw[int.Parse(ix[1], CultureInfo.InvariantCulture) - 1]
                                : new Vector2((currentMat + .5f) / albedo.Count, .5f));
                            // A normal index is required; a corner written as v or v/vt has no
                            // third part and throws IndexOutOfRangeException.
                            normals.Add(normalsRaw[int.Parse(ix[2], CultureInfo.InvariantCulture) - 1]);
                            // Corners are never shared. Each gets its own vertex, indexed by the
                            // running count, which keeps per-face normals and UVs intact.
                            tris.Add(tris.Count);
                        }
                        break;
                }
            }
            // Flushes the last object, which no following object line closes.
            Save();
            foreach (string required in new[] { "LaurelCrown", "TitanPauldron", "PowerGauntlet", "HeroBelt" })
                if (!ObjMeshes.ContainsKey(required)) throw new InvalidOperationException("Hercules model incomplete: " + required);

            // The shader chain matches the one Prewarm checks. If none is found the load throws.
            _armorMaterial = new Material(Shader.Find("Standard") ?? Shader.Find("Semiwork/Standard")
                ?? Shader.Find("Sprites/Default") ?? throw new InvalidOperationException("Hercules shader unavailable."))
            { name = "Hercules forged bronze, Olympian gold and ember trim", mainTexture = AtlasTex(albedo, "Hercules palette atlas", false), enableInstancing = true, hideFlags = HideFlags.HideAndDontSave };
            // The property checks let fallback shaders that lack these slots load without errors.
            if (_armorMaterial.HasProperty("_Glossiness")) _armorMaterial.SetFloat("_Glossiness", 0.42f);
            if (_armorMaterial.HasProperty("_Metallic")) _armorMaterial.SetFloat("_Metallic", 0.58f);
            if (_armorMaterial.HasProperty("_EmissionMap"))
            {
                _armorMaterial.SetTexture("_EmissionMap", AtlasTex(emission, "Hercules emission atlas", true));
                _armorMaterial.EnableKeyword("_EMISSION");
                _armorMaterial.SetColor("_EmissionColor", Color.white * .72f);
            }
        }
        static Material MakeSpritesMat(string name) => new Material(Shader.Find("Sprites/Default") ?? Shader.Find("Particles/Standard Unlit") ?? Shader.Find("Standard"))
        { name = name, hideFlags = HideFlags.HideAndDontSave };

        internal static readonly Color BronzeGold = new Color(.95f, .56f, .16f, .96f);
        internal static readonly Color PaleSolar = new Color(1.00f, .88f, .52f, .98f);
        internal static readonly Color CrimsonLock = new Color(1.00f, .25f, .18f, .98f);

        static readonly Dictionary<string, Mesh> ObjMeshes = new Dictionary<string, Mesh>();

        /// <summary>
        /// Each slot gets a 24-pixel-wide column, so 3 slots make a 72x24 texture. Point filtering
        /// and clamping keep neighbouring bands from blending at their edges.
        /// </summary>
        static Texture2D AtlasTex(List<Color> values, string texName, bool emitMap)
        {
            int w = values.Count * 24;
            var t = new Texture2D(w, 24, TextureFormat.RGBA32, false) { name = texName, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            var px = new Color[w * 24];
            for (int piece = 0; piece < values.Count; piece++)
            {
                var c = values[piece];
                // An emission slot counts as glowing only if some channel exceeds .01; others are
                // written black.
                bool glows = emitMap && c.maxColorComponent > .01f;
                for (int y = 0; y < 24; y++) for (int x = 0; x < 24; x++)
                {
                    // Mixes piece, x and y into an integer, so the noise is the same on every
                    // load.
                    int h = piece * 73856093 ^ x * 19349663 ^ y * 83492791;
                    h = (h ^ (h >>> 13)) * 1540483477; h = h ^ (h >>> 15);
                    // The low byte maps n into -.5 to .5. Albedo is scaled by .95 to 1.05 and
                    // clamped, and glowing emission by .74 to .96.
                    float n = ((uint)h & 255) / 255f - .5f;
                    if (emitMap) px[y * w + piece * 24 + x] = glows ? c * (.85f + .22f * n) : Color.black;
                    else { float v = 1f + n * .10f; px[y * w + piece * 24 + x] = new Color(Mathf.Clamp01(c.r * v), Mathf.Clamp01(c.g * v), Mathf.Clamp01(c.b * v), 1f); }
                }
            }
            t.SetPixels(px);
            // Uploads without regenerating mipmaps and drops the CPU-side pixel copy, so the
            // texture can no longer be read back with GetPixels.
            t.Apply(false, true);
            return t;
        }
    }
}

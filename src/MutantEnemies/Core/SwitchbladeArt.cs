/*
 * Builds the Switchblade's meshes, forged material and effect materials once, on first use, and
 * hands them out to the rig and wave visuals. EnsureLoaded parses the embedded MTL text into one
 * diffuse colour and one emission colour per material. It then parses the embedded OBJ text into
 * one mesh per named object and bakes both colour lists into point-filtered atlas textures on a
 * single shared material. Faces without a texture coordinate point at their material's atlas cell,
 * so one material colours every part. Meshes and materials sit in static fields and are reused by
 * every Piece and Ribbon call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace Lorrato.MutantEnemies.Core
{
    // Shared visual assets for the Switchblade. The OBJ and MTL model files
    // are embedded as text resources and turned into meshes at runtime.
    internal static class SwitchbladeArt
    {
        internal static readonly Color CrimsonGlow = new Color(1f, 0.32f, 0.22f, 0.92f);
        internal static readonly Color MoltenGold = new Color(1f, 0.82f, 0.4f, 0.98f);
        /// <summary>
        /// Parsed meshes keyed by OBJ object name; filled by EnsureLoaded and cleared at the start
        /// of each parse.
        /// </summary>
        static readonly Dictionary<string, Mesh> ObjMeshes = new Dictionary<string, Mesh>();
        /// <summary>
        /// Non-null only after a full parse succeeded, so it doubles as the loaded flag
        /// EnsureLoaded checks.
        /// </summary>
        static Material _forgedMaterial;
        /// <summary>
        /// Built lazily on first property read, independent of the OBJ parse.
        /// </summary>
        static Material _waveMaterial, _lineMaterial;
        internal static IReadOnlyDictionary<string, Mesh> Parts
        { get { EnsureLoaded(); return ObjMeshes; } }
        internal static Material ForgedMaterial { get { EnsureLoaded(); return _forgedMaterial; } }
        internal static Material WaveMaterial { get { return _waveMaterial != null ? _waveMaterial : (_waveMaterial = MakeAdditiveMat("Switchblade crimson crescent", MoltenGold)); } }
        internal static Material LineMaterial { get { return _lineMaterial != null ? _lineMaterial : (_lineMaterial = MakeAlphaMat("Switchblade slash ribbon", CrimsonGlow)); } }
        /// <summary>
        /// Reads state without loading anything, so it stays false until EnsureLoaded has succeeded
        /// once.
        /// </summary>
        internal static bool AssetsHealthy
        {
            get
            {
                return _forgedMaterial != null && ObjMeshes.ContainsKey("ChefCrest")
                    && ObjMeshes.ContainsKey("ForgedCleaver") && ObjMeshes.ContainsKey("SlashCrescent");
            }
        }

        /// <summary>
        /// Loads the model only when one of the forged-material shaders exists, so the shader check
        /// in EnsureLoaded cannot throw from here; the two effect materials are created either way.
        /// </summary>
        internal static void Prewarm()
        {
            if (Shader.Find("Standard") != null ||
                Shader.Find("Semiwork/Standard") != null ||
                Shader.Find("Sprites/Default") != null) { EnsureLoaded(); }
            _ = WaveMaterial; _ = LineMaterial;
        }

        /// <summary>
        /// Creates one parsed part under the parent with the shared forged material. The name must
        /// be a key of Parts or the dictionary lookup throws. Only the crescent skips shadows;
        /// probes and motion vectors are off for every part.
        /// </summary>
        internal static Transform Piece(string partName, Transform parent)
        {
            EnsureLoaded();
            var go = new GameObject("Switchblade " + partName);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = ObjMeshes[partName];
            var rend = (Renderer)go.AddComponent<MeshRenderer>();
            rend.sharedMaterial = _forgedMaterial;
            rend.shadowCastingMode = partName == "SlashCrescent" ? ShadowCastingMode.Off : ShadowCastingMode.On;
            rend.receiveShadows = partName != "SlashCrescent";
            rend.lightProbeUsage = LightProbeUsage.Off;
            rend.reflectionProbeUsage = ReflectionProbeUsage.Off;
            rend.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            return go.transform;
        }

        /// <summary>
        /// Tail alpha is 55% of the start alpha, so 0.88 becomes 0.484. Callers may change
        /// positionCount and loop afterwards.
        /// </summary>
        internal static LineRenderer Ribbon(Transform parent, string name, float width, Color color)
        {
            var go = new GameObject(name); go.transform.SetParent(parent, false);
            var line = go.AddComponent<LineRenderer>(); line.sharedMaterial = LineMaterial;
            line.positionCount = 2; line.widthMultiplier = width;
            line.startColor = color; line.endColor = new Color(color.r, color.g, color.b, color.a * 0.55f);
            line.shadowCastingMode = ShadowCastingMode.Off; line.receiveShadows = false;
            return line;
        }

        static string ReadEmbedded(string ext)
        {
            // The resource name is the fixed prefix plus the extension, so "mtl" and "obj" read
            // two sibling resources; a missing one throws instead of yielding empty text.
            using (var stream = typeof(SwitchbladeArt).Assembly.GetManifestResourceStream("Lorrato.MutantEnemies.switchblade." + ext) ?? throw new InvalidOperationException("Switchblade model missing: " + ext))
            using (var reader = new StreamReader(stream)) { return reader.ReadToEnd(); }
        }
        /// <summary>
        /// Invariant culture keeps '.' as the decimal separator whatever the player's locale.
        /// </summary>
        static float F(string value) { return float.Parse(value, CultureInfo.InvariantCulture); }

        static void EnsureLoaded()
        {
            // A parse that threw earlier leaves the material null, so the next call clears the
            // dictionary and parses again from scratch.
            if (_forgedMaterial != null) { return; }
            ObjMeshes.Clear();
            var materialIndex = new Dictionary<string, int>();
            var steel = new List<Color>(); var emitters = new List<Color>();
            string currentMaterial = "";
            // Splitting on newline alone is enough because Trim removes any trailing carriage
            // return.
            foreach (var rawLine in ReadEmbedded("mtl").Split(new[] { '\n' }))
            {
                var parts = rawLine.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // Each Kd line gives the current material the next atlas column. A Kd before any
                // newmtl is filed under the empty name, and a repeated Kd for one material points
                // it at the newer column.
                if (parts.Length == 2 && parts[0] == "newmtl") { currentMaterial = parts[1]; continue; }
                if (parts.Length != 4 || parts[0] != "Kd") { continue; }
                materialIndex[currentMaterial] = steel.Count;
                steel.Add(new Color(F(parts[1]), F(parts[2]), F(parts[3])));
                // Emission comes from the material name, not the file: three names glow and every
                // other material gets black.
                Color emitter = currentMaterial == "AmberCore"
                    ? new Color(1f, 0.8f, 0.36f)
                    : currentMaterial == "MoltenEdge"
                        ? new Color(0.95f, 0.38f, 0.12f)
                        : currentMaterial == "Crimson"
                            ? new Color(0.45f, 0.08f, 0.06f)
                            : Color.black;
                emitters.Add(emitter);
            }

            // positions, uvs and normals accumulate across all objects because OBJ indices are
            // global; verts, vn, uv and tris hold only the current object and are emptied by Save.
            var positions = new List<Vector3>(); var normals = new List<Vector3>();
            var uvs = new List<Vector2>(); var verts = new List<Vector3>();
            var vn = new List<Vector3>(); var uv = new List<Vector2>();
            var tris = new List<int>(); var partName = "";
            void Save()
            {
                // Without a name the buffers are kept, so faces before the first o line join the
                // first named part. A repeated name replaces the earlier mesh.
                if (verts.Count == 0 || string.IsNullOrEmpty(partName)) { return; }
                var mesh = new Mesh { name = "Switchblade " + partName, hideFlags = HideFlags.HideAndDontSave };
                mesh.SetVertices(verts); mesh.SetNormals(vn); mesh.SetUVs(0, uv); mesh.SetTriangles(tris, 0);
                mesh.RecalculateBounds(); mesh.UploadMeshData(false);
                ObjMeshes[partName] = mesh; verts.Clear(); vn.Clear(); uv.Clear(); tris.Clear();
            }
            int currentMat = 0;
            foreach (var rawLine in ReadEmbedded("obj").Split(new[] { '\n' }))
            {
                var p = rawLine.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (p.Length == 0) { continue; }
                switch (p[0])
                {
                    case "o": Save(); partName = p[1]; break;
                    case "v": positions.Add(new Vector3(F(p[1]), F(p[2]), F(p[3]))); break;
                    case "vt": uvs.Add(new Vector2(F(p[1]), F(p[2]))); break;
                    case "vn": normals.Add(new Vector3(F(p[1]), F(p[2]), F(p[3]))); break;
                    // A material named here must have had a Kd line, otherwise this lookup throws.
                    case "usemtl": currentMat = materialIndex[p[1]]; break;
                    // Every face corner becomes its own vertex with a sequential index, so no
                    // vertices are shared and each corner keeps the normal written for it.
                    case "f":
                        if (p.Length != 4) { throw new InvalidOperationException("Switchblade model must be triangulated."); }
                        for (int corner = 1; corner <= 3; corner++)
                        {
                            var reference = p[corner].Split('/');
                            verts.Add(positions[int.Parse(reference[0], CultureInfo.InvariantCulture) - 1]);
                            // A corner with no texture index samples its material's cell centre:
                            // with 5 materials and currentMat 2, u = 2.5 / 5 = 0.5, inside the
                            // cell spanning 0.4 to 0.6.
                            uv.Add(reference.Length >= 2 && reference[1].Length > 0
                                ? uvs[int.Parse(reference[1], CultureInfo.InvariantCulture) - 1]
                                : new Vector2((currentMat + 0.5f) / steel.Count, 0.5f));
                            // Normals are required: a corner written as v or v/vt has no third
                            // field and this access throws.
                            vn.Add(normals[int.Parse(reference[2], CultureInfo.InvariantCulture) - 1]);
                            tris.Add(tris.Count);
                        }
                        break;
                }
            }
            // Flushes the last object, which no later o line would save.
            Save();
            // All three parts that callers request must exist before the material is made, so an
            // incomplete model throws and leaves the loaded flag unset.
            foreach (var expected in new[] { "ChefCrest", "ForgedCleaver", "SlashCrescent" })
            {
                if (!ObjMeshes.ContainsKey(expected)) { throw new InvalidOperationException("Switchblade model incomplete: " + expected); }
            }
            // Standard is tried first, then the other two in order; the gloss, metal and emission
            // settings below apply only when the chosen shader has those properties.
            var shader = Shader.Find("Standard") ?? Shader.Find("Semiwork/Standard") ??
                         Shader.Find("Sprites/Default") ?? throw new InvalidOperationException("Switchblade shader unavailable.");
            _forgedMaterial = new Material(shader)
            {
                name = "Switchblade Damascus and molten steel",
                mainTexture = GritAtlas(steel, "Switchblade steel atlas", false),
                enableInstancing = true, hideFlags = HideFlags.HideAndDontSave
            };
            if (_forgedMaterial.HasProperty("_Glossiness")) { _forgedMaterial.SetFloat("_Glossiness", 0.52f); }
            if (_forgedMaterial.HasProperty("_Metallic")) { _forgedMaterial.SetFloat("_Metallic", 0.45f); }
            if (_forgedMaterial.HasProperty("_EmissionMap"))
            {
                _forgedMaterial.SetTexture("_EmissionMap", GritAtlas(emitters, "Switchblade emission atlas", true));
                // Emission is fixed at 0.6 here; the rig overrides it per renderer through a
                // property block.
                _forgedMaterial.EnableKeyword("_EMISSION"); _forgedMaterial.SetColor("_EmissionColor", Color.white * 0.6f);
            }
        }

        /// <summary>
        /// Only with Particles/Standard Unlit are blending set to SrcAlpha plus One, depth writes
        /// turned off and the queue set to 3000, giving an additive glow; the fallback shaders keep
        /// their own blending.
        /// </summary>
        static Material MakeAdditiveMat(string name, Color color)
        {
            var shader = Shader.Find("Particles/Standard Unlit") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color") ?? Shader.Find("Standard");
            var mat = new Material(shader) { name = name, color = color, hideFlags = HideFlags.HideAndDontSave };
            if (shader.name == "Particles/Standard Unlit") { mat.SetFloat("_Mode", 1f); mat.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha); mat.SetInt("_DstBlend", (int)BlendMode.One); mat.SetInt("_ZWrite", 0); mat.renderQueue = 3000; }
            return mat;
        }
        /// <summary>
        /// Same fallback order without the particle shader, tinted by the colour and using the
        /// shader's default blending.
        /// </summary>
        static Material MakeAlphaMat(string name, Color color)
        { var shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color") ?? Shader.Find("Standard"); return new Material(shader) { name = name, color = color, hideFlags = HideFlags.HideAndDontSave }; }

        // Builds a small atlas from the MTL material colours, one cell per
        // material. The emission variant lights only the last three cells.
        static Texture2D GritAtlas(List<Color> values, string texName, bool emitMap)
        {
            // One 24-pixel square per material, side by side: 5 materials give a 120x24 texture.
            // Column order matches the UV cells chosen in EnsureLoaded.
            int cell = 24, width = values.Count * cell, height = cell;
            var tex = new Texture2D(width, height, TextureFormat.RGBA32, false)
            { name = texName, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp,
              hideFlags = HideFlags.HideAndDontSave };
            var pixels = new Color[width * height];
            for (int column = 0; column < values.Count; column++)
            {
                var source = values[column];
                // Cells are picked by position, not name, so the glowing cells are the last three
                // Kd entries of the MTL.
                bool hot = column >= values.Count - 3;
                for (int y = 0; y < cell; y++)
                {
                    for (int x = 0; x < cell; x++)
                    {
                        // The integer hash of column and pixel yields noise in -0.5..0.5 from its
                        // low eight bits, so the grain is identical on every run.
                        int hash = column * 73856093 ^ x * 19349663 ^ y * 83492791;
                        hash = (hash ^ (int)((uint)hash >> 13)) * 1540483477;
                        float noise = ((hash ^ (int)((uint)hash >> 15)) & 255) / 255f - 0.5f;
                        if (emitMap)
                        {
                            // Only the last three material cells glow; the rest stay black.
                            pixels[y * width + column * cell + x] = hot
                                ? source * (0.88f + 0.22f * noise) : Color.black;
                            continue;
                        }
                        // Columns 1 and 2 get diagonal stripes of ±0.06. With the noise the
                        // brightness factor stays within 1 ± 0.105, and clamping keeps each
                        // channel in 0..1.
                        float banding = column == 1 || column == 2
                            ? Mathf.Sin((x + y) * 0.7f) * 0.06f : 0f;
                        float lift = 1f + noise * 0.09f + banding;
                        pixels[y * width + column * cell + x] = new Color(
                            Mathf.Clamp01(source.r * lift), Mathf.Clamp01(source.g * lift),
                            Mathf.Clamp01(source.b * lift), 1f);
                    }
                }
            }
            // Passing true as the second argument to Apply frees the CPU pixel copy after upload.
            tex.SetPixels(pixels); tex.Apply(false, true); return tex;
        }
    }
}

/*
 * Builds the Dullahan's meshes and its one shared material from an embedded MTL and OBJ text pair.
 * The build happens on first access through Parts, Material or Piece. Each MTL diffuse colour
 * becomes one texel of a one-row texture, and every vertex's UV points at its part's texel, so all
 * parts render with one material. Faces are unrolled into unshared vertices per OBJ object, and
 * Smooth then blends the normals of coincident vertices that point nearly the same way. Prewarm
 * starts the build early only once the Standard shader can be found; Piece adds a renderer for a
 * named part, and Glow drives emission through one shared property block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace Lorrato.MutantEnemies.Core
{
    internal static class DullahanArt
    {
        /// <summary>
        /// Keyed by the OBJ "o" object names; filled only by Load.
        /// </summary>
        static readonly Dictionary<string, Mesh> Meshes = new Dictionary<string, Mesh>();
        static Material _material;

        /// <summary>
        /// Both getters run Load first, so the first access pays for parsing; later calls return at
        /// Load's early exit.
        /// </summary>
        internal static IReadOnlyDictionary<string, Mesh> Parts { get { Load(); return Meshes; } }
        internal static Material Material { get { Load(); return _material; } }

        static string Read(string extension)
        {
            // The resources are named "Lorrato.MutantEnemies.dullahan." plus the extension; a
            // missing one throws.
            using (var stream = typeof(DullahanArt).Assembly
                .GetManifestResourceStream("Lorrato.MutantEnemies.dullahan." + extension)
                ?? throw new InvalidOperationException("Dullahan model missing: " + extension))
            using (var reader = new StreamReader(stream)) return reader.ReadToEnd();
        }

        // The material needs the Standard shader; loading before Unity can
        // find it would fail, so the prewarm waits until the shader is there.
        internal static void Prewarm()
        {
            if (Shader.Find("Standard") != null) Load();
        }

        static void Load()
        {
            // Apply(false, true) uploads the texture and drops its CPU-readable copy. Point
            // filtering and clamping keep every sample inside one colour texel.
            Texture2D Texture(List<Color> values)
            {
                // One texel per material colour.
                var texture = new Texture2D(values.Count, 1, TextureFormat.RGBA32, false)
                {
                    filterMode = FilterMode.Point,
                    wrapMode = TextureWrapMode.Clamp,
                    hideFlags = HideFlags.HideAndDontSave
                };
                texture.SetPixels(values.ToArray());
                texture.Apply(false, true);
                return texture;
            }

            // _material is assigned only at the very end, so a load that threw partway leaves it
            // null and the next access retries. Clearing Meshes first stops that retry's
            // Meshes.Add from failing on names left by the failed attempt.
            if (_material != null) return;
            Meshes.Clear();

            var partIndex = new Dictionary<string, int>();
            var colours = new List<Color>();
            var emission = new List<Color>();
            var material = "";
            foreach (var line in Read("mtl").Split('\n'))
            {
                var raw = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // A "newmtl" line names the current material, and its "Kd r g b" line records that
                // colour's texel index. For example, Shell then Iris gives Shell→0 and Iris→1. A
                // material with two Kd lines makes partIndex.Add throw.
                if (raw.Length == 2 && raw[0] == "newmtl") material = raw[1];
                if (raw.Length != 4 || raw[0] != "Kd") continue;
                partIndex.Add(material, colours.Count);
                colours.Add(new Color(
                    F(raw[1]), F(raw[2]), F(raw[3])));
                // Only the material named Iris gets a non-black emission texel, so the emission
                // map limits the glow to the iris.
                emission.Add(material == "Iris"
                    ? new Color(1f, .45f, .08f) : Color.black);
            }

            // Normals must travel with exact shared vertices. The model is
            // expected as triangles with vertex normals.
            var source = new List<Vector3>();
            var sourceNormals = new List<Vector3>();
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var indices = new List<int>();
            var name = "";
            // Texel index of the current material, set by "usemtl" and kept across "o" lines until
            // the next one.
            var part = 0;

            // Turns the faces gathered so far into a mesh under the current name. It skips when
            // nothing was gathered, as at the first "o" line, and clears the lists for the next
            // object.
            void Save()
            {
                if (vertices.Count == 0) return;
                var mesh = new Mesh { name = "Dullahan " + name, hideFlags = HideFlags.HideAndDontSave };
                Smooth(vertices, normals);
                mesh.SetVertices(vertices);
                mesh.SetNormals(normals);
                mesh.SetUVs(0, uvs);
                mesh.SetTriangles(indices, 0);
                mesh.RecalculateBounds();
                Meshes.Add(name, mesh);
                vertices.Clear(); normals.Clear(); uvs.Clear(); indices.Clear();
            }

            foreach (var line in Read("obj").Split('\n'))
            {
                var token = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (token.Length == 0) continue;
                switch (token[0])
                {
                    // Save runs before the name changes, so the finished faces are stored under
                    // the previous object's name.
                    case "o": Save(); name = token[1]; break;
                    // A material name absent from the MTL throws here.
                    case "usemtl": part = partIndex[token[1]]; break;
                    case "v": source.Add(new Vector3(
                        F(token[1]), F(token[2]), F(token[3]))); break;
                    case "vn": sourceNormals.Add(new Vector3(
                        F(token[1]), F(token[2]), F(token[3]))); break;
                    case "f":
                        if (token.Length != 4) throw new InvalidOperationException("Dullahan model must be triangulated.");
                        for (var i = 1; i < 4; i++)
                        {
                            // OBJ indices are 1-based, and each corner must be in v/vt/vn form,
                            // because index[2] is read as the normal.
                            var index = token[i].Split('/');
                            vertices.Add(source[int.Parse(index[0], CultureInfo.InvariantCulture) - 1]);
                            // texture coordinates are unused: the colour comes
                            // from the part's texel
                            normals.Add(sourceNormals[int.Parse(index[2], CultureInfo.InvariantCulture) - 1]);
                            // Centres the UV on the part's texel: with 4 colours, part 1 gives u =
                            // 1.5 / 4 = 0.375.
                            uvs.Add(new Vector2((part + .5f) / colours.Count, .5f));
                            // Every corner is its own vertex, so the triangle list is simply 0, 1,
                            // 2, 3 and so on; Smooth relies on this to rejoin shading.
                            indices.Add(indices.Count);
                        }
                        break;
                }
            }
            // Flushes the last object, which has no following "o" line to trigger Save.
            Save();
            foreach (var required in new[] { "Shell", "Jaw", "Eye" })
                if (!Meshes.ContainsKey(required)) throw new InvalidOperationException("Dullahan model incomplete: " + required);

            Shader shader = Shader.Find("Standard") ?? throw new InvalidOperationException("Native lit shader unavailable.");
            _material = new Material(shader)
            {
                name = "Dullahan felt, plastic and brass",
                mainTexture = Texture(colours),
                enableInstancing = true,
                hideFlags = HideFlags.HideAndDontSave
            };
            // Some gloss and a little metallic; only the iris emits.
            _material.SetFloat("_Glossiness", 0.32f);
            _material.SetFloat("_Metallic", 0.12f);
            _material.SetTexture("_EmissionMap", Texture(emission));
            _material.EnableKeyword("_EMISSION");
            _material.SetColor("_EmissionColor", Color.white * 0.35f);
        }

        /// <summary>
        /// Groups vertices whose positions round to the same 1/20000-unit cell. Within a group,
        /// each normal becomes the normalised sum of the group's normals whose dot product with it
        /// exceeds 0.64. The sum reads from a copy, so blended results never feed later blends. A
        /// unit normal always matches itself, and the zero-length check falls back to the vertex's
        /// own normal.
        /// </summary>
        static void Smooth(List<Vector3> vertices, List<Vector3> normals)
        {
            var groups = new Dictionary<Vector3Int, List<int>>();
            for (var i = 0; i < vertices.Count; i++)
            {
                // For example, two corners 0.00001 apart in x give 0.2 after scaling and share a
                // key. Positions straddling a rounding boundary land in different groups and stay
                // unblended.
                var key = Vector3Int.RoundToInt(vertices[i] * 20000f);
                if (!groups.TryGetValue(key, out var ring)) groups[key] = ring = new List<int>(6);
                ring.Add(i);
            }
            var source = normals.ToArray();
            // Hard joints stay hard: only views that agree closely blend.
            foreach (var ring in groups.Values)
                foreach (var index in ring)
                {
                    var sum = Vector3.zero;
                    foreach (var other in ring)
                        if (Vector3.Dot(source[index], source[other]) > .64f) sum += source[other];
                    normals[index] = sum.sqrMagnitude > 1e-8f ? sum.normalized : source[index];
                }
        }

        /// <summary>
        /// Invariant culture keeps "0.5" parsing the same under every system locale.
        /// </summary>
        static float F(string value)
        {
            return float.Parse(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Meshes[name] throws for a name that is not in the model. The Eye part casts no shadow,
        /// while every other part does.
        /// </summary>
        internal static Transform Piece(string name, Transform parent)
        {
            Load();
            var part = new GameObject("Dullahan model " + name);
            part.transform.SetParent(parent, false);
            part.AddComponent<MeshFilter>().sharedMesh = Meshes[name];
            var renderer = part.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = _material;
            renderer.shadowCastingMode = name == "Eye" ? ShadowCastingMode.Off : ShadowCastingMode.On;
            return part.transform;
        }

        /// <summary>
        /// The amount is clamped to 0..3, so 5 gives tint × 3. The one static block is reused for
        /// every renderer and holds only the emission colour set just before the call.
        /// </summary>
        internal static void Glow(Renderer renderer, float amount, Color tint)
        {
            Block.SetColor("_EmissionColor", tint * Mathf.Clamp(amount, 0f, 3f));
            renderer.SetPropertyBlock(Block);
        }

        /// <summary>
        /// Model-space points exposed for callers; nothing in this class reads them.
        /// </summary>
        internal static readonly Vector3 JawHinge = new Vector3(0f, -0.055f, 0.020f);
        internal static readonly Vector3[] EyeCentres =
        {
            new Vector3(-0.072f, 0.075f, 0.150f),
            new Vector3(0.072f, 0.075f, 0.150f)
        };
        static readonly MaterialPropertyBlock Block = new MaterialPropertyBlock();
    }
}

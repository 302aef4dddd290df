/*
 * Lazily builds the Ronin model from embedded OBJ and MTL text. Each MTL diffuse colour becomes
 * one texel of a palette texture, with a parallel emission texture, and each OBJ object becomes a
 * mesh whose UVs point at its material's texel. All parts share one Standard material. Piece
 * instantiates a named part and Glow sets per-renderer emission. _material marks completion, so a
 * load that throws is retried from a cleared mesh table on the next call.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace Lorrato.MutantEnemies.Core;

internal static class RedlineArt {
    private static readonly Dictionary<string, Mesh> Meshes = new();
    private static readonly MaterialPropertyBlock Block = new();
    private static Material _material;
    internal static IReadOnlyDictionary<string, Mesh> Parts { get { Load(); return Meshes; } }
    /// <summary>
    /// Throws when no resource with the prefix plus the extension is embedded.
    /// </summary>
    private static string Read(string extension) { using var stream = typeof(RedlineArt).Assembly.GetManifestResourceStream("Lorrato.MutantEnemies.redline." + extension) ?? throw new System.InvalidOperationException("Ronin model missing: " + extension); using var reader = new StreamReader(stream); return reader.ReadToEnd(); }

    /// <summary>
    /// Loads early only when the Standard shader is found; otherwise loading waits for first use.
    /// </summary>
    internal static void Prewarm() { if(Shader.Find("Standard") != null) Load(); }

    private static void Load() {
        if(_material != null) return;
        Meshes.Clear();
        Dictionary<string, int> slot = new(); List<Color> palette = new(), emission = new();
        // Each Kd line takes the next palette slot, keyed by the latest newmtl name; a repeated
        // name throws. Crimson and Keen get fixed glow colours, and every other material gets
        // black emission.
        string currentMaterial = ""; foreach(string line in Read("mtl").Split('\n')) { string[] words = line.Trim().Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries); if(words.Length == 2 && words[0] == "newmtl") currentMaterial = words[1]; if(words.Length == 4 && words[0] == "Kd") { slot.Add(currentMaterial, palette.Count); palette.Add(new Color(F(words[1]), F(words[2]), F(words[3]))); emission.Add(currentMaterial == "Crimson" ? new Color(0.7f, 0.015f, 0.025f) : currentMaterial == "Keen" ? new Color(0.5f, 0.17f, 0.11f) : Color.black); } }
        List<Vector3> positions = new(), normals = new();
        List<Vector3> vertices = new(), vn = new(); List<Vector2> uv = new(); List<int> indices = new(); string name = "";
        // Flushes the accumulated vertices as a mesh under the current name. An empty group is
        // skipped, and a duplicate name throws.
        void Save() { if(vertices.Count == 0) return; Mesh mesh = new() { name = "Ronin " + name, hideFlags = HideFlags.HideAndDontSave }; mesh.SetVertices(vertices); mesh.SetNormals(vn); mesh.SetUVs(0, uv); mesh.SetTriangles(indices, 0); mesh.RecalculateBounds(); Meshes.Add(name, mesh); vertices.Clear(); vn.Clear(); uv.Clear(); indices.Clear(); }
        int mat = 0;
        foreach(string line in Read("obj").Split('\n')) {
            string[] w = line.Trim().Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries); if(w.Length == 0) continue;
            switch(w[0]) {
                case "o": Save(); name = w[1]; break;
                case "v": positions.Add(new Vector3(F(w[1]), F(w[2]), F(w[3]))); break;
                case "vn": normals.Add(new Vector3(F(w[1]), F(w[2]), F(w[3]))); break;
                case "usemtl": mat = slot[w[1]]; break;
                case "f":
                    if(w.Length != 4) throw new System.InvalidOperationException("Ronin model must be triangulated.");
                    // Faces must be triangles written as v/vt/vn with 1-based indices; vt is
                    // ignored and vertices are not shared. U is the texel centre, so slot 1 of 4
                    // gives 1.5 / 4 = 0.375.
                    for(int i = 1; i < 4; i++) { string[] v = w[i].Split('/'); vertices.Add(positions[int.Parse(v[0], CultureInfo.InvariantCulture) - 1]); vn.Add(normals[int.Parse(v[2], CultureInfo.InvariantCulture) - 1]); uv.Add(new Vector2((mat + .5f) / palette.Count, .5f)); indices.Add(indices.Count); }
                    break;
            }
        }
        // The final flush stores the last object. Load then fails unless all four named parts
        // exist.
        Save(); foreach(string needed in new[] { "Cut", "Boundary", "Slash", "Shard" }) if(!Meshes.ContainsKey(needed)) throw new System.InvalidOperationException("Ronin model incomplete: " + needed);

        // Point filtering keeps neighbouring palette texels from blending. Apply also frees the
        // CPU-side copy.
        Texture2D Texture(List<Color> values) { Texture2D t = new(values.Count, 1, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave }; t.SetPixels(values.ToArray()); t.Apply(false, true); return t; }
        _material = new Material(Shader.Find("Standard") ?? throw new System.InvalidOperationException("Native lit shader unavailable.")) { name = "Ronin charcoal and cut steel", mainTexture = Texture(palette), enableInstancing = true, hideFlags = HideFlags.HideAndDontSave };
        _material.SetFloat("_Glossiness", .25f); _material.SetFloat("_Metallic", .2f); _material.SetTexture("_EmissionMap", Texture(emission)); _material.EnableKeyword("_EMISSION"); _material.SetColor("_EmissionColor", Color.white * .3f);
    }
    private static float F(string value) => float.Parse(value, CultureInfo.InvariantCulture);

    internal static Transform Piece(string name, Transform parent) {
        Load();
        GameObject go = new("Ronin model " + name); go.transform.SetParent(parent, false);
        go.AddComponent<MeshFilter>().sharedMesh = Meshes[name]; go.AddComponent<MeshRenderer>().sharedMaterial = _material;
        // The Cut and Boundary parts cast no shadows.
        go.GetComponent<MeshRenderer>().shadowCastingMode = name == "Cut" || name == "Boundary" ? ShadowCastingMode.Off : ShadowCastingMode.On;
        return go.transform;
    }
    internal static void Glow(Transform part, float amount) {
        // Emission is clamped to 0–2. The block is shared, so each call replaces whatever block
        // the renderer had, and the part must carry a Renderer.
        Block.SetColor("_EmissionColor", Color.white * Mathf.Clamp(amount, 0, 2));
        part.GetComponent<Renderer>().SetPropertyBlock(Block);
    }
}

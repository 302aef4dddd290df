/*
 * Builds and animates a plant-like prop from an embedded OBJ/MTL pair. HeartGardenArt parses both
 * resources once into cached named meshes and one shared lit material. It takes its colors from a
 * one-row palette texture indexed by UV. Create assembles a vine, a crown pivot, calyx, throat and
 * six petals. It then wraps them in HeartGardenModel, whose Pose drives scale, crown droop and
 * petal opening from growth, open, wilt and time. The tint goes through a property block, so the
 * shared material is left untouched.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
namespace Lorrato.MutantEnemies.Core
{
    internal sealed class HeartGardenModel
    {
        private readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();
        private readonly Quaternion _restCrown = Quaternion.Euler(-8f, 0, 0);
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        internal readonly GameObject Root;
        internal readonly Transform Crown;
        internal readonly Transform[] Petals;
        private readonly Renderer[] _renderers;
        internal Quaternion Aim = Quaternion.identity;
        /// <summary>
        /// Renderers are captured once here, so children added later are not tinted by Pose. The
        /// initial pose is fully grown, closed and unwilted.
        /// </summary>
        internal HeartGardenModel(GameObject root, Transform crown, Transform[] petals)
        {
            Root = root; Crown = crown; Petals = petals; _renderers = root.GetComponentsInChildren<Renderer>(); Pose(1f, 0f, 0f, 0f);
        }
        internal void Pose(float growth, float open, float wilt, float time)
        {
            growth = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(growth)); wilt = Mathf.Clamp01(wilt);
            // Full wilt shrinks X and Z to 0.75 and cuts height to 28% of growth. The 0.015 floor
            // keeps the Y scale from reaching zero at growth 0.
            Root.transform.localScale = new Vector3(1f - wilt * 0.25f, Mathf.Max(0.015f, growth * (1f - wilt * 0.72f)), 1f - wilt * 0.25f);
            // Aim is applied first, then the fixed 8° rest tilt, then a wilt droop of up to 76°
            // with a ±2° sway that fades as wilt rises.
            Crown.localRotation = Aim * _restCrown * Quaternion.Euler(wilt * 76f, 0, Mathf.Sin(time * 1.7f) * 2f * (1f - wilt));
            for (int i = 0; i < Petals.Length; i++)
            {
                // Open 0 pitches petals to 76° (closed) and open 1 to -5° (splayed). The value
                // does not depend on i.
                float closed = Mathf.Lerp(76f, -5f, Mathf.SmoothStep(0f, 1f, open));
                float breath = Mathf.Sin(time * 3.2f + i * 0.5f) * 2f * open;
                // Petals are spaced 60° apart around the crown's Z axis, which fits the six petals
                // Create makes. Odd petals get an extra 2° turn, 0.94 scale and a 0.012 forward
                // offset, so neighbours differ slightly.
                Petals[i].localRotation = Quaternion.Euler(0, 0, i * 60f + i % 2 * 2f) * Quaternion.Euler(closed + breath + wilt * 32f, 0, 0);
                Petals[i].localScale = Vector3.one * (i % 2 == 0 ? 1f : 0.94f);
                Petals[i].localPosition = Vector3.forward * (i % 2 * 0.012f);
            }
            _block.SetColor(ColorId, Color.Lerp(Color.white, new Color(0.4f, 0.32f, 0.24f, 1f), wilt));
            foreach (Renderer r in _renderers) r.SetPropertyBlock(_block);
        }
    }
    internal static class HeartGardenArt
    {
        private static readonly Dictionary<string, Mesh> Meshes = new Dictionary<string, Mesh>();
        private static Material _material;
        private static readonly Vector3 CrownPivot = new Vector3(0.12f, 1.2f, 0);
        /// <summary>
        /// Both accessors trigger the lazy Load, so callers never see an empty cache once a load
        /// succeeds.
        /// </summary>
        internal static IReadOnlyDictionary<string, Mesh> Parts { get { Load(); return Meshes; } }
        internal static Material Material { get { Load(); return _material; } }
        private static string Resource(string suffix)
        {
            var assembly = typeof(HeartGardenArt).Assembly;
            // The resource name is the fixed prefix plus "mtl" or "obj". A missing stream throws
            // instead of returning null.
            using (Stream stream = assembly.GetManifestResourceStream("Lorrato.MutantEnemies.heartgarden." + suffix) ?? throw new System.InvalidOperationException("Heartbreak model resource is missing: " + suffix))
            using (var reader = new StreamReader(stream)) return reader.ReadToEnd();
        }
        /// <summary>
        /// The invariant culture keeps the decimal-point parsing independent of the machine locale.
        /// </summary>
        private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        internal static void Prewarm()
        {
            // Loads early only when a usable shader exists, so a missing shader does not throw
            // here. Parse failures still throw.
            if (Shader.Find("Standard") != null || Shader.Find("Semiwork/Standard") != null) Load();
        }
        private static void Load()
        {
            // Only a non-null material marks success. If an earlier load threw partway, the mesh
            // cache is cleared and parsing starts again.
            if (_material != null) return;
            Meshes.Clear();
            var materials = new Dictionary<string, int>();
            var colors = new List<Color>();
            string materialName = "";
            foreach (string raw in Resource("mtl").Split('\n'))
            {
                string[] token = raw.Trim().Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
                if (token.Length == 2 && token[0] == "newmtl") materialName = token[1];
                // Each Kd line maps the most recent newmtl name to the next palette index. A
                // repeated name throws from Dictionary.Add.
                if (token.Length == 4 && token[0] == "Kd") { materials.Add(materialName, colors.Count); colors.Add(new Color(Number(token[1]), Number(token[2]), Number(token[3]), 1)); }
            }
            var positions = new List<Vector3>();
            var normals = new List<Vector3>();
            var verts = new List<Vector3>();
            var parsedNormals = new List<Vector3>();
            var parsedUV = new List<Vector2>();
            var faces = new List<int>();
            string part = "";
            int activeMaterial = 0;
            // Flushes the collected corners into a mesh keyed by the current part name. Without
            // corners it does nothing, so the first "o" line is harmless. A repeated part name
            // throws.
            void Save()
            {
                if (verts.Count == 0) return;
                var mesh = new Mesh
                {
                    name = "Heartbreak " + part,
                    hideFlags = HideFlags.HideAndDontSave
                };
                mesh.SetVertices(verts); mesh.SetNormals(parsedNormals); mesh.SetUVs(0, parsedUV); mesh.SetTriangles(faces, 0);
                mesh.RecalculateBounds(); Meshes.Add(part, mesh);
                verts.Clear(); parsedNormals.Clear(); parsedUV.Clear(); faces.Clear();
            }
            foreach (string raw in Resource("obj").Split('\n'))
            {
                string[] token = raw.Trim().Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
                if (token.Length == 0) continue;
                switch (token[0])
                {
                    case "o": Save(); part = token[1]; break;
                    // Positions and normals stay shared across all objects, because OBJ indices
                    // count from the start of the file and from 1.
                    case "v": positions.Add(new Vector3(Number(token[1]), Number(token[2]), Number(token[3]))); break;
                    case "vn": normals.Add(new Vector3(Number(token[1]), Number(token[2]), Number(token[3]))); break;
                    case "usemtl": activeMaterial = materials[token[1]]; break;
                    case "f":
                        if (token.Length != 4) throw new System.InvalidOperationException("The Heartbreak model must be triangulated.");
                        for (int corner = 1; corner <= 3; corner++)
                        {
                            // Corners must be written as position/uv/normal. The uv index is
                            // ignored, and each corner becomes its own unshared vertex with a
                            // sequential index.
                            string[] item = token[corner].Split('/');
                            verts.Add(positions[int.Parse(item[0], CultureInfo.InvariantCulture) - 1]);
                            parsedNormals.Add(normals[int.Parse(item[2], CultureInfo.InvariantCulture) - 1]);
                            // U points at the centre of this material's palette texel. For
                            // example, material 1 of 4 gives (1 + 0.5) / 4 = 0.375.
                            parsedUV.Add(new Vector2((activeMaterial + 0.5f) / colors.Count, 0.5f));
                            faces.Add(faces.Count);
                        }
                        break;
                }
            }
            Save();
            // Create and Piece look these four names up directly, so the load fails here if any of
            // them is absent.
            if (!new[] { "Vine", "Calyx", "Throat", "Petal" }.All(Meshes.ContainsKey))
                throw new System.InvalidOperationException("The articulated Heartbreak model is incomplete.");

            // One pixel per material color. Point filtering and clamping keep each face on exactly
            // its own color.
            var palette = new Texture2D(colors.Count, 1, TextureFormat.RGBA32, false) { name = "Heartbreak matte palette", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            // Passing true as the second argument frees the CPU copy of the pixels after upload,
            // so the texture is no longer readable.
            palette.SetPixels(colors.ToArray()); palette.Apply(false, true);
            _material = new Material(Shader.Find("Standard") ?? Shader.Find("Semiwork/Standard")
                ?? throw new System.InvalidOperationException("The native lit surface shader is unavailable."))
            { name = "Heartbreak native lit plant", mainTexture = palette, color = Color.white, hideFlags = HideFlags.HideAndDontSave };
            // Low glossiness and zero metallic give a matte surface. Both are set only if the
            // chosen shader exposes them.
            if (_material.HasProperty("_Glossiness")) _material.SetFloat("_Glossiness", 0.08f);
            if (_material.HasProperty("_Metallic")) _material.SetFloat("_Metallic", 0f);
        }
        /// <summary>
        /// Requires Load to have run, since it reads the cached mesh and material directly.
        /// </summary>
        private static Transform Piece(string name, string meshName, Transform parent)
        {
            var object_ = new GameObject(name);
            object_.transform.SetParent(parent, false);
            object_.AddComponent<MeshFilter>().sharedMesh = Meshes[meshName];
            var renderer = object_.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = _material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            renderer.receiveShadows = true;
            return object_.transform;
        }
        internal static HeartGardenModel Create(Transform parent)
        {
            Load();
            var root = new GameObject("Heartbreak rooted vine and gas flower");
            root.transform.SetParent(parent, false);
            Piece("Branched vine, leaves and thorns", "Vine", root.transform);
            var crown = new GameObject("Articulated flower").transform;
            crown.SetParent(root.transform, false);
            // The crown sits at the fixed pivot, so Pose's crown rotation swings the calyx, throat
            // and petals about that point.
            crown.localPosition = CrownPivot;
            Piece("Sepals and receptacle", "Calyx", crown);
            Piece("Recessed breathing throat", "Throat", crown);
            var petals = new Transform[6];
            // All six petals share one Petal mesh. They differ only in the transforms Pose
            // assigns.
            for (int i = 0; i < petals.Length; i++) petals[i] = Piece("Fleshy petal " + i, "Petal", crown);
            return new HeartGardenModel(root, crown, petals);
        }
    }
}

/*
 * Loads an embedded OBJ and MTL pair into one mesh per object and builds a one-pixel-high palette
 * texture with a single Standard material. Each face's UV points at its material colour in that
 * palette. Loading happens lazily on the first use of Parts, Material, Piece or Mine, and a failed
 * load leaves nothing cached, so it is retried. Piece places a named mesh, and Mine assembles
 * shell, plate and lamp into DeadeyeMineModel, which animates the drop, plate press and lamp glow
 * each frame. NativeGun copies the visible renderers of a shotgun item's prefab into a new root
 * aligned to its muzzle. Meshes it bakes are destroyed along with that root.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using REPOLib.Modules;
using UnityEngine;

namespace Lorrato.MutantEnemies.Core
{
    /// <summary>Three modelled drop hardware objects. Native gun and crystal supply the rest.</summary>
    internal static class DeadeyeArt
    {
        /// <summary>
        /// Keyed by OBJ object name; Load clears and refills it.
        /// </summary>
        static readonly Dictionary<string, Mesh> Meshes = new Dictionary<string, Mesh>();
        /// <summary>
        /// Acts as the loaded flag, because Load returns early once it is set and it is assigned
        /// last.
        /// </summary>
        static Material _material;
        static GameObject _shotgunPrefab;
        /// <summary>
        /// Shared by every Glow call and fully rewritten before each use.
        /// </summary>
        static readonly MaterialPropertyBlock GlowBlock = new MaterialPropertyBlock();
        internal static IReadOnlyDictionary<string, Mesh> Parts { get { Load(); return Meshes; } }
        internal static Material Material { get { Load(); return _material; } }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal point whatever the system locale is.
        /// </summary>
        static float Number(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        static string Resource(string suffix)
        {
            using (var stream = typeof(DeadeyeArt).Assembly.GetManifestResourceStream(
                "Lorrato.MutantEnemies.deadeye." + suffix) ?? throw new InvalidOperationException("Deadeye model is missing: " + suffix))
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }


        internal static void Prewarm()
        {
            // Load throws without the Standard shader, so prewarming is skipped then.
            if (Shader.Find("Standard") != null) Load();
        }
        static void Load()
        {
            if (_material != null) return;
            Meshes.Clear();
            var materials = new Dictionary<string, int>();
            var colors = new List<Color>();
            var current = "";
            // Each Kd line takes the next palette index under the latest newmtl name. A repeated
            // name throws from Add, and a Kd before any newmtl is stored under the empty name.
            foreach (var line in Resource("mtl").Split('\n'))
            {
                var tokens = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (tokens.Length == 2 && tokens[0] == "newmtl") current = tokens[1];
                if (tokens.Length == 4 && tokens[0] == "Kd")
                {
                    materials.Add(current, colors.Count);
                    colors.Add(new Color(Number(tokens[1]), Number(tokens[2]), Number(tokens[3])));
                }
            }
            // positions and normals are file-wide pools addressed by 1-based indices. The other
            // four lists hold only the current object and are emptied by Save.
            var positions = new List<Vector3>();
            var normals = new List<Vector3>();
            var vertices = new List<Vector3>();
            var vn = new List<Vector3>();
            var uv = new List<Vector2>();
            var triangles = new List<int>();
            var part = "";
            // Flushes the current object's buffers into a mesh; an object with no faces is
            // skipped, and a repeated object name throws from Add.
            void Save()
            {
                if (vertices.Count == 0) return;
                var mesh = new Mesh { name = "Deadeye " + part, hideFlags = HideFlags.HideAndDontSave };
                mesh.SetVertices(vertices); mesh.SetNormals(vn); mesh.SetUVs(0, uv);
                mesh.SetTriangles(triangles, 0); mesh.RecalculateBounds();
                Meshes.Add(part, mesh);
                vertices.Clear(); vn.Clear(); uv.Clear(); triangles.Clear();
            }
            var material = 0;
            foreach (var raw in Resource("obj").Split('\n'))
            {
                var t = raw.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (t.Length == 0) continue;
                switch (t[0])
                {
                    // The previous object is saved before the name switches, so faces belong to
                    // the latest o line.
                    case "o": Save(); part = t[1]; break;
                    case "v": positions.Add(new Vector3(Number(t[1]), Number(t[2]), Number(t[3]))); break;
                    case "vn": normals.Add(new Vector3(Number(t[1]), Number(t[2]), Number(t[3]))); break;
                    // An unknown material name throws here.
                    case "usemtl": material = materials[t[1]]; break;
                    case "f":
                        if (t.Length != 4) throw new InvalidOperationException("Deadeye hardware must be triangulated.");
                        // Each corner becomes its own vertex with sequential indices, so nothing
                        // is shared. The texture index is ignored and the normal index in the
                        // third slot is required.
                        for (var corner = 1; corner <= 3; corner++)
                        {
                            var parts = t[corner].Split('/');
                            vertices.Add(positions[int.Parse(parts[0], CultureInfo.InvariantCulture) - 1]);
                            vn.Add(normals[int.Parse(parts[2], CultureInfo.InvariantCulture) - 1]);
                            // Centres u on the material's palette pixel: with 4 colours, material
                            // 2 gives 2.5 / 4 = 0.625, inside pixel 2's span of 0.5 to 0.75.
                            uv.Add(new Vector2((material + 0.5f) / colors.Count, 0.5f));
                            triangles.Add(triangles.Count);
                        }
                        break;
                }
            }
            Save();
            // All six named objects must exist, or loading fails.
            if (!new[] { "MineShell", "MinePlate", "MineLamp", "Bullet", "Mark", "MarkCore" }.All(Meshes.ContainsKey))
                throw new InvalidOperationException("Deadeye hardware model is incomplete.");
            var palette = new Texture2D(colors.Count, 1, TextureFormat.RGBA32, false) { name = "Deadeye hardware palette" };
            palette.filterMode = FilterMode.Point; palette.wrapMode = TextureWrapMode.Clamp;
            palette.hideFlags = HideFlags.HideAndDontSave;
            // No mipmaps and no CPU copy; point filtering and clamping keep each face on one exact
            // colour.
            palette.SetPixels(colors.ToArray()); palette.Apply(false, true);
            _material = new Material(Shader.Find("Standard") ?? throw new InvalidOperationException("The lit hardware shader is unavailable."))
            {
                name = "Deadeye worn metal", mainTexture = palette, color = Color.white,
                enableInstancing = true, hideFlags = HideFlags.HideAndDontSave
            };
            _material.SetFloat("_Metallic", 0.45f); _material.SetFloat("_Glossiness", 0.28f);
            // Emission is enabled with black so Glow can light single parts through a property
            // block without changing the shared material.
            _material.EnableKeyword("_EMISSION"); _material.SetColor("_EmissionColor", Color.black);
        }

        internal static Transform Piece(string mesh, Transform parent)
        {
            Load();
            var go = new GameObject("Deadeye " + mesh); go.transform.SetParent(parent, false);
            // An unknown mesh name throws here; every piece shares the one material.
            go.AddComponent<MeshFilter>().sharedMesh = Meshes[mesh];
            Renderer r = go.AddComponent<MeshRenderer>(); r.sharedMaterial = _material;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On; r.receiveShadows = true;
            return go.transform;
        }
        internal static void Glow(Transform part, float amount)
        {
            // Orange emission scaled by amount; only this renderer is affected, and the part must
            // carry a Renderer, as Piece's objects do.
            GlowBlock.SetColor("_EmissionColor", new Color(1f, 0.27f, 0.045f) * amount);
            part.GetComponent<Renderer>().SetPropertyBlock(GlowBlock);
        }

        internal static DeadeyeMineModel Mine(Transform parent)
        {
            var root = new GameObject("Deadeye modelled acoustic mine").transform; root.SetParent(parent, false);
            Piece("MineShell", root);
            // Pose sets these same plate offsets again, less the press depth.
            var plate = Piece("MinePlate", root); plate.localPosition = new Vector3(0, .098f, .008f);
            var lamp = Piece("MineLamp", root); lamp.localPosition = new Vector3(.128f, .088f, .018f);
            return new DeadeyeMineModel(root, plate, lamp);
        }

        internal static Transform NativeGun(Transform parent)
        {
            // The prefab is found once and cached. Items match on "Shotgun", ignoring case, in
            // name, itemName or PrefabName, with the prefab object's own name as a fallback. If
            // nothing matches, the search repeats on the next call and this one throws.
            if (_shotgunPrefab == null)
            {
                GameObject candidate = Items.AllItems
                    .Where(i => i?.prefab != null && ((!string.IsNullOrEmpty(i.name) && i.name.IndexOf("Shotgun", StringComparison.OrdinalIgnoreCase) >= 0)
                        || (!string.IsNullOrEmpty(i.itemName) && i.itemName.IndexOf("Shotgun", StringComparison.OrdinalIgnoreCase) >= 0)
                        || (!string.IsNullOrEmpty(i.prefab.PrefabName) && i.prefab.PrefabName.IndexOf("Shotgun", StringComparison.OrdinalIgnoreCase) >= 0)))
                    .Select(i => i.prefab.Prefab).FirstOrDefault(go => go != null)
                    ?? Items.AllItems.Where(i => i?.prefab?.Prefab != null)
                        .FirstOrDefault(i => i.prefab.Prefab.name.IndexOf("Shotgun", StringComparison.OrdinalIgnoreCase) >= 0)?.prefab.Prefab;
                _shotgunPrefab = candidate;
            }
            var prefab = _shotgunPrefab ?? throw new InvalidOperationException("The native shotgun model is unavailable.");
            var gun = prefab.GetComponentInChildren<ItemGun>(true);
            var muzzle = gun?.gunMuzzle ?? throw new InvalidOperationException("The native shotgun muzzle is unavailable.");
            // Rotating world offsets by the muzzle's inverse puts the root's origin at the muzzle,
            // with the muzzle's orientation as the root's identity.
            var toGun = Quaternion.Inverse(muzzle.rotation);
            var root = new GameObject("Deadeye dropped native shotgun").transform;
            root.SetParent(parent, false);
            // Follow the stock gun's runtime pose exactly; avoid adding another
            // independent floating model beside the enemy.
            foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (!renderer.enabled) continue;
                var visible = true;
                // Walks the parents up to the prefab root, skipping renderers under any inactive
                // object; the root's own active flag is not checked.
                for (var t = renderer.transform; t != null && t != prefab.transform; t = t.parent)
                    if (!t.gameObject.activeSelf) { visible = false; break; }
                if (!visible) continue;
                var mesh = renderer.GetComponent<MeshFilter>()?.sharedMesh; // SkinnedMeshRenderer has no MeshFilter; BakeMesh still captures its pose.
                if (renderer is SkinnedMeshRenderer skinned)
                {
                    mesh = new Mesh { name = "Deadeye native gun bake" };
                    skinned.BakeMesh(mesh);
                    // Each baked mesh gets its own owner component on the root, so destroying the
                    // root destroys every bake.
                    root.gameObject.AddComponent<DeadeyeOwnedMesh>().Value = mesh;
                }
                if (mesh == null) continue;
                var copy = new GameObject(renderer.name);
                copy.transform.SetParent(root, false);
                copy.transform.localPosition = toGun * (renderer.transform.position - muzzle.position);
                copy.transform.localRotation = toGun * renderer.transform.rotation;
                // Baked meshes are already in the prefab's world basis, matching
                // the visible Shotgun Pickup parent instead of its logic root.
                copy.transform.localScale = renderer.transform.lossyScale;
                var filter = copy.AddComponent<MeshFilter>(); filter.sharedMesh = mesh;
                var meshRenderer = copy.AddComponent<MeshRenderer>(); meshRenderer.sharedMaterials = renderer.sharedMaterials;
            }
            // Throws when no renderer produced a copy.
            if (root.GetComponentsInChildren<MeshRenderer>().Length == 0) throw new InvalidOperationException("The native gun has no renderable mesh.");
            return root;
        }
    }

    /// <summary>
    /// Destroys its mesh when the component is destroyed.
    /// </summary>
    internal sealed class DeadeyeOwnedMesh : MonoBehaviour { internal Mesh Value; void OnDestroy() { if (Value != null) Destroy(Value); } }

    internal sealed class DeadeyeMineModel
    {
        internal readonly Transform Root, Plate, Lamp;
        /// <summary>
        /// Press depth, eased between 0 (released) and 1 (pressed).
        /// </summary>
        float _press;
        internal DeadeyeMineModel(Transform root, Transform plate, Transform lamp) { Root = root; Plate = plate; Lamp = lamp; }
        internal void Pose(float age, bool triggered)
        {
            // A quadratic drop from 0.2 units at age 0 to 0 at age 0.45 s; at age 0.225 the height
            // is 0.5² × 0.2 = 0.05.
            Root.localPosition = Vector3.up * (Mathf.Pow(1 - Mathf.Clamp01(age / .45f), 2) * .2f);
            // Moves 8 units per second, so a full press or release takes 0.125 s and sinks the
            // plate by 0.01.
            _press = Mathf.MoveTowards(_press, triggered ? 1 : 0, Time.deltaTime * 8);
            Plate.localPosition = new Vector3(0, .098f - _press * .01f, .008f);
            // Triggered gives 1.5. Before 0.8 s the lamp holds at 0.15, and after that it pulses
            // between 0 and 0.6 with a period of 2π/5, about 1.26 s.
            DeadeyeArt.Glow(Lamp, triggered ? 1.5f : age < .8f ? .15f : .3f + .3f * Mathf.Sin(age * 5));
        }
    }
}

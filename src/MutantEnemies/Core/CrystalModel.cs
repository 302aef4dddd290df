/*
 * Builds a stand-alone copy of the power crystal's visible mesh from its Resources prefab. The
 * copy is scaled so its largest extent is 0.49 units and centred on a given world point. The first
 * enabled child MeshRenderer that has a material and a mesh is the source. Its materials are
 * cloned once per source renderer and cached, and each texture is replaced by a cached greyscale
 * copy, so the colours set here decide the hue. Prewarm does the material and texture work ahead
 * of time. Tint then recolours one renderer by charge through a property block, so the shared
 * clones never change.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Lorrato.MutantEnemies.Core
{
    /// <summary>Clones REPO's power-crystal geometry without copying crystal behaviour.</summary>
    internal static class CrystalModel
    {
        internal const string ResourcePath = "Items/Item Power Crystal";
        internal const string MeshName = "Recovered battery crystal";
        internal static readonly Color ChargeColor = new Color(0.14f, 0.72f, 0.78f);
        internal static readonly Color ChargeHighlight = new Color(0.54f, 1f, 0.93f);
        /// <summary>
        /// Endpoints of Tint's base-colour blend; FullColor is also baked into the cloned
        /// materials, so an untinted copy looks fully charged.
        /// </summary>
        static readonly Color EmptyColor = new Color(0.19f, 0.25f, 0.28f);
        static readonly Color FullColor = new Color(0.37f, 0.92f, 0.94f);
        static readonly int BaseColor = Shader.PropertyToID("_Color");
        static readonly int Emission = Shader.PropertyToID("_EmissionColor");
        static readonly int EmissionMap = Shader.PropertyToID("_EmissionMap");
        /// <summary>
        /// Keyed by original texture, so materials that share a texture reuse one greyscale copy;
        /// an entry whose copy has been destroyed is rebuilt.
        /// </summary>
        static readonly Dictionary<Texture, Texture2D> NeutralMaps = new Dictionary<Texture, Texture2D>();
        /// <summary>
        /// The cache holds the materials of one source renderer only; a different source rebuilds
        /// and replaces it.
        /// </summary>
        static Material[] _cachedMaterials;
        static MeshRenderer _cachedSource;

        internal static void Prewarm()
        {
            var prefab = Resources.Load<GameObject>(ResourcePath);
            var source = prefab != null ? prefab.GetComponentsInChildren<MeshRenderer>(true)
                .FirstOrDefault(q => q.enabled && q.sharedMaterial != null && q.GetComponent<MeshFilter>()?.sharedMesh != null) : null;
            if (source != null) SharedMaterialsFor(source);
        }

        static Material[] SharedMaterialsFor(MeshRenderer source)
        {
            // Destroyed Unity materials compare equal to null, so a cache whose clones were
            // destroyed is rebuilt rather than returned.
            if (source == _cachedSource && _cachedMaterials != null && _cachedMaterials.All(q => q != null))
                return _cachedMaterials;

            // The getter returns a new array, so writing clones into it leaves the prefab's
            // renderer unchanged.
            var materials = source.sharedMaterials;
            for (var i = 0; i < materials.Length; i++)
            {
                var original = materials[i];
                if (original == null) continue;
                // HideAndDontSave keeps the clone out of the hierarchy and scene saves, and stops
                // scene unloads from destroying it while it is cached.
                var shared = new Material(original) { hideFlags = HideFlags.HideAndDontSave };
                materials[i] = shared;
                // Without a graphics device, Blit and ReadPixels cannot run, so textures are kept
                // and only the colours are set.
                if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
                {
                    var main = shared.mainTexture;
                    var emission = shared.HasProperty(EmissionMap) ? shared.GetTexture(EmissionMap) : null;
                    if (main != null) shared.mainTexture = CachedNeutralMap(main);
                    // An emission map that is the same texture as the main map reuses the
                    // converted main map instead of making a second copy.
                    if (emission != null) shared.SetTexture(EmissionMap, emission == main ? shared.mainTexture : CachedNeutralMap(emission));
                }
                if (shared.HasProperty(BaseColor)) shared.SetColor(BaseColor, FullColor);
                // Matches Tint's emission at charge 1.
                if (shared.HasProperty(Emission)) shared.SetColor(Emission, ChargeColor * 0.82f);
            }
            _cachedSource = source;
            _cachedMaterials = materials;
            return materials;
        }

        static Texture2D CachedNeutralMap(Texture source)
        {
            if (NeutralMaps.TryGetValue(source, out var cached) && cached != null) return cached;
            cached = NeutralMap(source);
            cached.hideFlags = HideFlags.HideAndDontSave;
            NeutralMaps[source] = cached;
            return cached;
        }


        /// <summary>
        /// Returns false and creates nothing when the prefab or a suitable renderer is missing.
        /// </summary>
        internal static bool TryCreate(Transform parent, Vector3 center)
        {
            var prefab = Resources.Load<GameObject>(ResourcePath);
            var source = prefab != null ? prefab.GetComponentsInChildren<MeshRenderer>(true)
                .FirstOrDefault(q => q.enabled && q.sharedMaterial != null && q.GetComponent<MeshFilter>()?.sharedMesh != null) : null;
            if (source == null) return false;

            var sourceMesh = source.GetComponent<MeshFilter>().sharedMesh;
            var sharedMaterials = SharedMaterialsFor(source);
            var model = new GameObject(MeshName) { layer = source.gameObject.layer };
            model.transform.SetParent(parent, false);

            // Maps the source renderer's local space into the prefab root's space, so any rotation
            // and scale on nested children carry over.
            var fromModel = prefab.transform.worldToLocalMatrix * source.transform.localToWorldMatrix;
            model.transform.localRotation = fromModel.rotation;
            var scaledSize = Vector3.Scale(sourceMesh.bounds.size, fromModel.lossyScale);
            var width = Mathf.Max(Mathf.Abs(scaledSize.x), Mathf.Abs(scaledSize.y), Mathf.Abs(scaledSize.z));
            // If the largest scaled extent is 0.98, the factor is 0.5 and the copy's largest
            // extent becomes 0.49; the 0.001 floor avoids dividing by zero for a flat mesh.
            model.transform.localScale = fromModel.lossyScale * (0.49f / Mathf.Max(0.001f, width));
            // TransformVector applies rotation and scale but not translation, so this places the
            // mesh bounds centre exactly on the world point center.
            model.transform.position = center - model.transform.TransformVector(sourceMesh.bounds.center);

            var meshFilter = model.AddComponent<MeshFilter>();
            meshFilter.sharedMesh = sourceMesh;
            Renderer renderer = model.AddComponent<MeshRenderer>();
            // The materials are shared by every copy, so per-copy colour must go through Tint.
            renderer.sharedMaterials = sharedMaterials;
            renderer.shadowCastingMode = source.shadowCastingMode;
            renderer.receiveShadows = source.receiveShadows;
            return true;
        }

        static Texture2D NeutralMap(Texture source)
        {
            // Caps the larger side at 256 pixels: a 1024×512 texture gets scale 0.25 and becomes
            // 256×128, while smaller textures keep their size.
            var scale = Mathf.Min(1f, 256f / Mathf.Max(source.width, source.height));
            var width = Mathf.Max(1, Mathf.RoundToInt(source.width * scale));
            var height = Mathf.Max(1, Mathf.RoundToInt(source.height * scale));
            var previous = RenderTexture.active;
            var temporary = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            try
            {
                // Blitting through a render texture lets textures that are not CPU-readable be
                // read back.
                Graphics.Blit(source, temporary);
                RenderTexture.active = temporary;
                var readable = new Texture2D(width, height, TextureFormat.RGBA32, true) { name = "Recovered crystal - " + source.name };
                readable.filterMode = source.filterMode;
                readable.wrapMode = source.wrapMode;
                // Reads from RenderTexture.active, which was set to the temporary texture just
                // above; finally restores the caller's target.
                readable.ReadPixels(new Rect(0, 0, width, height), 0, 0, false);
                var pixels = readable.GetPixels32();
                for (var i = 0; i < pixels.Length; i++)
                {
                    var pixel = pixels[i];
                    // ITU luma keeps Unity's crystal facets legible after the original warm tint.
                    var luma = (byte)((pixel.r * 54 + pixel.g * 183 + pixel.b * 19 + 128) >> 8);
                    pixels[i] = new Color32(luma, luma, luma, pixel.a);
                }
                readable.SetPixels32(pixels);
                // Rebuilds mipmaps from the grey pixels and then drops the CPU copy.
                readable.Apply(updateMipmaps: true, makeNoLongerReadable: true);
                return readable;
            }
            finally
            {
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(temporary);
            }
        }

        /// <summary>
        /// Charge 0 gives EmptyColor with no emission, and 1 gives FullColor with the baked
        /// emission. Color.Lerp clamps charge, but the emission factor does not, so charge above 1
        /// brightens only the glow.
        /// </summary>
        internal static void Tint(MeshRenderer renderer, MaterialPropertyBlock block, float charge)
        {
            block.SetColor(BaseColor, Color.Lerp(EmptyColor, FullColor, charge));
            block.SetColor(Emission, ChargeColor * (0.82f * charge));
            renderer.SetPropertyBlock(block);
        }
    }
}

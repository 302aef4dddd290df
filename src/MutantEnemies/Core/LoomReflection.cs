/*
 * Builds and drives a translucent copy of a transform hierarchy. The constructor clones every
 * transform and rebuilds skinned and mesh renderers on the copies, with bones remapped to their
 * clones. It gives the copies tinted, alpha-blended Standard materials, one per distinct source
 * material. Pose copies each bone's local pose and active state and places the root at the point
 * and rotation LoomMirrorMath returns for the mirror plane. It also negates the x scale and syncs
 * renderer state, tint and blend-shape weights. Dispose destroys the clone and every created
 * material, and the constructor calls it before throwing when no renderer could be copied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace Lorrato.MutantEnemies.Core;

internal sealed class LoomReflection : IDisposable
{
    /// <summary>
    /// The alpha of 0.38 sets how see-through the copy is under the blend mode set up below.
    /// </summary>
    internal static readonly Color Tint = new(0.58f, 0.83f, 0.91f, 0.38f);
    internal readonly GameObject Root;
    private readonly Transform _source;
    /// <summary>
    /// Pairs are stored in depth-first clone order, with the source itself first.
    /// </summary>
    private readonly List<(Transform original, Transform copy)> _bones = new();
    private readonly List<(Renderer original, Renderer copy)> _renderers = new();
    private readonly List<Material> _materials = new();
    private readonly MaterialPropertyBlock _block = new();
    internal int BoneCount => _bones.Count;
    internal int RendererCount => _renderers.Count;
    /// <summary>
    /// Linear search over every bone pair; returns null for transforms outside the cloned
    /// hierarchy.
    /// </summary>
    internal Transform? CopyOf(Transform source)
    {
        foreach ((Transform original, Transform copy) in _bones)
            if (original == source) return copy;
        return null;
    }

    internal LoomReflection(Transform source)
    {
        _source = source;
        var map = new Dictionary<Transform, Transform>();
        // Each clone goes on the Water layer, the layer the mirror faces leave out of reflections.
        Transform Clone(Transform original, Transform? parent)
        {
            var copyObject = new GameObject(original.name + " [mirror]")
            {
                layer = LayerMask.NameToLayer("Water")
            };
            Transform copy = copyObject.transform;
            copy.SetParent(parent, false);
            copy.localPosition = original.localPosition;
            copy.localRotation = original.localRotation;
            copy.localScale = original.localScale;
            map.Add(original, copy);
            _bones.Add((original, copy));
            foreach (Transform child in original) Clone(child, copy);
            return copy;
        }

        // A null parent puts the clone at the scene's top level; Pose later overwrites the root's
        // world placement.
        Root = Clone(source, null).gameObject;
        Root.name = "Loom reflected native model";
        var materials = new Dictionary<Material, Material>();
        foreach (KeyValuePair<Transform, Transform> pair in map)
        {
            Renderer? renderer = pair.Key.GetComponent<Renderer>();
            Renderer? copy = null;
            if (renderer is SkinnedMeshRenderer skinnedRenderer && skinnedRenderer.sharedMesh != null)
            {
                var skinned = pair.Value.gameObject.AddComponent<SkinnedMeshRenderer>();
                skinned.sharedMesh = skinnedRenderer.sharedMesh;
                // Bones that are missing or outside the cloned hierarchy are bound to the
                // renderer's own copy.
                skinned.bones = skinnedRenderer.bones
                    .Select(b => b != null && map.TryGetValue(b, out Transform? copyBone) ? copyBone : pair.Value)
                    .ToArray();
                skinned.rootBone = skinnedRenderer.rootBone != null &&
                                   map.TryGetValue(skinnedRenderer.rootBone, out Transform? rootBone)
                    ? rootBone
                    : Root.transform;
                skinned.localBounds = skinnedRenderer.localBounds;
                // The copy's bounds are computed every frame from its bones.
                skinned.updateWhenOffscreen = true;
                copy = skinned;
            }
            else if (renderer is MeshRenderer)
            {
                MeshFilter? filter = pair.Key.GetComponent<MeshFilter>();
                if (filter != null && filter.sharedMesh != null)
                {
                    pair.Value.gameObject.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                    copy = pair.Value.gameObject.AddComponent<MeshRenderer>();
                }
            }

            // Renderers of other types, or without a usable mesh, get no copy and are not tracked.
            if (copy == null || renderer == null) continue;
            var copiedMaterials = new List<Material>();
            foreach (Material sourceMaterial in renderer.sharedMaterials)
            {
                if (sourceMaterial == null) continue;
                // The dictionary lets every renderer that uses the same source material share one
                // translucent material.
                if (!materials.TryGetValue(sourceMaterial, out Material translucent))
                {
                    Shader shader = Shader.Find("Standard") ?? throw new InvalidOperationException("The transparent skin shader is unavailable.");
                    translucent = new Material(shader)
                    {
                        name = "Mirrorbound spectral " + sourceMaterial.name
                    };
                    // Tries common albedo property names in order and keeps the first set texture;
                    // failing that, it takes any texture property whose name contains "albedo",
                    // ignoring case; with none, only the tint colours the copy.
                    Texture? albedo = null; foreach (string property in new[] { "_MainTex", "_AlbedoTexture", "_BaseMap", "_AlbedoTex", "_BaseColorMap" }) { if (!sourceMaterial.HasProperty(property)) continue; Texture? candidate = sourceMaterial.GetTexture(property); if (candidate is not null) { albedo = candidate; break; } } if (albedo == null) foreach (string property in sourceMaterial.GetTexturePropertyNames()) { if (property.IndexOf("albedo", StringComparison.OrdinalIgnoreCase) < 0) continue; Texture? candidate = sourceMaterial.GetTexture(property); if (candidate is not null) { albedo = candidate; break; } }
                    if (albedo != null) translucent.SetTexture("_MainTex", albedo);
                    // These settings match the Standard shader's Fade mode: alpha blending with
                    // depth writes off, queued with transparent geometry.
                    translucent.SetFloat("_Mode", 2.0f);
                    translucent.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
                    translucent.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
                    translucent.SetInt("_ZWrite", 0);
                    translucent.DisableKeyword("_ALPHATEST_ON");
                    translucent.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                    translucent.EnableKeyword("_ALPHABLEND_ON");
                    translucent.EnableKeyword("_EMISSION");
                    translucent.SetColor("_Color", Tint);
                    translucent.SetColor("_EmissionColor", new Color(0.07f, 0.18f, 0.22f));
                    translucent.SetFloat("_Metallic", 0.0f);
                    translucent.SetFloat("_Glossiness", 0.30f);
                    translucent.SetOverrideTag("RenderType", "Transparent");
                    translucent.renderQueue = (int)RenderQueue.Transparent;
                    materials.Add(sourceMaterial, translucent);
                    _materials.Add(translucent);
                }

                copiedMaterials.Add(translucent);
            }

            copy.sharedMaterials = copiedMaterials.ToArray();
            copy.shadowCastingMode = ShadowCastingMode.Off;
            copy.receiveShadows = false;
            copy.enabled = renderer.enabled;
            _renderers.Add((renderer, copy));
        }

        // Cleans up the partial clone before reporting that nothing renderable was found.
        if (_renderers.Count == 0)
        {
            Dispose();
            throw new InvalidOperationException("Loom's native render rig was not found.");
        }
    }

    internal void Pose(Vector3 center, Vector3 normal)
    {
        // A destroyed source hides the copy instead of posing it.
        if (_source == null)
        {
            Root.SetActive(false);
            return;
        }

        foreach ((Transform original, Transform copy) in _bones)
        {
            // The source's own transform is skipped so the root keeps the mirrored placement set
            // below.
            if (copy == null || original == null || original == _source) continue;
            copy.localPosition = original.localPosition;
            copy.localRotation = original.localRotation;
            copy.localScale = original.localScale;
            if (copy.gameObject.activeSelf != original.gameObject.activeSelf)
                copy.gameObject.SetActive(original.gameObject.activeSelf);
        }

        Root.transform.SetPositionAndRotation(LoomMirrorMath.Point(_source.position, center, normal),
            LoomMirrorMath.Rotation(_source.rotation, normal));
        Vector3 scale = _source.lossyScale;
        // Negating x makes a mirror image; a source lossy scale of (1, 2, 1) gives (-1, 2, 1).
        Root.transform.localScale = new Vector3(-scale.x, scale.y, scale.z);
        foreach ((Renderer original, Renderer copy) in _renderers)
        {
            if (original == null || copy == null) continue;
            copy.enabled = original.enabled;
            // Starts from the source renderer's property block, then forces the tint into both
            // colour slots so per-renderer overrides keep the copy translucent.
            original.GetPropertyBlock(_block);
            _block.SetColor("_AlbedoColor", Tint);
            _block.SetColor("_Color", Tint);
            copy.SetPropertyBlock(_block);
            if (original is not SkinnedMeshRenderer source || copy is not SkinnedMeshRenderer target) continue;
            // If sharedMesh is null the lifted comparison is false and no weights are copied.
            for (int i = 0; i < source.sharedMesh?.blendShapeCount; i++)
                target.SetBlendShapeWeight(i, source.GetBlendShapeWeight(i));
        }
    }

    public void Dispose()
    {
        if (Root)
        {
            // Deactivating hides the clone at once, since Destroy takes effect only at the end of
            // the frame.
            Root.SetActive(false);
            UnityEngine.Object.Destroy(Root);
        }

        foreach (Material? material in _materials)
            if (material != null)
                UnityEngine.Object.Destroy(material!);
        // Clearing the list lets a second Dispose call skip materials already destroyed.
        _materials.Clear();
    }
}

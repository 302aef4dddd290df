/*
 * Gives a Broodspitter model a bile tint and animated sac props. The constructor saves each mesh
 * or skinned renderer's property block twice and tints one copy toward a green-yellow. It adds
 * tail pustules under renderers named "start mesh" or "mid mesh", plus a dorsal cluster and jaw
 * pustules on the two bones, then turns the effect on. ApplyActive swaps between the saved and
 * tinted blocks and shows or hides the parts. Pulse, called repeatedly, scales the sacs and sets
 * their glow. Dispose restores the saved blocks and destroys the parts.
 */
using UnityEngine;

namespace Lorrato.MutantEnemies.Core;

internal sealed class BroodspitterModelRig
{
    private static readonly int ColorId = Shader.PropertyToID("_Color");
    private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");
    private static readonly Color BileSkinTint = new(.68f, .86f, .42f, 1f);
    private readonly Transform _dorsalCluster;
    private readonly Transform _jawPustules;
    /// <summary>
    /// Tail pustules are also in _allParts, but Pulse gives them their own bobbing scale.
    /// </summary>
    private readonly System.Collections.Generic.List<Transform> _tailPustules = new();
    private readonly System.Collections.Generic.List<Transform> _allParts = new();
    /// <summary>
    /// Renderers on the created parts; they all share the glow block from Pulse.
    /// </summary>
    private readonly System.Collections.Generic.List<Renderer> _sacRenderers = new();
    private readonly System.Collections.Generic.List<(
        Renderer Renderer,
        MaterialPropertyBlock Original,
        MaterialPropertyBlock BileAccent)> _nativeRenderers = new();
    private readonly MaterialPropertyBlock _sacGlowBlock = new();
    /// <summary>
    /// Starts false, so the constructor's ApplyActive(true) applies the tint.
    /// </summary>
    private bool _attached;

    internal int SacPartCount => _allParts.Count;

    internal BroodspitterModelRig(Transform visuals, Transform upperCraniumBone, Transform lowerMandibleBone)
    {
        foreach (var renderer in visuals.GetComponentsInChildren<Renderer>(true))
        {
            if (!(renderer is MeshRenderer || renderer is SkinnedMeshRenderer)) continue;
            var original = new MaterialPropertyBlock();
            var bileAccent = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(original);
            renderer.GetPropertyBlock(bileAccent);
            // The base color comes from the existing block first, then from the shared material,
            // then falls back to white.
            var baseColor = original.HasColor(ColorId)
                ? original.GetColor(ColorId)
                : renderer.sharedMaterial != null && renderer.sharedMaterial.HasProperty(ColorId)
                    ? renderer.sharedMaterial.GetColor(ColorId)
                    : Color.white;
            // Moves 42% toward the tint: white becomes about (.87, .94, .76).
            bileAccent.SetColor(ColorId, Color.Lerp(baseColor, BileSkinTint, .42f));
            if (renderer.sharedMaterial != null && renderer.sharedMaterial.HasProperty(EmissionColorId))
                bileAccent.SetColor(EmissionColorId, new Color(.1f, .22f, .04f, 1f));
            _nativeRenderers.Add((renderer, original, bileAccent));

            string name = renderer.name.ToLowerInvariant();
            if (name.Contains("start mesh") || name.Contains("mid mesh"))
            {
                var part = BroodspitterArt.Piece("TailPustule", renderer.transform);
                part.localPosition = new Vector3(0f, .015f, -.01f);
                part.localScale = Vector3.one * (name.Contains("start") ? 1.05f : .78f);
                _tailPustules.Add(part);
                _allParts.Add(part);
                RegisterSac(part);
            }
        }
        _dorsalCluster = BroodspitterArt.Piece("DorsalBroodCluster", upperCraniumBone);
        _jawPustules = BroodspitterArt.Piece("JawPustules", lowerMandibleBone);
        _allParts.Add(_dorsalCluster);
        _allParts.Add(_jawPustules);
        RegisterSac(_dorsalCluster);
        RegisterSac(_jawPustules);
        // Must come before Pulse, which returns early while detached.
        ApplyActive(true);
        Pulse(0, false);
    }

    private void RegisterSac(Transform part)
    {
        var renderer = part.GetComponent<Renderer>();
        if (renderer != null) _sacRenderers.Add(renderer);
    }

    internal void ApplyActive(bool active)
    {
        // Calling it again with the same value does nothing.
        if (_attached == active) return;
        _attached = active;
        for (int i = 0; i < _nativeRenderers.Count; i++)
        {
            var item = _nativeRenderers[i];
            if (item.Renderer != null) item.Renderer.SetPropertyBlock(active ? item.BileAccent : item.Original);
        }
        for (int i = 0; i < _allParts.Count; i++)
            if (_allParts[i] != null) _allParts[i].gameObject.SetActive(active);
    }

    /// <summary>
    /// The vomiting factor ranges from 1.06 to 1.18. Example: pulse 1.2 gives the dorsal cluster a
    /// y scale of 1.27 and the jaw pustules 1.14.
    /// </summary>
    internal void Pulse(float birthProgress, bool vomiting)
    {
        if (!_attached) return;
        float pulse = BroodspitterRules.SacPulse(birthProgress);
        if (vomiting) pulse *= 1.12f + .06f * Mathf.Sin(Time.time * 28f);
        if (_dorsalCluster != null)
            _dorsalCluster.localScale = new Vector3(pulse, 1f + (pulse - 1f) * 1.35f, pulse);
        if (_jawPustules != null) _jawPustules.localScale = Vector3.one * Mathf.Lerp(1f, pulse, .7f);
        for (int i = 0; i < _tailPustules.Count; i++)
        {
            if (_tailPustules[i] == null) continue;
            // Each pustule is offset 1.3 radians in phase, so its scale swings between about .75
            // and .95.
            float bob = 1f + .12f * Mathf.Sin(Time.time * 4.5f + i * 1.3f);
            _tailPustules[i].localScale = Vector3.one * (.85f * bob);
        }
        // A birthProgress of .5 gives a glow of .95; vomiting always uses 1.55.
        float glow = vomiting ? 1.55f : Mathf.Lerp(.45f, 1.45f, Mathf.Clamp01(birthProgress));
        // One block is shared by all sac renderers and replaces each one's whole property block.
        _sacGlowBlock.SetColor(EmissionColorId, Color.white * glow);
        for (int i = 0; i < _sacRenderers.Count; i++)
            if (_sacRenderers[i] != null) _sacRenderers[i].SetPropertyBlock(_sacGlowBlock);
    }

    internal void Dispose()
    {
        // Restores the original blocks before the parts are destroyed.
        ApplyActive(false);
        for (int i = 0; i < _allParts.Count; i++)
            if (_allParts[i] != null) UnityEngine.Object.Destroy(_allParts[i].gameObject);
        _allParts.Clear();
    }
}

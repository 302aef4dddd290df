/*
 * Adds a reversible armor dress-up to an existing enemy model. The constructor sorts the model's
 * renderers by name into ones to hide and tentacle meshes whose materials can be swapped, spawns
 * armor pieces on the two bones and on two tail meshes, and switches everything on. ApplyActive
 * flips between the armored and original looks. Pulse sets the shared glow and the throat
 * reactor's spin and scale while armored, and Dispose restores the original look and destroys the
 * spawned pieces.
 */
namespace Lorrato.MutantEnemies.Core;

using System;
using BepInEx;
using Lorrato.MutantEnemies.Mutations;
using UnityEngine;

/// <summary>
/// Additive Skullblaster armor for the native GameObject hierarchy.
/// Cranium, eye rune, throat reactor and mandible parts are attached to the
/// upper and lower bones; some face renderers are hidden and the tentacle
/// meshes switch to the armor material.
/// </summary>
internal sealed class SkullblasterModelRig
{
    readonly Transform _upperHost;
    readonly Transform _lowerHost;
    readonly Transform _cranium;
    readonly Transform _eyeRunes;
    readonly Transform _mandible;
    readonly Transform _throatReactor;
    readonly System.Collections.Generic.List<UnityEngine.Transform> _tailPlates = new();
    readonly System.Collections.Generic.List<UnityEngine.Transform> _allParts = new();
    /// <summary>
    /// Each tentacle renderer's original material array, kept so ApplyActive(false) can restore it.
    /// </summary>
    readonly System.Collections.Generic.List<(UnityEngine.Renderer Renderer, UnityEngine.Material[] Original)> _tentacleMaterials = new();
    readonly System.Collections.Generic.List<UnityEngine.Renderer> _hiddenRenderers = new();
    readonly System.Collections.Generic.List<UnityEngine.Renderer> _emissiveRenderers = new();
    /// <summary>
    /// One property block shared by all emissive parts, so a Pulse sets the same emission on each
    /// of them.
    /// </summary>
    readonly UnityEngine.MaterialPropertyBlock _glowBlock = new();
    static readonly int EmissionColorId = UnityEngine.Shader.PropertyToID("_EmissionColor");
    bool _attached;

    internal int EyeRuneCount { get; }

    internal SkullblasterModelRig(
        UnityEngine.Transform visuals,
        UnityEngine.Transform upperCraniumBone,
        UnityEngine.Transform lowerMandibleBone,
        System.Collections.Generic.IList<UnityEngine.Transform> eyes)
    {
        _upperHost = upperCraniumBone;
        _lowerHost = lowerMandibleBone;
        // Includes inactive children; only mesh and skinned mesh renderers are sorted, by
        // case-insensitive substring of their names.
        foreach (UnityEngine.Renderer renderer in visuals.GetComponentsInChildren<UnityEngine.Renderer>(true))
        {
            if (renderer is not UnityEngine.MeshRenderer and not UnityEngine.SkinnedMeshRenderer)
            {
                continue;
            }
            string renderName = renderer.name.ToLowerInvariant();
            if (renderName.Contains("flying top") ||
                renderName.Contains("flying bot") ||
                renderName.Contains("slow mouth eye"))
            {
                _hiddenRenderers.Add(renderer);
            }
            else if (renderName.Contains("start mesh") ||
                     renderName.Contains("mid mesh") ||
                     renderName.Contains("end mesh"))
            {
                _tentacleMaterials.Add((renderer, renderer.sharedMaterials));
                // Only start and mid meshes get a fin; end meshes only have their material
                // swapped.
                if (renderName.Contains("start mesh") || renderName.Contains("mid mesh"))
                {
                    UnityEngine.Transform plate = SkullblasterArt.Piece("TailFin", renderer.transform);
                    plate.localPosition = renderName.Contains("start")
                        ? new UnityEngine.Vector3(0f, 0.01f, -0.02f)
                        : UnityEngine.Vector3.zero;
                    plate.localScale = renderName.Contains("start")
                        ? UnityEngine.Vector3.one * 0.92f
                        : UnityEngine.Vector3.one * 0.72f;
                    _tailPlates.Add(plate);
                    _allParts.Add(plate);
                    RegisterEmissive(plate);
                }
            }
        }
        _cranium = SkullblasterArt.Piece("UpperCranium", _upperHost);
        _eyeRunes = SkullblasterArt.Piece("EyeRunes", _upperHost);
        _throatReactor = SkullblasterArt.Piece("ThroatReactor", _upperHost);
        _throatReactor.localPosition = new UnityEngine.Vector3(0.003f, -0.016f, -0.105f);
        _throatReactor.localScale = UnityEngine.Vector3.one * 0.92f;
        _mandible = SkullblasterArt.Piece("LowerMandible", _lowerHost);
        _allParts.Add(_cranium);
        _allParts.Add(_eyeRunes);
        _allParts.Add(_throatReactor);
        _allParts.Add(_mandible);
        RegisterEmissive(_cranium);
        RegisterEmissive(_eyeRunes);
        RegisterEmissive(_throatReactor);
        RegisterEmissive(_mandible);
        // Never below 2: a null or empty eye list gives 2, and five eyes give 5.
        EyeRuneCount = eyes is { Count: > 0 } ? Math.Max(2, eyes.Count) : 2;
        // _attached starts false, so this call really applies the armor; the Pulse then replaces
        // the reactor's 0.92 setup scale with its idle 1.05.
        ApplyActive(true);
        Pulse(0.45f, 0f, false);
    }

    void RegisterEmissive(UnityEngine.Transform part)
    {
        UnityEngine.Renderer renderer = part.GetComponent<UnityEngine.Renderer>();
        if (renderer != null)
        {
            _emissiveRenderers.Add(renderer);
        }
    }

    internal void ApplyActive(bool active)
    {
        // Repeated calls with the same state do nothing, so originals are never overwritten by
        // armor materials.
        if (_attached == active)
        {
            return;
        }
        _attached = active;
        for (int index = 0; index < _hiddenRenderers.Count; index++)
        {
            if (_hiddenRenderers[index] != null)
            {
                _hiddenRenderers[index].enabled = !active;
            }
        }
        for (int index = 0; index < _tentacleMaterials.Count; index++)
        {
            (UnityEngine.Renderer renderer, UnityEngine.Material[] original) = _tentacleMaterials[index];
            if (renderer == null)
            {
                continue;
            }
            if (active)
            {
                // Replaces the whole material array with one armor material; the saved array
                // brings back every slot.
                renderer.sharedMaterial = SkullblasterArt.TentacleArmorMaterial;
            }
            else
            {
                renderer.sharedMaterials = original;
            }
        }
        for (int index = 0; index < _allParts.Count; index++)
        {
            if (_allParts[index] != null)
            {
                _allParts[index].gameObject.SetActive(active);
            }
        }
    }

    internal void Pulse(float emissionIntensity, float reactorSpinDegrees, bool activeAttack)
    {
        // Ignored while detached, so glow and reactor motion never touch hidden parts.
        if (!_attached)
        {
            return;
        }
        // Emission is held between 0.15 and 3.2, so 5 becomes 3.2 and 0 becomes 0.15.
        float clampedEmission = UnityEngine.Mathf.Clamp(emissionIntensity, 0.15f, 3.2f);
        _glowBlock.SetColor(EmissionColorId, UnityEngine.Color.white * clampedEmission);
        for (int index = 0; index < _emissiveRenderers.Count; index++)
        {
            UnityEngine.Renderer renderer = _emissiveRenderers[index];
            if (renderer != null)
            {
                renderer.SetPropertyBlock(_glowBlock);
            }
        }
        if (_throatReactor != null)
        {
            _throatReactor.localRotation = UnityEngine.Quaternion.Euler(0f, 0f, reactorSpinDegrees);
            // During an attack the reactor throbs between 1.05 and 1.25 at 42 radians per second
            // of game time; otherwise it rests at 1.05.
            float scale = activeAttack ? 1.15f + 0.1f * UnityEngine.Mathf.Sin(UnityEngine.Time.time * 42f) : 1.05f;
            _throatReactor.localScale = UnityEngine.Vector3.one * scale;
        }
    }

    /// <summary>
    /// Restores the original renderers first, then destroys the spawned pieces; a second call finds
    /// the list empty and does nothing.
    /// </summary>
    internal void Dispose()
    {
        ApplyActive(false);
        for (int index = 0; index < _allParts.Count; index++)
        {
            if (_allParts[index] != null)
            {
                UnityEngine.Object.Destroy(_allParts[index].gameObject);
            }
        }
        _allParts.Clear();
    }
}

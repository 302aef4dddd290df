/*
 * Stops captives' animations from firing "EliminateTarget" events. For each child Animator whose
 * clips carry that event, it copies the affected clips without it. An AnimatorOverrideController
 * then swaps the copies in, so the visible motion is unchanged. On destroy, controllers that are
 * still the guarded ones are restored, and all created controllers and clip copies are destroyed.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Lorrato.MergedEnemyMod;

/// <summary>Keeps inactive protected captives safe without damaging their visible pose.</summary>
public sealed class EffigyAnimationGuard : MonoBehaviour
{
    /// <summary>
    /// The controller each guarded animator had before, used for restoring it on destroy.
    /// </summary>
    readonly Dictionary<Animator, RuntimeAnimatorController> _originals = new();
    readonly Dictionary<Animator, AnimatorOverrideController> _overrides = new();
    readonly List<AnimationClip> _copies = new();
    /// <summary>
    /// Counts events removed across unique clip copies. A clip shared by several animators is
    /// counted once.
    /// </summary>
    internal int RemovedEvents { get; private set; }

    internal void Initialize()
    {
        // Does nothing once any animator is guarded. If the first call guarded nothing, a later
        // call scans again.
        if (_overrides.Count > 0) return;
        // Shared across animators so that each affected source clip is copied only once.
        var replacements = new Dictionary<AnimationClip, AnimationClip>();
        foreach (var animator in GetComponentsInChildren<Animator>(true))
        {
            var controller = animator.runtimeAnimatorController;
            if (controller == null) continue;
            var guarded = new AnimatorOverrideController(controller);
            var pairs = new List<KeyValuePair<AnimationClip, AnimationClip>>();
            guarded.GetOverrides(pairs);
            bool changed = false;
            for (int i = 0; i < pairs.Count; i++)
            {
                // Starts from any override already present, so existing replacements are kept and
                // only the event is removed.
                var source = pairs[i].Value != null ? pairs[i].Value : pairs[i].Key;
                var events = source.events;
                var safeEvents = events.Where(e => e.functionName != "EliminateTarget").ToArray();
                if (events.Length == safeEvents.Length) continue;
                if (!replacements.TryGetValue(source, out var copy))
                {
                    copy = Instantiate(source);
                    copy.name = source.name + " (Effigy safe copy)";
                    copy.events = safeEvents;
                    replacements[source] = copy;
                    _copies.Add(copy);
                    RemovedEvents += events.Length - safeEvents.Length;
                }
                pairs[i] = new KeyValuePair<AnimationClip, AnimationClip>(pairs[i].Key, copy);
                changed = true;
            }
            // Animators with no affected clips keep their controller, and the unused override is
            // destroyed.
            if (!changed)
            {
                Destroy(guarded);
                continue;
            }
            guarded.ApplyOverrides(pairs);
            _originals[animator] = controller;
            _overrides[animator] = guarded;
            animator.runtimeAnimatorController = guarded;
        }
    }

    void OnDestroy()
    {
        foreach (var pair in _overrides)
        {
            // Restores only if the guarded controller is still assigned, leaving any later
            // replacement alone.
            if (pair.Key != null && pair.Key.runtimeAnimatorController == pair.Value)
                pair.Key.runtimeAnimatorController = _originals[pair.Key];
            if (pair.Value != null) Destroy(pair.Value);
        }
        foreach (var copy in _copies) if (copy != null) Destroy(copy);
        _originals.Clear(); _overrides.Clear(); _copies.Clear();
    }
}

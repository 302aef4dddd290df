/*
 * Draws and animates the singularity field's art around a moving center. Build creates one core,
 * three arcs, twelve orbiting shards, twenty-four ground markers and a looping compression sound,
 * and Animate poses them from a mode number and an age. Mode 2 drives the pull ramp and the sound,
 * mode 3 blows the pieces outward while fading them, and mode 1 fades them in. Release and the
 * disable and destroy callbacks stop the sound.
 */
namespace Lorrato.MutantEnemies.Core;

using System.Collections.Generic;
using UnityEngine;
using Lorrato.MutantEnemies.Mutations;

public sealed class SingularityField : MonoBehaviour
{
    Singularity _source; Transform _core; NativeSoundLoop _loop;
    readonly List<Transform> _arcs = [];
    readonly List<Transform> _shards = [];
    readonly List<Transform> _boundary = [];
    float _radius; double _groundAt; bool _released;
    internal int BoundaryCount { get; private set; }
    internal bool Released => _released;
    internal void Build(Singularity source, float radius)
    {
        _source = source; _radius = radius;
        _core = SingularityArt.Piece("Core", transform);
        for (int i = 0; i < 3; i++) _arcs.Add(SingularityArt.Piece("Arc", transform));
        for (int i = 0; i < 12; i++) _shards.Add(SingularityArt.Piece("Shard", transform));
        for (int i = 0; i < 24; i++) _boundary.Add(SingularityArt.Piece("Boundary", transform));
        _loop = new NativeSoundLoop("singularity.compression-loop", () =>
            NativeSounds.Variant("singularity.compression-template",
                () => source.Cue(0), .55f, .3f));
    }
    internal void Release() { _released = true; StopAudio(); }
    internal void StopAudio() => _loop?.Stop();

    /// <summary>
    /// Build must run first; until then _core is null and Animate does nothing.
    /// </summary>
    internal void Animate(Vector3 center, Vector3 forward, int mode, float age)
    {
        if (_core == null) return;
        transform.position = center;
        float detonateGlow = mode == 2 ? 1f : 0f;
        // In mode 2 pull ramps from 0 at age 4.2 to 1 at 5.0, so age 4.6 gives 0.5 and shrinks the
        // core by 20%.
        float pull = mode == 2 ? Mathf.Clamp01((age - 4.2f) / .8f) : 0;
        float scale = mode == 3 ? 1 + age * 5 : 1;
        // Mode 3 fades out over 0.55 seconds while scale grows by five per second; mode 1 fades in
        // to 0.55 alpha over a third of a second; any other mode is fully opaque.
        float alpha = mode == 3 ? Mathf.Clamp01(1 - age / .55f) :
            mode == 1 ? Mathf.Clamp01(age * 3) * .55f : 1;
        _core.localPosition = forward * .32f;
        _core.localRotation = Quaternion.Euler(age * 24, age * 37, age * 11);
        _core.localScale = Vector3.one * alpha * (1 - pull * .4f) *
            (mode == 3 ? Mathf.Max(0, 1 - age * 4) : 1);
        SingularityArt.Glow(_core, .05f + pull * .18f);
        for (int i = 0; i < _arcs.Count; i++)
        {
            var arc = _arcs[i]; arc.localPosition = forward * .3f;
            arc.localRotation = Quaternion.Euler(25 + i * 48,
                age * (detonateGlow > 0 ? 90 : 28) * (i % 2 == 0 ? 1 : -1) + i * 120, 17 + i * 31);
            arc.localScale = Vector3.one * (.68f + i * .16f) * alpha * (1 - pull * .23f) * scale;
            SingularityArt.Glow(arc, .06f + pull * .23f);
        }
        for (int i = 0; i < _shards.Count; i++)
        {
            // Shards start evenly spaced around the circle, each orbiting slightly faster than the
            // previous one, on three radius tiers that contract with pull.
            float theta = age * (.8f + i * .025f) + i * Mathf.PI * 2 / _shards.Count;
            float radius = (.8f + i % 3 * .25f) * (1 - pull * .4f) * scale;
            var local = new Vector3(Mathf.Cos(theta) * radius,
                Mathf.Sin(theta * 1.6f + i) * .38f, Mathf.Sin(theta) * radius);
            var shard = _shards[i]; shard.localPosition = local;
            shard.localRotation = Quaternion.Euler(
                i * 32 + age * 70, age * 90, i * 47);
            shard.localScale = Vector3.one * (.4f + i % 4 * .1f) * alpha;
            // A shard is hidden when the line from the center to it is blocked.
            shard.gameObject.SetActive(alpha > .01f && !World.Blocked(
                center, center + local, _source.OwnerRoot));
        }
        // The ground ring is rescanned only every 0.2 seconds; between scans the markers keep
        // their last placement.
        if (World.Now >= _groundAt)
        {
            _groundAt = World.Now + .2; BoundaryCount = 0;
            for (int i = 0; i < _boundary.Count; i++)
            {
                float theta = i * Mathf.PI * 2 / _boundary.Count;
                var direction = new Vector3(Mathf.Sin(theta), 0, Mathf.Cos(theta));
                var edge = center + direction * _radius;
                RaycastHit hit = default;
                // A marker shows only if the edge point is in sight of the center and ground lies
                // within 4 units below a point half a unit above it.
                var visible = !World.Blocked(center, edge,
                    _source.OwnerRoot) && Physics.Raycast(edge + Vector3.up * .5f,
                    Vector3.down, out hit, 4, Layers.Default, QueryTriggerInteraction.Ignore);
                var ring = _boundary[i]; ring.gameObject.SetActive(visible && alpha > .01f);
                if (!visible) continue;
                // Lifted 0.016 along the surface normal and aimed along the direction flattened
                // onto the surface.
                ring.position = hit.point + hit.normal * .016f;
                ring.rotation = World.SafeLook(Vector3.ProjectOnPlane(
                    direction, hit.normal), hit.normal, direction);
                ring.localScale = Vector3.one * (.7f + pull * .3f);
                BoundaryCount++;
            }
        }
        // Mode 3 hides every marker each call, overriding the periodic scan.
        if (mode == 3) foreach (var ring in _boundary) ring.gameObject.SetActive(false);
        _loop?.Update(mode == 2, center, 1 + pull * .45f, .5f + pull * .25f);
    }
    void OnDisable() => StopAudio();
    void OnDestroy() => StopAudio();
}

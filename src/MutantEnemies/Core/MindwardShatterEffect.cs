/*
 * Plays the shard burst when the ward shell shatters. Twelve shard meshes fly outward from the
 * centre while they fall, spin and shrink, and a ring widens as it flattens. Awake builds the
 * parts once and gives each shard a fixed outward direction. Play resets them around a centre and
 * radius, and Update animates them for 0.65 s before handing the object back through
 * MindwardArt.ReturnShatter.
 */
using UnityEngine;

namespace Lorrato.MutantEnemies.Core;

/// <summary>Shard burst when the shell shatters (cosmetic only).</summary>
internal sealed class MindwardShatterEffect : MonoBehaviour
{
    private const int ShardCount = 12;
    private const float Duration = 0.65f;

    private readonly Transform[] _shards = new Transform[ShardCount];
    /// <summary>
    /// Unit directions fixed in Awake, one per shard. Play and Update place each shard along its
    /// own direction.
    /// </summary>
    private readonly Vector3[] _dirs = new Vector3[ShardCount];
    private Transform _ring;
    private float _age;
    private float _startRadius;

    private void Awake()
    {
        MindwardArt.Prewarm();
        for (var i = 0; i < ShardCount; i++)
        {
            var shardGo = new GameObject("ShatterShard" + i);
            shardGo.transform.SetParent(transform, false);
            shardGo.AddComponent<MeshFilter>().sharedMesh = MindwardArt.ShardMesh;
            var mr = shardGo.AddComponent<MeshRenderer>();
            mr.sharedMaterial = MindwardArt.ShardMaterial;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            _shards[i] = shardGo.transform;

            // The shards step evenly in cos(latitude) from top to bottom, and the azimuth advances
            // a fixed angle per shard. Together these spread the twelve directions around the
            // sphere rather than stacking them.
            var golden = Mathf.Acos(1f - 2f * (i + 0.5f) / ShardCount);
            var phi = i * 2.39996323f;
            _dirs[i] = new Vector3(
                Mathf.Sin(golden) * Mathf.Cos(phi),
                Mathf.Cos(golden),
                Mathf.Sin(golden) * Mathf.Sin(phi)).normalized;
        }

        var ringGo = new GameObject("ShatterRing");
        ringGo.transform.SetParent(transform, false);
        ringGo.AddComponent<MeshFilter>().sharedMesh = MindwardArt.RingMesh;
        var rr = ringGo.AddComponent<MeshRenderer>();
        rr.sharedMaterial = MindwardArt.RingExpandedMaterial;
        rr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        rr.receiveShadows = false;
        rr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
        _ring = ringGo.transform;
    }

    internal void Play(Vector3 center, float radius)
    {
        _age = 0f;
        // Radius is floored at 0.8, so a tiny or zero radius still gives a visible burst. Shards
        // start at 0.72 of it, which is 0.576 at the floor.
        _startRadius = Mathf.Max(0.8f, radius);
        transform.position = center;
        for (var i = 0; i < ShardCount; i++)
        {
            _shards[i].localPosition = _dirs[i] * (_startRadius * 0.72f);
            _shards[i].localRotation = Quaternion.LookRotation(_dirs[i], Vector3.up);
            _shards[i].localScale = Vector3.one * 1.1f;
        }
        _ring.localScale = new Vector3(_startRadius, 2.5f, _startRadius);
    }

    /// <summary>
    /// Only the timer is cleared; Play rewrites every shard and ring transform before reuse.
    /// </summary>
    internal void ResetForPool() => _age = 0f;

    private void Update()
    {
        _age += Time.deltaTime;
        if (_age >= Duration)
        {
            MindwardArt.ReturnShatter(this);
            return;
        }
        var t = _age / Duration;
        // Shards move outward a further 2.6 units over the life. They drop by up to 0.85 and
        // shrink from 1.15 to 0.05 on a t² curve, so the fall and shrink speed up near the end.
        var fly = _startRadius * 0.72f + t * 2.6f;
        var ease = t * t;
        var shrink = Mathf.Lerp(1.15f, 0.05f, ease);
        for (var i = 0; i < ShardCount; i++)
        {
            _shards[i].localPosition = _dirs[i] * fly + Vector3.down * (ease * 0.85f);
            // Rotation accumulates each frame via Rotate, so the tumble builds on the orientation
            // Play set.
            _shards[i].Rotate(220f * Time.deltaTime, 160f * Time.deltaTime, 90f * Time.deltaTime, Space.Self);
            _shards[i].localScale = Vector3.one * shrink;
        }
        var r = _startRadius + t * 1.8f;
        // The ring widens by 1.8 over the life while its height squashes from 2.8 to 0.2.
        _ring.localScale = new Vector3(r, Mathf.Lerp(2.8f, 0.2f, t), r);
    }
}

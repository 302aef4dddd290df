/*
 * Controls one mirror gate owned by a Mirrorbound. Initialize builds the bevelled frame model, two
 * reflective faces and a disabled box barrier on the player-only collision layer. Update then
 * animates the model rising over OpenSeconds and sinking over CloseSeconds. Once the gate is open
 * the barrier turns on: player colliders already overlapping it are exempted until they leave, and
 * enemy colliders are kept ignored through rescans every 0.2 s and through FixedUpdate when the
 * spawned-enemy count changes. Update's work runs inside the owner's NativeAction. Losing the
 * owner destroys the gate, an inactive owner starts Close, and OnDestroy frees the face materials.
 */
using System;
using System.Collections.Generic;
using Lorrato.MutantEnemies.Mutations;
using UnityEngine;

namespace Lorrato.MutantEnemies.Core;

/// <summary>
/// Runs after scripts with the default execution order of 0.
/// </summary>
[DefaultExecutionOrder(12000)]
public sealed class LoomMirrorGate : MonoBehaviour
{
    internal const float OpenSeconds = 0.75f, CloseSeconds = 0.40f;
    internal int Generation { get; private set; }
    internal Vector3 Center => transform.position;
    internal Vector3 Normal => transform.forward;
    internal Vector3 Size => _size;
    internal BoxCollider? Barrier => _barrier;
    /// <summary>
    /// True from OpenSeconds after _born until Close is called.
    /// </summary>
    internal bool Open => !_closing && World.Now >= _born + OpenSeconds;
    internal float Age => (float)Math.Max(0.0, World.Now - _born);

    internal void Initialize(Mirrorbound owner, int generation, Vector3 center, Vector3 normal, Vector3 size, float age)
    {
        _owner = owner;
        Generation = generation;
        _size = size;
        // A positive age backdates _born so the gate starts part-way risen; with age 0.5 it
        // becomes Open after a further 0.25 s, and negative ages clamp to 0.
        _born = World.Now - Mathf.Max(0.0f, age);
        // LookRotation points local Z, the axis the mirror faces use as their normal, along
        // normal.
        transform.SetPositionAndRotation(center, Quaternion.LookRotation(normal));
        var model = new GameObject("Rising bevelled mirror");
        _model = model.transform;
        _model.SetParent(transform, false);
        _model.gameObject.layer = LayerMask.NameToLayer("Water");
        model.AddComponent<MeshFilter>().sharedMesh = LoomMirrorArt.Frame;
        model.AddComponent<MeshRenderer>().sharedMaterial = LoomMirrorArt.Metal;

        foreach (bool back in new[] { false, true })
        {
            var (_, reflection, material) = LoomMirrorArt.Surface(_model, back);
            _mirrors.Add(reflection);
            _materials.Add(material);
            // Reflections stay off until Animate sees the rise at least 90 % done.
            reflection.enabled = false;
        }

        var barrier = new GameObject("Mirror player barrier");
        barrier.transform.SetParent(transform, false);
        int layer = LayerMask.NameToLayer("PlayerOnlyCollision");
        if (layer < 0) throw new InvalidOperationException("The native player-only collision layer is unavailable.");
        barrier.layer = layer;
        _barrier = barrier.AddComponent<BoxCollider>();
        // The barrier covers the full gate face but is only 0.16 deep, and stays disabled until
        // the gate is Open.
        _barrier.size = new Vector3(size.x, size.y, 0.16f);
        _barrier.enabled = false;
        // Applies the starting pose at once, so the first frame shows the gate at its initial
        // progress rather than at full size.
        Animate();
    }

    private void Update()
    {
        // Unity's null check also catches a destroyed owner.
        if (_owner == null)
        {
            Destroy(gameObject);
            return;
        }

        _owner.NativeAction(delegate
        {
            Animate();
            if (_closing)
            {
                if (World.Now >=
                    _closed + CloseSeconds) Destroy(gameObject);
                return;
            }

            if (!_owner.Active)
            {
                Close();
                return;
            }

            // Runs once: _solid latches the moment the barrier becomes active.
            if (Open && !_solid)
            {
                _solid = true;
                _barrier!.enabled = true;
                // Pushes pending transform changes to physics so the overlap tests below use
                // current bounds.
                Physics.SyncTransforms();
                IgnoreEnemies();
                foreach (PlayerAvatar? player in World.Players)
                {
                    if (!World.Alive(player)) continue;
                    // Players already inside the barrier when it turns solid are exempted from it
                    // and put in _grace.
                    foreach (Collider collider in player!.GetComponentsInChildren<Collider>())
                    {
                        if (!collider.enabled || collider.isTrigger) continue;
                        if (!collider.bounds.Intersects(_barrier!.bounds)) continue;
                        Physics.IgnoreCollision(_barrier, collider, true);
                        _grace.Add(collider);
                    }
                }
            }

            // Iterates backwards so RemoveAt does not skip entries; collision is restored once a
            // collider is disabled or no longer overlaps, and destroyed colliders are dropped.
            for (int i = _grace.Count - 1; i >= 0; i--)
            {
                Collider? collider = _grace[i];
                if (!collider)
                {
                    _grace.RemoveAt(i);
                    continue;
                }

                if (collider.enabled && collider.bounds.Intersects(_barrier!.bounds)) continue;
                Physics.IgnoreCollision(_barrier, collider, false);
                _grace.RemoveAt(i);
            }

            if (World.Now >= _nextCollisionScan)
            {
                _nextCollisionScan = World.Now + 0.20;
                IgnoreEnemies();
            }
        });
    }

    internal void IgnoreEnemies()
    {
        if (!_barrier || EnemyDirector.instance == null) return;
        _enemyColliders.Clear();
        // This count is what FixedUpdate compares against to detect spawns and removals.
        _enemyCount = EnemyDirector.instance.enemiesSpawned.Count;
        foreach (EnemyParent? enemy in EnemyDirector.instance.enemiesSpawned)
        {
            if (!enemy) continue;
            // Passing true includes inactive children, so colliders that activate later are
            // already listed.
            foreach (Collider collider in enemy!.GetComponentsInChildren<Collider>(true))
                if (collider && collider != _barrier)
                    _enemyColliders.Add(collider);
        }

        ApplyEnemyIgnores();
    }

    private void FixedUpdate()
    {
        if (!_solid || _closing || _barrier == null || !_barrier.enabled) return;
        if (EnemyDirector.instance != null && EnemyDirector.instance.enemiesSpawned.Count != _enemyCount)
        {
            IgnoreEnemies();
            return;
        }

        ApplyEnemyIgnores();
    }

    private void ApplyEnemyIgnores()
    {
        if (!_barrier || !_barrier.enabled) return;
        foreach (Collider? collider in _enemyColliders)
        {
            // Unity clears an ignore pair when either collider is deactivated, so inactive
            // colliders are skipped here and picked up on a later pass once active again.
            if (!collider || !collider.enabled || !collider.gameObject.activeInHierarchy ||
                Physics.GetIgnoreCollision(_barrier, collider)) continue;
            Physics.IgnoreCollision(_barrier, collider, true);
        }
    }

    private void Animate()
    {
        if (!_model) return;
        // Progress runs 0 to 1 over OpenSeconds while opening and back from 1 to 0 over
        // CloseSeconds while closing.
        float duration = _closing ? 1.0f - Mathf.Clamp01((float)(World.Now - _closed) / CloseSeconds) : Mathf.Clamp01((float)(World.Now - _born) / OpenSeconds);
        // Smoothstep 3t² − 2t³: t = 0.25 gives 0.156 and t = 0.5 gives 0.5.
        float eased = duration * duration * (3.0f - 2.0f * duration);
        // The height floor of 0.001 avoids a zero scale. Shifting down by half the missing height
        // keeps the bottom edge fixed at -size.y / 2 throughout.
        _model!.localScale = new Vector3(_size.x, _size.y * Mathf.Max(0.001f, eased), 1.0f);
        _model.localPosition = Vector3.down * (_size.y * 0.5f * (1.0f - eased));
        _model.localRotation = Quaternion.Euler((1.0f - eased) * -16.0f, 0.0f, 0.0f);
        foreach (MirrorReflection? reflection in _mirrors)
            if (reflection != null)
                reflection!.enabled = !_closing && duration >= 0.90f;
    }

    internal void Close()
    {
        // Repeated calls do nothing, so the close start time is not reset.
        if (_closing) return;
        _closing = true;
        _closed = World.Now;
        if (_barrier != null) _barrier!.enabled = false;
        foreach (MirrorReflection? reflection in _mirrors)
            if (reflection != null)
                reflection!.enabled = false;
    }

    private readonly List<MirrorReflection> _mirrors = new();
    private readonly List<Material> _materials = new();
    private readonly List<Collider> _grace = new();
    private readonly List<Collider> _enemyColliders = new();
    private Mirrorbound? _owner;
    private Transform? _model;
    private BoxCollider? _barrier;
    private Vector3 _size;
    private double _born, _closed, _nextCollisionScan;
    /// <summary>
    /// -1 matches no real count, so FixedUpdate rescans if no snapshot has been taken.
    /// </summary>
    private int _enemyCount = -1;
    private bool _closing, _solid;

    private void OnDestroy()
    {
        // Only the per-face glass copies from LoomMirrorArt.Surface are destroyed; the shared
        // meshes and metal material are left alive.
        foreach (Material? material in _materials)
            if (material != null)
                Destroy(material!);
        _materials.Clear();
    }
}

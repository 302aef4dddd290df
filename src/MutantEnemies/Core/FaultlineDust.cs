/*
 * Keeps a reusable dust puff copied from the slow walker's native attack impact. EnsureTemplate
 * finds the first dust or smoke particle system there and clones it under an inactive holder that
 * survives scene loads. It then strips the clone's scripts, physics and audio and makes it
 * one-shot. In each scene, a holder with four prewarmed clones feeds RentAndPlay, which places and
 * plays an instance, and Return stops it and parks it again. RentAndPlay returns null when no
 * template could be built.
 */
using System.Collections.Generic;
using System.Linq;
using Lorrato.MergedEnemyMod;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Lorrato.MutantEnemies.Core;

/// <summary>
/// Pairs a pooled clone with its particle systems, which are gathered once at creation so playing
/// and stopping need no lookups.
/// </summary>
internal sealed class FaultlinePooledDust(GameObject root, ParticleSystem[] systems)
{
  internal readonly GameObject Root = root;
  internal readonly ParticleSystem[] Systems = systems;
}

internal static class FaultlineDust
{
  private const int PrewarmCount = 4;
  private static GameObject _template;
  private static Transform _templateHolder;
  private static Transform _scenePoolHolder;
  private static int _poolSceneHandle = -1;
  private static readonly Stack<FaultlinePooledDust> Pool = new(PrewarmCount);

  /// <summary>
  /// Builds the template from the given walker, or from the native slow walker part when none is
  /// given. It then prepares the pool for the given scene, or for the active scene when the default
  /// is passed.
  /// </summary>
  internal static void Warm(EnemySlowWalker walker = null, Scene scene = default)
  {
    EnsureTemplate(walker);
    if (_template != null)
      EnsureScenePool(scene.IsValid() ? scene : SceneManager.GetActiveScene());
  }

  private static void EnsureTemplate(EnemySlowWalker walker)
  {
    // The template is built at most once. A failed search leaves it null, so later calls try
    // again.
    if (_template != null) return;
    var attack = walker != null && walker.animator != null && walker.animator.slowWalkerAttack != null
      ? walker.animator.slowWalkerAttack.attackImpact
      : NativeSounds.EnemyPart<EnemySlowWalker>()?.animator.slowWalkerAttack.attackImpact;
    if (attack == null) return;
    // Takes the first particle system under the impact, inactive ones included, whose name
    // contains "dust" or "smoke" in any letter case.
    var source = attack.GetComponentsInChildren<ParticleSystem>(true)
      .FirstOrDefault(p => p.name.IndexOf("dust", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
        p.name.IndexOf("smoke", System.StringComparison.OrdinalIgnoreCase) >= 0);
    if (source == null) return;
    var holder = new GameObject("Rupture inactive native dust template");
    // The holder is inactive, so the template stays inactive in the hierarchy even after it is set
    // active at the end, while its clones start with an active root.
    holder.SetActive(false);
    Object.DontDestroyOnLoad(holder);
    _templateHolder = holder.transform;
    _template = Object.Instantiate(source.gameObject, _templateHolder, false);
    // The clone sits under a root holder at unit scale, so copying the source's world scale keeps
    // the puff the same size.
    _template.transform.localScale = source.transform.lossyScale;
    foreach (var c in _template.GetComponentsInChildren<MonoBehaviour>(true)) Object.DestroyImmediate(c);
    foreach (var c in _template.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(c);
    foreach (var c in _template.GetComponentsInChildren<Rigidbody>(true)) Object.DestroyImmediate(c);
    foreach (var c in _template.GetComponentsInChildren<AudioSource>(true)) Object.DestroyImmediate(c);
    foreach (var system in _template.GetComponentsInChildren<ParticleSystem>(true))
    {
      // Each system is cleared and made a single non-looping burst of at most 32 particles, with
      // its collision and trigger modules off.
      system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
      var main = system.main;
      main.prewarm = false; main.loop = false; main.playOnAwake = false; main.maxParticles = 32; main.startDelay = 0f;
      var collision = system.collision; collision.enabled = false;
      var trigger = system.trigger; trigger.enabled = false;
    }
    foreach (var transform in _template.GetComponentsInChildren<Transform>(true))
      transform.gameObject.layer = LayerMask.NameToLayer("Ignore Raycast");
    _template.SetActive(true);
  }

  private static void EnsureScenePool(Scene scene)
  {
    if (_template == null) return;
    if (!scene.IsValid()) scene = SceneManager.GetActiveScene();
    // The pool is rebuilt only when the scene changes or its holder is gone. The old holder and
    // its clones are destroyed.
    if (_scenePoolHolder != null && _poolSceneHandle == scene.handle) return;
    Pool.Clear();
    if (_scenePoolHolder) Object.Destroy(_scenePoolHolder.gameObject);
    var holder = new GameObject("Rupture pooled native dust");
    if (scene.IsValid() && holder.scene != scene) SceneManager.MoveGameObjectToScene(holder, scene);
    _scenePoolHolder = holder.transform;
    _poolSceneHandle = scene.handle;
    for (var i = 0; i < PrewarmCount; i++) Pool.Push(CreateInstance(_scenePoolHolder));
  }

  private static FaultlinePooledDust CreateInstance(Transform parent)
  {
    var instance = Object.Instantiate(_template, parent, false);
    instance.name = "Rupture native dust";
    instance.SetActive(false);
    return new(instance, instance.GetComponentsInChildren<ParticleSystem>(true));
  }

  /// <summary>
  /// Takes the first live pooled clone, or makes one under parent, and places it .05 above point.
  /// It replays each active system with a budget of 14 particles when reduced particles are on, or
  /// 32 otherwise.
  /// </summary>
  internal static FaultlinePooledDust RentAndPlay(Vector3 point, Transform parent)
  {
    EnsureTemplate(null);
    if (_template == null) return null;
    EnsureScenePool(parent.gameObject.scene);
    FaultlinePooledDust instance = null;
    while (Pool.Count > 0)
    {
      var candidate = Pool.Pop();
      if (candidate.Root == null) continue;
      instance = candidate; break;
    }
    instance ??= CreateInstance(parent);
    var particleBudget = MutationArt.ReducedParticles ? 14 : 32;
    instance.Root.transform.SetParent(parent, false);
    instance.Root.transform.SetPositionAndRotation(point + Vector3.up * .05f, Quaternion.identity);
    instance.Root.SetActive(true);
    for (var i = 0; i < instance.Systems.Length; i++)
    {
      var system = instance.Systems[i];
      if (!system || !system.gameObject.activeInHierarchy) continue;
      var main = system.main;
      main.maxParticles = particleBudget;
      // Clearing before Play makes a reused clone start its burst from nothing.
      system.Clear(false);
      system.Play(false);
    }
    return instance;
  }

  internal static void Return(FaultlinePooledDust instance, bool parentDestroying)
  {
    if (instance == null || instance.Root == null) return;
    // The instance is not pooled when its parent is being destroyed or it has left the pool's
    // scene.
    if (parentDestroying || _scenePoolHolder == null || instance.Root.scene != _scenePoolHolder.gameObject.scene) return;
    for (var i = 0; i < instance.Systems.Length; i++)
      if (instance.Systems[i] != null) instance.Systems[i].Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
    instance.Root.SetActive(false);
    instance.Root.transform.SetParent(_scenePoolHolder, false);
    Pool.Push(instance);
  }

  /// <summary>
  /// Plays without handing the instance back, so it cannot be passed to Return.
  /// </summary>
  internal static void Play(Vector3 point, Transform parent) => RentAndPlay(point, parent);
}

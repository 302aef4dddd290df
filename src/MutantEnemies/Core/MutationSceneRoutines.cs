using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Lorrato.MutantEnemies.Core;

// Coroutines live on a behaviour. The safe owner is the expedition scene, so destroying the scene
// cancels the whole Mutant Enemies graph without relying on the object that requested the work.
public sealed class MutationSceneRoutines : MonoBehaviour
{
    private static readonly Dictionary<int, MutationSceneRoutines> Runners = new();
    private static bool _quitting;
    private int _sceneHandle;

    public static Coroutine Run(IEnumerator routine)
    {
        return Run(routine, SceneManager.GetActiveScene());
    }

    public static Coroutine Run(IEnumerator routine, Scene scene)
    {
        if (routine == null)
            throw new ArgumentNullException(nameof(routine));
        if (_quitting || !Application.isPlaying || !scene.IsValid() || !scene.isLoaded)
            return Reject(routine);

        // Replaced when missing, destroyed, disabled or moved to another scene.
        if (!Runners.TryGetValue(scene.handle, out var runner) || runner == null || !runner.isActiveAndEnabled ||
            runner.gameObject.scene != scene)
        {
            Runners.Remove(scene.handle);
            var host = new GameObject("Mutation scene routines");
            // Unloading that scene then destroys the host and its coroutines.
            SceneManager.MoveGameObjectToScene(host, scene);
            runner = host.AddComponent<MutationSceneRoutines>();
            runner._sceneHandle = scene.handle;
            // An inactive behaviour cannot start coroutines, so the host is discarded.
            if (!runner.isActiveAndEnabled)
            {
                Destroy(host);
                return Reject(routine);
            }
            Runners[scene.handle] = runner;
        }
        return runner.StartCoroutine(routine);
    }

    // Unity returns null and never asks the unscheduled enumerator to release its resources.
    private static Coroutine Reject(IEnumerator routine)
    {
        (routine as IDisposable)?.Dispose();
        return null;
    }

    private void Forget()
    {
        // Removes the entry only while it is still this runner, so a stale runner cannot evict its
        // replacement.
        if (Runners.TryGetValue(_sceneHandle, out var runner) && ReferenceEquals(runner, this))
            Runners.Remove(_sceneHandle);
    }

    private void OnDisable()
    {
        Forget();
        // Disabling a component alone does not stop its coroutines, so they are stopped here.
        StopAllCoroutines();
    }

    private void OnDestroy()
    {
        Forget();
    }

    private void OnApplicationQuit()
    {
        _quitting = true;
        Forget();
    }
}

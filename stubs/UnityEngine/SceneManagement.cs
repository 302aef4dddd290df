// Stand-in for UnityEngine.SceneManagement (the engine is not available here): one active scene at a
// time plus the DontDestroyOnLoad scene; LoadScene swaps the active scene and raises the events.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
	public enum LoadSceneMode { Single, Additive }

	public struct Scene
	{
		internal Scene(int handle) { this.handle = handle; }

		public int handle { get; }
		public string name => SceneManager.Names.TryGetValue(handle, out string n) ? n : null;
		public bool isLoaded => handle == SceneManager.ActiveHandle || handle == SceneManager.DontDestroyHandle;
		public bool IsValid() => SceneManager.Names.ContainsKey(handle);

		public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
		public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
		public override bool Equals(object other) => other is Scene s && s.handle == handle;
		public override int GetHashCode() => handle;
	}

	public static class SceneManager
	{
		internal const int DontDestroyHandle = 1;
		const int FirstHandle = 2;
		internal static readonly Dictionary<int, string> Names = new Dictionary<int, string>();
		internal static int ActiveHandle;
		static int nextHandle;

		public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
		public static event UnityAction<Scene> sceneUnloaded;

		static SceneManager() => Reset();

		internal static void Reset()
		{
			Names.Clear();
			Names[DontDestroyHandle] = "DontDestroyOnLoad";
			Names[FirstHandle] = "Start";
			ActiveHandle = FirstHandle;
			nextHandle = FirstHandle + 1;
			sceneLoaded = null;
			sceneUnloaded = null;
		}

		public static Scene GetActiveScene() => new Scene(ActiveHandle);

		public static void MoveGameObjectToScene(GameObject go, Scene scene)
		{
			// This stub moves the root of whatever object it is given, unlike Unity, which moves
			// only root objects.
			go.transform.root.gameObject.sceneHandle = scene.handle;
		}

		// Single mode: everything outside DontDestroyOnLoad (and not flagged DontSave) goes, then the new
		// scene becomes the active one.
		public static void LoadScene(string sceneName)
		{
			// The scene changes at once in this stub, with both events raised before LoadScene
			// returns, unlike Unity, which loads the scene in the next frame.
			var old = new Scene(ActiveHandle);
			foreach (GameObject go in Object.All.OfType<GameObject>().ToArray())
				if (!go.destroyed && go.transform.parent == null && go.sceneHandle != DontDestroyHandle
					&& (go.hideFlags & HideFlags.DontSave) != HideFlags.DontSave) go.DestroyNow();
			Names.Remove(old.handle);
			ActiveHandle = nextHandle++;
			Names[ActiveHandle] = sceneName;
			sceneUnloaded?.Invoke(old);
			sceneLoaded?.Invoke(new Scene(ActiveHandle), LoadSceneMode.Single);
		}
	}
}

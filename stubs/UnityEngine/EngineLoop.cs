// Stand-in for the engine's player loop (the engine is not available here): the start example and the
// tests call Step/Run to play frames, and Reset to start from an empty world.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public static class EngineLoop
	{
		internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
		internal static readonly List<(Object target, float time)> pendingDestroys = new List<(Object, float)>();

		// Live, enabled scripts in the engine's order: [DefaultExecutionOrder] first, then creation order.
		static readonly Dictionary<Type, int> order = new Dictionary<Type, int>();
		static int Order(Type t)
		{
			if (!order.TryGetValue(t, out int o)) order[t] = o = t.GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;
			return o;
		}
		static List<MonoBehaviour> Scripts()
			=> Object.All.OfType<MonoBehaviour>().Where(mb => mb.live && !mb.destroyed).OrderBy(mb => Order(mb.GetType())).ToList();

		static void Each(string message, bool startedOnly)
		{
			foreach (MonoBehaviour mb in Scripts())
				if (mb.live && !mb.destroyed && (!startedOnly || mb.started)) Messages.Send(mb, message);
		}

		static void StepCoroutines(bool fixedStep)
		{
			foreach (Coroutine c in coroutines.ToArray())
			{
				if (c.done || !coroutines.Contains(c)) continue;
				if (c.owner == null) { c.Stop(); continue; }
				if (c.Ready(fixedStep)) c.Advance();
			}
			// A routine waiting on one that just finished goes on in the same pass.
			for (bool again = true; again;)
			{
				again = false;
				foreach (Coroutine c in coroutines.ToArray())
					if (!c.done && c.WaitsForFinished) { c.Advance(); again = true; }
			}
		}

		public static void Step()
		{
			Time.frameCount++;
			Time.unscaledDeltaTime = Time.FrameLength;
			Time.unscaledTime += Time.FrameLength;
			Time.frameDelta = Time.FrameLength;
			Time.frameTime += Time.frameDelta;

			// Start runs once, before the script's first FixedUpdate/Update.
			foreach (MonoBehaviour mb in Scripts())
				if (!mb.started && mb.live && !mb.destroyed) { mb.started = true; Messages.Send(mb, "Start"); }

			while (Time.fixedDeltaTime > 0f && Time.fixedTime + Time.fixedDeltaTime <= Time.frameTime + 1e-5f)
			{
				Time.fixedTime += Time.fixedDeltaTime;
				Time.inFixedTimeStep = true;
				try
				{
					Each("FixedUpdate", true);
					Physics.Simulate(Time.fixedDeltaTime);
					StepCoroutines(true);
				}
				finally { Time.inFixedTimeStep = false; }
			}

			Each("Update", true);
			foreach (AI.NavMeshAgent agent in Object.All.OfType<AI.NavMeshAgent>().ToArray()) agent.Walk();
			StepCoroutines(false);
			Each("LateUpdate", true);

			foreach (var d in pendingDestroys.ToArray())
				if (d.time <= Time.time)
				{
					pendingDestroys.Remove(d);
					if (d.target) d.target.DestroyNow();
				}
		}

		public static void Run(int frames)
		{
			for (int i = 0; i < frames; i++) Step();
		}

		// Destroys every object and zeroes the clocks, so a test starts from an empty world.
		public static void Reset()
		{
			foreach (Object o in Object.All.ToArray())
				if (o is GameObject go && go.transform.parent == null && !go.destroyed) go.DestroyNow();
			// Twice: OnDestroy may have made new objects.
			for (int i = 0; i < 2; i++)
				foreach (Object o in Object.All.ToArray()) if (!o.destroyed) o.DestroyNow();
			foreach (Object o in Object.All) o.destroyed = true;
			Object.All.Clear();
			coroutines.Clear();
			pendingDestroys.Clear();
			Time.Reset();
			SceneManagement.SceneManager.Reset();
		}

		// As the engine logs an exception thrown by a script: type, message and stack, then play goes on.
		internal static void LogException(Exception e)
		{
			Console.WriteLine(e.GetType().Name + ": " + e.Message + Environment.NewLine + e.StackTrace);
		}
	}
}

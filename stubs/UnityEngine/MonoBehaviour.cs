// Stand-in for UnityEngine.MonoBehaviour (the engine is not available here): the script lifecycle
// (Awake/OnEnable/Start/OnDisable/OnDestroy, called by reflection as the engine does) and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	public class MonoBehaviour : Behaviour
	{
		internal bool awoken, live, started;

		public Coroutine StartCoroutine(IEnumerator routine)
		{
			if (routine == null) throw new NullReferenceException("routine is null");
			if (go == null || !go.activeInHierarchy)
			{
				Console.WriteLine("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
				return null;
			}
			var c = new Coroutine(this, routine);
			EngineLoop.coroutines.Add(c);
			c.Advance(); // runs to its first yield at once, as in the engine
			return c;
		}

		public void StopCoroutine(Coroutine routine) { if (routine != null) routine.Stop(); }
		public void StopCoroutine(IEnumerator routine)
		{
			foreach (Coroutine c in EngineLoop.coroutines.ToArray())
				if (c.owner == this && c.Runs(routine)) c.Stop();
		}
		public void StopAllCoroutines()
		{
			foreach (Coroutine c in EngineLoop.coroutines.ToArray())
				if (c.owner == this) c.Stop();
		}

		// Brings the script in line with its GameObject's state: Awake once active, then OnEnable/OnDisable.
		internal void Refresh()
		{
			if (destroyed || go == null) return;
			if (go.activeInHierarchy && !awoken)
			{
				awoken = true;
				Messages.Send(this, "Awake");
				if (destroyed) return;
			}
			bool active = go.activeInHierarchy;
			SetLive(active && enabledFlag, !active);
		}

		internal void SetLive(bool value, bool stopCoroutines)
		{
			if (live != value)
			{
				live = value;
				Messages.Send(this, value ? "OnEnable" : "OnDisable");
			}
			if (stopCoroutines) StopAllCoroutines();
		}

		internal override void DestroyNow()
		{
			SetLive(false, true);
			bool wasAwake = awoken;
			base.DestroyNow();
			if (wasAwake) Messages.Send(this, "OnDestroy");
		}
	}

	// Calls a script's message method (usually private) by name; looked up once per type.
	internal static class Messages
	{
		static readonly Dictionary<(Type, string, Type), MethodInfo> cache = new Dictionary<(Type, string, Type), MethodInfo>();

		internal static bool Has(MonoBehaviour mb, string message) => Find(mb.GetType(), message) != null;

		static MethodInfo Find(Type type, string message, Type argument = null)
		{
			if (cache.TryGetValue((type, message, argument), out MethodInfo m)) return m;
			Type[] parameters = argument == null ? Type.EmptyTypes : new[] { argument };
			for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
				m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, parameters, null);
			return cache[(type, message, argument)] = m;
		}

		// A message with an argument (a collision, say) goes to the method that takes it, else to one that takes none.
		internal static void Send(MonoBehaviour mb, string message, object argument = null)
		{
			MethodInfo m = argument != null ? Find(mb.GetType(), message, argument.GetType()) : null;
			if (m == null) { m = Find(mb.GetType(), message); argument = null; }
			if (m == null) return;
			try
			{
				object result = m.Invoke(mb, argument == null ? null : new[] { argument });
				// Start (and the others) may be written as coroutines.
				if (result is IEnumerator routine && !mb.destroyed) mb.StartCoroutine(routine);
			}
			catch (TargetInvocationException e) { EngineLoop.LogException(e.InnerException ?? e); }
		}
	}
}

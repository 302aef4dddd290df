// Stand-in for UnityEngine.ScriptableObject (the engine is not available here): a data object made by
// CreateInstance, which runs its Awake/OnEnable as the engine does.
using System;
using System.Reflection;

namespace UnityEngine
{
	public class ScriptableObject : Object
	{
		public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
		public static ScriptableObject CreateInstance(Type type)
		{
			var so = (ScriptableObject)Activator.CreateInstance(type, true);
			foreach (string message in new[] { "Awake", "OnEnable" })
			{
				MethodInfo m = null;
				for (Type t = type; m == null && t != typeof(ScriptableObject); t = t.BaseType)
					m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
				try { m?.Invoke(so, null); }
				catch (TargetInvocationException e) { EngineLoop.LogException(e.InnerException ?? e); }
			}
			return so;
		}
	}
}

// Stand-in for UnityEngine.Application, Resources and the script attributes the code uses (the engine is
// not available here). Nothing is shipped with this build, so Resources.Load finds nothing.
using System;
using System.Linq;

namespace UnityEngine
{
	public static class Application
	{
		public static bool isPlaying => true;
	}

	public static class Resources
	{
		public static T Load<T>(string path) where T : Object => null;
		public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.All.OfType<T>().Where(o => !o.destroyed).ToArray();
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class DefaultExecutionOrder : Attribute
	{
		public DefaultExecutionOrder(int order) { this.order = order; }
		public int order { get; }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class DisallowMultipleComponent : Attribute { }
}

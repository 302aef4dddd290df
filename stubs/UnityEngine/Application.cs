// Stand-in for UnityEngine.Application, Resources and the script attributes the code uses (the engine is
// not available here). Resources.Load finds what the game's Resources folders hold, by path: the game
// stand-in lists its blank content there.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public static class Application
	{
		public static bool isPlaying => true;
	}

	public static class Resources
	{
		internal static readonly Dictionary<string, Object> Assets = new Dictionary<string, Object>();

		public static T Load<T>(string path) where T : Object => Assets.TryGetValue(path, out Object asset) && !asset.destroyed ? asset as T : null;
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

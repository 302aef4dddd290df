// Stand-in for BepInEx's plug-in surface (the mod loader is not available here): BaseUnityPlugin with its
// Logger and Config (created in the constructor, so both exist before the subclass's Awake), the
// plug-in attributes, Paths (set by the start example), PluginInfo and the Chainloader's plug-in list.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
	public abstract class BaseUnityPlugin : MonoBehaviour
	{
		protected BaseUnityPlugin()
		{
			var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))
				?? throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin] attribute.");
			Logger = new ManualLogSource(metadata.Name);
			Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
		}

		protected ManualLogSource Logger { get; }
		public ConfigFile Config { get; }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public class BepInPlugin : Attribute
	{
		public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
		public string GUID { get; }
		public string Name { get; }
		public string Version { get; }
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public class BepInDependency : Attribute
	{
		public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

		public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
		public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) : this(DependencyGUID) { this.MinimumVersion = MinimumDependencyVersion; }
		public string DependencyGUID { get; }
		public DependencyFlags Flags { get; }
		public string MinimumVersion { get; }
	}

	public static class Paths
	{
		static string configPath;

		// Default: a BepInEx folder under the current directory; the start example points it elsewhere.
		public static string BepInExRootPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
		public static string ConfigPath { get => configPath ?? Path.Combine(BepInExRootPath, "config"); set => configPath = value; }
	}

	public class PluginInfo
	{
		public BaseUnityPlugin Instance { get; internal set; }
	}
}

namespace BepInEx.Bootstrap
{
	public static class Chainloader
	{
		// No other plug-in is loaded here.
		public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
	}
}

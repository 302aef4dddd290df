// Stand-in for BepInEx.Logging (the mod loader is not available here): a ManualLogSource that writes
// each line to the console with its level and source name, e.g. "[Info   :REPO Mutant Enemies] text".
using System;

namespace BepInEx.Logging
{
	public enum LogLevel { Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

	public class ManualLogSource
	{
		public string SourceName { get; }

		public ManualLogSource(string sourceName) { SourceName = sourceName; }

		public void Log(LogLevel level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
		public void LogError(object data) => Log(LogLevel.Error, data);
		public void LogWarning(object data) => Log(LogLevel.Warning, data);
		public void LogInfo(object data) => Log(LogLevel.Info, data);
		public void LogDebug(object data) => Log(LogLevel.Debug, data);
	}
}

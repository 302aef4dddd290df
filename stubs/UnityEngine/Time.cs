// Stand-in for UnityEngine.Time (the engine is not available here): simulated clocks, advanced by
// EngineLoop.Step by one 1/60 s frame at a time.
namespace UnityEngine
{
	public static class Time
	{
		internal const float FrameLength = 1f / 60f;

		internal static float frameTime, frameDelta;

		// Inside FixedUpdate the engine reports the physics clock.
		public static float time => inFixedTimeStep ? fixedTime : frameTime;
		public static double timeAsDouble => time;
		public static float deltaTime => inFixedTimeStep ? fixedDeltaTime : frameDelta;
		public static float unscaledTime { get; internal set; }
		public static double unscaledTimeAsDouble => unscaledTime;
		public static float unscaledDeltaTime { get; internal set; }
		public static float fixedTime { get; internal set; }
		public static float fixedDeltaTime { get; internal set; } = FrameLength;
		public static float realtimeSinceStartup => unscaledTime;
		public static int frameCount { get; internal set; }
		public static bool inFixedTimeStep { get; internal set; }

		internal static void Reset()
		{
			frameTime = frameDelta = unscaledTime = unscaledDeltaTime = fixedTime = 0f;
			fixedDeltaTime = FrameLength;
			frameCount = 0;
			inFixedTimeStep = false;
		}
	}
}

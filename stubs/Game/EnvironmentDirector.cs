// Stand-in for the game's EnvironmentDirector (the game is not available here): fog overrides for a time.
using UnityEngine;

public class EnvironmentDirector : MonoBehaviour
{
	public static EnvironmentDirector Instance;

	private Color fogColorOverride;
	private float fogColorTimer;
	private Vector2 fogDistanceOverride;
	private float fogDistanceTimer;

	private void Awake() { Instance = this; }

	public void OverrideFogColor(Color color, float time)
	{
		fogColorOverride = color;
		fogColorTimer = time;
	}

	public void OverrideFogDistance(Vector2 distance, float time)
	{
		fogDistanceOverride = distance;
		fogDistanceTimer = time;
	}

	private void Update()
	{
		if (fogColorTimer > 0f) { fogColorTimer -= Time.deltaTime; RenderSettings.fogColor = fogColorOverride; }
		if (fogDistanceTimer > 0f) fogDistanceTimer -= Time.deltaTime;
	}
}

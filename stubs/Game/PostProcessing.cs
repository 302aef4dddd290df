// Stand-in for the game's PostProcessing (the game is not available here): screen effects; keeps the
// vignette override with the highest priority.
using UnityEngine;

public class PostProcessing : MonoBehaviour
{
	public static PostProcessing Instance;

	private Color vignetteColor;
	private float vignetteIntensity;
	private float vignetteTimer;
	private GameObject vignetteOwner;
	private int vignettePriority = int.MinValue;

	private void Awake() { Instance = this; }

	public void VignetteOverride(Color color, float intensity, float smoothness, float speedIn, float speedOut, float time, GameObject owner, int priority = 0)
	{
		if (vignetteTimer > 0f && priority < vignettePriority && owner != vignetteOwner) return;
		vignetteColor = color;
		vignetteIntensity = intensity;
		vignetteTimer = time;
		vignetteOwner = owner;
		vignettePriority = priority;
	}

	private void Update()
	{
		if (vignetteTimer > 0f && (vignetteTimer -= Time.deltaTime) <= 0f) vignettePriority = int.MinValue;
	}
}

// Stand-in for the game's CameraShake (the game is not available here): a camera shake that grows with
// nearness to its source; keeps the strength now wanted.
using UnityEngine;

public class CameraShake : MonoBehaviour
{
	private float strength;
	private float timer;

	// Full strength within minDistance of the position, none beyond maxDistance.
	public void ShakeDistance(float strength, float minDistance, float maxDistance, Vector3 position, float time)
	{
		Transform view = PlayerController.instance != null ? PlayerController.instance.transform : null;
		float distance = view != null ? Vector3.Distance(view.position, position) : 0f;
		float scaled = strength * (1f - Mathf.InverseLerp(minDistance, maxDistance, distance));
		if (scaled > this.strength || timer <= 0f) { this.strength = scaled; timer = time; }
	}

	private void Update()
	{
		if (timer > 0f && (timer -= Time.deltaTime) <= 0f) strength = 0f;
	}
}

// Stand-in for the game's always-active part of EnemyHunter (the game is not available here): it
// stays on while the enemy is despawned and shows the hit light when triggered.
using UnityEngine;

public class EnemyHunterAlwaysActive : MonoBehaviour
{
	public GameObject hitLight;

	internal float hitLightTimer;

	void Update()
	{
		if (hitLightTimer <= 0f) return;
		hitLightTimer -= Time.deltaTime;
		if (hitLightTimer <= 0f && hitLight != null) hitLight.SetActive(false);
	}

	public void Trigger()
	{
		hitLightTimer = 0.2f;
		if (hitLight != null) hitLight.SetActive(true);
	}
}

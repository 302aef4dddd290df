// Stand-in for the game's EnemyVision component (the game is not available here): which players the
// enemy has seen (per player id: seen now, and how many sightings in a row). A sighting is passed to
// the controller (OnVision); nothing is seen while DisableTimer runs.
using System.Collections.Generic;
using UnityEngine;

public class EnemyVision : MonoBehaviour
{
	public Dictionary<int, bool> VisionTriggered = new Dictionary<int, bool>();
	public Dictionary<int, int> VisionsTriggered = new Dictionary<int, int>();

	internal PlayerAvatar onVisionTriggeredPlayer;
	internal float DisableTimer;

	Enemy enemy;

	void Awake()
	{
		enemy = GetComponent<Enemy>();
	}

	void Update()
	{
		if (DisableTimer > 0f) DisableTimer -= Time.deltaTime;
	}

	public void VisionTrigger(int playerID, PlayerAvatar player, bool culled, bool playerNear)
	{
		if (DisableTimer > 0f) return;
		VisionTriggered[playerID] = true;
		VisionsTriggered.TryGetValue(playerID, out int count);
		VisionsTriggered[playerID] = count + 1;
		onVisionTriggeredPlayer = player;
		if (enemy != null) enemy.Send("OnVision", "OnVisionTrigger", "OnVisionTriggered");
	}
}

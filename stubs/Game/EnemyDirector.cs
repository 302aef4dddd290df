// Stand-in for the game's EnemyDirector (the game is not available here): keeps the level's spawned
// enemies and sends those within earshot of a noise to investigate it.
using System.Collections.Generic;
using UnityEngine;

public class EnemyDirector : MonoBehaviour
{
	public static EnemyDirector instance;

	public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();

	void Awake()
	{
		instance = this;
	}

	public void SetInvestigate(Vector3 position, float radius, bool pathfindOnly = false)
	{
		foreach (EnemyParent parent in enemiesSpawned)
		{
			if (parent == null || !parent.Spawned || parent.Enemy == null) continue;
			EnemyStateInvestigate investigate = parent.Enemy.StateInvestigate;
			if (investigate == null) continue;
			if (Vector3.Distance(parent.Enemy.transform.position, position) / investigate.rangeMultiplier > radius) continue;
			investigate.Set(position, pathfindOnly);
		}
	}
}

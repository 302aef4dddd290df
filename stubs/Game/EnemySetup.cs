// Stand-in for the game's EnemySetup asset (the game is not available here): the prefabs one enemy
// type spawns.
using System.Collections.Generic;
using UnityEngine;

public class EnemySetup : ScriptableObject
{
	public List<PrefabRef> spawnObjects = new List<PrefabRef>();
}

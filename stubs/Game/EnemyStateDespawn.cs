// Stand-in for the game's EnemyStateDespawn component (the game is not available here): what made
// the enemy leave (a long chase or being stuck).
using UnityEngine;

public class EnemyStateDespawn : MonoBehaviour
{
	public bool ChaseDespawn;
	public bool StuckDespawn;
}

// Stand-in for the game's EnemyGrounded component (the game is not available here): whether the
// enemy's feet touch the ground; no physics runs here, so it keeps what was set.
using UnityEngine;

public class EnemyGrounded : MonoBehaviour
{
	internal bool grounded = true;
}

// Stand-in for the game's PlayerCollisionController (the game is not available here): the player's ground
// and fall state.
using UnityEngine;

public class PlayerCollisionController : MonoBehaviour
{
	public bool Grounded = true;
	private float fallDistance;

	public void ResetFalling() { fallDistance = 0f; }
}

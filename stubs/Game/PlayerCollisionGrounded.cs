// Stand-in for the game's PlayerCollisionGrounded (the game is not available here): whether the player
// stands on a physics object (read by name).
using UnityEngine;

public class PlayerCollisionGrounded : MonoBehaviour
{
	private bool onPhysObject;
}

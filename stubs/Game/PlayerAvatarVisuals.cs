// Stand-in for the game's PlayerAvatarVisuals (the game is not available here): the transforms of a player's
// visible body.
using UnityEngine;

public class PlayerAvatarVisuals : MonoBehaviour
{
	public Transform headLookAtTransform;
	public Transform headUpTransform;
	public Transform headSideTransform;
	public Transform bodyTopUpTransform;
	public Transform bodyTopSideTransform;
	public Transform leanTransform;
	public Transform tiltTransform;
	public PlayerAvatarEyes playerEyes;

	private Vector3 visualPosition;
}

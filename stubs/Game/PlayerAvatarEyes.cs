// Stand-in for the game's player eyes (the type of PlayerAvatarVisuals.playerEyes; the game is not available
// here): the two eye transforms.
using UnityEngine;

public class PlayerAvatarEyes : MonoBehaviour
{
	public Transform eyeLeft;
	public Transform eyeRight;
}

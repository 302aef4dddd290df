// Stand-in for the game's local player camera (the type of PlayerAvatar.localCamera; the game is not
// available here): gives the transform the view is taken from.
using UnityEngine;

public class PlayerLocalCamera : MonoBehaviour
{
	public Transform overrideTransform;

	public Transform GetOverrideTransform() => overrideTransform != null ? overrideTransform : transform;
}

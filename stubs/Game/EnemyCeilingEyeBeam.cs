// Stand-in for the game's eye beam part of EnemyCeilingEye (the game is not available here): the beam
// follows a transform and plays an outro when it ends.
using UnityEngine;

public class EnemyCeilingEyeBeam : MonoBehaviour
{
	public Transform followTransform;

	internal bool outro;
}

// Stand-in for the game's PlayerVisionTarget (the game is not available here): the point on a player that
// enemies look at.
using UnityEngine;

public class PlayerVisionTarget : MonoBehaviour
{
	public Transform VisionTransform;
}

// Stand-in for the game's ItemUpgradePlayerTumbleWingsLogic (the game is not available here): the tumble
// wings' two wing transforms.
using UnityEngine;

public class ItemUpgradePlayerTumbleWingsLogic : MonoBehaviour
{
	public Transform transformWingLeft;
	public Transform transformWingRight;
}

// Stand-in for the game's ItemGunLaser (the game is not available here): a laser gun and its beam.
using UnityEngine;

public class ItemGunLaser : MonoBehaviour
{
	public SemiLaser semiLaser;
}

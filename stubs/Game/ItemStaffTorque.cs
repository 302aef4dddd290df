// Stand-in for the game's ItemStaffTorque (the game is not available here): the staff's sounds.
using UnityEngine;

public class ItemStaffTorque : MonoBehaviour
{
	public Sound chargeUpSound;
	public Sound chargeUpSoundLoop;
	public Sound lightning01Sound;
}

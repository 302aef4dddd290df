// Stand-in for the game's TruckSafetySpawnPoint (the game is not available here): the safe point in the
// truck.
using UnityEngine;

public class TruckSafetySpawnPoint : MonoBehaviour
{
	public static TruckSafetySpawnPoint instance;

	private void Awake() { instance = this; }
}

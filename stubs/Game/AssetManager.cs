// Stand-in for the game's AssetManager (the game is not available here): shared sounds and the enemy orb
// prefabs.
using UnityEngine;

public class AssetManager : MonoBehaviour
{
	public static AssetManager instance;

	public Sound batteryDrainSound = new Sound();
	public Sound batteryChargeSound = new Sound();
	public Sound batteryLowWarning = new Sound();
	public GameObject enemyValuableSmall;
	public GameObject enemyValuableMedium;
	public GameObject enemyValuableBig;

	private void Awake() { instance = this; }
}

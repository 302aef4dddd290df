// Stand-in for the game's RunManager (the game is not available here): the run; which level is current and
// how many have been completed, and the resource pools (read by name).
using System.Collections.Generic;
using UnityEngine;

public class RunManager : MonoBehaviour
{
	public static RunManager instance;

	public Level levelCurrent;
	public Level levelShop;
	public Level levelLobbyMenu;
	public int levelsCompleted;

	private Dictionary<string, GameObject> singleplayerPool = new Dictionary<string, GameObject>();
	private MultiplayerPool multiplayerPool = new MultiplayerPool();

	private void Awake() { instance = this; }
}

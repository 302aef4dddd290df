// Stand-in for the game's GameDirector (the game is not available here): the game's state, the players and
// the camera shakes.
using System.Collections.Generic;
using UnityEngine;

public class GameDirector : MonoBehaviour
{
	public enum gameState { Load, Main }

	public static GameDirector instance;

	public gameState currentState = gameState.Load;
	public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
	public CameraShake CameraShake;
	public CameraShake CameraImpact;

	private void Awake()
	{
		instance = this;
		if (CameraShake == null) CameraShake = gameObject.AddComponent<CameraShake>();
		if (CameraImpact == null) CameraImpact = gameObject.AddComponent<CameraShake>();
	}
}

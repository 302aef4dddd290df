// Stand-in for the game's Aim (the game is not available here): the crosshair; keeps the state it shows.
using UnityEngine;

public class Aim : MonoBehaviour
{
	public enum State { Default, Cancel }

	public static Aim instance;

	private State currentState;

	private void Awake() { instance = this; }

	public void SetState(State state) { currentState = state; }
}

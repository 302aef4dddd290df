// Stand-in for the game's ExtractionPoint (the game is not available here): where loot is sent off; its
// state (read by name) and platform.
using UnityEngine;

public class ExtractionPoint : MonoBehaviour
{
	public enum State { Idle, Active, ButtonPress, Complete }

	public Transform platform;
	public bool isLocked;

	internal State currentState = State.Idle;
}

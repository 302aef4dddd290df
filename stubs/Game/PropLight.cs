// Stand-in for the game's PropLight (the game is not available here): a prop's light; whether it is off
// (read by name).
using UnityEngine;

public class PropLight : MonoBehaviour
{
	private bool turnedOff;
}

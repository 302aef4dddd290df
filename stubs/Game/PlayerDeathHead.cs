// Stand-in for the game's PlayerDeathHead (the game is not available here): the head a dead player leaves;
// keeps where it is (read by name).
using UnityEngine;

public class PlayerDeathHead : MonoBehaviour
{
	public PlayerAvatar playerAvatar;

	private bool triggered;
	private bool inExtractionPoint;
	private bool inTruck;
	private float legsOverrideDisableTimer;

	public void LegsOverrideDisable(float _time) { legsOverrideDisableTimer = _time; }
}

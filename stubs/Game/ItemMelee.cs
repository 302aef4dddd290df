// Stand-in for the game's ItemMelee (the game is not available here): a melee weapon; whether it is
// swinging, and a timed swing disable.
using UnityEngine;

public class ItemMelee : MonoBehaviour
{
	private float swingTimer;
	private float swingDisableTimer;

	public bool IsSwinging() => swingTimer > 0f;

	public void OverrideSwingDisable(float _time)
	{
		swingDisableTimer = _time;
		swingTimer = 0f;
	}

	private void Update()
	{
		if (swingTimer > 0f) swingTimer -= Time.deltaTime;
		if (swingDisableTimer > 0f) swingDisableTimer -= Time.deltaTime;
	}
}

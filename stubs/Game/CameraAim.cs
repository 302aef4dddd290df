// Stand-in for the game's CameraAim (the game is not available here): the local camera's aim; smoothing can
// be switched off for a while.
using UnityEngine;

public class CameraAim : MonoBehaviour
{
	public static CameraAim Instance;

	private float overrideNoSmoothTimer;

	private void Awake() { Instance = this; }

	public void OverrideNoSmooth(float time) { overrideNoSmoothTimer = time; }

	private void Update()
	{
		if (overrideNoSmoothTimer > 0f) overrideNoSmoothTimer -= Time.deltaTime;
	}
}

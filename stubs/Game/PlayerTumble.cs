// Stand-in for the game's PlayerTumble (the game is not available here): the ragdoll body a player falls
// into; keeps whether it is tumbling and the timers the mod sets.
using UnityEngine;

public class PlayerTumble : MonoBehaviour
{
	public PlayerAvatar playerAvatar;

	private Rigidbody rb;
	private PhysGrabObject physGrabObject;
	private bool isTumbling;
	private float tumbleOverrideTimer;
	private float tumbleStunTimer;
	private float overrideEnemyHurtTimer;

	private void Awake()
	{
		rb = GetComponent<Rigidbody>();
		physGrabObject = GetComponent<PhysGrabObject>();
	}

	public void TumbleRequest(bool _isTumbling, bool _playerInput)
	{
		isTumbling = _isTumbling;
		if (playerAvatar != null) playerAvatar.SetTumbling(_isTumbling);
	}

	public void TumbleOverrideTime(float _time) { tumbleOverrideTimer = _time; }

	public void TumbleStunTime(float _time) { tumbleStunTimer = _time; }

	public void OverrideEnemyHurt(float _time) { overrideEnemyHurtTimer = _time; }

	public void TumbleForce(Vector3 _force)
	{
		if (isTumbling && rb != null) rb.AddForce(_force, ForceMode.Impulse);
	}

	private void Update()
	{
		if (tumbleOverrideTimer > 0f) tumbleOverrideTimer -= Time.deltaTime;
		if (tumbleStunTimer > 0f) tumbleStunTimer -= Time.deltaTime;
		if (overrideEnemyHurtTimer > 0f) overrideEnemyHurtTimer -= Time.deltaTime;
	}
}

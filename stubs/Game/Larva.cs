// Stand-in for the game's Larva (the game is not available here): the spewer's larva; its sounds, its
// attack delay and whether a player holds it (methods reached by name).
using UnityEngine;

public class Larva : MonoBehaviour
{
	public Sound soundNotice;
	public Sound soundLand;
	public Sound soundDestroySplat;

	private float attackDelayTimer;
	private PhysGrabObject physGrabObject;

	private void Awake() { physGrabObject = GetComponent<PhysGrabObject>(); }

	private void Update()
	{
		if (attackDelayTimer > 0f) attackDelayTimer -= Time.deltaTime;
	}

	private void AttackDelaySet(float _time) { attackDelayTimer = _time; }

	private bool PhysGrabbed() => physGrabObject != null && physGrabObject.grabbed;

	private void DestroyEffectsPlay()
	{
		if (soundDestroySplat != null) soundDestroySplat.Play(transform.position);
	}
}

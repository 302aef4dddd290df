// Stand-in for the game's SemiLaser (the game is not available here): a laser beam; keeps where it runs
// while active, and its sounds. Its hurt colliders (children) lie along the beam while it is active.
using UnityEngine;

public class SemiLaser : MonoBehaviour
{
	public Sound soundLaserStart;
	public Sound soundLaserLoop;
	public Sound soundLaserEnd;
	public Sound soundLaserHitStart;

	private Vector3 startPosition;
	private Vector3 endPosition;
	private bool isHitting;
	private float activeTimer;
	private HurtCollider[] hurtColliders;

	private void Awake() { hurtColliders = GetComponentsInChildren<HurtCollider>(true); }

	public void LaserActive(Vector3 _startPosition, Vector3 _endPosition, bool _isHitting, float _beamThickness = 1f, float _hitSize = 1f, float _time = -1f)
	{
		startPosition = _startPosition;
		endPosition = _endPosition;
		isHitting = _isHitting;
		activeTimer = _time > 0f ? _time : 0.1f;
		Vector3 beam = _endPosition - _startPosition;
		foreach (HurtCollider hurt in hurtColliders)
		{
			if (hurt == null) continue;
			hurt.transform.position = (_startPosition + _endPosition) * 0.5f;
			if (beam.sqrMagnitude > 0.0001f) hurt.transform.rotation = Quaternion.LookRotation(beam);
			hurt.transform.localScale = new Vector3(0.5f * _beamThickness, 0.5f * _beamThickness, beam.magnitude);
			hurt.gameObject.SetActive(true);
		}
	}

	private void Update()
	{
		if (activeTimer <= 0f || (activeTimer -= Time.deltaTime) > 0f) return;
		foreach (HurtCollider hurt in hurtColliders)
			if (hurt != null) hurt.gameObject.SetActive(false);
	}
}

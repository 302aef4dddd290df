// Stand-in for the game's SemiLaser (the game is not available here): a laser beam; keeps where it runs
// while active, and its sounds.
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

	public void LaserActive(Vector3 _startPosition, Vector3 _endPosition, bool _isHitting, float _beamThickness = 1f, float _hitSize = 1f, float _time = -1f)
	{
		startPosition = _startPosition;
		endPosition = _endPosition;
		isHitting = _isHitting;
		activeTimer = _time > 0f ? _time : 0.1f;
	}

	private void Update()
	{
		if (activeTimer > 0f) activeTimer -= Time.deltaTime;
	}
}

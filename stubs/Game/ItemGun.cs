// Stand-in for the game's ItemGun (the game is not available here): a gun; ShootBullet is where a shot
// lands.
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemGun : MonoBehaviour
{
	public Transform gunMuzzle;
	public float gunRange = 50f;

	private PhysGrabObject physGrabObject;
	private Vector3 lastHitPosition;

	private void Awake() { physGrabObject = GetComponent<PhysGrabObject>(); }

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void ShootBullet(Vector3 _endPosition, bool _hit, bool _surfaceHit)
	{
		lastHitPosition = _endPosition;
	}
}

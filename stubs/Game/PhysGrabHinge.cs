// Stand-in for the game's PhysGrabHinge (the game is not available here): a hinged door; keeps its joint and
// whether it is closed, broken or dead (read by name).
using UnityEngine;

public class PhysGrabHinge : MonoBehaviour
{
	public Transform hingePoint;

	private HingeJoint joint;
	private bool closed = true;
	private bool broken;
	private bool dead;
	private float closeDisableTimer;

	private void Awake() { joint = GetComponent<HingeJoint>(); }

	private void Update()
	{
		if (closeDisableTimer > 0f) closeDisableTimer -= Time.deltaTime;
	}

	private void OpenImpulse()
	{
		closed = false;
		closeDisableTimer = Mathf.Max(closeDisableTimer, 1f);
	}

	public void DestroyHinge()
	{
		broken = true;
		dead = true;
		closed = false;
		if (joint != null) Destroy(joint);
		joint = null;
	}
}

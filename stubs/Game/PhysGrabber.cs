// Stand-in for the game's PhysGrabber (the game is not available here): a player's grab beam; keeps what it
// holds and looks at, and lets go on request.
using System.Runtime.CompilerServices;
using UnityEngine;

public class PhysGrabber : MonoBehaviour
{
	public PlayerAvatar playerAvatar;
	public Transform physGrabPoint;
	public float grabRange = 4f;
	public bool grabbed;

	private PhysGrabObject grabbedPhysGrabObject;
	private PhysGrabObject currentlyLookingAtPhysGrabObject;
	private float grabDisableTimer;
	private float specialGrabPowersDisableTimer;
	private float grabReleaseCooldown;

	private void Update()
	{
		float dt = Time.deltaTime;
		if (grabDisableTimer > 0f) grabDisableTimer -= dt;
		if (specialGrabPowersDisableTimer > 0f) specialGrabPowersDisableTimer -= dt;
		if (grabReleaseCooldown > 0f) grabReleaseCooldown -= dt;
		RayCheck(false);
		PhysGrabLogic();
	}

	// Looks for a grabbable object straight ahead, within reach.
	[MethodImpl(MethodImplOptions.NoInlining)]
	private void RayCheck(bool _grab)
	{
		currentlyLookingAtPhysGrabObject = null;
		Transform origin = playerAvatar != null && playerAvatar.localCamera != null ? playerAvatar.localCamera.GetOverrideTransform() : transform;
		if (Physics.Raycast(origin.position, origin.forward, out RaycastHit hit, grabRange, SemiFunc.LayerMaskGetPhysGrabObject(), QueryTriggerInteraction.Ignore))
		{
			currentlyLookingAtPhysGrabObject = hit.collider != null ? hit.collider.GetComponentInParent<PhysGrabObject>() : null;
			if (_grab && currentlyLookingAtPhysGrabObject != null) StartGrabbingPhysObject(hit, currentlyLookingAtPhysGrabObject);
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void PhysGrabLogic()
	{
		if (grabbed && (grabbedPhysGrabObject == null || grabbedPhysGrabObject.dead)) ReleaseObject(-1, 0f);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void StartGrabbingPhysObject(RaycastHit hit, PhysGrabObject _physGrabObject)
	{
		if (grabDisableTimer > 0f || grabReleaseCooldown > 0f || _physGrabObject == null) return;
		grabbedPhysGrabObject = _physGrabObject;
		grabbed = true;
		_physGrabObject.grabbed = true;
		_physGrabObject.lastPlayerGrabbing = playerAvatar;
		if (!_physGrabObject.playerGrabbing.Contains(this)) _physGrabObject.playerGrabbing.Add(this);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void ForceGrabPhysObject(PhysGrabObject _physObject)
	{
		StartGrabbingPhysObject(default, _physObject);
	}

	// Lets go of the held object (any object when the view id is -1) and waits before grabbing again.
	public void ReleaseObject(int photonViewID, float _disableTimer = 0.1f)
	{
		if (grabbedPhysGrabObject != null)
		{
			grabbedPhysGrabObject.playerGrabbing.Remove(this);
			grabbedPhysGrabObject.grabbed = grabbedPhysGrabObject.playerGrabbing.Count > 0;
		}
		grabbedPhysGrabObject = null;
		grabbed = false;
		grabReleaseCooldown = _disableTimer;
	}

	// The owner releases; with one local player that is at once.
	public void OverrideGrabRelease(int photonViewID, float _time) { ReleaseObject(photonViewID, _time); }

	public void OverrideGrabDisable(float _time)
	{
		grabDisableTimer = _time;
		if (grabbed) ReleaseObject(-1, _time);
	}

	public void OverrideDisableSpecialGrabPowers(float _time) { specialGrabPowersDisableTimer = _time; }

	private void GrabDisableZapTrigger(Vector3 position) { OverrideGrabDisable(0.5f); }
}

// Stand-in for the game's PhysGrabCart (the game is not available here): the cart; keeps what lies in it and
// steers its body toward the handle's pull.
using System.Collections.Generic;
using UnityEngine;

public class PhysGrabCart : MonoBehaviour
{
	public Transform handlePoint;

	private Transform inCart;
	private List<PhysGrabObject> itemsInCart = new List<PhysGrabObject>();
	private int itemsInCartCount;
	private Rigidbody rb;
	private PhysGrabObject physGrabObject;

	private void Awake()
	{
		rb = GetComponent<Rigidbody>();
		physGrabObject = GetComponent<PhysGrabObject>();
	}

	private void FixedUpdate()
	{
		itemsInCart.RemoveAll(item => item == null);
		itemsInCartCount = itemsInCart.Count;
		if (rb == null) return;
		if (physGrabObject != null && physGrabObject.grabbed) CartSteer();
		else
		{
			// Left alone, the cart levels itself and stops turning.
			Vector3 forward = Vector3.ProjectOnPlane(rb.rotation * Vector3.forward, Vector3.up);
			if (forward.sqrMagnitude > 0.0001f) rb.MoveRotation(Quaternion.LookRotation(forward, Vector3.up));
			rb.angularVelocity = Vector3.zero;
		}
	}

	// Moves the body's velocity toward the grabbing player's pull.
	private void CartSteer()
	{
		PhysGrabber grabber = physGrabObject.playerGrabbing.Count > 0 ? physGrabObject.playerGrabbing[0] : null;
		Vector3 target = Vector3.zero;
		if (grabber != null && grabber.physGrabPoint != null && handlePoint != null)
			target = (grabber.physGrabPoint.position - handlePoint.position) * 5f;
		target.y = rb.linearVelocity.y;
		float step = 10f * Time.fixedDeltaTime;
		rb.linearVelocity = Vector3.MoveTowards(rb.linearVelocity, target, step);
	}
}

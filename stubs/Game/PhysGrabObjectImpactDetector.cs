// Stand-in for the game's PhysGrabObjectImpactDetector (the game is not available here): turns a physics
// object's impacts into breaks; raises its impact/break/destroy events.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
	public UnityEvent onAllImpacts = new UnityEvent();
	public UnityEvent onImpactLight = new UnityEvent();
	public UnityEvent onImpactMedium = new UnityEvent();
	public UnityEvent onImpactHeavy = new UnityEvent();
	public UnityEvent onAllBreaks = new UnityEvent();
	public UnityEvent onBreakLight = new UnityEvent();
	public UnityEvent onBreakMedium = new UnityEvent();
	public UnityEvent onBreakHeavy = new UnityEvent();
	public UnityEvent onDestroy = new UnityEvent();
	public UnityEvent onHurtColliderHit = new UnityEvent();
	public bool playerHurtDisable;
	public bool particleDisable;
	public bool inCart;

	private PhysGrabObject physGrabObject;
	private float impactDisabledTimer;
	private float playerHurtMultiplier = 1f;
	private float playerHurtMultiplierTimer;

	private void Awake() { physGrabObject = GetComponent<PhysGrabObject>(); }

	private void Update()
	{
		if (impactDisabledTimer > 0f) impactDisabledTimer -= Time.deltaTime;
		if (playerHurtMultiplierTimer > 0f && (playerHurtMultiplierTimer -= Time.deltaTime) <= 0f) playerHurtMultiplier = 1f;
	}

	public void ImpactDisable(float time) { impactDisabledTimer = time; }

	public void PlayerHurtMultiplier(float multiplier, float time)
	{
		playerHurtMultiplier = multiplier;
		playerHurtMultiplierTimer = time;
	}

	public void ImpactMedium(float force, Vector3 contactPoint)
	{
		if (impactDisabledTimer > 0f) return;
		onAllImpacts.Invoke();
		onImpactMedium.Invoke();
	}

	public void BreakLight(Vector3 contactPoint, bool loseValue)
	{
		onAllBreaks.Invoke();
		onBreakLight.Invoke();
	}

	public void BreakMedium(Vector3 contactPoint, bool loseValue)
	{
		onAllBreaks.Invoke();
		onBreakMedium.Invoke();
	}

	public void DestroyObject(bool effects = true, bool silent = false)
	{
		onDestroy.Invoke();
		if (physGrabObject != null) physGrabObject.dead = true;
		Destroy(gameObject);
	}

	// The engine calls this while the object touches something.
	[MethodImpl(MethodImplOptions.NoInlining)]
	private void OnCollisionStay(Collision collision)
	{
		if (collision == null || impactDisabledTimer > 0f) return;
		if (collision.relativeVelocity.magnitude > 4f) ImpactMedium(collision.relativeVelocity.magnitude, transform.position);
	}
}

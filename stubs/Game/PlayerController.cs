// Stand-in for the game's PlayerController (the game is not available here): the local player's movement;
// keeps the speed, friction and impulse state the mod reads and overrides.
using System.Runtime.CompilerServices;
using UnityEngine;

public class PlayerController : MonoBehaviour
{
	public static PlayerController instance;

	public Rigidbody rb;
	public PlayerAvatar playerAvatarScript;
	public PlayerCollisionController CollisionController;
	public PlayerCollisionGrounded CollisionGrounded;
	public Collider col;
	public float MoveFriction = 4f;
	public Vector3 Velocity;

	private float InputDisableTimer;
	private Vector3 VelocityImpulse;
	private float overrideSpeedMultiplier = 1f;
	private float overrideSpeedTimer;
	private Vector3 positionPrevious;
	private Vector3 moveForceDirection;
	private float moveForceAmount;
	private float moveForceTimer;

	private void Awake()
	{
		instance = this;
		if (rb == null) rb = GetComponent<Rigidbody>();
	}

	public void ForceImpulse(Vector3 force) { VelocityImpulse += force; }

	public void MoveForce(Vector3 direction, float amount, float time)
	{
		moveForceDirection = direction.normalized;
		moveForceAmount = amount;
		moveForceTimer = time;
	}

	// A lower multiplier wins while both are running.
	public void OverrideSpeed(float speedMulti, float time, float speedMin = -1f)
	{
		overrideSpeedMultiplier = overrideSpeedTimer > 0f ? Mathf.Min(overrideSpeedMultiplier, speedMulti) : speedMulti;
		if (speedMin >= 0f) overrideSpeedMultiplier = Mathf.Max(overrideSpeedMultiplier, speedMin);
		overrideSpeedTimer = time;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void FixedUpdate()
	{
		float dt = Time.fixedDeltaTime;
		if (InputDisableTimer > 0f) InputDisableTimer -= dt;
		if (overrideSpeedTimer > 0f) { overrideSpeedTimer -= dt; if (overrideSpeedTimer <= 0f) overrideSpeedMultiplier = 1f; }
		if (rb == null) return;
		if (moveForceTimer > 0f) { moveForceTimer -= dt; rb.AddForce(moveForceDirection * moveForceAmount, ForceMode.Force); }
		if (VelocityImpulse != Vector3.zero) { rb.AddForce(VelocityImpulse, ForceMode.Impulse); VelocityImpulse = Vector3.zero; }
		// Friction slows the body on the ground.
		Velocity = rb.linearVelocity;
		rb.linearVelocity = Vector3.Lerp(Velocity, new Vector3(0f, Velocity.y, 0f), Mathf.Clamp01(MoveFriction * dt));
		positionPrevious = rb.position;
	}
}

// Stand-in for the game's EnemyRigidbody component (the game is not available here): the enemy's
// physical body, which pushes itself after the point it follows. It keeps the follow speeds, the
// timed overrides (follow off, custom gravity off, stun material...) and the grab settings.
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnemyRigidbody : MonoBehaviour
{
	public Enemy enemy;
	public GrabForce grabForceNeeded;
	public bool grabOverride;
	public bool grabStun;
	public bool gravity = true;
	public bool stunFromFall = true;
	public bool stunMassOverride;
	public float positionSpeedChase = 4f;

	internal Rigidbody rb;
	internal PhysGrabObject physGrabObject;
	internal Transform followTarget;
	internal PlayerAvatar onGrabbedPlayerAvatar;
	internal float yOffset;
	internal float positionSpeed;
	internal float positionSpeedIdle = 2f;
	internal float positionSpeedOverride, positionSpeedOverrideMax, positionSpeedOverrideTimer;
	internal float rotationSpeedOverride, rotationSpeedOverrideTimer;
	internal float disableFollowPositionTimer;
	internal float disableFollowRotationTimer;
	internal float customGravityDisableTimer;
	internal float followTargetPhysicsDisableTimer;
	internal float gravityDisableTimer;
	internal float colliderMaterialStunnedTimer;
	internal float warpDisableTimer;
	internal float notMovingTimer;
	internal float grabShakeReleaseTimer;

	void Awake()
	{
		if (enemy == null) enemy = GetComponentInParent<Enemy>();
		rb = GetComponent<Rigidbody>();
		physGrabObject = GetComponent<PhysGrabObject>();
		followTarget = enemy != null ? enemy.transform : transform;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	void Update()
	{
		float chase = enemy != null && (enemy.CurrentState == EnemyState.Chase || enemy.CurrentState == EnemyState.ChaseSlow) ? positionSpeedChase : positionSpeedIdle;
		positionSpeed = positionSpeedOverrideTimer > 0f ? positionSpeedOverride : chase;
		Tick(ref positionSpeedOverrideTimer);
		Tick(ref rotationSpeedOverrideTimer);
		Tick(ref disableFollowPositionTimer);
		Tick(ref disableFollowRotationTimer);
		Tick(ref customGravityDisableTimer);
		Tick(ref followTargetPhysicsDisableTimer);
		Tick(ref gravityDisableTimer);
		Tick(ref colliderMaterialStunnedTimer);
		Tick(ref warpDisableTimer);
		Tick(ref grabShakeReleaseTimer);
		if (rb != null && rb.linearVelocity.magnitude < 0.1f) notMovingTimer += Time.deltaTime;
		else notMovingTimer = 0f;
	}

	static void Tick(ref float timer)
	{
		if (timer > 0f) timer -= Time.deltaTime;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	void FixedUpdate()
	{
		if (rb == null || rb.isKinematic || followTarget == null) return;
		if (disableFollowPositionTimer <= 0f && followTargetPhysicsDisableTimer <= 0f)
		{
			Vector3 force = SemiFunc.PhysFollowPosition(rb.position, followTarget.position + Vector3.up * yOffset, rb.linearVelocity, positionSpeed);
			if (positionSpeedOverrideMax > 0f && positionSpeedOverrideTimer > 0f) force = Vector3.ClampMagnitude(force, positionSpeedOverrideMax);
			rb.AddForce(force, ForceMode.Impulse);
		}
		rb.useGravity = gravity && gravityDisableTimer <= 0f;
	}

	// A shake when a player lets go, which throws off any grab follow for a moment.
	void GrabReleaseShake()
	{
		grabShakeReleaseTimer = 0.1f;
	}

	internal void Teleported(Vector3 position)
	{
		if (rb != null && warpDisableTimer <= 0f)
		{
			rb.position = position;
			rb.linearVelocity = Vector3.zero;
		}
	}

	public void OverrideFollowPosition(float time, float speed, float maxSpeed = -1f)
	{
		positionSpeedOverrideTimer = time;
		positionSpeedOverride = speed;
		positionSpeedOverrideMax = maxSpeed;
	}

	public void OverrideFollowRotation(float time, float speed)
	{
		rotationSpeedOverrideTimer = time;
		rotationSpeedOverride = speed;
	}

	public void DisableFollowPosition(float time, float resetSpeed)
	{
		disableFollowPositionTimer = time;
	}

	public void DisableFollowRotation(float time, float resetSpeed)
	{
		disableFollowRotationTimer = time;
	}

	public void DeactivateCustomGravity(float time) { customGravityDisableTimer = time; }

	public void DeactivateFollowTargetPhysics(float time) { followTargetPhysicsDisableTimer = time; }

	public void OverrideFollowPositionGravityDisable(float time) { gravityDisableTimer = time; }

	public void OverrideColliderMaterialStunned(float time) { colliderMaterialStunnedTimer = time; }

	public void WarpDisable(float time) { warpDisableTimer = time; }
}

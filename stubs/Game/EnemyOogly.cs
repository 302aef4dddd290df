// Stand-in for EnemyOogly, the class of another enemy mod (not available here): keeps its state, target,
// wrestle timers and ceiling roam points; StateMachine runs the state method of the current state, whose plain
// bodies do nothing more, so the mod's patches on them run.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnemyOogly : MonoBehaviour
{
	public enum State
	{
		Spawn, Idle, FindCeiling, CeilingRoam, Moving, Hunting, Preplerp, Dive, Attack,
		InvestigateSee, InvestigateHear, InvestigateSmell, InvestigateStuck, WrestlePlayer, DeathBrink, Stun
	}

	// The body mover the controller pushes; it keeps the last request.
	public class PhysicsController : MonoBehaviour
	{
		public Vector3 moveForce;
		public float moveSpeed, moveTime;
		public Vector3 rotateDirection;
		public float rotateSpeed, rotateDamping, rotateTime;

		public void PhysMoveTowards(Vector3 _force, float _speed, float _time) { moveForce = _force; moveSpeed = _speed; moveTime = _time; }
		public void PhysRotateTowards(Vector3 _direction, float _speed, float _damping, float _time)
		{ rotateDirection = _direction; rotateSpeed = _speed; rotateDamping = _damping; rotateTime = _time; }
	}

	// The hand pose driver; it keeps the pose last asked for.
	public class HandPose : MonoBehaviour
	{
		public string pose = "";
		public float blendTime;

		public void SetPoseByName(string _name, float _blendTime) { pose = _name; blendTime = _blendTime; }
	}

	public State currentState = State.Spawn;
	public Rigidbody rb;
	public PhysicsController physicsController;
	public HandPose handPose;
	public float moveForce = 10f;
	public HurtCollider hurtCollider;
	public Transform visionTransform;
	public Sound audioDropPlayer = new Sound();
	public Sound audioStartCharge = new Sound();

	private PlayerAvatar targetPlayer;
	private PlayerAvatar grabbedPlayer;
	private float stateTimer;
	private float stateTimerMax = 5f;
	private bool stateStart;
	private int attacksRemaining = 3;
	private float wrestleOutOfRangeTimer;
	private float wrestleLineOfSightLostTimer;
	private float evilEyesTimer;
	private float evilEyesOverrideTimer;
	private bool isEvilMode;
	private bool firstSpawn = true;
	private Vector3 currentLevelPointPosition;
	private Vector3 ceilingPoint;
	private List<Vector3> ceilingRoamPoints = new List<Vector3>();
	private List<Vector3> roamPoints = new List<Vector3>();

	private void Awake()
	{
		if (rb == null) rb = GetComponent<Rigidbody>() ?? GetComponentInChildren<Rigidbody>(true);
		if (physicsController == null) physicsController = GetComponent<PhysicsController>() ?? gameObject.AddComponent<PhysicsController>();
		if (handPose == null) handPose = GetComponentInChildren<HandPose>(true) ?? gameObject.AddComponent<HandPose>();
		if (hurtCollider == null) hurtCollider = GetComponentInChildren<HurtCollider>(true);
		if (visionTransform == null) visionTransform = transform;
	}

	private void Update()
	{
		UpdateEvilEyesTimer();
		StateMachine();
	}

	private void FixedUpdate()
	{
		if (currentState == State.WrestlePlayer) WrestlePlayerPhysics();
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void StateMachine()
	{
		switch (currentState)
		{
			case State.Spawn: StateSpawn(); break;
			case State.Dive: StateDive(); break;
			case State.WrestlePlayer: StateWrestlePlayer(); break;
		}
		stateStart = false;
	}

	// A fresh spawn finds its ceiling once, then idles.
	private void StateSpawn()
	{
		if (stateStart)
		{
			stateTimer = 1f;
			if (firstSpawn) FindLevelPointAndCreateCeilingRoamPoints();
		}
		stateTimer -= Time.deltaTime;
		if (stateTimer <= 0f) StateSet(State.Idle);
	}

	[MethodImpl(MethodImplOptions.NoInlining)] private void StateDive() { }

	// The wrestle ends when its time runs out.
	[MethodImpl(MethodImplOptions.NoInlining)]
	private void StateWrestlePlayer()
	{
		if (stateStart) stateTimer = stateTimerMax;
		stateTimer -= Time.deltaTime;
		if (stateTimer <= 0f) { grabbedPlayer = null; StateSet(State.Idle); }
	}

	[MethodImpl(MethodImplOptions.NoInlining)] private void WrestlePlayerPhysics() { }

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void UpdateEvilEyesTimer()
	{
		if (evilEyesOverrideTimer > 0f) evilEyesOverrideTimer -= Time.deltaTime;
		if (evilEyesTimer > 0f) evilEyesTimer -= Time.deltaTime;
		isEvilMode = evilEyesTimer > 0f || evilEyesOverrideTimer > 0f;
	}

	public void OverrideEvilEyes(float _time) { evilEyesOverrideTimer = _time; }

	public void StateSet(State _state)
	{
		currentState = _state;
		stateStart = true;
		stateTimer = 0f;
	}

	private void SetTarget(PlayerAvatar _player) { targetPlayer = _player; }

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void OnSpawn() { firstSpawn = true; StateSet(State.Spawn); }

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void OnInvestigate() { }

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void FindLevelPointAndCreateCeilingRoamPoints()
	{
		currentLevelPointPosition = transform.position;
		if (FindHighestCeilingPoint())
		{
			CreateRoamPoints(ceilingPoint);
			ceilingRoamPoints.Clear();
			ceilingRoamPoints.Add(ceilingPoint);
			ceilingRoamPoints.AddRange(roamPoints);
		}
		firstSpawn = false;
	}

	// The ceiling is the first surface straight above the level point.
	private bool FindHighestCeilingPoint()
	{
		if (!Physics.Raycast(currentLevelPointPosition, Vector3.up, out RaycastHit hit, 30f)) return false;
		ceilingPoint = hit.point;
		return true;
	}

	private void CreateRoamPoints(Vector3 _center)
	{
		roamPoints.Clear();
		for (int i = 0; i < 4; i++)
		{
			float angle = i * Mathf.PI * 0.5f;
			roamPoints.Add(_center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 3f);
		}
	}
}

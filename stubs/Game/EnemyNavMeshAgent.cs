// Stand-in for the game's EnemyNavMeshAgent component (the game is not available here): the enemy's
// pathing. It keeps the destination, its normal speed and timed overrides, stops and disables, and hands
// the destination, path resets and warps to the engine's agent, which walks.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AI;

public class EnemyNavMeshAgent : MonoBehaviour
{
	internal NavMeshAgent Agent;
	internal Vector3 AgentVelocity;
	internal Vector3 Destination;
	internal bool HasPath;
	internal float DefaultSpeed;
	internal float DefaultAcceleration;
	internal float OverrideTimer;
	internal float StopTimer;
	internal float DisableTimer;

	void Awake()
	{
		Agent = GetComponent<NavMeshAgent>();
		if (Agent == null) Agent = gameObject.AddComponent<NavMeshAgent>();
		DefaultSpeed = Agent.speed;
		DefaultAcceleration = Agent.acceleration;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	void Update()
	{
		AgentVelocity = Agent.velocity;
		if (StopTimer > 0f) StopTimer -= Time.deltaTime;
		if (DisableTimer > 0f)
		{
			DisableTimer -= Time.deltaTime;
			if (DisableTimer <= 0f) Enable();
		}
		if (OverrideTimer > 0f)
		{
			OverrideTimer -= Time.deltaTime;
			if (OverrideTimer <= 0f)
			{
				Agent.speed = DefaultSpeed;
				Agent.acceleration = DefaultAcceleration;
			}
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void OverrideAgent(float speed, float acceleration, float time)
	{
		Agent.speed = speed;
		Agent.acceleration = acceleration;
		OverrideTimer = time;
	}

	public void SetDestination(Vector3 position)
	{
		if (StopTimer > 0f || DisableTimer > 0f) return;
		Destination = position;
		HasPath = Agent.SetDestination(position);
	}

	public void ResetPath()
	{
		HasPath = false;
		Agent.ResetPath();
	}

	public void Stop(float time)
	{
		StopTimer = time;
		ResetPath();
	}

	public void Disable(float time)
	{
		DisableTimer = time;
		ResetPath();
		Agent.enabled = false;
	}

	public void Enable()
	{
		DisableTimer = 0f;
		Agent.enabled = true;
	}

	public void Warp(Vector3 position, bool force = false)
	{
		if (DisableTimer > 0f && !force) return;
		Agent.Warp(position);
		ResetPath();
	}
}

// Stand-in for the game's EnemyBombThrowerHead (the game is not available here): the thrown head,
// which goes through its states (Spawn is the launch) and explodes.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class EnemyBombThrowerHead : MonoBehaviour
{
	public enum State { Disabled, Spawn, Develop, Chase, Explode }

	public EnemyBombThrower controller;

	internal State currentState;
	internal float stateTimer;
	internal bool stateImpulse;

	void Update()
	{
		if (stateTimer > 0f) stateTimer -= Time.deltaTime;
		if (currentState == State.Spawn) StateSpawn();
	}

	public void UpdateState(State _state)
	{
		if (currentState == _state) return;
		currentState = _state;
		stateImpulse = true;
		stateTimer = 0f;
	}

	// Launched from the body's head spawn point, where it stays for its short spawn time; then it develops.
	[MethodImpl(MethodImplOptions.NoInlining)]
	void StateSpawn()
	{
		if (stateImpulse) { stateImpulse = false; stateTimer = 0.5f; }
		if (controller != null && controller.headSpawnTransform != null) transform.position = controller.headSpawnTransform.position;
		if (stateTimer <= 0f) UpdateState(State.Develop);
	}

	[PunRPC]
	void ExplodeRPC(PhotonMessageInfo _info)
	{
		UpdateState(State.Disabled);
	}
}

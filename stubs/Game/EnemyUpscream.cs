// Stand-in for the game's EnemyUpscream (the upscream enemy's controller; the game is not available here):
// keeps its state and target; Update runs the state method of the current state, whose plain bodies do nothing
// more, so the mod's patches on them run; the target RPC does what its name says.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class EnemyUpscream : MonoBehaviour
{
	public enum State { Spawn, Idle, IdleBreak, Roam, Investigate, GoToPlayer, Attack, Leave, Stun }

	public State currentState = State.Spawn;
	public EnemyUpscreamAnim upscreamAnim;
	internal Enemy enemy;
	private PlayerAvatar targetPlayer;
	private float stateTimer;
	private bool stateImpulse;

	private void Awake()
	{
		enemy = GetComponent<Enemy>();
		if (upscreamAnim == null) upscreamAnim = GetComponentInChildren<EnemyUpscreamAnim>(true);
	}

	private void Update()
	{
		switch (currentState)
		{
			case State.Spawn:
				// A fresh spawn rests a moment, then idles.
				if (stateImpulse) { stateImpulse = false; stateTimer = 1f; }
				stateTimer -= Time.deltaTime;
				if (stateTimer <= 0f) UpdateState(State.Idle);
				break;
			case State.Idle: StateIdle(); break;
			case State.IdleBreak: StateIdleBreak(); break;
			case State.Roam: StateRoam(); break;
			case State.Investigate: StateInvestigate(); break;
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void StateIdle() { IdleBreakLogic(); }

	[MethodImpl(MethodImplOptions.NoInlining)] public void StateIdleBreak() { }
	[MethodImpl(MethodImplOptions.NoInlining)] public void StateRoam() { }
	[MethodImpl(MethodImplOptions.NoInlining)] public void StateInvestigate() { }
	[MethodImpl(MethodImplOptions.NoInlining)] private void IdleBreakLogic() { }
	[MethodImpl(MethodImplOptions.NoInlining)] public void OnInvestigate() { }
	[MethodImpl(MethodImplOptions.NoInlining)] public void OnVision() { }

	private void UpdateState(State _state)
	{
		currentState = _state;
		stateImpulse = true;
		stateTimer = 0f;
	}

	public void OnSpawn() { UpdateState(State.Spawn); }

	[PunRPC]
	private void TargetPlayerRPC(int _playerID)
	{
		if (GameDirector.instance == null) return;
		foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
			if (player != null && player.photonView != null && player.photonView.ViewID == _playerID) targetPlayer = player;
	}
}

// Stand-in for the game's EnemyRobe (the robe enemy's controller; the game is not available here): keeps its
// state, target, destination and chase timers; state changes and the target RPC do what their names say.
using Photon.Pun;
using UnityEngine;

public class EnemyRobe : MonoBehaviour
{
	public enum State
	{
		Spawn, Idle, Roam, Investigate, TargetPlayer, LookUnderStart, LookUnder, LookUnderAttack, SeekPlayer,
		Chase, ChaseFar, Attack, AttackMulti, RunToHide, RunToHideFar, RunToHideImmobilized
	}

	public State currentState = State.Spawn;
	public EnemyRobeAnim robeAnim;
	internal Enemy enemy;
	private PlayerAvatar targetPlayer;
	private Vector3 agentDestination;
	private float chaseTimer;
	private float chaseTime;
	private float stateTimer;
	private bool stateImpulse;

	private void Awake()
	{
		enemy = GetComponent<Enemy>();
		if (robeAnim == null) robeAnim = GetComponentInChildren<EnemyRobeAnim>(true);
	}

	private void Update()
	{
		// A fresh spawn rests a moment, then idles.
		if (currentState != State.Spawn) return;
		if (stateImpulse) { stateImpulse = false; stateTimer = 1f; }
		stateTimer -= Time.deltaTime;
		if (stateTimer <= 0f) UpdateState(State.Idle);
	}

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

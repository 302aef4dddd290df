// Stand-in for the game's EnemyBangDirector (the game is not available here): steers a pack of
// EnemyBang. Each unit joins with SetupSingle (its index in units and destinations); a sighting
// sets the pack on that player.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnemyBangDirector : MonoBehaviour
{
	public enum State { Idle, Investigate, AttackSet, AttackPlayer }

	public static EnemyBangDirector instance;

	public List<EnemyBang> units = new List<EnemyBang>();

	internal List<Vector3> destinations = new List<Vector3>();
	internal State currentState;
	internal PlayerAvatar playerTarget;
	internal Vector3 investigatePoint;

	void Awake()
	{
		instance = this;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void SetupSingle(EnemyBang _unit)
	{
		if (units.Contains(_unit)) return;
		units.Add(_unit);
		destinations.Add(_unit.transform.position);
		_unit.directorIndex = units.Count - 1;
	}

	internal void Investigate(Vector3 _position)
	{
		if (currentState == State.AttackSet || currentState == State.AttackPlayer) return;
		investigatePoint = _position;
		currentState = State.Investigate;
	}

	internal void SetTarget(PlayerAvatar _player)
	{
		if (_player == null) return;
		playerTarget = _player;
		currentState = currentState == State.AttackPlayer ? State.AttackPlayer : State.AttackSet;
	}
}

// Stand-in for the game's EnemyGnomeDirector (the game is not available here): steers a pack of
// EnemyGnome. Each gnome joins with SetupSingle (its index in gnomes and destinations); a sighting
// sets the pack on that player.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnemyGnomeDirector : MonoBehaviour
{
	public enum State { Idle, Investigate, AttackSet, AttackPlayer }

	public static EnemyGnomeDirector instance;

	public List<EnemyGnome> gnomes = new List<EnemyGnome>();

	internal List<Vector3> destinations = new List<Vector3>();
	internal State currentState;
	internal PlayerAvatar playerTarget;
	internal Vector3 investigatePoint;

	void Awake()
	{
		instance = this;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	internal void SetupSingle(EnemyGnome _gnome)
	{
		if (gnomes.Contains(_gnome)) return;
		gnomes.Add(_gnome);
		destinations.Add(_gnome.transform.position);
		_gnome.directorIndex = gnomes.Count - 1;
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

// Stand-in for the game's EnemySlowMouthAttached (the slow mouth's jaw riding on a player; the game is not
// available here): keeps its owner, its player and its state.
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnemySlowMouthAttached : MonoBehaviour
{
	public enum State { Attached, Puking }

	public State currentState;
	private EnemySlowMouth enemySlowMouth;
	private PlayerAvatar playerTarget;

	internal void Setup(EnemySlowMouth _enemySlowMouth, PlayerAvatar _player)
	{
		enemySlowMouth = _enemySlowMouth;
		playerTarget = _player;
		StateSet(State.Attached);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void StateSet(State newState) { currentState = newState; }
}

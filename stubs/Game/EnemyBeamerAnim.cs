// Stand-in for the game's animation part of EnemyBeamer (the game is not available here): its
// sounds.
using UnityEngine;

public class EnemyBeamerAnim : MonoBehaviour
{
	public Sound soundAttackIntro = new Sound();
	public Sound soundMeleeTell = new Sound();
	public Sound soundMeleeKick = new Sound();
}

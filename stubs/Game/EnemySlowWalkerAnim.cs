// Stand-in for the game's EnemySlowWalkerAnim (the slow walker enemy's animation part; the game is not
// available here): holds its attack and the sounds the mod borrows; the animation-event methods play their
// sound.
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnemySlowWalkerAnim : MonoBehaviour
{
	public EnemySlowWalker controller;
	public SlowWalkerAttack slowWalkerAttack;
	public Sound sfxJump = new Sound();
	public Sound sfxLand = new Sound();
	public Sound sfxFootstepBig = new Sound();
	public Sound sfxNoticeVoice = new Sound();
	public Sound sfxAttackImpact = new Sound();

	private void Awake()
	{
		if (controller == null) controller = GetComponentInParent<EnemySlowWalker>();
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void AttackStart() { }

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void SfxJump() { sfxJump?.Play(transform.position); }

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void SfxLand() { sfxLand?.Play(transform.position); }

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void SfxAttackImpact() { sfxAttackImpact?.Play(transform.position); }
}

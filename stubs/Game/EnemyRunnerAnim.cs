// Stand-in for the game's EnemyRunnerAnim (the runner enemy's animation part; the game is not available here):
// holds its Animator and the sounds the mod borrows; the animation-event sound methods play their sound.
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnemyRunnerAnim : MonoBehaviour
{
	public EnemyRunner controller;
	private Animator animator;
	public Sound sfxMoveShort = new Sound();
	public Sound sfxAttackGrunt = new Sound();
	public Sound sfxAttackSlash = new Sound();
	public Sound sfxFootstepFast = new Sound();
	public Sound sfxFootstepSlow = new Sound();
	public Sound sfxHurt = new Sound();

	private void Awake()
	{
		animator = GetComponent<Animator>();
		if (controller == null) controller = GetComponentInParent<EnemyRunner>();
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void Update() { }

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void SfxAttackSlash() { sfxAttackSlash?.Play(transform.position); }

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void SfxAttackGrunt() { sfxAttackGrunt?.Play(transform.position); }
}

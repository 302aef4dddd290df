// Stand-in for the game's EnemyUpscreamAnim (the upscream enemy's animation part; the game is not available
// here): holds its controller and the sounds the mod borrows; the attack animation event has a plain empty body.
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnemyUpscreamAnim : MonoBehaviour
{
	public EnemyUpscream controller;
	public Sound sfxIdleBreak = new Sound();
	public Sound jumpSound = new Sound();
	public Sound landSound = new Sound();

	private void Awake()
	{
		if (controller == null) controller = GetComponentInParent<EnemyUpscream>();
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void AttackImpulse() { }
}

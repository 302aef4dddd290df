// Stand-in for the game's EnemyCeilingEyeAnim component (the game is not available here): the eye's
// animator, teleport particles and sounds; the staring and twitching loops play while the eye holds
// a target.
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnemyCeilingEyeAnim : MonoBehaviour
{
	public EnemyCeilingEye controller;
	public ParticleSystem TeleportParticles;
	public Sound sfxSpawn = new Sound();
	public Sound sfxDespawn = new Sound();
	public Sound sfxBlink = new Sound();
	public Sound sfxLaserBuildup = new Sound();
	public Sound sfxLaserBeam = new Sound();
	public Sound sfxStareLoop = new Sound();
	public Sound sfxTwitchLoop = new Sound();

	internal Animator animator;

	void Awake()
	{
		animator = GetComponent<Animator>();
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	void Update()
	{
		SfxStaringLoop();
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	void SfxStaringLoop()
	{
		bool staring = controller != null && controller.currentState == EnemyCeilingEye.State.HasTarget;
		sfxStareLoop?.PlayLoop(staring, 2f, 2f, 1f, 1f);
		sfxTwitchLoop?.PlayLoop(staring, 2f, 2f, 1f, 1f);
	}

	public void SfxLaserBuildup() { sfxLaserBuildup?.Play(transform.position); }

	public void SfxLaserBeam() { sfxLaserBeam?.Play(transform.position); }
}

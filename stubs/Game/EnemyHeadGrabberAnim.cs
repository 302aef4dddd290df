// Stand-in for the game's EnemyHeadGrabberAnim component (the game is not available here): the head
// grabber's animator and sounds; its animation events play the footstep, noise and move sounds.
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnemyHeadGrabberAnim : MonoBehaviour
{
	public EnemyHeadGrabber controller;
	public Transform lookAtParentTransform;
	public Sound soundFootstepLight = new Sound();
	public Sound soundFootstepMedium = new Sound();
	public Sound soundFootstepHeavy = new Sound();
	public Sound soundNoiseShort = new Sound();
	public Sound soundNoiseLong = new Sound();
	public Sound soundMoveShort = new Sound();
	public Sound soundMoveLong = new Sound();
	public Sound soundAttackSwipe = new Sound();
	public Sound soundDropkickTell = new Sound();
	public Sound soundDropkickHit = new Sound();
	public Sound soundGrabHead = new Sound();
	public Sound soundReleaseHeadStart = new Sound();
	public Sound soundReleaseHeadEnd = new Sound();
	public Sound soundTeleportOut = new Sound();

	internal Animator animator;

	void Awake()
	{
		animator = GetComponent<Animator>();
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void EventFootstepLeftLight() { soundFootstepLight?.Play(transform.position); }

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void EventFootstepRightLight() { soundFootstepLight?.Play(transform.position); }

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void EventFootstepLeftMedium() { soundFootstepMedium?.Play(transform.position); }

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void EventFootstepRightMedium() { soundFootstepMedium?.Play(transform.position); }

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void EventFootstepLeftHeavy() { soundFootstepHeavy?.Play(transform.position); }

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void EventFootstepRightHeavy() { soundFootstepHeavy?.Play(transform.position); }

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void EventNoiseShort() { soundNoiseShort?.Play(transform.position); }

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void EventNoiseLong() { soundNoiseLong?.Play(transform.position); }

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void EventMoveShort() { soundMoveShort?.Play(transform.position); }

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void EventMoveLong() { soundMoveLong?.Play(transform.position); }
}

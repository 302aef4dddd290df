// Stand-in for the game's FloaterAttackLogic (the game is not available here): the floater's lift attack;
// its state, range and what it holds up (read by name).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class FloaterAttackLogic : MonoBehaviour
{
	public enum FloaterAttackState { Idle, GoToTarget, GoToPlayerLock, FixedPosition, Rotating }

	public EnemyFloater controller;

	private FloaterAttackState state;
	private float range = 4f;
	private List<PlayerAvatar> capturedPlayerAvatars = new List<PlayerAvatar>();
	private List<PhysGrabObject> capturedPhysGrabObjects = new List<PhysGrabObject>();

	private void Update() { StateMachine(); }

	// Lets go of what is captured once the attack is idle.
	[MethodImpl(MethodImplOptions.NoInlining)]
	private void StateMachine()
	{
		capturedPlayerAvatars.RemoveAll(player => player == null);
		capturedPhysGrabObjects.RemoveAll(obj => obj == null);
		if (state == FloaterAttackState.Idle)
		{
			capturedPlayerAvatars.Clear();
			capturedPhysGrabObjects.Clear();
		}
	}

	// Holds what is captured up against gravity.
	[MethodImpl(MethodImplOptions.NoInlining)]
	private void FixedUpdate()
	{
		if (state == FloaterAttackState.Idle) return;
		foreach (PhysGrabObject obj in capturedPhysGrabObjects)
			if (obj != null && obj.rb != null) obj.OverrideZeroGravity(0.1f);
	}
}

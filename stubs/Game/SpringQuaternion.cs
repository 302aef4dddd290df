// Stand-in for the game's SpringQuaternion (the game is not available here): the state of a damped
// rotation spring, stepped by SemiFunc.SpringQuaternionGet.
using UnityEngine;

public class SpringQuaternion
{
	public float speed = 15f;
	public float damping = 0.5f;

	internal bool setup;
	internal Quaternion lastRotation = Quaternion.identity;
	internal Vector3 springVelocity;
}

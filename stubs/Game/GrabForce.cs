// Stand-in for the game's GrabForce asset (the game is not available here): how strongly something must be
// pulled to be grabbed.
using UnityEngine;

public class GrabForce : ScriptableObject
{
	public float amount;
}

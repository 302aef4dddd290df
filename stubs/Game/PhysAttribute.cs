// Stand-in for the game's PhysAttribute asset (the game is not available here): a physics object's preset.
using UnityEngine;

public class PhysAttribute : ScriptableObject
{
	public float mass = 1f;
}

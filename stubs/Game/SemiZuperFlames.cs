// Stand-in for the game's SemiZuperFlames (the game is not available here): a flame jet; whether it burns
// (read by name).
using System.Runtime.CompilerServices;
using UnityEngine;

public class SemiZuperFlames : MonoBehaviour
{
	private bool flamesActive;

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void Update() { }
}

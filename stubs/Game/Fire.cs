// Stand-in for the game's Fire (the game is not available here): an open fire and its light.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Fire : MonoBehaviour
{
	public PropLight propLight;

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void Update() { }
}

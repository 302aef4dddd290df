// Stand-in for the game's EnemyDuckAnim component (the game is not available here): the duck's
// sounds; Quack plays its quack.
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnemyDuckAnim : MonoBehaviour
{
	public EnemyDuck controller;
	public Sound quackSound = new Sound();
	public Sound transformSound = new Sound();

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void Quack()
	{
		quackSound?.Play(transform.position);
	}
}

// Stand-in for the game's EnemySpinnyAnim (the roulette wheel enemy's animation part; the game is not
// available here): holds the tongue pivot and the sounds the mod borrows; Update runs the tongue and wheel
// light steps, whose plain bodies draw nothing here.
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnemySpinnyAnim : MonoBehaviour
{
	public EnemySpinny enemySpinny;
	public Transform tonguePivot;
	public Sound jingleWhite = new Sound();
	public Sound tickSound = new Sound();
	public Sound tongueHitSound = new Sound();

	private void Awake()
	{
		if (enemySpinny == null) enemySpinny = GetComponentInParent<EnemySpinny>();
		if (tonguePivot == null)
		{
			tonguePivot = new GameObject("Tongue Pivot").transform;
			tonguePivot.SetParent(transform, false);
		}
	}

	private void Update()
	{
		if (enemySpinny == null || !enemySpinny.RouletteGoingOn()) return;
		AnimateTongue();
		LightUpWheel();
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void AnimateTongue() { }

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void LightUpWheel() { }
}

// Stand-in for the game's ItemMeleeWhip (the game is not available here): the whip; its tentacle and
// sounds.
using UnityEngine;

public class ItemMeleeWhip : MonoBehaviour
{
	public SemiTentacle whip;
	public Sound soundCast;
	public Sound soundCatch;
	public Sound soundCrack;
	public Sound soundFling;
	public Sound soundHoldLoop;
	public Sound soundMove;
	public Sound soundRetract;
}

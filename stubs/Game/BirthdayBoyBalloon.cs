// Stand-in for the class of another enemy mod, BirthdayBoyBalloon (that mod is not available here): one of
// the birthday boy's balloons; popped by whoever touches it.
using System.Runtime.CompilerServices;
using UnityEngine;

public class BirthdayBoyBalloon : MonoBehaviour
{
	public int balloonIndex;
	public bool popped;
	public PlayerAvatar popper;

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void OnTriggerEnter(Collider _other)
	{
		if (popped || _other == null) return;
		PlayerAvatar player = _other.GetComponentInParent<PlayerAvatar>();
		if (player == null) return;
		popped = true;
		popper = player;
	}
}

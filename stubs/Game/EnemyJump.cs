// Stand-in for the game's EnemyJump component (the game is not available here): whether the enemy
// is in a jump, and of which kind.
using UnityEngine;

public class EnemyJump : MonoBehaviour
{
	public enum Type { Instant, TowardsTarget }

	internal bool jumping;
	internal Type jumpType;

	public void JumpingSet(bool _jumping, Type _type)
	{
		jumping = _jumping;
		jumpType = _type;
	}
}

// Stand-in for the game's PlayerHealth (the game is not available here): a player's hit points; Hurt lowers
// them and the avatar dies at zero.
using System.Runtime.CompilerServices;
using UnityEngine;

public class PlayerHealth : MonoBehaviour
{
	private int health = 100;
	private Material healthMaterial;
	private Gradient healthMaterialColor = new Gradient();
	private PlayerAvatar playerAvatar;

	private void Awake() { playerAvatar = GetComponent<PlayerAvatar>(); }

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void Hurt(int damage, bool savingGrace, int enemyIndex = -1, bool hurtOther = false)
	{
		if (damage <= 0 || health <= 0) return;
		health = Mathf.Max(0, health - damage);
		if (health == 0 && playerAvatar != null) playerAvatar.PlayerDeath(enemyIndex);
	}

	// Hurts this player from another client; with one local player it is the same hurt.
	public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex = -1, bool hurtOther = false)
	{
		Hurt(damage, savingGrace, enemyIndex, hurtOther);
	}

}

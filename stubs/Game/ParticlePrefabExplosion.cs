// Stand-in for the game's ParticlePrefabExplosion (the game is not available here): one explosion; its
// hurt volume takes the explosion's size and damage, then it is gone.
using UnityEngine;

public class ParticlePrefabExplosion : MonoBehaviour
{
	public HurtCollider HurtCollider;
	public Light light;
	public ParticleSystem particleFire;
	public ParticleSystem particleSmoke;
	public bool onlyParticleEffect;

	internal float explosionSize = 1f;
	internal int explosionDamage;
	internal int explosionDamageEnemy;
	internal float forceMultiplier = 1f;

	private void Start()
	{
		if (HurtCollider != null)
		{
			HurtCollider.gameObject.SetActive(!onlyParticleEffect);
			HurtCollider.transform.localScale = Vector3.one * explosionSize;
			HurtCollider.playerDamage = explosionDamage;
			HurtCollider.enemyDamage = explosionDamageEnemy;
			HurtCollider.enemyHitForce *= forceMultiplier;
		}
		Destroy(gameObject, 3f);
	}
}

// Stand-in for the game's ParticlePrefabExplosion (the game is not available here): one explosion; its
// hurt volume takes the explosion's size and damage, hurts once, then it is gone.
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

	private float hurtTimer;

	// The hurt volume (inactive in the prefab) is switched on only once it has the explosion's size and damage,
	// and hurts for the blast's moment; the effect itself lingers a while.
	private void Start()
	{
		if (HurtCollider != null)
		{
			HurtCollider.transform.localScale = Vector3.one * explosionSize;
			HurtCollider.playerDamage = explosionDamage;
			HurtCollider.enemyDamage = explosionDamageEnemy;
			HurtCollider.enemyHitForce *= forceMultiplier;
			HurtCollider.gameObject.SetActive(!onlyParticleEffect);
			hurtTimer = 0.1f;
		}
		Destroy(gameObject, 3f);
	}

	private void Update()
	{
		if (hurtTimer > 0f && (hurtTimer -= Time.deltaTime) <= 0f && HurtCollider != null) HurtCollider.gameObject.SetActive(false);
	}
}

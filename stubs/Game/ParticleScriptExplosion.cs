// Stand-in for the game's ParticleScriptExplosion (the game is not available here): spawns explosions from
// its prefab with a size, damage and force.
using System.Runtime.CompilerServices;
using UnityEngine;

public class ParticleScriptExplosion : MonoBehaviour
{
	public ExplosionPreset explosionPreset;

	private GameObject explosionPrefab;

	[MethodImpl(MethodImplOptions.NoInlining)]
	public ParticlePrefabExplosion Spawn(Vector3 position, float size, int damage, int enemyDamage, float forceMulti = 1f, bool onlyParticleEffect = false, bool disableSound = false, float shakeMultiplier = 1f, float hurtDelay = 0f)
	{
		if (explosionPrefab == null) return null;
		GameObject go = Instantiate(explosionPrefab, position, Quaternion.identity);
		ParticlePrefabExplosion explosion = go.GetComponent<ParticlePrefabExplosion>();
		if (explosion == null) return null;
		explosion.explosionSize = size;
		explosion.explosionDamage = damage;
		explosion.explosionDamageEnemy = enemyDamage;
		explosion.forceMultiplier = forceMulti;
		explosion.onlyParticleEffect = onlyParticleEffect;
		if (!disableSound) PlayExplosionSoundMedium(position);
		return explosion;
	}

	public void PlayExplosionSoundMedium(Vector3 position)
	{
		if (explosionPreset != null && explosionPreset.explosionSoundMedium != null) explosionPreset.explosionSoundMedium.Play(position);
	}
}

// Stand-in for the game's EnemyHealth component (the game is not available here): an enemy's hit
// points. Hurt lowers them (less while a damage resistance is set) and calls Death at zero; OnSpawn
// fills them again for a new life.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Events;

public class EnemyHealth : MonoBehaviour
{
	public int health = 100;
	public bool spawnValuable = true;
	public bool impactHurt = true;
	public bool objectHurt = true;
	public float objectHurtMultiplier = 1f;
	public float deathFreezeTime = 0.1f;
	public UnityEvent onHurt = new UnityEvent();
	public UnityEvent onDeathStart = new UnityEvent();

	internal int healthCurrent = 100;
	internal bool dead;
	internal bool deadImpulse;
	internal int spawnValuableMax = 1;
	internal int spawnValuableCurrent;
	internal float damageResistance;
	internal float overrideDamageResistanceTimer;
	internal float objectHurtDisableTimer;
	internal float nonStunHurtOverrideTimer;
	internal int impactLightDamage = 10, impactMediumDamage = 20, impactHeavyDamage = 30;

	Enemy enemy;
	PhotonView photonView;

	void Awake()
	{
		enemy = GetComponent<Enemy>();
		photonView = GetComponent<PhotonView>();
		healthCurrent = health;
	}

	void Update()
	{
		if (overrideDamageResistanceTimer > 0f)
		{
			overrideDamageResistanceTimer -= Time.deltaTime;
			if (overrideDamageResistanceTimer <= 0f) damageResistance = 0f;
		}
		if (objectHurtDisableTimer > 0f) objectHurtDisableTimer -= Time.deltaTime;
		if (nonStunHurtOverrideTimer > 0f) nonStunHurtOverrideTimer -= Time.deltaTime;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void OnSpawn()
	{
		healthCurrent = health;
		dead = false;
		deadImpulse = false;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void Hurt(int _damage, Vector3 _hurtDirection)
	{
		if (dead) return;
		if (overrideDamageResistanceTimer > 0f) _damage = Mathf.RoundToInt(_damage * (1f - damageResistance));
		if (_damage <= 0) return;
		if (SemiFunc.IsMultiplayer()) photonView.RPC("HurtRPC", RpcTarget.All, _damage, _hurtDirection);
		else HurtRPC(_damage, _hurtDirection, default);
	}

	[PunRPC]
	void HurtRPC(int _damage, Vector3 _hurtDirection, PhotonMessageInfo _info)
	{
		healthCurrent -= _damage;
		onHurt.Invoke();
		if (enemy != null) enemy.Send("OnHurt");
		if (healthCurrent <= 0 && SemiFunc.IsMasterClientOrSingleplayer()) Death(_hurtDirection);
	}

	public void Heal(int _healAmount)
	{
		if (dead) return;
		healthCurrent = Mathf.Min(health, healthCurrent + _healAmount);
	}

	public void OverrideDamageResistance(float _resistance, float _time)
	{
		damageResistance = _resistance;
		overrideDamageResistanceTimer = _time;
	}

	public void ObjectHurtDisable(float _time) { objectHurtDisableTimer = _time; }

	public void NonStunHurtOverride(float _time) { nonStunHurtOverrideTimer = _time; }

	// Hits from being thrown around; they hurt only while impactHurt is on.
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void LightImpact() { if (impactHurt) Hurt(impactLightDamage, Vector3.zero); }
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void MediumImpact() { if (impactHurt) Hurt(impactMediumDamage, Vector3.zero); }
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void HeavyImpact() { if (impactHurt) Hurt(impactHeavyDamage, Vector3.zero); }

	// Master only: every client runs DeathRPC, then the parent despawns the body.
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void Death(Vector3 _deathDirection)
	{
		if (SemiFunc.IsMultiplayer()) photonView.RPC("DeathRPC", RpcTarget.All, _deathDirection);
		else DeathRPC(_deathDirection, default);
		if (enemy != null && enemy.EnemyParent != null) enemy.EnemyParent.Despawn();
	}

	[PunRPC]
	void DeathRPC(Vector3 _deathDirection, PhotonMessageInfo _info)
	{
		healthCurrent = 0;
		deadImpulse = true;
		dead = true;
		onDeathStart.Invoke();
		if (enemy != null) enemy.Send("OnDeath");
	}
}

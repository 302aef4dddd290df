// Stand-in for the game's HurtCollider (the game is not available here): a volume that hurts players,
// enemies and physics objects it touches, each with its own damage, cooldown and stun/tumble settings.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HurtCollider : MonoBehaviour
{
	public enum HitType { Player, PhysObject, Enemy, Prop }

	public Enemy enemyHost;
	public bool deathPit;
	public List<PhysGrabObject> ignoreObjects = new List<PhysGrabObject>();

	public bool playerLogic = true;
	public bool playerKill;
	public int playerDamage = 10;
	public float playerDamageCooldown = 0.25f;
	public bool playerRayCast;
	public float playerStunTime;
	public float playerTumbleTime;
	public int playerTumbleForce;
	public int playerTumbleImpactHurtDamage;
	public float playerTumbleImpactHurtTime;

	public bool enemyLogic = true;
	public bool enemyKill;
	public int enemyDamage = 10;
	public float enemyDamageCooldown = 0.25f;
	public bool enemyRayCast;
	public bool enemyStun;
	private float enemyStunTime = 2f;
	public float enemyHitForce;

	public bool physLogic = true;
	public float physDamageCooldown = 0.25f;
	public bool physReleaseGrab;

	private Collider Collider;
	private bool ignoreLocalPlayer;
	private PhysGrabObject parentPhysGrabObject;
	private PlayerAvatar playerCausingHurt;
	private PlayerAvatar playerCausingHurtOverride;
	private Enemy onImpactEnemyEnemy;
	// What was hit, with the time it may be hit again.
	private readonly Dictionary<GameObject, float> hits = new Dictionary<GameObject, float>();

	private void Awake()
	{
		Collider = GetComponent<Collider>();
		parentPhysGrabObject = GetComponentInParent<PhysGrabObject>();
	}

	private void OnEnable() { StartCoroutine(ColliderCheck()); }

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void Update()
	{
		List<GameObject> expired = null;
		foreach (KeyValuePair<GameObject, float> hit in hits)
			if (hit.Key == null || hit.Value <= Time.time) (expired ??= new List<GameObject>()).Add(hit.Key);
		if (expired != null) foreach (GameObject key in expired) hits.Remove(key);
	}

	// Each frame, hurts what overlaps the collider.
	private IEnumerator ColliderCheck()
	{
		while (true)
		{
			// A switched-off hurt collider hurts nothing.
			if (enabled && Collider != null && Collider.enabled)
			{
				foreach (Collider other in Overlapping())
				{
					if (other == null || other == Collider) continue;
					PlayerAvatar player = other.GetComponentInParent<PlayerAvatar>();
					Enemy enemy = other.GetComponentInParent<EnemyParent>()?.GetComponentInChildren<Enemy>(true);
					if (player != null) PlayerHurt(player);
					else if (enemy != null) EnemyHurt(enemy);
				}
			}
			yield return null;
		}
	}

	// What the collider's volume touches: a box as it is placed and turned, any other shape by its bounds.
	private Collider[] Overlapping()
	{
		if (Collider is BoxCollider box)
			return Physics.OverlapBox(transform.TransformPoint(box.center), Vector3.Scale(box.size, transform.lossyScale) * 0.5f, transform.rotation, -1, QueryTriggerInteraction.Collide);
		Bounds bounds = Collider.bounds;
		return Physics.OverlapBox(bounds.center, bounds.extents, Quaternion.identity, -1, QueryTriggerInteraction.Collide);
	}

	// True when the object may be hurt now; starts its cooldown.
	[MethodImpl(MethodImplOptions.NoInlining)]
	private bool CanHit(GameObject hitObject, float cooldown, bool raycast, Vector3 hitPosition, HitType hitType)
	{
		if (hitObject == null) return false;
		if (hits.TryGetValue(hitObject, out float until) && until > Time.time) return false;
		if (raycast && Collider != null)
		{
			Vector3 from = Collider.bounds.center, delta = hitPosition - from;
			if (delta.sqrMagnitude > 0.0001f && Physics.Raycast(from, delta.normalized, delta.magnitude, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore)) return false;
		}
		hits[hitObject] = Time.time + cooldown;
		return true;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void PlayerHurt(PlayerAvatar _player)
	{
		if (!playerLogic || _player == null) return;
		if (ignoreLocalPlayer && PlayerController.instance != null && PlayerController.instance.playerAvatarScript == _player) return;
		// A ray checks the line to the player's head, not to the feet on the floor.
		if (!CanHit(_player.gameObject, playerDamageCooldown, playerRayCast, _player.PlayerVisionTarget.VisionTransform.position, HitType.Player)) return;
		int enemyIndex = SemiFunc.EnemyGetIndex(enemyHost);
		if (_player.playerHealth != null)
		{
			if (playerKill) _player.playerHealth.Hurt(int.MaxValue / 2, false, enemyIndex);
			else if (playerDamage > 0) _player.playerHealth.Hurt(playerDamage, false, enemyIndex);
		}
		PlayerTumble tumble = _player.GetComponentInChildren<PlayerTumble>(true);
		if (tumble != null && playerTumbleTime > 0f)
		{
			tumble.TumbleRequest(true, false);
			tumble.TumbleOverrideTime(playerTumbleTime);
			if (playerStunTime > 0f) tumble.TumbleStunTime(playerStunTime);
			if (playerTumbleForce > 0) tumble.TumbleForce((_player.transform.position - transform.position).normalized * playerTumbleForce);
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private bool EnemyHurt(Enemy _enemy)
	{
		if (!enemyLogic || _enemy == null || _enemy == enemyHost) return false;
		if (!CanHit(_enemy.gameObject, enemyDamageCooldown, enemyRayCast, _enemy.transform.position, HitType.Enemy)) return false;
		onImpactEnemyEnemy = _enemy;
		Vector3 direction = (_enemy.transform.position - transform.position).normalized;
		EnemyHealth health = _enemy.GetComponent<EnemyHealth>();
		if (health != null)
		{
			if (enemyKill) health.Hurt(health.healthCurrent, direction);
			else if (enemyDamage > 0) health.Hurt(enemyDamage, direction);
		}
		if (enemyStun && _enemy.StateStunned != null) _enemy.StateStunned.Set(enemyStunTime);
		if (enemyHitForce > 0f && _enemy.Rigidbody != null)
			EnemyHurtRigidbody(_enemy.Rigidbody, _enemy.Rigidbody.GetComponent<PhysGrabObject>());
		return true;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void EnemyHurtRigidbody(EnemyRigidbody _enemyRigidbody, PhysGrabObject _physGrabObject)
	{
		if (_physGrabObject == null || _physGrabObject.rb == null) return;
		Vector3 direction = (_physGrabObject.centerPoint - transform.position).normalized;
		_physGrabObject.rb.AddForce(direction * enemyHitForce, ForceMode.Impulse);
	}
}

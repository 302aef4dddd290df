// Stand-in for the game's EnemyParent component (the game is not available here): the root of one
// enemy. Its setup hides the body, waits for the level and spawns the enemy (the master picks the place,
// then every client runs SpawnRPC); it counts its time alive and despawned, and on despawn drops the orb
// of a dead enemy.
using System.Collections;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class EnemyParent : MonoBehaviour
{
	public enum Difficulty { Difficulty1, Difficulty2, Difficulty3 }

	public string enemyName = "Enemy";
	public LocalizedAsset enemyNameLocalized;
	public Difficulty difficulty;
	public GameObject EnableObject;
	public PhotonView photonView;
	public float DespawnedTimer;

	internal Enemy Enemy;
	internal bool Spawned;
	internal bool SetupDone;
	internal float SpawnedTimer;
	internal float SpawnedTimerPauseTimer;
	internal float SpawnedTimeMin = 120f, SpawnedTimeMax = 300f;
	internal float DespawnedTimeMin = 60f, DespawnedTimeMax = 120f;

	void Awake()
	{
		if (photonView == null) photonView = GetComponent<PhotonView>();
		Enemy = GetComponentInChildren<Enemy>(true);
		if (EnableObject == null && Enemy != null) EnableObject = Enemy.gameObject;
	}

	void Start()
	{
		StartCoroutine(Setup());
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	IEnumerator Setup()
	{
		// The body, awake since the enemy was made, is hidden until it spawns.
		EnableObject.SetActive(false);
		while (LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated) yield return new WaitForSeconds(0.1f);
		if (EnemyDirector.instance != null && !EnemyDirector.instance.enemiesSpawned.Contains(this))
			EnemyDirector.instance.enemiesSpawned.Add(this);
		SetupDone = true;
		if (SemiFunc.IsMasterClientOrSingleplayer()) Spawn();
	}

	void Update()
	{
		if (!SetupDone || !SemiFunc.IsMasterClientOrSingleplayer()) return;
		if (Spawned)
		{
			if (SpawnedTimerPauseTimer > 0f) SpawnedTimerPauseTimer -= Time.deltaTime;
			else if (SpawnedTimer > 0f)
			{
				SpawnedTimer -= Time.deltaTime;
				if (SpawnedTimer <= 0f) Despawn();
			}
		}
		else if (DespawnedTimer > 0f)
		{
			DespawnedTimer -= Time.deltaTime;
			if (DespawnedTimer <= 0f) Spawn();
		}
	}

	// Master only: the place is chosen, then every client spawns the enemy there.
	void Spawn()
	{
		if (Enemy == null) return;
		if (!SemiFunc.EnemySpawn(Enemy))
		{
			DespawnedTimer = 1f;
			return;
		}
		SpawnedTimerSet(Random.Range(SpawnedTimeMin, SpawnedTimeMax));
		if (SemiFunc.IsMultiplayer()) photonView.RPC("SpawnRPC", RpcTarget.All);
		else SpawnRPC(default);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	[PunRPC]
	void SpawnRPC(PhotonMessageInfo _info)
	{
		Spawned = true;
		DespawnedTimer = 0f;
		EnableObject.SetActive(true);
		Enemy.Spawn();
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void SpawnedTimerSet(float _time)
	{
		SpawnedTimer = _time;
	}

	public void SpawnedTimerPause(float _time)
	{
		SpawnedTimerPauseTimer = _time;
	}

	public void DespawnedTimerSet(float _time, bool _min)
	{
		DespawnedTimer = _min ? Mathf.Min(DespawnedTimer, _time) : _time;
	}

	// Master only. A dead enemy leaves its orb (once per life, up to spawnValuableMax) where its
	// body stood.
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void Despawn()
	{
		if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
		Enemy.CurrentState = EnemyState.Despawn;
		DespawnedTimerSet(Random.Range(DespawnedTimeMin, DespawnedTimeMax), false);
		EnemyHealth health = Enemy.Health;
		if (health != null && health.dead && health.spawnValuable && health.spawnValuableCurrent < health.spawnValuableMax
			&& AssetManager.instance != null)
		{
			GameObject orb = difficulty == Difficulty.Difficulty3 ? AssetManager.instance.enemyValuableBig
				: difficulty == Difficulty.Difficulty2 ? AssetManager.instance.enemyValuableMedium
				: AssetManager.instance.enemyValuableSmall;
			Vector3 position = Enemy.CenterTransform.position;
			if (orb != null)
			{
				if (!SemiFunc.IsMultiplayer()) Object.Instantiate(orb, position, Quaternion.identity);
				else PhotonNetwork.InstantiateRoomObject("Valuables/" + orb.name, position, Quaternion.identity, 0, null);
			}
			health.spawnValuableCurrent++;
		}
		if (SemiFunc.IsMultiplayer()) photonView.RPC("DespawnRPC", RpcTarget.All);
		else DespawnRPC(default);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	[PunRPC]
	void DespawnRPC(PhotonMessageInfo _info)
	{
		Spawned = false;
		Enemy.CurrentState = EnemyState.Despawn;
		EnableObject.SetActive(false);
	}
}

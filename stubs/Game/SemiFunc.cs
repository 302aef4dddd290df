// Stand-in for the game's SemiFunc helpers (the game is not available here): each answers from the other
// stand-ins' state (the offline room, the level and its points, the enemy director) or does the plain
// math its name states.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public static class SemiFunc
{
	// The offline room holds only the local player, so a run with one player is single player here.
	public static bool IsMultiplayer() => PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom.Players.Count > 1;

	public static bool IsMasterClient() => PhotonNetwork.IsMasterClient;

	public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || IsMasterClient();

	public static bool MasterOnlyRPC(PhotonMessageInfo _info) => !IsMultiplayer() || _info.Sender == PhotonNetwork.MasterClient;

	public static bool RunIsLevel()
	{
		RunManager run = RunManager.instance;
		return run != null && run.levelCurrent != null && run.levelCurrent != run.levelShop && run.levelCurrent != run.levelLobbyMenu;
	}

	public static bool RunIsShop() => RunManager.instance != null && RunManager.instance.levelCurrent != null && RunManager.instance.levelCurrent == RunManager.instance.levelShop;

	public static bool RunIsLobbyMenu() => RunManager.instance != null && RunManager.instance.levelCurrent != null && RunManager.instance.levelCurrent == RunManager.instance.levelLobbyMenu;

	public static List<LevelPoint> LevelPointsGetAll()
	{
		LevelGenerator generator = LevelGenerator.Instance;
		return generator != null ? generator.LevelPathPoints : new List<LevelPoint>();
	}

	public static List<LevelPoint> LevelPointsGetInStartRoom()
	{
		var points = new List<LevelPoint>();
		foreach (LevelPoint point in LevelPointsGetAll())
			if (point != null && point.inStartRoom) points.Add(point);
		return points;
	}

	// A random level point whose distance from the position lies between the two bounds.
	public static LevelPoint LevelPointGet(Vector3 _position, float _minDistance, float _maxDistance)
	{
		var candidates = new List<LevelPoint>();
		foreach (LevelPoint point in LevelPointsGetAll())
		{
			if (point == null) continue;
			float distance = Vector3.Distance(_position, point.transform.position);
			if (distance >= _minDistance && distance <= _maxDistance) candidates.Add(point);
		}
		return candidates.Count > 0 ? candidates[Random.Range(0, candidates.Count)] : null;
	}

	// Places a spawning enemy at a level point outside the start room, away from the players.
	[MethodImpl(MethodImplOptions.NoInlining)]
	public static bool EnemySpawn(Enemy enemy)
	{
		var candidates = new List<LevelPoint>();
		foreach (LevelPoint point in LevelPointsGetAll())
		{
			if (point == null || point.inStartRoom || point.Truck) continue;
			bool nearPlayer = false;
			if (GameDirector.instance != null)
				foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
					if (player != null && Vector3.Distance(player.transform.position, point.transform.position) < 10f) nearPlayer = true;
			if (!nearPlayer) candidates.Add(point);
		}
		if (candidates.Count == 0) return false;
		enemy.EnemyTeleported(candidates[Random.Range(0, candidates.Count)].transform.position);
		return true;
	}

	// No start-of-level idle pause is kept here, so spawning enemies never wait.
	public static bool EnemySpawnIdlePause() => false;

	// Nothing in this stand-in orders enemies away (no extraction or truck leave is run).
	public static bool EnemyForceLeave(Enemy enemy) => false;

	[MethodImpl(MethodImplOptions.NoInlining)]
	public static int EnemyGetIndex(Enemy _enemy)
	{
		if (_enemy == null || EnemyDirector.instance == null) return -1;
		EnemyParent parent = _enemy.GetComponentInParent<EnemyParent>();
		return parent != null ? EnemyDirector.instance.enemiesSpawned.IndexOf(parent) : -1;
	}

	public static void EnemyInvestigate(Vector3 position, float range, bool pathfindOnly = false)
	{
		if (EnemyDirector.instance != null) EnemyDirector.instance.SetInvestigate(position, range, pathfindOnly);
	}

	public static LayerMask LayerMaskGetPhysGrabObject() => LayerMask.GetMask("PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge", "StaticGrabObject");

	public static LayerMask LayerMaskGetVisionObstruct() => LayerMask.GetMask("Default", "PhysGrabObjectHinge", "StaticGrabObject");

	// The velocity change that brings a body at current, moving at velocity, toward target at speed.
	public static Vector3 PhysFollowPosition(Vector3 current, Vector3 target, Vector3 velocity, float speed)
		=> (target - current) * speed - velocity;

	// The angular velocity change that turns the transform toward the target rotation at speed.
	public static Vector3 PhysFollowRotation(Transform transform, Quaternion targetRotation, Rigidbody rb, float speed)
	{
		Vector3 error = AngleAxis(targetRotation * Quaternion.Inverse(transform.rotation));
		return error * speed - (rb != null ? rb.angularVelocity : Vector3.zero);
	}

	// Turns the spring's rotation toward the target, with the spring's speed and damping.
	public static Quaternion SpringQuaternionGet(SpringQuaternion _attributes, Quaternion _targetRotation, float _deltaTime = -1f)
	{
		if (_attributes == null) return _targetRotation;
		if (_deltaTime < 0f) _deltaTime = Time.deltaTime;
		if (!_attributes.setup)
		{
			_attributes.setup = true;
			_attributes.lastRotation = _targetRotation;
			_attributes.springVelocity = Vector3.zero;
			return _targetRotation;
		}
		Vector3 error = AngleAxis(_targetRotation * Quaternion.Inverse(_attributes.lastRotation));
		_attributes.springVelocity += (error * _attributes.speed * _attributes.speed - _attributes.springVelocity * 2f * _attributes.damping * _attributes.speed) * _deltaTime;
		float angle = _attributes.springVelocity.magnitude * _deltaTime * Mathf.Rad2Deg;
		if (angle > 0f)
			_attributes.lastRotation = Quaternion.AngleAxis(angle, _attributes.springVelocity.normalized) * _attributes.lastRotation;
		return _attributes.lastRotation;
	}

	// The rotation as an axis scaled by its angle in radians (the shorter way round).
	static Vector3 AngleAxis(Quaternion q)
	{
		q = q.normalized;
		if (q.w < 0f) q = new Quaternion(-q.x, -q.y, -q.z, -q.w);
		float half = Mathf.Acos(Mathf.Clamp(q.w, -1f, 1f));
		float sin = Mathf.Sin(half);
		return sin < 1e-5f ? Vector3.zero : new Vector3(q.x, q.y, q.z) / sin * (2f * half);
	}

	// The direction, turned toward forward so that it lies within the angle of it.
	public static Vector3 ClampDirection(Vector3 direction, Vector3 forward, float angle)
	{
		float between = Vector3.Angle(forward, direction);
		if (between <= angle) return direction;
		return Vector3.Slerp(forward.normalized, direction.normalized, angle / between) * direction.magnitude;
	}

	// One true per interval for each owner.
	static readonly Dictionary<Object, float> perSecondNext = new Dictionary<Object, float>();
	public static bool PerSecond(float interval, Object owner)
	{
		if (perSecondNext.TryGetValue(owner, out float next) && Time.time < next) return false;
		perSecondNext[owner] = Time.time + interval;
		return true;
	}

	public static string LocaleGetCode() => LocalizationManager.instance != null ? LocalizationManager.instance.localeCode : "en";

	// There is no input device here: no key or click is ever down.
	public static bool InputDown(InputKey key) => false;
	public static bool InputUIClick() => false;

	// Higher on the screen sounds higher.
	public static float MenuGetPitchFromYPos(RectTransform rectTransform)
		=> Mathf.Lerp(0.8f, 1.2f, Mathf.Clamp01(rectTransform.position.y / 1080f));

	// The focus text has no screen here, so it goes to the log.
	public static void UIFocusText(string message, Color mainColor, Color flashColor, float time = 3f)
	{
		System.Console.WriteLine("[focus] " + message);
	}
}

// Not a game class: the start example's way to lay out one enemy as the game's prefabs do (the game
// and its prefabs are not available here). An EnemyParent root (name, PhotonView) holds an "Enemy"
// child with the shared parts (Enemy, health, senses, body, pathing, states) and the controller; the
// controller's own parts (animation parts, lasers, hurt colliders, transforms) are blank children.
// The level's EnemyDirector (and a pack enemy's director) is created if absent, as the enemy's setup
// brings it.
using System;
using System.Reflection;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

public static class StandInEnemyBody
{
	public static GameObject Build(Type controllerType, string enemyName)
	{
		if (EnemyDirector.instance == null) new GameObject("Enemy Director").AddComponent<EnemyDirector>();
		if (controllerType == typeof(EnemyBang) && EnemyBangDirector.instance == null) new GameObject("Bang Director").AddComponent<EnemyBangDirector>();
		if (controllerType == typeof(EnemyGnome) && EnemyGnomeDirector.instance == null) new GameObject("Gnome Director").AddComponent<EnemyGnomeDirector>();

		// Built inactive, so every part's Awake runs only once the whole body is there.
		GameObject root = new GameObject(enemyName);
		root.SetActive(false);
		root.AddComponent<PhotonView>();
		EnemyParent parent = root.AddComponent<EnemyParent>();
		parent.enemyName = enemyName;

		GameObject body = new GameObject("Enemy");
		body.transform.SetParent(root.transform, false);
		Transform center = new GameObject("Center").transform;
		center.SetParent(body.transform, false);
		center.localPosition = Vector3.up;
		body.AddComponent<PhotonView>();
		body.AddComponent<Rigidbody>();
		body.AddComponent<PhysGrabObject>();
		body.AddComponent<NavMeshAgent>();
		body.AddComponent<EnemyNavMeshAgent>();
		body.AddComponent<EnemyRigidbody>();
		body.AddComponent<EnemyVision>();
		body.AddComponent<EnemyHealth>();
		body.AddComponent<EnemyStateInvestigate>();
		body.AddComponent<EnemyStateStunned>();
		body.AddComponent<EnemyStateDespawn>();
		body.AddComponent<EnemyGrounded>();
		body.AddComponent<EnemyJump>();
		Enemy enemy = body.AddComponent<Enemy>();
		enemy.CenterTransform = center;
		Component controller = body.AddComponent(controllerType);
		AddParts(controller);

		parent.EnableObject = body;
		body.SetActive(false);
		root.SetActive(true);
		return root;
	}

	// The controller's parts that the prefab links in its inspector fields.
	static void AddParts(Component controller)
	{
		foreach (FieldInfo field in controller.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
		{
			if (field.GetValue(controller) as UnityEngine.Object != null) continue;
			Type type = field.FieldType;
			bool part = type == typeof(Transform)
				|| typeof(MonoBehaviour).IsAssignableFrom(type) && type.Namespace == null && type.Assembly == typeof(Enemy).Assembly
					&& (type.Name.EndsWith("Anim") || type.Name.EndsWith("AnimationSystem") || type.Name.StartsWith("Semi")
						|| type == typeof(HurtCollider) || type == typeof(EnemyBombThrowerHead) || type == typeof(EnemyHunterAlwaysActive) || type == typeof(EnemyCeilingEyeBeam));
			if (!part) continue;
			GameObject child = new GameObject(field.Name);
			child.transform.SetParent(controller.transform, false);
			if (type == typeof(Transform)) { field.SetValue(controller, child.transform); continue; }
			if (type.Name.EndsWith("Anim")) child.AddComponent<Animator>();
			field.SetValue(controller, child.AddComponent(type));
		}
	}
}

// Not a game class: the start example's way to lay out one enemy as the game's prefabs do (the game
// and its prefabs are not available here). An EnemyParent root (name, PhotonView) holds an "Enemy"
// child with the shared parts (Enemy, health, senses, body, pathing, states) and the controller; the
// controller's own parts (animation parts, lasers, hurt colliders, transforms) are blank children.
// The level's EnemyDirector (and a pack enemy's director) is created if absent, as the enemy's setup
// brings it. Given a holder, the body is a template (the catalogue's prefab) and stays inactive there.
using System;
using System.Reflection;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

public static class StandInEnemyBody
{
	public static GameObject Build(Type controllerType, string enemyName, Transform holder = null)
	{
		if (EnemyDirector.instance == null) new GameObject("Enemy Director").AddComponent<EnemyDirector>();
		if (controllerType == typeof(EnemyBang) && EnemyBangDirector.instance == null) new GameObject("Bang Director").AddComponent<EnemyBangDirector>();
		if (controllerType == typeof(EnemyGnome) && EnemyGnomeDirector.instance == null) new GameObject("Gnome Director").AddComponent<EnemyGnomeDirector>();

		// Built under an inactive root, so every part's Awake runs only once the whole body is there. The body
		// wakes with its root; the parent's setup hides it until the enemy spawns.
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
		body.layer = LayerMask.NameToLayer("Enemy");
		body.AddComponent<PhotonView>();
		body.AddComponent<Rigidbody>();
		// The body's collider, on its rigidbody, with its foot on the floor: weapons and blasts find the enemy by it.
		BoxCollider box = body.AddComponent<BoxCollider>();
		// The ceiling eye's hangs from the ceiling it sits on.
		box.center = controllerType == typeof(EnemyCeilingEye) ? Vector3.down : Vector3.up;
		box.size = new Vector3(1f, 2f, 1f);
		body.AddComponent<PhysGrabObject>();
		body.AddComponent<NavMeshAgent>();
		body.AddComponent<EnemyNavMeshAgent>();
		// The ceiling eye and the floater hang in the air: their prefabs' bodies have no gravity.
		body.AddComponent<EnemyRigidbody>().gravity = controllerType != typeof(EnemyCeilingEye) && controllerType != typeof(EnemyFloater);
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
		AddNamedParts(controller);
		// The enemy's visible model (blank art), which mutations copy, tint or hide.
		StandInCatalogue.BlankMesh(Part(body.transform, "Model"), "enemy model");

		parent.EnableObject = body;
		if (holder != null) root.transform.SetParent(holder, false);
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
			// Linked objects and effects (a hit light, a shot line, particles) are blank children too.
			bool linked = type == typeof(GameObject) || type == typeof(LineRenderer) || type == typeof(ParticleSystem);
			if (!part && !linked) continue;
			GameObject child = new GameObject(field.Name);
			child.transform.SetParent(controller.transform, false);
			if (type == typeof(Transform)) { field.SetValue(controller, child.transform); continue; }
			if (type == typeof(GameObject)) { field.SetValue(controller, child); continue; }
			if (type.Name.EndsWith("Anim")) child.AddComponent<Animator>();
			Component added = child.AddComponent(type);
			field.SetValue(controller, added);
			if (part) AddParts(added);
		}
	}

	static GameObject gasPuff;

	// Parts the mod finds by name, or that the prefab links as other kinds (blank art, named as looked up).
	static void AddNamedParts(Component controller)
	{
		switch (controller)
		{
			case EnemyCeilingEye:
				GameObject line = Part(controller.transform, "Ceiling Eye Line");
				line.AddComponent<LineRenderer>().sharedMaterial = StandInCatalogue.BlankMaterial();
				line.AddComponent<CeilingEyeLine>();
				break;
			case EnemyTumbler chef:
				// Each cleaver mesh sits in its arm sleeve under the animated model.
				Cleaver(chef.enemyTumblerAnim.transform, "L");
				Cleaver(chef.enemyTumblerAnim.transform, "R");
				break;
			case EnemyShadow shadow:
				// The model's mesh (blank art), which the mod copies for the mirror's reflection.
				StandInCatalogue.BlankMesh(Part(shadow.anim.transform, "Shadow Mesh"), "shadow");
				break;
			case EnemyBombThrower thrower:
				// The head is thrown: a physics object of its own.
				GameObject head = thrower.head.gameObject;
				head.AddComponent<PhotonView>();
				head.AddComponent<Rigidbody>();
				head.AddComponent<PhysGrabObject>();
				// It explodes with the game's explosion script.
				StandInCatalogue.Explosive(head);
				// It grows, and is launched from, on top of the body (clear of the body's collider).
				thrower.headSpawnTransform.localPosition = Vector3.up * 2.3f;
				break;
			case EnemySlowWalker walker:
				// The attack part under the animated model, with its impact effect (dust).
				SlowWalkerAttack attack = Part(walker.animator.transform, "Slow Walker Attack").AddComponent<SlowWalkerAttack>();
				attack.attackImpact = Part(attack.transform, "Attack Impact");
				Part(attack.attackImpact.transform, "Dust Particles").AddComponent<ParticleSystem>();
				walker.animator.slowWalkerAttack = attack;
				break;
			case EnemyBeamer clown:
				// The laser's hurt volume, switched on along the beam while it fires.
				GameObject beam = Part(clown.laser.transform, "Laser Hurt Collider");
				beam.SetActive(false);
				beam.AddComponent<BoxCollider>().isTrigger = true;
				beam.AddComponent<HurtCollider>().enemyHost = clown.GetComponent<Enemy>();
				break;
			case EnemyHeartHugger hugger:
				// The gas puff is a prefab the enemy spawns; the bite is a trigger with its hurt collider, switched on only
				// while the enemy chomps (which this stand-in does not play).
				if (gasPuff == null)
				{
					gasPuff = StandInCatalogue.Asset("Heart Hugger Gas Checker");
					gasPuff.AddComponent<EnemyHeartHuggerGasChecker>();
				}
				hugger.gasChecker = gasPuff;
				hugger.gasParticles = Part(controller.transform, "Gas Particles").AddComponent<ParticleSystem>();
				GameObject bite = Part(controller.transform, "Bite Hurt Collider");
				bite.SetActive(false);
				BoxCollider trigger = bite.AddComponent<BoxCollider>();
				trigger.isTrigger = true;
				bite.AddComponent<HurtCollider>().enemyHost = hugger.GetComponent<Enemy>();
				hugger.biteHurtCollider = trigger;
				break;
		}
	}

	static void Cleaver(Transform model, string side)
	{
		Transform sleeve = Part(model, "arm_sleeve_" + side).transform;
		StandInCatalogue.BlankMesh(sleeve.gameObject, "arm_sleeve_" + side);
		StandInCatalogue.BlankMesh(Part(sleeve, "cleaver_" + side + "_TELL"), "cleaver_" + side + "_TELL");
	}

	static GameObject Part(Transform parent, string name)
	{
		GameObject part = new GameObject(name);
		part.transform.SetParent(parent, false);
		return part;
	}
}

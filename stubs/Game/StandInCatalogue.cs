// Not a game class: the game's content list, as the game's catalogues hold it (the game's prefabs are not
// available here; their art is blank). Fill builds, once, an inactive template of each enemy of the game
// and of the items and effects the mod looks for, and lists each where the game has it: enemy setups in
// REPOLib's Enemies.AllEnemies, items in Items.AllItems, every prefab in Photon's prefab pool and under
// its Resources path. Names are made from the components the mod finds them by ("Enemy Slow Walker", "Item
// Mine Stun"), matching the paths the mod loads ("Enemies/Enemy Robe", "Items/Item Mine Stun", "Larva/Larva").
// A grenade's detonation spawns its explosion, as the game's prefabs link it.
using System;
using System.Reflection;
using System.Text.RegularExpressions;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

public static class StandInCatalogue
{
	static readonly Type[] enemyTypes =
	{
		typeof(EnemyTick), typeof(EnemyCeilingEye), typeof(EnemyElsa), typeof(EnemyDuck), typeof(EnemyTricycle),
		typeof(EnemyThinMan), typeof(EnemyTumbler), typeof(EnemySlowMouth), typeof(EnemyFloater), typeof(EnemySnatcher),
		typeof(EnemySpinny), typeof(EnemyGnome), typeof(EnemyOogly), typeof(EnemyHeartHugger), typeof(EnemyHeadGrabber),
		typeof(EnemyValuableThrower), typeof(EnemyRobe), typeof(EnemyBeamer), typeof(EnemyAnimal), typeof(EnemyShadow),
		typeof(EnemyHidden), typeof(EnemyHunter), typeof(EnemySlowWalker), typeof(EnemyBirthdayBoy), typeof(EnemyHeadController),
		typeof(EnemyUpscream), typeof(EnemyBang), typeof(EnemyBowtie), typeof(EnemyBombThrower), typeof(EnemyRunner)
	};

	static Transform holder;
	static GameObject filled; // the holder, once filled

	// Once per world: an engine reset (a test's fresh world) destroys the content, and the lists drop it.
	public static void Fill()
	{
		if (filled != null) return;
		Enemies.AllEnemies.RemoveAll(setup => setup == null);
		Items.AllItems.RemoveAll(item => item == null);
		foreach (Type type in enemyTypes) Enemy(type);

		GameObject larva = Prefab("Larva", "Larva");
		Physical(larva);
		larva.AddComponent<Larva>();

		GameObject arc = Prefab("Items", "Line Between Two Points");
		arc.AddComponent<LineBetweenTwoPoints>();
		Child(arc, "Line").AddComponent<LineRenderer>().sharedMaterial = BlankMaterial();

		GameObject orb = Item("Item Orb Battery", typeof(ItemOrbBattery), typeof(ItemBattery), typeof(ItemLight));
		orb.GetComponent<ItemLight>().itemLight = Child(orb, "Item Light").AddComponent<Light>();
		Child(orb, "sphere effect");

		GameObject crystal = Item("Item Power Crystal");
		BlankMesh(Child(crystal, "Power Crystal Mesh"), "power crystal");

		// Each grenade's detonation spawns its explosion; the duct-taped one also throws out the small (human) ones.
		foreach (var (name, kind, size, damage) in new[] { ("Item Grenade Explosive", null, 1f, 60),
			("Item Grenade Duct Taped", typeof(ItemGrenadeDuctTaped), 1f, 60), ("Item Grenade Human", typeof(ItemGrenadeHuman), 0.5f, 30) })
		{
			GameObject grenade = Item(name, typeof(ItemToggle), typeof(ItemGrenade));
			// Its solid shape, which a thrower's grenade sets to pass through the enemies' bodies (IgnoreCollision).
			grenade.AddComponent<SphereCollider>().radius = 0.1f;
			Explosive(grenade);
			GrenadeBlast blast = grenade.AddComponent<GrenadeBlast>();
			blast.size = size;
			blast.damage = damage;
			if (kind != null) grenade.AddComponent(kind);
		}
		Resources.Load<GameObject>("Items/Item Grenade Duct Taped").GetComponent<ItemGrenadeDuctTaped>().smallGrenade = Resources.Load<GameObject>("Items/Item Grenade Human");

		GameObject shotgun = Item("Item Gun Shotgun", typeof(ItemGun));
		shotgun.GetComponent<ItemGun>().gunMuzzle = Child(shotgun, "Muzzle").transform;
		BlankMesh(Child(shotgun, "Shotgun Mesh"), "shotgun");

		GameObject laser = Item("Item Gun Laser", typeof(ItemGun), typeof(ItemGunLaser));
		laser.GetComponent<ItemGun>().gunMuzzle = Child(laser, "Muzzle").transform;
		laser.GetComponent<ItemGunLaser>().semiLaser = Child(laser, "Semi Laser").AddComponent<SemiLaser>();

		GameObject whip = Item("Item Melee Whip", typeof(ItemMelee), typeof(ItemMeleeWhip));
		SemiTentacle tentacle = Child(whip, "Whip Tentacle").AddComponent<SemiTentacle>();
		tentacle.material = BlankMaterial();
		whip.GetComponent<ItemMeleeWhip>().whip = tentacle;

		foreach (var (name, stun) in new[] { ("Item Mine Explosive", false), ("Item Mine Stun", true) })
		{
			GameObject mine = Item(name, typeof(ItemMine));
			LineRenderer line = Child(mine, "Trigger Line").AddComponent<LineRenderer>();
			line.sharedMaterial = BlankMaterial();
			mine.GetComponent<ItemMine>().triggerLine = line;
			if (stun) mine.AddComponent<ItemMineStun>().particleLightning = Child(mine, "Particle Lightning").AddComponent<ParticleSystem>();
		}

		Item("Item Staff Torque", typeof(ItemStaffTorque));

		GameObject wings = Item("Item Upgrade Player Tumble Wings", typeof(ItemUpgradePlayerTumbleWingsLogic));
		ItemUpgradePlayerTumbleWingsLogic logic = wings.GetComponent<ItemUpgradePlayerTumbleWingsLogic>();
		logic.transformWingLeft = Child(wings, "Wing Left").transform;
		logic.transformWingRight = Child(wings, "Wing Right").transform;
		filled = Holder.gameObject;
	}

	static readonly FieldInfo ExplosionPrefab = typeof(ParticleScriptExplosion).GetField("explosionPrefab", BindingFlags.Instance | BindingFlags.NonPublic);
	static GameObject explosion;

	// Gives the object the game's explosion script, which spawns the explosion prefab (made once per world).
	internal static void Explosive(GameObject host)
	{
		if (explosion == null)
		{
			explosion = Prefab("Effects", "Part Prefab Explosion");
			ParticlePrefabExplosion blast = explosion.AddComponent<ParticlePrefabExplosion>();
			// The hurt volume waits, switched off, until the explosion has its damage (ParticlePrefabExplosion.Start).
			GameObject hurt = Child(explosion, "Hurt Collider");
			hurt.SetActive(false);
			// A blast of size 1 reaches 1 m, as the mod's callers take it (a nova's blasts of size .95 stand 1.9 m apart
			// in a row; "the explosion radius is fixed at 0.7" for a size of 0.7).
			SphereCollider reach = hurt.AddComponent<SphereCollider>();
			reach.isTrigger = true;
			reach.radius = 1f;
			blast.HurtCollider = hurt.AddComponent<HurtCollider>();
			blast.light = Child(explosion, "Light").AddComponent<Light>();
			blast.particleFire = Child(explosion, "Particle Fire").AddComponent<ParticleSystem>();
			blast.particleSmoke = Child(explosion, "Particle Smoke").AddComponent<ParticleSystem>();
		}
		ParticleScriptExplosion script = host.AddComponent<ParticleScriptExplosion>();
		script.explosionPreset = ScriptableObject.CreateInstance<ExplosionPreset>();
		ExplosionPrefab.SetValue(script, explosion);
	}

	// The grenade prefab's link from ItemGrenade.onDetonate to its explosion. The engine carries such a link
	// over to each copy; the stand-in's events are not copied, so each copy joins it as it wakes.
	public sealed class GrenadeBlast : MonoBehaviour
	{
		public float size = 1f;
		public int damage = 60;

		private void Awake() { GetComponent<ItemGrenade>().onDetonate.AddListener(Explode); }

		private void Explode() { GetComponent<ParticleScriptExplosion>().Spawn(transform.position, size, damage, damage * 2); }
	}

	// Prefab assets are active themselves, but under this inactive holder, so they run nothing until copied.
	static Transform Holder
	{
		get
		{
			if (holder != null) return holder;
			GameObject content = new GameObject("Stand-in Game Content");
			content.SetActive(false);
			UnityEngine.Object.DontDestroyOnLoad(content);
			return holder = content.transform;
		}
	}

	internal static GameObject Asset(string name)
	{
		GameObject asset = new GameObject(name);
		asset.transform.SetParent(Holder, false);
		return asset;
	}

	// A prefab under its Resources path, which Photon's pool also knows it by.
	static GameObject Prefab(string folder, string name)
	{
		GameObject prefab = Asset(name);
		List(folder + "/" + name, prefab);
		return prefab;
	}

	static void List(string path, GameObject prefab)
	{
		Resources.Assets[path] = prefab;
		PhotonNetwork.PrefabPool.ResourceCache[path] = prefab;
	}

	static void Enemy(Type controller)
	{
		string words = Regex.Replace(controller.Name.Substring("Enemy".Length), "(?<=[a-z])(?=[A-Z])", " ");
		GameObject prefab = StandInEnemyBody.Build(controller, words, Holder);
		prefab.name = "Enemy " + words;
		string path = "Enemies/" + prefab.name;
		List(path, prefab);
		EnemySetup setup = ScriptableObject.CreateInstance<EnemySetup>();
		setup.name = "Enemy - " + words;
		setup.spawnObjects.Add(new PrefabRef { Prefab = prefab, PrefabName = prefab.name, ResourcePath = path });
		Enemies.AllEnemies.Add(setup);
	}

	// An item: a grabbable physics object with its attributes and the item's own parts.
	static GameObject Item(string name, params Type[] parts)
	{
		GameObject prefab = Prefab("Items", name);
		Physical(prefab);
		prefab.AddComponent<ItemEquippable>();
		ItemAttributes attributes = prefab.AddComponent<ItemAttributes>();
		foreach (Type part in parts) prefab.AddComponent(part);
		Item item = ScriptableObject.CreateInstance<Item>();
		item.name = name;
		item.itemName = name.Substring("Item ".Length);
		item.value = ScriptableObject.CreateInstance<Value>();
		item.colorPreset = ScriptableObject.CreateInstance<ColorPresets>();
		item.prefab = new PrefabRef { Prefab = prefab, PrefabName = name, ResourcePath = "Items/" + name };
		attributes.item = item;
		Items.AllItems.Add(item);
		return prefab;
	}

	static void Physical(GameObject prefab)
	{
		prefab.AddComponent<PhotonView>();
		prefab.AddComponent<Rigidbody>();
		prefab.AddComponent<PhysGrabObject>();
		prefab.AddComponent<PhysGrabObjectImpactDetector>();
	}

	static GameObject Child(GameObject parent, string name)
	{
		GameObject child = new GameObject(name);
		child.transform.SetParent(parent.transform, false);
		return child;
	}

	internal static Material BlankMaterial() => new Material(Shader.Find("Standard"));

	internal static void BlankMesh(GameObject part, string meshName)
	{
		part.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = meshName };
		part.AddComponent<MeshRenderer>().sharedMaterial = BlankMaterial();
	}
}

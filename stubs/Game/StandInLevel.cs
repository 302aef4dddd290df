// Not a game class: the start example's way to start a level, as the game's run and level generator do.
// It creates the managers that are missing, lays out a small level (a start room with the truck, a few
// rooms and an extraction room, each with a floor, ceiling and walls and with level points linked to their
// neighbours) and one local player (with a blank model and its animation controller).
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public static class StandInLevel
{
	const float RoomSpacing = 16f;

	public static void Start(int levelsCompleted)
	{
		GameDirector director = Object.FindFirstObjectByType<GameDirector>();
		GameObject managers = director != null ? director.gameObject : new GameObject("Game Managers");
		Need<GameDirector>(managers);
		RunManager run = Need<RunManager>(managers);
		Need<EnemyDirector>(managers);
		Need<RoundDirector>(managers);
		Need<EnvironmentDirector>(managers);
		Need<AudioManager>(managers);
		AssetManager assets = Need<AssetManager>(managers);
		Need<LocalizationManager>(managers);
		Need<MenuManager>(managers);
		Need<PostProcessing>(managers);
		LevelGenerator generator = Need<LevelGenerator>(managers);
		StandInCatalogue.Fill();

		Level level = ScriptableObject.CreateInstance<Level>();
		level.name = "Level - Stand-in";
		run.levelCurrent = level;
		run.levelsCompleted = levelsCompleted;
		generator.Level = level;
		generator.Generated = false;
		generator.LevelPathPoints.Clear();
		if (assets.enemyValuableSmall == null) OrbTemplates(assets);

		// Rooms in a row along x: the start room (with the truck), three rooms, the extraction room.
		GameObject levelRoot = new GameObject("Level");
		LevelPoint previous = null;
		string[] rooms = { "Start Room", "Module 1", "Module 2", "Module 3", "Extraction" };
		for (int r = 0; r < rooms.Length; r++)
		{
			bool start = r == 0, extraction = r == rooms.Length - 1;
			Vector3 origin = new Vector3(r * RoomSpacing, 0f, 0f);
			GameObject module = new GameObject(rooms[r], typeof(Module));
			module.transform.SetParent(levelRoot.transform, false);
			module.transform.position = origin;
			if (start) module.AddComponent<StartRoom>();

			GameObject volumeObject = new GameObject("Room Volume");
			volumeObject.layer = LayerMask.NameToLayer("RoomVolume");
			volumeObject.transform.SetParent(module.transform, false);
			volumeObject.transform.localPosition = Vector3.up * 2f;
			BoxCollider box = volumeObject.AddComponent<BoxCollider>();
			box.size = new Vector3(RoomSpacing, 5f, RoomSpacing);
			box.isTrigger = true;
			RoomVolume room = volumeObject.AddComponent<RoomVolume>();
			room.Truck = start;
			room.Extraction = extraction;
			Shell(module.transform, start, extraction);

			if (r > 0)
			{
				GameObject door = new GameObject("Module Connect", typeof(ModuleConnectObject));
				door.transform.SetParent(module.transform, false);
				door.transform.localPosition = new Vector3(-RoomSpacing / 2f, 0f, 0f);
				door.GetComponent<ModuleConnectObject>().ModuleConnecting = true;
			}

			// Three points across the room, linked in a chain and to the previous room's last point.
			for (int p = 0; p < 3; p++)
			{
				GameObject pointObject = new GameObject("Level Point", typeof(LevelPoint));
				pointObject.transform.SetParent(module.transform, false);
				pointObject.transform.localPosition = new Vector3((p - 1) * RoomSpacing / 3f, 0f, p == 1 ? 2f : -2f);
				LevelPoint point = pointObject.GetComponent<LevelPoint>();
				point.Room = room;
				point.inStartRoom = start;
				point.ModuleConnect = p == 0 && r > 0 || p == 2 && r < rooms.Length - 1;
				if (start && p == 0)
				{
					point.Truck = true;
					generator.LevelPathTruck = point;
				}
				if (previous != null)
				{
					point.ConnectedPoints.Add(previous);
					previous.ConnectedPoints.Add(point);
				}
				generator.LevelPathPoints.Add(point);
				previous = point;
			}

			if (start)
			{
				GameObject safety = new GameObject("Truck Safety Spawn Point", typeof(TruckSafetySpawnPoint));
				safety.transform.SetParent(module.transform, false);
				safety.transform.localPosition = new Vector3(-4f, 0f, 0f);
			}
			if (extraction)
			{
				GameObject extractionObject = new GameObject("Extraction Point", typeof(ExtractionPoint));
				extractionObject.transform.SetParent(module.transform, false);
				GameObject platform = new GameObject("Platform");
				platform.transform.SetParent(extractionObject.transform, false);
				extractionObject.GetComponent<ExtractionPoint>().platform = platform.transform;
				RoundDirector.instance.extractionPointList.Add(extractionObject);
			}
		}
		generator.Generated = true;

		SpawnLocalPlayer(new Vector3(-2f, 0f, 0f));
		GameDirector.instance.currentState = GameDirector.gameState.Main;
	}

	const float CeilingHeight = 5.5f, DoorWidth = 6f;

	// The room's floor (its top at the room's origin), ceiling and walls: boxes on the Default layer, where the
	// mod looks for level geometry. The wall towards the previous room has a doorway at the module connection.
	static void Shell(Transform module, bool first, bool last)
	{
		float half = RoomSpacing / 2f, up = CeilingHeight / 2f;
		Solid(module, "Floor", new Vector3(0f, -0.1f, 0f), new Vector3(RoomSpacing, 0.2f, RoomSpacing));
		Solid(module, "Ceiling", new Vector3(0f, CeilingHeight + 0.1f, 0f), new Vector3(RoomSpacing, 0.2f, RoomSpacing));
		foreach (float side in new[] { -1f, 1f })
		{
			Solid(module, "Wall", new Vector3(0f, up, side * (half + 0.1f)), new Vector3(RoomSpacing, CeilingHeight, 0.2f));
			if (!first) Solid(module, "Doorway Wall", new Vector3(-half, up, side * (half + DoorWidth / 2f) / 2f), new Vector3(0.2f, CeilingHeight, half - DoorWidth / 2f));
		}
		if (first) Solid(module, "Wall", new Vector3(-half - 0.1f, up, 0f), new Vector3(0.2f, CeilingHeight, RoomSpacing));
		if (last) Solid(module, "Wall", new Vector3(half + 0.1f, up, 0f), new Vector3(0.2f, CeilingHeight, RoomSpacing));
	}

	static void Solid(Transform module, string name, Vector3 localPosition, Vector3 size)
	{
		GameObject solid = new GameObject(name);
		solid.layer = LayerMask.NameToLayer("Default");
		solid.transform.SetParent(module, false);
		solid.transform.localPosition = localPosition;
		solid.AddComponent<BoxCollider>().size = size;
	}

	static T Need<T>(GameObject host) where T : MonoBehaviour
	{
		T found = Object.FindFirstObjectByType<T>();
		return found != null ? found : host.AddComponent<T>();
	}

	// The enemy orbs are art this stand-in does not have: plain physics objects with a value stand in.
	static void OrbTemplates(AssetManager assets)
	{
		GameObject holder = new GameObject("Stand-in Templates");
		holder.SetActive(false);
		Object.DontDestroyOnLoad(holder);
		assets.enemyValuableSmall = Orb(holder.transform, "Enemy Valuable Small", ValuableVolume.Type.Small);
		assets.enemyValuableMedium = Orb(holder.transform, "Enemy Valuable Medium", ValuableVolume.Type.Medium);
		assets.enemyValuableBig = Orb(holder.transform, "Enemy Valuable Big", ValuableVolume.Type.Big);
	}

	static GameObject Orb(Transform holder, string name, ValuableVolume.Type size)
	{
		GameObject orb = new GameObject(name);
		orb.transform.SetParent(holder, false);
		orb.AddComponent<PhotonView>();
		orb.AddComponent<Rigidbody>();
		orb.AddComponent<PhysGrabObject>();
		orb.AddComponent<PhysGrabObjectImpactDetector>();
		orb.AddComponent<ValuableObject>().volumeType = size;
		orb.AddComponent<EnemyValuable>();
		return orb;
	}

	// The local player: a controller (the moving body) and an avatar (the visible player) beside it.
	static void SpawnLocalPlayer(Vector3 position)
	{
		GameObject controllerObject = new GameObject("Player Controller");
		controllerObject.layer = LayerMask.NameToLayer("Player");
		controllerObject.transform.position = position;
		Rigidbody body = controllerObject.AddComponent<Rigidbody>();
		body.position = position;
		PlayerController controller = controllerObject.AddComponent<PlayerController>();
		controller.rb = body;
		CapsuleCollider capsule = controllerObject.AddComponent<CapsuleCollider>();
		capsule.center = Vector3.up; // its bottom, the foot, on the floor
		controller.col = capsule;
		controller.CollisionController = controllerObject.AddComponent<PlayerCollisionController>();
		controller.CollisionGrounded = controllerObject.AddComponent<PlayerCollisionGrounded>();

		// The components that look each other up in Awake are added while the object is inactive.
		GameObject avatarObject = new GameObject("Player");
		avatarObject.SetActive(false);
		avatarObject.layer = LayerMask.NameToLayer("Player");
		avatarObject.transform.position = position;
		PhotonView view = avatarObject.AddComponent<PhotonView>();
		int id = PhotonNetwork.LocalPlayer.ActorNumber * 1000 + 1;
		while (PhotonView.Find(id) != null) id++;
		view.ViewID = id;
		PlayerAvatar avatar = avatarObject.AddComponent<PlayerAvatar>();
		// The avatar's own body volume (a trigger beside the controller's solid capsule): what hurts a player finds it.
		CapsuleCollider bodyVolume = avatarObject.AddComponent<CapsuleCollider>();
		bodyVolume.isTrigger = true;
		bodyVolume.center = Vector3.up;
		bodyVolume.radius = 0.4f;
		avatarObject.AddComponent<PlayerHealth>();
		avatarObject.AddComponent<PlayerVoiceChat>();
		avatar.RoomVolumeCheck = avatarObject.AddComponent<RoomVolumeCheck>();

		Transform head = Child(avatarObject.transform, "Vision", Vector3.up * 1.5f);
		avatar.PlayerVisionTarget = avatarObject.AddComponent<PlayerVisionTarget>();
		avatar.PlayerVisionTarget.VisionTransform = head;
		GameObject cameraObject = Child(avatarObject.transform, "Local Camera", Vector3.up * 1.6f).gameObject;
		avatar.localCamera = cameraObject.AddComponent<PlayerLocalCamera>();
		avatar.physGrabber = cameraObject.AddComponent<PhysGrabber>();
		avatar.physGrabber.playerAvatar = avatar;
		avatar.physGrabber.physGrabPoint = Child(cameraObject.transform, "Grab Point", Vector3.forward * 2f);

		GameObject visualsObject = Child(avatarObject.transform, "Visuals", Vector3.zero).gameObject;
		PlayerAvatarVisuals visuals = visualsObject.AddComponent<PlayerAvatarVisuals>();
		visuals.headLookAtTransform = Child(visualsObject.transform, "Head Look At", Vector3.up * 1.5f);
		// The player model (blank art) and its animator, with the controller and the parameters the game's has.
		StandInCatalogue.BlankMesh(Child(visualsObject.transform, "Player Model", Vector3.up).gameObject, "player model");
		visualsObject.AddComponent<Animator>().runtimeAnimatorController = PlayerAnimation();
		avatar.playerAvatarVisuals = visuals;

		GameObject tumbleObject = Child(avatarObject.transform, "Tumble", Vector3.up * 0.8f).gameObject;
		tumbleObject.AddComponent<Rigidbody>();
		tumbleObject.AddComponent<PhysGrabObject>();
		tumbleObject.AddComponent<PlayerTumble>().playerAvatar = avatar;

		avatarObject.SetActive(true);
		controller.playerAvatarScript = avatar;
		// The director lists the player now, as the game does before enemies spawn.
		if (!GameDirector.instance.PlayerList.Contains(avatar)) GameDirector.instance.PlayerList.Add(avatar);
	}

	static RuntimeAnimatorController PlayerAnimation()
	{
		var controller = new RuntimeAnimatorController { name = "Player Avatar Controller" };
		var parameters = new List<AnimatorControllerParameter>();
		foreach (string flag in new[] { "Moving", "Grabbing", "Crouching", "Crawling", "Tumbling", "TumblingMove", "Sprinting", "Sliding", "Jumping", "Falling", "Turning" })
			parameters.Add(new AnimatorControllerParameter { name = flag, type = AnimatorControllerParameterType.Bool });
		parameters.Add(new AnimatorControllerParameter { name = "SprintingImpulse", type = AnimatorControllerParameterType.Trigger });
		controller.declaredParameters = parameters.ToArray();
		return controller;
	}

	static Transform Child(Transform parent, string name, Vector3 localPosition)
	{
		GameObject child = new GameObject(name);
		child.transform.SetParent(parent, false);
		child.transform.localPosition = localPosition;
		return child.transform;
	}
}

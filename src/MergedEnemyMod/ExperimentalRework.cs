using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Lorrato.MergedEnemyMod;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;
using UnityEngine.UI;
using REPOLib.Modules;

namespace Lorrato.MergedEnemyMod
{
#region Later mutation rework
	// Scrolls the texture offset of every tracked material over time.
	internal sealed class NativeTellScroller : MonoBehaviour
	{
		/// <summary>
		/// Shared list of every material passed to Track. The same material can be added more than
		/// once, and each copy simply receives the same offset.
		/// </summary>
		private static readonly List<Material> Materials = new List<Material>();
		private static NativeTellScroller _instance;

		/// <summary>
		/// The first call creates one persistent scroller object. If that object is later
		/// destroyed, Unity's null check reports _instance as null, and the next call creates a new
		/// one before adding the material.
		/// </summary>
		internal static void Track(Material material)
		{
			if (_instance == null)
			{
				GameObject scroller = new GameObject("Mutant native tell scroller");
				// DontDestroyOnLoad keeps the scroller and its Update loop alive across scene
				// loads. HideAndDontSave keeps it out of the hierarchy and out of saved scenes.
				UnityEngine.Object.DontDestroyOnLoad(scroller);
				scroller.hideFlags = HideFlags.HideAndDontSave;
				_instance = scroller.AddComponent<NativeTellScroller>();
			}
			Materials.Add(material);
		}

		private void Update()
		{
			// One offset is computed per frame and applied to every material, so all tracked
			// materials scroll in step. For example, at Time.time 1.5 the offset is (3, 0).
			Vector2 offset = new Vector2(Time.time * 2f, 0f);
			// The loop runs from the end so that RemoveAt does not shift entries that have not
			// been visited yet.
			for (int index = Materials.Count - 1; index >= 0; index--)
			{
				// Unity's overloaded equality treats destroyed materials as null, so destroyed
				// materials are pruned here instead of being written to.
				if (Materials[index] == null)
				{
					Materials.RemoveAt(index);
				}
				else
				{
					Materials[index].mainTextureOffset = offset;
				}
			}
		}
	}

	// Entirely optional Wesley/Berserker integrations; an absent compatibility layer changes nothing.
	internal readonly struct WesleyMutationDefinition
	{
		internal readonly string BaseName;
		internal readonly string MutantName;
		/// <summary>
		/// Fully qualified type name of the base enemy's AI component.
		/// </summary>
		internal readonly string RequiredComponentType;
		internal readonly WesleyMutationKind Kind;
		internal readonly uint Salt;
		internal WesleyMutationDefinition(string baseName, string mutantName, string requiredComponentType, WesleyMutationKind kind, uint salt)
		{ BaseName = baseName; MutantName = mutantName; RequiredComponentType = requiredComponentType; Kind = kind; Salt = salt; }
	}

	/// <summary>
	/// Name tables for the optional enemy plugins. They extend the name lists those plugins use,
	/// and they map a base enemy name to its mutation definition.
	/// </summary>
	internal static class OptionalEnemyCatalog
	{
		private readonly struct NamePair
		{
			internal readonly string BaseName, MutantName;
			internal NamePair(string baseName, string mutantName) { BaseName = baseName; MutantName = mutantName; }
		}

		/// <summary>
		/// Lookups go by BaseName. Two entries can share one RequiredComponentType, as the Gusher
		/// and Roaster entries do.
		/// </summary>
		private static readonly WesleyMutationDefinition[] WesleyDefinitions = new[]
		{
			new WesleyMutationDefinition("Gusher", "Hydroshock", "WesleysEnemies.AI.Gusher", WesleyMutationKind.Hydroshock, 1196774216u),
			new WesleyMutationDefinition("Roaster", "Flashpoint", "WesleysEnemies.AI.Gusher", WesleyMutationKind.Flashpoint, 1380925779u),
			new WesleyMutationDefinition("Lost droid", "Scrambler", "WesleysEnemies.AI.LostDroid", WesleyMutationKind.Scrambler, 1146244937u),
			new WesleyMutationDefinition("Lost Destroyer", "Crossfire", "WesleysEnemies.AI.LostDroid", WesleyMutationKind.Crossfire, 1146311762u),
			new WesleyMutationDefinition("Soldier", "Barrage", "WesleysEnemies.AI.Shotgunner", WesleyMutationKind.Barrage, 1397705796u),
			new WesleyMutationDefinition("Voodoo", "Effigy", "WesleysEnemies.AI.Voodoo", WesleyMutationKind.Effigy, 1448038212u)
		};

		/// <summary>
		/// A base name may appear several times; Huntsman, Mentalist and Spewer each expand to more
		/// than one mutant name.
		/// </summary>
		private static readonly NamePair[] BerserkerAliases = new[]
		{
			new NamePair("Animal", "Glutton"), new NamePair("Apex Predator", "Alpha"), new NamePair("Bowtie", "Singularity"),
			new NamePair("Chef", "Flambe"), new NamePair("Clown", "Kaleidoscope"), new NamePair("Trudge", "Faultline"),
			new NamePair("Huntsman", "Deadeye"), new NamePair("Huntsman", "Ricochet"), new NamePair("Mentalist", "Poltergeist"),
			new NamePair("Mentalist", "Mindward"), new NamePair("Reaper", "Redline"), new NamePair("Robe", "Blackout"),
			new NamePair("Rugrat", "Railgun"), new NamePair("Loom", "Aftershock"), new NamePair("Spewer", "Contagion"),
			new NamePair("Spewer", "Skullblaster"), new NamePair("Spewer", "Broodspitter"), new NamePair("Shadow Child", "Parallax"),
			new NamePair("Upscream", "Resonance"), new NamePair("Bella", "Belladonna"), new NamePair("Elsa", "Fenrir"),
			new NamePair("Birthday Boy", "Boomday Boy"), new NamePair("Tick", "Power Leech"), new NamePair("Oogly", "Deathlight"),
			new NamePair("Heart Hugger", "Heartbreak"), new NamePair("Headgrab", "Necromancer"), new NamePair("Headman", "Chatterjaw"),
			new NamePair("Peeper", "Deathgaze"), new NamePair("Gambit", "House Edge"), new NamePair("Hidden", "Snatcher"),
			new NamePair("Pony", "Wrangler")
		};

		internal static int WesleyMutationCount { get { return WesleyDefinitions.Length; } }

		/// <summary>
		/// Trims the name and compares it case-insensitively, and the first matching entry wins.
		/// For example, " gusher " matches Gusher. A null name becomes empty, matches nothing, and
		/// yields a default definition with false.
		/// </summary>
		internal static bool TryGetWesleyDefinition(string enemyName, out WesleyMutationDefinition definition)
		{
			string normalized = (enemyName ?? string.Empty).Trim();
			foreach (WesleyMutationDefinition candidate in WesleyDefinitions)
			{
				if (string.Equals(normalized, candidate.BaseName, StringComparison.OrdinalIgnoreCase))
				{
					definition = candidate;
					return true;
				}
			}
			definition = default(WesleyMutationDefinition);
			return false;
		}

		/// <summary>
		/// Appends to the caller's list in place. Because "Hidden" is added before the alias loop,
		/// its Snatcher alias is picked up in the same call. For example, ["Spewer"] gains
		/// Contagion, Skullblaster and Broodspitter. Matching here is ordinal and case-sensitive,
		/// unlike TryGetWesleyDefinition.
		/// </summary>
		internal static void ExpandBerserkerNames(List<string> names, bool hiddenEnabled, bool wesleyInstalled, bool includeVoodoo)
		{
			if (names == null) return;
			if (hiddenEnabled) AddUnique(names, "Hidden");
			foreach (NamePair pair in BerserkerAliases)
			{
				if (Contains(names, pair.BaseName)) AddUnique(names, pair.MutantName);
			}
			if (!wesleyInstalled) return;
			// Voodoo is added before the definition loop so that its Effigy mutation is included
			// in the same pass.
			if (includeVoodoo) AddUnique(names, "Voodoo");
			foreach (WesleyMutationDefinition definition in WesleyDefinitions)
			{
				if (Contains(names, definition.BaseName)) AddUnique(names, definition.MutantName);
			}
		}

		/// <summary>
		/// Linear scan with exact, case-sensitive comparison.
		/// </summary>
		private static bool Contains(List<string> names, string value)
		{
			foreach (string name in names)
			{
				if (string.Equals(name, value, StringComparison.Ordinal)) return true;
			}
			return false;
		}

		/// <summary>
		/// Keeps the list free of duplicates that this class adds. Entries already present are
		/// never removed or reordered.
		/// </summary>
		private static void AddUnique(List<string> names, string value)
		{
			if (!Contains(names, value)) names.Add(value);
		}
	}

	/// <summary>
	/// Detects the two optional plugins through the BepInEx chainloader and installs Harmony
	/// patches on their types by reflection, so none of their types are referenced at compile time.
	/// Initialize must run once before any patched code runs. The prefixes and the postfix read the
	/// static state that Initialize sets.
	/// </summary>
	internal static class OptionalModCompatibility
	{
		internal const string WesleyGuid = "WesleysEnemies";
		internal const string BerserkerGuid = "Aolion.BerserkerEnemies_Reborn";
		internal static bool WesleyInstalled { get; private set; }
		internal static bool BerserkerInstalled { get; private set; }
		private static Type _berserkerPatchType;
		private static Type _berserkerControllerType;
		private static bool _initialized;

		/// <summary>
		/// Guarded by _initialized, so a second call does nothing even if it is given a different
		/// Harmony instance.
		/// </summary>
		internal static void Initialize(Harmony harmony)
		{
			if (_initialized) return;
			_initialized = true;

			// Detection requires both a registered plugin with that GUID and a resolvable AI type.
			WesleyInstalled = Chainloader.PluginInfos.ContainsKey(WesleyGuid) && AccessTools.TypeByName("WesleysEnemies.AI.Gusher") != null;
			if (WesleyInstalled)
			{
				Plugin.Log.LogInfo("[Compatibility] Wesley's Enemies detected: six optional mutations enabled.");
				// Each Voodoo method is patched only if it exists by that name. The three groups
				// get different prefixes: native attack states, state transitions and attack
				// impulse RPCs.
				string[] impulseNames = { "StateAttack", "StateLookUnderAttack" };
				foreach (string methodName in impulseNames)
				{
					MethodInfo impulse = AccessTools.Method(AccessTools.TypeByName("WesleysEnemies.AI.Voodoo"), methodName);
					if (impulse != null) harmony.Patch(impulse, prefix: new HarmonyMethod(typeof(OptionalModCompatibility), nameof(EffigyNativeAttackPrefix)));
				}

				string[] stateMethods = { "UpdateState", "UpdateStateRPC" };
				foreach (string methodName in stateMethods)
				{
					MethodInfo state = AccessTools.Method(AccessTools.TypeByName("WesleysEnemies.AI.Voodoo"), methodName);
					if (state != null) harmony.Patch(state, prefix: new HarmonyMethod(typeof(OptionalModCompatibility), nameof(EffigyStateTransitionPrefix)));
				}

				string[] attackMethods = { "AttackImpulseRPC", "UnderAttackImpulseRPC" };
				foreach (string methodName in attackMethods)
				{
					MethodInfo attack = AccessTools.Method(AccessTools.TypeByName("WesleysEnemies.AI.Voodoo"), methodName);
					if (attack != null) harmony.Patch(attack, prefix: new HarmonyMethod(typeof(OptionalModCompatibility), nameof(EffigyAttackImpulsePrefix)));
				}
			}

			PluginInfo berserkerPlugin;
			// If the Berserker GUID is not registered, the method ends here and BerserkerInstalled
			// stays false.
			if (!Chainloader.PluginInfos.TryGetValue(BerserkerGuid, out berserkerPlugin)) return;
			try
			{
				// ModPatch is looked up first in the plugin instance's own assembly. The fallback
				// accepts a global ModPatch only if its assembly name contains "BerserkerEnemies".
				Assembly berserkerAssembly = berserkerPlugin.Instance == null ? null : berserkerPlugin.Instance.GetType().Assembly;
				_berserkerPatchType = berserkerAssembly == null ? null : berserkerAssembly.GetType("ModPatch", false);
				if (_berserkerPatchType == null)
				{
					Type probe = AccessTools.TypeByName("ModPatch");
					if (probe != null && probe.Assembly.GetName().Name.IndexOf("BerserkerEnemies", StringComparison.OrdinalIgnoreCase) >= 0) _berserkerPatchType = probe;
				}
				MethodInfo original = _berserkerPatchType == null ? null : AccessTools.Method(_berserkerPatchType, "GetEnemyTypes");
				MethodInfo postfix = AccessTools.Method(typeof(OptionalModCompatibility), nameof(BerserkerEnemyTypesPostfix));
				// Without the GetEnemyTypes postfix, none of the other Berserker patches are
				// installed, and BerserkerInstalled stays false.
				if (original == null || postfix == null)
				{
					Plugin.Log.LogWarning("[Compatibility] BerserkerEnemies detected, but GetEnemyTypes was not found; name compatibility is disabled.");
					return;
				}
				harmony.Patch(original, postfix: new HarmonyMethod(postfix));

				_berserkerControllerType = _berserkerPatchType.Assembly.GetType("BerserkerController", false);
				MethodInfo hurt = AccessTools.Method(_berserkerPatchType, "EnemyHurt");
				// The hurt guard is installed only when the controller type was found, because the
				// guard searches ancestors for that type.
				if (_berserkerControllerType != null && hurt != null) harmony.Patch(hurt, prefix: new HarmonyMethod(typeof(OptionalModCompatibility), nameof(BerserkerHurtPrefixGuard)));
				MethodInfo despawn = AccessTools.Method(_berserkerPatchType, "DespawnPrefix");
				if (despawn != null) harmony.Patch(despawn, transpiler: new HarmonyMethod(typeof(OptionalModCompatibility), nameof(BerserkerDespawnOptionalInfoTranspiler)));
				BerserkerInstalled = true;
				Plugin.Log.LogInfo("[Compatibility] BerserkerEnemies name aliases installed; Berserker and mutation abilities can coexist on the same enemy.");
			}
			catch (Exception exception)
			{
				Plugin.Log.LogWarning("[Compatibility] BerserkerEnemies integration could not be installed: " + exception.Message);
			}
		}

		// Native attack impulses are suppressed for Effigy so they cannot trigger a second attack.
		private static bool EffigyAttackImpulsePrefix(Component __instance)
		{
			// Returning true lets the original Voodoo RPC run. Only an enemy whose parent chain
			// holds an Effigy fusion has it skipped.
			WesleyMutationFusion fusion = __instance.GetComponentInParent<WesleyMutationFusion>();
			return fusion == null || fusion.Kind != WesleyMutationKind.Effigy;
		}

		// Effigy keeps native attack states disabled, but maps a requested attack state to the
		// Follow state so its procedural animations remain.
		private static bool EffigyStateTransitionPrefix(Component __instance, object __0, MethodBase __originalMethod)
		{
			// __0 is the requested state enum, which is compared by its name.
			WesleyMutationFusion fusion = __instance.GetComponentInParent<WesleyMutationFusion>();
			if (fusion == null || fusion.Kind != WesleyMutationKind.Effigy || __0 == null) return true;
			string requested = __0.ToString();
			if (requested != "Attack" && requested != "LookUnderAttack") return true;
			// Before redirecting, the player currently targeted by the Voodoo AI is warned.
			fusion.WarnNativeVictim(ReworkAccess.Read<PlayerAvatar>(__instance, "_playerTarget"));
			object follow = Enum.Parse(__0.GetType(), "Follow");
			// For the RPC variant, CurrentState is written directly. Otherwise UpdateState is
			// called with Follow, which re-enters this prefix. That nested call sees "Follow",
			// returns true, and lets the original run, so the recursion stops after one level.
			if (__originalMethod.Name == "UpdateStateRPC") ReworkAccess.Write(__instance, "CurrentState", follow);
			else ReworkAccess.Call(__instance, "UpdateState", follow);
			return false;
		}

		// Native attack states are skipped for Effigy; when it may attack, the host warns the
		// targeted player and returns the enemy to its Follow state.
		private static bool EffigyNativeAttackPrefix(Component __instance)
		{
			// Every Effigy call is skipped. Only the host, and only when CanAttack is true, warns
			// the target and switches to Follow. On clients, or while CanAttack is false, the
			// native attack state simply does nothing.
			WesleyMutationFusion fusion = __instance.GetComponentInParent<WesleyMutationFusion>();
			if (fusion == null || fusion.Kind != WesleyMutationKind.Effigy) return true;
			if (SemiFunc.IsMasterClientOrSingleplayer() && fusion.CanAttack)
			{
				fusion.WarnNativeVictim(ReworkAccess.Read<PlayerAvatar>(__instance, "_playerTarget"));
				FieldInfo currentState = AccessTools.Field(__instance.GetType(), "CurrentState");
				MethodInfo updateState = AccessTools.Method(__instance.GetType(), "UpdateState");
				// The enum type comes from the CurrentState field itself. If either the field or
				// UpdateState is missing, no transition happens.
				if (currentState != null && updateState != null) updateState.Invoke(__instance, new[] { Enum.Parse(currentState.FieldType, "Follow") });
			}
			return false;
		}

		// Berserker may invoke DespawnRPC without arguments although it declares a PhotonMessageInfo
		// parameter. Supply a default value in that case.
		private static IEnumerable<CodeInstruction> BerserkerDespawnOptionalInfoTranspiler(IEnumerable<CodeInstruction> instructions)
		{
			// Every call to MethodBase.Invoke(object, object[]) is retargeted to a static helper
			// with the same stack shape: the MethodBase instance becomes its first argument,
			// followed by the target and the argument array.
			MethodInfo invoke = AccessTools.Method(typeof(MethodBase), "Invoke", new[] { typeof(object), typeof(object[]) });
			MethodInfo corrected = AccessTools.Method(typeof(OptionalModCompatibility), nameof(BerserkerDespawnInvoke));
			foreach (CodeInstruction instruction in instructions)
			{
				if (instruction.Calls(invoke))
				{
					instruction.opcode = OpCodes.Call;
					instruction.operand = corrected;
				}
				yield return instruction;
			}
		}

		/// <summary>
		/// For example, invoking EnemyParent.DespawnRPC with an empty array, when it declares a
		/// single PhotonMessageInfo parameter, is turned into a call with
		/// default(PhotonMessageInfo). Every other invocation passes through unchanged.
		/// </summary>
		private static object BerserkerDespawnInvoke(MethodBase method, object target, object[] arguments)
		{
			if (method.DeclaringType == typeof(EnemyParent) && method.Name == "DespawnRPC" && arguments.Length == 0)
			{
				ParameterInfo[] parameters = method.GetParameters();
				if (parameters.Length == 1 && parameters[0].ParameterType == typeof(PhotonMessageInfo)) return method.Invoke(target, new object[] { default(PhotonMessageInfo) });
			}
			return method.Invoke(target, arguments);
		}

		// ModPatch.EnemyHurt can null its controller after a native despawn wins a race. Only skip if
		// that controller has disappeared; normal Berserker enemies retain their original behavior.
		private static bool BerserkerHurtPrefixGuard(Enemy _enemy, ref bool __result, ref bool __0)
		{
			if (_enemy == null) { __0 = false; __result = false; return false; }
			for (Transform parent = _enemy.transform.parent; parent != null; parent = parent.parent)
			{
				if (_berserkerControllerType != null && parent.GetComponent(_berserkerControllerType) != null) return true;
			}
			__result = true;
			return false;
		}

		private static void BerserkerEnemyTypesPostfix(ref List<string> __result)
		{
			// A null result is replaced with an empty list, so the expansion always has a list to
			// work on.
			if (__result == null) __result = new List<string>();
			bool hidden = ReadStaticBool("enableHidden", false);
			// ModPatch's containModded flag decides whether Voodoo is added to the list.
			bool includeVoodoo = ReadStaticBool("containModded", false);
			OptionalEnemyCatalog.ExpandBerserkerNames(__result, hidden, WesleyInstalled, includeVoodoo);
		}

		/// <summary>
		/// A missing field makes AccessTools.Field return null, and the resulting exception is
		/// caught, so the fallback is returned. A value that is not a bool also yields the
		/// fallback.
		/// </summary>
		private static bool ReadStaticBool(string fieldName, bool fallback)
		{
			try
			{
				object value = _berserkerPatchType == null ? null : AccessTools.Field(_berserkerPatchType, fieldName).GetValue(null);
				return value is bool ? (bool)value : fallback;
			}
			catch { return fallback; }
		}
	}

	// Skips the native rigidbody hurt handler until the grab object and enemy are available.
	[HarmonyPatch(typeof(HurtCollider), "EnemyHurtRigidbody")]
	internal static class NativeEnemyHurtRigidbodyInitializationGuard
	{
		private static bool Prefix(EnemyRigidbody _enemyRigidbody, PhysGrabObject _physGrabObject)
		{
			// Unity's bool conversion treats a null or destroyed rigidbody as false, and in that
			// case the original handler runs. Otherwise the original runs only when both the grab
			// object and the rigidbody's enemy exist.
			if (!(bool)_enemyRigidbody) return true;
			return _physGrabObject != null && _enemyRigidbody.enemy != null;
		}
	}
	// Leaves a delayed, damaging echo from the teleport departure point toward the nearest player.
	public sealed class ParallaxFusion : ReworkedMutation
	{
		internal static readonly Color AuraColor = new Color(0.05f, 0.95f, 1f);
		/// <summary>
		/// Earliest time at which the next echo may be sent. For example, an echo sent at Now 10
		/// blocks teleports at 10.5 and allows one at 11.
		/// </summary>
		private double _next;
		private void Awake() { Setup(AuraColor); }
		internal void RecordTeleport(Vector3 departure, bool intro)
		{
			if (!ReworkRules.ShouldLeaveEcho(intro, Host, Living) || ReworkAccess.Now < _next) return;
			// The echo is aimed at the player nearest the departure point, with 22 passed as the
			// search range. If there is no such player, no echo is made.
			PlayerAvatar target = FusionShared.NearestPlayer(departure, 22f);
			if (target == null) return;
			// The direction is flattened to the horizontal plane. A target less than 0.1 units
			// away horizontally, such as one directly above, falls back to the enemy's forward
			// direction.
			Vector3 direction = target.transform.position - departure; direction.y = 0f;
			if (direction.sqrMagnitude < 0.01f) direction = transform.forward;
			_next = ReworkAccess.Now + 1d;
			// The payload is the departure point and a unit direction. Receive relies on exactly
			// these two points.
			Send(1, new[] { departure, direction.normalized });
		}
		/// <summary>
		/// Any payload that does not have exactly two points is ignored. The kind value is not
		/// checked here.
		/// </summary>
		protected override void Receive(int kind, Vector3[] points, int[] ids, double time, float value) { if (points.Length == 2) this.Effect<ParallaxEcho>("Parallax departure echo").Initialize(this, points[0], points[1], time); }
	}
	public sealed class ParallaxEcho : MonoBehaviour
	{
		private ParallaxFusion _source; private Vector3 _origin; private Vector3 _end; private double _time;
		private bool _hit; private LineRenderer _outline; private LineRenderer _line; private LineRenderer _arrow;
		internal void Initialize(ParallaxFusion source, Vector3 origin, Vector3 direction, double time)
		{
			// Beam points are raised 0.7 units. The afterimage body and head are placed from the
			// unraised origin.
			_source = source; _origin = origin + Vector3.up * 0.7f; _time = time;
			// The beam's end is clipped to cover within 6 units along the direction, ignoring the
			// source enemy's own hierarchy.
			_end = FusionShared.ClipToDefaultCover(_origin, direction, 6f, source.Root);
			GameObject body = ReworkVisual.Shape(transform, PrimitiveType.Capsule, origin + Vector3.up * 0.82f, new Vector3(0.62f, 0.82f, 0.62f), ParallaxFusion.AuraColor);
			body.name = "Parallax afterimage body";
			GameObject head = ReworkVisual.Shape(transform, PrimitiveType.Sphere, origin + Vector3.up * 1.78f, Vector3.one * 0.58f, Color.white);
			head.name = "Parallax afterimage head";
			FusionShared.SpawnWarningRing(origin, ParallaxFusion.AuraColor, 0.12f, 1.2f, 1f);
			// The wide white outline sits under the narrower aura-coloured line, which frames the
			// beam.
			_outline = ReworkVisual.Line(transform, Color.white, 0.28f, _origin, _end);
			_line = ReworkVisual.Line(transform, ParallaxFusion.AuraColor, 0.14f, _origin, _end);
			Vector3 forward = (_end - _origin).normalized;
			Vector3 side = Vector3.Cross(Vector3.up, forward).normalized;
			body.transform.rotation = head.transform.rotation = Quaternion.LookRotation(forward, Vector3.up);
			// The arrowhead base sits 0.75 units back from the end, with its arms 0.55 units to
			// either side.
			Vector3 arrowBase = _end - forward * 0.75f;
			_arrow = ReworkVisual.Line(transform, ParallaxFusion.AuraColor, 0.18f, arrowBase + side * 0.55f, _end, arrowBase - side * 0.55f);
		}
		private void Update()
		{
			// The echo disappears immediately if its enemy is gone or no longer living.
			if (_source == null || !_source.Living) { Destroy(gameObject); return; }
			float age = (float)(ReworkAccess.Now - _time);
			// Before the strike, the widths pulse. For example, at age 0.1 the pulse is about
			// 0.997, which gives an outline width of about 0.32. After the strike they stay fixed
			// and wider.
			float pulse = Mathf.Abs(Mathf.Sin(age * 15f));
			_outline.widthMultiplier = _hit ? 0.8f : 0.22f + pulse * 0.1f;
			_line.widthMultiplier = _hit ? 0.42f : 0.1f + pulse * 0.09f;
			_arrow.widthMultiplier = _hit ? 0.5f : 0.13f + pulse * 0.09f;
			// The strike happens once, one second after the timestamp carried in the payload, and
			// _hit prevents it from repeating.
			if (!_hit && age >= 1f)
			{
				_hit = true;
				Vector3 forward = (_end - _origin).normalized;
				// The end is clipped again at strike time, so cover that appeared after Initialize
				// shortens the damaging segment. The arrowhead is not moved.
				_end = FusionShared.ClipToDefaultCover(_origin, forward, (_end - _origin).magnitude, _source.Root);
				_outline.SetPosition(1, _end); _line.SetPosition(1, _end);
				// On contact the whole echo turns white.
				_line.startColor = _line.endColor = Color.white; _outline.startColor = _outline.endColor = Color.white; _arrow.startColor = _arrow.endColor = Color.white;
				// Each client only damages its own local player. A hit needs the player to be
				// alive, the chest within 1.1 units of the segment, and a clear line from the
				// origin to the chest.
				foreach (PlayerAvatar target in FusionShared.AllPlayers()) if (ReworkAccess.Alive(target) && FusionShared.IsLocalPlayer(target) && FusionShared.DistanceToSegment(ReworkAccess.Chest(target), _origin, _end) <= 1.1f && ReworkAccess.Clear(_origin, ReworkAccess.Chest(target), _source.Root)) FusionShared.HurtOwnedPlayer(target, ReworkRules.EchoDamage, _origin, _source.Enemy);
				ReworkVisual.Burst(_origin, ParallaxFusion.AuraColor, 1.5f);
			}
			// The echo is removed 0.35 seconds after the strike.
			if (age >= 1.35f) Destroy(gameObject);
		}
	}

	// Floor validation for ground hazards.
	internal static class GroundHazardRules
	{
		internal static bool ValidFloor(float height, float reference, float normal)
		{
			// Accepts a slope value of at least 0.6 and a height inside a 5-unit band around the
			// reference. For example, with a reference of 10, heights from 5.35 to 10.35 pass.
			return normal >= 0.6f && height <= reference + 0.35f && height >= reference - 4.65f;
		}
	}

	// Small, testable Hydroshock geometry rules. The wave pauses between the doubled rings so a
	// player can move between gaps instead of needing to outrun the entire radial sweep.
	internal static class HydroshockRules
	{
		internal const float Gap = 0.3f;
		internal const float Travel = 0.6f;

		internal static bool Sweep(float previousAge, float currentAge, float warning, int wave, float radius, out float previousRadius, out float currentRadius)
		{
			// Wave n starts Gap seconds after wave n-1, and each ring takes Travel seconds to
			// grow. Since Gap is shorter than Travel, consecutive rings are in motion at the same
			// time.
			float start = warning + wave * Gap;
			// Radius grows linearly from 0.25 to the full radius. For example, with warning 1,
			// wave 2 and radius 4, the start is 1.6, and age 1.9 gives 0.25 + 3.75 × 0.5 = 2.125.
			float From(float age) { return 0.25f + (radius - 0.25f) * Math.Max(0f, Math.Min(1f, (age - start) / Travel)); }
			previousRadius = From(previousAge);
			currentRadius = From(currentAge);
			// True when time advanced and the frame's age interval overlaps the wave's moving
			// window. The two radii let the caller test the band swept during that frame.
			return currentAge >= start && previousAge < start + Travel && currentAge > previousAge;
		}
	}
#endregion
}

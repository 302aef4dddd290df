/*
 * Adds an infection loop to the slow-mouth enemy: when its jaw latches onto a player, that player
 * becomes an infected host, and once the jaw lets go the host sheds larvae from their back every
 * few seconds for a limited time. Two Harmony postfixes pass the native jaw-spawn and
 * attached-puke events to the Broodspitter component. A per-scene manager tracks infected players
 * and runs their timers, while a shared larva tracker caps, ages and despawns the larvae it
 * spawns. A pulsing collar marks each infected player, and private game members are reached
 * through reflection handles resolved once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Lorrato.MutantEnemies.Core;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Lorrato.MutantEnemies.Mutations;

/// <summary>
/// Reflection handles into private members of the slow-mouth enemy, its animator, the attached jaw,
/// the physics grab object and the larva. A lookup that finds nothing leaves its handle null, so
/// callers read them with null checks or ?.Invoke.
/// </summary>
internal static class BroodspitterNative
{
    internal static readonly FieldInfo Visuals = AccessTools.Field(typeof(EnemySlowMouth), "enemyVisuals");
    internal static readonly FieldInfo EnemyCollider = AccessTools.Field(typeof(EnemySlowMouth), "enemyCollider");
    internal static readonly FieldInfo MouthTransform = AccessTools.Field(typeof(EnemySlowMouth), "mouthTransform");
    internal static readonly FieldInfo PlayerTarget = AccessTools.Field(typeof(EnemySlowMouth), "playerTarget");
    internal static readonly FieldInfo IdlePukeCooldown = AccessTools.Field(typeof(EnemySlowMouth), "idlePukeCooldown");
    internal static readonly FieldInfo Anim = AccessTools.Field(typeof(EnemySlowMouth), "enemySlowMouthAnim");
    internal static readonly FieldInfo UpperJaw = AccessTools.Field(typeof(EnemySlowMouthAnim), "upperJaw");
    internal static readonly FieldInfo LowerJaw = AccessTools.Field(typeof(EnemySlowMouthAnim), "lowerJaw");
    internal static readonly FieldInfo AttachedMouth = AccessTools.Field(typeof(EnemySlowMouthAttached), "enemySlowMouth");
    internal static readonly FieldInfo MassOriginal = AccessTools.Field(typeof(PhysGrabObject), "massOriginal");
    internal static readonly Action<Larva, float> LarvaAttackDelay = Bind<Action<Larva, float>>(typeof(Larva), "AttackDelaySet");
    internal static readonly Func<Larva, bool> LarvaPhysGrabbed = Bind<Func<Larva, bool>>(typeof(Larva), "PhysGrabbed");
    internal static readonly Action<Larva> LarvaDestroyEffects = Bind<Action<Larva>>(typeof(Larva), "DestroyEffectsPlay");

    /// <summary>
    /// True only when the handles listed here all resolved; callers can test it before relying on
    /// them.
    /// </summary>
    internal static bool Ready => Visuals != null && EnemyCollider != null && MouthTransform != null && PlayerTarget != null && IdlePukeCooldown != null
        && Anim != null && UpperJaw != null && LowerJaw != null && LarvaAttackDelay != null;

    /// <summary>
    /// Returns null instead of throwing when the method is missing, so the static initializer still
    /// completes and the delegate is simply null.
    /// </summary>
    private static T Bind<T>(Type owner, string methodName) where T : Delegate
    {
        MethodInfo method = AccessTools.Method(owner, methodName);
        return method == null ? null : AccessTools.MethodDelegate<T>(method);
    }
}

/// <summary>
/// Tracks larvae spawned through TrySpawn across all owners. It enforces a per-owner limit and a
/// global limit of 10, and ages larvae out after 42 seconds unless a player is holding them.
/// Entries whose object was destroyed elsewhere are pruned lazily before each operation.
/// </summary>
internal static class BroodLarvaPool
{
    private sealed class TrackedLarva
    {
        internal GameObject GameObject;
        internal Larva Component;
        internal Broodspitter Owner;
        /// <summary>
        /// World.Now at spawn, compared against the 42-second lifetime in PruneAndAge.
        /// </summary>
        internal double BornAt;
    }

    private static readonly List<TrackedLarva> Active = new();

    internal static IReadOnlyList<Larva> GetActiveLarvaeForTest()
    {
        PruneDead();
        List<Larva> result = new(Active.Count);
        for (int index = 0; index < Active.Count; index++) result.Add(Active[index].Component);
        return result;
    }
    /// <summary>
    /// Prunes first so destroyed larvae do not count toward the owner's limit.
    /// </summary>
    internal static int CountFor(Broodspitter owner)
    {
        PruneDead();
        int n = 0; for (int i = 0; i < Active.Count; i++) if (Active[i].Owner == owner) n++;
        return n;
    }

    /// <summary>
    /// Host only. Returns false when the scene is unloaded, a limit is hit and recycling is off or
    /// finds nothing unheld, the prefab is missing, or the spawned object lacks a Larva. On success
    /// the larva gets a 1.1-second attack delay and is tracked. A coroutine in the target scene
    /// then applies the launch velocity and a random spin.
    /// </summary>
    internal static bool TrySpawn(Scene scene, Vector3 position, Quaternion rotation, Vector3 velocity, Broodspitter owner,
        int maxPerOwner, bool allowRecycle)
    {
        if (!World.Host || !scene.IsValid() || !scene.isLoaded) return false;
        PruneDead();
        // Per-owner limit first: with maxPerOwner 6 and six live larvae, that owner's oldest
        // unheld larva is despawned to make room, or the spawn fails if all six are held.
        if (owner != null && CountFor(owner) >= maxPerOwner && (!allowRecycle || !TryRecycleOldest(owner))) return false;
        // Global limit of 10; TryRecycleOldest(null) may remove any owner's oldest unheld larva.
        if (Active.Count >= 10 && (!allowRecycle || !TryRecycleOldest(null))) return false;
        GameObject prefab = BroodspitterArt.LarvaPrefab;
        if (prefab == null) return false;
        GameObject spawned;
        // In a networked room the larva is a Photon room object created from the resource path.
        // Offline it is a local copy of the prefab, moved into the requested scene if it landed
        // elsewhere.
        if (SemiFunc.IsMultiplayer() && PhotonNetwork.InRoom)
            spawned = PhotonNetwork.InstantiateRoomObject("Larva/Larva", position, rotation, 0, null);
        else
        {
            spawned = UnityEngine.Object.Instantiate(prefab, position, rotation);
            if (spawned != null && spawned.scene != scene) SceneManager.MoveGameObjectToScene(spawned, scene);
        }
        if (spawned == null) return false;
        Larva larva = spawned.GetComponent<Larva>();
        if (larva == null)
        {
            // Without a Larva component the object could not be tracked or aged, so it is removed
            // at once.
            UnityEngine.Object.Destroy(spawned);
            return false;
        }
        BroodspitterNative.LarvaAttackDelay?.Invoke(larva, 1.1f);
        Active.Add(new TrackedLarva { GameObject = spawned, Component = larva, Owner = owner, BornAt = World.Now });
        // Random direction with magnitude 6.5, used as the initial angular velocity.
        Vector3 randomTorque = UnityEngine.Random.onUnitSphere * 6.5f;
        MutationSceneRoutines.Run(LaunchWhenReady(spawned, velocity, randomTorque), scene);
        return true;
    }

    /// <summary>
    /// Walks backwards because DespawnItem removes from the list. Larvae aged 42 seconds or more
    /// are despawned unless held, and held ones are checked again on later calls. If the grab-check
    /// delegate is null, every larva counts as unheld.
    /// </summary>
    internal static void PruneAndAge()
    {
        PruneDead();
        double now = World.Now;
        for (int index = Active.Count - 1; index >= 0; index--)
        {
            TrackedLarva item = Active[index];
            if (now - item.BornAt < 42d) continue;
            bool held = BroodspitterNative.LarvaPhysGrabbed?.Invoke(item.Component) ?? false;
            if (!held) DespawnItem(index);
        }
    }

    /// <summary>
    /// Active is in spawn order, so the first unheld match is the oldest. Returning right after
    /// DespawnItem avoids using the shifted indices. Returns false when every candidate is held or
    /// none belongs to the owner.
    /// </summary>
    private static bool TryRecycleOldest(Broodspitter matchOwner)
    {
        for (int index = 0; index < Active.Count; index++)
        {
            TrackedLarva item = Active[index];
            if (matchOwner != null && item.Owner != matchOwner) continue;
            bool held = BroodspitterNative.LarvaPhysGrabbed?.Invoke(item.Component) ?? false;
            if (held) continue;
            DespawnItem(index);
            return true;
        }
        return false;
    }

    /// <summary>
    /// The entry is removed before destruction, so it goes even when the object is already gone.
    /// Destroy effects play first, with any exception logged once. Photon destruction is used only
    /// when this client owns the view; otherwise a local Destroy.
    /// </summary>
    private static void DespawnItem(int index)
    {
        TrackedLarva item = Active[index];
        Active.RemoveAt(index);
        if (item.GameObject == null) return;
        try { BroodspitterNative.LarvaDestroyEffects?.Invoke(item.Component); }
        catch (Exception ex) { Log.Once("brood-larva-destroy-fx", ex.Message); }
        PhotonView view = item.GameObject.GetComponent<PhotonView>();
        if (SemiFunc.IsMultiplayer() && PhotonNetwork.InRoom && view != null && view.IsMine)
            PhotonNetwork.Destroy(item.GameObject);
        else UnityEngine.Object.Destroy(item.GameObject);
    }

    /// <summary>
    /// Drops entries whose object or component is destroyed or whose scene is no longer valid, such
    /// as after a level unload.
    /// </summary>
    internal static void PruneDead()
    {
        for (int index = Active.Count - 1; index >= 0; index--)
        {
            TrackedLarva item = Active[index];
            if (item.GameObject == null || item.Component == null || !item.GameObject.scene.IsValid()) Active.RemoveAt(index);
        }
    }

    /// <summary>
    /// Waits up to 0.5 seconds of frame time for the grab object to report spawned and the
    /// rigidbody to turn non-kinematic, then sets velocity and spin once. The timer also runs down
    /// while spawn is pending, so a slow larva just keeps its own motion.
    /// </summary>
    private static IEnumerator LaunchWhenReady(GameObject spawned, Vector3 velocity, Vector3 torque)
    {
        PhysGrabObject phys = spawned.GetComponent<PhysGrabObject>();
        Rigidbody rb = phys != null ? phys.rb : spawned.GetComponent<Rigidbody>();
        float timer = 0.5f;
        while (timer > 0f)
        {
            if (spawned == null) yield break;
            if (phys != null && !phys.spawned) { timer -= UnityEngine.Time.deltaTime; yield return null; continue; }
            if (rb != null && !rb.isKinematic)
            {
                rb.linearVelocity = velocity; rb.angularVelocity = torque;
                yield break;
            }
            timer -= UnityEngine.Time.deltaTime;
            yield return null;
        }
    }
}

/// <summary>
/// One per loaded scene, created on demand and registered by scene handle. Each infected host,
/// keyed by player id, is either attached, with the timer held at 16 seconds, or detached, counting
/// down 16 seconds and dropping a larva every 3.2 seconds.
/// </summary>
internal sealed class BroodInfectionManager : MonoBehaviour
{
    private sealed class InfectedHost
    {
        internal PlayerAvatar Player;
        internal Broodspitter Owner;
        internal Enemy SourceEnemy;
        internal bool Attached;
        /// <summary>
        /// Seconds of shedding left once detached; refilled to 16 while attached.
        /// </summary>
        internal double RemainingSeconds;
        /// <summary>
        /// Seconds since the last drop; it keeps its remainder past 3.2.
        /// </summary>
        internal float DropTimer;
    }

    private static readonly Dictionary<int, BroodInfectionManager> Managers = new();
    private readonly Dictionary<int, InfectedHost> _hosts = new();
    private int _sceneHandle;
    private double _lastStepAt;

    /// <summary>
    /// Removes entries whose manager object was destroyed, which Unity's overloaded == reports as
    /// null.
    /// </summary>
    internal static void Prune()
    {
        List<int> remove = new();
        foreach (KeyValuePair<int, BroodInfectionManager> pair in Managers)
            if (pair.Value == null) remove.Add(pair.Key);
        for (int index = 0; index < remove.Count; index++) Managers.Remove(remove[index]);
    }

    private static BroodInfectionManager ForScene(Scene scene)
    {
        if (!scene.IsValid() || !scene.isLoaded) return null;
        // Reuses the registered manager only if it is alive, enabled and in this scene. Otherwise
        // a new director object is created there, with its step clock starting now.
        if (Managers.TryGetValue(scene.handle, out BroodInfectionManager manager) && manager != null
            && manager.isActiveAndEnabled && manager.gameObject.scene == scene) return manager;
        Managers.Remove(scene.handle);
        GameObject go = new("Broodspitter infection director");
        SceneManager.MoveGameObjectToScene(go, scene);
        manager = go.AddComponent<BroodInfectionManager>();
        manager._sceneHandle = scene.handle;
        manager._lastStepAt = World.Now;
        Managers[scene.handle] = manager;
        return manager;
    }

    /// <summary>
    /// Called when the jaw latches. Creates or reuses the player's entry, points it at this owner
    /// and holds the timer at 16. The collar shows until now + 18, two seconds past the countdown.
    /// </summary>
    internal static void SetAttached(Scene scene, Broodspitter owner, PlayerAvatar player)
    {
        if (!World.Host || !World.Alive(player)) return;
        BroodInfectionManager manager = ForScene(scene);
        if (manager == null) return;
        int id = World.Id(player);
        if (!manager._hosts.TryGetValue(id, out InfectedHost entry))
        {
            entry = new InfectedHost { Player = player };
            manager._hosts[id] = entry;
        }
        entry.Owner = owner;
        entry.SourceEnemy = owner.GetComponent<Enemy>();
        entry.Attached = true;
        entry.RemainingSeconds = 16d;
        entry.DropTimer = 0f;
        HostPustuleVisual.Sync(player, World.Now + 16d + 2d);
    }

    /// <summary>
    /// Acts only when the player is attached to this same owner, so one enemy cannot detach
    /// another's host. If the player is alive it drops a larva at once, starts the 16-second
    /// countdown and broadcasts the state through the owner.
    /// </summary>
    internal static void MarkDetached(Scene scene, Broodspitter owner, PlayerAvatar player)
    {
        if (!World.Host) return;
        BroodInfectionManager manager = ForScene(scene);
        if (manager == null) return;
        int id = World.Id(player);
        if (!manager._hosts.TryGetValue(id, out InfectedHost entry) || entry.Owner != owner || !entry.Attached) return;
        entry.Attached = false;
        entry.RemainingSeconds = 16d;
        entry.DropTimer = 0f;
        if (World.Alive(player))
        {
            SpawnFromHost(manager.gameObject.scene, entry);
            // The collar keeps the later of its end times, so an earlier now + 18 from SetAttached
            // still holds.
            HostPustuleVisual.Sync(player, World.Now + 16d);
            if (owner != null && owner.isActiveAndEnabled)
                owner.BroadcastInfectionState(player, true, 16f);
        }
    }

    /// <summary>
    /// Checks every scene's manager, since the player id alone does not say which scene holds the
    /// entry.
    /// </summary>
    internal static bool IsInfected(PlayerAvatar player)
    {
        if (player == null) return false;
        int id = World.Id(player);
        foreach (BroodInfectionManager manager in Managers.Values)
            if (manager != null && manager._hosts.ContainsKey(id)) return true;
        return false;
    }

    private void Update()
    {
        if (!World.Host) return;
        double now = World.Now;
        // Real time since the last step, capped at 0.25 seconds: a 2-second hitch drains only 0.25
        // seconds from the countdown and drop timer.
        float delta = Mathf.Clamp((float)(now - _lastStepAt), 0f, 0.25f);
        _lastStepAt = now;
        // Each manager calls this, so the shared pool is aged once per manager per frame.
        BroodLarvaPool.PruneAndAge();
        if (_hosts.Count == 0) return;

        // Iterates a copy of the keys because entries are removed inside the loop.
        List<int> ids = new(_hosts.Keys);
        for (int index = 0; index < ids.Count; index++)
        {
            int id = ids[index];
            InfectedHost entry = _hosts[id];
            if (!World.Alive(entry.Player))
            {
                HostPustuleVisual.Sync(entry.Player, 0d);
                _hosts.Remove(id);
                continue;
            }
            if (entry.Attached)
            {
                // The latch is checked every frame, not left to MarkDetached alone. If the owner
                // is gone, disabled or no longer latched, the host turns detached, drops a larva,
                // and falls through to start counting down this frame.
                if (entry.Owner == null || !entry.Owner.isActiveAndEnabled || !entry.Owner.IsLatchedTo(entry.Player))
                {
                    entry.Attached = false;
                    entry.DropTimer = 0f;
                    SpawnFromHost(gameObject.scene, entry);
                }
                else
                {
                    entry.RemainingSeconds = 16d;
                    HostPustuleVisual.Sync(entry.Player, World.Now + 16d + 2d);
                    continue;
                }
            }
            // Example: after detaching with 16 seconds, drops follow near 3.2, 6.4, 9.6 and 12.8
            // seconds; at about 16 the entry is removed before the drop check.
            entry.RemainingSeconds -= delta;
            if (entry.RemainingSeconds <= 0d)
            {
                HostPustuleVisual.Sync(entry.Player, 0d);
                _hosts.Remove(id);
                continue;
            }
            entry.DropTimer += delta;
            if (entry.DropTimer >= 3.2f)
            {
                entry.DropTimer -= 3.2f;
                SpawnFromHost(gameObject.scene, entry);
            }
        }
    }

    /// <summary>
    /// Places the larva behind and to one side of the chest, facing backwards, and launches it
    /// back, sideways and up. Effects play only when the pool accepts the spawn, at six per owner
    /// with recycling.
    /// </summary>
    private static void SpawnFromHost(Scene scene, InfectedHost entry)
    {
        if (!World.Alive(entry.Player)) return;
        Vector3 core = World.Chest(entry.Player);
        Vector3 forwardSource = entry.Player.localCamera != null ? entry.Player.localCamera.GetOverrideTransform().forward : entry.Player.transform.forward;
        Vector3 forward = new Vector3(forwardSource.x, 0f, forwardSource.z);
        // Looking nearly straight up or down leaves a horizontal length under 0.1; world forward
        // then stands in so Normalize has a usable direction.
        if (forward.sqrMagnitude < 0.01f) forward = Vector3.forward; forward.Normalize();
        Vector3 side = Vector3.Cross(Vector3.up, forward).normalized * (UnityEngine.Random.value < 0.5f ? -0.45f : 0.45f);
        Vector3 position = Broodspitter.SafeSpawnPoint(core, -forward * 0.48f + side + Vector3.up * 0.12f, 0.55f);
        // The 0.45 side offset times 1.6 gives a 0.72 sideways push against 2.1 backward and 1.9
        // up.
        Vector3 launchVelocity = -forward * 2.1f + side * 1.6f + Vector3.up * 1.9f;
        if (!BroodLarvaPool.TrySpawn(scene, position, Quaternion.LookRotation(-forward, Vector3.up), launchVelocity,
            entry.Owner, 6, true)) return;
        BroodspitterArt.SpawnBurst(scene, position, Vector3.up);
        NativeSounds.Play(NativeSounds.Variant("broodspitter.pop", () => BroodspitterArt.LarvaPrefab?.GetComponent<Larva>()?.soundDestroySplat,
            1.08f, 0.9f), position, 1f);
    }

    /// <summary>
    /// Unregisters only while the registry still points at this instance, so a replacement made for
    /// the same scene stays registered.
    /// </summary>
    private void OnDisable() { if (Managers.TryGetValue(_sceneHandle, out BroodInfectionManager current) && ReferenceEquals(current, this)) Managers.Remove(_sceneHandle); }
    private void OnDestroy() { if (Managers.TryGetValue(_sceneHandle, out BroodInfectionManager current) && ReferenceEquals(current, this)) Managers.Remove(_sceneHandle); }
}

/// <summary>
/// Per-player pulsing collar shown while an infection lasts. Sync adds it on demand and only
/// extends its end time. It removes itself once the time passes, the player dies or the avatar is
/// gone.
/// </summary>
internal sealed class HostPustuleVisual : MonoBehaviour
{
    /// <summary>
    /// Shared by all instances; each Update sets the colour and applies it to its own renderer at
    /// once.
    /// </summary>
    private static readonly MaterialPropertyBlock Block = new();
    private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");
    private PlayerAvatar _player;
    private Transform _collar;
    private Renderer _renderer;
    private double _until;

    internal bool HasVisibleCollar => _collar != null && _collar.gameObject.activeInHierarchy && World.Now < _until;

    /// <summary>
    /// An end time at or before now, or a dead player, removes the visual; passing 0 clears it.
    /// </summary>
    internal static void Sync(PlayerAvatar player, double until)
    {
        if (player == null) return;
        HostPustuleVisual component = player.GetComponent<HostPustuleVisual>();
        if (until <= World.Now || !World.Alive(player))
        {
            if (component != null) component.Clear();
            return;
        }
        if (component is null) component = player.gameObject.AddComponent<HostPustuleVisual>();
        component._player = player;
        // A shorter end time never cuts an existing one short; only Clear resets it to zero.
        component._until = Math.Max(component._until, until);
        component.EnsureCollar();
    }

    /// <summary>
    /// Builds the collar once, under the avatar visuals when present, 0.92 units up at scale 1.15.
    /// </summary>
    private void EnsureCollar()
    {
        if (_collar != null) return;
        Transform parent = _player.playerAvatarVisuals != null ? _player.playerAvatarVisuals.transform : _player.transform;
        _collar = BroodspitterArt.Piece("HostPustuleCollar", parent);
        _collar.localPosition = new Vector3(0f, 0.92f, 0f);
        _collar.localScale = Vector3.one * 1.15f;
        _renderer = _collar.GetComponent<Renderer>();
    }

    private void Update()
    {
        if (_player == null || !World.Alive(_player) || World.Now >= _until) { Clear(); return; }
        if (_collar != null)
        {
            // Horizontal scale swings between 1.01 and 1.29 and vertical between 0.97 and 1.33, at
            // different rates.
            float horizontal = 1.15f + 0.14f * Mathf.Sin(Time.time * 5.2f);
            _collar.localScale = new Vector3(horizontal, 1.15f + 0.18f * Mathf.Cos(Time.time * 6.4f), horizontal);
        }
        if (_renderer != null)
        {
            // Emission brightness runs from 0.75 to 1.30: the inner term maps the sine to 0..1
            // before the 0.55 scale.
            float pulse = 0.75f + 0.55f * (0.5f + 0.5f * Mathf.Sin(Time.time * 4.5f));
            Block.SetColor(EmissionColorId, Color.white * pulse);
            _renderer.SetPropertyBlock(Block);
        }
    }

    /// <summary>
    /// Destroys the collar, then this component; the next Sync adds a new one.
    /// </summary>
    private void Clear()
    {
        _until = 0d;
        if (_collar != null) Destroy(_collar.gameObject);
        _collar = null;
        Destroy(this);
    }

    private void OnDestroy() { if (_collar != null) Destroy(_collar.gameObject); _collar = null; }
}

/// <summary>
/// After the native jaw spawns on a player, tells the enemy's Broodspitter, if any, which player it
/// latched onto.
/// </summary>
[HarmonyPatch(typeof(EnemySlowMouth), "SpawnPlayerJaw")]
internal static class BroodspitterSpawnJawPatch
{
    private static void Postfix(EnemySlowMouth __instance, PlayerAvatar _targetPlayerAvatar)
        => __instance.GetComponent<Broodspitter>()?.OnHostJawAttached(_targetPlayerAvatar);
}

/// <summary>
/// When an attached jaw enters Puking, reads its owning slow-mouth through reflection and notifies
/// that enemy's Broodspitter; any missing link makes it do nothing.
/// </summary>
[HarmonyPatch(typeof(EnemySlowMouthAttached), "StateSet")]
internal static class BroodspitterAttachedPukePatch
{
    private static void Postfix(EnemySlowMouthAttached __instance, EnemySlowMouthAttached.State newState)
    {
        if (newState != EnemySlowMouthAttached.State.Puking) return;
        object mouth = BroodspitterNative.AttachedMouth?.GetValue(__instance);
        (mouth as EnemySlowMouth)?.GetComponent<Broodspitter>()?.OnHostAttachedVomit();
    }
}

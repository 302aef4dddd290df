/*
 * Spawns the game's shop grenade as a networked room object and turns it into a projectile driven
 * by the host. Launch runs only on the host: it spawns the prefab with a tag and death-sector
 * payload, sets the fuse, stores the velocity and flags a launch request. Awake reads the same
 * payload back on each copy, so the fuse length stays consistent, and it disables the toggle,
 * extraction and equipping. Start hands ArmAndLaunch to a scene routine, which waits for the
 * physics body before arming and applying velocity. Update keeps the toggle disabled and refreshes
 * the enemy collision ignores.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using static Lorrato.MutantEnemies.Core.World;

namespace Lorrato.MutantEnemies.Core;

[DefaultExecutionOrder(1000)]
public sealed class BoomdayGrenade : MonoBehaviour
{
    internal const string Tag = "lorrato.boomday.grenade.v3";
    internal const float Fuse = 3f;

    /// <summary>
    /// Reflection handles for non-public fields; either may be null, and every use goes through ?.
    /// so a missing field is skipped instead of throwing.
    /// </summary>
    private static readonly FieldInfo ToggleDisabled = AccessTools.Field(typeof(ItemToggle), "disabled");
    private static readonly FieldInfo Spawned = AccessTools.Field(typeof(PhysGrabObject), "spawned");
    private readonly HashSet<Collider> _ignored = new();
    private ItemGrenade _grenade;
    private ItemToggle _toggle;
    private PhysGrabObject _body;
    private Collider[] _colliders = Array.Empty<Collider>();
    private Vector3 _launch;
    private bool _launchRequested;
    private float _collisionAt;
    private int _deathSector;
    internal bool Launched { get; private set; }
    internal Vector3 LaunchVelocity => _launch;
    internal bool FromDeath => _deathSector != 0;
    /// <summary>
    /// For a death sector s from 1 to 8 the fuse is 3.8 + ((s - 1) % 4) * 0.2, so sectors 1 and 5
    /// give 3.8 s and sectors 4 and 8 give 4.4 s; sector 0 uses the plain 3 s Fuse.
    /// </summary>
    internal float FuseDuration => FromDeath ? 3.8f + ((_deathSector - 1) % 4) * 0.2f : Fuse;

    /// <summary>
    /// Either a BoomdayGrenade on the object or a parent, or a PhotonView carrying the tagged
    /// payload, is enough to count the object as one of these grenades.
    /// </summary>
    internal static bool IsOurs(Component component) =>
        component.GetComponentInParent<BoomdayGrenade>() != null ||
        TryReadBoomdayData(component, out _);

    private static bool TryReadBoomdayData(Component component, out int deathSector)
    {
        deathSector = 0;
        var view = component.GetComponentInParent<PhotonView>();
        var data = view != null ? view.InstantiationData : null;
        // Only a room view whose instantiation data is exactly the tag string followed by an int
        // from 0 to 8 is accepted; anything else returns false with deathSector left at 0.
        if (view == null || !view.IsRoomView || data == null || data.Length != 2 ||
            data[0] as string != Tag || data[1] is not int signedSector ||
            signedSector is < 0 or > 8)
        {
            return false;
        }
        deathSector = signedSector;
        return true;
    }

    internal static BoomdayGrenade Launch(Vector3 position, Vector3 velocity, Transform source, int deathSector = 0)
    {
        // Only the host spawns, and a non-finite position or velocity stops the call before any
        // network spawn.
        if (!Host || !Finite(position) || !Finite(velocity))
        {
            return null;
        }
        var item = Lorrato.MergedEnemyMod.Plugin.GetGrenadeItem();
        if (item?.prefab?.Prefab == null)
        {
            Log.Once("boomday:grenade", "Boomday Boy could not find the native shop grenade.");
            return null;
        }
        var instance = NetworkPrefabs.SpawnNetworkPrefab(
            item.prefab, position, Quaternion.identity, 0, new object[] { Tag, deathSector });
        if (instance == null) return null;
        // Reuses a component already on the instance, otherwise adds one; the sector and fuse are
        // then set directly rather than relying on Awake's payload read.
        var grenade = instance.GetComponent<BoomdayGrenade>() ?? instance.AddComponent<BoomdayGrenade>();
        grenade._deathSector = deathSector;
        grenade._grenade.tickTime = grenade.FuseDuration;
        grenade._launch = velocity;
        grenade._launchRequested = true;
        // Ignoring enemies right away covers the frames before the first throttled scan in Update.
        grenade.IgnoreEnemies();
        return grenade;
    }

    private void Awake()
    {
        _grenade = GetComponent<ItemGrenade>();
        _toggle = GetComponent<ItemToggle>();
        _body = GetComponent<PhysGrabObject>();
        _colliders = GetComponentsInChildren<Collider>(true);
        TryReadBoomdayData(this, out _deathSector);
        _grenade.isSpawnedGrenade = true;
        _grenade.tickTime = FuseDuration;
        _toggle.autoTurnOffWhenEquipped = false;
        ToggleDisabled?.SetValue(_toggle, true);
        Native.ItemBlockExtraction?.SetValue(GetComponent<ItemAttributes>(), true);
        var equippable = GetComponent<ItemEquippable>();
        if (equippable != null) equippable.enabled = false;
    }

    private void Start()
    {
        if (Host && _launchRequested)
        {
            MutationSceneRoutines.Run(ArmAndLaunch(), gameObject.scene);
        }
    }

    private IEnumerator ArmAndLaunch()
    {
        // Wait up to 3 s for the native physics body to initialise before arming, so the fuse is
        // not consumed by waiting.
        float deadline = Time.realtimeSinceStartup + 3f;
        // The loop ends once the rigidbody exists, is non-kinematic and the spawned flag is true
        // or unreadable, or when the object is gone, or after 3 real-time seconds.
        while (this != null && _body != null && Time.realtimeSinceStartup < deadline &&
               (_body.rb == null || _body.rb.isKinematic || Spawned?.GetValue(_body) is bool spawned && !spawned))
        {
            yield return null;
        }
        if (this == null || _body?.rb == null || !Host)
        {
            yield break;
        }
        // Still kinematic or unspawned after the deadline means the body never initialised, so the
        // grenade is destroyed instead of launched.
        if (_body.rb.isKinematic || Spawned?.GetValue(_body) is bool native && !native)
        {
            Log.Once("boomday:grenade-timeout", "Boomday Boy removed a grenade whose native physics did not initialize.");
            GetComponent<PhysGrabObjectImpactDetector>().DestroyObject(false, true);
            yield break;
        }
        _grenade.isSpawnedGrenade = true;
        _grenade.tickTime = FuseDuration;
        _toggle.ToggleItem(true, -1);
        _body.rb.linearVelocity = _launch;
        _body.rb.angularVelocity = new Vector3(3.1f, 2.3f, -2.8f);
        Launched = true;
    }

    private void Update()
    {
        if (_grenade == null) return;
        ToggleDisabled?.SetValue(_toggle, true);
        // The toggle is forced disabled every frame, but enemy scans run at most once per 0.25 s
        // of unscaled time.
        if (Time.unscaledTime < _collisionAt) return;
        _collisionAt = Time.unscaledTime + 0.25f;
        IgnoreEnemies();
    }

    // Ignore collisions between this grenade and every enabled enemy collider, once per collider.
    private void IgnoreEnemies()
    {
        var director = EnemyDirector.instance;
        if (director?.enemiesSpawned == null) return;
        foreach (var enemy in director.enemiesSpawned)
        {
            if (enemy == null) continue;
            foreach (var collider in enemy.GetComponentsInChildren<Collider>(true))
            {
                // Disabled or inactive colliders are not added to _ignored, so a later scan
                // retries them once they become active.
                if (!collider.enabled || !collider.gameObject.activeInHierarchy || !_ignored.Add(collider)) continue;
                foreach (var ownCollider in _colliders)
                {
                    if (ownCollider != null) Physics.IgnoreCollision(ownCollider, collider);
                }
            }
        }
    }
}

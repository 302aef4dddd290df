/*
 * Has a fused enemy, on the host, claim a nearby loose valuable, then tells every client to turn
 * it into a runaway. Every 0.4 seconds, while no effect is active and a living player is within 18
 * units, the host scans physics objects within 14 units, nearest first. It takes the first free
 * valuable that is unclaimed, can be seen, and is not an item, enemy or death head. It sends that
 * object's id; Receive checks it again locally before starting a TricksterLootRunner. Awake also
 * raises every hurt collider's player damage to at least 50.
 */
using System;
using System.Linq;
using Photon.Pun;
using UnityEngine;

namespace Lorrato.MergedEnemyMod;

public sealed class TricksterFusion : ReworkedMutation
{
    internal static readonly Color AuraColor = new(0.6f, 0.3f, 0.9f);
    private double _next;
    /// <summary>
    /// The chosen object in single player, where Receive uses it instead of looking up a view id.
    /// </summary>
    private PhysGrabObject _soloItem;

    /// <summary>
    /// Uses the physics body position when there is one, otherwise the transform.
    /// </summary>
    private Vector3 Position => Body?.rb != null ? Body.rb.position : transform.position;

    private void Awake()
    {
        Setup(AuraColor);
        foreach (var hurt in Root.GetComponentsInChildren<HurtCollider>(true)) hurt.playerDamage = Mathf.Max(hurt.playerDamage, 50);
        _next = ReworkAccess.Now + 1d;
    }

    protected override void Update()
    {
        base.Update();
        // Being grabbed counts as disabled: effects are cleared and the next attempt waits at
        // least one second.
        if (!Living || Stunned || (Body != null && Body.grabbed))
        {
            ClearEffects();
            _next = Math.Max(_next, ReworkAccess.Now + 1d);
            return;
        }
        // Only one runaway at a time.
        if (!Host || Effects.Count > 0 || ReworkAccess.Now < _next) return;
        // Retry interval when nothing suitable is found.
        _next = ReworkAccess.Now + 0.4;
        if (!ReworkAccess.Alive(FusionShared.NearestPlayer(Position, 18f))) return;
        var objects = FusionShared.PhysObjectsInRadius(Position, 14f);
        objects.Sort((a, b) => (a.transform.position - Position).sqrMagnitude.CompareTo((b.transform.position - Position).sqrMagnitude));
        foreach (var item in objects)
        {
            if (item == null || item.rb == null || item.grabbed || item.rb.isKinematic || !item.isActiveAndEnabled) continue;
            if (item.GetComponentInParent<ValuableObject>() == null || item.GetComponentInParent<ItemAttributes>() != null ||
                item.GetComponentInParent<EnemyParent>() != null || item.GetComponentInParent<PlayerDeathHead>() != null) continue;
            if (item.GetComponent<TricksterLootClaim>()?.Owner != null || !ReworkAccess.Clear(Position + Vector3.up * 0.6f, item.rb.position, Root)) continue;
            var view = item.GetComponent<PhotonView>();
            // The id is the view id in multiplayer or the instance id otherwise, through
            // ReworkRules.ObjectId; zero means no usable id.
            int id = ReworkRules.ObjectId(SemiFunc.IsMultiplayer(), view != null ? view.ViewID : 0, item.GetInstanceID());
            if (id == 0) continue;
            _soloItem = item;
            Send(1, null, new[] { id });
            // A successful claim sets a five-second cooldown.
            _next = ReworkAccess.Now + 5d;
            return;
        }
    }

    protected override void Receive(int kind, Vector3[] points, int[] ids, double time, float value)
    {
        // Checked again on each client, since the state may have changed after the host sent the
        // message.
        if (kind != 1 || ids.Length != 1 || !Living || Stunned || Effects.Count > 0) return;
        PhysGrabObject item = SemiFunc.IsMultiplayer()
            ? PhotonView.Find(ids[0])?.GetComponent<PhysGrabObject>()
            : _soloItem;
        if (item == null || item.grabbed || item.GetComponentInParent<ValuableObject>() == null || item.GetComponent<TricksterLootClaim>()?.Owner != null) return;
        Effect<TricksterLootRunner>("Trickster runaway valuable").Initialize(this, item, time);
    }
}

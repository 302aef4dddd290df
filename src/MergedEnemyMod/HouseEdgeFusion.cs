/*
 * Adds a team rule to the spinning enemy each time it enters its Spin state, with the host
 * detecting that change. The host sets a centre at the targeted player's floor position and
 * collects the players within HouseRadius who can be seen from it. It sends the colour the wheel
 * lands on as the message kind, along with that centre and the sorted player ids. Every client
 * then creates a HouseColorRule from the message. On green, the host also heals nearby enemies and
 * gives them resistance; on pink, it moves players around in a ring.
 */
using System.Collections.Generic;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.AI;

namespace Lorrato.MergedEnemyMod;

public sealed class HouseEdgeFusion : ReworkedMutation
{
    internal static readonly Color AuraColor = new(0.95f, 0.8f, 0.08f);
    private EnemySpinny _spinny;
    /// <summary>
    /// State from the last frame, used to react only on the frame the Spin state begins.
    /// </summary>
    private EnemySpinny.State _previous;

    private void Awake()
    {
        _spinny = GetComponent<EnemySpinny>();
        Setup(AuraColor);
        _previous = _spinny.currentState;
    }

    protected override void Update()
    {
        base.Update();
        var state = _spinny.currentState;
        // Needs the previous state to differ, so a Spin that lasts many frames triggers once.
        if (Host && Living && state == EnemySpinny.State.Spin && _previous != EnemySpinny.State.Spin)
        {
            var player = ReworkAccess.Read<PlayerAvatar>(_spinny, "playerTarget", null);
            // Uses the enemy's own position when there is no targeted player.
            Vector3 center = ReworkAccess.Floor(player != null ? player.transform.position : transform.position);
            var players = FusionShared.PlayersInRadius(center, ReworkRules.HouseRadius);
            players.RemoveAll(player => !ReworkAccess.Clear(center + Vector3.up, ReworkAccess.Chest(player), Root));
            // Sorting by id fixes the order of the sent ids and of the pink rotation.
            players.Sort((a, b) => ReworkAccess.PlayerId(a).CompareTo(ReworkAccess.PlayerId(b)));
            var identities = new List<int>();
            foreach (var target in players) identities.Add(ReworkAccess.PlayerId(target));
            EnemySpinny.Colors color = _spinny.GetCurrentColorbyAngle(_spinny.targetAngleDegrees);
            // The colour's enum value travels as the message kind; Receive casts it back.
            Send((int)color, new[] { center }, identities.ToArray());
            if (color == EnemySpinny.Colors.Green)
            {
                var director = EnemyDirector.instance;
                if (director?.enemiesSpawned != null)
                    foreach (var enemy in director.enemiesSpawned)
                    {
                        if (enemy == null) continue;
                        var health = enemy.GetComponentInChildren<EnemyHealth>();
                        if (health == null || ReworkAccess.Read(health, "dead", false)) continue;
                        if ((health.transform.position - center).sqrMagnitude > ReworkRules.HouseRadius * ReworkRules.HouseRadius ||
                            !ReworkAccess.Clear(center + Vector3.up, health.transform.position + Vector3.up, Root)) continue;
                        // Missing health is health.health minus the current value, not below zero;
                        // with 100 and 40 and a HouseStrength of 3, the heal is min(60, 30) = 30.
                        int loss = Mathf.Max(0, health.health - FusionShared.GetHealthCurrent(health));
                        if (loss > 0) health.Heal(Mathf.Min(loss, ReworkRules.HouseStrength * 10));
                        // Applied to every living enemy in range with a clear line, including
                        // unhurt ones.
                        FusionShared.ApplyDamageResistanceAtLeast(health, 0.4f, 6f);
                    }
            }
            if (color == EnemySpinny.Colors.Pink && players.Count >= 2)
            {
                var destinations = new Vector3[players.Count];
                // Player i goes to where player i+1 stands; with A, B and C, A takes B's place, B
                // takes C's and C takes A's.
                for (int i = 0; i < players.Count; i++)
                {
                    // One failed spot, with no nav mesh within 0.75 units or a blocked capsule,
                    // cancels the whole swap, so nobody is moved.
                    if (!NavMesh.SamplePosition(players[(i + 1) % players.Count].transform.position, out var sample, 0.75f, NavMesh.AllAreas) ||
                        Physics.CheckCapsule(sample.position + Vector3.up * 0.4f, sample.position + Vector3.up * 1.1f, 0.3f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
                    {
                        destinations = null; break;
                    }
                    destinations[i] = sample.position + Vector3.up * 0.1f;
                }
                if (destinations != null)
                    for (int i = 0; i < players.Count; i++) PlayerTeleportHelper.Trigger(players[i], destinations[i], 0, -1);
            }
        }
        // Updated every frame on every client, whether or not it is the host.
        _previous = state;
    }

    protected override void Receive(int kind, Vector3[] points, int[] ids, double time, float value)
    {
        // Ignores messages that do not carry exactly one centre.
        if (points.Length != 1) return;
        Effect<HouseColorRule>("House Edge five colour rule").Initialize(this, (EnemySpinny.Colors)kind, points[0], ids, time);
    }
}

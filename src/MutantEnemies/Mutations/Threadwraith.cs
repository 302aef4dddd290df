/*
 * Threadwraith mutation. Setup requires the native Robe controller, warms the robe art, and binds
 * a RobeHaunt on the parent, reusing an existing one. Signal broadcasts one point, which OnEvent
 * turns into a robe cue.
 */
using HarmonyLib;
using Lorrato.MutantEnemies.Core;
using Photon.Pun;
using UnityEngine;

namespace Lorrato.MutantEnemies.Mutations;

public sealed class Threadwraith : Mutation
{
    internal const string Title = "Threadwraith";
    public override string MutationName => Title;
    protected override Color? AuraColor => MutationCatalog.Find(27)?.Color;

    protected override void Setup()
    {
        var robe = GetComponent<EnemyRobe>();
        var parent = Root.GetComponent<EnemyParent>();
        if (robe == null || parent == null || !RobeNative.Ready)
            throw new System.InvalidOperationException("Threadwraith's native Robe controller is unavailable.");
        RobeActors.EnsureRegistered();
        RobeArt.WarmScene(gameObject.scene, robe, transform.position);
        var memory = parent.GetComponent<RobeHaunt>() ?? parent.gameObject.AddComponent<RobeHaunt>();
        memory.Bind(this, robe, parent);
    }

    internal void Signal(int kind, Vector3 at) => Broadcast(kind, new[] { at });
    protected override void OnEvent(in MutationEvent e)
    {
        // Events with anything but one point, or older than 1.5, are dropped, so late or malformed
        // broadcasts play no cue.
        if (e.Points.Length != 1 || e.Age > 1.5f)
            return;
        var robe = GetComponent<EnemyRobe>();
        if (e.Kind == 1)
        {
            if (robe != null)
                robe.robeAnim.SpawnParticlesImpulse();
            // Kind 1 also bursts the robe's particles and cues with this robe and true; kind 2
            // cues with no robe and false.
            RobeArt.Cue(robe, e.Points[0], true);
        }
        else if (e.Kind == 2)
            RobeArt.Cue(null, e.Points[0], false);
    }
}

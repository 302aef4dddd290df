/*
 * Each client publishes its assembly's module version id as a player property in the room and,
 * once per second, compares the value each other player published, logging whether they run the
 * same build. Nothing runs until MarkReady. Tick is meant to be called repeatedly and clears its
 * per-room state whenever the current room object changes.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Lorrato.MutantEnemies.Core;

// Every assembly exposes a MVID. It identifies this build without depending on a hand-maintained number.
internal static class MutationPeerBuild
{
    /// <summary>
    /// The module version id changes with each compilation, and the "N" form (32 hex digits, no
    /// hyphens) is the format Tick parses back.
    /// </summary>
    private static readonly Guid Build = typeof(Plugin).Module.ModuleVersionId;
    private static readonly string BuildStamp = Build.ToString("N");

    internal const string Property = "lorrato.mutant2.build";

    private static Room _room;
    private static bool _ready;
    private static bool _published;
    private static float _nextCheck;
    private static readonly Dictionary<int, Peer> Peers = new();

    internal static void MarkReady()
    {
        _ready = true;
        Log.Info($"[Mutation Sync] Ready 2.1.3/{BuildStamp}.");
    }

    internal static void Tick()
    {
        if (!_ready)
            return;

        var room = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom : null;
        if (!ReferenceEquals(room, _room))
        {
            _room = room;
            _nextCheck = 0;
            _published = false;
            Peers.Clear();
        }
        if (room == null || PhotonNetwork.LocalPlayer == null)
            return;

        var now = Time.realtimeSinceStartup;
        if (now < _nextCheck)
            return;
        _nextCheck = now + 1;

        // Retried on each check until SetCustomProperties reports success.
        if (!_published)
            _published = PhotonNetwork.LocalPlayer.SetCustomProperties(
                new Hashtable { [Property] = BuildStamp });

        foreach (var player in room.Players.Values)
        {
            if (player.IsLocal || player.IsInactive)
                continue;
            var actor = player.ActorNumber;
            if (!Peers.TryGetValue(actor, out var peer))
                Peers.Add(actor, peer = new(now));

            // A missing or unparsable property leaves Guid.Empty.
            var build = Guid.Empty;
            if (player.CustomProperties.TryGetValue(Property, out var value) &&
                value is string text)
                Guid.TryParseExact(text, "N", out build);
            // A player is logged only when their value changes, and since Reported starts null the
            // first value always counts as a change. An empty value stays silent until seven
            // seconds after the player is first seen: first seen at 10 s with no property, the
            // warning comes at the first check at or after 17 s.
            if (peer.Reported == build || build == Guid.Empty && now < peer.WarnAt)
                continue;

            peer.Reported = build;
            if (build == Build)
                Log.Info($"[Mutation Sync] Player #{actor} reports the same build.");
            else if (build == Guid.Empty)
                Log.Warn($"[Mutation Sync] Player #{actor} has not reported a build. Check their BepInEx startup log and active profile.");
            else
                Log.Warn($"[Mutation Sync] Player #{actor} reports a different build ({build:N}).");
        }
    }

    private sealed class Peer
    {
        internal readonly float WarnAt;
        internal Guid? Reported;

        internal Peer(float now)
        {
            WarnAt = now + 7;
        }
    }
}

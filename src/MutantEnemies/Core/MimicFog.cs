using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using Lorrato.MutantEnemies.Mutations;

namespace Lorrato.MutantEnemies.Core
{
    // Fog density field around the live Necromancer casters (distance math,
    // no visual of its own).  The environment fog override and voice mute
    // are its consumers.
    [DefaultExecutionOrder(9500)]
    internal sealed class MimicFog : MonoBehaviour
    {
        internal const float Radius = 24f;
        internal static readonly Color Color = new Color(.20f, .23f, .25f);
        static MimicFog _instance;
        static readonly List<Necromancer> Sources = new List<Necromancer>();
        /// <summary>
        /// Duplicate sources are ignored. The first Add creates the single host object, and
        /// DontDestroyOnLoad keeps it across scene loads.
        /// </summary>
        internal static void Add(Necromancer source) { if (!Sources.Contains(source)) Sources.Add(source); if (_instance != null) return; var go = new GameObject("Necromancer native fog and receive-volume override"); DontDestroyOnLoad(go); _instance = go.AddComponent<MimicFog>(); }
        internal static void Remove(Necromancer source) { Sources.Remove(source); }
        // Drops sources that were destroyed without Remove().
        internal static void Prune() { Sources.RemoveAll(s => s == null); }
        /// <summary>
        /// Uses the chest while the player is alive or has no active death head. Otherwise it uses
        /// the death head.
        /// </summary>
        internal static Vector3 Position(PlayerAvatar player)
        { var b = Native.Read<PlayerDeathHead>(Native.AvatarDeathHead, player); return World.Alive(player) || b == null || !b.isActiveAndEnabled ? World.Chest(player) : b.transform.position; }
        internal static float Strength(Vector3 point)
        {
            float v = 0f;
            foreach (var s in Sources)
            {
                if (s == null || !s.FogLive) continue;
                float d = Vector3.Distance(point, s.Center);
                // The strongest caster wins and values are not summed. Strength is 0 beyond 24 m
                // and rises linearly to 1 at 20 m, so at 22 m it is 0.5.
                v = Mathf.Max(v, Mathf.Clamp01((Radius - d) / 4f));
            }
            return v;
        }
        /// <summary>
        /// The 0.05 threshold means within about 23.8 m of a live caster. A player never blocks
        /// themselves.
        /// </summary>
        internal static bool Blocks(PlayerAvatar listener, PlayerAvatar speaker)
        { return listener != speaker && (Strength(Position(listener)) > 0.05f || Strength(Position(speaker)) > 0.05f); }
        void Update()
        {
            // Sources is static and outlives scenes, so destroyed casters are dropped every frame.
            Sources.RemoveAll(source => source == null);
            if (Sources.Count == 0) return;
            // Each client tints its fog from its own local player's distance
            // to the casters.
            var player = World.Players.FirstOrDefault(p => p != null && World.IsLocal(p));
            var env = EnvironmentDirector.Instance; if (player == null || env == null) return;
            // With no fog at the local player, the environment fog is left untouched.
            float f = Strength(Position(player)); if (f <= 0f) return;
            env.OverrideFogColor(Color.Lerp(RenderSettings.fogColor, Color, f), .12f);
            // The far fog distance shrinks from 18 at the edge to 7 at full strength.
            env.OverrideFogDistance(new Vector2(2f, Mathf.Lerp(18f, 7f, f)), .12f);
        }
    }

    // Before VoiceChat's own Update, mutes a speaker when either the local
    // listener or the speaker is inside the fog.
    [HarmonyPatch(typeof(PlayerVoiceChat), "Update")]
    internal static class NecromancerVoiceFogPatch
    {
        static void Prefix(PlayerVoiceChat __instance)
        {
            var a = Native.Read<PlayerAvatar>(Native.VoiceAvatar, __instance); var local = World.Players.FirstOrDefault(p => p != null && World.IsLocal(p));
            if (a != null && local != null && MimicFog.Blocks(local, a)) __instance.OverrideVolumeMute(.12f);
        }
    }
}

/*
 * Binds the Ronin attack settings from the BepInEx config into the static ReworkRules fields. R
 * reads a float limited to the range from 0.1 up to a per-setting maximum, which is 30 unless
 * given. N reads damage from 0 to 500 with one shared description.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Lorrato.MergedEnemyMod
{
    internal static class ReworkConfiguration
    {
        internal static void Bind(ConfigFile config)
        {
            ReworkRules.ChargeDamage = N(config, "Ronin", "ChargeContactDamage", 60, -1);
            ReworkRules.TrailDamage = N(config, "Ronin", "DelayedTrailDamage", 75, -1);
            ReworkRules.ChargeWarning = R(config, "Ronin", "ChargeWarningSeconds", 1,
                "World-space warning before fixed-direction charge.");
            ReworkRules.TrailDelay = R(config, "Ronin", "TrailExplosionDelay", 2,
                "Delay after the charge ends before its actual path explodes.");
            // The half-width passes its own maximum of 8 in place of the usual 30.
            ReworkRules.TrailHalfWidth = R(config, "Ronin", "TrailExplosionHalfWidth", 1.5f,
                "Half-width of the player-only delayed blast.", 8);
        }

        private static float R(
            ConfigFile config, string section, string key, float value,
            string description, float max = 30) =>
            config.Bind(section, key, value, new ConfigDescription(description,
                new AcceptableValueRange<float>(.1f, max))).Value;

        private static int N(
            ConfigFile config, string section, string key, int value, int previousDefault =
            -1) =>
            config.Bind(section, key, value, new ConfigDescription(
                "Player damage for the reworked attack. Host setting is synchronized.",
                new AcceptableValueRange<int>(0, 500))).Value;

    }
}

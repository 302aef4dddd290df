/*
 * Finds game Sounds and components on item and enemy prefabs, and caches what it finds. Variant
 * and Preload copy a found Sound, scale it and cache it by key. ItemPart and EnemyPart search
 * prefabs in three passes: name hints, then entries in the RunManager's prefab pools, then every
 * prefab. The first component found is cached by type. Failed lookups are never cached, so they
 * are retried on the next call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Lorrato.MutantEnemies.Core
{
    internal static class NativeSounds
    {
        /// <summary>
        /// Case-insensitive substring test. It returns true if any hint appears in any of the three
        /// non-empty strings. An empty hints array returns false.
        /// </summary>
        private static bool MatchesHint(string a, string b, string c, string[] hints)
        {
            for (int i = 0; i < hints.Length; i++)
            {
                string h = hints[i];
                if ((!string.IsNullOrEmpty(a) && a.IndexOf(h, StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (!string.IsNullOrEmpty(b) && b.IndexOf(h, StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (!string.IsNullOrEmpty(c) && c.IndexOf(h, StringComparison.OrdinalIgnoreCase) >= 0)) return true;
            }
            return false;
        }

        private static readonly Dictionary<string, Sound> Cache = new Dictionary<string, Sound>();
        /// <summary>
        /// The part caches are keyed by component type. A cached entry that Unity reports as
        /// destroyed is looked up again.
        /// </summary>
        private static readonly Dictionary<Type, Component> EnemyPartCache = new Dictionary<Type, Component>();
        private static readonly Dictionary<Type, Component> ItemPartCache = new Dictionary<Type, Component>();
        /// <summary>
        /// Private RunManager fields read by reflection. If a field is absent, the FieldInfo is
        /// null and that pool is skipped.
        /// </summary>
        private static readonly FieldInfo SinglePoolField = AccessTools.Field(typeof(RunManager), "singleplayerPool");
        private static readonly FieldInfo MultiPoolField = AccessTools.Field(typeof(RunManager), "multiplayerPool");

        /// <summary>
        /// Returns true when the resource path is a key in the single-player pool dictionary or in
        /// the multiplayer pool's ResourceCache.
        /// </summary>
        private static bool IsPooled(string key)
        {
            if (string.IsNullOrEmpty(key)) return false;
            RunManager run = RunManager.instance;
            if (run == null) return false;
            IDictionary single = SinglePoolField?.GetValue(run) as IDictionary;
            if (single != null && single.Contains(key)) return true;
            MultiplayerPool multi = MultiPoolField?.GetValue(run) as MultiplayerPool;
            if (multi != null && multi.ResourceCache.ContainsKey(key)) return true;
            return false;
        }

        /// <summary>
        /// Maps a component type to fragments of its setup or prefab names. Only the first pass of
        /// EnemyPart uses it.
        /// </summary>
        private static readonly Dictionary<Type, string[]> EnemyHints = new Dictionary<Type, string[]>
        {
            [typeof(EnemyRobe)] = new[] { "Robe" },
            [typeof(EnemySnatcher)] = new[] { "Snatcher", "Pony" },
            [typeof(EnemyBang)] = new[] { "Bang" },
            [typeof(EnemyBangAnim)] = new[] { "Bang" },
            [typeof(EnemyBeamer)] = new[] { "Beamer", "Clown" },
            [typeof(EnemySlowWalker)] = new[] { "Slow Walker", "Trudge" },
            [typeof(EnemySlowWalkerAnim)] = new[] { "Slow Walker", "Trudge" },
            [typeof(EnemyCeilingEye)] = new[] { "Ceiling Eye", "Peeper" },
            [typeof(EnemyCeilingEyeAnim)] = new[] { "Ceiling Eye", "Peeper" },
            [typeof(EnemySlowMouth)] = new[] { "Slow Mouth", "Spewer" },
            [typeof(EnemyFloater)] = new[] { "Floater", "Mentalist" },
            [typeof(EnemyFloaterAnim)] = new[] { "Floater", "Mentalist" },
            [typeof(EnemyDuck)] = new[] { "Duck" },
            [typeof(EnemyAnimal)] = new[] { "Animal" },
            [typeof(EnemyTumbler)] = new[] { "Tumbler", "Chef" },
            [typeof(EnemyHunter)] = new[] { "Hunter", "Huntsman" },
            [typeof(EnemyValuableThrower)] = new[] { "Valuable Thrower", "Rugrat" },
            [typeof(EnemyGnome)] = new[] { "Gnome" },
            [typeof(EnemyBombThrower)] = new[] { "Bomb Thrower", "Cleanup" }
        };
        /// <summary>
        /// The same kind of hint table for item components, used by ItemPart.
        /// </summary>
        private static readonly Dictionary<Type, string[]> ItemHints = new Dictionary<Type, string[]>
        {
            [typeof(ItemMine)] = new[] { "Mine" },
            [typeof(ItemMineStun)] = new[] { "Mine Stun", "Stun" },
            [typeof(ItemStaffTorque)] = new[] { "Staff", "Torque" },
            [typeof(ItemMeleeWhip)] = new[] { "Whip" }
        };

        internal static Sound Variant(string key, Func<Sound> find, float pitch = 1f, float jitter = 1f)
        {
            Sound cached;
            // A key that is already cached returns its first copy, so later pitch and jitter
            // arguments for that key are ignored.
            if (Cache.TryGetValue(key, out cached)) return cached;
            Sound source;
            try { source = find(); }
            catch (Exception e) { Log.Once("sound-source:" + key, "Native sound source " + key + " could not be read: " + e.Message); return null; }
            // The Sound is rejected when it has no clip array, an empty one, or only null clips.
            if (source?.Sounds == null || source.Sounds.Length == 0 || source.Sounds.All(c => c == null)) return null;
            Sound copy = Copy(source);
            // Both values scale the source's own. For example, a source pitch of 1.2 with pitch
            // 0.8 gives 0.96, and jitter scales volume in the same way.
            copy.Pitch = source.Pitch * pitch;
            copy.Volume = source.Volume * jitter;
            Cache[key] = copy;
            return copy;
        }

        /// <summary>Sound.CopySound copies clips only.</summary>
        private static Sound Copy(Sound source)
        {
            Sound copy = new Sound();
            Sound.CopySound(source, copy);
            // The copy starts without an AudioSource, even when the source has one.
            copy.Source = null;
            copy.FalloffMultiplier = source.FalloffMultiplier;
            copy.OffscreenVolume = source.OffscreenVolume;
            copy.OffscreenFalloff = source.OffscreenFalloff;
            return copy;
        }

        /// <summary>
        /// Does nothing without an AudioManager. A playback error is logged once, keyed by the name
        /// of the first clip.
        /// </summary>
        internal static void Play(Sound sound, Vector3 position, float volume = 1f)
        {
            if (sound == null || AudioManager.instance == null) return;
            try { sound.Play(position, volume, 1f, 1f, 1f); }
            catch (Exception e) { Log.Once("cue:" + sound.Sounds?.FirstOrDefault()?.name, "A native sound cue could not play: " + e.Message); }
        }

        internal static T ItemPart<T>() where T : Component
        {
            Component cached;
            // The cast goes through object because the cache stores Components.
            if (ItemPartCache.TryGetValue(typeof(T), out cached) && cached != null) return (T)(object)cached;
            string[] hints;
            // Types without an ItemHints entry skip straight to the pooled pass.
            if (ItemHints.TryGetValue(typeof(T), out hints))
                foreach (Item item in REPOLib.Modules.Items.AllItems.Where(i => i != null && i.prefab != null && MatchesHint(i.name, i.itemName, i.prefab.PrefabName, hints)))
                {
                    GameObject o = item.prefab.Prefab;
                    // The search includes inactive children, so disabled parts of a prefab are
                    // found too.
                    T p = o != null ? o.GetComponentInChildren<T>(true) : null;
                    if (p != null) return CacheItemPart(p);
                }
            // The second pass accepts any component of the type found on an item whose resource
            // path is pooled for the current run.
            foreach (Item item in REPOLib.Modules.Items.AllItems.Where(i => i != null && i.prefab != null && IsPooled(i.prefab.ResourcePath)))
            {
                GameObject o = item.prefab.Prefab;
                T p = o != null ? o.GetComponentInChildren<T>(true) : null;
                if (p != null) return CacheItemPart(p);
            }
            // The last pass accepts the first component of the type found on any item prefab.
            foreach (Item item in REPOLib.Modules.Items.AllItems)
            {
                GameObject o = item?.prefab?.Prefab;
                T p = o != null ? o.GetComponentInChildren<T>(true) : null;
                if (p != null) return CacheItemPart(p);
            }
            return null;
        }

        internal static T EnemyPart<T>() where T : Component
        {
            Component cached;
            if (EnemyPartCache.TryGetValue(typeof(T), out cached) && cached != null) return (T)(object)cached;
            string[] hints;
            if (EnemyHints.TryGetValue(typeof(T), out hints))
                foreach (EnemySetup setup in REPOLib.Modules.Enemies.AllEnemies)
                {
                    if (setup?.spawnObjects == null) continue;
                    foreach (PrefabRef prefab in setup.spawnObjects)
                    {
                        // The hints are matched against the setup name, the prefab name and the
                        // resource path.
                        if (prefab == null || !MatchesHint(setup.name, prefab.PrefabName, prefab.ResourcePath, hints)) continue;
                        GameObject o = prefab.Prefab;
                        T p = o != null ? o.GetComponentInChildren<T>(true) : null;
                        if (p != null) return CacheEnemyPart(p);
                    }
                }
            foreach (EnemySetup setup in REPOLib.Modules.Enemies.AllEnemies)
            {
                if (setup?.spawnObjects == null) continue;
                foreach (PrefabRef prefab in setup.spawnObjects)
                {
                    if (prefab == null || !IsPooled(prefab.ResourcePath)) continue;
                    GameObject o = prefab.Prefab;
                    T p = o != null ? o.GetComponentInChildren<T>(true) : null;
                    if (p != null) return CacheEnemyPart(p);
                }
            }
            foreach (EnemySetup setup in REPOLib.Modules.Enemies.AllEnemies)
                foreach (PrefabRef prefab in setup?.spawnObjects ?? new List<PrefabRef>())
                {
                    GameObject o = prefab?.Prefab;
                    T p = o != null ? o.GetComponentInChildren<T>(true) : null;
                    if (p != null) return CacheEnemyPart(p);
                }
            return null;
        }

        internal static Sound Asset(Func<AssetManager, Sound> pick)
        {
            // Returns null until an AssetManager exists. Otherwise the caller's selector picks the
            // Sound.
            if (AssetManager.instance == null) return null;
            return pick(AssetManager.instance);
        }

        /// <summary>
        /// Only a successful Variant adds a key, so this stays false after failed lookups.
        /// </summary>
        internal static bool Resolved(string key) { return Cache.ContainsKey(key); }

        internal static void PreloadClips(Sound sound)
        {
            if (sound?.Sounds == null) return;
            for (int i = 0; i < sound.Sounds.Length; i++)
            {
                AudioClip clip = sound.Sounds[i];
                // Only clips in the Unloaded state are asked to load. Clips that are loading or
                // loaded are skipped.
                if (clip != null && clip.loadState == AudioDataLoadState.Unloaded) clip.LoadAudioData();
            }
        }

        /// <summary>Warm a cue during a native warning/danger window instead of in the same frame it must be heard.</summary>
        internal static Sound Preload(string key, Func<Sound> find, float pitch = 1f, float volume = 1f)
        {
            // The volume argument is passed on as Variant's jitter, which scales the source
            // volume.
            Sound sound = Variant(key, find, pitch, volume);
            PreloadClips(sound);
            return sound;
        }
        /// <summary>
        /// Overwrites any earlier entry for the same type.
        /// </summary>
        internal static T CacheItemPart<T>(T part) where T : Component { ItemPartCache[typeof(T)] = part; return part; }
        internal static T CacheEnemyPart<T>(T part) where T : Component { EnemyPartCache[typeof(T)] = part; return part; }
    }
}

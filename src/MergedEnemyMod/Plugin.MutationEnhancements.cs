/*
 * Gives mutated enemies short visual effects and keeps mutation-generation rules in step across a
 * Photon room. A burst animates a few pieces outward under a closed-form fall, and an aura
 * follower pins an effect object and its light to an enemy's physical body every late frame. A
 * configuration guard must be built before any setting is bound: it backs up and blanks the config
 * when the recorded build identity differs, then Complete writes the new identity. Host sync
 * freezes the master client's settings and publishes them as a room property, guests parse and
 * adopt them, and a persistent driver ticks this every frame, calling MutationAttach.FlushPending
 * once settings are available. Rules derive chances, surge levels and deterministic hash rolls,
 * and the budget caps reserved mutant bodies per level and scene.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace Lorrato.MergedEnemyMod
{
    public sealed class MutationArtBurst : MonoBehaviour
    {
        /// <summary>
        /// Counts live bursts. Awake and OnDestroy keep it balanced, so it rises as soon as the
        /// component is added, even before Initialize runs.
        /// </summary>
        internal static int Active;
        private Transform[] pieces;
        private Vector3[] velocity;
        private Vector3[] spin;
        private float age;

        private void Awake() { Active++; }

        internal void Initialize(Color color, float radius)
        {
            // The reduced-particle setting spawns 3 pieces instead of 7.
            int count = MutationArt.ReducedParticles ? 3 : 7;
            pieces = new Transform[count]; velocity = new Vector3[count]; spin = new Vector3[count];
            for (int i = 0; i < count; i++)
            {
                // Pieces are spaced evenly around a circle with a 0.4 rad offset. For count 7 and
                // i 1 the angle is 2π/7 + 0.4 ≈ 1.30 rad.
                float angle = i * Mathf.PI * 2f / count + 0.4f;
                // The base size cycles through 0.045, 0.06 and 0.075 with i % 3. Update repeats
                // the same formula so that shrinking starts from this size.
                pieces[i] = MutationArt.Create("tooth", transform, transform.position,
                    Vector3.one * (0.045f + i % 3 * 0.015f), color).transform;
                // The horizontal speed is the given radius, and the upward speed cycles through
                // 1.1, 1.5 and 1.9.
                velocity[i] = new Vector3(Mathf.Cos(angle) * radius, 1.1f + i % 3 * 0.4f,
                    Mathf.Sin(angle) * radius);
                spin[i] = new Vector3(160f + i * 19f, 80f + i * 37f, 130f - i * 11f);
            }
        }

        private void Update()
        {
            age += Time.deltaTime;
            // The null check lets Update run safely before Initialize. With no pieces the loop is
            // skipped, but the object still destroys itself at 0.7 s.
            for (int i = 0; pieces != null && i < pieces.Length; i++)
            {
                // Position is computed in closed form from age rather than integrated, so
                // frame-rate changes do not drift it. At age 0.5 with upward speed 1.1, the height
                // is 0.55 − 0.95 = −0.4.
                pieces[i].localPosition = velocity[i] * age + Vector3.down * (3.8f * age * age);
                pieces[i].localRotation = Quaternion.Euler(spin[i] * age);
                // The factor stays 1 until age 0.52, then falls linearly to 0 at 0.7. At age 0.61
                // it is 0.09 / 0.18 = 0.5.
                float shrink = Mathf.Clamp01((0.7f - age) / 0.18f);
                pieces[i].localScale = Vector3.one * (0.045f + i % 3 * 0.015f) * shrink;
            }
            // Destruction at 0.7 s coincides with the shrink factor reaching zero.
            if (age >= 0.7f) Destroy(gameObject);
        }

        private void OnDestroy() { Active--; }
    }

    // Keeps an overlapping PhysGrabObject effect locked to the rigid-body
    // center while following its collider rather than inheriting its
    // extremely tumbly grab rotation. It is deliberately added to the effect
    // object and never reparents, animates or disables the enemy.
    [DefaultExecutionOrder(10000)]
    public sealed class MutationAuraFollower : MonoBehaviour
    {
        /// <summary>
        /// Scratch list shared by Refresh to avoid allocating per call. It is cleared after each
        /// use so that it holds no component references.
        /// </summary>
        private static readonly List<MutationAuraFollower> Followers = new List<MutationAuraFollower>();
        private Transform _source;
        private Enemy _enemy;
        private EnemyParent _owner;
        private EnemyOogly _oogly;
        private EnemyRigidbody _rigidbody;
        private Rigidbody _ooglyBody;
        private PhysGrabObject _body;
        private Light _light;

        /// <summary>
        /// The source may be an Enemy, its EnemyParent (searched through children, including
        /// inactive ones), or a plain PhysGrabObject. Only the non-enemy case sets _body here; for
        /// enemies it is resolved in Synchronize.
        /// </summary>
        internal void Configure(Transform source, Light light)
        {
            _source = source; _light = light;
            _enemy = source.GetComponent<Enemy>();
            if (_enemy == null && source.GetComponent<EnemyParent>() != null)
                _enemy = source.GetComponentInChildren<Enemy>(true);
            _owner = _enemy != null ? source.GetComponentInParent<EnemyParent>() : null;
            _oogly = _enemy != null ? _enemy.GetComponent<EnemyOogly>() : null;
            _body = _enemy == null ? source.GetComponent<PhysGrabObject>() : null;
            _rigidbody = null;
            _ooglyBody = null;
            Synchronize();
        }

        internal void Synchronize()
        {
            if (_light == null) return;
            if (_source == null) { _light.enabled = false; return; }

            Transform position = _source;
            if (_enemy != null)
            {
                // The enemy's rigidbody is read by name every frame so that a replaced body is
                // noticed. It falls back to null if the read fails.
                EnemyRigidbody currentRigidbody = ReworkAccess.Read<EnemyRigidbody>(_enemy, "Rigidbody", null);
                Rigidbody currentOoglyBody = _oogly != null ? _oogly.rb : null;
                // GetComponent runs only when a body reference changed or nothing is cached, not
                // on every frame.
                if (_rigidbody != currentRigidbody || _ooglyBody != currentOoglyBody || _body == null)
                {
                    _rigidbody = currentRigidbody;
                    _ooglyBody = currentOoglyBody;
                    _body = _ooglyBody != null ? _ooglyBody.GetComponent<PhysGrabObject>() :
                        _rigidbody != null ? _rigidbody.GetComponent<PhysGrabObject>() : null;
                }
                // Use the owning body, not the EnemyParent or the tiny
                // CenterTransform pivot. PhysGrabObject.midPointOffset is the
                // body's collider center in its local coordinates.
                position = _body != null ? _body.transform :
                    _ooglyBody != null ? _ooglyBody.transform :
                    _rigidbody != null ? _rigidbody.transform : _enemy.CenterTransform;
            }

            // The light shows only while the source and chosen transform are active, the owner
            // reports Spawned (false if unreadable), and the enemy is not despawning. Plain
            // PhysGrabObject sources have no owner or enemy, so only activity matters for them.
            bool allowed = _source.gameObject.activeInHierarchy &&
                position != null && position.gameObject.activeInHierarchy &&
                (_owner == null || ReworkAccess.Read(_owner, "Spawned", false)) &&
                (_enemy == null || _enemy.CurrentState != EnemyState.Despawn);
            // Position updates even while the light is hidden, so it is already in place when
            // re-enabled. midPointOffset is transformed as a local point, but the effect's own
            // rotation is left untouched.
            if (position != null)
                transform.position = _body != null ?
                    position.TransformPoint(_body.midPointOffset) : position.position;
            _light.enabled = allowed;
        }

        private void OnEnable() { Synchronize(); }
        /// <summary>
        /// LateUpdate together with execution order 10000 places the effect after default-ordered
        /// scripts have moved the body this frame.
        /// </summary>
        private void LateUpdate() { Synchronize(); }
        /// <summary>
        /// Synchronize stops running while disabled, so the light is switched off here rather than
        /// left in its last state.
        /// </summary>
        private void OnDisable() { if (_light != null) _light.enabled = false; }

        /// <summary>
        /// Immediately synchronizes every follower under the owner, including inactive ones, so a
        /// spawn or despawn shows in the same frame instead of at the next LateUpdate.
        /// </summary>
        internal static void Refresh(EnemyParent owner)
        {
            if (owner == null) return;
            owner.GetComponentsInChildren(true, Followers);
            for (int i = 0; i < Followers.Count; i++)
                if (Followers[i] != null) Followers[i].Synchronize();
            Followers.Clear();
        }
    }

    /// <summary>
    /// Required order: construct before binding any entry, bind settings, call Complete to save and
    /// stamp the build, then Dispose to restore the caller's SaveOnConfigSet.
    /// </summary>
    internal sealed class MutationConfiguration : IDisposable
    {
        private readonly ConfigFile _config;
        private readonly bool _saveOnSet;
        private readonly string _build;
        private bool _completed;

        internal string BackupPath { get; }
        internal bool Reset { get; }

        internal static string Build(string version, Type plugin)
        {
            // The module version id makes a rebuilt assembly count as a new build even when the
            // version string is unchanged.
            return version + "/" + plugin.Module.ModuleVersionId.ToString("N");
        }

        internal static string MarkerPath(ConfigFile config)
        {
            return config.ConfigFilePath + ".build";
        }

        internal MutationConfiguration(ConfigFile config, string build, ManualLogSource logger)
        {
            // Only the file with this exact name, compared case-insensitively, can be reset.
            if (!string.Equals(Path.GetFileName(config.ConfigFilePath),
                "com.lorrato.repomutations.cfg", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Only the Mutant Enemies configuration may be reset.", "config");
            if (config.Count != 0)
                throw new InvalidOperationException("Prepare the configuration before binding any settings.");
            if (string.IsNullOrWhiteSpace(build)) throw new ArgumentException("A build identity is required.", "build");

            _config = config;
            _saveOnSet = config.SaveOnConfigSet;
            _build = build;
            string marker = MarkerPath(config);
            // A missing marker or a different stored identity triggers Reset. Trim ignores the
            // newline that Complete appends.
            Reset = !File.Exists(marker) || File.ReadAllText(marker).Trim() != build;
            // A first run with no config file sets Reset but has nothing to back up or blank.
            if (Reset && File.Exists(config.ConfigFilePath))
            {
                string directory = Path.Combine(Path.GetDirectoryName(config.ConfigFilePath), "com.lorrato.repomutations.backups");
                Directory.CreateDirectory(directory);
                // A UTC timestamp plus a GUID gives each backup a unique name, and File.Copy
                // refuses to overwrite an existing file.
                BackupPath = Path.Combine(directory,
                    DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + "-" + Guid.NewGuid().ToString("N") + ".cfg.bak");
                File.Copy(config.ConfigFilePath, BackupPath);
                // The file is replaced with one comment line and reloaded, so that binding
                // recreates every entry with its default.
                AtomicWrite(config.ConfigFilePath, "# Mutant Enemies configuration reset for update.\n");
                config.Reload();
                logger.LogInfo("[Config] Updated build: all Mutant Enemies settings reset. Previous file: " + BackupPath);
            }
            // Automatic saving is turned off so that binding many settings does not rewrite the
            // file each time; Complete saves once.
            config.SaveOnConfigSet = false;
        }

        /// <summary>
        /// Repeated calls do nothing. The marker is written after the save, so if saving throws,
        /// the old identity remains and the next launch resets again.
        /// </summary>
        internal void Complete()
        {
            if (_completed) return;
            _config.Save();
            AtomicWrite(MarkerPath(_config), _build + "\n");
            _completed = true;
        }

        /// <summary>
        /// Writes to a unique temporary file, then replaces or moves it over the target. The
        /// finally block removes the temporary file if a failure left it behind. Text is UTF-8
        /// without a BOM.
        /// </summary>
        private static void AtomicWrite(string path, string value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temporary, value, new UTF8Encoding(false));
                if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }

        public void Dispose() { _config.SaveOnConfigSet = _saveOnSet; }
    }

    // One immutable room contract. Exactly one client owns mutation selection;
    // every other client receives this value through a Photon custom property.
    internal sealed class MutationGenerationSettings
    {
        /// <summary>
        /// Sent as the first wire element; readers reject any other value.
        /// </summary>
        internal const int WireVersion = 1;
        internal readonly int HostActor;
        internal readonly float ChancePerLevel;
        internal readonly float MaxChance;
        internal readonly int MaxMutantsPerLevel;
        internal readonly int SurgeInterval;
        internal readonly string DisabledMutants;

        internal MutationGenerationSettings(int hostActor, float chancePerLevel, float maxChance,
            int maxMutantsPerLevel, int surgeInterval, string disabledMutants)
        {
            HostActor = hostActor; ChancePerLevel = chancePerLevel; MaxChance = maxChance;
            MaxMutantsPerLevel = maxMutantsPerLevel; SurgeInterval = surgeInterval;
            DisabledMutants = disabledMutants ?? "";
        }

        /// <summary>
        /// The element order must match the indexes TryFromWire checks: version, host, chance, max
        /// chance, max mutants, surge interval, disabled list.
        /// </summary>
        internal object[] ToWire()
        {
            return new object[] { WireVersion, HostActor, ChancePerLevel, MaxChance,
                MaxMutantsPerLevel, SurgeInterval, DisabledMutants };
        }

        internal static bool TryFromWire(object raw, int expectedHostActor,
            out MutationGenerationSettings settings, MutationGenerationSettings previous = null)
        {
            settings = null;
            object[] values = raw as object[];
            // Rejects wrong shape, wrong version or types, a host other than the expected one, or
            // an expected host that is not positive.
            if (values == null || values.Length != 7 || !(values[0] is int) || (int)values[0] != WireVersion ||
                !(values[1] is int) || (int)values[1] != expectedHostActor || expectedHostActor <= 0 ||
                !(values[2] is float) || !(values[3] is float) || !(values[4] is int) ||
                !(values[5] is int) || !(values[6] is string))
                return false;

            int hostActor = (int)values[1];
            float chance = (float)values[2];
            float cap = (float)values[3];
            int maximum = (int)values[4];
            int surge = (int)values[5];
            string disabled = (string)values[6];
            // Non-finite floats and negative counts are rejected; other finite values pass
            // unchanged.
            if (float.IsNaN(chance) || float.IsInfinity(chance) || float.IsNaN(cap) ||
                float.IsInfinity(cap) || maximum < 0 || surge < 0)
                return false;

            // An unchanged payload returns the previous instance, so repeated reads give a stable
            // reference.
            settings = previous != null && previous.HostActor == hostActor &&
                previous.ChancePerLevel == chance && previous.MaxChance == cap &&
                previous.MaxMutantsPerLevel == maximum && previous.SurgeInterval == surge &&
                string.Equals(previous.DisabledMutants, disabled, StringComparison.Ordinal)
                ? previous
                : new MutationGenerationSettings(hostActor, chance, cap, maximum, surge, disabled);
            return true;
        }

        /// <summary>
        /// HostActor is ignored, so only the rolling rules are compared.
        /// </summary>
        internal bool SameRulesAs(MutationGenerationSettings other)
        {
            return other != null && ChancePerLevel == other.ChancePerLevel &&
                MaxChance == other.MaxChance && MaxMutantsPerLevel == other.MaxMutantsPerLevel &&
                SurgeInterval == other.SurgeInterval &&
                string.Equals(DisabledMutants, other.DisabledMutants, StringComparison.Ordinal);
        }
    }

    internal static class MutationHostSync
    {
        internal const string RoomPropertyKey = "com.lorrato.repomutations.generation.v1";
        private static Room _room;
        private static int _hostActor;
        private static MutationGenerationSettings _hostFrozen;
        private static MutationGenerationSettings _effective;
        private static MutationGenerationSettings _receivedSettings;
        private static float _nextPublishAttempt;
        private static bool _loggedHostRules;
        private static bool _loggedGuestRules;
        private static bool _loggedLocalDifference;
        private static MutationHostSyncDriver _driver;

        /// <summary>
        /// Unsubscribing first keeps repeated Install calls from registering the handler twice.
        /// </summary>
        internal static void Install()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
            EnsureDriver();
        }
        private static void OnSceneLoaded(Scene _, LoadSceneMode __) { EnsureDriver(); }

        private static void EnsureDriver()
        {
            // Unity's null comparison treats a destroyed driver as null, so a scene load after its
            // destruction creates a new one.
            if (_driver != null) return;
            GameObject carrier = new GameObject("REPO Mutant Enemies host settings");
            UnityEngine.Object.DontDestroyOnLoad(carrier);
            _driver = carrier.AddComponent<MutationHostSyncDriver>();
            Plugin.Log.LogInfo("[Mutation Sync] Persistent room-settings driver ready.");
        }

        internal static MutationGenerationSettings Current
        {
            // Outside a room, or in a room with no effective settings yet, fresh local settings
            // with actor 0 are returned.
            get { return PhotonNetwork.InRoom && _effective != null ? _effective : Local(0); }
        }

        internal static bool TryGet(out MutationGenerationSettings settings)
        {
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null)
            {
                // Offline play always succeeds, using the local configuration.
                ResetRoom(); settings = Local(0); _effective = settings; return true;
            }

            Room room = PhotonNetwork.CurrentRoom;
            int master = PhotonNetwork.MasterClient != null ? PhotonNetwork.MasterClient.ActorNumber : 0;
            // A new room or master client clears all cached settings and log flags, so the new
            // host freezes and publishes afresh.
            if (_room != room || _hostActor != master)
            {
                _room = room; _hostActor = master; _hostFrozen = null; _effective = null;
                _receivedSettings = null; _nextPublishAttempt = 0f; _loggedHostRules = false;
                _loggedGuestRules = false; _loggedLocalDifference = false;
            }
            if (master <= 0) { settings = null; return false; }

            if (PhotonNetwork.IsMasterClient)
            {
                // The host freezes its configuration once per room and host. Later config edits
                // apply only through RefreshLobbyIfMaster or a host change. Publish runs every
                // tick but throttles itself.
                if (_hostFrozen == null) _hostFrozen = Local(master);
                settings = _hostFrozen; _effective = settings;
                Publish(room, settings);
                return true;
            }

            if (ReadRoomSettings(room, master, out settings))
            {
                _effective = settings;
                if (!_loggedGuestRules)
                {
                    _loggedGuestRules = true;
                    Plugin.Log.LogInfo(string.Format(
                        "[Mutation Sync] Using host {0}'s level cap {1}, surge interval {2}, chance {3}, max chance {4} and disabled-mutant list.",
                        master, settings.MaxMutantsPerLevel, settings.SurgeInterval,
                        settings.ChancePerLevel, settings.MaxChance));
                }
                // Logged once, to explain why the guest's own config is not being used.
                if (!_loggedLocalDifference && !settings.SameRulesAs(Local(master)))
                {
                    _loggedLocalDifference = true;
                    Plugin.Log.LogInfo("[Mutation Sync] Local mutation-generation settings differ; the host's settings take precedence for this room.");
                }
                return true;
            }
            // Never fall back to a guest's private configuration in a room.
            // Until the host's settings arrive, local mutation rolling waits.
            _effective = null;
            settings = null;
            return false;
        }

        private static MutationGenerationSettings Local(int actor)
        {
            // Negative level caps and surge intervals are clamped to 0, and a null disabled list
            // becomes empty.
            return new MutationGenerationSettings(actor, Plugin.MutationChancePerLevel.Value,
                Plugin.MutationMaxChance.Value, Mathf.Max(0, Plugin.MutationMaxMutantsPerLevel.Value),
                Mathf.Max(0, Plugin.MutationSurgeInterval.Value), Plugin.MutationDisabledMutants.Value ?? "");
        }

        private static void Publish(Room room, MutationGenerationSettings settings)
        {
            MutationGenerationSettings existing;
            // Skips publishing when the room already holds the same rules for this host. Otherwise
            // attempts are limited to one per 2 s of real time; an attempt at 10.0 s blocks the
            // next until 12.0 s.
            if (ReadRoomSettings(room, settings.HostActor, out existing) && existing.SameRulesAs(settings)) return;
            if (Time.realtimeSinceStartup < _nextPublishAttempt) return;
            _nextPublishAttempt = Time.realtimeSinceStartup + 2f;
            Hashtable contract = new Hashtable();
            contract.Add(RoomPropertyKey, settings.ToWire());
            // Logs only once per room and host, and only when Photon accepts the property change.
            if (room.SetCustomProperties(contract) && !_loggedHostRules)
            {
                _loggedHostRules = true;
                Plugin.Log.LogInfo(string.Format(
                    "[Mutation Sync] Host published level cap {0}, surge interval {1} and mutation-selection settings for this room.",
                    settings.MaxMutantsPerLevel, settings.SurgeInterval));
            }
        }

        private static bool ReadRoomSettings(Room room, int actor, out MutationGenerationSettings settings)
        {
            object raw;
            // Passing the last parsed settings lets an unchanged property yield the same instance.
            if (room.CustomProperties.TryGetValue(RoomPropertyKey, out raw) &&
                MutationGenerationSettings.TryFromWire(raw, actor, out settings, _receivedSettings))
            {
                _receivedSettings = settings;
                return true;
            }
            // A missing or invalid property drops the cache, so the next valid read builds a new
            // instance.
            _receivedSettings = null;
            settings = null;
            return false;
        }

        private static void ResetRoom()
        {
            // Acts once after leaving a room, since _room stays null afterwards; it also clears
            // pending attaches.
            if (_room == null) return;
            _room = null; _hostActor = 0; _hostFrozen = null; _effective = null;
            _receivedSettings = null; _loggedHostRules = false; _loggedGuestRules = false;
            _loggedLocalDifference = false;
            MutationAttach.ClearPending();
        }

        /// <summary>
        /// While in the lobby menu, the host re-freezes from its current config and publishes at
        /// once, because the throttle is zeroed first.
        /// </summary>
        internal static void RefreshLobbyIfMaster()
        {
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null ||
                !PhotonNetwork.IsMasterClient || !SemiFunc.RunIsLobbyMenu()) return;
            Room room = PhotonNetwork.CurrentRoom;
            int master = PhotonNetwork.MasterClient != null ? PhotonNetwork.MasterClient.ActorNumber : _hostActor;
            if (master <= 0) return;
            _room = room; _hostActor = master;
            _hostFrozen = Local(master); _effective = _hostFrozen; _nextPublishAttempt = 0f;
            Publish(room, _hostFrozen);
        }

        internal static void Tick()
        {
            // MutationPeerBuild.Tick runs every frame, even outside a room.
            Lorrato.MutantEnemies.Core.MutationPeerBuild.Tick();
            // The early return happens only after ResetRoom has already cleared the state; the
            // first offline tick still goes through TryGet to perform that reset.
            if (!PhotonNetwork.InRoom && _room == null) return;
            MutationGenerationSettings settings;
            if (TryGet(out settings)) MutationAttach.FlushPending();
        }
    }

    internal sealed class MutationHostSyncDriver : MonoBehaviour
    {
        private void Update() { MutationHostSync.Tick(); }
    }

    internal static class MutationRules
    {
        /// <summary>
        /// Ceiling on non-surge chances, whatever the configured maximum.
        /// </summary>
        internal const float MaximumNormalChance = 0.5f;

        public static bool IsSurge(int displayedLevel, int interval)
        {
            // With interval 5, levels 5, 10, 15 and so on are surges. Interval 0 disables surges,
            // and level 0 is never one.
            return displayedLevel > 0 && interval > 0 && displayedLevel % interval == 0;
        }
        public static float Chance(int displayedLevel, int interval, float perLevel, float cap)
        {
            // Surge levels always mutate. Otherwise, with perLevel 0.1 and cap 0.4, level 3 gives
            // 0.3 and level 7 gives min(0.7, 0.4) = 0.4.
            if (IsSurge(displayedLevel, interval)) return 1f;
            cap = Math.Min(cap, MaximumNormalChance);
            return Math.Min(displayedLevel * perLevel, cap);
        }
        /// <summary>
        /// Hashes id and salt into [0, 1) from 24 bits, so every client computes the same value for
        /// the same inputs without sharing random state. The largest result is (2^24 − 1) / 2^24,
        /// just under 1.
        /// </summary>
        public static float Roll(int id, uint salt)
        {
            unchecked
            {
                uint x = (uint)(id ^ (int)salt) * 0x9e3779b1u;
                x = (x ^ x >> 13) * 0x9e3779b1u;
                return ((x ^ x >> 16) & 0x00ffffffu) / 16777216f;
            }
        }
        /// <summary>
        /// Returns 0 when both variants are disabled, the only enabled one when exactly one is on,
        /// and otherwise a fixed per-id split using its own salt.
        /// </summary>
        public static int HunterVariant(int id, bool deadeyeEnabled, bool ricochetEnabled)
        {
            if (!deadeyeEnabled) return ricochetEnabled ? 2 : 0;
            if (!ricochetEnabled) return 1;
            return Roll(id, 0xa1c0c4e7u) < 0.5f ? 2 : 1;
        }
        public static int TickVariant(int id, bool bloodBankEnabled, bool powerLeechEnabled)
        {
            // Same selection pattern as HunterVariant, using a different salt.
            if (!bloodBankEnabled) return powerLeechEnabled ? 2 : 0;
            if (!powerLeechEnabled) return 1;
            return Roll(id, 0x71cba771u) < 0.5f ? 2 : 1;
        }
        public static bool ShouldExplodeBalloonRemoval(bool manualRemove, bool isAuthority)
        {
            // Only the authority explodes, and never for a manual removal.
            return isAuthority && !manualRemove;
        }
    }

    /// <summary>
    /// Tracks reserved mutant bodies by id for one displayed level in one scene.
    /// </summary>
    internal sealed class MutationBudget
    {
        private readonly Dictionary<int, int> reservations = new Dictionary<int, int>();
        private int level = -1;
        private int sceneHandle = int.MinValue;
        internal int Used { get; private set; }

        /// <summary>
        /// Repeated calls for the same level and scene keep existing reservations. The initial -1
        /// and int.MinValue force a reset on the first call.
        /// </summary>
        internal void BeginLevel(int displayedLevel, int currentSceneHandle)
        {
            if (level == displayedLevel && sceneHandle == currentSceneHandle) return;
            level = displayedLevel;
            sceneHandle = currentSceneHandle;
            reservations.Clear();
            Used = 0;
        }

        internal bool TryReserve(int id, int bodies, int maximum)
        {
            // An id that is already reserved succeeds again without being counted twice.
            if (reservations.ContainsKey(id)) return true;
            bodies = Math.Max(1, bodies);
            maximum = Math.Max(0, maximum);
            // A maximum of 0 means unlimited. The subtraction form avoids overflow: with maximum 4
            // and Used 3, reserving 2 fails (3 > 2) and reserving 1 succeeds, bringing Used to 4.
            if (maximum > 0 && (bodies > maximum || Used > maximum - bodies)) return false;
            reservations.Add(id, bodies);
            // Saturating add, so an unlimited budget cannot wrap Used negative.
            Used = Used > int.MaxValue - bodies ? int.MaxValue : Used + bodies;
            return true;
        }

        internal int Remaining(int maximum)
        {
            // Unlimited budgets report int.MaxValue. With maximum 4 and Used 3 the result is 1.
            return maximum > 0 ? Math.Max(0, maximum - Used) : int.MaxValue;
        }
    }
}

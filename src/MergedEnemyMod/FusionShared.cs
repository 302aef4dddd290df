/*
 * Static helpers for the mod's enemy mutations. They find players and loose physics objects near a
 * point, spawn the game's explosion, and read or write private game fields through reflection
 * lookups that are cached in static fields on first use. They also run ray-based cover checks and
 * create visual effects. Every player query goes through AllPlayers and skips players that
 * IsPlayerDisabled reports as disabled, and almost every reflection helper swallows exceptions and
 * returns a neutral default. ExplodePlayerOnly builds on ExplodeAuthoritative, and
 * SpawnWarningRing hands a unit circle to MutationWarningRing, which animates it each frame and
 * then destroys it.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.AI;

namespace Lorrato.MergedEnemyMod
{
    internal static class FusionShared
    {
        /// <summary>
        /// Shared empty list returned when there is no director, so callers can iterate without
        /// null checks; the same instance is handed out every time, so nothing should be added to
        /// it.
        /// </summary>
        private static readonly List<PlayerAvatar> _noPlayers = new List<PlayerAvatar>();

        /// <summary>All players in the game, or an empty list when there is no game director</summary>
        public static List<PlayerAvatar> AllPlayers()
        {
            GameDirector gd = GameDirector.instance;
            // Returns the director's own list object, not a copy.
            return (gd != null && gd.PlayerList != null) ? gd.PlayerList : _noPlayers;
        }

        /// <summary>
        /// Returns true at the first non-disabled player inside range of from, comparing squared
        /// distances to avoid a square root. Example: range 3 gives sqrRange 9, and a player 2.5
        /// away gives 6.25 &lt;= 9, so the result is true.
        /// </summary>
        public static bool NearestPlayerWithin(Vector3 from, float range)
        {
            // Clamping before squaring matters: a range of -3 squared would be 9 and would
            // silently act like a range of 3; after clamping, only a player exactly at from
            // matches.
            float sqrRange = Mathf.Max(0f, range) * Mathf.Max(0f, range);
            foreach (PlayerAvatar p in AllPlayers())
            {
                if (p == null || IsPlayerDisabled(p)) continue;
                if ((from - p.transform.position).sqrMagnitude <= sqrRange)
                    return true;
            }
            return false;
        }

        /// <summary>All alive players within radius of center</summary>
        public static List<PlayerAvatar> PlayersInRadius(Vector3 center, float radius)
        {
            // A new list on each call, so callers may keep or change it freely.
            List<PlayerAvatar> result = new List<PlayerAvatar>();
            float sqrRadius = Mathf.Max(0f, radius) * Mathf.Max(0f, radius);
            foreach (PlayerAvatar p in AllPlayers())
            {
                if (p == null || IsPlayerDisabled(p)) continue;
                if ((center - p.transform.position).sqrMagnitude <= sqrRadius)
                    result.Add(p);
            }
            return result;
        }

        /// <summary>Nearest alive player within maxDistance, or null</summary>
        public static PlayerAvatar NearestPlayer(Vector3 from, float maxDistance)
        {
            PlayerAvatar best = null;
            // bestSqr starts at the squared limit and shrinks to each closer match, so one pass
            // both filters by maxDistance and picks the nearest. Example: limit 10 gives 100;
            // players at squared distances 64 and then 25 leave the second as best. Because the
            // test is <=, an equal distance replaces the earlier player.
            float bestSqr = Mathf.Max(0f, maxDistance) * Mathf.Max(0f, maxDistance);
            foreach (PlayerAvatar p in AllPlayers())
            {
                if (p == null || IsPlayerDisabled(p)) continue;
                float sqr = (from - p.transform.position).sqrMagnitude;
                if (sqr <= bestSqr) { bestSqr = sqr; best = p; }
            }
            return best;
        }

        /// <summary>Unowned PhysGrabObjects in radius using overlap sphere + hierarchy walk up.</summary>
        public static List<PhysGrabObject> PhysObjectsInRadius(Vector3 center, float radius)
        {
            // One object with several colliders resolves to the same PhysGrabObject from each hit,
            // and the set collapses those duplicates.
            HashSet<PhysGrabObject> unique = new HashSet<PhysGrabObject>();
            Collider[] hits = Physics.OverlapSphere(center, radius);
            foreach (Collider c in hits)
            {
                if (c == null) continue;
                PhysGrabObject item = c.GetComponentInParent<PhysGrabObject>();
                // Keeps only objects that have a rigidbody, are not grabbed and do not sit under
                // an EnemyParent, so enemy bodies and held items are left out.
                if (item != null && item.rb != null && !item.grabbed &&
                    item.GetComponentInParent<EnemyParent>() == null)
                {
                    unique.Add(item);
                }
            }
            return new List<PhysGrabObject>(unique);
        }

        // Cached explosion sources and reflection lookups.
        private static ParticleScriptExplosion _sharedExplosion;
        /// <summary>
        /// Prefab loaded from Resources on first fallback use and reused afterwards.
        /// </summary>
        private static GameObject _explosionPrefab;
        /// <summary>
        /// Shared by SetHealthCurrent and GetHealthCurrent.
        /// </summary>
        private static FieldInfo _healthCurrentField;
        private static FieldInfo _impactDetectorField;
        private static MethodInfo _hurtMultiplierMethod;
        /// <summary>
        /// Filled by SetExplField through its ref parameter, one slot per prefab field.
        /// </summary>
        private static FieldInfo _explSizeField, _explDmgField, _explDmgEnemyField;

        /// <summary>
        /// Looks up the named instance field once and stores it in the caller's cache slot, then
        /// writes val. When the field is not found the slot stays null, so the lookup is retried on
        /// each call. Any failure is swallowed, and the prefab keeps its own value.
        /// </summary>
        private static void SetExplField(ParticlePrefabExplosion pe, ref FieldInfo cache, string name, object val)
        {
            try
            {
                if (cache == null)
                    cache = typeof(ParticlePrefabExplosion).GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                cache?.SetValue(pe, val);
            }
            catch { }
        }

        /// <summary>Detonates at pos. Prefers the game-owned ParticleScriptExplosion spawn path;
        /// falls back to instantiating the explosion prefab from Resources.
        /// playerDmg/enemyDmg = HurtCollider base damage (caller pre-scales by its level).
        /// ignoreSelf: PhysGrab object that must never be hurt by its own blast.
        /// </summary>
        public static ParticlePrefabExplosion ExplodeAuthoritative(Vector3 pos, float size, int playerDmg, int enemyDmg,
            PhysGrabObject ignoreSelf = null, Enemy enemyHost = null, float force = 1f)
        {
            ParticlePrefabExplosion pe = null;
            // Searches the scene, including inactive objects, for an existing
            // ParticleScriptExplosion and caches it; if that object is later destroyed, the Unity
            // null check makes the search run again.
            if (_sharedExplosion == null)
                _sharedExplosion = Object.FindFirstObjectByType<ParticleScriptExplosion>(FindObjectsInactive.Include);
            if (_sharedExplosion != null)
            {
                // An exception from Spawn leaves pe null, which sends control to the prefab
                // fallback below.
                try { pe = _sharedExplosion.Spawn(pos, size, playerDmg, enemyDmg, force, false, false, 1f, 0f); }
                catch { pe = null; }
            }

            // The fallback runs only when the spawn path produced nothing; the method returns null
            // only when both paths fail.
            if (pe == null)
            {
                if (_explosionPrefab == null)
                    _explosionPrefab = Resources.Load<GameObject>("Effects/Part Prefab Explosion");
                if (_explosionPrefab == null)
                    return null;

                pe = Object.Instantiate(_explosionPrefab, pos, Quaternion.identity)
                             .GetComponent<ParticlePrefabExplosion>();
                if (pe == null) return null;

                // The prefab path has no spawn call to receive size and damage, so the values are
                // written into the new instance by reflection.
                SetExplField(pe, ref _explSizeField,     "explosionSize",        size);
                SetExplField(pe, ref _explDmgField,      "explosionDamage",      playerDmg);
                SetExplField(pe, ref _explDmgEnemyField, "explosionDamageEnemy", enemyDmg);

                try
                {
                    // The prefab's particles and light are started by hand here.
                    pe.particleFire?.Play();
                    pe.particleSmoke?.Play();
                    if (pe.light != null) pe.light.enabled = true;
                }
                catch { }
            }

            // Runs for both paths, so ignoreSelf and enemyHost are applied however the explosion
            // was created.
            if (pe != null && pe.HurtCollider != null)
            {
                try
                {
                    if (ignoreSelf != null && pe.HurtCollider.ignoreObjects != null)
                        pe.HurtCollider.ignoreObjects.Add(ignoreSelf);
                    if (enemyHost != null)
                        pe.HurtCollider.enemyHost = enemyHost;
                }
                catch { }
            }

            return pe;
        }

        /// <summary>
        /// Fixed child name that lets repeated calls find and reconfigure the existing aura instead
        /// of stacking lights.
        /// </summary>
        private const string AuraLightName = "LorratoMutationAura";

        /// <summary>Adds a glowing light to the enemy's root so a mutation is visible. The light
        /// is a unique child and non-networked, so every client sees its own copy. When the light
        /// already exists it is reconfigured with the given color.</summary>
        public static void ApplyMutationGlow(Transform root, Color color)
        {
            if (root == null) return;
            try
            {
                // Find looks only at direct children of root. A child with this name but no Light
                // ends the call with nothing changed.
                Transform existing = root.Find(AuraLightName);
                Light light;
                if (existing != null)
                {
                    light = existing.GetComponent<Light>();
                    if (light == null) return;
                }
                else
                {
                    // New child at the root's origin holding a shadowless point light.
                    GameObject go = new GameObject(AuraLightName);
                    go.transform.SetParent(root, false);
                    go.transform.localPosition = Vector3.zero;
                    light = go.AddComponent<Light>();
                    light.type = LightType.Point;
                    light.shadows = LightShadows.None;
                }
                light.color = color;
                // Range and intensity are read from the plugin config on every call, so reapplying
                // the glow brings an existing light up to the current settings.
                light.range = Plugin.MutationAuraRange.Value;
                light.intensity = Plugin.MutationAuraIntensity.Value;
                light.renderMode = LightRenderMode.ForcePixel;

                // Reuses the follower already on the light or adds one; Configure receives root
                // and light on every call, including reconfigurations.
                MutationAuraFollower follower = light.GetComponent<MutationAuraFollower>() ??
                                                light.gameObject.AddComponent<MutationAuraFollower>();
                follower.Configure(root, light);
            }
            catch { }
        }

        // Cached reflection for navigation agents and damage resistance
        private static PropertyInfo _navAgentProp;
        /// <summary>
        /// The enemy's agent is read from a property named NavMeshAgent first and from a field of
        /// that name second; both lookups are shared by FreezeAgent and GetUnityAgent.
        /// </summary>
        private static FieldInfo _navAgentField;
        private static MethodInfo _navDisableMethod;
        /// <summary>
        /// First field on the agent's wrapper type whose type can hold a NavMeshAgent, found once
        /// and then reused.
        /// </summary>
        private static FieldInfo _wrapAgentField;

        private static FieldInfo _damageResistanceField;
        private static FieldInfo _damageResistanceTimerField;

        /// <summary>
        /// Writes healthCurrent directly, so no EnemyHealth method runs as part of the change.
        /// </summary>
        public static void SetHealthCurrent(EnemyHealth health, int value)
        {
            try
            {
                if (_healthCurrentField == null)
                    _healthCurrentField = typeof(EnemyHealth).GetField("healthCurrent", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                _healthCurrentField?.SetValue(health, value);
            }
            catch { }
        }

        /// <summary>
        /// A null object is ignored, and seconds is floored at 0.1 before OverrideIndestructible is
        /// called.
        /// </summary>
        public static void ProtectValuable(PhysGrabObject pgo, float seconds)
        {
            try
            {
                pgo?.OverrideIndestructible(Mathf.Max(0.1f, seconds));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Spawns a blast with enemy damage 0 and then adds every PhysGrabObject under each spawned
        /// enemy, inactive children included, to the blast's ignore list, the same list used for
        /// ignoreSelf. If the explosion, its HurtCollider, the ignore list or the enemy director is
        /// missing, the blast stays but nothing is added.
        /// </summary>
        public static void ExplodePlayerOnly(Vector3 pos, float size, int playerDamage, float force, Enemy source = null)
        {
            ParticlePrefabExplosion pe = ExplodeAuthoritative(pos, size, playerDamage, 0, null, source, force);

            try
            {
                if (pe == null || pe.HurtCollider == null || pe.HurtCollider.ignoreObjects == null) return;
                EnemyDirector ed = EnemyDirector.instance;
                if (ed == null || ed.enemiesSpawned == null) return;
                foreach (EnemyParent enemy in ed.enemiesSpawned)
                {
                    if (enemy == null) continue;
                    foreach (PhysGrabObject phys in enemy.GetComponentsInChildren<PhysGrabObject>(true))
                        pe.HurtCollider.ignoreObjects.Add(phys);
                }
            }
            catch
            {
            }
        }

        public static void ExplodeGrenadePlayerOnly(Vector3 pos)
        {
            // Fixed preset: size 0.8, player damage 50, force 2, and no source enemy.
            ExplodePlayerOnly(pos, 0.8f, 50, 2f, null);
        }

        /// <summary>Briefly disables an enemy's NavMesh agent through its Disable(float) method.</summary>
        public static void FreezeAgent(Enemy enemy)
        {
            // Resolves the agent from the property, then from the field, and does nothing when
            // neither yields a value. Disable is found by its exact Disable(float) signature on
            // the first agent's runtime type, cached, and invoked with 0.3 seconds.
            try
            {
                if (enemy == null) return;
                object navAgent = null;
                if (_navAgentProp == null)
                    _navAgentProp = typeof(Enemy).GetProperty("NavMeshAgent",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (_navAgentProp != null) navAgent = _navAgentProp.GetValue(enemy);
                if (navAgent == null)
                {
                    if (_navAgentField == null)
                        _navAgentField = typeof(Enemy).GetField("NavMeshAgent",
                            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    navAgent = _navAgentField?.GetValue(enemy);
                }
                if (navAgent == null) return;
                if (_navDisableMethod == null)
                    _navDisableMethod = navAgent.GetType().GetMethod("Disable", new System.Type[] { typeof(float) });
                _navDisableMethod?.Invoke(navAgent, new object[] { 0.3f });
            }
            catch { }
        }

        /// <summary>Returns the inner Unity NavMeshAgent, unwrapping the enemy's agent wrapper when needed.</summary>
        public static NavMeshAgent GetUnityAgent(Enemy enemy)
        {
            try
            {
                if (enemy == null) return null;
                object navAgent = null;
                if (_navAgentProp == null)
                    _navAgentProp = typeof(Enemy).GetProperty("NavMeshAgent",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (_navAgentProp != null) navAgent = _navAgentProp.GetValue(enemy);
                if (navAgent == null)
                {
                    if (_navAgentField == null)
                        _navAgentField = typeof(Enemy).GetField("NavMeshAgent",
                            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    navAgent = _navAgentField?.GetValue(enemy);
                }
                if (navAgent == null) return null;
                // An agent that is already a NavMeshAgent is returned as is; otherwise the
                // wrapper's NavMeshAgent-typed field is read, and null comes back when there is no
                // such field or an error occurs.
                NavMeshAgent direct = navAgent as NavMeshAgent;
                if (direct != null) return direct;
                if (_wrapAgentField == null)
                {
                    foreach (FieldInfo field in navAgent.GetType().GetFields(
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        if (typeof(NavMeshAgent).IsAssignableFrom(field.FieldType))
                        {
                            _wrapAgentField = field;
                            break;
                        }
                    }
                }
                return _wrapAgentField?.GetValue(navAgent) as NavMeshAgent;
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns 0 when the field is missing, the value is null or reading throws, so a real zero
        /// and a failed read look the same to callers.
        /// </summary>
        public static int GetHealthCurrent(EnemyHealth health)
        {
            try
            {
                if (_healthCurrentField == null)
                    _healthCurrentField = typeof(EnemyHealth).GetField("healthCurrent", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                return _healthCurrentField != null ? (int)(_healthCurrentField.GetValue(health) ?? 0) : 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Never lowers protection that is already active: the requested resistance is clamped to
        /// 0..0.9 and compared with the current value, and the duration is floored at 0.1 and
        /// compared with the remaining timer. Missing fields read as 0.
        /// </summary>
        public static void ApplyDamageResistanceAtLeast(EnemyHealth health, float resistance, float seconds)
        {
            try
            {
                if (health == null) return;
                if (_damageResistanceField == null)
                    _damageResistanceField = typeof(EnemyHealth).GetField("damageResistance", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (_damageResistanceTimerField == null)
                    _damageResistanceTimerField = typeof(EnemyHealth).GetField("overrideDamageResistanceTimer", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                float current = (float)(_damageResistanceField?.GetValue(health) ?? 0f);
                float timer = (float)(_damageResistanceTimerField?.GetValue(health) ?? 0f);
                // Example: current 0.5 with 2 seconds left and a request of 0.95 for 1 second
                // gives OverrideDamageResistance(0.9, 2).
                health.OverrideDamageResistance(Mathf.Max(current, Mathf.Clamp(resistance, 0f, 0.9f)), Mathf.Max(timer, Mathf.Max(0.1f, seconds)));
            }
            catch { }
        }

        /// <summary>
        /// Reads the object's impactDetector field and calls its public
        /// PlayerHurtMultiplier(multiplier, time); when there is no detector, nothing happens.
        /// </summary>
        public static void BoostThrownImpact(PhysGrabObject obj, float multiplier, float time)
        {
            try
            {
                if (_impactDetectorField == null)
                    _impactDetectorField = typeof(PhysGrabObject).GetField("impactDetector", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                object detector = _impactDetectorField?.GetValue(obj);
                if (detector == null) return;
                if (_hurtMultiplierMethod == null)
                    _hurtMultiplierMethod = detector.GetType().GetMethod("PlayerHurtMultiplier", BindingFlags.Instance | BindingFlags.Public);
                _hurtMultiplierMethod?.Invoke(detector, new object[] { multiplier, time });
            }
            catch { }
        }

        /// <summary>
        /// Makes up to 16 attempts. Each takes a level point from SemiFunc.LevelPointGet(from, 0,
        /// 9999), jitters it by up to 3 units, snaps it to the NavMesh within 5 units, and casts 3
        /// units down onto the Default layer from half a unit above the NavMesh point. The first
        /// hit, raised by 0.6, is returned.
        /// </summary>
        public static bool TryGetSafeRandomPoint(Vector3 from, out Vector3 point)
        {
            int mask = LayerMask.GetMask("Default");
            for (int i = 0; i < 16; i++)
            {
                LevelPoint level = SemiFunc.LevelPointGet(from, 0f, 9999f);
                if (level == null) continue;
                if (!NavMesh.SamplePosition(level.transform.position + Random.insideUnitSphere * 3f,
                    out NavMeshHit nav, 5f, NavMesh.AllAreas)) continue;
                if (Physics.Raycast(nav.position + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 3f, mask, QueryTriggerInteraction.Ignore))
                {
                    point = hit.point + Vector3.up * 0.6f;
                    return true;
                }
            }
            // When every attempt fails, point is from and the result is false.
            point = from;
            return false;
        }

        /// <summary>
        /// These lookups search only non-public fields, unlike the lookups above, which also search
        /// public ones.
        /// </summary>
        private static FieldInfo _tumbleField;
        private static FieldInfo _tumblePhysGrabObjectField;
        private static FieldInfo _clientPositionField;
        private static FieldInfo _clientPositionCurrentField;
        private static FieldInfo _visualPositionField;
        private static FieldInfo _isDisabledField;

        /// <summary>
        /// Two reflection hops, from player to tumble to physGrabObject; a missing link at either
        /// step gives null.
        /// </summary>
        public static PhysGrabObject GetPlayerPhysGrabObject(PlayerAvatar player)
        {
            try
            {
                if (_tumbleField == null)
                    _tumbleField = typeof(PlayerAvatar).GetField("tumble", BindingFlags.Instance | BindingFlags.NonPublic);
                object tumble = _tumbleField?.GetValue(player);
                if (tumble == null) return null;
                if (_tumblePhysGrabObjectField == null)
                    _tumblePhysGrabObjectField = tumble.GetType().GetField("physGrabObject", BindingFlags.Instance | BindingFlags.NonPublic);
                return _tumblePhysGrabObjectField?.GetValue(tumble) as PhysGrabObject;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Writes the same pos into clientPosition and clientPositionCurrent. Each field is looked
        /// up on its own, so one can be written while the other is missing.
        /// </summary>
        public static void SetPlayerClientPosition(PlayerAvatar player, Vector3 pos)
        {
            try
            {
                if (_clientPositionField == null)
                    _clientPositionField = typeof(PlayerAvatar).GetField("clientPosition", BindingFlags.Instance | BindingFlags.NonPublic);
                if (_clientPositionCurrentField == null)
                    _clientPositionCurrentField = typeof(PlayerAvatar).GetField("clientPositionCurrent", BindingFlags.Instance | BindingFlags.NonPublic);
                _clientPositionField?.SetValue(player, pos);
                _clientPositionCurrentField?.SetValue(player, pos);
            }
            catch { }
        }

        public static void SetPlayerVisualPosition(PlayerAvatarVisuals visuals, Vector3 pos)
        {
            try
            {
                if (_visualPositionField == null)
                    _visualPositionField = typeof(PlayerAvatarVisuals).GetField("visualPosition", BindingFlags.Instance | BindingFlags.NonPublic);
                _visualPositionField?.SetValue(visuals, pos);
            }
            catch { }
        }

        /// <summary>
        /// A field that can't be read counts as not disabled, so the player queries then include
        /// every non-null player.
        /// </summary>
        public static bool IsPlayerDisabled(PlayerAvatar player)
        {
            try
            {
                if (_isDisabledField == null)
                    _isDisabledField = typeof(PlayerAvatar).GetField("isDisabled", BindingFlags.Instance | BindingFlags.NonPublic);
                return _isDisabledField != null && (bool)(_isDisabledField.GetValue(player) ?? false);
            }
            catch { return false; }
        }

        /// <summary>
        /// In single player any non-null avatar counts as local; in multiplayer its photonView must
        /// exist and be owned by this client.
        /// </summary>
        public static bool IsLocalPlayer(PlayerAvatar player)
        {
            return player != null && (!SemiFunc.IsMultiplayer() || (player.photonView != null && player.photonView.IsMine));
        }

        /// <summary>
        /// Damage is applied only on the owning client, and zero or negative damage is ignored.
        /// deathEnemyIndex is the position of the enemy's EnemyParent in enemiesSpawned. It stays
        /// -1 when there is no enemy, no parent or no director, when the parent is absent from the
        /// list, or when the lookup throws, and is then passed to Hurt.
        /// </summary>
        public static void HurtOwnedPlayer(PlayerAvatar player, int damage, Vector3 source, Enemy enemy = null)
        {
            if (player == null || damage <= 0 || !IsLocalPlayer(player) || IsPlayerDisabled(player)) return;
            int deathEnemyIndex = -1;
            try
            {
                EnemyParent parent = enemy != null ? enemy.GetComponentInParent<EnemyParent>() : null;
                if (parent != null && EnemyDirector.instance != null)
                    deathEnemyIndex = EnemyDirector.instance.enemiesSpawned.IndexOf(parent);
            }
            catch { }
            try { player.playerHealth?.Hurt(damage, false, deathEnemyIndex, false); }
            catch { }
        }

        /// <summary>
        /// Clamps the projection of point onto the segment. Example: start (0,0,0), end (10,0,0)
        /// and point (4,3,0) give t = 40/100 = 0.4, so the closest point is (4,0,0) and the
        /// distance is 3. A point at (12,1,0) clamps to t = 1, giving the distance to end, about
        /// 2.24.
        /// </summary>
        public static float DistanceToSegment(Vector3 point, Vector3 start, Vector3 end)
        {
            Vector3 seg = end - start;
            float lenSq = seg.sqrMagnitude;
            // A segment shorter than 0.01 has no usable direction, so the distance to start is
            // used.
            if (lenSq < 0.0001f) return Vector3.Distance(point, start);
            float t = Mathf.Clamp01(Vector3.Dot(point - start, seg) / lenSq);
            return Vector3.Distance(point, start + seg * t);
        }

        /// <summary>
        /// Reused buffer of 32 hits for both cover queries; its contents are valid only until the
        /// next call.
        /// </summary>
        private static readonly RaycastHit[] CoverHits = new RaycastHit[32];

        /// <summary>
        /// Reports cover when a non-trigger Default-layer hit lies between the ends, skipping hits
        /// within originTolerance of origin, within targetTolerance of target, or under ignoreRoot.
        /// Example: distance 5 with hits at 0.05 and 4.9 gives no cover, while an extra hit at 2
        /// gives cover.
        /// </summary>
        public static bool HasDefaultCover(Vector3 origin, Vector3 target, Transform ignoreRoot = null, float originTolerance = 0.08f, float targetTolerance = 0.18f)
        {
            Vector3 delta = target - origin;
            float distance = delta.magnitude;
            if (distance <= 0.01f) return false;

            int mask = LayerMask.GetMask("Default");
            int count = Physics.RaycastNonAlloc(origin, delta / distance, CoverHits, distance, mask, QueryTriggerInteraction.Ignore);
            // A full buffer may have dropped hits, so it is treated as blocked.
            if (count >= CoverHits.Length) return true;

            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = CoverHits[i];
                if (hit.collider == null) continue;
                if (hit.distance <= originTolerance) continue;
                if (distance - hit.distance <= targetTolerance) continue;
                if (ignoreRoot != null && hit.collider.transform.IsChildOf(ignoreRoot)) continue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the point along direction just short of the nearest counted hit, never past
        /// distance and never behind origin. Example: distance 6, a hit at 4 and padding 0.18 give
        /// a point 3.82 along. Results are scanned for the minimum because the order of
        /// RaycastNonAlloc results is not guaranteed.
        /// </summary>
        public static Vector3 ClipToDefaultCover(Vector3 origin, Vector3 direction, float distance, Transform ignoreRoot = null, float originTolerance = 0.08f, float endPadding = 0.18f)
        {
            if (direction.sqrMagnitude < 0.0001f || distance <= 0f) return origin;
            direction.Normalize();
            int mask = LayerMask.GetMask("Default");
            int count = Physics.RaycastNonAlloc(origin, direction, CoverHits, distance, mask, QueryTriggerInteraction.Ignore);
            // With a full buffer the nearest hit can't be known, so the origin is returned.
            if (count >= CoverHits.Length) return origin;

            float safeDistance = distance;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = CoverHits[i];
                if (hit.collider == null) continue;
                if (hit.distance <= originTolerance) continue;
                if (ignoreRoot != null && hit.collider.transform.IsChildOf(ignoreRoot)) continue;
                safeDistance = Mathf.Min(safeDistance, Mathf.Max(0f, hit.distance - endPadding));
            }
            return origin + direction * safeDistance;
        }

        /// <summary>
        /// Builds a radius-1 circle in local space, 0.06 above position, so MutationWarningRing
        /// sets its size through transform scale alone. The material read after DressLine goes to
        /// the ring, which destroys it with itself. Radii and duration are floored at 0.05.
        /// </summary>
        public static void SpawnWarningRing(Vector3 position, Color color, float startRadius, float endRadius, float seconds)
        {
            try
            {
                GameObject go = new GameObject("LorratoMutationWarningRing");
                go.transform.position = position + Vector3.up * 0.06f;
                LineRenderer line = go.AddComponent<LineRenderer>();
                line.useWorldSpace = false;
                line.loop = true;
                line.positionCount = 49;
                line.widthMultiplier = 0.065f;
                line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                line.receiveShadows = false;
                for (int i = 0; i < line.positionCount; i++)
                {
                    // Point i sits at angle i/48 of a full turn; for example, i = 12 gives π/2 and
                    // the point (0,0,1).
                    float a = i / 48f * Mathf.PI * 2f;
                    line.SetPosition(i, new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)));
                }
                MutationArt.DressLine(line);
                Material mat = line.sharedMaterial;

                MutationWarningRing pulse = go.AddComponent<MutationWarningRing>();
                pulse.Initialize(line, mat, color, Mathf.Max(0.05f, startRadius), Mathf.Max(0.05f, endRadius), Mathf.Max(0.05f, seconds));
            }
            catch { }
        }

        public static Vector3 ProjectToGround(Vector3 position)
        {
            try
            {
                int mask = LayerMask.GetMask("Default");
                // Casts 10 units down from 4 units above, so ground up to 6 units below position
                // is found; the hit is raised by 0.08 to sit just above the surface.
                if (Physics.Raycast(position + Vector3.up * 4f, Vector3.down, out RaycastHit hit, 10f, mask, QueryTriggerInteraction.Ignore))
                    return hit.point + Vector3.up * 0.08f;
            }
            catch { }
            return position;
        }
    }
    /// <summary>
    /// Grows or shrinks the ring from its start radius to its end radius while fading it, then
    /// destroys it.
    /// </summary>
    public class MutationWarningRing : MonoBehaviour
    {
        private LineRenderer _line;
        private Material _material;
        private Color _color;
        private float _startRadius;
        private float _endRadius;
        private float _duration;
        private float _elapsed;

        /// <summary>
        /// Apply(0) runs at once, so the first rendered frame already shows the start radius at
        /// near-full alpha.
        /// </summary>
        public void Initialize(LineRenderer line, Material material, Color color, float startRadius, float endRadius, float duration)
        {
            _line = line;
            _material = material;
            _color = color;
            _startRadius = startRadius;
            _endRadius = endRadius;
            _duration = duration;
            Apply(0f);
        }

        private void Update()
        {
            _elapsed += Time.deltaTime;
            float t = Mathf.Clamp01(_elapsed / _duration);
            Apply(t);
            // Destroying the object at t = 1 also fires OnDestroy, which releases the material.
            if (t >= 1f) Destroy(gameObject);
        }

        private void Apply(float t)
        {
            if (_line == null) return;
            // Example: start 0.5, end 3 and duration 2 with 1 second elapsed give t 0.5, radius
            // 1.75 and alpha 0.5.
            float radius = Mathf.Lerp(_startRadius, _endRadius, t);
            transform.localScale = new Vector3(radius, 1f, radius);
            // Alpha falls from 0.95 to 0.05 over the lifetime while the RGB stays constant.
            Color col = new Color(_color.r, _color.g, _color.b, Mathf.Lerp(0.95f, 0.05f, t));
            _line.startColor = col;
            _line.endColor = col;
        }

        private void OnDestroy()
        {
            // Releases the material handed to Initialize, which belongs to this ring alone.
            if (_material != null) Destroy(_material);
        }
    }
}

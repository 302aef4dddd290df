/*
 * Decides which spawned enemies become mutant variants and attaches the matching fusion component.
 * TryAttach takes the first known enemy component under an EnemyParent, gets a chance from
 * GetMutationChance and calls ShouldMutate, which rolls from the enemy's network or instance id
 * with a per-family salt and then reserves bodies in one level-wide MutationBudget. Each family's
 * RollState remembers ids that already mutated, and GetMutationChance clears that set when the
 * level or scene changes, so the chance is always fetched before the set is read. Enemies seen
 * before host settings exist are queued and retried by FlushPending. RollReworkedMutation runs the
 * same roll-and-reserve path, chosen by mutant name.
 */
using HarmonyLib;
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Lorrato.MergedEnemyMod;

internal static class MutationAttach
{
    /// <summary>
    /// Per-family roll bookkeeping. Salt is passed with the enemy id to MutationRules.Roll, so each
    /// family rolls with its own salt. Level and SceneHandle record which level and scene the ids
    /// in MutatedIds belong to.
    /// </summary>
    private sealed class RollState
    {
        internal readonly uint Salt;

        // Enemy ids already mutated this level; cleared when the level or scene changes.
        internal readonly Dictionary<int, bool> MutatedIds = new();
        /// <summary>
        /// -1 means no level recorded yet; on first use GetMutationChance adopts the current level
        /// without clearing MutatedIds.
        /// </summary>
        internal int Level = -1;
        /// <summary>
        /// Scene key that goes with Level; a different SceneKey.Active on the same level number
        /// still counts as a change and clears MutatedIds.
        /// </summary>
        internal int SceneHandle = int.MinValue;

        internal RollState(uint salt)
        {
            Salt = salt;
        }
    }

    /// <summary>
    /// One RollState per mutation family. The enemy-component branches of TryAttach and the name
    /// switch in RollReworkedMutation use these same instances, so a mark made through one path is
    /// seen by the other. Several names can share one state, and with it one salt and one set of
    /// marks.
    /// </summary>
    private static readonly RollState _boomday = new(0xB001D001);
    private static readonly RollState _poltergeist = new(0x5017E001);
    private static readonly RollState _cleanup = new(0xC1EA0001);
    private static readonly RollState _snatcher = new(0x5A7C0001);
    private static readonly RollState _deathgaze = new(0xDEA70001);
    private static readonly RollState _deadeye = new(0xDEAD0001);
    private static readonly RollState _trickster = new(0x7A1C0001);
    private static readonly RollState _elsa = new(0xFEA10001);
    private static readonly RollState _bang = new(0xBAA60001);
    private static readonly RollState _animal = new(0x61070001);
    private static readonly RollState _duck = new(0xA1FA0001);
    private static readonly RollState _tricycle = new(0xBE110001);
    private static readonly RollState _tumbler = new(0xF1AB0001);
    private static readonly RollState _runner = new(0xAED10001);
    private static readonly RollState _bowtie = new(0xB0A71001);
    private static readonly RollState _slowWalker = new(0xFA017001);
    private static readonly RollState _beamer = new(0xCA1E1001);
    private static readonly RollState _spinny = new(0xED6E0001);
    private static readonly RollState _upscream = new(0xAE500001);
    private static readonly RollState _tick = new(0xB100D001);
    private static readonly RollState _pony = new(0x96005731);
    private static readonly RollState _valuableThrower = new(0xAA110001);
    private static readonly RollState _robe = new(0xB1AC0001);
    private static readonly RollState _slowMouth = new(0xC017A601);
    private static readonly RollState _headGrabber = new(0x4EEC0001);
    private static readonly RollState _headman = new(0x4EAD0001);
    private static readonly RollState _heartHugger = new(0x4EA70001);
    private static readonly RollState _oogly = new(0x00C1E001);
    private static readonly RollState _shadow = new(0x5AAD0001);
    private static readonly RollState _thinMan = new(0x7A1A0001);

    /// <summary>
    /// A single budget shared by every family: each successful roll reserves bodies here against
    /// MaxMutantsPerLevel, so all mutation types compete for the same per-level cap.
    /// </summary>
    private static readonly MutationBudget _budget = new();
    /// <summary>
    /// Scene in which the cap-reached message was last written, so ShouldMutate logs it at most
    /// once per scene.
    /// </summary>
    private static int _capLoggedScene = int.MinValue;

    /// <summary>
    /// Holds an enemy whose roll has to wait for host settings. The queue belongs to one scene: if
    /// the active scene differs from the one it was filled in, the old entries are dropped first.
    /// The instance-id set stops one enemy from being queued twice when TryAttach is called again
    /// for it before a flush.
    /// </summary>
    private static void QueuePending(EnemyParent parent)
    {
        int scene = SceneKey.Active;
        if (_pendingSceneHandle != scene)
        {
            ClearPending();
        }

        _pendingSceneHandle = scene;
        if (_pendingInstanceIds.Add(parent.GetInstanceID()))
        {
            _pending.Add(parent);
        }
    }

    /// <summary>
    /// Empties the queue and resets its scene to int.MinValue, so the next QueuePending adopts
    /// whatever scene is active at that time.
    /// </summary>
    internal static void ClearPending()
    {
        _pending.Clear();
        _pendingInstanceIds.Clear();
        _pendingSceneHandle = int.MinValue;
    }
    /// <summary>
    /// Retries TryAttach for each queued enemy in arrival order. An empty queue returns at once.
    /// </summary>
    internal static void FlushPending()
    {
        if (_pending.Count == 0) return;
        if (_pendingSceneHandle != SceneKey.Active)
        {
            // Do not advance fusion state from a stale scene.
            ClearPending();
            return;
        }

        // The queue is copied and cleared before the loop because TryAttach calls QueuePending
        // again while settings are still missing. Those re-queued enemies land in the fresh list,
        // not in the one being enumerated, which would throw if it were modified during the loop.
        EnemyParent[] snapshot = _pending.ToArray();
        ClearPending();
        foreach (EnemyParent p in snapshot)
        {
            // Unity's overloaded null check also skips enemies that were destroyed after they were
            // queued.
            if (p != null)
            {
                TryAttach(p);
            }
        }
    }

    /// <summary>
    /// Enemies waiting for host settings, in arrival order.
    /// </summary>
    private static readonly List<EnemyParent> _pending = new();
    /// <summary>
    /// Unity instance ids of the entries in _pending, used only for duplicate checks.
    /// </summary>
    private static readonly HashSet<int> _pendingInstanceIds = new();
    /// <summary>
    /// Scene the queue belongs to; int.MinValue when it is empty or has been reset.
    /// </summary>
    private static int _pendingSceneHandle = int.MinValue;
    /// <summary>
    /// Last level number whose surge message was logged; -1 before any surge.
    /// </summary>
    private static int _surgeLoggedLevel = -1;
    /// <summary>
    /// Count of [MutChance] diagnostic lines written. It is never reset here, so only the first 12
    /// uncertain rolls of the whole process are logged.
    /// </summary>
    private static int _mutDiag;

    /// <summary>
    /// Host-side roll for a mutant chosen by name, returning whether it should apply. It returns
    /// false off the master client, before host settings exist, for an unknown name, or when that
    /// mutant is disabled. An id already marked in the name's RollState returns true with no new
    /// roll and no budget reservation, so repeated calls for one enemy agree. Otherwise bodies is
    /// the number of budget slots that a success reserves.
    /// </summary>
    internal static bool RollReworkedMutation(EnemyParent parent, string mutantName, int bodies)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return false;
        if (!MutationHostSync.TryGet(out MutationGenerationSettings settings)) return false;

        // Several names share one state. Deathgaze and Eye-Stalker both map to _deathgaze, for
        // example, so an enemy marked under one name also returns true when asked about the other,
        // because MutatedIds is keyed by id alone.
        RollState state = mutantName switch
        {
            "Power Leech" => _tick,
            "Deathgaze" => _deathgaze,
            "Eye-Stalker" => _deathgaze,
            "Fenrir" => _elsa,
            "Quackback" => _duck,
            "Fusebell" => _tricycle,
            "Pickpocket" or "Statues" => _thinMan,
            "Switchblade" => _tumbler,
            "Skullblaster" => _slowMouth,
            "Broodspitter" => _slowMouth,
            "Mindward" => _poltergeist,
            "Wrangler" => _pony,
            "House Edge" => _spinny,
            "Hooligan" => _trickster,
            "Abductor" => _oogly,
            "Heartbreak" => _heartHugger,
            "Necromancer" => _headGrabber,
            "Gravekeeper" => _headGrabber,
            "Railgun" => _valuableThrower,
            "Hercules" => _valuableThrower,
            "Mirrorbound" => _shadow,
            "Threadwraith" => _robe,
            "Ringmaster" => _beamer,
            "Silkweaver" => _animal,
            "Snatcher" or "Hijacker" => _snatcher,
            "Reverb" or "Ricochet" or "Deadeye" => _deadeye,
            "Faultline" or "Rupture" => _slowWalker,
            "Boomday Boy" => _boomday,
            "Dullahan" => _headman,
            "Ambush Bug" => _upscream,
            "Singularity" => _bowtie,
            "Big Bang" => _bang,
            _ => null,
        };
        if (state == null) return false;

        // Fetched before MutatedIds is read because GetMutationChance is what clears stale ids
        // after a level or scene change. Reading the set first could return true from a mark left
        // over from the previous level.
        float chance = GetMutationChance(state);
        if (!Plugin.IsMutationEnabled(mutantName)) return false;

        // Uses the Photon ViewID when the enemy has one, so host and clients refer to it by the
        // same number; otherwise the Unity instance id.
        int id = EnemyId(parent);
        if (state.MutatedIds.TryGetValue(id, out bool mutated) && mutated)
        {
            return true;
        }

        // ShouldMutate both rolls and reserves budget, and the id is marked only when both
        // succeed. A passing roll that the cap turned down is not recorded, so it is checked
        // against the budget again on the next call.
        if (!ShouldMutate(parent, chance, state.Salt, bodies)) return false;
        state.MutatedIds[id] = true;
        return true;
    }
    /// <summary>
    /// Main entry for one enemy parent. The branches are tried in a fixed order and the first enemy
    /// component found decides the family. Every branch returns afterwards, whether or not anything
    /// mutated, so an enemy is never checked against a second family. A branch attaches only when
    /// its fusion component is missing and its mutation is enabled. An id already marked attaches
    /// without a new roll or budget reservation.
    /// </summary>
    public static void TryAttach(EnemyParent __instance)
    {
        try
        {
            if (__instance == null) return;
            // Without host settings the roll cannot be made yet, so the enemy is queued for
            // FlushPending. The settings value itself is not used here.
            if (!MutationHostSync.TryGet(out MutationGenerationSettings _))
            {
                QueuePending(__instance);
                return;
            }

            // Computed once and used for both the mark check and the marking in most branches. The
            // Gnome and Banger branches use a group anchor's id instead.
            int instanceId = EnemyId(__instance);

            // Birthday Boy branch. The chance is taken first so that _boomday's ids are reset for
            // a new level before they are read.
            EnemyBirthdayBoy bday = __instance.GetComponentInChildren<EnemyBirthdayBoy>();
            if (bday != null)
            {
                float boomdayChance = GetMutationChance(_boomday);

                bool boomdayMutated = _boomday.MutatedIds.TryGetValue(instanceId, out bool wasBoomdayMutated) && wasBoomdayMutated;
                bool boomdayEnabled = Plugin.IsMutationEnabled("Boomday Boy");
                // The check for an existing fusion keeps a second call from adding a duplicate
                // BoomdayBoyFusion. A disabled mutation skips both the roll and the budget.
                if (bday.GetComponent<BoomdayBoyFusion>() == null && boomdayEnabled)
                {
                    // The || short-circuits, so a remembered id neither rolls again nor reserves
                    // another budget slot. Every branch below works the same way.
                    if (boomdayMutated || ShouldMutate(__instance, boomdayChance, _boomday.Salt))
                    {
                        bday.gameObject.AddComponent<BoomdayBoyFusion>();
                        SetMutationName(__instance, "Boomday Boy");
                        // Marked only after the component is added, so later calls for the same id
                        // attach without a roll.
                        _boomday.MutatedIds[instanceId] = true;
                        Plugin.Log.LogInfo("[BoomdayBoy] A Birthday Boy became a Boomday Boy.");
                    }
                }

                // Returns even when nothing mutated, so a Birthday Boy is never checked against
                // the later branches.
                return;
            }

            // Floater branch, with the same shape as the Birthday Boy branch, using _poltergeist
            // and the Poltergeist name.
            EnemyFloater floater = __instance.GetComponentInChildren<EnemyFloater>();
            if (floater != null)
            {
                float poltergeistChance = GetMutationChance(_poltergeist);

                bool poltergeistMutated = _poltergeist.MutatedIds.TryGetValue(instanceId, out bool wasPoltergeistMutated) && wasPoltergeistMutated;
                bool poltergeistEnabled = Plugin.IsMutationEnabled("Poltergeist");
                if (floater.GetComponent<PoltergeistFusion>() == null && poltergeistEnabled)
                {
                    if (poltergeistMutated || ShouldMutate(__instance, poltergeistChance, _poltergeist.Salt))
                    {
                        floater.gameObject.AddComponent<PoltergeistFusion>();
                        SetMutationName(__instance, "Poltergeist");
                        _poltergeist.MutatedIds[instanceId] = true;
                        Plugin.Log.LogInfo("[Poltergeist] A Mentalist mutated into a Poltergeist.");
                    }
                }

                return;
            }

            // Bomb thrower branch: it rolls on _cleanup and the display name it sets is Meltdown
            // Crew.
            EnemyBombThrower cleanup = __instance.GetComponentInChildren<EnemyBombThrower>();
            if (cleanup != null)
            {
                float cleanupChance = GetMutationChance(_cleanup);

                bool cleanupMutated = _cleanup.MutatedIds.TryGetValue(instanceId, out bool wasCleanupMutated) && wasCleanupMutated;
                bool cleanupEnabled = Plugin.IsMutationEnabled("Meltdown Crew");
                if (cleanup.GetComponent<CleanupCrewFusion>() == null && cleanupEnabled)
                {
                    if (cleanupMutated || ShouldMutate(__instance, cleanupChance, _cleanup.Salt))
                    {
                        cleanup.gameObject.AddComponent<CleanupCrewFusion>();
                        SetMutationName(__instance, "Meltdown Crew");
                        _cleanup.MutatedIds[instanceId] = true;
                        Plugin.Log.LogInfo("[MeltdownCrew] A Cleanup Crew mutated into a Meltdown Crew.");
                    }
                }

                return;
            }

            // EnemyHidden branch, keyed to _snatcher. This state is separate from the
            // EnemySnatcher branch further down, which uses _pony.
            EnemyHidden hidden = __instance.GetComponentInChildren<EnemyHidden>();
            if (hidden != null)
            {
                float snatcherChance = GetMutationChance(_snatcher);

                bool snatcherMutated = _snatcher.MutatedIds.TryGetValue(instanceId, out bool wasSnatcherMutated) && wasSnatcherMutated;
                bool snatcherEnabled = Plugin.IsMutationEnabled("Snatcher");
                if (hidden.GetComponent<SnatcherFusion>() == null && snatcherEnabled)
                {
                    if (snatcherMutated || ShouldMutate(__instance, snatcherChance, _snatcher.Salt))
                    {
                        hidden.gameObject.AddComponent<SnatcherFusion>();
                        SetMutationName(__instance, "Snatcher");
                        _snatcher.MutatedIds[instanceId] = true;
                        Plugin.Log.LogInfo("[Snatcher] A Hidden mutated into a Snatcher.");
                    }
                }

                return;
            }

            // Ceiling-eye branch on _deathgaze. RollReworkedMutation maps both Deathgaze and
            // Eye-Stalker to this same state, so a mark made through either path counts here.
            EnemyCeilingEye peeper = __instance.GetComponentInChildren<EnemyCeilingEye>();
            if (peeper != null)
            {
                float deathgazeChance = GetMutationChance(_deathgaze);

                bool deathgazeMutated = _deathgaze.MutatedIds.TryGetValue(instanceId, out bool wasDeathgazeMutated) && wasDeathgazeMutated;
                bool deathgazeEnabled = Plugin.IsMutationEnabled("Deathgaze");
                if (peeper.GetComponent<PeeperFusion>() == null && deathgazeEnabled)
                {
                    if (deathgazeMutated || ShouldMutate(__instance, deathgazeChance, _deathgaze.Salt))
                    {
                        peeper.gameObject.AddComponent<PeeperFusion>();
                        SetMutationName(__instance, "Deathgaze");
                        _deathgaze.MutatedIds[instanceId] = true;
                        Plugin.Log.LogInfo("[Deathgaze] A Peeper mutated into a Deathgaze.");
                    }
                }

                return;
            }

            // Hunter branch: a single _deadeye roll covers both variants. It runs when either
            // variant is enabled and neither fusion is present yet.
            EnemyHunter hunter = __instance.GetComponentInChildren<EnemyHunter>();
            if (hunter != null)
            {
                float huntsmanChance = GetMutationChance(_deadeye);

                bool deadeyeMutated = _deadeye.MutatedIds.TryGetValue(instanceId, out bool wasDeadeyeMutated) && wasDeadeyeMutated;
                bool deadeyeEnabled = Plugin.IsMutationEnabled("Deadeye");
                bool ricochetEnabled = Plugin.IsMutationEnabled("Ricochet");
                bool huntsmanEnabled = deadeyeEnabled || ricochetEnabled;
                if (hunter.GetComponent<DeadeyeFusion>() == null &&
                    hunter.GetComponent<RicochetFusion>() == null &&
                    huntsmanEnabled)
                {
                    if (deadeyeMutated || ShouldMutate(__instance, huntsmanChance, _deadeye.Salt))
                    {
                        // One roll, two variants. The variant is a pure function of the
                        // enemy id and which of the two variants are enabled.
                        int choice = MutationRules.HunterVariant(instanceId, deadeyeEnabled, ricochetEnabled);
                        // A value of 2 from HunterVariant selects Ricochet; any other value gives
                        // Deadeye.
                        bool spawnRicochet = choice == 2;
                        if (spawnRicochet)
                            hunter.gameObject.AddComponent<RicochetFusion>();
                        else
                            hunter.gameObject.AddComponent<DeadeyeFusion>();
                        string huntsmanType = spawnRicochet ? "Ricochet" : "Deadeye";
                        SetMutationName(__instance, huntsmanType);
                        // The mark goes on _deadeye whichever variant was chosen, matching
                        // RollReworkedMutation, which maps Reverb, Ricochet and Deadeye to this
                        // state.
                        _deadeye.MutatedIds[instanceId] = true;
                        Plugin.Log.LogInfo($"[{huntsmanType}] A Huntsman mutated into {huntsmanType}.");
                    }
                }

                return;
            }

            EnemyGnome gnome = __instance.GetComponentInChildren<EnemyGnome>();
            if (gnome != null)
            {
                // Gnomes are grouped in fours. Anchor the group on its first member so
                // all four share one roll and one mutant type.
                EnemyParent groupParent = GnomeGroupAnchor(gnome) ?? __instance;
                // Roll, mark and budget all use the anchor's id, so every gnome in a group rolls
                // with the same id and salt. The first member whose call succeeds reserves four
                // slots for the group, and the other members find the mark and attach without
                // reserving more.
                int groupId = EnemyId(groupParent);
                float tricksterChance = GetMutationChance(_trickster);

                bool tricksterMutated = _trickster.MutatedIds.TryGetValue(groupId, out bool wasTricksterMutated) && wasTricksterMutated;
                bool tricksterEnabled = Plugin.IsMutationEnabled("Trickster");
                if (gnome.GetComponent<TricksterFusion>() == null && tricksterEnabled)
                {
                    if (tricksterMutated || ShouldMutate(groupParent, tricksterChance, _trickster.Salt, 4))
                    {
                        gnome.gameObject.AddComponent<TricksterFusion>();
                        // The name goes on this gnome's own parent, not on the anchor, so each
                        // member is renamed when its own call attaches.
                        SetMutationName(__instance, "Trickster");
                        _trickster.MutatedIds[groupId] = true;
                        Plugin.Log.LogInfo("[Trickster] A four-Gnome group mutated into Tricksters.");
                    }
                }

                return;
            }

            EnemyBang bang = __instance.GetComponentInChildren<EnemyBang>();
            if (bang != null)
            {
                // A propagated pack spawn always mutates (chance 1) and is attached even
                // when Big Bang is disabled; it still goes through the level budget.
                bool propagatedPackBang = BangFusion.ConsumePackSpawn(__instance.transform.position);
                bool packBang = propagatedPackBang;

                float bangChance = propagatedPackBang ? 1f : GetMutationChance(_bang);

                // Ordinary Bangers roll as groups of three anchored on the first member;
                // a propagated pack member rolls on its own.
                EnemyParent bangGroupParent = propagatedPackBang
                    ? __instance
                    : BangerGroupAnchor(__instance);
                // Pack members use their own id, so each one is marked separately. Ordinary
                // Bangers use the anchor's id, so a group of three shares one mark.
                int bangRollId = EnemyId(bangGroupParent);

                bool bangMutated = _bang.MutatedIds.TryGetValue(bangRollId, out bool wasBangMutated) && wasBangMutated;
                bool bangEnabled = Plugin.IsMutationEnabled("Big Bang");
                // An existing BangFusion still blocks a second attachment, even for a pack spawn.
                if (bang.GetComponent<BangFusion>() == null && (packBang || bangEnabled))
                {
                    // A pack member costs one slot; an ordinary Banger group costs three.
                    int bangBudgetCost = propagatedPackBang
                        ? 1
                        : 3;
                    if (bangMutated || ShouldMutate(bangGroupParent, bangChance, _bang.Salt, bangBudgetCost))
                    {
                        bang.gameObject.AddComponent<BangFusion>();
                        // The marker on pack members is what BangerGroupAnchor uses to leave them
                        // out of the three-Banger groups.
                        if (propagatedPackBang)
                            bang.gameObject.AddComponent<BangSquadMemberMarker>();
                        SetMutationName(__instance, "Big Bang");
                        _bang.MutatedIds[bangRollId] = true;
                        Plugin.Log.LogInfo($"[BigBang] A Banger mutated into a Big Bang{(propagatedPackBang ? " (squad member)" : "")}.");
                    }
                }

                return;
            }



            // Duck branch on _duck, with the name Alpha. No name in RollReworkedMutation other
            // than Quackback maps to this state.
            EnemyDuck duck = __instance.GetComponentInChildren<EnemyDuck>();
            if (duck != null)
            {
                float alphaChance = GetMutationChance(_duck);

                bool alphaMutated = _duck.MutatedIds.TryGetValue(instanceId, out bool wasAlphaMutated) && wasAlphaMutated;
                bool alphaEnabled = Plugin.IsMutationEnabled("Alpha");
                if (duck.GetComponent<DuckFusion>() == null && alphaEnabled)
                {
                    if (alphaMutated || ShouldMutate(__instance, alphaChance, _duck.Salt))
                    {
                        duck.gameObject.AddComponent<DuckFusion>();
                        SetMutationName(__instance, "Alpha");
                        _duck.MutatedIds[instanceId] = true;
                        Plugin.Log.LogInfo("[Alpha] An Apex Predator mutated into an Alpha.");
                    }
                }

                return;
            }

            // Tricycle branch: the state is _tricycle and the name Belladonna, while
            // RollReworkedMutation maps the separate name Fusebell to the same state.
            EnemyTricycle tricycle = __instance.GetComponentInChildren<EnemyTricycle>();
            if (tricycle != null)
            {
                float belladonnaChance = GetMutationChance(_tricycle);

                bool belladonnaMutated = _tricycle.MutatedIds.TryGetValue(instanceId, out bool wasBelladonnaMutated) && wasBelladonnaMutated;
                bool belladonnaEnabled = Plugin.IsMutationEnabled("Belladonna");
                if (tricycle.GetComponent<TricycleFusion>() == null && belladonnaEnabled)
                {
                    if (belladonnaMutated || ShouldMutate(__instance, belladonnaChance, _tricycle.Salt))
                    {
                        tricycle.gameObject.AddComponent<TricycleFusion>();
                        SetMutationName(__instance, "Belladonna");
                        _tricycle.MutatedIds[instanceId] = true;
                        Plugin.Log.LogInfo("[Belladonna] A Bella mutated into a Belladonna.");
                    }
                }

                return;
            }

            // Tumbler branch on _tumbler, named Flambe; RollReworkedMutation's Switchblade name
            // shares this state and its marks.
            EnemyTumbler tumbler = __instance.GetComponentInChildren<EnemyTumbler>();
            if (tumbler != null)
            {
                float flambeChance = GetMutationChance(_tumbler);

                bool flambeMutated = _tumbler.MutatedIds.TryGetValue(instanceId, out bool wasFlambeMutated) && wasFlambeMutated;
                bool flambeEnabled = Plugin.IsMutationEnabled("Flambe");
                if (tumbler.GetComponent<TumblerFusion>() == null && flambeEnabled)
                {
                    if (flambeMutated || ShouldMutate(__instance, flambeChance, _tumbler.Salt))
                    {
                        tumbler.gameObject.AddComponent<TumblerFusion>();
                        SetMutationName(__instance, "Flambe");
                        _tumbler.MutatedIds[instanceId] = true;
                        Plugin.Log.LogInfo("[Flambe] A Chef mutated into a Flambe.");
                    }
                }

                return;
            }

            // Runner branch on _runner, named Redline. No name in RollReworkedMutation maps to
            // _runner, so it is rolled only here.
            EnemyRunner runner = __instance.GetComponentInChildren<EnemyRunner>();
            if (runner != null)
            {
                float redlineChance = GetMutationChance(_runner);

                bool redlineMutated = _runner.MutatedIds.TryGetValue(instanceId, out bool wasRedlineMutated) && wasRedlineMutated;
                bool redlineEnabled = Plugin.IsMutationEnabled("Redline");
                if (runner.GetComponent<RedlineFusion>() == null && redlineEnabled)
                {
                    if (redlineMutated || ShouldMutate(__instance, redlineChance, _runner.Salt))
                    {
                        runner.gameObject.AddComponent<RedlineFusion>();
                        SetMutationName(__instance, "Redline");
                        _runner.MutatedIds[instanceId] = true;
                        Plugin.Log.LogInfo("[Redline] A Reaper mutated into a Redline.");
                    }
                }

                return;
            }

            // Bowtie branch on _bowtie, named Singularity, matching RollReworkedMutation's
            // Singularity entry.
            EnemyBowtie bowtie = __instance.GetComponentInChildren<EnemyBowtie>();
            if (bowtie != null)
            {
                float singularityChance = GetMutationChance(_bowtie);

                bool singularityMutated = _bowtie.MutatedIds.TryGetValue(instanceId, out bool wasSingularityMutated) && wasSingularityMutated;
                bool singularityEnabled = Plugin.IsMutationEnabled("Singularity");
                if (bowtie.GetComponent<SingularityFusion>() == null && singularityEnabled)
                {
                    if (singularityMutated || ShouldMutate(__instance, singularityChance, _bowtie.Salt))
                    {
                        bowtie.gameObject.AddComponent<SingularityFusion>();
                        SetMutationName(__instance, "Singularity");
                        _bowtie.MutatedIds[instanceId] = true;
                        Plugin.Log.LogInfo("[Singularity] A Bowtie mutated into a Singularity.");
                    }
                }

                return;
            }

            // Slow walker branch on _slowWalker, named Faultline; Faultline and Rupture share this
            // state in RollReworkedMutation.
            EnemySlowWalker slowWalker = __instance.GetComponentInChildren<EnemySlowWalker>();
            if (slowWalker != null)
            {
                float faultlineChance = GetMutationChance(_slowWalker);

                bool faultlineMutated = _slowWalker.MutatedIds.TryGetValue(instanceId, out bool wasFaultlineMutated) && wasFaultlineMutated;
                bool faultlineEnabled = Plugin.IsMutationEnabled("Faultline");
                if (slowWalker.GetComponent<FaultlineFusion>() == null && faultlineEnabled)
                {
                    if (faultlineMutated || ShouldMutate(__instance, faultlineChance, _slowWalker.Salt))
                    {
                        slowWalker.gameObject.AddComponent<FaultlineFusion>();
                        SetMutationName(__instance, "Faultline");
                        _slowWalker.MutatedIds[instanceId] = true;
                        Plugin.Log.LogInfo("[Faultline] A Trudge mutated into a Faultline.");
                    }
                }

                return;
            }

            // Spinny branch on _spinny, named House Edge, the same name RollReworkedMutation maps
            // to this state.
            EnemySpinny spinny = __instance.GetComponentInChildren<EnemySpinny>();
            if (spinny != null)
            {
                float houseEdgeChance = GetMutationChance(_spinny);

                bool houseEdgeMutated = _spinny.MutatedIds.TryGetValue(instanceId, out bool wasHouseEdgeMutated) && wasHouseEdgeMutated;
                bool houseEdgeEnabled = Plugin.IsMutationEnabled("House Edge");
                if (spinny.GetComponent<HouseEdgeFusion>() == null && houseEdgeEnabled)
                {
                    if (houseEdgeMutated || ShouldMutate(__instance, houseEdgeChance, _spinny.Salt))
                    {
                        spinny.gameObject.AddComponent<HouseEdgeFusion>();
                        SetMutationName(__instance, "House Edge");
                        _spinny.MutatedIds[instanceId] = true;
                        Plugin.Log.LogInfo("[HouseEdge] A Gambit mutated into the House Edge.");
                    }
                }

                return;
            }

            // Upscream branch on _upscream, named Resonance; the Ambush Bug name shares this
            // state.
            EnemyUpscream upscream = __instance.GetComponentInChildren<EnemyUpscream>();
            if (upscream != null)
            {
                float resonanceChance = GetMutationChance(_upscream);

                bool resonanceMutated = _upscream.MutatedIds.TryGetValue(instanceId, out bool wasResonanceMutated) && wasResonanceMutated;
                bool resonanceEnabled = Plugin.IsMutationEnabled("Resonance");
                if (upscream.GetComponent<ResonanceFusion>() == null && resonanceEnabled)
                {
                    if (resonanceMutated || ShouldMutate(__instance, resonanceChance, _upscream.Salt))
                    {
                        upscream.gameObject.AddComponent<ResonanceFusion>();
                        SetMutationName(__instance, "Resonance");
                        _upscream.MutatedIds[instanceId] = true;
                        Plugin.Log.LogInfo("[Resonance] An Upscream mutated into Resonance.");
                    }
                }

                return;
            }
            // EnemySnatcher branch: it rolls on _pony and names the enemy Wrangler. The enabled
            // check is written inline but acts as in the other branches.
            EnemySnatcher snatcher = __instance.GetComponentInChildren<EnemySnatcher>();
            if (snatcher != null)
            {
                float wranglerChance = GetMutationChance(_pony);

                bool wranglerMutated = _pony.MutatedIds.TryGetValue(instanceId, out bool wasWranglerMutated) && wasWranglerMutated;
                if (snatcher.GetComponent<WranglerFusion>() == null && Plugin.IsMutationEnabled("Wrangler"))
                {
                    if (wranglerMutated || ShouldMutate(__instance, wranglerChance, _pony.Salt))
                    {
                        snatcher.gameObject.AddComponent<WranglerFusion>();
                        SetMutationName(__instance, "Wrangler");
                        _pony.MutatedIds[instanceId] = true;
                        Plugin.Log.LogInfo("[Wrangler] A Pony mutated into Wrangler.");
                    }
                }

                return;
            }

            // Valuable thrower branch on _valuableThrower, named Railgun; Railgun and Hercules
            // share this state.
            EnemyValuableThrower valuableThrower = __instance.GetComponentInChildren<EnemyValuableThrower>();
            if (valuableThrower != null)
            {
                float railgunChance = GetMutationChance(_valuableThrower);

                bool railgunMutated = _valuableThrower.MutatedIds.TryGetValue(instanceId, out bool wasRailgunMutated) && wasRailgunMutated;
                bool railgunEnabled = Plugin.IsMutationEnabled("Railgun");
                if (valuableThrower.GetComponent<RailgunFusion>() == null && railgunEnabled)
                {
                    if (railgunMutated || ShouldMutate(__instance, railgunChance, _valuableThrower.Salt))
                    {
                        valuableThrower.gameObject.AddComponent<RailgunFusion>();
                        SetMutationName(__instance, "Railgun");
                        _valuableThrower.MutatedIds[instanceId] = true;
                        Plugin.Log.LogInfo("[Railgun] A Rugrat mutated into a Railgun.");
                    }
                }

                return;
            }

            // Slow mouth branch on _slowMouth, named Contagion; Skullblaster and Broodspitter
            // share this state.
            EnemySlowMouth slowMouth = __instance.GetComponentInChildren<EnemySlowMouth>();
            if (slowMouth != null)
            {
                float contagionChance = GetMutationChance(_slowMouth);

                bool contagionMutated = _slowMouth.MutatedIds.TryGetValue(instanceId, out bool wasContagionMutated) && wasContagionMutated;
                bool contagionEnabled = Plugin.IsMutationEnabled("Contagion");
                if (slowMouth.GetComponent<ContagionFusion>() == null && contagionEnabled)
                {
                    if (contagionMutated || ShouldMutate(__instance, contagionChance, _slowMouth.Salt))
                    {
                        slowMouth.gameObject.AddComponent<ContagionFusion>();
                        SetMutationName(__instance, "Contagion");
                        _slowMouth.MutatedIds[instanceId] = true;
                        Plugin.Log.LogInfo("[Contagion] A Spewer mutated into Contagion.");
                    }
                }

                return;
            }

            // Head grabber branch on _headGrabber, named Necromancer; Necromancer and Gravekeeper
            // share this state.
            EnemyHeadGrabber headGrabber = __instance.GetComponentInChildren<EnemyHeadGrabber>();
            if (headGrabber != null)
            {
                float necromancerChance = GetMutationChance(_headGrabber);

                bool necromancerMutated = _headGrabber.MutatedIds.TryGetValue(instanceId, out bool wasNecromancerMutated) && wasNecromancerMutated;
                bool necromancerEnabled = Plugin.IsMutationEnabled("Necromancer");
                if (headGrabber.GetComponent<NecromancerFusion>() == null && necromancerEnabled)
                {
                    if (necromancerMutated || ShouldMutate(__instance, necromancerChance, _headGrabber.Salt))
                    {
                        headGrabber.gameObject.AddComponent<NecromancerFusion>();
                        SetMutationName(__instance, "Necromancer");
                        _headGrabber.MutatedIds[instanceId] = true;
                        Plugin.Log.LogInfo("[Necromancer] A Head Grabber mutated into a Necromancer.");
                    }
                }

                return;
            }

            // EnemyHeadController branch on _headman, named Chatterjaw; the Dullahan name maps to
            // this state as well.
            EnemyHeadController headman = __instance.GetComponentInChildren<EnemyHeadController>();
            if (headman != null)
            {
                float chatterjawChance = GetMutationChance(_headman);

                bool chatterjawMutated = _headman.MutatedIds.TryGetValue(instanceId, out bool wasChatterjawMutated) && wasChatterjawMutated;
                bool chatterjawEnabled = Plugin.IsMutationEnabled("Chatterjaw");
                if (headman.GetComponent<ChatterjawFusion>() == null && chatterjawEnabled)
                {
                    if (chatterjawMutated || ShouldMutate(__instance, chatterjawChance, _headman.Salt))
                    {
                        headman.gameObject.AddComponent<ChatterjawFusion>();
                        SetMutationName(__instance, "Chatterjaw");
                        _headman.MutatedIds[instanceId] = true;
                        Plugin.Log.LogInfo("[Chatterjaw] A Headman mutated into Chatterjaw.");
                    }
                }

                return;
            }

            // Heart hugger branch on _heartHugger, named Heartbreak, the same name
            // RollReworkedMutation uses for it.
            EnemyHeartHugger heartHugger = __instance.GetComponentInChildren<EnemyHeartHugger>();
            if (heartHugger != null)
            {
                float heartbreakChance = GetMutationChance(_heartHugger);

                bool heartbreakMutated = _heartHugger.MutatedIds.TryGetValue(instanceId, out bool wasHeartbreakMutated) && wasHeartbreakMutated;
                bool heartbreakEnabled = Plugin.IsMutationEnabled("Heartbreak");
                if (heartHugger.GetComponent<HeartbreakFusion>() == null && heartbreakEnabled)
                {
                    if (heartbreakMutated || ShouldMutate(__instance, heartbreakChance, _heartHugger.Salt))
                    {
                        heartHugger.gameObject.AddComponent<HeartbreakFusion>();
                        SetMutationName(__instance, "Heartbreak");
                        _heartHugger.MutatedIds[instanceId] = true;
                        Plugin.Log.LogInfo("[Heartbreak] A Heart Hugger mutated into Heartbreak.");
                    }
                }

                return;
            }

            // Oogly branch on _oogly, named Deathlight; the Abductor name shares this state.
            EnemyOogly oogly = __instance.GetComponentInChildren<EnemyOogly>();
            if (oogly != null)
            {
                float deathlightChance = GetMutationChance(_oogly);

                bool deathlightMutated = _oogly.MutatedIds.TryGetValue(instanceId, out bool wasDeathlightMutated) && wasDeathlightMutated;
                bool deathlightEnabled = Plugin.IsMutationEnabled("Deathlight");
                if (oogly.GetComponent<DeathlightFusion>() == null && deathlightEnabled)
                {
                    if (deathlightMutated || ShouldMutate(__instance, deathlightChance, _oogly.Salt))
                    {
                        oogly.gameObject.AddComponent<DeathlightFusion>();
                        SetMutationName(__instance, "Deathlight");
                        _oogly.MutatedIds[instanceId] = true;
                        Plugin.Log.LogInfo("[Deathlight] An Oogly mutated into a Deathlight.");
                    }
                }

                return;
            }

            // The Shadow branch attaches the Mirrorbound component from the
            // Lorrato.MutantEnemies.Mutations namespace, but it checks the Aftershock toggle and
            // names the enemy Aftershock. RollReworkedMutation maps the name Mirrorbound to this
            // same _shadow state.
            EnemyShadow loom = __instance.GetComponentInChildren<EnemyShadow>();
            if (loom != null)
            {
                float aftershockChance = GetMutationChance(_shadow);

                bool aftershockMutated = _shadow.MutatedIds.TryGetValue(instanceId, out bool wasAftershockMutated) && wasAftershockMutated;
                bool aftershockEnabled = Plugin.IsMutationEnabled("Aftershock");
                if (loom.GetComponent<Lorrato.MutantEnemies.Mutations.Mirrorbound>() == null && aftershockEnabled)
                {
                    if (aftershockMutated || ShouldMutate(__instance, aftershockChance, _shadow.Salt))
                    {
                        loom.gameObject.AddComponent<Lorrato.MutantEnemies.Mutations.Mirrorbound>();
                        SetMutationName(__instance, "Aftershock");
                        _shadow.MutatedIds[instanceId] = true;
                        Plugin.Log.LogInfo("[Aftershock] A Loom mutated into an Aftershock.");
                    }
                }

                return;
            }

            // Thin man branch on _thinMan, named Parallax; Pickpocket and Statues share this
            // state.
            EnemyThinMan thinMan = __instance.GetComponentInChildren<EnemyThinMan>();
            if (thinMan != null)
            {
                float parallaxChance = GetMutationChance(_thinMan);

                bool parallaxMutated = _thinMan.MutatedIds.TryGetValue(instanceId, out bool wasParallaxMutated) && wasParallaxMutated;
                bool parallaxEnabled = Plugin.IsMutationEnabled("Parallax");
                if (thinMan.GetComponent<ParallaxFusion>() == null && parallaxEnabled)
                {
                    if (parallaxMutated || ShouldMutate(__instance, parallaxChance, _thinMan.Salt))
                    {
                        thinMan.gameObject.AddComponent<ParallaxFusion>();
                        SetMutationName(__instance, "Parallax");
                        _thinMan.MutatedIds[instanceId] = true;
                        Plugin.Log.LogInfo("[Parallax] A Shadow Child mutated into a Parallax.");
                    }
                }

                return;
            }

            // Last branch. An enemy with none of the listed components falls through and is left
            // unchanged.
            EnemyElsa elsa = __instance.GetComponentInChildren<EnemyElsa>();
            if (elsa != null)
            {
                float fenrirChance = GetMutationChance(_elsa);

                bool fenrirMutated = _elsa.MutatedIds.TryGetValue(instanceId, out bool wasFenrirMutated) && wasFenrirMutated;
                bool fenrirEnabled = Plugin.IsMutationEnabled("Fenrir");
                if (elsa.GetComponent<ElsaFusion>() == null && fenrirEnabled)
                {
                    if (fenrirMutated || ShouldMutate(__instance, fenrirChance, _elsa.Salt))
                    {
                        elsa.gameObject.AddComponent<ElsaFusion>();
                        SetMutationName(__instance, "Fenrir");
                        _elsa.MutatedIds[instanceId] = true;
                        Plugin.Log.LogInfo("[Fenrir] An Elsa mutated into Fenrir.");
                    }
                }

                return;
            }
        }
        catch (Exception ex)
        {
            // Any exception is logged and swallowed, so a failure for one enemy does not reach the
            // caller.
            Plugin.Log.LogError($"[Mutation] attach error: {ex}");
        }
    }

    /// <summary>
    /// Renames the enemy to the mutant name, clears the localized name field and records the name
    /// through MutationIdentity. Errors are swallowed so that a naming failure does not skip the
    /// MutatedIds mark and the log that follow in TryAttach.
    /// </summary>
    private static void SetMutationName(EnemyParent parent, string name)
    {
        try
        {
            if (parent == null) return;
            parent.enemyName = name;
            parent.enemyNameLocalized = null;
            MutationIdentity.Set(parent, name);
        }
        catch { }
    }

    /// <summary>
    /// Groups the spawned Bangers (excluding pack squad members) into index-aligned
    /// chunks of three and returns the first member of the parent's chunk. Falls back
    /// to the parent itself when it is not in the list.
    /// </summary>
    private static EnemyParent BangerGroupAnchor(EnemyParent parent)
    {
        List<EnemyParent> spawned = new();
        EnemyDirector director = EnemyDirector.instance;
        // Without a director or its list there is no grouping, and the Banger rolls as its own
        // anchor.
        if (director?.enemiesSpawned == null) return parent;

        foreach (EnemyParent candidate in director.enemiesSpawned)
        {
            if (candidate == null) continue;
            // Passing true includes inactive children, so Bangers whose objects are disabled still
            // keep their place in the grouping.
            EnemyBang candidateBang = candidate.GetComponentInChildren<EnemyBang>(true);
            if (candidateBang != null &&
                candidateBang.GetComponent<BangSquadMemberMarker>() == null)
                spawned.Add(candidate);
        }

        // Example: with non-squad Bangers at indices 0 to 5, index 4 gives 4 - 4 % 3 = 3, so
        // indices 3, 4 and 5 share index 3 as their anchor. Grouping follows the order of
        // enemiesSpawned.
        int exact = spawned.IndexOf(parent);
        if (exact >= 0)
            return spawned[exact - (exact % 3)];

        return parent;
    }

    /// <summary>
    /// Gnome group anchoring. EnemyGnomeDirector.gnomes is split into index-aligned
    /// chunks of four; the first gnome of the chunk provides the group's parent.
    /// Falls back to the gnome's own parent when the director or its list has nothing
    /// usable.
    /// </summary>
    private static EnemyParent? GnomeGroupAnchor(EnemyGnome gnome)
    {
        try
        {
            EnemyGnomeDirector director = EnemyGnomeDirector.instance;
            if (director?.gnomes == null) return gnome.enemy?.GetComponentInParent<EnemyParent>();

            int index = director.gnomes.IndexOf(gnome);
            if (index < 0) return gnome.enemy?.GetComponentInParent<EnemyParent>();

            // Example: index 6 gives 6 - 6 % 4 = 4, so gnomes 4 to 7 anchor on gnome 4.
            int leader = index - (index % 4);
            if (leader >= director.gnomes.Count || director.gnomes[leader] == null)
                return gnome.enemy?.GetComponentInParent<EnemyParent>();
            // A leader whose enemy reference is missing yields null, and TryAttach then falls back
            // to the calling parent.
            return director.gnomes[leader].enemy?.GetComponentInParent<EnemyParent>();
        }
        catch
        {
            // Any exception falls back to the gnome's own parent, so gnome handling still goes
            // ahead without grouping.
            return gnome.enemy?.GetComponentInParent<EnemyParent>();
        }
    }
    /// <summary>
    /// Returns the mutation chance for the current level and, as a side effect, keeps the budget
    /// and the given state on that level. The budget is told the level and scene, and the state's
    /// MutatedIds is cleared when either differs from what it recorded. Without a RunManager it
    /// returns 0, which ShouldMutate treats as no mutation.
    /// </summary>
    private static float GetMutationChance(RollState state)
    {
        RunManager run = RunManager.instance;
        if (run == null)
            return 0f;

        MutationGenerationSettings settings = MutationHostSync.Current;
        // Levels count from 1: with no levels completed, the level is 1.
        int level = run.levelsCompleted + 1;

        int scene = SceneKey.Active;
        _budget.BeginLevel(level, scene);
        // On first use the level and scene are only recorded; there is nothing to clear yet.
        if (state.Level == -1)
        {
            state.Level = level;
            state.SceneHandle = scene;
        }
        else if (level != state.Level || scene != state.SceneHandle)
        {
            state.Level = level;
            state.SceneHandle = scene;
            state.MutatedIds.Clear();
        }

        int surgeInterval = settings.SurgeInterval;
        // Surge levels skip the chance formula and return 1, which makes ShouldMutate skip the
        // roll. The budget cap and the per-mutation toggles still apply.
        if (MutationRules.IsSurge(level, surgeInterval))
        {
            // Logged once per level number rather than once per call.
            if (_surgeLoggedLevel != level)
            {
                _surgeLoggedLevel = level;
                Plugin.Log.LogInfo($"[Mutation Surge] Level {level}: 100% mutation roll, subject to MaxMutantsPerLevel={settings.MaxMutantsPerLevel} and DisabledMutants.");
            }
            return 1f;
        }

        // Otherwise the chance comes from MutationRules.Chance, using the host's per-level step
        // and maximum chance.
        return MutationRules.Chance(
            level,
            surgeInterval,
            settings.ChancePerLevel,
            settings.MaxChance);
    }

    /// <summary>
    /// Free body slots left under MaxMutantsPerLevel; 0 when there is no run or no host settings.
    /// It calls BeginLevel first, as GetMutationChance does, so the budget sees the current level
    /// and scene before Remaining is asked.
    /// </summary>
    internal static int RemainingMutationSlots()
    {
        RunManager run = RunManager.instance;
        if (run == null || !MutationHostSync.TryGet(out MutationGenerationSettings settings))
        {
            return 0;
        }

        _budget.BeginLevel(run.levelsCompleted + 1, SceneKey.Active);
        return _budget.Remaining(settings.MaxMutantsPerLevel);
    }

    /// <summary>
    /// A ViewID of 0 is treated as having no network id, and the Unity instance id is used instead.
    /// That number is only meaningful within this process.
    /// </summary>
    private static int EnemyId(EnemyParent instance)
    {
        PhotonView view = instance.photonView;
        return view != null && view.ViewID != 0
            ? view.ViewID
            : instance.GetInstanceID();
    }

    /// <summary>
    /// Rolls, then reserves. A chance of 0 or less fails at once. A chance of 1 or more skips the
    /// roll, because 0 is below any such chance. Otherwise MutationRules.Roll gets the id and salt,
    /// and the enemy passes when the roll is below the chance. A passing roll still needs
    /// budgetCost slots from _budget under MaxMutantsPerLevel, and the result is false if they are
    /// not granted.
    /// </summary>
    private static bool ShouldMutate(EnemyParent instance, float chance, uint typeSalt, int budgetCost = 1)
    {
        if (chance <= 0f) return false;

        PhotonView view = instance.photonView;
        // Same id rule as EnemyId, so the roll and the MutatedIds marks use matching keys for a
        // given parent.
        int id = view != null && view.ViewID != 0
            ? view.ViewID
            : instance.GetInstanceID();
        float roll = chance >= 1f ? 0f : MutationRules.Roll(id, typeSalt);
        // Example: with chance 0.25, a roll of 0.18 passes and a roll of 0.31 does not.
        bool result = roll < chance;
        // Only uncertain rolls are logged, and only the first 12 for the whole process.
        if (_mutDiag < 12 && chance < 1f)
        {
            _mutDiag++;
            Plugin.Log.LogInfo($"[MutChance] {instance.enemyName} viewID={(view != null ? view.ViewID : -1)} instId={instance.GetInstanceID()} chance={chance:F3} roll={roll:F3} -> {result}");
        }
        if (!result) return false;

        int cap = MutationHostSync.Current.MaxMutantsPerLevel;
        // The reservation is made under the roll's id for budgetCost bodies, for example 4 for a
        // gnome group or 3 for an ordinary Banger group.
        if (_budget.TryReserve(id, budgetCost, cap)) return true;

        int scene = SceneKey.Active;
        // The cap message is written once per scene, however many enemies are turned down.
        if (_capLoggedScene != scene)
        {
            _capLoggedScene = scene;
            Plugin.Log.LogInfo($"[Mutation] Level mutant cap reached ({_budget.Used}/{cap} bodies); later eligible enemies stay normal.");
        }
        return false;
    }
}

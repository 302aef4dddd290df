/*
 * Turns an enemy into a glutton that, on the host, swallows nearby loose valuables every 0.6 s and
 * grows per meal in player damage, mass and health, scaled by each valuable's size. Growth is sent
 * over RPC so every client applies the damage and mass changes, while only the host applies health
 * changes. A Harmony patch on EnemyHealth.Hurt catches non-lethal hits, which make it give back
 * one valuable, undo that meal's growth and pause eating. A death flag set from onDeathStart makes
 * OnDisable return the whole belly and undo all growth. The file also holds a floor-projection
 * helper and timing helpers for hazards that have a warning phase.
 */
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Events;

namespace Lorrato.MergedEnemyMod;

/// <summary>Bigger mouth: swallows loose valuables for stat gains; coughs them back up
/// when hurt or killed.</summary>
public class AnimalFusion : MonoBehaviour
{
    /// <summary>
    /// Tint passed to the mutation glow, which Update re-applies every 2 seconds.
    /// </summary>
    internal static readonly Color AuraColor = new Color(1f, 0.8f, 0.15f);

    // Growth each swallowed valuable gave, undone when that valuable is returned.
    private readonly Dictionary<PhysGrabObject, GluttonMealGrowth> _mealGrowth = new Dictionary<PhysGrabObject, GluttonMealGrowth>();
    /// <summary>
    /// Swallowed valuables in the order they were eaten; only the host adds to it, and Damaged
    /// returns the first live entry.
    /// </summary>
    private readonly List<PhysGrabObject> _belly = new List<PhysGrabObject>();
    private EnemyHealth _health;
    private PhotonView _pv;
    /// <summary>
    /// Called by the Hurt prefix so current health is topped up and the death listener is attached
    /// before the first hit lands, even if Update has not run yet.
    /// </summary>
    internal void PrepareHealthForDamage() { EnsureHpDoubled(); HookDeath(); }
    /// <summary>
    /// Timestamp on the ReworkAccess.Now clock before which TryEat does nothing; it is only ever
    /// pushed later, never earlier.
    /// </summary>
    private double _eatBlockedUntil;
    internal void Damaged()
    {
        // One damage event returns at most one valuable, then eating pauses for the configured cooldown.
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !isActiveAndEnabled
            || _health == null || FusionShared.GetHealthCurrent(_health) <= 0
            || ReworkAccess.Read<bool>(_health, "dead") || ReworkAccess.Read<bool>(_health, "deadImpulse"))
            return;
        // System.Math.Max keeps a longer pause that is already running from being cut short by a
        // new hit.
        double blockedUntil = ReworkAccess.Now + Plugin.GluttonHurtEatCooldownSeconds.Value;
        _eatBlockedUntil = System.Math.Max(_eatBlockedUntil, blockedUntil);
        GluttonMealGrowth delta = default;
        // An id of 0 tells GluttonHurtRPC there is no valuable to protect; the RPC is still sent
        // with zero growth so clients get the new pause time.
        int id = 0; bool returned = false;
        for (int i = 0; i < _belly.Count; i++)
        {
            PhysGrabObject victim = _belly[i];
            if (victim == null) continue;
            try
            {
                // Marks the valuable until the pause ends so TryEat's IsProtected check skips it
                // and it is not swallowed again straight away.
                GluttonReturnedValuable.Protect(victim, _eatBlockedUntil);
                FusionShared.ProtectValuable(victim, Plugin.GluttonDropInvincibleSeconds.Value);
                GluttonReturnedValuable.Release(victim, this);
                victim.OverrideDeactivateReset();
                Vector2 off = Random.insideUnitCircle * 1.2f;
                // Drops it within a 1.2-unit circle around the enemy, 0.7 units up.
                victim.Teleport(transform.position + new Vector3(off.x, 0.7f, off.y), Quaternion.identity);
                // If no growth was recorded for this valuable, delta stays default and nothing is
                // taken back.
                _mealGrowth.TryGetValue(victim, out delta);
                _mealGrowth.Remove(victim);
                // Removing inside the loop is safe only because of the unconditional break below,
                // so at most one valuable is handled per hit.
                _belly.RemoveAt(i);
                PhotonView pv = victim.GetComponent<PhotonView>();
                id = pv != null ? pv.ViewID : 0;
                returned = true;
            }
            catch (System.Exception ex)
            {
                // Holds the valuable again so a half-finished return does not leave it released
                // while it is still listed in the belly.
                try { GluttonReturnedValuable.Hold(victim, this); } catch { }
                Plugin.Log.LogError($"[Glutton] Could not return a valuable after damage: {ex}");
            }
            break;
        }
        if (SemiFunc.IsMultiplayer() && _pv != null)
            _pv.RPC(nameof(GluttonHurtRPC), RpcTarget.All, delta.Points, delta.Damage, delta.Mass, delta.Hp, _eatBlockedUntil, id, Plugin.GluttonDropInvincibleSeconds.Value);
        else
            GluttonHurtRPC(delta.Points, delta.Damage, delta.Mass, delta.Hp, _eatBlockedUntil, id, Plugin.GluttonDropInvincibleSeconds.Value);
        if (returned) Plugin.Log.LogInfo($"[Glutton] Returned one swallowed valuable after damage; {_belly.Count} remain. Eating paused for {Plugin.GluttonHurtEatCooldownSeconds.Value:0.##}s.");
    }
    [PunRPC]
    private void GluttonHurtRPC(int points, int damage, float mass, int hp, double blockedUntil, int valuableViewId, float protectionSeconds, PhotonMessageInfo _info = default)
    {
        // In multiplayer, only calls that come from the master client are applied.
        if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(_info)) return;
        _eatBlockedUntil = System.Math.Max(_eatBlockedUntil, blockedUntil);
        PhotonView victim = valuableViewId == 0 ? null : PhotonView.Find(valuableViewId);
        PhysGrabObject valuable = victim != null ? victim.GetComponent<PhysGrabObject>() : null;
        if (valuable != null)
        {
            GluttonReturnedValuable.Protect(valuable, _eatBlockedUntil);
            valuable.OverrideDeactivateReset();
            FusionShared.ProtectValuable(valuable, protectionSeconds);
        }
        // Each loss is capped by what is still added, so undoing never pushes stats below their
        // base. For example, 6 damage to remove with only 4 added removes 4.
        int damageLoss = Mathf.Min(Mathf.Max(0, damage), _totalDamageAdded);
        float massLoss = Mathf.Min(Mathf.Max(0f, mass), _totalMassAdded);
        int hpLoss = Mathf.Min(Mathf.Max(0, hp), _totalHpAdded);
        EnemyParent parent = GetComponentInParent<EnemyParent>();
        if (damageLoss != 0 && parent != null) foreach (HurtCollider hurt in parent.GetComponentsInChildren<HurtCollider>(true)) hurt.playerDamage -= damageLoss;
        ApplyMassGrowth(-massLoss);
        // Max and current health both drop but stay at least 1, so giving health back cannot kill
        // the enemy.
        if (hpLoss != 0 && SemiFunc.IsMasterClientOrSingleplayer() && _health != null)
        { _health.health = Mathf.Max(1, _health.health - hpLoss); int current = FusionShared.GetHealthCurrent(_health); if (current > 0) FusionShared.SetHealthCurrent(_health, Mathf.Max(1, current - hpLoss)); }
        _totalPoints = Mathf.Max(0, _totalPoints - points);
        _totalDamageAdded -= damageLoss;_totalMassAdded = Mathf.Max(0f, _totalMassAdded - massLoss);_totalHpAdded -= hpLoss;
    }
    private void ApplyMassGrowth(float delta)
    {
        // Uses the PhysGrabObject's massOriginal when there is one. rb.mass is changed only when
        // timerAlterMass is not running, and both values are floored at 0.1. Otherwise it falls
        // back to the first Rigidbody it finds.
        if (delta == 0f) return;
        PhysGrabObject physics = ReworkAccess.Find<PhysGrabObject>(this);
        if (physics != null && physics.rb != null)
        { physics.massOriginal = Mathf.Max(.1f, physics.massOriginal + delta); if (ReworkAccess.Read<float>(physics, "timerAlterMass") <= 0f) physics.rb.mass = Mathf.Max(.1f, physics.rb.mass + delta); return; }
        EnemyParent parent = GetComponentInParent<EnemyParent>();
        Rigidbody body = parent != null ? parent.GetComponentInChildren<Rigidbody>() : GetComponentInParent<Rigidbody>();
        if (body != null) body.mass = Mathf.Max(.1f, body.mass + delta);
    }

    private void Awake()
    {
        // Looks up the health component in the parents first, then in the children.
        _health = GetComponentInParent<EnemyHealth>() ?? GetComponentInChildren<EnemyHealth>();
        _pv = GetComponent<PhotonView>();
        // Rebuilds the PhotonView's list of RPC-capable components so the RPC methods on this
        // component can be found.
        if (_pv != null) _pv.RefreshRpcMonoBehaviourCache();  // BEFORE any RPC
        if (SemiFunc.IsMasterClientOrSingleplayer() && _health != null)
            _health.health = Mathf.Max(1, Mathf.RoundToInt(_health.health * Plugin.CurrentHealthMultiplier(_health.health)));
        FusionShared.ApplyMutationGlow(transform, AuraColor);
    }

    private float _glowTimer;
    private float _eatTimer;
    private void Update()
    {
        // Re-apply the glow periodically so it stays visible.
        _glowTimer -= Time.deltaTime;
        if (_glowTimer <= 0f) { _glowTimer = 2f; FusionShared.ApplyMutationGlow(transform, AuraColor); }

        // Both calls guard themselves with flags, so calling them every frame runs their work
        // once.
        HookDeath();
        EnsureHpDoubled();
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;

        // Drop entries whose object was destroyed.
        for (int i = _belly.Count - 1; i >= 0; i--)
            if (_belly[i] == null) _belly.RemoveAt(i);

        _eatTimer -= Time.deltaTime;
        if (_eatTimer > 0f) return;
        // Sets the scan interval, so nearby valuables are checked at most every 0.6 seconds.
        _eatTimer = 0.6f;
        TryEat();
    }

    private void TryEat()
    {
        // No eating while paused, killed or dead.
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !isActiveAndEnabled || ReworkAccess.Now < _eatBlockedUntil || _killed ||
            (_health != null && (FusionShared.GetHealthCurrent(_health) <= 0
             || ReworkAccess.Read<bool>(_health, "dead") || ReworkAccess.Read<bool>(_health, "deadImpulse"))))
            return;
        // Stops scanning once the belly holds GluttonMaxSwallowed valuables.
        if (_belly.Count >= Plugin.GluttonMaxSwallowed.Value) return;
        try
        {
            // One valuable with several colliders can appear several times in the hits; the
            // Contains check below skips the repeats.
            Collider[] hits = Physics.OverlapSphere(transform.position, Plugin.GluttonEatRadius.Value);
            foreach (Collider h in hits)
            {
                ValuableObject val = h.GetComponentInParent<ValuableObject>();
                if (val == null) continue;
                PhysGrabObject pgo = val.GetComponent<PhysGrabObject>();
                if (pgo == null || _belly.Contains(pgo) || GluttonReturnedValuable.IsProtected(pgo)
                    || pgo.grabbed || val.GetComponentInParent<EnemyParent>() != null) continue;   // never eat enemies
                // Holding the valuable ties it to this enemy; Release or OnDestroy's Regurgitate
                // lets it go again.
                _belly.Add(pgo);
                GluttonReturnedValuable.Hold(pgo, this);
                // The growth is points times each per-point setting, with negative settings
                // treated as 0. For example, 3 points with a damage-per-point setting of 2 adds 6
                // damage.
                int points = SizePoints(val);
                var delta = new GluttonMealGrowth(points, Mathf.Max(0, Plugin.GluttonDamagePerPoint.Value) * points,
                    Mathf.Max(0f, Plugin.GluttonMassPerPoint.Value) * points, Mathf.Max(0, Plugin.GluttonHpPerPoint.Value) * points);
                // The growth is stored per valuable so exactly this amount can be taken back when
                // the valuable is returned.
                _mealGrowth[pgo] = delta;
                if (SemiFunc.IsMultiplayer() && _pv != null)
                    _pv.RPC(nameof(GluttonBuffRPC), RpcTarget.All, points, delta.Damage, delta.Mass, delta.Hp);
                else GluttonBuffRPC(points, delta.Damage, delta.Mass, delta.Hp);
                Plugin.Log.LogInfo($"[Glutton] Swallowed '{val.name}' (+{points}pt, {_belly.Count} in the belly).");
                // Stops partway through the hits once the cap is reached.
                if (_belly.Count >= Plugin.GluttonMaxSwallowed.Value) break;
            }
        }
        catch { }
    }

    /// <summary>
    /// Ranks a valuable by the largest side of the combined bounds of its colliders: under 0.4
    /// gives 1, under 0.9 gives 2, under 1.6 gives 3, and anything larger gives 4. For example, a
    /// largest side of 0.7 gives 2 points. With no colliders, or on an error, it gives 1.
    /// </summary>
    private static int SizePoints(ValuableObject val)
    {
        try
        {
            Collider[] cols = val.GetComponentsInChildren<Collider>();
            if (cols.Length == 0) return 1;
            Bounds b = cols[0].bounds;
            foreach (Collider c in cols) b.Encapsulate(c.bounds);
            float max = Mathf.Max(b.size.x, b.size.y, b.size.z);
            if (max < 0.4f) return 1;
            if (max < 0.9f) return 2;
            if (max < 1.6f) return 3;
            return 4;      // big valuable — maximum yield
        }
        catch { return 1; }
    }

    /// <summary>
    /// Running totals of applied growth, which GluttonHurtRPC and ResetGrowth use to undo changes
    /// without going past what was added.
    /// </summary>
    private int _totalPoints;
    private int _totalDamageAdded;
    private float _totalMassAdded;
    private int _totalHpAdded;

    [PunRPC]
    private void GluttonBuffRPC(int points, int dmgAdd, float massAdd, int hpAdd, PhotonMessageInfo _info = default)
    {
        // The host calls this locally as well as through RPC, so every client adds damage and mass
        // once, while health is changed only on the host.
        if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(_info)) return;
        try
        {
            _totalPoints += points;
            EnemyParent parent = GetComponentInParent<EnemyParent>();
            if (parent != null)
                foreach (HurtCollider h in parent.GetComponentsInChildren<HurtCollider>(true))
                    h.playerDamage += dmgAdd;
            _totalDamageAdded += dmgAdd;
            ApplyMassGrowth(massAdd);
            _totalMassAdded += massAdd;
            // Current health grows together with the maximum only while the enemy is alive,
            // meaning current health is above 0.
            if (SemiFunc.IsMasterClientOrSingleplayer() && _health != null)
            {
                _health.health += hpAdd;
                int cur = FusionShared.GetHealthCurrent(_health);
                if (cur > 0) FusionShared.SetHealthCurrent(_health, cur + hpAdd);
            }
            _totalHpAdded += hpAdd;
            Plugin.Log.LogInfo($"[Glutton#{GetInstanceID()}] Grew stronger (+{points}pt, total {_totalPoints}) — this individual only.");
        }
        catch (System.Exception ex) { Plugin.Log.LogError($"[Glutton] buff error: {ex}"); }
    }

    // Killed: cough up the belly and reset its growth.
    private void OnDisable()
    {
        // _killed is set only by the onDeathStart listener, so other disables keep the belly. The
        // flag is cleared so a later re-enable starts fresh.
        if (_killed) { Regurgitate(true); ResetGrowth(); _killed = false; }
    }

    /// <summary>
    /// Runs without the drop protection, unlike the death path.
    /// </summary>
    private void OnDestroy() { Regurgitate(false); }   // never strand valuables in a held state

    private void ResetGrowth()
    {
        // A total of 0 points means nothing was eaten since the last reset, so there is nothing to
        // undo.
        if (_totalPoints == 0) return;
        try
        {
            EnemyParent parent = GetComponentInParent<EnemyParent>();
            if (_totalDamageAdded != 0 && parent != null)
                foreach (HurtCollider h in parent.GetComponentsInChildren<HurtCollider>(true))
                    h.playerDamage -= _totalDamageAdded;
            if (_totalMassAdded != 0f) ApplyMassGrowth(-_totalMassAdded);
            // Give the grown HP back.
            if (_totalHpAdded != 0 && SemiFunc.IsMasterClientOrSingleplayer() && _health != null)
                _health.health = Mathf.Max(1, _health.health - _totalHpAdded);
            Plugin.Log.LogInfo($"[Glutton#{GetInstanceID()}] Killed — growth reset (-{_totalPoints}pt undone).");
        }
        catch (System.Exception ex) { Plugin.Log.LogError($"[Glutton] growth reset error: {ex}"); }
        finally { _totalPoints = 0; _totalDamageAdded = 0; _totalMassAdded = 0;
                  _totalHpAdded = 0; }
    }

    private bool _hpDone;
    private bool _killed;
    private void OnEnable()
    {
        // Belly entries that survived a disable that was not a kill are held again.
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        // Hold the swallowed valuables again.
        foreach (PhysGrabObject valuable in _belly) if (valuable != null) try { GluttonReturnedValuable.Hold(valuable, this); } catch { }
    }
    private bool _deathHooked;
    private void HookDeath()
    {
        if (_deathHooked || _health == null) return;
        _deathHooked = true;
        // The listener only raises a flag; OnDisable does the actual coughing up.
        try { _health.onDeathStart.AddListener(() => _killed = true); } catch { }
    }
    private void Regurgitate(bool withInvincibility)
    {
        // Nothing happens on clients or with an empty belly.
        if (!SemiFunc.IsMasterClientOrSingleplayer() || _belly.Count == 0) return;
        Vector3 atPos = transform.position + Vector3.up * 0.5f;
        int n = 0;
        foreach (PhysGrabObject v in _belly)
        {
            if (v == null) continue;
            try
            {
                GluttonReturnedValuable.Release(v, this); v.OverrideDeactivateReset();
                Vector2 off = Random.insideUnitCircle * 1.2f;
                v.Teleport(atPos + new Vector3(off.x, 0.2f, off.y), Quaternion.identity);
                if (withInvincibility) FusionShared.ProtectValuable(v, Plugin.GluttonDropInvincibleSeconds.Value);
                // After a death, valuables cannot be re-eaten until the hurt cooldown has passed
                // from now.
                if (withInvincibility) GluttonReturnedValuable.Protect(v, ReworkAccess.Now + Plugin.GluttonHurtEatCooldownSeconds.Value);
                n++;
            }
            catch { }
        }
        // The belly and its growth records are cleared even if some entries failed to return.
        _belly.Clear(); _mealGrowth.Clear();
        if (n > 0) Plugin.Log.LogInfo($"[Glutton] Coughed up {n} valuables (killed={_killed}).");
    }

    private void EnsureHpDoubled()
    {
        // _hpDone makes this run once, even though both Update and PrepareHealthForDamage call it.
        if (_hpDone || _health == null) return;
        _hpDone = true;
        // Bring current health up to the scaled maximum once.
        if (SemiFunc.IsMasterClientOrSingleplayer()) FusionShared.SetHealthCurrent(_health, _health.health);
    }
}

/// <summary>
/// Watches every EnemyHealth.Hurt call but acts only on enemies that carry an active AnimalFusion.
/// </summary>
[HarmonyPatch(typeof(EnemyHealth), "Hurt")]
internal static class GluttonDamagePatch
{
    private static void Prefix(EnemyHealth __instance, out HitState __state)
    {
        // A default state has a null Glutton, which makes Postfix do nothing.
        __state = default;
        if (!SemiFunc.IsMasterClientOrSingleplayer() || ReworkAccess.Read<bool>(__instance, "dead") || ReworkAccess.Read<bool>(__instance, "deadImpulse"))
            return;
        AnimalFusion glutton = ReworkAccess.Find<AnimalFusion>(__instance);
        if (glutton == null || !glutton.isActiveAndEnabled) return;
        glutton.PrepareHealthForDamage();
        // Records current health before the hit so Postfix can tell whether the hit lowered it.
        __state = new HitState(glutton, FusionShared.GetHealthCurrent(__instance));
    }

    private static void Postfix(EnemyHealth __instance, HitState __state)
    {
        if (__state.Glutton == null) return;
        int health = FusionShared.GetHealthCurrent(__instance);
        // Acts only on a hit that lowered health and left the enemy alive; killing hits are
        // handled by the death path in OnDisable.
        if (health > 0 && health < __state.Health) __state.Glutton.Damaged();
    }

    private readonly struct HitState
    {
        internal readonly AnimalFusion Glutton;
        internal readonly int Health;
        internal HitState(AnimalFusion glutton, int health) { Glutton = glutton; Health = health; }
    }
}

// Projects a point straight down onto the floor near a reference height.
internal static class GroundHazard
{
    // Nearest valid floor hit below the point, lifted 8 cm.
    internal static bool TryProject(Vector3 position, Vector3 reference, Transform ignore, out Vector3 floor)
    {
        // Returns false and leaves floor at the input point when either vector has a NaN or
        // infinite component.
        floor = position; if (!Finite(position) || !Finite(reference)) return false;
        // Casts 5 units downward from 0.35 above the reference height, at the point's x and z,
        // against the Default layer only and ignoring triggers.
        RaycastHit[] hits = Physics.RaycastAll(new Vector3(position.x, reference.y + .35f, position.z), Vector3.down, 5f,
            LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore);
        float best = float.PositiveInfinity;
        foreach (RaycastHit hit in hits)
        {
            // Skips hits on the ignored transform's hierarchy, floors that GroundHazardRules
            // rejects, and any hit farther than the best one found so far.
            if (hit.collider == null || ignore != null && hit.collider.transform.IsChildOf(ignore)
                || !GroundHazardRules.ValidFloor(hit.point.y, reference.y, hit.normal.y)
                || hit.distance >= best) continue;
            best = hit.distance;
            floor = hit.point + Vector3.up * .08f;
        }
        // True only when at least one hit was accepted.
        return !float.IsPositiveInfinity(best);
    }

    private static bool Finite(Vector3 p) => !(float.IsNaN(p.x) || float.IsNaN(p.y) || float.IsNaN(p.z) || float.IsInfinity(p.x) || float.IsInfinity(p.y) || float.IsInfinity(p.z));
}

// Timing helpers for ground hazards with a warning phase and a lifetime.
internal static class HazardTiming
{
    /// <summary>
    /// Returns how much of the step from previous to current falls inside the active window from
    /// warning to warning plus lifetime. For example, previous 0.9, current 1.1, warning 1 and
    /// lifetime 3 give 1.1 minus 1.0, which is 0.1.
    /// </summary>
    public static float ActiveDelta(float previous, float current, float warning, float lifetime)
        => System.Math.Max(0f, System.Math.Min(current, warning + lifetime) - System.Math.Max(previous, warning));

    public static bool Exposure(ref float exposure, float elapsed, float threshold, bool exposed)
    {
        // Exposure builds up with elapsed time while exposed and drains twice as fast while not,
        // never going below 0. On reaching the threshold it resets to 0 and reports true. For
        // example, with a threshold of 0.5, two exposed steps of 0.3 reach 0.6 and trigger.
        exposure = System.Math.Max(0f, exposure + System.Math.Max(0f, elapsed) * (exposed ? 1f : -2f));
        if (exposure < threshold) return false;
        exposure = 0f;
        return true;
    }

    public static int NextCut(ref float age, ref int next, float warning, float interval)
    {
        // Returns at most two cuts, 0 and then 1, or -1 when none is due. Cut n is due once age
        // reaches warning plus n times interval.
        if (next >= 2 || age < warning + next * interval) return -1;
        int cut = next++;
        // Age is set back to warning at the first cut, so cut 1 comes a full interval after cut 0
        // fires. For example, with warning 1, interval 2 and age 1.3, cut 0 fires and age becomes
        // 1, so cut 1 needs age 3.
        if (next == 1) age = warning;
        return cut;
    }
}

/*
 * Drives the Wrangler's cable attack as one component per cable, plus a Harmony prefix that stops
 * the snatcher's own tongue tell from starting while a WranglerFusion volley is active. The owning
 * WranglerFusion initializes each WranglerCable with an aim, and the cable shows an aim line until
 * Cast. After Cast, LateUpdate moves the tip outward, holds it, and pulls it back, or follows a
 * caught player's chest. Catch and Release are called by the source, and on the host Catch adds
 * cuttable targets whose breaking calls back into the source's Release for this cable's Index.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Lorrato.MergedEnemyMod
{
    [HarmonyPatch(typeof(EnemySnatcher), "SetStateTongueAttackTellPlayer")]
    static class WranglerNativeTonguePatch
    {
        /// <summary>
        /// Returning false skips the native method and reports false to its caller; a snatcher
        /// without a WranglerFusion yields null, which is not true, so the native tell runs as
        /// normal.
        /// </summary>
        static bool Prefix(EnemySnatcher __instance, ref bool __result)
        {
            if (__instance.GetComponent<WranglerFusion>()?.VolleyActive != true) return true;
            __result = false;
            return false;
        }
    }

    public sealed class WranglerCable : MonoBehaviour
    {
        static ItemMeleeWhip _template;
        /// <summary>
        /// _cuts holds the host-only cuttable targets that Catch creates and Release destroys.
        /// </summary>
        WranglerFusion _source; LineRenderer _tell, _cable; readonly List<ReworkTarget> _cuts = new List<ReworkTarget>(4);
        const int CablePoints = 14;
        Vector3 _aim; double _castAt, _retractAt; bool _cast;
        /// <summary>
        /// Lazily finds and caches the first REPOLib item prefab whose ItemMeleeWhip has a whip;
        /// while none is found it stays null and is searched again on the next access.
        /// </summary>
        internal static ItemMeleeWhip Source => _template != null ? _template : _template = REPOLib.Modules.Items.AllItems.Select(i => i?.prefab?.Prefab?.GetComponent<ItemMeleeWhip>()).FirstOrDefault(w => w != null && w.whip != null);
        internal int Index { get; private set; }
        internal PlayerAvatar Victim { get; private set; }
        internal Vector3 CastOrigin { get; private set; }
        internal Vector3 CastEnd { get; private set; }
        internal double CaughtAt { get; private set; }
        internal void Initialize(WranglerFusion source, int index, Vector3 aim)
        { _source = source; Index = index; _aim = aim; _tell = ReworkVisual.Line(transform, new Color(1f, 0.48f, 0.24f, 0.85f), 0.035f, new[] { source.Mouth, ClippedEnd(source.Mouth) }); }
        /// <summary>
        /// The tell's end is capped at 8 units from the start and clipped against cover, so an aim
        /// point 12 units away draws an 8-unit line that stops at walls.
        /// </summary>
        internal Vector3 ClippedEnd(Vector3 from) { Vector3 d = _aim - from; return FusionShared.ClipToDefaultCover(from, d.normalized, Mathf.Min(8f, d.magnitude), _source.Root, 0.08f, 0.18f); }
        internal void Cast(Vector3 origin, Vector3 end, double time)
        {
            _cast = true; _castAt = time; CastOrigin = origin; CastEnd = end; _tell.enabled = false;
            SemiTentacle tentacle = Source?.whip;
            // Without a whip template no cable renderer is built, and the hidden tell line is
            // widened and recoloured so it can serve as the cable.
            if (tentacle == null) { _tell.widthMultiplier = 0.12f; _tell.startColor = _tell.endColor = WranglerFusion.AuraColor; return; }
            GameObject visual = new GameObject("Human Adventure Cable");
            visual.transform.SetParent(transform, false);
            _cable = visual.AddComponent<LineRenderer>();
            _cable.useWorldSpace = true; _cable.positionCount = CablePoints; _cable.sharedMaterial = tentacle.material;
            // Width is the whip's diameter kept within 0.03 to 0.12, so a whip of radius 0.1 gives
            // 0.12.
            _cable.widthMultiplier = Mathf.Clamp(tentacle.radius * 2f, 0.03f, 0.12f); _cable.textureMode = LineTextureMode.Tile;
            _cable.numCapVertices = 2; _cable.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; _cable.receiveShadows = false;
        }
        internal void Catch(PlayerAvatar player, double time)
        {
            // Only the host creates cut targets; clients still record the victim and catch time.
            Victim = player; CaughtAt = time; if (!_source.Host) return;
            for (int i = 0; i < 4; i++)
            {
                GameObject hit = new GameObject("Cuttable adventure cable"); hit.transform.SetParent(transform, false);
                ReworkTarget target = hit.AddComponent<ReworkTarget>(); target.HitPoints = 1; target.Radius = 0.35f;
                // Each target has one hit point, so breaking any one of the four releases the
                // player without a fling.
                target.Broken = () => _source.Release(Index, false);
                SphereCollider collider = hit.AddComponent<SphereCollider>(); collider.isTrigger = true; collider.radius = 0.13f;
                target.Hitbox = collider; _cuts.Add(target);
            }
            UpdateCuts(ReworkAccess.Chest(player));
        }
        internal void Release(bool fling)
        {
            // Returns early when nothing is held, so a repeated release does nothing.
            PlayerAvatar player = Victim; if (player == null) return;
            // CastEnd becomes the chest point, so the retract in LateUpdate starts from where the
            // player was.
            Vector3 end = ReworkAccess.Chest(player); Victim = null; _retractAt = ReworkAccess.Now; CastEnd = end;
            foreach (ReworkTarget target in _cuts) if (target != null) { target.gameObject.SetActive(false); Destroy(target.gameObject); }
            _cuts.Clear();
            if (!fling || !ReworkAccess.Alive(player)) return;
            Vector3 away = (end - _source.Mouth).normalized;
            // The impulse is applied only if the 1.5 units beyond the player along the pull
            // direction are clear, but the fling sound plays either way.
            if (ReworkAccess.Clear(end, end + away * 1.5f, _source.Root)) ReworkAccess.Impulse(player, away * 7f + Vector3.up * 2f);
            Source?.soundFling.Play(end);
        }
        /// <summary>
        /// With four targets they sit at 12.5%, 37.5%, 62.5% and 87.5% of the way from mouth to
        /// end.
        /// </summary>
        void UpdateCuts(Vector3 end) { for (int i = 0; i < _cuts.Count; i++) if (_cuts[i] != null) _cuts[i].transform.position = Vector3.Lerp(_source.Mouth, end, (i + 0.5f) / _cuts.Count); }
        void DrawCable(Vector3 start, Vector3 end, double now)
        {
            Vector3 axis = end - start; float distance = axis.magnitude;
            // side is perpendicular to both the cable and world up; a near-vertical cable gives a
            // near-zero cross product, so Vector3.right is used instead.
            Vector3 side = Vector3.Cross(axis / Mathf.Max(0.001f, distance), Vector3.up);
            if (side.sqrMagnitude < 0.01f) side = Vector3.right; side.Normalize();
            // The wiggle shrinks from 0.35 to 0.04 over 0.6 seconds and is scaled down for cables
            // under 3 units; for example, 0.3 s after the cast on a 6-unit cable the amplitude is
            // 0.195.
            float age = (float)(now - _castAt), amplitude = Mathf.Lerp(0.35f, 0.04f, Mathf.Clamp01(age / 0.6f)) * Mathf.Min(1f, distance / 3f);
            // Offsetting the phase by Index keeps several cables from waving in lockstep.
            float phase = age * 22f + Index * 1.7f;
            for (int i = 0; i < CablePoints; i++)
            {
                float t = i / (float)(CablePoints - 1), wave = Mathf.Sin(t * Mathf.PI);
                // Wiggle and sag are both weighted by sin(tπ), so the ends stay on mouth and tip
                // and the middle moves most.
                Vector3 sag = Vector3.down * (0.12f * wave * Mathf.Min(1f, distance / 4f));
                _cable.SetPosition(i, start + axis * t + side * (Mathf.Sin(t * 9f - phase) * amplitude * wave) + sag);
            }
        }
        void LateUpdate()
        {
            // The cable is deactivated rather than destroyed while the source is missing, dead or
            // stunned.
            if (_source == null || !_source.Living || _source.Stunned) { gameObject.SetActive(false); return; }
            Vector3 mouth = _source.Mouth;
            if (!_cast) { _tell.SetPosition(0, mouth); _tell.SetPosition(1, ClippedEnd(mouth)); return; }
            double now = ReworkAccess.Now; Vector3 tip;
            if (ReworkAccess.Alive(Victim))
            {
                tip = ReworkAccess.Chest(Victim);
                // A blocked line of sight collapses the tip to the mouth, which hides the cable;
                // the local victim is pulled toward the mouth only while the line is clear.
                if (!ReworkAccess.Clear(mouth, tip, _source.Root)) tip = mouth;
                else if (FusionShared.IsLocalPlayer(Victim)) PlayerController.instance?.MoveForce((mouth - tip).normalized, 7f, 0.12f);
                UpdateCuts(tip);
            }
            else if (_retractAt > 0 || now - _castAt > 0.27f + 0.18)
            {
                // Retraction starts at Release time, or 0.45 s after the cast (0.27 s flight plus
                // 0.18 s hold) when nothing was caught, and takes 0.25 s to reach the mouth.
                double start = _retractAt > 0 ? _retractAt : _castAt + 0.27f + 0.18;
                tip = Vector3.Lerp(CastEnd, mouth, Mathf.Clamp01((float)(now - start) / 0.25f));
            }
            else tip = Vector3.Lerp(CastOrigin, CastEnd, Mathf.Clamp01((float)(now - _castAt) / 0.27f));
            Vector3 span = tip - mouth;
            // Clipping runs after every branch, so even a held player's chest point is cut short
            // at cover.
            if (span.sqrMagnitude > 0.001f) tip = FusionShared.ClipToDefaultCover(mouth, span.normalized, span.magnitude, _source.Root, 0.08f, 0.18f);
            // A tip within about 0.12 units of the mouth hides the line instead of drawing a
            // degenerate cable.
            bool visible = (tip - mouth).sqrMagnitude > 0.015f;
            if (_cable != null) { _cable.enabled = visible; if (visible) DrawCable(mouth, tip, now); }
            else { _tell.enabled = visible; _tell.SetPosition(0, mouth); _tell.SetPosition(1, tip); }
        }
    }
}

/*
 * Gives a snatcher enemy a cable attack. She warns, casts three cables from her mouth, binds a
 * caught player, drags and flings them, and retracts cut or failed lines. The host makes each
 * decision and sends it as a numbered event through Broadcast, and OnEvent applies it to the cable
 * and player state. Tick runs the host decisions and advances the cables, FixedUpdate pulls bound
 * victims toward the mouth, and LateUpdate poses the cables for display. Between volleys the host
 * strings trip lines across corridors, and a tripped line sends her sprinting toward the player it
 * caught. A static list of cast volleys lets the weapon hook cut cables and traps.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Lorrato.MutantEnemies.Core;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using Material = UnityEngine.Material;
using Object = UnityEngine.Object;

namespace Lorrato.MutantEnemies.Mutations
{
    /// <summary>
    /// A native Pony crawls close enough to trigger her three-pack cable volley.
    /// Up to three cables cast together; each caught survivor is bound and reeled
    /// to the Pony's mouth. A player weapon cuts cuttable cables.
    /// </summary>
    [DefaultExecutionOrder(9000)]
    public sealed class Wrangler : Mutation
    {
        /// <summary>
        /// Fire, Warn and the CastEvent check all size their payloads from this count, and Fan must
        /// hold at least this many offsets.
        /// </summary>
        internal const int CableCount = 3;
        /// <summary>
        /// Time from the tell to the cast. It is also subtracted when the next volley is scheduled,
        /// so tells start 6.00 - 0.78 = 5.22 s after a cast and the following cast lands about 6 s
        /// after the last.
        /// </summary>
        internal const float WarningSeconds = 0.78f;
        internal const float CastSeconds = 0.30f;
        /// <summary>
        /// Together with CastSeconds, HoldSeconds and a 0.60 s margin, this sets the visual
        /// deadline: 0.30 + 2.00 + 1.05 + 0.60 = 3.95 s after the cast.
        /// </summary>
        internal const float AnchorSeconds = 2.00f;
        /// <summary>
        /// Bind length for a ceiling cast. A ground cast uses RodeoSeconds instead.
        /// </summary>
        internal const float HoldSeconds = 1.05f;

        // Rodeo: she can only reel one in at a time and not stand still doing it,
        // so you get a few seconds to take her apart before the volley is used up.
        internal const float RodeoSeconds = 2.8f;
        /// <summary>
        /// Measured from cast to cast, not from the end of one volley to the next tell.
        /// </summary>
        internal const float VolleyInterval = 6.00f;
        /// <summary>
        /// Longest aim and cast distance. LineHolds and an extended Clip allow 11.2 so that a held
        /// line is not dropped right at this edge.
        /// </summary>
        internal const float Reach = 10f;
        internal const int CatchDamage = 8;
        internal const int FlingDamage = 12;
        internal const int TripDamage = 5;
        /// <summary>
        /// Event kinds for Broadcast and OnEvent. OnEvent checks each kind's point and id counts
        /// before using them.
        /// </summary>
        private const int TellEvent = 1;
        private const int CastEvent = 2;
        private const int BindEvent = 3;
        private const int RetractEvent = 4;
        private const int StopEvent = 5;
        private const int FlingEvent = 6;
        private const int PlaceEvent = 7;
        private const int TripEvent = 8;
        /// <summary>
        /// Filled with one cable per fan slot when a TellEvent is applied, and emptied only by
        /// EndVolley. A cable's Index is its position in this list.
        /// </summary>
        private readonly List<WranglerCable> _cables = new List<WranglerCable>(CableCount);
        /// <summary>
        /// Ids of players bound during this volley. BindEvent refuses an id that is already here,
        /// and Resolve skips such players, so nobody is bound twice in one volley.
        /// </summary>
        private readonly HashSet<int> _caught = new HashSet<int>();
        private EnemySnatcher _pony;
        private ItemMeleeWhip _whip;
        private NativeSoundLoop _tension;
        /// <summary>
        /// _skin may be the whip's own material. _ownedSkin is set only when Setup makes a copy,
        /// and OnDestroy destroys only that copy. _warning is created for each tell and destroyed
        /// in EndVolley.
        /// </summary>
        private Material _skin, _ownedSkin, _warning;
        /// <summary>
        /// Player named by the current tell. Tick checks it until the cast, and the cast clears it.
        /// </summary>
        private PlayerAvatar _focus;
        /// <summary>
        /// _nextVolley is the earliest host time for a new tell. _fireAt is the tell time plus
        /// WarningSeconds. _visualDeadline is when a peer that is not the host ends a volley whose
        /// cables are all gone.
        /// </summary>
        private double _nextVolley, _fireAt, _visualDeadline;
        /// <summary>
        /// _launched is set by the CastEvent. _flung keeps the fling to one per volley, and
        /// _ceilingCast picks ceiling rules for binding and pulling.
        /// </summary>
        private bool _launched, _ceilingCast, _flung;

        // The only cover from a cable is wall, floor or stairs between you and her.
        private int _solidMask;

        // Dragging a survivor is not standing still. She chooses where she goes for
        // the whole rodeo: whatever gets her away from the people still standing.
        private EnemyNavMeshAgent _nav;
        /// <summary>
        /// Gallop point. It is also the direction of the fling when the hold ends.
        /// </summary>
        private Vector3 _gallop;
        /// <summary>
        /// Next time Gallop may pick a new point. Setting it to zero on a bind forces an immediate
        /// pick.
        /// </summary>
        private double _gallopPick;

        // Traps: strands she strings across corridors while she hunts.
        private double _nextTrap, _nextTripCheck;
        /// <summary>
        /// Her position at the last trap attempt. The difference from now gives her heading.
        /// </summary>
        private Vector3 _trapFrom;

        // Heard but not watched: a sprung trap is loud, and she comes to see where it
        // came from rather than waiting in ambush to be caught.
        internal const float SprintSeconds = 6f;
        internal const float SprintSpeed = 10.5f;
        /// <summary>
        /// The player caught by the last trip, chased until _sprintUntil passes.
        /// </summary>
        private PlayerAvatar _quarry;
        private double _sprintUntil;

        /// <summary>
        /// Where the last PlaceTrap attempt stopped, or "sent #id" when it broadcast a trap. It is
        /// cleared when a PlaceEvent is applied.
        /// </summary>
        internal string LastTrapRefusal { get; private set; } = "";

        /// <summary>
        /// Offsets of each cable along the side and up axes that Warn builds. The first cable flies
        /// straight, and the other two go 0.2 to either side and 0.05 lower, about 12 degrees off
        /// the centre line.
        /// </summary>
        private static readonly Vector2[] Fan =
        {
            new Vector2(0f, 0f), new Vector2(-0.2f, -0.05f), new Vector2(0.2f, -0.05f)
        };
        /// <summary>
        /// One static hit buffer shared by Solid and Ray across all instances. Its contents are
        /// valid only until the next cast.
        /// </summary>
        private static readonly RaycastHit[] RayHits = new RaycastHit[24];
        /// <summary>
        /// Open delegates whose first argument is the Pony instance. Each stays null if its Native
        /// member is missing, and Setup turns that into an exception.
        /// </summary>
        private static readonly Func<EnemySnatcher, PlayerAvatar, bool> Visible = Native.PonySeesPlayer == null
            ? null : AccessTools.MethodDelegate<Func<EnemySnatcher, PlayerAvatar, bool>>(Native.PonySeesPlayer, null, true);
        private static readonly Func<EnemySnatcher, bool> Ceiling = Native.PonyOnCeiling == null
            ? null : AccessTools.MethodDelegate<Func<EnemySnatcher, bool>>(Native.PonyOnCeiling, null, true);
        private static readonly Func<EnemySnatcher, Transform> NativeMouth = Native.PonyTongueOrigin == null
            ? null : AccessTools.MethodDelegate<Func<EnemySnatcher, Transform>>(Native.PonyTongueOrigin, null, true);
        /// <summary>
        /// Instances whose volley has been cast. The CastEvent adds to it and EndVolley and
        /// OnDestroy remove from it, and CheckWeapon walks it.
        /// </summary>
        private static readonly List<Wrangler> Armed = new List<Wrangler>();

        /// <summary>
        /// Drops entries whose Unity objects have been destroyed, since the overloaded == makes
        /// them compare equal to null.
        /// </summary>
        internal static void Prune()
        {
            Armed.RemoveAll(w => w == null);
        }

        public override string MutationName => "Wrangler";
        protected override Color? AuraColor => new Color(0.31f, 0.100f, 0.055f);

        /// <summary>The whole three-pack is in flight and not yet finished.</summary>
        internal bool VolleyActive => _cables.Count > 0;

        /// <summary>This volley was cast while she was on the ceiling.</summary>
        internal bool CastFromCeiling => _ceilingCast;

        /// <summary>
        /// Taken from the native tongue origin when available, otherwise from the mouth transform.
        /// </summary>
        internal Transform MouthAnchor { get; private set; }
        internal Vector3 Mouth => MouthAnchor.position;
        internal IReadOnlyList<WranglerCable> Cables => _cables;

        /// <summary>
        /// Collects every native piece the mutation needs and throws if any is missing, so a
        /// mutation that gets past Setup never has to null-check these. It also prepares the cable
        /// skin, sound loop, ray mask, nav agent and hurt hook.
        /// </summary>
        protected override void Setup()
        {
            _pony = GetComponent<EnemySnatcher>();
            MouthAnchor = NativeMouth?.Invoke(_pony) ?? _pony.mouthTransform;
            _whip = NativeSounds.ItemPart<ItemMeleeWhip>()
                ?? throw new InvalidOperationException("The Human Adventure Cable item is unavailable.");
            if (MouthAnchor == null || _whip.whip == null || _whip.whip.material == null || Visible == null
                || Ceiling == null || !WranglerWeaponPatch.Ready)
            {
                throw new InvalidOperationException("The native Pony, cable or weapon API has changed.");
            }
            _skin = _whip.whip.material;
            // Only an opaque Standard material (_Mode 0) is copied onto the tongue shader. The
            // copy keeps the whip's properties and takes its shadow colour, and other materials
            // are used as they are.
            if (_skin.shader != null && _skin.shader.name == "Standard" && _skin.GetFloat("_Mode") == 0f)
            {
                var tongue = Resources.Load<Shader>("SemiTentacle Tongue");
                if (tongue != null && tongue.isSupported)
                {
                    _ownedSkin = new Material(_skin)
                    {
                        shader = tongue,
                        name = "Wrangler Human Adventure Cable skin"
                    };
                    _ownedSkin.SetColor("_ShadowColor", _whip.whip.shadowColor);
                    _skin = _ownedSkin;
                }
            }
            // The sound loop reads the whip's hold-loop sound through a callback rather than
            // taking it now.
            _tension = new NativeSoundLoop("wrangler-cable", () => _whip.soundHoldLoop);
            // Ray and ClearSpan test against this mask, while Solid, which is used for traps,
            // tests against Layers.Default.
            _solidMask = Layers.DefaultHinge;
            _nav = Native.Read<EnemyNavMeshAgent>(Native.EnemyNavigation, Enemy);
            // Removed again in OnDestroy.
            Health?.onHurt.AddListener(OnPonyHurt);
        }

        // Every point of damage makes her let go of whoever she holds.
        private void OnPonyHurt()
        {
            // Runs only on the host and only after the cast. Every bound cable is sent back as a
            // cut, ending at the victim's grip, or at the tip when the victim is gone.
            if (!Host || !_launched) return;
            foreach (WranglerCable cable in _cables)
            {
                if (cable.Phase == CablePhase.Bound)
                {
                    Return(cable, cable.Victim != null ? Grip(cable.Victim) : cable.Tip, true);
                }
            }
        }

        /// <summary>
        /// The cable in the air with someone at the end of it, if any. There is only
        /// ever one: she reels a survivor in a whole volley at a time, not three.
        /// </summary>
        private WranglerCable Rodeo
        {
            get
            {
                // A ceiling cast never counts as a rodeo. It does not gallop or fling, and Resolve
                // keeps letting its other cables catch players.
                if (_ceilingCast) return null;
                foreach (WranglerCable cable in _cables)
                    if (cable.Phase == CablePhase.Bound) return cable;
                return null;
            }
        }

        /// <summary>
        /// About every 0.65 s, picks the best of eight nav-mesh points about 7 m around her. Each
        /// point scores 0.2 times its squared distance from her, plus each other living player's
        /// distance to it capped at 20. For example, a point 7 m away scores 9.8, and with players
        /// 25 m and 5 m from it the total is 9.8 + 20 + 5 = 34.8.
        /// </summary>
        private void Gallop(WranglerCable ride, double now)
        {
            if (_nav == null) return;
            if (now >= _gallopPick)
            {
                _gallopPick = now + 0.65;
                Vector3 from = transform.position;
                float best = float.NegativeInfinity;
                for (int i = 0; i < 8; i++)
                {
                    // The time term adds an offset between 0 and 1 radian, so the eight spokes
                    // turn from one pick to the next.
                    float angle = i * Mathf.PI / 4f + (float)(now * 1.7 % 1.0);
                    if (NavMesh.SamplePosition(from + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 7f, out NavMeshHit hit, 2.5f, NavMesh.AllAreas))
                    {
                        float score = (hit.position - from).sqrMagnitude * 0.2f;
                        foreach (PlayerAvatar player in World.Players)
                        {
                            if (player != ride.Victim && Living(player))
                                score += Mathf.Min(20f, Vector3.Distance(player.transform.position, hit.position));
                        }
                        if (score > best) { best = score; _gallop = hit.position; }
                    }
                }
                // With no sample on the mesh, she holds her position.
                if (best == float.NegativeInfinity) _gallop = from;
            }
            // Reissued on every call, not only when a new point is picked.
            _nav.OverrideAgent(6.5f, 40f, 0.25f);
            _nav.SetDestination(_gallop);
        }

        /// <summary>
        /// Static, so trap ids are unique across all instances in the process. Only the host's
        /// PlaceTrap increments it.
        /// </summary>
        private static int _trapSerial;

        private void PlaceTrap(double now)
        {
            if (now < _nextTrap) { LastTrapRefusal = "waiting"; return; }
            // Set before any refusal check, so a refused attempt also waits 1.6 s.
            _nextTrap = now + 1.6;
            if (Ceiling(_pony)) { LastTrapRefusal = "on ceiling"; return; }
            // At most 14 traps per owner and 48 in total.
            if (WranglerTraps.CountFor(this) >= 14
                || WranglerTraps.Count >= 48)
            { LastTrapRefusal = "cap"; return; }
            Vector3 at = transform.position + Vector3.up * 1f;
            // The floor must lie within 1.2 m below her position, since the ray starts 1 m up and
            // reaches 2.2 m.
            if (!Solid(at, Vector3.down, 2.2f, out RaycastHit floor))
            { LastTrapRefusal = "no floor"; return; }

            // Heading is her movement since the last attempt. If she moved less than 0.5 m, her
            // forward direction is used instead.
            Vector3 move = transform.position - _trapFrom;
            _trapFrom = transform.position;
            if (move.sqrMagnitude < 0.25f) move = transform.forward;
            move.y = 0f;
            if (move.sqrMagnitude < 0.01f) { LastTrapRefusal = "no heading"; return; }
            // Horizontal direction across her path. The strand runs along it, 0.3 m above the
            // floor.
            Vector3 side = Vector3.Cross(Vector3.up, move.normalized);
            Vector3 mid = floor.point + Vector3.up * 0.3f;

            Vector3 a, b;
            // Each side needs a static, upright wall within 5.2 m of the midpoint.
            if (!Wall(mid, side, out a) || !Wall(mid, -side, out b))
            { LastTrapRefusal = "no walls"; return; }
            float span = Vector3.Distance(a, b);
            // Only strands between 1 and 5.2 m long are sent. OnEvent accepts ends up to about 5.3
            // m apart, so every sent strand passes that check.
            if (span < 1f || span > 5.2f) { LastTrapRefusal = "span " + span.ToString("F2"); return; }
            Vector3 centre = (a + b) * 0.5f;
            if (WranglerTraps.Crowded(centre, 3f)) { LastTrapRefusal = "crowded"; return; }
            // No trap is strung within 4.5 m of a living player.
            foreach (PlayerAvatar p in World.Players)
                if (Living(p) && (p.transform.position - centre).sqrMagnitude < 4.5f * 4.5f)
                { LastTrapRefusal = "player near"; return; }

            LastTrapRefusal = "";
            int id = ++_trapSerial;
            LastTrapRefusal = "sent #" + id;
            // The trap is created by the PlaceEvent handler, not here.
            Broadcast(PlaceEvent, new[] { a, b }, new[] { id });
        }

        /// <summary>The nearest solid hit along a ray that is not part of her.</summary>
        private bool Solid(Vector3 from, Vector3 direction, float distance, out RaycastHit nearest)
        {
            nearest = default;
            int n = Physics.RaycastNonAlloc(from, direction, RayHits, distance, Layers.Default,
                QueryTriggerInteraction.Ignore);
            float best = float.PositiveInfinity;
            for (int i = 0; i < n; i++)
            {
                RaycastHit hit = RayHits[i];
                // Raycast hits come back unsorted, so the loop keeps the closest one that is not
                // part of her own hierarchy.
                if (hit.collider == null || hit.distance >= best || hit.collider.transform.IsChildOf(Root)) continue;
                nearest = hit; best = hit.distance;
            }
            return nearest.collider != null;
        }

        /// <summary>Something solid on this side, static and upright, not a floor or a loose object.</summary>
        private bool Wall(Vector3 from, Vector3 direction, out Vector3 point)
        {
            point = default;
            if (!Solid(from, direction, 5.2f, out RaycastHit hit)) return false;
            // Rejects bodies with a rigidbody and any surface whose normal has a vertical part
            // over 0.35, which leaves walls rather than floors, ceilings or slopes.
            if (hit.collider.attachedRigidbody != null || Mathf.Abs(hit.normal.y) > 0.35f) return false;
            // Nudged 1 cm off the surface so the strand's ends sit in front of the wall.
            point = hit.point + hit.normal * 0.01f;
            return true;
        }

        /// <summary>Whoever runs through one and is NOT tumbling gets caught in it.</summary>
        private void CheckTrips(double now)
        {
            // Runs every 0.1 s on the host. It checks only this instance's traps, and broadcasts
            // at most one trip per check before returning.
            if (now < _nextTripCheck) return;
            _nextTripCheck = now + 0.10;
            List<WranglerTrap> list = WranglerTraps.List;
            if (list.Count == 0) return;
            foreach (PlayerAvatar player in World.Players)
            {
                if (!Living(player)) continue;
                // Tumbling players pass through strands without tripping.
                if (Native.Get(Native.PlayerTumbling, player, false)) continue;
                Vector3 at = player.transform.position;
                for (int i = 0; i < list.Count; i++)
                {
                    WranglerTrap trap = list[i];
                    if (trap.Owner != this || !WranglerTraps.Trips(trap, at)) continue;
                    Broadcast(TripEvent,
                        new[] { at }, new[] { trap.Id, World.Id(player) });
                    return;
                }
            }
        }

        private static bool Living(PlayerAvatar player)
        {
            // A player must be reported alive by World and must not have the native dead flag set.
            return World.Alive(player) && !Native.Get(Native.PlayerDead, player, false);
        }

        /// <summary>
        /// Where a player's body is RIGHT NOW, posed or standing. Every moving point
        /// her line has - its end, a line on it, the thing aiming it - is measured
        /// from here, not from `transform` of the body her AI grabbed.
        /// </summary>
        private static void BodyPoints(PlayerAvatar player, out Vector3 foot, out Vector3 head)
        {
            // A tumbling player with an active tumble object is measured from that object: the
            // foot is 8 cm below it and the head 38 cm above the foot.
            if (Native.Get(Native.PlayerTumbling, player, false)
                && Native.Read<PlayerTumble>(Native.AvatarTumble, player) is PlayerTumble tumble
                && tumble != null && tumble.gameObject.activeInHierarchy)
            {
                foot = tumble.transform.position - Vector3.up * 0.08f;
                head = foot + Vector3.up * 0.38f;
                return;
            }
            // A standing player's foot is 18 cm above the avatar position. The head is the vision
            // height minus 5 cm, clamped to 0.29–1 m, and defaults to 0.8 m when there is no
            // vision transform.
            Vector3 body = player.transform.position;
            Transform look = player.PlayerVisionTarget?.VisionTransform;
            float bob = look != null ? look.position.y - body.y : 0.85f;
            foot = body + Vector3.up * 0.18f;
            head = body + Vector3.up * Mathf.Clamp(bob - 0.05f, 0.29f, 1f);
        }

        /// <summary>Where the line actually lands: a little above the middle of the body it aims at.</summary>
        internal static Vector3 Grip(PlayerAvatar player)
        {
            // Takes the point 62% of the way from foot to head. For a standing body without a
            // vision transform that is 0.18 + 0.62 × 0.62 ≈ 0.56 m above the avatar position.
            BodyPoints(player, out Vector3 foot, out Vector3 head);
            return Vector3.Lerp(foot, head, 0.62f);
        }

        private bool CanAim(PlayerAvatar player)
        {
            // Aiming needs all of these: a living player, the Noticed or Hunting phase, the player
            // as current target, the native sight check, the grip within Reach of the mouth, and a
            // clear line to it.
            return Living(player) && (Phase == Phase.Noticed || Phase == Phase.Hunting) && Target == player && Visible(_pony, player)
                && (Mouth - Grip(player)).sqrMagnitude <= Reach * Reach
                && ClearSpan(Mouth, Grip(player));
        }

        private bool CanAimQuarry(PlayerAvatar player)
        {
            // Same range and sight tests as CanAim, but without the phase and target conditions.
            // It holds only for the chased player before _sprintUntil.
            return player != null && player == _quarry && World.Now < _sprintUntil && Living(player)
                && Visible(_pony, player)
                && (Mouth - Grip(player)).sqrMagnitude <= Reach * Reach
                && ClearSpan(Mouth, Grip(player));
        }

        /// <summary>
        /// Called by the authority's cable before it decides whose turn it is.
        /// This volley wins the same frame rather than one frame later, but it
        /// still goes through the normal Pony decision: no target is invented.
        /// </summary>
        internal bool ReserveForCable()
        {
            // An existing volley always claims priority. Otherwise the cooldown and state gates
            // apply before the brain is refreshed and a tell is attempted.
            if (VolleyActive) return true;
            if (!Host || Faulted || !isActiveAndEnabled || World.Now < _nextVolley) return false;
            Guard("cable priority", () =>
            {
                Brain.Refresh();
                if (Active && CanAim(Target)) Warn(Target);
            });
            // True only if the tell was already applied to _cables during this call.
            return VolleyActive;
        }

        protected override void Tick()
        {
            // The host makes the decisions. The cable advance further down runs on every peer.
            double now = World.Now;
            if (Host)
            {
                CheckTrips(now);
                // Traps are strung only between volleys, while she is noticing or hunting.
                if (!VolleyActive && (Phase == Phase.Noticed || Phase == Phase.Hunting))
                    PlaceTrap(now);
                // During a sprint she runs at the chased player unless she is reeling someone or
                // is on the ceiling. She may warn at that player from the chase without them being
                // her target.
                if (now < _sprintUntil && Living(_quarry) && Rodeo == null && _nav != null && !Ceiling(_pony))
                {
                    _nav.OverrideAgent(SprintSpeed, 80f, 0.25f);
                    _nav.SetDestination(_quarry.transform.position);
                    if (!VolleyActive && now >= _nextVolley && CanAimQuarry(_quarry))
                        Warn(_quarry);
                }
                else if (now >= _sprintUntil) _quarry = null;
                WranglerCable ride = Rodeo;
                if (ride != null && Living(ride.Victim))
                {
                    // The fling is sent 0.06 s before the hold ends, toward the gallop point
                    // flattened to horizontal, and only once. Until then she gallops.
                    if (now >= ride.HoldUntil - 0.06 && !_flung)
                    {
                        _flung = true;
                        Vector3 dir = _gallop - transform.position; dir.y = 0f;
                        if (dir.sqrMagnitude < 0.01f) dir = transform.forward;
                        Broadcast(FlingEvent, new[] { dir.normalized }, new[] { ride.Index, World.Id(ride.Victim) });
                    }
                    else if (!_flung) Gallop(ride, now);
                }
                if (!VolleyActive && now >= _nextVolley && CanAim(Target))
                {
                    Warn(Target);
                }
                else if (VolleyActive && !_launched)
                {
                    // During the warning, if neither aiming rule still holds for the focused
                    // player, the volley is cancelled and a new tell is allowed 0.55 s later.
                    // Otherwise the cast fires at _fireAt.
                    if (!CanAim(_focus) && !CanAimQuarry(_focus)) { _nextVolley = now + 0.55; Broadcast(StopEvent, null, null); }
                    else if (now >= _fireAt) Fire();
                }
            }

            if (!VolleyActive) return;
            bool any = false, held = false;
            for (int i = 0; i < _cables.Count; i++)
            {
                WranglerCable cable = _cables[i];
                cable.Advance(now);
                if (cable.Phase == CablePhase.Gone) continue;
                any = true;
                // Only the host poses cables for hit testing and resolves catches and releases,
                // and only after the cast.
                if (Host && _launched)
                {
                    cable.Pose(this, now);
                    Resolve(cable);
                }
                held |= cable.Phase == CablePhase.Bound;
            }
            // The tension loop plays while any cable holds a victim.
            _tension?.Update(held, Mouth, 0.86f, 0.7f);

            // The host ends a finished volley by broadcast. Other peers wait for that stop or end
            // it themselves once the visual deadline passes.
            if (!any && Host)
            {
                Broadcast(StopEvent, null, null);
            }
            else if (!any && now >= _visualDeadline)
            {
                EndVolley();
            }
        }

        /// <summary>
        /// Builds an aim frame at the mouth, with the forward axis toward the target's grip, and
        /// sends three aim points at full Reach along the fan.
        /// </summary>
        private void Warn(PlayerAvatar target)
        {
            Vector3 origin = Mouth;
            Vector3 toward = (Grip(target) - origin).normalized;
            // If the grip coincides with the mouth, the anchor's forward direction is used
            // instead.
            if (toward.sqrMagnitude < 0.1f) toward = MouthAnchor.forward;
            Vector3 side = Vector3.Cross(Vector3.up, toward);
            // If the aim is nearly vertical, world forward replaces world up when building the
            // side axis.
            if (side.sqrMagnitude < 0.02f) side = Vector3.Cross(Vector3.forward, toward);
            side.Normalize();
            Vector3 up = Vector3.Cross(toward, side);
            Vector3[] targets = new Vector3[CableCount];
            for (int i = 0; i < targets.Length; i++)
                targets[i] = origin + (toward + side * Fan[i].x + up * Fan[i].y).normalized * Reach;
            Broadcast(TellEvent, targets, new[] { World.Id(target) });
        }

        private void Fire()
        {
            Vector3 origin = Mouth;
            // Payload layout: the origin, then for each cable the clipped end point followed by
            // the normal that Clip reports (zero when it hit nothing static). That makes 1 + 3 × 2
            // = 7 points.
            Vector3[] numbers = new Vector3[1 + CableCount * 2];
            numbers[0] = origin;
            for (int i = 0; i < CableCount; i++)
            {
                numbers[1 + i * 2] = Clip(origin, _cables[i].Aim, out Vector3 end);
                numbers[2 + i * 2] = end;
            }
            // The single id is 1 when she casts from the ceiling and 0 otherwise.
            Broadcast(CastEvent, numbers, new[] { Ceiling(_pony) ? 1 : 0 });
        }

        // Every player the cable touches is checked, and the nearest contact wins
        // rather than whoever comes first in enumeration order.
        private void Resolve(WranglerCable cable)
        {
            // A bound cable is sent back when its victim dies or leaves the line's hold range or
            // sight. A pinned cable is sent back when its end does the same.
            if (cable.Phase == CablePhase.Bound)
            {
                PlayerAvatar victim = cable.Victim;
                if (!Living(victim) || !LineHolds(Grip(victim))) Return(cable, cable.Tip, false);
                return;
            }
            if (cable.Phase == CablePhase.Pinned && !LineHolds(cable.End))
            {
                Return(cable, cable.Tip, false);
                return;
            }
            // No new catches happen while a rodeo is under way.
            if (!cable.CanCatch || Rodeo != null) return;
            PlayerAvatar gripped = null;
            float nearest = float.PositiveInfinity;
            foreach (PlayerAvatar player in World.Players)
            {
                if (!Living(player) || _caught.Contains(World.Id(player))) continue;
                BodyPoints(player, out Vector3 foot, out Vector3 head);
                if (!cable.TouchesPlayer(foot, head, out float depth)) continue;
                // Among all players the cable touches, the one with the smallest depth and a clear
                // line from the mouth is bound.
                if (depth >= nearest || !ClearSpan(Mouth, Vector3.Lerp(foot, head, 0.62f))) continue;
                gripped = player; nearest = depth;
            }
            if (gripped != null)
                Broadcast(BindEvent, new[] { Grip(gripped) }, new[] { cable.Index, World.Id(gripped) });
        }

        /// <summary>
        /// Range of 11.2 m, a little beyond Reach, plus an unobstructed line.
        /// </summary>
        private bool LineHolds(Vector3 target) => (target - Mouth).sqrMagnitude <= 11.2f * 11.2f
            && ClearSpan(Mouth, target);

        private bool ClearSpan(Vector3 from, Vector3 to)
        {
            // Stops 0.035 short of the end point, matching the offset Clip leaves from the
            // surface, so the surface the point sits on does not count as cover.
            return !Ray(from, to, 0.035f, out RaycastHit _);
        }

        // Aims toward the throw and stops the cable just short of the first solid
        // surface it reaches. `extended` lets the line reach a little past Reach.
        internal Vector3 Clip(Vector3 from, Vector3 aim, out Vector3 normal, bool extended = false)
        {
            // Limits the line to Reach, or to 11.2 when extended. For example, an aim 15 m away
            // becomes a point 10 m along the same direction.
            Vector3 desired = from + Vector3.ClampMagnitude(aim - from, extended ? 11.2f : Reach);
            if (Ray(from, desired, 0f, out RaycastHit hit))
            {
                // A hit on a rigidbody gives a zero normal. The returned point is still pulled
                // 0.035 back off the surface.
                normal = hit.collider.attachedRigidbody == null ? hit.normal : Vector3.zero;
                return hit.point + hit.normal * 0.035f;
            }
            normal = Vector3.zero;
            return desired;
        }

        // The nearest solid hit between two points that is not part of her.
        // `endMargin` stops the test short of the point it is aiming AT. RaycastAll
        // is the fallback for the rare corridor where more bodies lie across the
        // line than the buffer holds, because a missed hit is a silent poke through.
        private bool Ray(Vector3 from, Vector3 to, float endMargin, out RaycastHit nearest)
        {
            nearest = default;
            Vector3 span = to - from;
            float range = span.magnitude;
            // An end point within the margin plus 6 mm reports no hit.
            if (range <= endMargin + 0.006f) return false; // the endpoint is too close to call
            Vector3 toward = span / range;
            float distance = range - endMargin;
            int n = Physics.RaycastNonAlloc(from, toward, RayHits, distance, _solidMask, QueryTriggerInteraction.Ignore);
            // When the buffer is full, some hits may have been dropped, so the cast is repeated
            // with RaycastAll and every result is searched.
            RaycastHit[] hits = n < RayHits.Length ? RayHits : Physics.RaycastAll(from, toward, distance, _solidMask, QueryTriggerInteraction.Ignore);
            if (hits != RayHits) n = hits.Length;
            float best = float.PositiveInfinity;
            for (int i = 0; i < n; i++)
            {
                RaycastHit hit = hits[i];
                if (hit.collider == null || hit.distance >= best) continue;
                if (hit.collider.transform.IsChildOf(Root)) continue;
                nearest = hit; best = hit.distance;
            }
            return nearest.collider != null;
        }

        private void Return(WranglerCable cable, Vector3 point, bool cut)
        {
            // The second id tells every peer whether this was a cut, which changes the sound it
            // plays.
            Broadcast(RetractEvent, new[] { point }, new[] { cable.Index, cut ? 1 : 0 });
        }

        private void FixedUpdate()
        {
            // Pulls each bound victim toward the mouth until the hold ends. The host drives a
            // tumbling victim's body, and a standing victim's own client drives its player
            // rigidbody.
            if (!_launched || !Active || Enemy == null || Enemy.IsStunned()) return;
            foreach (WranglerCable cable in _cables)
            {
                if (cable.Phase != CablePhase.Bound) continue;
                PlayerAvatar victim = cable.Victim;
                if (!Living(victim) || World.Now >= cable.HoldUntil) continue;
                Vector3 to = Mouth - Grip(victim);
                // Pulling stops within about 0.79 m of the mouth, since 0.62 is a squared
                // distance.
                if (to.sqrMagnitude < 0.62f) continue;
                if (!LineHolds(Grip(victim))) continue;
                // On a ground cast the vertical pull is limited to ±0.14, so the victim is dragged
                // along the floor rather than lifted.
                if (!_ceilingCast) to.y = Mathf.Clamp(to.y, -0.14f, 0.14f);
                Rigidbody body = null;
                if (Native.Get(Native.PlayerTumbling, victim, false))
                {
                    if (Host) body = Native.Read<Rigidbody>(Native.TumbleBody,
                        Native.Read<PlayerTumble>(Native.AvatarTumble, victim));
                }
                else if (World.IsLocal(victim) && PlayerController.instance != null
                    && PlayerController.instance.playerAvatarScript == victim)
                {
                    body = PlayerController.instance.rb;
                }
                if (body == null || body.isKinematic || to.sqrMagnitude < 0.01f) continue;
                // A ceiling cast reels in slower than a rodeo.
                Vector3 dir = to.normalized;
                // The target speed is the smaller of the cap (5.4 or 8.2) and 4.8 times the
                // distance, minus the body's current speed along the line, clamped to between 0
                // and 35 × fixedDeltaTime. At 0.02 s per step and 1 m away, a target of 4.8
                // against 3 m/s already moving gives 1.8, which is held to 0.7.
                float speed = Mathf.Clamp(Mathf.Min(_ceilingCast ? 5.4f : 8.2f, to.magnitude * 4.8f) - Vector3.Dot(body.linearVelocity, dir),
                    0f, 35f * Time.fixedDeltaTime);
                body.AddForce(dir * speed, ForceMode.VelocityChange);
            }
        }

        private void LateUpdate()
        {
            if (!VolleyActive || Faulted) return;
            // The cables are re-posed for display every frame, after movement has run.
            Guard("cable visuals", RenderCables);
        }

        private void RenderCables()
        {
            double now = World.Now;
            foreach (WranglerCable cable in _cables) cable.Pose(this, now, true);
        }

        protected override void OnEvent(in MutationEvent e)
        {
            // A stop from the host or from this peer ends the volley at once.
            if (e.Kind == StopEvent)
            {
                EndVolley();
                return;
            }
            if (e.Kind == PlaceEvent)
            {
                // A trap is accepted only with two finite end points no more than about 5.3 m
                // apart and one id.
                if (e.Points.Length == 2 && e.Ids.Length == 1 && World.Finite(e.Points[0]) && World.Finite(e.Points[1])
                    && (e.Points[0] - e.Points[1]).sqrMagnitude <= 28.04f)
                {
                    WranglerTraps.Add(this, e.Ids[0], e.Points[0], e.Points[1], _skin);
                    LastTrapRefusal = "";
                    // Sounds are played only for events that arrive less than a second old.
                    if (e.Age < 1f) Play("string", _whip.soundMove, (e.Points[0] + e.Points[1]) * 0.5f, 1.25f, 0.35f);
                }
                return;
            }
            if (e.Kind == TripEvent)
            {
                if (e.Points.Length != 1 || e.Ids.Length != 2) return;
                WranglerTrap trap = WranglerTraps.Find(this, e.Ids[0]);
                if (trap == null) return;
                Vector3 at = trap.Mid;
                WranglerTraps.Remove(this, e.Ids[0]);
                Play("snap", _whip.soundCrack, at, 1.3f, 0.9f);
                // An id of 0 means a weapon cut the strand and nobody was caught.
                PlayerAvatar caught = e.Ids[1] == 0 ? null : World.Player(e.Ids[1]);
                // Only the caught player's own client applies the damage and the tumble, and not
                // for events that arrive late.
                if (caught != null && World.IsLocal(caught) && Living(caught) && e.Age < 1f)
                {
                    World.Hurt(caught, TripDamage, Enemy);
                    PlayerTumble t = Native.Read<PlayerTumble>(Native.AvatarTumble, caught);
                    Rigidbody body = Native.Read<Rigidbody>(Native.TumbleBody, t);
                    if (t != null)
                    {
                        t.TumbleRequest(true, false);
                        t.TumbleOverrideTime(1.3f);
                        Vector3 dir = caught.transform.forward; dir.y = 0f;
                        if (body != null)
                            t.TumbleForce((dir.normalized * 2.6f + Vector3.up * 1.2f)
                                * Mathf.Max(1f, body.mass));
                    }
                }
                // On the host, a trip sends her to investigate the spot and starts a 6 s chase. It
                // also brings the next volley forward to at most 0.4 s away.
                if (Host && caught != null)
                {
                    // She comes to see what is down there, rather than going back to stand
                    // in it. Her own investigate already returns on its own clock.
                    SemiFunc.EnemyInvestigate(e.Points[0], 18f, false);
                    _nextVolley = Math.Min(_nextVolley, World.Now + 0.4);
                    _quarry = caught;
                    _sprintUntil = World.Now + SprintSeconds;
                }
                if (caught != null && e.Age < 1f)
                    Play("alarm", _whip.soundCrack, transform.position, 0.7f, 1f);
                return;
            }
            if (e.Kind == TellEvent && e.Points.Length == CableCount && e.Ids.Length == 1)
            {
                // Any earlier volley is cleared first, so a new tell replaces it rather than
                // adding cables.
                EndVolley();
                Brain.Refresh();
                if (!Active) return;
                _focus = World.Player(e.Ids[0]);
                // The cast is timed from the event's own time, so every peer warns for the same
                // span.
                _fireAt = e.Time + WarningSeconds;
                _warning = NativeTellStyle.NewMaterial();
                for (int i = 0; i < CableCount; i++)
                {
                    var cable = Spawn<WranglerCable>("cable " + (i + 1));
                    cable.Initialize(MouthAnchor, i, e.Points[i], e.Time, _whip.whip, _skin, _warning);
                    _cables.Add(cable);
                }
                Play("gather", _whip.soundMove, Mouth, 0.82f, 0.84f);
            }
            else if (_cables.Count > 0)
            {
                // A cast is applied once per volley and only with exactly 1 + 2 × CableCount
                // points and a ceiling flag of 0 or 1.
                if (e.Kind == CastEvent && !_launched && e.Points.Length == 1 + CableCount * 2
                    && e.Ids.Length == 1 && (e.Ids[0] == 0 || e.Ids[0] == 1))
                {
                    _launched = true;
                    _ceilingCast = e.Ids[0] == 1;
                    _focus = null;
                    _nextVolley = e.Time + VolleyInterval - WarningSeconds;
                    // Other peers end the volley by themselves at this time if no stop has
                    // arrived.
                    _visualDeadline = e.Time + CastSeconds + AnchorSeconds + HoldSeconds + 0.60;
                    for (int i = 0; i < CableCount; i++)
                        _cables[i].Launch(e.Points[0], e.Points[1 + i * 2], e.Points[2 + i * 2], e.Time);
                    // Joining Armed lets player weapons cut these cables.
                    if (!Armed.Contains(this)) Armed.Add(this);
                    Play("cast", _whip.soundCast, Mouth, 0.94f, 1f);
                    return;
                }
                // Later events must carry a cable index within the list, a player or cut id, and
                // one point, and they act only after the cast.
                if (!_launched || e.Ids.Length != 2 || e.Ids[0] < 0 || e.Ids[0] >= _cables.Count
                    || e.Points.Length != 1) return;
                WranglerCable cable = _cables[e.Ids[0]];
                if (e.Kind == BindEvent && cable.Phase != CablePhase.Bound)
                {
                    PlayerAvatar victim = World.Player(e.Ids[1]);
                    // The set refuses a player already bound in this volley.
                    if (!Living(victim) || !_caught.Add(e.Ids[1])) return;
                    // A ceiling cast holds for HoldSeconds and a ground rodeo for RodeoSeconds.
                    cable.Bind(victim, e.Points[0], e.Time, _ceilingCast ? HoldSeconds : RodeoSeconds);
                    World.Hurt(victim, CatchDamage, Enemy);
                    Play("catch", _whip.soundCatch, e.Points[0], 1.02f, 0.86f);
                    if (!_ceilingCast)
                    {
                        // Only one survivor may be reeled in at a time: the other cables
                        // come back. That is the whole of what the rodeo is.
                        _gallopPick = 0;
                        // The victim's own client makes them tumble for 3.3 s, so their tumble
                        // body can be dragged.
                        if (World.IsLocal(victim) && Native.Read<PlayerTumble>(Native.AvatarTumble, victim) is PlayerTumble grip && grip != null)
                        { grip.TumbleRequest(true, false); grip.TumbleOverrideTime(3.3f); }
                        // The host sends back every other cable that is still casting or pinned.
                        if (Host) foreach (WranglerCable other in _cables)
                        {
                            if (other != cable && (other.Phase == CablePhase.Casting || other.Phase == CablePhase.Pinned))
                                Return(other, other.Tip, false);
                        }
                        Play("ride", _whip.soundHoldLoop, e.Points[0], 0.78f, 0.6f);
                        return;
                    }
                }
                else if (e.Kind == FlingEvent && cable.Phase == CablePhase.Bound && e.Points.Length == 1)
                {
                    PlayerAvatar victim = World.Player(e.Ids[1]);
                    // The direction is flattened and must be finite and non-zero before use.
                    Vector3 dir = e.Points[0]; dir.y = 0f;
                    if (victim == null || !World.Finite(dir) || dir.sqrMagnitude < 0.01f) return;
                    dir.Normalize();
                    Play("fling", _whip.soundCrack, Grip(victim), 0.9f, 1f);
                    if (World.IsLocal(victim) && Living(victim) && e.Age < 1f)
                        World.Hurt(victim, FlingDamage, Enemy);
                    if (Host && Native.Get(Native.PlayerTumbling, victim, false))
                    {
                        Rigidbody body = Native.Read<Rigidbody>(Native.TumbleBody,
                            Native.Read<PlayerTumble>(Native.AvatarTumble, victim));
                        if (body != null && !body.isKinematic)
                            body.AddForce(dir * 9f + Vector3.up * 4.5f - body.linearVelocity, ForceMode.VelocityChange);
                    }
                    cable.Retract(Grip(victim), e.Time);
                }
                else if (e.Kind == RetractEvent && cable.Phase != CablePhase.Gone)
                {
                    // A held ground victim's own client shortens the remaining tumble to 0.4 s, so
                    // they recover soon after release.
                    PlayerAvatar held = cable.Phase == CablePhase.Bound && !_ceilingCast ? cable.Victim : null;
                    if (held != null && World.IsLocal(held) && Native.Read<PlayerTumble>(Native.AvatarTumble, held) is PlayerTumble grip && grip != null)
                        grip.TumbleOverrideTime(0.4f);
                    cable.Retract(e.Points[0], e.Time);
                    // A cut line is a different sound to the cable coming back in.
                    if (e.Ids[1] == 1) Play("cut", _whip.soundCrack, e.Points[0], 1.16f, 0.83f);
                    else Play("retract", _whip.soundRetract, e.Points[0], 0.94f, 0.68f);
                }
            }
        }

        private static void Play(string key, Sound template, Vector3 at, float pitch, float volume)
        {
            // Each key is prefixed with "wrangler-" to form the sound variant name.
            NativeSounds.Play(NativeSounds.Variant("wrangler-" + key, () => template, pitch, volume), at, 1f);
        }
        /// <summary>
        /// True while any volley is cast or any trap exists anywhere.
        /// </summary>
        internal static bool AnyArmed => Armed.Count > 0 || WranglerTraps.Count > 0;

        /// <summary>A player weapon cuts the traps and the cuttable cables it touches.</summary>
        internal static void CheckWeapon(HurtCollider hurt, Collider collider,
            Func<HurtCollider, GameObject, float, bool, Vector3, HurtCollider.HitType, bool> canHit)
        {
            // Hurt colliders attached to a tumbling body do not cut anything.
            if (hurt.GetComponentInParent<PlayerTumble>() != null) return;
            // Cutting one of HER lines is the same hit as cutting her cables, and
            // it does not need her to be alive right now to be yours to make.
            List<WranglerTrap> traps = WranglerTraps.List;
            Bounds sword = collider.bounds;
            // Walks backwards so that traps removed during the loop do not cause entries to be
            // skipped.
            for (int i = traps.Count - 1; i >= 0; i--)
            {
                WranglerTrap trap = traps[i];
                if (trap.Owner == null) continue;
                Vector3 at = sword.ClosestPoint(trap.Mid);
                // A strand is cut when the weapon bounds come within 0.25 m of it, measured from
                // the bounds point nearest the strand's middle. The zero id marks that no player
                // was caught.
                if (World.DistanceToSegment(at, trap.A, trap.B) > 0.25f) continue;
                trap.Owner.Broadcast(TripEvent, new[] { at }, new[] { trap.Id, 0 });
            }
            for (int i = Armed.Count - 1; i >= 0; i--)
            {
                Wrangler wrangler = Armed[i];
                // Cables of a dead, inactive or stunned owner cannot be cut.
                if (wrangler == null || !wrangler.Active || wrangler.Enemy == null || wrangler.Enemy.IsStunned()) continue;
                foreach (WranglerCable cable in wrangler._cables)
                {
                    if (!cable.CanCut || !cable.TouchesWeapon(collider, out Vector3 contact)) continue;
                    // The hit also needs a clear line from the weapon's centre to the contact
                    // point, and the game's own hit test against the cable object.
                    if (!wrangler.ClearSpan(collider.bounds.center, contact)
                        || !canHit(hurt, cable.gameObject, hurt.enemyDamageCooldown, hurt.enemyRayCast,
                            contact, HurtCollider.HitType.Enemy)) continue;
                    wrangler.Return(cable, contact, true);
                }
            }
        }

        private void EndVolley()
        {
            // Clears every piece of state that belongs to a volley. The chase survives the end of
            // a volley unless she is dead or gone.
            Armed.Remove(this);
            ClearEffects();
            _cables.Clear();
            _caught.Clear();
            _launched = _ceilingCast = _flung = false;
            if (Dead || Phase == Phase.Gone)
            {
                _quarry = null;
                _sprintUntil = 0;
            }
            _focus = null;
            _fireAt = _visualDeadline = 0;
            _tension?.Stop();
            if (_warning != null) Destroy(_warning);
            _warning = null;
        }

        protected override void Interrupted()
        {
            // A host that interrupts a live volley tells the other peers to drop it too.
            if (Host && VolleyActive) Broadcast(StopEvent, null, null);
            EndVolley();
            if (Dead || Phase == Phase.Gone)
            {
                // A dead or departed enemy starts with no volley cooldown.
                _nextVolley = 0;
            }
            // Her traps are removed only when she dies, not when she is interrupted for another
            // reason.
            if (Dead) WranglerTraps.RemoveAll(this);
        }

        /// <summary>
        /// Being re-enabled starts with no volley cooldown.
        /// </summary>
        protected override void OnDisable() { base.OnDisable(); _nextVolley = 0; }

        private void OnDestroy()
        {
            // Clears her static list entry, her traps, the hurt listener, the sound loop and any
            // materials she created.
            Armed.Remove(this);
            WranglerTraps.RemoveAll(this);
            Health?.onHurt.RemoveListener(OnPonyHurt);
            _tension?.Stop();
            if (_warning != null) Destroy(_warning);
            if (_ownedSkin != null) Destroy(_ownedSkin);
        }
    }
}

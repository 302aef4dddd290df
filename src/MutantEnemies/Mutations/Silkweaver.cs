/*
 * Replaces an animal enemy's behaviour with a silk-spinning hunter. On the host, Tick runs a mode
 * machine that roams, walks to spots to spin webs, winds up spits and wraps, drags a wrapped
 * player toward a web, and cocoons dead players' heads. Every visible or damaging effect is sent
 * as a numbered event through Broadcast and applied in OnEvent, which creates the tell strand,
 * bolt, splat and tether. RenderSilk then poses these each frame, and FixedUpdate advances bolt
 * contact and reeling. Setup must run first, and RestoreNative gives back the hurt colliders it
 * turned off. Every timer is an absolute deadline on the World.Now clock.
 */
using System;
using System.Runtime.CompilerServices;
using Lorrato.MutantEnemies.Core;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

namespace Lorrato.MutantEnemies.Mutations
{
    /// <summary>
    /// Execution order 1200 makes Unity run this component's updates after scripts with lower order
    /// values in the same frame.
    /// </summary>
    [DefaultExecutionOrder(1200)]
    public sealed class Silkweaver : Mutation
    {
        internal const int Id = 17;
        internal const string Title = "Silkweaver";
        internal const int SpitDamage = 14;
        /// <summary>
        /// WebBoost scales speed, acceleration and chase follow speed in WalkTo while OnSilk is
        /// true. WrapRange only starts a wrap windup, and FinishWindup still accepts the wrap up to
        /// 3.97. WrapSeconds is how long the tether lasts, counted from the bind event's time.
        /// </summary>
        internal const float WebBoost = 1.6f, WrapRange = 3.55f, WrapSeconds = 3.45f;
        /// <summary>
        /// NoticeRange is the largest Mouth-to-player distance that Tick counts as seen, and only
        /// with a clear line.
        /// </summary>
        private const float PatrolSpeed = 3.25f, ChaseSpeed = 4.8f, NoticeRange = 19f;
        /// <summary>
        /// OnEvent switches on these kinds, so a value must not change on one side only.
        /// </summary>
        private const int ResetEvent = 0, TellEvent = 1, LaunchEvent = 2, HitEvent = 3, BindEvent = 4, FreeEvent = 5;
        /// <summary>
        /// TellEvent sends (int)mode, and OnEvent only accepts ids 2 to 5 (SpinWeb, Spit,
        /// WrapPlayer, WrapHead), so reordering these members changes which modes show a tell.
        /// </summary>
        private enum ActionMode
        {
            Roam,
            ApproachWeb,
            SpinWeb,
            Spit,
            WrapPlayer,
            WrapHead,
            Drag,
            Recover
        }
        private EnemyAnimal _animal;
        private EnemyNavMeshAgent _nav;
        private NavMeshAgent _agent;
        private EnemyRigidbody _body;
        private EnemyStateStunned _stun;
        private SilkSites _sites;
        private ActionMode _mode;
        /// <summary>
        /// _focus is the pursued player and _candidate the player captured when a windup begins.
        /// _marked is a player hit by spit or heard on a web; it keeps focus until _markUntil.
        /// </summary>
        private PlayerAvatar _focus, _candidate, _marked;
        private PlayerDeathHead _head;
        /// <summary>
        /// Fields named next are cooldown deadlines and fields named until end the current state.
        /// Both are compared against World.Now.
        /// </summary>
        private double _until, _memoryUntil, _markUntil, _boostUntil, _nextBrace, _nextWeb,
                       _nextShot, _nextWrap, _nextHead, _nextPatrol, _nextRoute;
        /// <summary>
        /// _previousGoal and _goalFloor cache WalkTo's last request and its routed floor point, so
        /// routing is not redone every tick.
        /// </summary>
        private Vector3 _seenAt, _aimPoint, _webSite, _wander, _previousGoal, _goalFloor;
        private bool _routeValid;
        private SilkBolt _projectile;
        /// <summary>
        /// _boltSerial is bumped by the host for each spit. _currentBolt is the id of the bolt live
        /// on this client, where 0 means none.
        /// </summary>
        private int _boltSerial, _currentBolt;
        private Transform _cocoon;
        private LineRenderer _rope, _tell;
        private PlayerAvatar _ropeVictim;
        private double _ropeUntil, _tellUntil, _tellAt;
        private Vector3 _tellAtPoint;
        /// <summary>
        /// Holds each hurt collider under the animation rig with the enabled state it had before
        /// Setup turned it off.
        /// </summary>
        private (HurtCollider collider, bool enabled)[] _originalHits = Array.Empty<(HurtCollider, bool)>();
        public override string MutationName => Title;
        protected override Color? AuraColor => new(0.83f, 0.75f, 0.58f);
        internal bool ReplacesBrain => !Faulted && isActiveAndEnabled;
        internal Vector3 Foot => ClownPhysics.Foot(_body, transform);
        /// <summary>
        /// Center position plus 0.48 along the body's forward and 0.05 up. It is the origin for
        /// sight checks, ranges, the spit and the rope.
        /// </summary>
        internal Vector3 Mouth
        {
            get
            {
                Transform look = _body ? _body.transform : transform;
                return (Enemy?.CenterTransform.position ?? transform.position)
                       + look.forward * 0.48f + Vector3.up * 0.05f;
            }
        }
        internal bool OnSilk => World.Now < _boostUntil;

        /// <summary>
        /// Reads the native body and navigation. Throws if any is missing, so nothing below runs
        /// with null references.
        /// </summary>
        protected override void Setup()
        {
            _animal = GetComponent<EnemyAnimal>();
            _body = Native.Read<EnemyRigidbody>(Native.EnemyBody, Enemy);
            _nav = Native.Read<EnemyNavMeshAgent>(Native.EnemyNavigation, Enemy);
            _agent = Native.Read<NavMeshAgent>(Native.NavigationAgent, _nav);
            _stun = GetComponent<EnemyStateStunned>();
            if (_animal == null || _body == null || _nav == null || _agent == null || Health == null)
                throw new InvalidOperationException(
                    "Silkweaver requires the native Animal body and navigation.");
            _sites = new SilkSites(_agent, Root);
            // Passing true includes inactive children, so RestoreNative also restores colliders
            // that were off.
            var originals = _animal.enemyAnimalAnim.GetComponentsInChildren<HurtCollider>(true);
            _originalHits = new (HurtCollider, bool)[originals.Length];
            for (var i = 0; i < originals.Length; i++)
            {
                _originalHits[i] = (originals[i], originals[i].enabled);
                originals[i].enabled = false;
            }
            ResetLife();
        }
        /// <summary>
        /// Clears targets and combat, then starts the cooldowns: the first wrap or head attempt
        /// comes 3 s from now, the first spit 1.1 s and the first web 4.8 s.
        /// </summary>
        internal void ResetLife()
        {
            StopCombat();
            var now = World.Now;
            _focus = _candidate = _marked = null;
            _head = null;
            _memoryUntil = _markUntil = _boostUntil = 0;
            _nextHead = _nextWrap = now + 3;
            _nextShot = now + 1.1;
            _nextWeb = now + 4.8;
            // Zero makes the next Tick pick a patrol point and reroute at once.
            _nextPatrol = _nextRoute = 0;
            _routeValid = false;
        }
        internal void ReceiveSense(string original) =>
            Guard("Animal senses", () => SilkNative.Sense(this, original));
        /// <summary>
        /// Host only. Keeps a remembered live focus if it is marked and the mark is active, or if
        /// it is nearer with a 3 square-unit margin. Example: with the focus 4 m away (16 + 3 =
        /// 19), a newcomer at 5 m (25) is ignored, but one at 4.2 m (17.64) takes over.
        /// </summary>
        internal void Notice(PlayerAvatar player)
        {
            if (!Host || Dead || !World.Alive(player)) return;
            var now = World.Now;
            if (_focus != player && World.Alive(_focus) && now < _memoryUntil &&
                (_focus == _marked && now < _markUntil ||
                 (ClownPhysics.PlayerPoint(_focus) - Mouth).sqrMagnitude + 3
                    < (ClownPhysics.PlayerPoint(player) - Mouth).sqrMagnitude))
                return;
            _focus = player;
            _seenAt = player.transform.position;
            _memoryUntil = now + 6.5;
            SilkNative.Focus(_animal, player);
        }
        /// <summary>
        /// Hearing a player on a web within 26 m (676 = 26²) marks them and focuses on them for 7.5
        /// s.
        /// </summary>
        internal void HeardWeb(PlayerAvatar player)
        {
            if (!Host || !Active || !World.Alive(player)) return;
            if ((Foot - player.transform.position).sqrMagnitude > 676) return;
            _marked = _focus = player;
            _seenAt = player.transform.position;
            _markUntil = _memoryUntil = World.Now + 7.5;
            SilkNative.Focus(_animal, player);
        }
        /// <summary>
        /// Noises within 13 m (169) are ignored while a live focus is remembered. Otherwise the
        /// focus is cleared, so Tick investigates the point for 3.5 s.
        /// </summary>
        internal void Hear(Vector3 point)
        {
            if (!Active || !World.Finite(point) || (Foot - point).sqrMagnitude > 169 ||
                World.Alive(_focus) && World.Now < _memoryUntil) return;
            _focus = null;
            _seenAt = point;
            _memoryUntil = World.Now + 3.5;
        }
        internal void RideWeb(double now) => _boostUntil = now + 2.25;
        /// <summary>
        /// RenderSilk runs on every client. The decisions after it are host-only and checked in
        /// priority order: drag, windup, recover, attacks, web approach, heads, new web, chase,
        /// leave, patrol.
        /// </summary>
        protected override void Tick()
        {
            var now = World.Now;
            RenderSilk(now);
            if (!Host || !RobeHaunt.InLevel) return;
            if (_mode == ActionMode.Drag)
            {
                // The drag ends if the victim is gone or dead, time is up, they are more than 7 m
                // (49) from Mouth, or the line is blocked.
                if (!_ropeVictim || !World.Alive(_ropeVictim) || now >= _ropeUntil ||
                    (Mouth - ClownPhysics.PlayerPoint(_ropeVictim)).sqrMagnitude > 49 ||
                    World.Blocked(Mouth, ClownPhysics.PlayerPoint(_ropeVictim), Root))
                {
                    Broadcast(FreeEvent);
                    Rest(now, 0.56f);
                    return;
                }
                // Walks toward a web within 8 m, or faces the victim if no web is found or it
                // cannot be routed to.
                var web = SilkWeb.Nearest(this, Foot, 8, false);
                if (web == null || !WalkTo(web.transform.position, now, PatrolSpeed,
                        EnemyAnimal.State.GoToPlayer))
                    Hold(ClownPhysics.PlayerPoint(_ropeVictim));
                return;
            }
            // Windup modes stand still facing the aim point until _until, then resolve.
            if (_mode is ActionMode.Spit or ActionMode.WrapPlayer
                     or ActionMode.WrapHead or ActionMode.SpinWeb)
            {
                Hold(_aimPoint);
                if (now >= _until) FinishWindup(now);
                return;
            }
            if (_mode == ActionMode.Recover)
            {
                if (now < _until)
                {
                    Hold(_aimPoint);
                    return;
                }
                _mode = ActionMode.Roam;
            }
            // With no remembered focus, distance is infinity, so every range check below fails.
            var focus = World.Alive(_focus) && now < _memoryUntil ? _focus : null;
            var direct = focus ? ClownPhysics.PlayerPoint(focus) : default;
            var distance = focus ? Vector3.Distance(Mouth, direct) : float.PositiveInfinity;
            var seen = distance <= NoticeRange && !World.Blocked(Mouth, direct, Root);
            if (seen)
            {
                _seenAt = focus.transform.position;
                _memoryUntil = now + 6.5;
                // The wrap takes precedence over the spit, which reaches up to 15.15 m.
                if (distance <= WrapRange && now >= _nextWrap)
                {
                    BeginWindup(ActionMode.WrapPlayer, direct, now, focus);
                    return;
                }
                if (distance <= 15.15f && now >= _nextShot)
                {
                    BeginWindup(ActionMode.Spit, direct, now, focus);
                    return;
                }
            }
            if (_mode == ActionMode.ApproachWeb)
            {
                // The approach is dropped when the 6.9 s allowance ends or the focus comes within
                // 5.25 m. Spinning starts within 1.4 m of the site.
                if (now >= _until || distance < 5.25f)
                {
                    _mode = ActionMode.Roam;
                    _nextWeb = now + 3;
                }
                else
                {
                    var offset = Foot - _webSite;
                    if (offset.sqrMagnitude < 1.4f * 1.4f)
                    {
                        BeginWindup(ActionMode.SpinWeb, _webSite, now);
                        return;
                    }
                    if (WalkTo(_webSite, now, PatrolSpeed, EnemyAnimal.State.Roam)) return;
                    _mode = ActionMode.Roam;
                    _nextWeb = now + 3;
                }
            }
            // Heads are sought only while any focus is farther than 6.6 m, which includes when
            // there is none.
            if (now >= _nextHead || _head != null)
                if (distance > 6.6f && SeekHead(now)) return;
            // Every 3.1 s, unless the focus is seen within 8 m, asks for a web site along the
            // flattened direction to the last sighting, or forward when unfocused.
            if (now >= _nextWeb && (!seen || distance > 8))
            {
                _nextWeb = now + 3.1;
                var away = focus ? _seenAt - Foot : transform.forward;
                away.y = 0;
                if (_sites.Site(Foot, away.normalized, out _webSite))
                {
                    _mode = ActionMode.ApproachWeb;
                    _until = now + 6.9;
                    _nextRoute = 0;
                    return;
                }
            }
            if (now < _memoryUntil)
            {
                // A player within 3 m sends it to a web brace within 9 m, provided that brace is
                // at least 3.5 m (12.25) from the player.
                if (seen && distance < 3)
                {
                    var brace = SilkWeb.Nearest(this, Foot, 9, false);
                    if (brace != null && (brace.transform.position - focus.transform.position)
                            .sqrMagnitude > 12.25f && WalkTo(brace.transform.position, now,
                            ChaseSpeed, EnemyAnimal.State.GoToPlayer)) return;
                }
                // Within 1.55 m (2.4025) of the last sighting, or when no route exists, it either
                // faces a seen player or forgets by ending the memory now.
                if ((Foot - _seenAt).sqrMagnitude < 2.4025f ||
                    !WalkTo(_seenAt, now, ChaseSpeed,
                        seen ? EnemyAnimal.State.GoToPlayer : EnemyAnimal.State.Investigate))
                {
                    if (seen) { Hold(direct); return; }
                    _memoryUntil = now;
                }
                else return;
            }
            if (SemiFunc.EnemyForceLeave(Enemy))
            {
                SilkNative.At(_animal, EnemyAnimal.State.Leave);
                return;
            }
            // A new wander point is chosen every 4.1 s or on arriving within 1.2 m. The fallback
            // is 3 m straight ahead.
            if (now >= _nextPatrol || (Foot - _wander).sqrMagnitude < 1.2f * 1.2f)
            {
                _nextPatrol = now + 4.1;
                var point = SemiFunc.LevelPointGet(Foot, 5, 15);
                _wander = point ? point.transform.position : Foot + transform.forward * 3;
            }
            if (!WalkTo(_wander, now, PatrolSpeed, EnemyAnimal.State.Roam))
            {
                Hold(Foot + transform.forward);
                SilkNative.At(_animal, EnemyAnimal.State.Idle);
            }
        }
        /// <summary>
        /// An already chosen, still eligible head is wrapped from within 3.2 m with a clear line,
        /// or walked to within 14 m. Otherwise it rescans every 0.65 s for the nearest routable
        /// eligible head of a dead player within 11.5 m (132.25). Finding one returns true without
        /// moving this tick.
        /// </summary>
        private bool SeekHead(double now)
        {
            if (_head && SilkHeadCocoon.Eligible(_head))
            {
                var flank = _head.transform.position;
                var gap = Mouth - flank;
                if (gap.sqrMagnitude < 3.2f * 3.2f &&
                    !World.Blocked(Mouth, flank, Root))
                { BeginWindup(ActionMode.WrapHead, flank, now); return true; }
                gap = Mouth - flank;
                if (gap.sqrMagnitude <= 14 * 14 && WalkTo(flank, now, PatrolSpeed,
                        EnemyAnimal.State.Investigate)) return true;
            }
            _head = null;
            _nextHead = now + 0.65f;
            var best = 132.25f;
            foreach (var player in World.Players)
            {
                if (!player || World.Alive(player)) continue;
                var head = Native.Read<PlayerDeathHead>(Native.AvatarDeathHead, player);
                if (!SilkHeadCocoon.Eligible(head)) continue;
                var flank = head.transform.position;
                var gap = Mouth - flank;
                var distance = gap.sqrMagnitude;
                if (distance < best && _sites.Route(Foot, flank, out gap))
                {
                    _head = head;
                    best = distance;
                }
            }
            return _head;
        }
        /// <summary>
        /// Reroutes every 0.3 s or when the goal moves more than 1.15 m, and otherwise reuses
        /// _goalFloor. Returns false with no route, a disabled agent, or no mesh even after one
        /// warp to Foot.
        /// </summary>
        private bool WalkTo(Vector3 wanted, double now, float speed, EnemyAnimal.State state)
        {
            if (now >= _nextRoute || (wanted - _previousGoal).sqrMagnitude > 1.15f * 1.15f)
            {
                _nextRoute = now + 0.3f;
                _previousGoal = wanted;
                _routeValid = _sites.Route(Foot, wanted, out _goalFloor);
                if (!_routeValid) _nav.ResetPath();
            }
            if (!_routeValid || !_agent.enabled) return false;
            if (!_agent.isOnNavMesh) _nav.Warp(Foot);
            if (!_agent.isOnNavMesh) return false;
            _agent.updateRotation = true;
            var web = OnSilk ? WebBoost : 1;
            // Example: chase speed 4.8 on silk becomes 7.68, with acceleration 24.
            _nav.OverrideAgent(speed * web, 15 * web, 0.2f);
            _body.OverrideFollowPosition(0.2f, _body.positionSpeedChase * web);
            _nav.Stop(0);
            _nav.SetDestination(_goalFloor);
            SilkNative.At(_animal, state);
            return true;
        }
        /// <summary>
        /// Stops the agent briefly and turns yaw itself, at up to 360 degrees per second. Points
        /// less than about 0.11 m away horizontally (0.012 squared) leave the rotation as it is.
        /// </summary>
        private void Hold(Vector3 point)
        {
            _nav.Stop(0.16f);
            if (_agent) _agent.updateRotation = false;
            var direction = point - Mouth;
            direction.y = 0;
            if (direction.sqrMagnitude < 0.012f) return;
            transform.rotation = Quaternion.RotateTowards(transform.rotation,
                Quaternion.LookRotation(direction.normalized, Vector3.up), 360 * Time.deltaTime);
            _body.OverrideFollowRotation(0.16f, 16);
        }
        /// <summary>
        /// On entering a stun of 1.1 s or more, the host may sacrifice a strand within 2.02 m to
        /// halve the stun, with a 0.6 s floor, at most once per 17 s. Example: 3 s becomes 1.5 s,
        /// and 1.1 s becomes 0.6 s.
        /// </summary>
        protected override void OnPhase(Phase from, Phase to)
        {
            if (to != Phase.Stunned || !Host || Dead || !_stun || World.Now < _nextBrace ||
                SilkNative.StunTime(_stun) < 1.1f) return;
            var strand = SilkWeb.Nearest(this, Foot, 2.02f, true);
            if (strand == null || !strand.Sacrifice()) return;
            SilkNative.StunTime(_stun) = Mathf.Max(0.6f, SilkNative.StunTime(_stun) * 0.5f);
            _nextBrace = World.Now + 17;
        }
        protected override void Interrupted()
        {
            // Busy is measured before StopCombat clears it, so clients are only told to reset when
            // something was in progress.
            var busy = _mode != ActionMode.Roam || _projectile != null || _ropeVictim || _tell;
            if (_agent) _agent.updateRotation = true;
            StopCombat();
            if (Host && busy && !Faulted) Broadcast(ResetEvent);
            if (Faulted) RestoreNative();
        }
        private void RestoreNative()
        {
            if (_agent) _agent.updateRotation = true;
            foreach (var original in _originalHits)
                if (original.collider) original.collider.enabled = original.enabled;
        }
        private void OnDestroy() { StopCombat(); RestoreNative(); }
        /// <summary>
        /// Clients also use these durations to time the tell, so host and clients must agree on
        /// them.
        /// </summary>
        private static float Windup(ActionMode mode) => mode switch
        {
            ActionMode.Spit => 0.58f,
            ActionMode.WrapPlayer => 0.76f,
            ActionMode.WrapHead => 0.72f,
            _ => 0.62f
        };
        /// <summary>
        /// Clears the path and tells clients the aim point and mode, which the tell strand is drawn
        /// toward.
        /// </summary>
        private void BeginWindup(ActionMode mode, Vector3 point, double now,
                                 PlayerAvatar player = null)
        {
            _mode = mode;
            _until = now + Windup(mode);
            _aimPoint = point;
            _candidate = player;
            _nav.ResetPath();
            SilkNative.At(_animal, EnemyAnimal.State.WreakHavoc);
            Broadcast(TellEvent, points: new[] { point }, ids: new[] { (int)mode });
        }
        /// <summary>
        /// Each case sets its cooldown before testing success, so a failed attempt still waits. A
        /// successful wrap switches to Drag and skips Recover.
        /// </summary>
        private void FinishWindup(double now)
        {
            switch (_mode)
            {
                case ActionMode.Spit:
                    _nextShot = now + 3.75;
                    var origin = Mouth;
                    var direction = _aimPoint - origin;
                    Broadcast(LaunchEvent,
                        points: new[] { origin,
                                        direction.sqrMagnitude > 0.01f
                                            ? direction.normalized : transform.forward },
                        ids: new[] { ++_boltSerial });
                    break;
                case ActionMode.WrapPlayer:
                    _nextWrap = now + 10.5;
                    if (World.Alive(_candidate) &&
                        CloseTo(ClownPhysics.PlayerPoint(_candidate), 3.97f))
                    {
                        Broadcast(BindEvent, ids: new[] { World.Id(_candidate) });
                        _mode = ActionMode.Drag;
                        _nextRoute = 0;
                        return;
                    }
                    break;
                case ActionMode.WrapHead:
                    _nextHead = now + 4.5;
                    if (SilkHeadCocoon.Eligible(_head) && CloseTo(_head.transform.position, 3.4f) &&
                        SilkHeadCocoon.Wrap(_head)) _nextHead = now + 19;
                    _head = null;
                    break;
                case ActionMode.SpinWeb:
                    _nextWeb = now + 3.6;
                    // Plants only within 1.55 m of the site on safe ground. Success waits 9 to
                    // 13.5 s before the next web, failure 3.6 s.
                    if ((Foot - _webSite).sqrMagnitude <= 1.55f * 1.55f &&
                        _sites.SafeGround(_webSite, out var safe) &&
                        SilkWeb.Plant(this, safe, Quaternion.Euler(0, transform.eulerAngles.y, 0)))
                        _nextWeb = now + UnityEngine.Random.Range(9f, 13.5f);
                    break;
            }
            Rest(now, 0.36f);
        }
        /// <summary>
        /// True within limit metres of Mouth and with an unblocked line.
        /// </summary>
        private bool CloseTo(Vector3 point, float limit) =>
            (Mouth - point).sqrMagnitude <= limit * limit &&
            !World.Blocked(Mouth, point, Root);
        /// <summary>
        /// Enters Recover for delay seconds and forces an immediate reroute afterwards.
        /// </summary>
        private void Rest(double now, float delay)
        {
            _mode = ActionMode.Recover;
            _until = now + delay;
            _candidate = null;
            _nextRoute = 0;
            SilkNative.At(_animal, EnemyAnimal.State.Idle);
        }
        private void FixedUpdate()
        {
            // Runs on every client, only while a bolt or tether exists. The != false test also
            // stops it when Enemy is null.
            if (!Active || Enemy?.IsStunned() != false ||
                (_projectile == null && !_ropeVictim)) return;
            Guard("silk contacts", AdvanceSilk);
        }
        private void AdvanceSilk()
        {
            var now = World.Now;
            // Only the host traces the bolt and reports a hit. The reported player id is 0 for a
            // surface hit.
            if (Host && _projectile is { } bolt && now <= bolt.Expires &&
                bolt.Trace(now, Root, out var hit))
                Broadcast(HitEvent, points: new[] { hit.Point },
                          ids: new[] { bolt.Id, hit.Player ? World.Id(hit.Player) : 0 });
            var victim = _ropeVictim;
            // Reeling continues each physics step only while the victim lives, the tether time is
            // left, and the victim is within 7 m with a clear line.
            if (!World.Alive(victim) || now >= _ropeUntil ||
                !CloseTo(ClownPhysics.PlayerPoint(victim), 7)) return;
            ClownPhysics.LockInput(victim, 0.14f);
            ClownPhysics.ReelPlayer(victim, Mouth, Root, false);
        }
        /// <summary>
        /// Poses the bolt until it expires. Draws the tell from Mouth to the first obstruction
        /// toward the aim point. Keeps the cocoon and rope on the victim.
        /// </summary>
        private void RenderSilk(double now)
        {
            if (_projectile != null)
            {
                if (now <= _projectile.Expires) _projectile.Pose(now);
                else { _projectile.Remove(); _projectile = null; }
            }
            if (_tell)
            {
                if (now >= _tellUntil) RemoveTell();
                else
                {
                    var start = Mouth;
                    var near = World.Reach(start, _tellAtPoint - start,
                                           (start - _tellAtPoint).magnitude, Root);
                    SilkArt.Draw(_tell, start, near, (float)(now - _tellAt), 0.07f);
                }
            }
            if (!_cocoon || !_rope) return;
            var victim = _ropeVictim;
            if (!victim || !World.Alive(victim) || now >= _ropeUntil)
            {
                Unwrap();
                return;
            }
            var point = ClownPhysics.PlayerPoint(victim);
            var lower = point - Vector3.up * 0.29f;
            // _ropeUntil minus WrapSeconds is the bind event's time, so age counts from the bind.
            var age = (float)(now - (_ropeUntil - WrapSeconds));
            _cocoon.SetPositionAndRotation(lower,
                Quaternion.Euler(0, victim.transform.eulerAngles.y, 0));
            // Grows from 0.25 to full scale over the first 0.23 s. Example: at age 0.115 the clamp
            // gives 0.5, and SmoothStep gives 0.625.
            var swell = Mathf.SmoothStep(0.25f, 1, Mathf.Clamp01(age / 0.23f));
            _cocoon.localScale = swell * new Vector3(0.47f, 0.665f, 0.43f);
            // Out of range or blocked hides only the rope; the cocoon stays.
            var visible = CloseTo(point, 7);
            _rope.enabled = visible;
            if (visible) SilkArt.Draw(_rope, Mouth, lower, age, 0.13f);
        }
        /// <summary>
        /// Reset and Free always apply. Other events are dropped when dead, stunned, or more than
        /// 0.8 s early or 1.65 s late.
        /// </summary>
        protected override void OnEvent(in MutationEvent e)
        {
            if (e.Kind == ResetEvent) { StopCombat(); return; }
            if (e.Kind == FreeEvent) { Unwrap(); return; }
            if (Dead || Enemy?.IsStunned() == true || e.Age < -0.8f || e.Age > 1.65f) return;
            switch (e.Kind)
            {
                case TellEvent when e.Ids.Length == 1 && e.Points.Length == 1 &&
                                    e.Ids[0] is >= 2 and <= 5:
                    RemoveTell();
                    var mode = (ActionMode)e.Ids[0];
                    _tellAt = e.Time;
                    _tellUntil = e.Time + Windup(mode);
                    _tellAtPoint = e.Points[0];
                    _tell = SilkArt.Strand(transform, "Gathering silk",
                                           mode == ActionMode.Spit ? 0.023f : 0.034f);
                    NativeSounds.Play(NativeSounds.Variant("silkweaver.wind",
                            () => _animal.enemyAnimalAnim.noticeSound, 1.16f, 0.64f), Mouth);
                    break;
                // Ignores a launch whose direction is near zero (sqrMagnitude 0.5 or less).
                case LaunchEvent when e.Ids.Length == 1 && e.Points.Length == 2 &&
                                      e.Points[1].sqrMagnitude > 0.5f:
                    RemoveTell();
                    _projectile?.Remove();
                    _currentBolt = e.Ids[0];
                    _projectile = new SilkBolt(transform, e.Ids[0], e.Points[0],
                                               e.Points[1].normalized, e.Time);
                    NativeSounds.Play(NativeSounds.Variant("silkweaver.spit",
                            () => _animal.enemyAnimalAnim.moveLongSound, 1.42f, 0.72f), e.Points[0]);
                    break;
                // Applies only to the live bolt's id. Zeroing it makes a repeated hit event
                // ignored.
                case HitEvent when e.Ids.Length == 2 && e.Points.Length == 1 &&
                                   _currentBolt != 0 && _currentBolt == e.Ids[0]:
                    _currentBolt = 0;
                    _projectile?.Remove();
                    _projectile = null;
                    if (e.Ids[1] != 0 && World.Player(e.Ids[1]) is { } target)
                    {
                        World.Hurt(target, SpitDamage, Enemy);
                        SilkStatus.Apply(target, e.Time + 3, false);
                        // Only the host retargets, marking the struck player as if heard on a web.
                        if (Host) HeardWeb(target);
                    }
                    var splat = SilkArt.Cocoon(transform);
                    splat.position = e.Points[0];
                    splat.localScale = new Vector3(0.18f, 0.11f, 0.16f);
                    Destroy(splat.gameObject, 0.68f);
                    NativeSounds.Play(NativeSounds.Variant("silkweaver.splat",
                            () => _animal.enemyAnimalAnim.landSound, 1.68f, 0.55f), e.Points[0]);
                    break;
                // Unwrap clears any earlier tether so a new bind replaces it.
                case BindEvent when e.Ids.Length == 1 &&
                                    World.Player(e.Ids[0]) is { } victim &&
                                    World.Alive(victim):
                    RemoveTell();
                    Unwrap();
                    _ropeVictim = victim;
                    _ropeUntil = e.Time + WrapSeconds;
                    _cocoon = SilkArt.Cocoon(transform);
                    _rope = SilkArt.Strand(transform, "White cocoon tether", 0.07f);
                    // Only the victim's own client drops what they are holding and gets its input
                    // locked.
                    if (World.IsLocal(victim))
                    {
                        victim.physGrabber?.ReleaseObject(-1, 0.18f);
                        ClownPhysics.LockInput(victim, 0.25f);
                    }
                    NativeSounds.Play(NativeSounds.Variant("silkweaver.wrap",
                            () => _animal.enemyAnimalAnim.moveShortSound, 0.89f, 1f), Mouth);
                    break;
            }
        }
        private void RemoveTell() { if (_tell) Destroy(_tell.gameObject); _tell = null; }
        private void Unwrap()
        {
            if (_cocoon) Destroy(_cocoon.gameObject);
            if (_rope) Destroy(_rope.gameObject);
            _cocoon = null;
            _rope = null;
            _ropeVictim = null;
        }
        /// <summary>
        /// Returns to Roam and removes the bolt, tell and tether. ResetLife and Interrupted use it,
        /// as does the reset event.
        /// </summary>
        private void StopCombat()
        {
            _mode = ActionMode.Roam;
            _projectile?.Remove();
            _projectile = null;
            _currentBolt = 0;
            RemoveTell();
            Unwrap();
        }
    }
}

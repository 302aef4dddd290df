/*
 * Gives a Hidden-type enemy a second behaviour on top of its native state machine: on the host it
 * periodically picks a nearby player to teleport or a nearby cart to drag along a chosen route,
 * and it replicates every step as numbered events that OnEvent applies on all peers. The Native*
 * methods are called from outside to decide, per call, whether the native Hidden logic runs (true)
 * or is replaced by this code (false). A cart take moves through stages 0 (approach), 1 (pickup)
 * and 2 (pull). FixedUpdate pushes the cart toward the walking body during stage 2. Separate
 * counter moves (blink and grab jolt) react to damage and grabbing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Lorrato.MergedEnemyMod;
using Lorrato.MutantEnemies.Core;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

namespace Lorrato.MutantEnemies.Mutations
{
    public sealed class Snatcher : Mutation
    {
        /// <summary>
        /// Event kinds passed to Broadcast and matched in OnEvent; ReleaseEvent is handled before
        /// the Active check so a release is applied even on an inactive mutation.
        /// </summary>
        internal const int CartEvent = 1, PlayerEvent = 2, ReleaseEvent = 3, TeleportEvent = 4,
            BlinkEvent = 5, GrabJoltEvent = 6;
        /// <summary>
        /// Distances are in metres and PullSpeed in metres per second. Nearby bounds both player
        /// and cart detection, and DropNear doubles as the drop ring's inner radius, the height
        /// tolerance there, and the flashlight flicker argument.
        /// </summary>
        internal const float Nearby = 8.5f, PullSpeed = 3.6f, PullForce = 185f, DropFar = 12f,
            DropNear = 2.5f, DropOut = 4f, DropAlert = 12f;
        /// <summary>
        /// SnatchDamage is dealt on the teleported player's own machine; GrabJoltDamage is dealt to
        /// every local player within 4.2 m of a jolt.
        /// </summary>
        internal const int SnatchDamage = 25, GrabJoltDamage = 12;
        private EnemyHidden _hidden;
        /// <summary>
        /// Maps a cart's id to the Snatcher that last accepted a CartEvent for it, shared by all
        /// instances; NearbyCart skips carts owned by another live instance, and Prune drops
        /// entries whose owner has been destroyed.
        /// </summary>
        private static readonly Dictionary<int, Snatcher> Claims = new Dictionary<int, Snatcher>();
        /// <summary>
        /// Each entry is an enemy collider, a cart collider, and whether collisions between them
        /// were ignored before the take, so ClearChoice can put the original flag back.
        /// </summary>
        private readonly List<(Collider, Collider, bool)> _contacts = new List<(Collider, Collider, bool)>();
        internal static void Prune()
        {
            // Keys are gathered first because the dictionary cannot be modified while it is being
            // enumerated.
            var removed = new List<int>();
            foreach (var claim in Claims) if (claim.Value == null) removed.Add(claim.Key);
            foreach (var id in removed) Claims.Remove(id);
        }
        internal bool CarryContactsAdjusted { get { return _contacts.Count > 0; } }
        private EnemyRigidbody _body;
        private PhysGrabObject _bodyPhys;
        private EnemyNavMeshAgent _navigation;
        private Aura _aura;
        private SnatchChoice _choice;
        private PhysGrabObject _cart;
        /// <summary>
        /// _corner indexes the route corner currently steered toward, starting at 1 because corner
        /// 0 is the route's start; _replans counts stall re-routes during the pull.
        /// </summary>
        private int _cartId, _stage, _corner, _replans;
        private SnatchRoute _route;
        private Vector3 _destination;
        /// <summary>
        /// These are World.Now timestamps in seconds: scan cooldown, take deadline, pickup time,
        /// next snapshot, last measurable progress, cloak-free window, and the blink and grab-break
        /// cooldowns.
        /// </summary>
        private double _nextScan, _until, _pickupAt, _snapshotAt, _progressAt, _revealUntil,
            _blinkReady, _grabBreakReady;
        /// <summary>
        /// Shortest cart-to-destination and body-to-grip distances seen so far, used to detect
        /// stalls; PositiveInfinity means nothing has been measured yet.
        /// </summary>
        private float _bestRemaining, _bestApproach;
        /// <summary>
        /// Marks that this player take has already spent its one teleport attempt; ClearChoice
        /// resets it.
        /// </summary>
        private bool _teleported;
        internal int SnatchHits { get; private set; }
        internal int BesideDrops { get; private set; }
        internal string LastDrop { get; private set; } = "";
        internal int BlinkCount { get; private set; }
        internal int GrabBreaks { get; private set; }
        // Presentation only.
        internal bool IsCloaked { get { return Active && World.Now >= _revealUntil && _choice != SnatchChoice.Cart; } }
        public override string MutationName { get { return "Hijacker"; } }
        protected override Color? AuraColor { get { return new Color32(161, 97, 155, 255); } }
        internal SnatchChoice Choice { get { return _choice; } }
        internal PhysGrabObject Cart { get { return _cart; } }
        internal int CartStage { get { return _stage; } }
        internal Vector3 Destination { get { return _destination; } }
        internal SnatchRoute Route { get { return _route; } }
        internal EnemyHidden Controller { get { return _hidden; } }
        internal Transform OwnerRoot { get { return Root; } }
        internal bool CartLive { get { return _choice == SnatchChoice.Cart && Active; } }

        protected override void Setup()
        {
            // A missing component or any unresolved reflected member fails Setup at once, instead
            // of producing null dereferences later in Tick.
            _hidden = GetComponent<EnemyHidden>();
            _body = Native.Read<EnemyRigidbody>(Native.EnemyBody, Enemy);
            _navigation = Native.Read<EnemyNavMeshAgent>(Native.EnemyNavigation, Enemy);
            if (_hidden == null || _body == null || _navigation == null || Native.HiddenTarget == null
                || Native.HiddenState == null || Native.HiddenRotation == null)
                throw new InvalidOperationException("The native Hidden API has changed.");
            _bodyPhys = Native.Read<PhysGrabObject>(Native.RigPhysGrabObject, _body);
            _aura = GetComponentInChildren<Aura>(true);
        }

        private void State(EnemyHidden.State state)
        {
            // The state change goes through the reflected method rather than a field write, so
            // whatever that method does alongside the assignment also runs.
            Native.HiddenState.Invoke(_hidden, new object[] { state });
        }

        internal void NativeAction(Action action)
        {
            Guard("Hidden action", action);
        }

        private Vector3 Body { get { return _body.transform.position; } }

        private PlayerAvatar NearbyPlayer()
        {
            // Only living players whose chest lies within Nearby (8.5 m) and is not blocked from
            // the body qualify, and the closest one wins; null when none qualify.
            return World.Players.Where(DeathlightRoute.Living)
                .Where(delegate(PlayerAvatar p)
                {
                    Vector3 point = World.Chest(p);
                    return (point - Body).sqrMagnitude <= Nearby * Nearby
                        && !World.Blocked(Body, point, Root);
                })
                .OrderBy(delegate(PlayerAvatar p) { return (World.Chest(p) - Body).sqrMagnitude; })
                .FirstOrDefault();
        }

        private PhysGrabObject NearbyCart()
        {
            // Scans every PhysGrabCart in the scene on each call, which TryChoose limits to once
            // per 0.4 s.
            return UnityEngine.Object.FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None)
                .Select(delegate(PhysGrabCart candidate) { return candidate.GetComponent<PhysGrabObject>(); })
                .Where(delegate(PhysGrabObject candidate)
                {
                    if (!RailgunPhysics.Movable(candidate)) return false;
                    Snatcher claimedBy;
                    // A claim held by a destroyed Snatcher or by this one does not exclude the
                    // cart.
                    if (Claims.TryGetValue(RailgunPhysics.Id(candidate), out claimedBy)
                        && claimedBy != null && claimedBy != this) return false;
                    // Distance and line of sight are measured to the cart's grip point, but the
                    // ordering below uses the cart's transform position.
                    Vector3 point = SnatcherRoute.Grip(candidate.GetComponent<PhysGrabCart>());
                    return (point - Body).sqrMagnitude <= Nearby * Nearby
                        && RailgunPhysics.Clear(Body, point, Root, candidate, null, null);
                })
                .OrderBy(delegate(PhysGrabObject candidate)
                {
                    return (candidate.transform.position - Body).sqrMagnitude;
                })
                .FirstOrDefault();
        }

        internal bool TryChoose()
        {
            // Because && binds tighter than ||, the three state tests form a single clause: the
            // scan is refused unless the Hidden is in Idle, Roam or Investigate.
            if (!Host || !Active || _choice != SnatchChoice.None || World.Now < _nextScan
                || _hidden.currentState != EnemyHidden.State.Idle
                && _hidden.currentState != EnemyHidden.State.Roam
                && _hidden.currentState != EnemyHidden.State.Investigate) return false;
            _nextScan = World.Now + 0.4;
            PlayerAvatar player = NearbyPlayer();
            PhysGrabObject cart = NearbyCart();
            // Without a reachable route the cart is reported as unavailable to
            // SnatcherRules.Choose, so a cart with no route can never be chosen.
            List<SnatchRoute> routes = cart != null
                ? SnatcherRoute.TopFive(cart.transform.position, Root, cart)
                : new List<SnatchRoute>();
            SnatchChoice choice = SnatcherRules.Choose(player != null, cart != null && routes.Count > 0,
                UnityEngine.Random.Range(0, 10000));
            if (choice == SnatchChoice.Cart)
            {
                // One of the returned routes is picked uniformly at random.
                SnatchRoute route = routes[UnityEngine.Random.Range(0, routes.Count)];
                BeginCart(cart, route);
            }
            else if (choice == SnatchChoice.Player)
            {
                // The target is written locally and, in multiplayer, also sent through the native
                // target RPC, so every client's Hidden follows the same player.
                Native.HiddenTarget.SetValue(_hidden, player);
                if (SemiFunc.IsMultiplayer())
                    GetComponent<PhotonView>().RPC(Native.HiddenTargetRpc.Name, RpcTarget.All,
                        player.photonView.ViewID);
                // The PlayerEvent switches every peer's _choice to Player; the host does not set
                // it here.
                Broadcast(PlayerEvent, null, new[] { World.Id(player) }, null);
                State(EnemyHidden.State.PlayerNotice);
            }
            return choice != SnatchChoice.None;
        }

        // Patch-level guard: native vision cannot target a roaming player or
        // clear the public Hidden target while an accepted take owns the enemy.
        internal bool NativeVision()
        {
            // Returning true lets the native vision code run unchanged.
            if (!Host || !Active) return true;
            if (_choice == SnatchChoice.Cart) return false;
            if (_choice == SnatchChoice.Player) return true;
            // Before the scan cooldown expires this also returns false; afterwards a scan that
            // starts a take returns false, and one that finds nothing returns true.
            return World.Now >= _nextScan && !TryChoose();
        }

        internal void BeginCart(PhysGrabObject cart, SnatchRoute route)
        {
            if (!Host || !Active || !RailgunPhysics.Movable(cart)
                || cart.GetComponent<PhysGrabCart>() == null) return;
            // BeginCart sets no _choice, _cartId, _stage or _until; those are assigned only when
            // OnEvent accepts the CartEvent broadcast below, with stage 0 and a 120 s budget.
            State(EnemyHidden.State.PlayerNotice);
            Broadcast(CartEvent, new[] { route.Destination }, new[] { RailgunPhysics.Id(cart), 0 },
                new[] { 120f });
            // These are assigned after the broadcast. OnEvent's ClearChoice for a new cart id sets
            // _route to null, so writing them earlier would be undone if that handler had already
            // run.
            _route = route;
            _corner = 1;
            _replans = 0;
            _bestApproach = float.PositiveInfinity;
            // Remaining is PositiveInfinity while _cart is still null, so the first measurement in
            // DriveCart always counts as progress.
            _bestRemaining = Remaining();
            _progressAt = World.Now;
            _snapshotAt = World.Now + 0.8;
        }

        protected override void Tick()
        {
            // Drives the aura on every peer from IsCloaked, so it hides outside the reveal windows
            // and stays visible during cart takes.
            if (_aura != null) _aura.Suppressed = IsCloaked;
            if (_choice == SnatchChoice.None) { TryChoose(); return; }
            if (_choice == SnatchChoice.Player)
            {
                // The player take ends when native code moves into release-wait or leave, which
                // happens after the teleport in NativePlayerMove. The next scan is then held off
                // for 2 s.
                if (_hidden.currentState == EnemyHidden.State.PlayerReleaseWait
                    || _hidden.currentState == EnemyHidden.State.Leave)
                {
                    ClearChoice();
                    _nextScan = World.Now + 2;
                }
                return;
            }
            // Clients can receive the CartEvent before the cart is resolvable by id, so the lookup
            // is retried on each tick.
            if (_cart == null) _cart = RailgunPhysics.Find(_cartId);
            if (_cart != null && _stage >= 1) CarryContacts();
            // The deadline and cart validity are checked on every peer. Only the host broadcasts a
            // release; a client simply clears its local copy.
            if (World.Now >= _until || (_cart != null && !RailgunPhysics.Movable(_cart)))
            {
                if (Host) FinishCart();
                else ClearChoice();
                return;
            }
            if (!Host) return;
            if (_cart == null) { FinishCart(); return; }
            if (_hidden.currentState == EnemyHidden.State.PlayerReleaseWait
                || _hidden.currentState == EnemyHidden.State.Leave)
            {
                FinishCart();
                return;
            }
            // Every 0.8 s the host republishes the stage and the remaining time. OnEvent rejects
            // events at least 2 s old, so a client that missed the first event still picks up the
            // take.
            if (World.Now >= _snapshotAt)
            {
                _snapshotAt = World.Now + 0.8;
                PublishCart(_stage);
            }
        }

        private void PublishCart(int stage)
        {
            // The remaining time is clamped at 0, and a 0 fails OnEvent's Values[0] > 0 check, so
            // clients ignore a snapshot sent exactly at the deadline.
            Broadcast(CartEvent, new[] { _destination }, new[] { _cartId, stage },
                new[] { (float)Math.Max(0, _until - World.Now) });
        }

        internal bool NativeCartState()
        {
            // Returning true hands the frame to native code. Inside the guard this returns false
            // unless the guard sets Faulted.
            if (_choice != SnatchChoice.Cart || !Host || Faulted) return true;
            Guard("cart approach and carry", delegate
            {
                if (!Active || _cart == null || !RailgunPhysics.Movable(_cart)) { FinishCart(); return; }
                // The public target is cleared on every call so native player logic cannot pick up
                // a player during the cart take.
                Native.HiddenTarget.SetValue(_hidden, null);
                PhysGrabCart cart = _cart.GetComponent<PhysGrabCart>();
                if (_hidden.currentState == EnemyHidden.State.PlayerGoTo)
                {
                    float distance = Vector3.Distance(Body, SnatcherRoute.Grip(cart));
                    // Progress has to beat the best approach by more than 0.2 m to reset the stall
                    // clock; 6 s without that ends the take.
                    if (distance < _bestApproach - 0.2f)
                    {
                        _bestApproach = distance;
                        _progressAt = World.Now;
                    }
                    else if (World.Now - _progressAt > 6)
                    {
                        FinishCart();
                        return;
                    }
                    Vector3 destination;
                    if (!RailgunPhysics.Approach(Body, _cart, out destination))
                    {
                        FinishCart();
                        return;
                    }
                    Navigate(destination, 5.4f);
                    // Pickup begins within 1.8 m of the grip, but the pickup stage only aborts
                    // beyond 2.6 m, so small jitter around the threshold does not cancel it.
                    if (Vector3.Distance(Body, SnatcherRoute.Grip(cart)) <= 1.8f
                        && RailgunPhysics.Clear(Body, SnatcherRoute.Grip(cart), Root, _cart, null, null))
                    {
                        // Stage 1 is published so clients start their pickup timer and collision
                        // suppression. After 1 s the host advances to stage 2.
                        _pickupAt = World.Now + 1;
                        PublishCart(1);
                        State(EnemyHidden.State.PlayerPickup);
                        _navigation.ResetPath();
                    }
                    return;
                }
                if (_hidden.currentState == EnemyHidden.State.PlayerPickup)
                {
                    if (Vector3.Distance(Body, SnatcherRoute.Grip(cart)) > 2.6f
                        || !RailgunPhysics.Clear(Body, SnatcherRoute.Grip(cart), Root, _cart, null, null))
                    {
                        FinishCart();
                        return;
                    }
                    // The path is reset on every frame of the pickup so the body stays in place
                    // while the pickup timer runs.
                    _navigation.ResetPath();
                    if (World.Now >= _pickupAt)
                    {
                        PublishCart(2);
                        State(EnemyHidden.State.PlayerMove);
                        // Restarts the stall clock so DriveCart measures stall time from the start
                        // of the pull.
                        _progressAt = World.Now;
                    }
                    return;
                }
                if (_hidden.currentState == EnemyHidden.State.PlayerMove)
                {
                    DriveCart();
                    return;
                }
                if (_hidden.currentState == EnemyHidden.State.PlayerRelease) FinishCart();
            });
            return Faulted;
        }

        private void Navigate(Vector3 destination, float speed)
        {
            _navigation.SetDestination(destination);
            // Sets the NavMesh destination and overrides both the agent speed and the rigidbody
            // follow speed, so the body moves at the requested pace.
            _navigation.OverrideAgent(speed, 10, 0.25f);
            _body.OverrideFollowPosition(0.2f, speed);
        }

        private float Remaining()
        {
            if (_cart == null || _route == null) return float.PositiveInfinity;
            // The start is clamped to the last corner, so a corner index past the end still
            // measures to the final point. For corners A, B, C, D with _corner 2, the result is
            // dist(cart, C) + dist(C, D).
            int start = Math.Min(_corner, _route.Corners.Length - 1);
            float total = Vector3.Distance(_cart.transform.position, _route.Corners[start]);
            for (int i = start + 1; i < _route.Corners.Length; i++)
                total += Vector3.Distance(_route.Corners[i - 1], _route.Corners[i]);
            return total;
        }

        private void DriveCart()
        {
            if (_cart == null) return;
            if (_route == null)
            {
                // Builds a route from the cart's current position when none is set.
                _route = SnatcherRoute.Path(_cart.transform.position, _destination, Root, _cart, 0);
                _corner = 1;
                if (_route == null) { FinishCart(); return; }
            }
            Vector3 actual = _cart.transform.position;
            NavMeshHit hit;
            // The cart position is snapped onto the NavMesh within 2 m; a cart that is off the
            // mesh ends the take.
            if (!NavMesh.SamplePosition(actual, out hit, 2, NavMesh.AllAreas)) { FinishCart(); return; }
            actual = hit.position;
            // Skips each corner already within 0.8 m, but never past the final corner.
            while (_corner < _route.Corners.Length - 1
                && Vector3.Distance(actual, _route.Corners[_corner]) < 0.8f) _corner++;
            if (Vector3.Distance(actual, _destination) < 0.85f) { FinishCart(); return; }
            float remaining = Remaining();
            // The stall rule is: remaining distance must drop by more than 0.2 m within 4.5 s. The
            // first stall re-routes from the cart's current spot (_replans becomes 1); a second
            // stall makes it 2 and ends the take.
            if (remaining < _bestRemaining - 0.2f)
            {
                _bestRemaining = remaining;
                _progressAt = World.Now;
            }
            else if (World.Now - _progressAt > 4.5)
            {
                if (++_replans > 1) { FinishCart(); return; }
                _route = SnatcherRoute.Path(actual, _destination, Root, _cart, 0);
                _corner = 1;
                _progressAt = World.Now;
                if (_route == null) { FinishCart(); return; }
                _bestRemaining = Remaining();
            }
            // The steering target is a point at most 1.7 m ahead of the cart toward the current
            // corner, kept horizontal. The enemy walks there and FixedUpdate pulls the cart after
            // it.
            Vector3 side = _route.Corners[_corner] - actual;
            side.y = 0;
            NavMeshHit target;
            if (!NavMesh.SamplePosition(actual + side.normalized * Mathf.Min(1.7f, side.magnitude),
                out target, 0.8f, NavMesh.AllAreas)) { FinishCart(); return; }
            // When the body is more than 3.2 m from the cart, it slows to 0.5 instead of
            // PullSpeed.
            Navigate(target.position, Vector3.Distance(Body, actual) > 3.2f ? 0.5f : PullSpeed);
        }

        private void FixedUpdate()
        {
            // Force is only applied by the host during stage 2 of a live cart take on a movable
            // cart.
            if (!Host || !CartLive || _stage != 2 || _cart == null
                || !RailgunPhysics.Movable(_cart)) return;
            Guard("physical cart pull", delegate
            {
                // Collision suppression is reapplied on every physics step of the pull.
                CarryContacts();
                Vector3 point = SnatcherRoute.Grip(_cart.GetComponent<PhysGrabCart>());
                // Horizontal offset from the grip to the body. A gap over 5 m ends the take; one
                // under 0.2 m (0.04 squared) or a blocked line applies no force for this step.
                Vector3 offset = Vector3.ProjectOnPlane(Body - point, Vector3.up);
                if (offset.magnitude > 5) { FinishCart(); return; }
                if (offset.sqrMagnitude < 0.04f
                    || !RailgunPhysics.Clear(Body, point, Root, _cart, null, null)) return;
                NavMeshHit hit;
                if (!NavMesh.SamplePosition(_cart.transform.position, out hit, 1.5f,
                    NavMesh.AllAreas)) { FinishCart(); return; }
                // Checks that the first 0.55 m of the cart's way toward the body, from its NavMesh
                // point, is clear before pushing.
                Vector3 endpoint = hit.position
                    + offset.normalized * Mathf.Min(offset.magnitude, 0.55f);
                if (!SnatcherRoute.ClearSegment(hit.position, endpoint, Root, _cart)) return;
                // This is a velocity-matching force. For a cart at rest 2.2 m behind the body, the
                // target speed is 3.6 × clamp01(2.2 / 1.1) = 3.6, and 3.6 × 45 = 162, under the
                // 185 cap. At 0.55 m it halves to 81, and cart velocity already along the offset
                // reduces it further.
                Vector3 force = Vector3.ClampMagnitude((offset.normalized * PullSpeed
                    * Mathf.Clamp01(offset.magnitude / 1.1f)
                    - Vector3.ProjectOnPlane(_cart.rb.linearVelocity, Vector3.up)) * 45, PullForce);
                // Applied at the grip point rather than the centre of mass, so the cart can turn
                // as it is pulled.
                _cart.rb.AddForceAtPosition(force, point, ForceMode.Force);
            });
        }

        internal bool NativeRotation()
        {
            // Only the notice and go-to states are overridden; every other state keeps the native
            // rotation.
            if (!CartLive || _cart == null
                || _hidden.currentState != EnemyHidden.State.PlayerNotice && _hidden.currentState != EnemyHidden.State.PlayerGoTo)
                return true;
            Vector3 toward = SnatcherRoute.Grip(_cart.GetComponent<PhysGrabCart>()) - transform.position;
            toward.y = 0;
            // When the grip is almost straight above or below (under 0.1 m horizontally), the
            // stored rotation is left unchanged, since LookRotation needs a non-zero direction.
            if (toward.sqrMagnitude > 0.01f)
                Native.HiddenRotation.SetValue(_hidden, Quaternion.LookRotation(toward));
            Quaternion target = (Quaternion)Native.HiddenRotation.GetValue(_hidden);
            // The spring smooths the turn toward the stored rotation on every call, not only on
            // calls that update it.
            transform.rotation = SemiFunc.SpringQuaternionGet(_hidden.rotationSpring, target);
            return false;
        }

        internal bool NativePlayerMove()
        {
            // During a cart take the native move state is driven by the cart logic instead.
            if (_choice == SnatchChoice.Cart) return NativeCartState();
            if (!Host || !Active || _teleported) return true;
            Guard("damage-free player teleport", delegate
            {
                PlayerAvatar target = Native.Read<PlayerAvatar>(Native.HiddenTarget, _hidden);
                // A dead or missing target returns before the flag is set, so native movement runs
                // and a later call can try again.
                if (!DeathlightRoute.Living(target)) return;
                // The flag is set before the point search, so a take whose search fails still
                // counts as used: this call returns false, and later calls hand control back to
                // native code.
                _teleported = true;
                Vector3 point;
                string partner;
                bool beside = BesideEnemy(target.transform.position, out point, out partner);
                if (!beside && !FusionShared.TryGetSafeRandomPoint(target.transform.position, out point)) return;
                if (beside)
                {
                    BesideDrops++;
                    // The drop distance is rounded to whole metres, so a 37.4 m drop appears as
                    // "37 m away".
                    LastDrop = "beside " + partner + " " + Vector3.Distance(target.transform.position, point).ToString("F0") + " m away";
                }
                else LastDrop = "random safe point";
                // All peers apply the effects and damage of the teleport in OnEvent; the second id
                // flags whether the drop point is beside another enemy.
                Broadcast(TeleportEvent, new[] { point }, new[] { World.Id(target), beside ? 1 : 0 }, null);
                // Entering release-wait is what makes Tick end the player take.
                State(EnemyHidden.State.PlayerReleaseWait);
                PlayerTeleportHelper.Trigger(target, point, 0, -1);
                if (beside && EnemyDirector.instance != null)
                    EnemyDirector.instance.SetInvestigate(point, DropAlert, false);
            });
            return Faulted || !_teleported;
        }

        private bool BesideEnemy(Vector3 from, out Vector3 point, out string partner)
        {
            point = from; partner = "";
            EnemyDirector director = EnemyDirector.instance;
            if (director == null) return false;
            int ground = UnityEngine.LayerMask.GetMask("Default");
            // Considers at most six randomly ordered living enemies whose centre is at least 12 m
            // (144 squared) from the player.
            foreach (Enemy enemy in director.enemiesSpawned.Where(delegate(EnemyParent p) { return DeathlightRoute.EnemyAlive(p, Root); })
                .Select(delegate(EnemyParent p) { return p.GetComponentInChildren<Enemy>(); })
                .Where(delegate(Enemy e) { return e != null && e.CenterTransform != null && (e.CenterTransform.position - from).sqrMagnitude >= 144; })
                .OrderBy(delegate(Enemy e) { return UnityEngine.Random.value; }).Take(6))
            {
                Vector3 center = enemy.CenterTransform.position;
                for (int i = 0; i < 8; i++)
                {
                    // Eight tries per enemy, each at a random direction and a radius between
                    // DropNear and DropOut (2.5–4 m) around the enemy's centre.
                    Vector2 side = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(DropNear, DropOut);
                    NavMeshHit hit;
                    RaycastHit ray;
                    // A try is rejected if it cannot be snapped to the NavMesh within 1.5 m, lies
                    // more than 2.5 m above or below the enemy's centre, or has no Default-layer
                    // ground within 3 m below a point 0.5 m above it.
                    if (!NavMesh.SamplePosition(center + new Vector3(side.x, 0, side.y), out hit, 1.5f, NavMesh.AllAreas)
                        || Mathf.Abs(hit.position.y - center.y) > DropNear
                        || !Physics.Raycast(hit.position + Vector3.up * .5f, Vector3.down, out ray, 3, ground,
                            QueryTriggerInteraction.Ignore)) continue;
                    // The player is placed 0.6 m above the ground the ray hit.
                    point = ray.point + Vector3.up * 0.6f;
                    EnemyParent owner = enemy.GetComponentInParent<EnemyParent>();
                    partner = (owner != null ? owner.enemyName : null) ?? enemy.name;
                    return true;
                }
            }
            return false;
        }

        private void FinishCart()
        {
            // FinishCart clears no local state itself. Cleanup happens on every peer when OnEvent
            // handles the ReleaseEvent.
            if (!Host) return;
            Broadcast(ReleaseEvent, null, null, null);
            // Stun and despawn are left alone so that ending a take does not override them.
            if (Active && _hidden.currentState != EnemyHidden.State.Stun
                && _hidden.currentState != EnemyHidden.State.Despawn)
                State(EnemyHidden.State.Leave);
            _nextScan = World.Now + 2;
        }

        private void ClearChoice()
        {
            // Restores each pair's original ignore flag instead of re-enabling collisions, so
            // pairs that were already ignored before the take stay ignored.
            foreach ((Collider a, Collider b, bool original) in _contacts)
                if (a != null && b != null) Physics.IgnoreCollision(a, b, original);
            _contacts.Clear();
            Snatcher owner;
            // The claim is removed only when this instance owns it, so it cannot erase a claim
            // another Snatcher has since taken.
            if (_cartId != 0 && Claims.TryGetValue(_cartId, out owner) && owner == this)
                Claims.Remove(_cartId);
            _choice = SnatchChoice.None;
            _cart = null;
            _cartId = 0;
            _route = null;
            _stage = 0;
            _teleported = false;
        }

        // Claimed cart wheels would otherwise hit the enemy's invisible collider
        // and launch it. Remember each original pair so release restores it exactly.
        private void CarryContacts()
        {
            if (_cart == null) return;
            // Pairs are collected only once per take, so the recorded original flags come from
            // before any suppression. For example, 3 enemy colliders and 4 cart colliders give 12
            // pairs.
            if (_contacts.Count == 0)
            {
                Collider[] owners = Root.GetComponentsInChildren<Collider>()
                    .Where(delegate(Collider c) { return !c.isTrigger; }).ToArray();
                Collider[] carts = _cart.GetComponentsInChildren<Collider>()
                    .Where(delegate(Collider c) { return !c.isTrigger
                        && c.attachedRigidbody == _cart.rb; }).ToArray();
                foreach (Collider a in owners)
                    foreach (Collider b in carts)
                        _contacts.Add((a, b, Physics.GetIgnoreCollision(a, b)));
            }
            foreach ((Collider a, Collider b, bool original) in _contacts)
                if (a != null && b != null) Physics.IgnoreCollision(a, b, true);
        }

        protected override void OnEvent(in MutationEvent e)
        {
            if (e.Kind == ReleaseEvent) { ClearChoice(); return; }
            if (!Active) return;
            // A cart event is accepted only with exactly one point, one value and two ids: a
            // non-zero cart id and a stage from 0 to 2. Its time budget must be in (0, 120] s, and
            // it must be under 2 s old and younger than that budget.
            if (e.Kind == CartEvent && e.Ids.Length == 2 && e.Points.Length == 1
                && e.Values.Length == 1 && e.Ids[0] != 0 && e.Ids[1] >= 0 && e.Ids[1] <= 2
                && e.Values[0] > 0 && e.Values[0] <= 120 && e.Age < 2 && e.Age < e.Values[0])
            {
                // Progress tracking resets only when the cart id changes, so the periodic
                // snapshots for the same cart keep the current corner and stall state.
                if (_cartId != e.Ids[0])
                {
                    ClearChoice();
                    _cartId = e.Ids[0];
                    _corner = 1;
                    _replans = 0;
                    _bestRemaining = _bestApproach = float.PositiveInfinity;
                    _progressAt = World.Now;
                }
                _choice = SnatchChoice.Cart;
                _cart = RailgunPhysics.Find(_cartId);
                if (_cart != null && _cart.GetComponent<PhysGrabCart>() == null)
                {
                    ClearChoice();
                    return;
                }
                if (e.Ids[1] == 1 && _stage != 1)
                    _pickupAt = World.Now + Mathf.Max(0, 1 - e.Age);
                _stage = e.Ids[1];
                _destination = e.Points[0];
                // The deadline is also corrected by age: a budget of 37.2 s received 0.5 s late
                // expires 36.7 s from now.
                _until = World.Now + e.Values[0] - Mathf.Max(0, e.Age);
                if (_stage >= 1) CarryContacts();
                // The claim is overwritten unconditionally, so the last accepted event decides
                // which Snatcher owns the cart.
                Claims[_cartId] = this;
                Native.HiddenTarget.SetValue(_hidden, null);
            }
            else if (e.Kind == PlayerEvent && e.Ids.Length == 1 && e.Age < 2
                && DeathlightRoute.Living(World.Player(e.Ids[0])))
            {
                // Clearing first drops any cart state and claim before the take switches to a
                // player.
                ClearChoice();
                _choice = SnatchChoice.Player;
            }
            else if (e.Kind == TeleportEvent && e.Ids.Length >= 1 && e.Ids.Length <= 2 && e.Points.Length == 1
                && e.Age < 2)
            {
                PlayerAvatar player = World.Player(e.Ids[0]);
                if (!DeathlightRoute.Living(player)) return;
                // These effects run for every peer's copy of the player; the damage, grab release
                // and tumble below only run on the player's own machine.
                player.FallDamageResetSet(2);
                player.FlashlightFlicker(DropNear);
                _revealUntil = World.Now + 1.8;
                SnatchHits++;
                if (World.IsLocal(player))
                {
                    // Damage is applied only when the event is under 1 s old; events 1–2 s old
                    // still apply the release and tumble.
                    if (e.Age < 1) World.Hurt(player, SnatchDamage, Enemy);
                    PhysGrabObject held = Native.Read<PhysGrabObject>(Native.GrabberObject, player.physGrabber);
                    if (held != null)
                    {
                        // Uses -1 as the object id when the held object has no PhotonView.
                        int id = held.GetComponent<PhotonView>()?.ViewID ?? -1;
                        if (SemiFunc.IsMultiplayer()) player.physGrabber.OverrideGrabRelease(id, 0.5f);
                        else player.physGrabber.ReleaseObject(id, 0.5f);
                    }
                    PlayerTumble tumble = Native.Read<PlayerTumble>(Native.AvatarTumble, player);
                    if (tumble != null) { tumble.TumbleRequest(true, false); tumble.TumbleOverrideTime(0.85f); }
                }
            }
            else if (e.Kind == BlinkEvent && e.Points.Length == 2 && e.Age < 1.2f)
            {
                BlinkCount++;
                _revealUntil = World.Now + 1.4;
                // Both ends of the blink get a smoke effect, started from the event's timestamp.
                Spawn<GravekeeperSmokeVisual>("shadow slip exit").Begin(e.Points[0], e.Time);
                Spawn<GravekeeperSmokeVisual>("shadow slip entry").Begin(e.Points[1], e.Time);
                // Flickers the flashlights of players within 6.5 m of the exit point only, not the
                // entry point.
                foreach (PlayerAvatar nearby in World.Players)
                    if (DeathlightRoute.Living(nearby)
                        && Vector3.Distance(nearby.transform.position, e.Points[0]) < 6.5f)
                        nearby.FlashlightFlicker(DropNear);
            }
            else if (e.Kind == GrabJoltEvent && e.Points.Length == 1 && e.Age < 1f)
            {
                GrabBreaks++;
                _revealUntil = World.Now + 1.6;
                Spawn<GravekeeperSmokeVisual>("grab breakaway jolt").Begin(e.Points[0], e.Time);
                foreach (PlayerAvatar player in World.Players)
                {
                    if (!DeathlightRoute.Living(player) || Vector3.Distance(player.transform.position,
                        e.Points[0]) > 4.2f) continue;
                    player.FlashlightFlicker(3f);
                    if (!World.IsLocal(player)) continue;
                    World.Hurt(player, GrabJoltDamage, Enemy);
                    PlayerTumble tumble = Native.Read<PlayerTumble>(Native.AvatarTumble, player);
                    Rigidbody body = tumble != null ? Native.Read<Rigidbody>(Native.TumbleBody, tumble) : null;
                    Vector3 away = StatuesAmbush.Flat(player.transform.position - e.Points[0]).normalized;
                    // A player standing almost on the jolt point is pushed along the enemy's
                    // forward direction instead.
                    if (away.sqrMagnitude < 0.05f) away = transform.forward;
                    if (tumble != null && body != null)
                    {
                        tumble.TumbleRequest(true, false);
                        tumble.TumbleOverrideTime(0.75f);
                        // The push is 4.8 horizontally plus 2 upward, multiplied by the tumble
                        // body's mass.
                        tumble.TumbleForce((away * 4.8f + Vector3.up * 2f) * body.mass);
                    }
                }
            }
        }

        private bool CanCounter
        {
            get
            {
                // Counters are refused while faulted, disabled, dead, stunned, or while the Hidden
                // is spawning or despawning.
                if (Faulted || !isActiveAndEnabled || Dead || Enemy == null || Enemy.IsStunned()
                    || _hidden == null) return false;
                EnemyHidden.State state = _hidden.currentState;
                return state != EnemyHidden.State.Spawn
                    && state != EnemyHidden.State.Despawn;
            }
        }

        internal void OnHurtCounterBlink()
        {
            if (!Host || !CanCounter) return;
            // The reveal window starts even when the blink itself is still on cooldown.
            _revealUntil = World.Now + 1.8;
            TryShadowBlink();
        }

        internal void OnGrabbedBreakaway()
        {
            if (!Host || !CanCounter || World.Now < _grabBreakReady) return;
            // The 6.5 s cooldown is started before the effects, so repeated grab events during it
            // do nothing.
            _grabBreakReady = World.Now + 6.5;
            Native.TriggerGrabReleaseShake(_body);
            // Grabbing of the enemy's body is disabled for 1.4 s, and the jolt event lets every
            // peer apply the knockback.
            _bodyPhys?.OverrideGrabDisable(1.4f);
            Broadcast(GrabJoltEvent, new[] { Body }, null, null);
            TryShadowBlink();
        }

        internal bool TryShadowBlink()
        {
            if (!Host || !CanCounter || World.Now < _blinkReady) return false;
            Vector3 oldPos = Body;
            // Blinks away from the nearest living player. With no player alive, the reference
            // point is 1 m ahead, so the blink goes backward.
            PlayerAvatar target = World.Players.Where(DeathlightRoute.Living)
                .OrderBy(delegate(PlayerAvatar p)
                { return (p.transform.position - oldPos).sqrMagnitude; }).FirstOrDefault();
            Vector3 destination = target != null ? target.transform.position
                : oldPos + transform.forward;
            Vector3 away = StatuesAmbush.Flat(oldPos - destination).normalized;
            if (away.sqrMagnitude < .05f) away = -transform.forward;
            Vector3 best = Vector3.zero;
            float bestScore = float.NegativeInfinity;
            for (int i = 0; i < 8; i++)
            {
                // The eight candidates fan out at -147, -105, -63, -21, 21, 63, 105 and 147
                // degrees around the away direction, each 5.5–8.5 m out.
                float spread = (i - 3.5f) * 42f;
                float distance = UnityEngine.Random.Range(5.5f, Nearby);
                NavMeshHit hit;
                if (!NavMesh.SamplePosition(oldPos + Quaternion.AngleAxis(spread, Vector3.up)
                    * away * distance, out hit, 1.8f, NavMesh.AllAreas)) continue;
                bool exposed = target != null
                    && World.Blocked(World.Chest(target), hit.position + Vector3.up * .9f, Root);
                float playerDistance = target != null
                    ? Vector3.Distance(hit.position, destination) : 8f;
                // A candidate that World.Blocked reports as blocked from the target's chest gains
                // 25, which outweighs the distance term (1.5 per metre, capped at 14 m, so at most
                // 21). A blocked spot 10 m away scores 40, while an unblocked one 14 m away scores
                // 21. On ties the earlier candidate stays.
                float score = (exposed ? 25f : 0f) + Mathf.Min(playerDistance, 14f) * 1.5f;
                if (score <= bestScore) continue;
                bestScore = score;
                best = hit.position;
            }
            // Vector3.zero marks that no candidate could be snapped to the NavMesh.
            if (best == Vector3.zero) return false;
            _blinkReady = World.Now + 5.5;
            Health?.OverrideDamageResistance(0.6f, 0.75f);
            // The enemy is teleported and its agent warped to the same point, so the body and the
            // navigation agent stay together.
            Enemy.EnemyTeleported(best);
            _navigation.Warp(best, true);
            Broadcast(BlinkEvent, new[] { oldPos, best }, null, null);
            return true;
        }

        private void OnDestroy()
        {
            // The aura is un-suppressed so it is left in its normal state after this component is
            // destroyed.
            if (_aura != null) _aura.Suppressed = false;
        }

        protected override void Interrupted()
        {
            // The choice is read before ClearChoice resets it.
            bool cart = _choice == SnatchChoice.Cart;
            ClearChoice();
            _nextScan = World.Now + 2;
            // Only the host broadcasts a release, and only for cart takes. The Hidden is sent to
            // Leave only if it is still in one of the take's states, so stun and other states are
            // preserved.
            if (Host && cart)
            {
                Broadcast(ReleaseEvent, null, null, null);
                if (!Dead && Enemy != null && !Enemy.IsStunned()
                    && (_hidden.currentState == EnemyHidden.State.PlayerNotice
                        || _hidden.currentState == EnemyHidden.State.PlayerGoTo
                        || _hidden.currentState == EnemyHidden.State.PlayerPickup
                        || _hidden.currentState == EnemyHidden.State.PlayerMove
                        || _hidden.currentState == EnemyHidden.State.PlayerRelease))
                    State(EnemyHidden.State.Leave);
            }
        }
    }
}

/*
 * A fake player that copies one player's look is run as a physics body on the host, and other
 * peers only replay a received pose. Initialize must run first: it builds the body, the capsule,
 * the damage trigger and the beam. The host's FixedUpdate passes each physics step to the owner's
 * Drive. Decide picks a state and a destination, and SetGoal and Plan turn that destination into
 * NavMesh corners that Drive follows with forces while it also pulls any carried prop. On every
 * peer, LateUpdate calls the owner's Visual, which feeds Visual here, and disposes the body once
 * the owner, its fog or the copied player is gone. Decide and Drive share _corners, _corner,
 * Carried, _cart and _destination.
 */
using System;
using System.Linq;
using Lorrato.MutantEnemies.Core;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

namespace Lorrato.MutantEnemies.Mutations;

// The Necromancer's counterfeit: a fake player that wears another player's appearance. The host
// simulates it: it gathers loot towards a cart, reveals itself to a nearby player who is alone or
// busy looking away, then stalks and strikes. A client receives a compact pose/state and only
// interpolates it. Removal (death, field end) destroys its body and releases any carried prop.
internal sealed class NecromancerMimic : MonoBehaviour
{
    /// <summary>
    /// _owner made this fake, _appearance is the player whose look it wears, _victim is the player
    /// picked when it reveals itself, and _wanted is a prop it is walking to but does not yet hold.
    /// </summary>
    private Necromancer _owner; private PlayerAvatar _appearance, _victim; private PhysGrabObject _wanted;
    /// <summary>
    /// The cart currently picked by the brain. When Decide picks a different cart, _cartShell is
    /// rebuilt.
    /// </summary>
    private PhysGrabCart _cart;
    private CapsuleCollider _capsule;
    /// <summary>
    /// The hit trigger. When it breaks, its Broken callback asks the owner to remove this fake by
    /// Id.
    /// </summary>
    private MergedEnemyMod.ReworkTarget _damage;
    /// <summary>
    /// _remotePosition and _remoteForward hold the last received pose, which clients blend towards
    /// in Visual. A zero _secondaryLiftTarget means there is no lift target.
    /// </summary>
    private Vector3 _destination, _remotePosition, _remoteForward, _secondaryLiftTarget;
    /// <summary>
    /// These are the corners of the last complete plan. If _corner equals their count, the current
    /// leg is finished.
    /// </summary>
    private Vector3[] _corners = Array.Empty<Vector3>();
    private int _corner;
    private int _receivedLootId;
    /// <summary>
    /// All of these are World.Now times in seconds.
    /// </summary>
    private double _born, _nextDecision, _nextPlan, _tellUntil, _nextHit, _deliveredUntil, _stepAt, _wantedUntil, _carryUntil;
    private bool _disposed, _revealed;
    private MimicState _visualState;
    private double _strikeVisualUntil;
    private LineRenderer _beam;
    /// <summary>
    /// The longest time a prop may be held, in seconds. A grab at time 100 is forced to drop after
    /// 115.
    /// </summary>
    internal const float CarryLimit = 15f;
    private Collider _lastBlockerCollider;
    private float _lastBlockerDistance;
    private bool _lastBlockerClosedHinge;
    private Collider _lastContactCollider;
    private PhysGrabObject _lastContactProp;
    private Rigidbody _lastContactBody;
    private Vector3 _lastContactPoint, _lastContactNormal;
    private float _lastContactSeparation;
    /// <summary>
    /// A zero _stalledSince means the body is not stalled. _nextTurn limits how often the cart
    /// approach can be rotated, and _jammedSince times a prop that sits still in the cart.
    /// </summary>
    private double _stalledSince, _nextTurn, _jammedSince;
    /// <summary>
    /// The horizontal direction, away from the cart point, in which the body stands while loading.
    /// Zero means it is worked out from the current position.
    /// </summary>
    private Vector3 _approach;
    private bool _cartContact;
    private Collider[] _cartShell = Array.Empty<Collider>();
    /// <summary>
    /// The height from the carried prop's centre down to its lowest solid collider bound, clamped
    /// to 0.08 to 0.9 m.
    /// </summary>
    private float _cargoBottom = 0.15f;
    /// <summary>
    /// Every instance shares this buffer for capsule casts. When a cast fills it, ClearStep counts
    /// the step as blocked.
    /// </summary>
    private static readonly RaycastHit[] Obstacles = new RaycastHit[32];
    internal int Id { get; private set; }
    internal bool Revival { get; private set; }
    internal int AppearanceId { get; private set; }
    internal MimicState State { get; private set; }

    internal void ClearWanted() => _wanted = null;

    internal float Speed { get; private set; }
    internal bool Crouched { get; private set; }
    internal PhysGrabObject Carried { get; private set; }
    internal PhysGrabObject Wanted => _wanted;
    internal Vector3 Destination => _destination;
    internal Vector3 HandPoint => Hand;
    // The current navigation corner. Null between legs.
    internal Vector3? NextCornerPoint => _corner >= 0 && _corner < _corners.Length ? _corners[_corner] : null;

    /// <summary>
    /// The id of the carried prop comes first, then the id of the door the brain is working, then
    /// the id received over the network. 0 means nothing is held.
    /// </summary>
    internal int LootId
    {
        get
        {
            if (Carried != null) return Heartbreak.ObjectId(Carried);
            return Bot.ActiveDoor != null ? Heartbreak.ObjectId(Bot.ActiveDoor) : _receivedLootId;
        }
    }
    /// <summary>
    /// Returns 0 when there is no victim.
    /// </summary>
    internal int VictimId => _victim == null ? 0 : World.Id(_victim);

    internal MimicAvatar Model { get; private set; }
    internal Rigidbody Body { get; private set; }
    internal MimicBotBrain Bot { get; } = new MimicBotBrain();
    private readonly NavMeshPath _navPath = new NavMeshPath();

    /// <summary>
    /// Body and _capsule are created here, so Drive, Visual and Receive need this call to have run.
    /// The host's body is dynamic. On a client the body is kinematic, so Drive returns at once and
    /// only Visual moves it.
    /// </summary>
    internal void Initialize(Necromancer owner, int id, PlayerAvatar appearance, bool revival, double time)
    {
        _owner = owner; Id = id; _appearance = appearance; AppearanceId = World.Id(appearance); Revival = revival; _born = time;
        _remotePosition = transform.position; _remoteForward = transform.forward;
        gameObject.layer = LayerMask.NameToLayer("PhysGrabObject");
        Body = gameObject.AddComponent<Rigidbody>();
        Body.mass = 8f;
        Body.useGravity = true; Body.constraints = RigidbodyConstraints.FreezeRotation; Body.interpolation = RigidbodyInterpolation.Interpolate;
        Body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        Body.isKinematic = !World.Host;
        _capsule = gameObject.AddComponent<CapsuleCollider>();
        // The capsule is 1.45 m tall, with its centre at half its height so its bottom sits at the
        // transform origin. Drive shrinks it to 0.85 m when crouched and keeps the same rule.
        _capsule.radius = 0.24f; _capsule.height = 1.45f; _capsule.center = Vector3.up * 0.725f;
        // The counterfeit does not collide with the solid colliders of its own Necromancer.
        var sibling = owner.GetComponentInParent<EnemyParent>();
        if (sibling != null) foreach (var collider in sibling.GetComponentsInChildren<Collider>(true)) if (collider != null && !collider.isTrigger) Physics.IgnoreCollision(_capsule, collider, true);
        Model = new MimicAvatar(appearance, transform);
        // Hits are taken by a separate trigger box on the PhysGrabObject layer, not by the solid
        // capsule.
        var targetObject = new GameObject("Counterfeit damage target") { layer = LayerMask.NameToLayer("PhysGrabObject") };
        targetObject.transform.SetParent(transform, false);
        var targetCollider = targetObject.AddComponent<BoxCollider>();
        targetCollider.center = Vector3.up * 0.75f; targetCollider.size = new Vector3(0.65f, 1.5f, 0.65f); targetCollider.isTrigger = true;
        _damage = targetObject.AddComponent<MergedEnemyMod.ReworkTarget>();
        // Thirty hit points. OnCollisionEnter passes impacts from thrown props to this target.
        _damage.Hitbox = targetCollider; _damage.HitPoints = 30; _damage.Broken = () => owner.RemoveFake(id);
        // The grab beam borrows the material of the appearance's own right-arm grab beam.
        var beamSource = Native.Read<PlayerAvatarVisuals>(Native.AvatarVisuals, appearance)?.GetComponentInChildren<PlayerAvatarRightArm>(true)?.physGrabBeam?.lineRenderer?.sharedMaterial;
        if (beamSource != null)
        {
            var beamObject = new GameObject("Native counterfeit grab beam"); beamObject.transform.SetParent(transform, false);
            _beam = beamObject.AddComponent<LineRenderer>(); _beam.sharedMaterial = beamSource; _beam.positionCount = 2;
            // The beam stays off until Visual has an aim point. If no material was found, _beam
            // stays null and Visual only poses the arm.
            _beam.startWidth = _beam.endWidth = 0.025f; _beam.enabled = false;
        }
    }

    private void FixedUpdate()
    {
        // Movement runs only on the host and only while the owner's fog is live.
        if (_disposed || _owner == null || !_owner.FogLive || !World.Host) return;
        _owner.Drive(this);
    }
    private void LateUpdate() { if (!_disposed) { if (_owner == null || !_owner.FogLive || _appearance == null) Dispose(); else _owner.Visual(this); } }

    /// <summary>
    /// This is the host-side state machine. The checks run in order: a missing appearance, the 28 m
    /// leash around the owner's centre, the 65 s lifetime, the 0.2 s throttle, the revealed branch,
    /// the search for a player to reveal to, picking a cart, carrying, waiting, fetching, picking
    /// loot, and finally scouting.
    /// </summary>
    internal void Decide()
    {
        if (!World.Host || _disposed) return;
        if (_appearance == null) { _owner.RemoveFake(Id); return; }
        // The leash check runs before the throttle, so each call sets the goal again. SetGoal's
        // own 0.75 s guard limits how often a path is calculated.
        if (Vector3.Distance(transform.position, _owner.Center) > 28f) { Drop(); State = MimicState.Blend; SetGoal(_owner.Center); return; }
        // A counterfeit expires after a fixed lifetime.
        if (World.Now - _born > 65d) { _owner.RemoveFake(Id); return; }
        if (World.Now < _nextDecision) return;
        _nextDecision = World.Now + 0.20;
        var players = World.Players.Where(World.Alive).ToArray();
        // With no living players, any cargo is dropped and the state is kept.
        if (players.Length == 0) { Drop(); return; }
        if (_revealed)
        {
            // If the victim has died, the nearest living player becomes the new victim.
            if (!World.Alive(_victim)) _victim = players.OrderBy(p => (p.transform.position - transform.position).sqrMagnitude).First();
            // Reach is measured from the victim's chest to a point 0.8 m above the counterfeit's
            // feet.
            float reach = Vector3.Distance(World.Chest(_victim), transform.position + Vector3.up * 0.8f);
            // Tell is a 0.65 s windup. When it ends, a strike happens only if the victim is still
            // within 1.5 m and the line is clear. Either way the state moves to Attack with a 1.4
            // s wait before the next hit.
            if (State == MimicState.Tell)
            {
                if (World.Now >= _tellUntil)
                {
                    if (reach < 1.5f && !Covered(transform.position + Vector3.up, World.Chest(_victim))) _owner.Strike(this, _victim);
                    _nextHit = World.Now + 1.4; State = MimicState.Attack;
                }
                return;
            }
            // While revealed, every state except Tell becomes Stalk, so Attack lasts only until
            // the next decision.
            State = MimicState.Stalk;
            SetGoal(_victim.transform.position);
            if (reach < 1.5f && World.Now >= _nextHit && !Covered(transform.position + Vector3.up, World.Chest(_victim)))
            {
                // Clearing the corners stops any walking during the windup, and Drive also does
                // not walk in Tell.
                State = MimicState.Tell; _tellUntil = World.Now + 0.65; _corners = Array.Empty<Vector3>();
            }
            return;
        }
        // Reveal to the nearest player in reach who is alone, or busy holding something while
        // looking away - or to anyone in reach once the counterfeit is old enough.
        foreach (var player in players.OrderBy(p => (p.transform.position - transform.position).sqrMagnitude))
        {
            float distance = Vector3.Distance(player.transform.position, transform.position);
            // A player is alone when no other living player is within 7 m (49 is 7 squared) with a
            // clear chest-to-chest line.
            bool alone = !players.Any(other => other != player && (other.transform.position - player.transform.position).sqrMagnitude < 49f && !Covered(World.Chest(other), World.Chest(player)));
            var grabber = Native.Read<PhysGrabber>(Native.AvatarGrabber, player);
            bool busy = grabber != null && Native.Read<PhysGrabObject>(Native.GrabberObject, grabber) != null;
            var visuals = Native.Read<PlayerAvatarVisuals>(Native.AvatarVisuals, player);
            Vector3 look = visuals != null && visuals.headLookAtTransform != null ? visuals.headLookAtTransform.forward : player.transform.forward;
            // The dot product compares the player's look direction with the direction from the
            // player's chest to the counterfeit. Facing straight away gives -1 and counts; facing
            // sideways gives 0 and does not.
            bool lookingAway = Vector3.Dot(look.normalized, (transform.position - World.Chest(player)).normalized) < -0.15f;
            // The counterfeit must be older than 2 s, within 5 m and in clear line. Because &&
            // binds tighter than ||, the second line reads as: alone, or (busy and looking away),
            // or older than 18 s.
            if (World.Now - _born > 2d && distance < 5f && !Covered(transform.position + Vector3.up, World.Chest(player))
                && (alone || busy && lookingAway || World.Now - _born > 18d))
            {
                // Revealing drops any cargo and cancels the brain's survey.
                Drop();
                Bot.Survey.Cancel();
                _victim = player; _revealed = true;
                State = MimicState.Stalk; SetGoal(player.transform.position);
                return;
            }
        }
        // Only an unrevealed counterfeit reaches the loot logic below.
        Bot.Observe(_owner, this, _owner.SceneIndex, World.Now);
        PhysGrabCart cart = Bot.FindBestCart(_owner, transform.position, _owner.SceneIndex);
        // Rebuild the cart's shell colliders only when a different cart is selected.
        if (_cart != cart)
        {
            _cart = cart;
            var cartPhysGrab = _cart != null ? _cart.GetComponent<PhysGrabObject>() : null;
            // The shell is made of the cart's solid colliders whose nearest PhysGrabObject is the
            // cart itself, which leaves out props riding in it. CartLoadHeight reads it.
            _cartShell = _cart == null ? Array.Empty<Collider>() : _cart.GetComponentsInChildren<Collider>().Where(c => !c.isTrigger && c.GetComponentInParent<PhysGrabObject>() == cartPhysGrab).ToArray();
        }
        Bot.ResolveSink(_owner, transform.position, _cart, _owner.SceneIndex);
        if (Carried != null)
        {
            // A forced drop happens when the prop is disabled, grabbed by a player, marked dead,
            // or past its carry deadline.
            if (!Carried.isActiveAndEnabled || Carried.grabbed || Native.Get(Native.PhysObjectDead, Carried, false) || World.Now > _carryUntil)
            {
                Bot.NoteInvoluntaryDrop(Carried.GetInstanceID(), World.Now);
                Drop();
                State = MimicState.Blend;
            }
            else if (_cart != null)
            {
                // Walk to the cart, turning aside when stalled against it, and load the carried prop.
                State = MimicState.Carry;
                Vector3 point = CartPoint;
                // This applies when the body has been stalled for over 1 s against a prop, is
                // still outside loading reach, and the turn wait is over. The approach turns 90
                // degrees, and Id parity sets the side, so even and odd ids turn opposite ways.
                // Replanning is then forced.
                if (Stalled && _cartContact && !LoadingReach && World.Now > _nextTurn)
                {
                    Vector3 away = _approach != Vector3.zero ? _approach : Vector3.ProjectOnPlane(transform.position - point, Vector3.up).normalized;
                    _approach = Quaternion.Euler(0f, Id % 2 == 0 ? 90f : -90f, 0f) * away; _nextTurn = World.Now + 3d; Turns++; _nextPlan = 0;
                    _cartContact = false; _stalledSince = 0;
                }
                var approach = _approach != Vector3.zero ? _approach : Vector3.ProjectOnPlane(transform.position - point, Vector3.up).normalized;
                // The stand point is 1.1 m out from the cart point along the approach direction.
                var target = point + approach * 1.1f;
                SetGoal(target);
                // Loading is checked only within reach and with a clear line from the prop to a
                // point 0.35 m above the cart point.
                if (LoadingReach && !Covered(Carried.centerPoint, point + Vector3.up * 0.35f))
                {
                    var rail = Vector3.ProjectOnPlane(Carried.centerPoint - point, Vector3.up);
                    // At the rail means the prop is within 0.25 m of the cart point horizontally
                    // (0.0625 is 0.25 squared) and moving under 0.5 m/s horizontally.
                    bool atRail = rail.sqrMagnitude < 0.0625f
                        && Carried.rb != null && Vector3.ProjectOnPlane(Carried.rb.linearVelocity, Vector3.up).sqrMagnitude < 0.25f;
                    bool cartObserved = Native.Get(Native.ObjectInCart, Carried.GetComponent<PhysGrabObjectImpactDetector>(), false);
                    bool settled = Carried.rb != null && Carried.rb.linearVelocity.sqrMagnitude < 0.36f;
                    // The jam timer starts when the cart reports the prop inside, the prop moves
                    // under 0.6 m/s and it is within 0.6 m horizontally. It resets otherwise, and
                    // after 1 s the prop counts as jammed.
                    _jammedSince = cartObserved && settled && rail.sqrMagnitude < 0.36f
                        ? (_jammedSince > 0d ? _jammedSince : World.Now) : 0d;
                    bool jammed = _jammedSince > 0d && World.Now - _jammedSince > 1d;
                    // Delivery counts when the prop is jammed, or when it is at the rail and
                    // either the cart reports it or it is within 0.12 m of the load height.
                    if (jammed || atRail && (cartObserved || Carried.centerPoint.y >= CartLoadHeight - 0.12f))
                    {
                        // Delivered (or stuck in the cart): release it and leave this loot alone for a while.
                        Bot.BlockedLoot.Block(Carried.GetInstanceID(), World.Now, 30d);
                        Drop();
                        State = MimicState.Wait;
                        // For the next 1.5 s, the Wait check further down stops any new choice,
                        // and loot selection skips this prop for 30 s.
                        _deliveredUntil = World.Now + 1.5;
                    }
                }
                return;
            }
            else
            {
                State = MimicState.Carry;
                // No cart: the brain picks where to carry the prop and when to hand it off.
                bool carryHandoffDue;
                // The lift target returned here becomes the prop's follow point in Drive whenever
                // no cart is picked.
                Vector3 scoutTarget = Bot.ResolveSecondaryCarryGoal(_owner, this, players, World.Now, out carryHandoffDue, out _secondaryLiftTarget, _cargoBottom);
                SetGoal(scoutTarget);
                if (carryHandoffDue) { Drop(); State = MimicState.Wait; _deliveredUntil = World.Now + 1.2; }
                return;
            }
        }
        // After a delivery or a handoff, nothing new is chosen until _deliveredUntil.
        if (State == MimicState.Wait && World.Now < _deliveredUntil) return;
        if (_wanted != null)
        {
            // The wanted prop is abandoned if it is disabled, grabbed, reported carried by the
            // owner, past its 10 s fetch window, in a cart or in an extraction room. Only a
            // timeout blocks it, and then for 14 s.
            if (!_wanted.isActiveAndEnabled || _wanted.grabbed || _owner.IsCarried(_wanted) || World.Now > _wantedUntil || Native.Get(Native.ObjectInCart, _wanted.GetComponent<PhysGrabObjectImpactDetector>(), false) || Native.Get(Native.RoomInExtraction, _wanted.GetComponent<RoomVolumeCheck>(), false))
            {
                if (_wanted != null && World.Now > _wantedUntil) Bot.BlockedLoot.Block(_wanted.GetInstanceID(), World.Now, 14d);
                _wanted = null;
            }
            else
            {
                Bot.Survey.Cancel();
                SetGoal(_wanted.centerPoint);
                // The grab happens when the hand is within 1.35 m and the line is clear. Carried
                // is set before Collide(true) because Collide does nothing while Carried is null.
                if (Vector3.Distance(Hand, _wanted.centerPoint) < 1.35f && !Covered(Hand, _wanted.centerPoint))
                {
                    Carried = _wanted; Collide(true); _wanted = null;
                    State = MimicState.Carry; _corners = Array.Empty<Vector3>(); _carryUntil = World.Now + CarryLimit;
                    _approach = Vector3.zero; _cartContact = false; _jammedSince = 0; _secondaryLiftTarget = Hand;
                    Bot.NoteGrabbed(Carried, transform.position, transform.forward, World.Now);
                    var solid = Carried.GetComponentsInChildren<Collider>().Where(c => c.enabled && !c.isTrigger).ToArray();
                    // If the prop's centre is at y 1.0 and its lowest solid bound at 0.7,
                    // _cargoBottom is 0.3. With no solid colliders it is 0.15.
                    _cargoBottom = solid.Length == 0 ? 0.15f : Mathf.Clamp(Carried.centerPoint.y - solid.Min(c => c.bounds.min.y), 0.08f, 0.9f);
                }
                return;
            }
        }
        // Loot is sought only after the first 0.45 s of life.
        if (World.Now - _born > 0.45)
        {
            PhysGrabObject selected = Bot.SelectBestLoot(
                _owner,
                this,
                MeasurePlanLength,
                World.Now);
            // The fake commits to a prop only when a path to it can be planned. It then has 10 s
            // to reach it.
            if (selected != null && Plan(selected.centerPoint))
            {
                Bot.Survey.Cancel();
                _wanted = selected;
                _wantedUntil = World.Now + 10d;
                State = MimicState.Fetch;
                return;
            }
        }
        State = MimicState.Blend;
        // When the scout goal is due, the path is cleared so the body stops. Otherwise it drifts
        // to the returned point.
        if (Bot.SelectScoutGoal(_owner, this, players, _cart, MeasurePlanLength, World.Now, out var drift, out bool due))
        {
            if (due) { _corners = Array.Empty<Vector3>(); _corner = 0; }
            else SetGoal(drift);
        }
    }

    /// <summary>
    /// The hand is 0.65 m ahead of the body, 1 m up when standing or 0.65 m up when crouched.
    /// </summary>
    private Vector3 Hand => transform.position + Vector3.up * (Crouched ? 0.65f : 1f) + transform.forward * 0.65f;
    private Vector3 CartPoint
    {
        get
        {
            // The cart's inside transform, or a point above the cart when it has none.
            var point = Native.Read<Transform>(Native.CartInside, _cart); return point != null ? point.position : _cart != null ? _cart.transform.position + Vector3.up * 0.6f : Hand;
        }
    }
    /// <summary>
    /// The horizontal distance to the cart point must be under 2.2 m, or under 3 m once stalled. So
    /// a body stuck at 2.5 m gets into reach after 1 s of stalling.
    /// </summary>
    private bool LoadingReach
    {
        get
        {
            if (_cart == null) return false;
            var rail = Vector3.ProjectOnPlane(CartPoint - transform.position, Vector3.up);
            return rail.magnitude < (Stalled ? 3f : 2.2f);
        }
    }
    /// <summary>
    /// This is 0 when no cart is picked.
    /// </summary>
    internal float LoadTop => _cart == null ? 0f : CartLoadHeight;
    internal Vector3 LastTarget { get; private set; }
    // Cart height plus its own live shell and the carried prop's pivot-to-underside offset.
    private float CartLoadHeight
    {
        get
        {
            // If the cart point is at y 1.0 and the shell top at 1.6, with _cargoBottom 0.3, the
            // result is 1.6 + 0.3 + 0.12 = 2.02.
            float height = CartPoint.y + 0.45f;
            foreach (var collider in _cartShell)
                if (collider != null && collider.enabled) height = Mathf.Max(height, collider.bounds.max.y);
            return height + _cargoBottom + 0.12f;
        }
    }

    /// <summary>
    /// Replanning is skipped when the last plan is under 0.75 s old, the new destination is within
    /// about 0.89 m (0.8 is a squared distance), and corners remain. A failed plan leaves no
    /// corners, so the next call plans again at once.
    /// </summary>
    private void SetGoal(Vector3 destination)
    {
        if (World.Now < _nextPlan && (_destination - destination).sqrMagnitude < 0.8f && _corners.Length != 0) return;
        _nextPlan = World.Now + 0.75;
        _destination = destination; Plan(destination);
    }

    // Samples a NavMesh floor point for the target, preferring one from which the target is not blocked.
    private static bool SampleFloor(Vector3 target, float radius, out Vector3 floor)
    {
        floor = Vector3.zero;
        // With no NavMesh point within radius, the sample fails.
        if (!NavMesh.SamplePosition(target, out var hit, radius, NavMesh.AllAreas)) return false;
        // From 0.9 m above the floor point, the line runs to the target, with the target's height
        // clamped to 0.35 to 1.45 m above that floor.
        if (!World.Blocked(hit.position + Vector3.up * 0.9f, new Vector3(target.x, Mathf.Clamp(target.y, hit.position.y + 0.35f, hit.position.y + 1.45f), target.z), null))
        {
            floor = hit.position;
            return true;
        }
        // If that line is blocked, eight points 0.95 m around the target are tried at 45 degree
        // steps. Each must lie within 1.1 m in height of the first sample.
        for (int i = 0; i < 8; i++)
        {
            Vector3 offset = Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward * 0.95f;
            if (NavMesh.SamplePosition(target + offset, out var near, 1.2f, NavMesh.AllAreas) && Mathf.Abs(near.position.y - hit.position.y) <= 1.1f
                && !World.Blocked(near.position + Vector3.up * 0.9f, new Vector3(target.x, Mathf.Clamp(target.y, near.position.y + 0.35f, near.position.y + 1.45f), target.z), null))
            {
                floor = near.position;
                return true;
            }
        }
        // If every candidate is blocked, the first sample is still returned, so this fails only
        // when no NavMesh lies near.
        floor = hit.position;
        return true;
    }

    /// <summary>
    /// This checks a path the same way Plan does but leaves _corners alone. It returns the summed
    /// length between corners, or -1 when there is no complete path. It does reuse _navPath.
    /// </summary>
    private float MeasurePlanLength(Vector3 destination)
    {
        if (!NavMesh.SamplePosition(transform.position, out var start, 2f, NavMesh.AllAreas) || !SampleFloor(destination, 2.2f, out var end) || !NavMesh.CalculatePath(start.position, end, NavMesh.AllAreas, _navPath) || _navPath.status != NavMeshPathStatus.PathComplete) return -1f;
        var corners = _navPath.corners;
        if (corners.Length == 0) return -1f;
        float length = 0f;
        for (int i = 1; i < corners.Length; i++) length += Vector3.Distance(corners[i - 1], corners[i]);
        return length;
    }

    /// <summary>
    /// The start must lie within 2 m of the NavMesh and the path must be complete. Walking begins
    /// at corner 1, because corner 0 is the start point, and the brain's cursor is reset to the
    /// same index.
    /// </summary>
    private bool Plan(Vector3 destination)
    {
        if (!NavMesh.SamplePosition(transform.position, out var start, 2f, NavMesh.AllAreas) || !SampleFloor(destination, 2.2f, out var end) || !NavMesh.CalculatePath(start.position, end, NavMesh.AllAreas, _navPath) || _navPath.status != NavMeshPathStatus.PathComplete)
        { _corners = Array.Empty<Vector3>(); _corner = 0; Bot.Cursor.Reset(0); return false; }
        _corners = _navPath.corners;
        _corner = _corners.Length > 1 ? 1 : 0;
        Bot.Cursor.Reset(_corner);
        return _corners.Length != 0;
    }
    /// <summary>
    /// The cast capsule runs from 0.28 m up to 0.24 m below the head top, with radius 0.21. The
    /// first hit that blocks ends the check and is recorded in the _lastBlocker fields.
    /// </summary>
    private bool ClearStep(Vector3 direction, float reach, bool crouchedPose = false)
    {
        float headTop = crouchedPose ? 0.85f : 1.45f;
        int hitCount = Physics.CapsuleCastNonAlloc(transform.position + Vector3.up * 0.28f, transform.position + Vector3.up * (headTop - 0.24f), 0.21f, direction, Obstacles, reach, Layers.DefaultPropsHingeEnemy, QueryTriggerInteraction.Ignore);
        if (hitCount == Obstacles.Length) return false;
        for (int hit = 0; hit < hitCount; hit++)
        {
            var step = Obstacles[hit];
            // Hits on its own children, hits at or past reach, and hits within 0.03 m are ignored.
            if (step.transform.IsChildOf(transform) || step.distance >= reach || step.distance <= 0.03f) continue;
            if (Carried != null && step.collider.GetComponentInParent<PhysGrabObject>() == Carried) continue;
            var enemy = step.collider.GetComponentInParent<EnemyParent>();
            // Any enemy blocks except the one whose hierarchy holds the owner. Any counterfeit
            // blocks.
            bool nativeEnemy = enemy != null && _owner != null && !_owner.transform.IsChildOf(enemy.transform); bool sibling = step.collider.GetComponentInParent<NecromancerMimic>() != null;
            // A steep Default-layer hit is a wall unless it is a low ledge with standable floor
            // just ahead and room above it.
            bool wall = false;
            if (step.collider.gameObject.layer == LayerMask.NameToLayer("Default") && step.normal.y < 0.6f)
            {
                // A ledge means three things: the hit is no more than 0.3 m above the feet; a ray
                // cast down from 1.1 m up and 0.55 m ahead finds floor with normal y over 0.55
                // that is no higher than 0.35 m above the feet; and there is no Default geometry
                // in the space above.
                bool ledge = step.point.y <= transform.position.y + 0.3f
                    && Physics.Raycast(transform.position + direction * 0.55f + Vector3.up * 1.1f, Vector3.down, out var floor, 1.35f, Layers.Default, QueryTriggerInteraction.Ignore)
                    && floor.normal.y > 0.55f && floor.point.y <= transform.position.y + 0.35f
                    && !Physics.CheckCapsule(transform.position + Vector3.up * 0.62f, transform.position + Vector3.up * (headTop - 0.1f), 0.19f, Layers.Default, QueryTriggerInteraction.Ignore);
                wall = !ledge;
            }
            var hinge = step.collider.GetComponentInParent<PhysGrabHinge>();
            if (hinge != null)
            {
                // Closed doors block; an open leaf only blocks when it is right in front.
                if (!MimicBotBrain.IsDoorPassable(hinge)) { _lastBlockerCollider = step.collider; _lastBlockerDistance = step.distance; _lastBlockerClosedHinge = true; return false; }
                // An open door leaf counts only when it is within 0.22 m.
                if (step.distance > 0.22f) continue;
            }
            var ahead = step.collider.GetComponentInParent<PhysGrabObject>();
            // A steep hit on another prop blocks unless it is light and movable or part of the chosen cart.
            bool vertical = hinge == null && ahead != null && ahead != Carried && step.normal.y < 0.6f && (_cart == null || ahead.GetComponentInParent<PhysGrabCart>() != _cart) && (ahead.rb == null || ahead.rb.isKinematic || ahead.rb.mass >= 10f);
            if (nativeEnemy || sibling || wall || vertical) { _lastBlockerCollider = step.collider; _lastBlockerDistance = step.distance; _lastBlockerClosedHinge = false; return false; }
        }
        return true;
    }

    /// <summary>
    /// Each host physics step runs these in order: door physics, then corner following with
    /// crouching, doors, hops and detours, then a straight walk to the cart, stuck recovery, the
    /// velocity force, stall tracking, and last the carried prop.
    /// </summary>
    internal void Drive()
    {
        if (!World.Host || Body.isKinematic || _disposed) return;
        // An active door interaction takes over every ordinary movement input.
        if (Bot.TickDoorPhysics(this, World.Now, out var doorMove, out var doorFace))
        {
            var planarVelocity = Vector3.ProjectOnPlane(Body.linearVelocity, Vector3.up);
            LastDesired = doorMove;
            Body.MoveRotation(Quaternion.RotateTowards(Body.rotation, Quaternion.LookRotation(doorFace), 260f * Time.fixedDeltaTime));
            // The acceleration is (desired minus current planar velocity) times 7, capped at 25.
            // Starting from rest toward 2 m/s gives 14.
            Body.AddForce(Vector3.ClampMagnitude((doorMove - planarVelocity) * 7f, 25f), ForceMode.Acceleration);
            Speed = planarVelocity.magnitude;
            return;
        }
        var move = Vector3.zero;
        var destination = _destination;
        // Tell and Wait do not walk the path.
        if (State != MimicState.Tell && State != MimicState.Wait && _corner < _corners.Length)
        {
            // Corners the body has reached are skipped. Every corner after the first must also lie
            // within 1.1 m in height.
            _corner = Bot.Cursor.Advance(_corners.Length, i =>
            {
                var delta = _corners[i] - transform.position; var dir = i > 0 ? _corners[i] - _corners[i - 1] : Vector3.zero;
                return MimicWaypointCursor.ReachedCorner(delta.x, delta.z, dir.x, dir.z, i == 0)
                    && (i == 0 || Mathf.Abs(delta.y) < 1.1f);
            });
            var offset = _corners[_corner] - transform.position;
            // Being within 0.3 m horizontally and 0.6 m vertically of the last corner finishes the
            // leg.
            if (_corner == _corners.Length - 1 && new Vector2(offset.x, offset.z).magnitude < 0.3f && Mathf.Abs(offset.y) < 0.6f) _corner = _corners.Length;
            if (_corner < _corners.Length)
            {
                destination = _corners[_corner];
                var toTarget = destination - transform.position;
                var planarToTarget = Vector3.ProjectOnPlane(toTarget, Vector3.up);
                // The body crouches when there is a ceiling within about 1.05 m above a point 0.45
                // m up.
                bool headroom = Physics.SphereCast(transform.position + Vector3.up * 0.45f, 0.21f, Vector3.up, out var ceiling, 1.05f, Layers.Default, QueryTriggerInteraction.Ignore);
                if (planarToTarget.sqrMagnitude > 0.02f)
                {
                    var direction = planarToTarget.normalized;
                    float reach = Mathf.Min(0.6f, planarToTarget.magnitude);
                    bool tallBlocked = !ClearStep(direction, reach);
                    // A crouched route is tried only while nothing is carried.
                    bool crouchedRoute = tallBlocked && !headroom && Carried == null && ClearStep(direction, reach, true);
                    Crouched = headroom || crouchedRoute;
                    _capsule.height = Crouched ? 0.85f : 1.45f;
                    _capsule.center = Vector3.up * (_capsule.height * 0.5f);
                    bool blocked = Crouched ? !ClearStep(direction, reach, true) : tallBlocked;
                    // When a door is engaged, replanning is pulled to within 0.3 s.
                    if (blocked && Carried == null && Bot.TryEngageBlockingDoor(this, direction, World.Now)) _nextPlan = Math.Min(_nextPlan, World.Now + 0.3);
                    else
                    {
                        // A hop needs the brain's consent and ground within 0.32 m below the feet.
                        // It adds 4.8 m/s upward.
                        if (blocked && Bot.TryLowStepHop(transform.position, direction, Crouched, Carried, World.Now) && Physics.Raycast(transform.position + Vector3.up * 0.12f, Vector3.down, 0.32f, Layers.Default, QueryTriggerInteraction.Ignore))
                        {
                            Body.AddForce(Vector3.up * 4.8f, ForceMode.VelocityChange);
                            blocked = false;
                        }
                        // The detour is checked with ClearStep in the current pose.
                        bool steered = blocked && Bot.TrySteerDetour(transform.position, direction, (dir, r) => ClearStep(dir, r, Crouched), World.Now, out direction);
                        if (!blocked || steered)
                        {
                            float availableSpeed = Bot.ChooseMoveSpeed(Crouched, steered, _revealed, Carried, transform.position, destination, _destination, transform.forward, Time.fixedDeltaTime);
                            move = direction * availableSpeed;
                        }
                        else _nextPlan = Math.Min(_nextPlan, World.Now + 0.25);
                        Body.MoveRotation(Quaternion.RotateTowards(Body.rotation, Quaternion.LookRotation(direction), 260f * Time.fixedDeltaTime));
                    }
                }
                else
                {
                    Crouched = headroom; _capsule.height = Crouched ? 0.85f : 1.45f; _capsule.center = Vector3.up * (_capsule.height * 0.5f);
                }
                // A small upward push helps the body climb low steps while it is grounded.
                if (toTarget.y > 0.12f && toTarget.y < 0.6f && Physics.Raycast(transform.position + Vector3.up * 0.1f, Vector3.down, 0.3f, Layers.Default, QueryTriggerInteraction.Ignore))
                    Body.AddForce(Vector3.up * Mathf.Clamp(toTarget.y * 25f - Body.linearVelocity.y * 5f, 0f, 16f), ForceMode.Acceleration);
            }
        }
        // When the path is done but the cart is still over 1.3 m away, the body walks straight at
        // 1.2 m/s if 0.45 m ahead is clear.
        if (move == Vector3.zero && State == MimicState.Carry && Carried != null && _cart != null && _corner >= _corners.Length)
        {
            var rail = Vector3.ProjectOnPlane(CartPoint - transform.position, Vector3.up);
            if (rail.magnitude > 1.3f)
            {
                var direction = rail.normalized;
                if (ClearStep(direction, 0.45f, Crouched)) move = direction * 1.2f;
                Body.MoveRotation(Quaternion.RotateTowards(Body.rotation, Quaternion.LookRotation(direction), 240f * Time.fixedDeltaTime));
            }
        }
        // Stuck recovery is skipped while carrying within loading reach of a cart. A recovery move
        // replaces move and forces a replan.
        if (State != MimicState.Carry || _cart == null || !LoadingReach)
            if (Bot.UpdateStuckRecovery(this, move, destination, _destination, World.Now, out var recovery)) { move = recovery; _nextPlan = 0; if (move.sqrMagnitude > 0.01f) Body.MoveRotation(Quaternion.RotateTowards(Body.rotation, Quaternion.LookRotation(move.normalized), 260f * Time.fixedDeltaTime)); }
        var velocity = Vector3.ProjectOnPlane(Body.linearVelocity, Vector3.up);
        LastDesired = move;
        // The body counts as stalled when it asks for over 0.5 m/s but moves under 0.1 m/s. Any
        // other step resets the timer and clears cart contact.
        if (move.sqrMagnitude > 0.25f && velocity.sqrMagnitude < 0.01f) { if (_stalledSince <= 0d) _stalledSince = World.Now; } else { _stalledSince = 0; _cartContact = false; }
        Body.AddForce(Vector3.ClampMagnitude((move - velocity) * 7f, 25f), ForceMode.Acceleration);
        Speed = velocity.magnitude;
        if (Carried == null) return;
        // The prop is dropped if a player grabs it, it has no body or a kinematic one, it is over
        // 2.9 m from the hand, or the line to it is blocked.
        if (Carried.grabbed || Carried.rb == null || Carried.rb.isKinematic || Vector3.Distance(Carried.centerPoint, Hand) > 2.9f || Covered(Hand, Carried.centerPoint))
        {
            Bot.NoteInvoluntaryDrop(Carried.GetInstanceID(), World.Now);
            Drop();
            return;
        }
        // The carried prop follows a target: a shelf pull point, the cart mouth, the lift target, or the hand.
        var target = Hand;
        if (Bot.TryGetShelfPullTarget(Hand, out var windowAnchor, World.Now))
        {
            target = windowAnchor;
        }
        else if (_cart != null && LoadingReach)
        {
            // Lift the prop above the rim first, then move it over the cart mouth.
            float mouthY = CartLoadHeight;
            // If the prop is over 0.25 m from the mouth horizontally and more than 0.08 m below
            // mouth height, it rises in place. Otherwise it moves over the cart point. Either way
            // the target height is the mouth height.
            target = Vector3.ProjectOnPlane(Carried.centerPoint - CartPoint, Vector3.up).sqrMagnitude > 0.0625f && Carried.centerPoint.y < mouthY - 0.08f ? Carried.centerPoint : CartPoint;
            target.y = mouthY;
        }
        else if (_cart == null && _secondaryLiftTarget != Vector3.zero)
        {
            target = _secondaryLiftTarget;
        }
        LastTarget = target;
        // A blocked line from the prop to its target drops it.
        if (Covered(Carried.centerPoint, target)) { Drop(); return; }
        Carried.OverrideZeroGravity(0.1f);
        // The follow acceleration is scaled by 5 and capped at 18.
        var follow = SemiFunc.PhysFollowPosition(Carried.centerPoint, target, Carried.rb.linearVelocity, 5f) * 5f;
        Carried.rb.AddForce(Vector3.ClampMagnitude(follow, 18f), ForceMode.Acceleration);
    }

    /// <summary>
    /// Every line check in this class goes through this wrapper with a null third argument.
    /// </summary>
    private static bool Covered(Vector3 from, Vector3 to) => Heartbreak.Covered(from, to, null);

    /// <summary>
    /// A state id outside MimicState is ignored. Pose and loot id are stored on every peer, but the
    /// host ignores the rest. _revealed holds for Stalk and every state after it in enum order.
    /// </summary>
    internal void Receive(Vector3 position, Vector3 forward, int state, int loot, int victim, float speed, bool crouched)
    {
        if (!Enum.IsDefined(typeof(MimicState), state)) return;
        _remotePosition = position; _remoteForward = forward; _receivedLootId = loot;
        if (World.Host) return;
        State = (MimicState)state; Speed = speed; Crouched = crouched; _victim = World.Player(victim); _revealed = State >= MimicState.Stalk;
    }

    // Walk/crouch/carry/look and the grab beam from the actual transform, physics and state.
    internal void Visual()
    {
        if (!World.Host)
        {
            // At 60 fps the blend factor is 18/60 = 0.3 per frame.
            transform.position = Vector3.Lerp(transform.position, _remotePosition, Mathf.Clamp01(Time.deltaTime * 18f));
            if (_remoteForward.sqrMagnitude > 0.01f) transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(_remoteForward), Mathf.Clamp01(Time.deltaTime * 18f));
        }
        // The cargo shown is the carried prop, else the active door, else in multiplayer the prop
        // found from the received view id.
        var heldCargo = Carried ?? (Bot.ActiveDoor != null ? Bot.ActiveDoor : SemiFunc.IsMultiplayer() && _receivedLootId != 0 ? PhotonView.Find(_receivedLootId)?.GetComponent<PhysGrabObject>() : null);
        Model.Pose(Speed > 0.15f, LootId != 0, Crouched, _revealed, World.Host ? Body.linearVelocity : transform.forward * Speed);
        Vector3 gaze = Bot.SelectGaze(this, heldCargo, _victim, World.Now);
        Model.Look(gaze);
        Model.Reveal(_revealed);
        // The tell sound plays once, on entering Tell.
        if (State == MimicState.Tell && _visualState != MimicState.Tell) NativeSounds.Play(NativeSounds.Variant("Necromancer-counterfeit-tell", () => _owner.Animation.soundDropkickTell, 0.8f, 0.55f), transform.position, 1f);
        // The root tilts 16 degrees during the strike cue and -12 during Tell, otherwise none,
        // eased over time.
        _visualState = State; Model.Root.transform.localRotation = Quaternion.Slerp(Model.Root.transform.localRotation, Quaternion.Euler(World.Now < _strikeVisualUntil ? 16f : State == MimicState.Tell ? -12f : 0f, 0f, 0f), Mathf.Clamp01(Time.deltaTime * 14f));
        // A revived counterfeit rises out of the ground over a short time.
        if (Revival && World.Now - _born < 0.8) Model.Root.transform.localPosition = Model.GroundOffset + Vector3.down * (0.8f - (float)(World.Now - _born));
        else Model.Root.transform.localPosition = Model.GroundOffset;
        if (Speed > 0.2f && World.Now >= _stepAt)
        {
            bool runCue = !Crouched && (_revealed || Speed > 2.75f);
            // Steps come every 0.65 s crouched, 0.28 s revealed, 0.31 s when running above 2.75
            // m/s, and 0.44 s otherwise.
            _stepAt = World.Now + (Crouched ? 0.65f : _revealed ? 0.28f : runCue ? 0.31f : 0.44f);
            _appearance.Footstep(Crouched ? Materials.SoundType.Light : Materials.SoundType.Medium, transform.position);
        }
        // The aim is, in order, the carried prop, the door aim point, or the shown cargo.
        Vector3? aim = Carried != null ? Carried.centerPoint : Bot.ActiveDoor != null ? Bot.DoorAimPoint : heldCargo != null ? heldCargo.centerPoint : null;
        if (_beam != null)
        {
            // With no aim, the arm reaches to the victim's chest during Tell or the strike window.
            Model.Arm(aim ?? (_victim != null && (State == MimicState.Tell || World.Now < _strikeVisualUntil) ? World.Chest(_victim) : null));
            _beam.enabled = aim != null;
            if (aim != null) { _beam.SetPosition(0, Model.HandPosition ?? Hand); _beam.SetPosition(1, aim.Value); }
        }
        else Model.Arm(aim);
    }

    internal void AttackCue()
    {
        // This opens a 0.22 s window that Visual uses to tilt the model and reach the arm.
        _strikeVisualUntil = World.Now + 0.22;
        NativeSounds.Play(NativeSounds.Variant("Necromancer-counterfeit-hit", () => _owner.Animation.soundAttackSwipe, 0.85f, 0.7f), transform.position, 1f);
    }

    private void OnCollisionEnter(Collision collision)
    {
        // Fast thrown props damage the counterfeit; its own cargo, enemies and players do not.
        if (!World.Host || _disposed || collision.rigidbody == null || collision.relativeVelocity.magnitude < 2.2f || collision.rigidbody.linearVelocity.sqrMagnitude < 12.25f || collision.collider.GetComponentInParent<PhysGrabObject>() == Carried || collision.collider.GetComponentInParent<PhysGrabObject>() == Bot.ActiveDoor || collision.collider.GetComponentInParent<EnemyParent>() != null || collision.collider.GetComponentInParent<PlayerAvatar>() != null) return;
        // The damage is ceil of the relative speed times 8, so 3 m/s deals 24.
        _damage.Hit(collision.collider.GetInstanceID(), Mathf.CeilToInt(collision.relativeVelocity.magnitude * 8f), 0.5f);
    }
    /// <summary>
    /// Returns an empty string if nothing has blocked a step.
    /// </summary>
    internal string LastBlocker
    {
        get => _lastBlockerCollider != null ? _lastBlockerClosedHinge
            ? $"closed hinge {_lastBlockerCollider.name} at {_lastBlockerDistance:0.00} m"
            : $"{_lastBlockerCollider.name} in {_lastBlockerCollider.transform.root.name} at {_lastBlockerDistance:0.00} m" : "";
    }
    internal string LastContact
    {
        get
        {
            // Returns an empty string if no contact has been recorded.
            if (_lastContactCollider == null) return "";
            var parent = _lastContactCollider.transform.parent;
            return $"{_lastContactCollider.name} under {parent?.name ?? "-"}/{parent?.parent?.name ?? "-"} in {_lastContactCollider.transform.root.name} ({LayerMask.LayerToName(_lastContactCollider.gameObject.layer)}); prop {_lastContactProp?.name ?? "-"}; rb {(_lastContactBody != null ? $"{_lastContactBody.mass:0.0} kg kinematic {_lastContactBody.isKinematic}" : "none")}; " + $"at {_lastContactPoint} normal {_lastContactNormal} separation {_lastContactSeparation:0.000}";
        }
    }

    /// <summary>
    /// Stalled means stalled for more than 1 s.
    /// </summary>
    private bool Stalled => _stalledSince > 0 && World.Now - _stalledSince > 1d;

    private void OnCollisionStay(Collision collision)
    {
        // Contacts count only while the desired move is over 0.5 m/s.
        if (!World.Host || _disposed || LastDesired.sqrMagnitude < 0.25f) return;
        for (int i = 0; i < collision.contactCount; i++)
            // Only non-floor contacts while driving are recorded.
            if (collision.GetContact(i).normal.y <= 0.6f)
            {
                var contacted = collision.collider.GetComponentInParent<PhysGrabObject>();
                if (contacted != null && (contacted == Carried || contacted == Bot.ActiveDoor)) continue;
                // While a cart is picked, touching any prop other than the cargo sets
                // _cartContact.
                if (_cart != null && contacted != null && contacted != Carried) _cartContact = true;
                var cartContact = collision.GetContact(i);
                _lastContactCollider = collision.collider;
                _lastContactProp = contacted;
                _lastContactBody = collision.rigidbody;
                _lastContactPoint = cartContact.point;
                _lastContactNormal = cartContact.normal;
                _lastContactSeparation = cartContact.separation;
                // Only the first qualifying contact of each collision is recorded.
                return;
            }
    }
    internal Vector3 LastDesired { get; private set; }
    /// <summary>
    /// Collisions with the prop are restored before Carried is cleared, because Collide needs
    /// Carried. The brain's transient carry state is reset too.
    /// </summary>
    private void Drop()
    {
        Collide(false); Carried = null; _wanted = null;
        _receivedLootId = 0;
        _secondaryLiftTarget = Vector3.zero;
        Bot.ResetTransientCarry();
    }
    private void Collide(bool ignore)
    {
        if (Carried == null) return;
        // This toggles collision between every solid collider of the counterfeit and every solid
        // collider of the prop. Triggers, such as the damage box, are skipped.
        foreach (var a in GetComponentsInChildren<Collider>()) foreach (var b in Carried.GetComponentsInChildren<Collider>())
            if (a != null && b != null && !a.isTrigger && !b.isTrigger) Physics.IgnoreCollision(a, b, ignore);
    }
    /// <summary>
    /// Counts the approach turns taken at the cart.
    /// </summary>
    internal int Turns { get; private set; }
    internal void Dispose()
    {
        // Repeat calls return here, so Dispose running again from OnDestroy does nothing.
        if (_disposed) return;
        _disposed = true;
        // Release any carried loot first, then disable before destruction.
        Drop();
        gameObject.SetActive(false);
        UnityEngine.Object.Destroy(gameObject);
    }
    private void OnDestroy() => Dispose();

}

/*
 * Adds a mirror to an EnemyShadow enemy. When the host sees the enemy's foot move into a new room,
 * it picks the doorway opposite the one it came through and broadcasts a gate, and every client
 * builds a LoomMirrorGate and a hidden LoomReflection for it. While the gate is open, the host
 * mirrors the enemy's hurt colliders across the gate plane and tests for players there. It
 * broadcasts hit events that each client applies only to its own player. It can also aim the enemy
 * at a player standing near its reflection. Per-player strike keys and a 0.45 second window keep a
 * native hit and a mirrored hit from the same swing from both landing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lorrato.MutantEnemies.Core;
using UnityEngine;
using UnityEngine.AI;

namespace Lorrato.MutantEnemies.Mutations;

/// <summary>
/// The high order runs this LateUpdate after scripts with lower orders, so the speed boost and the
/// reflection pose sit on top of what those scripts set that frame.
/// </summary>
[DefaultExecutionOrder(11_000)]
public sealed class Mirrorbound : Mutation
{
    /// <summary>
    /// Event kinds passed to Broadcast and matched again in OnEvent on every client.
    /// </summary>
    internal const int GateEvent = 1, ClearEvent = 2, HitEvent = 3, AimEvent = 4;
    /// <summary>
    /// OnEvent also uses this value as the smallest gate height it accepts.
    /// </summary>
    internal const float SpeedMultiplier = 1.5f;
    EnemyShadow _loom;
    readonly LoomRooms _rooms = new();
    RoomVolume _room;
    LoomMirrorGate _gate;
    LoomReflection _reflection;
    Vector3 _previousFoot;
    double _scanAt, _snapshotAt;
    /// <summary>
    /// Shared result buffer for Overlap; a query reports at most 64 colliders and each query
    /// overwrites the last one's results.
    /// </summary>
    readonly Collider[] _hits = new Collider[64];
    /// <summary>
    /// Host side: player id to the StrikeKey of the last mirrored hit broadcast, so one swing
    /// broadcasts at most one hit per player.
    /// </summary>
    readonly Dictionary<int, int> _hostStrikes = new();
    /// <summary>
    /// Local side: these three collections record, per local player, the last strike applied, when
    /// it landed, and whether it came through the mirror.
    /// </summary>
    readonly Dictionary<int, int> _localStrikes = new();
    readonly Dictionary<int, double> _localHitAt = new();
    readonly HashSet<int> _lastHitWasMirror = new();
    /// <summary>
    /// Pre-incremented before each new gate, so the first id is 1; OnEvent rejects ids of zero or
    /// less.
    /// </summary>
    int _generation;
    /// <summary>
    /// Starts far in the past so the 0.45 second clap window is closed until the first NativeClap.
    /// </summary>
    double _nativeClapAt = -100;
    /// <summary>
    /// Remembered by LateUpdate so RestoreSpeed can undo exactly the boost it applied.
    /// </summary>
    NavMeshAgent _boostedAgent;
    float _baseSpeed, _boostedSpeed;
    bool _mirrorDamage;
    /// <summary>
    /// Stuck fields of the native enemy saved when an aim begins and written back by EndAim.
    /// </summary>
    bool _aimLive, _previousStuck;
    Vector3 _previousStuckTarget;
    double _aimUntil, _nextMirrorAttack;

    public override string MutationName => "Mirrorbound";
    protected override Color? AuraColor => new Color32(82, 150, 147, 255);
    internal LoomMirrorGate Gate => _gate;
    internal LoomReflection Reflection => _reflection;
    internal RoomVolume Room => _room;
    internal LoomRooms Rooms => _rooms;
    internal EnemyShadow Controller => _loom;
    internal Transform OwnerRoot => Root;
    internal Vector3 Foot => transform.position;
    internal bool ReflectionLive => Active && _gate != null && _gate.Open && _reflection != null;
    /// <summary>
    /// Rounds the native slap time to milliseconds to identify one swing, for example 2.75 becomes
    /// 2750; a null value gives 0.
    /// </summary>
    internal int StrikeKey => (int)Math.Round((double)(Native.ShadowSlapTime?.GetValue(_loom) ?? 0d) * 1000d);

    protected override void Setup()
    {
        _loom = GetComponent<EnemyShadow>();
        _previousFoot = Foot;
        // Throws when the native enemy component or the slap time field can't be found, since the
        // mirror logic reads both every frame.
        if (_loom == null || Native.ShadowSlapTime == null) throw new InvalidOperationException("The native Loom API has changed.");
    }

    internal void NativeAction(Action action) => Guard("Loom mirror", action);

    protected override void Tick()
    {
        // Only the host tracks rooms and drives gates; clients learn of them through events.
        if (!Host) return;
        if (World.Now >= _scanAt)
        {
            _scanAt = World.Now + .12;
            // Portals are built once, on the first scan that finds none.
            if (_rooms.Portals.Count == 0) _rooms.Build();
            var current = _rooms.At(Foot, _room);
            if (current != _room)
            {
                var previous = _room;
                _room = current;
                // The foot position from the previous scan is the point before the crossing, which
                // Entry uses to work out which doorway was used.
                ChangeRoom(previous, current, _previousFoot);
            }
            _previousFoot = Foot;
        }
        // Re-sends the open gate every 0.8 seconds with its current age; clients that already hold
        // that generation ignore it in OnEvent.
        if (_gate != null && World.Now >= _snapshotAt) { _snapshotAt = World.Now + .8; PublishGate(); }
        SeekReflectedVictim();
    }

    void SeekReflectedVictim()
    {
        // Runs only while the native enemy is in its Attack state, no aim is running and the 4.2
        // second cooldown has passed.
        if (!ReflectionLive || _gate == null || _aimLive || World.Now < _nextMirrorAttack || _loom.currentState != EnemyShadow.State.Attack) return;
        var mirror = LoomMirrorMath.Point(transform.position, _gate.Center, _gate.Normal);
        PlayerAvatar victim = null;
        // Picks the player closest to the enemy's mirror point, measured flat, who is under 2.8
        // units away horizontally and within 2.5 vertically.
        float best = 2.8f;
        foreach (var player in World.Players)
        {
            if (!World.Alive(player) || Mathf.Abs(player.transform.position.y - mirror.y) > 2.5f) continue;
            var delta = player.transform.position - mirror; delta.y = 0;
            if (delta.magnitude >= best) continue;
            victim = player; best = delta.magnitude;
        }
        if (victim == null) return;
        _nextMirrorAttack = World.Now + 4.2;
        // The aim point is the victim's chest reflected back through the gate, so the enemy swings
        // at the mirror side of where the player stands.
        var target = LoomMirrorMath.Point(World.Chest(victim), _gate.Center, _gate.Normal);
        Native.ShadowTarget?.Invoke(_loom, new object[] { victim });
        Broadcast(AimEvent, new[] { target }, new[] { World.Id(victim) }, new[] { 2.2f });
        // Switching to Stuck after the AimEvent lets the stuck-attack fields set by BeginAim steer
        // the swing.
        Native.ShadowState?.Invoke(_loom, new object[] { EnemyShadow.State.Stuck });
    }

    void BeginAim(Vector3 point, float duration)
    {
        // Saves the native values only on the first aim, so an aim that restarts doesn't save its
        // own overrides.
        if (!_aimLive)
        {
            _previousStuck = Native.Get(Native.ShadowStuckAttacking, _loom, false);
            _previousStuckTarget = (Vector3?)Native.ShadowStuckTarget?.GetValue(_loom) ?? Vector3.zero;
        }
        _aimLive = true; _aimUntil = World.Now + duration;
        Native.ShadowStuckTarget?.SetValue(_loom, point);
        Native.ShadowStuckAttacking?.SetValue(_loom, true);
    }

    void EndAim()
    {
        if (!_aimLive) return;
        _aimLive = false;
        Native.ShadowStuckTarget?.SetValue(_loom, _previousStuckTarget);
        Native.ShadowStuckAttacking?.SetValue(_loom, _previousStuck);
    }

    /// <summary>
    /// Any change of room closes the old gate on every client first. A new gate needs a room with
    /// at least two portals and a valid opposite portal.
    /// </summary>
    internal void ChangeRoom(RoomVolume previous, RoomVolume current, Vector3 before)
    {
        ClearGate(); Broadcast(ClearEvent);
        if (current == null) return;
        var local = _rooms.For(current);
        if (local.Count < 2) return;
        var entry = LoomRooms.Entry(local, current, previous, before);
        var opposite = LoomMirrorMath.Opposite(local.Select(p => p.Floor).ToArray(), entry, Foot);
        if (opposite < 0) return;
        var selected = local[opposite];
        var generation = ++_generation;
        // Center is the floor point raised by half the height; for a 3 unit tall portal that is
        // 1.5 up. Depth is a fixed 0.16 and the starting age is 0.
        Broadcast(GateEvent, new[] { selected.Floor + Vector3.up * (selected.Height * .5f), selected.Into(current), new Vector3(selected.Width, selected.Height, .16f) }, new[] { generation }, new[] { 0f });
    }
    void PublishGate()
    {
        if (_gate == null) return;
        Broadcast(GateEvent, new[] { _gate.Center, _gate.Normal, _gate.Size }, new[] { _gate.Generation }, new[] { _gate.Age });
    }

    void LateUpdate()
    {
        Guard("Loom pose and speed", () =>
        {
            // Undoes last frame's boost before reading the speed again, so the base speed is
            // whatever the native code set in between.
            RestoreSpeed();
            if (_aimLive && (World.Now >= _aimUntil || !Active)) EndAim();
            var live = !Faulted && isActiveAndEnabled && !Dead && Enemy != null && !Enemy.IsStunned() && _loom != null && _loom.currentState != EnemyShadow.State.Despawn && _loom.currentState != EnemyShadow.State.Spawn;
            if (Host && live && Native.Read<EnemyNavMeshAgent>(Native.EnemyNavigation, Enemy) is { } navigation &&
                Native.Read<NavMeshAgent>(Native.NavigationAgent, navigation) is { enabled: true } agent)
            {
                _baseSpeed = agent.speed;
                _boostedSpeed = _baseSpeed * SpeedMultiplier;
                _boostedAgent = agent;
                // Only the host moves the enemy, so only the host boosts its agent, and only while
                // the enemy is alive, unstunned and not spawning or despawning.
                agent.speed = _boostedSpeed;
            }
            if (_reflection == null || _gate == null) return;
            // The reflection is shown only while the gate is open and posed across the gate plane
            // each frame.
            _reflection.Root.SetActive(ReflectionLive);
            if (ReflectionLive) _reflection.Pose(_gate.Center, _gate.Normal);
        });
    }

    void RestoreSpeed()
    {
        // Restores only if the speed still equals the boosted value; if other code changed it
        // meanwhile, that value is kept.
        if (_boostedAgent != null && Mathf.Approximately(_boostedAgent.speed, _boostedSpeed)) _boostedAgent.speed = _baseSpeed;
        _boostedAgent = null;
    }

    /// <summary>
    /// Called after the native hurt collider logic runs. It records the clap time for the damage
    /// window and plays the clap at the mirrored hurt collider position.
    /// </summary>
    internal void NativeClap()
    {
        _nativeClapAt = World.Now;
        if (!ReflectionLive || _gate == null) return;
        var point = LoomMirrorMath.Point(_loom.hurtCollider.transform.position, _gate.Center, _gate.Normal);
        NativeSounds.Play(NativeSounds.Variant("loom.mirror.clap", () => _loom.anim.clapSound, .9f, .85f), point, 1f);
    }

    void FixedUpdate()
    {
        if (!Host || !ReflectionLive || _gate == null) return;
        Guard("reflected attack", () =>
        {
            // Checks both the main and the wave hurt colliders, only while active and enabled with
            // player logic.
            GameObject[] shapes = { _loom.hurtCollider, _loom.hurtColliderWave };
            foreach (var shape in shapes)
            {
                if (shape == null || !shape.activeInHierarchy) continue;
                var hurt = shape.GetComponent<HurtCollider>();
                if (hurt == null || !hurt.enabled || !hurt.playerLogic) continue;
                foreach (var collider in shape.GetComponents<Collider>())
                {
                    if (!collider.enabled) continue;
                    var count = Overlap(collider, _gate.Center, _gate.Normal);
                    for (var i = 0; i < count; i++)
                    {
                        var touched = _hits[i]; if (touched == null) continue;
                        // Tries several player components in turn, since the overlap can touch a
                        // player's tumble body, avatar, controller or pusher collider.
                        var player = touched.GetComponentInParent<PlayerTumble>()?.playerAvatar ?? touched.GetComponentInParent<PlayerAvatar>() ?? touched.GetComponentInParent<PlayerController>()?.playerAvatarScript ?? touched.GetComponent<PlayerPhysPusher>()?.Player;
                        if (!World.Alive(player)) continue;
                        var id = World.Id(player); var strike = StrikeKey;
                        if (_hostStrikes.TryGetValue(id, out var done) && done == strike) continue;
                        _hostStrikes[id] = strike;
                        // playerKill becomes 100000, the largest damage OnEvent accepts; negative
                        // damage is clamped to 0 and skipped.
                        var damage = hurt.playerKill ? 100000 : Mathf.Max(0, hurt.playerDamage);
                        if (damage == 0) continue;
                        // Ids carry player, damage, strike key and 1 for the wave collider or 0
                        // for the main one.
                        Broadcast(HitEvent, new[] { LoomMirrorMath.Point(collider.bounds.center, _gate.Center, _gate.Normal) }, new[] { id, damage, strike, shape == _loom.hurtColliderWave ? 1 : 0 });
                    }
                }
            }
        });
    }

    /// <summary>
    /// Tests the collider's shape reflected through the gate plane and returns how many colliders
    /// landed in _hits. Types other than box, sphere and capsule report no hits.
    /// </summary>
    int Overlap(Collider shape, Vector3 center, Vector3 normal)
    {
        var mask = Layers.PlayerPropsCart;
        // Absolute lossy scale, so a mirrored transform with negative scale still gives positive
        // sizes.
        var scale = shape.transform.lossyScale; scale = new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
        if (shape is BoxCollider box)
            return Physics.OverlapBoxNonAlloc(LoomMirrorMath.Point(box.transform.TransformPoint(box.center), center, normal), Vector3.Scale(box.size * .5f, scale), _hits, LoomMirrorMath.Rotation(box.transform.rotation, normal), mask, QueryTriggerInteraction.Collide);
        if (shape is SphereCollider sphere)
            return Physics.OverlapSphereNonAlloc(LoomMirrorMath.Point(sphere.transform.TransformPoint(sphere.center), center, normal), sphere.radius * Mathf.Max(scale.x, scale.y, scale.z), _hits, mask, QueryTriggerInteraction.Collide);
        if (shape is CapsuleCollider capsule)
        {
            var axis = capsule.direction == 0 ? Vector3.right : capsule.direction == 1 ? Vector3.up : Vector3.forward;
            var radius = capsule.radius * Mathf.Max(scale.x, scale.y, scale.z);
            var worldCenter = capsule.transform.TransformPoint(capsule.center);
            // Offset from the center to each end sphere's center; for height 2 and radius 0.5 it
            // is 0.5 along the axis, and 0 when height is less than twice the radius.
            var offset = capsule.transform.TransformVector(axis * Mathf.Max(0, capsule.height * .5f - capsule.radius));
            return Physics.OverlapCapsuleNonAlloc(LoomMirrorMath.Point(worldCenter - offset, center, normal), LoomMirrorMath.Point(worldCenter + offset, center, normal), radius, _hits, mask, QueryTriggerInteraction.Collide);
        }
        return 0;
    }
    internal bool AcceptNativeDamage(PlayerHealth health)
    {
        // Native damage passes untouched while a mirrored hit is being applied, or outside a
        // charge when no clap came within the last 0.45 seconds.
        if (_mirrorDamage || (_loom.currentState != EnemyShadow.State.Charge && World.Now - _nativeClapAt > .45)) return true;
        var player = World.Players.FirstOrDefault(p => p != null && p.playerHealth == health);
        if (player == null) return true;
        // With the gate open, the hit is also recorded, so a mirrored hit for the same strike is
        // refused later.
        return !AlreadyHit(player) && (!ReflectionLive || RecordLocal(World.Id(player), StrikeKey));
    }
    internal bool AlreadyHit(PlayerAvatar player)
    {
        // Only a local player's records exist, so remote players are never treated as already hit.
        if (!World.IsLocal(player)) return false;
        var id = World.Id(player);
        // A mirrored hit within the last 0.45 seconds blocks native hits. During a charge or clap
        // window, so does a recorded hit with the current strike key.
        if (_lastHitWasMirror.Contains(id) && _localHitAt.TryGetValue(id, out var time) && World.Now - time < .45) return true;
        return (_loom.currentState == EnemyShadow.State.Charge || World.Now - _nativeClapAt <= .45) && _localStrikes.TryGetValue(id, out var strike) && strike == StrikeKey;
    }

    bool RecordLocal(int player, int strike, bool mirror = false)
    {
        if (_localStrikes.TryGetValue(player, out var local) && local == strike) return false;
        // A hit of the other kind within 0.45 seconds is refused, so one swing can't land both
        // natively and through the mirror.
        if (_localHitAt.TryGetValue(player, out var previous) && World.Now - previous < .45 && _lastHitWasMirror.Contains(player) != mirror) return false;
        _localStrikes[player] = strike; _localHitAt[player] = World.Now;
        if (mirror) _lastHitWasMirror.Add(player); else _lastHitWasMirror.Remove(player);
        return true;
    }

    protected override void OnEvent(in MutationEvent e)
    {
        // Clearing is accepted even when inactive, so a stopped mutation never keeps a gate.
        if (e.Kind == ClearEvent) { ClearGate(); return; }
        if (!Active) return;
        if (e.Kind == GateEvent && e.Points.Length == 3 && e.Ids.Length == 1 && e.Values.Length == 1 && e.Age < 2)
        {
            // A repeat of the current generation, such as a periodic republish, leaves the gate as
            // it is.
            if (_gate != null && _gate.Generation == e.Ids[0]) return;
            var normal = e.Points[1];
            var size = e.Points[2];
            // Rejects a normal that is not near unit length or not horizontal, a width outside 0.8
            // to 8, a height outside 1.5 to 6 and non-positive ids.
            if (normal.sqrMagnitude < .9f || normal.sqrMagnitude > 1.1f || Mathf.Abs(normal.y) > .05f ||
                size.x < .8f || size.x > 8 || size.y < SpeedMultiplier || size.y > 6 || e.Ids[0] <= 0) return;
            ClearGate(); _gate = Spawn<LoomMirrorGate>("room mirror");
            // Age adds the sender's age to the travel age; a republish carrying 3.0 that arrives
            // 0.1 old starts at 3.1.
            _gate.Initialize(this, e.Ids[0], e.Points[0], normal.normalized, size, Mathf.Max(0, e.Age) + Mathf.Clamp(e.Values[0], 0, 86_400));
            _reflection = new LoomReflection(Root); _reflection.Root.SetActive(false);
            NativeSounds.Play(NativeSounds.Variant("loom.mirror.rise", () => _loom.anim.backCrackLong, .7f, .8f), e.Points[0], 1f);
        }
        else if (e.Kind == AimEvent && e.Points.Length == 1 && e.Ids.Length == 1 && e.Values.Length == 1 && _gate != null && e.Values[0] > 0 && e.Values[0] <= 3 && e.Age < e.Values[0])
            BeginAim(e.Points[0], e.Values[0] - Mathf.Max(0, e.Age));
        else if (e.Kind == HitEvent && e.Ids.Length == 4 && e.Points.Length == 1 && e.Age < 1 && _gate != null && e.Ids[1] > 0 && e.Ids[1] <= 100000)
        {
            var player = World.Player(e.Ids[0]);
            // Each client applies hits only to its own live player, once per strike key.
            if (!World.Alive(player) || !World.IsLocal(player) || !RecordLocal(e.Ids[0], e.Ids[2], true)) return;
            // Makes AcceptNativeDamage let this Hurt call through; the finally block clears it
            // even if Hurt throws.
            _mirrorDamage = true;
            try
            {
                // Passing this enemy's index lets the Hurt prefix find this component again; -1
                // when no director exists.
                var enemyIndex = EnemyDirector.instance ? EnemyDirector.instance.enemiesSpawned.IndexOf(Root.GetComponent<EnemyParent>()) : -1;
                player.playerHealth.Hurt(e.Ids[1], true, enemyIndex, false);
                // Tumble and stun settings come from whichever collider the host reported in the
                // fourth id.
                var fault = (e.Ids[3] == 1 ? _loom.hurtColliderWave : _loom.hurtCollider).GetComponent<HurtCollider>();
                var tumble = Native.Read<PlayerTumble>(Native.AvatarTumble, player);
                if (tumble != null && fault != null && (fault.playerTumbleTime > 0 || fault.playerStunTime > 0))
                {
                    tumble.TumbleRequest(true, false);
                    if (fault.playerTumbleTime > 0) tumble.TumbleOverrideTime(fault.playerTumbleTime);
                    if (fault.playerStunTime > 0) tumble.TumbleStunTime(fault.playerStunTime);
                    // The push points away from the mirrored hit point toward the player's chest.
                    if (fault.playerTumbleForce > 0) tumble.TumbleForce((World.Chest(player) - e.Points[0]).normalized * fault.playerTumbleForce);
                }
            }
            finally { _mirrorDamage = false; }
        }
    }

    void ClearGate()
    {
        var wasAiming = _aimLive; EndAim();
        // When an aim is cut short on the host while the enemy is stuck or charging, it is put
        // back into Attack.
        if (wasAiming && Host && Active && (_loom.currentState == EnemyShadow.State.Stuck || _loom.currentState == EnemyShadow.State.Charge))
            Native.ShadowState?.Invoke(_loom, new object[] { EnemyShadow.State.Attack });
        if (_gate != null) { _gate.Close(); _gate = null; }
        _reflection?.Dispose(); _reflection = null;
    }
    protected override void Interrupted()
    {
        RestoreSpeed();
        // Dropping the room makes the next scan treat the current room as newly entered and raise
        // a fresh gate.
        ClearGate(); _room = null; _previousFoot = Foot;
        if (Host) Broadcast(ClearEvent);
    }
}

/*
 * Turns a head-grabber enemy into a source of up to two fake player copies that stay near it. The
 * host makes every decision in Tick. It tracks whose head the grabber holds and spawns a revival
 * copy of that player. It also spawns further copies that cycle through player appearances, runs
 * each copy's decisions, and every 0.1 s broadcasts the enemy centre and a snapshot of each copy.
 * Copies enter _fakes only through the Birth handler in OnEvent, so creation and removal travel as
 * messages. Clients treat host messages as a lease, and when it lapses their fog stops being live
 * and their copies are cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Lorrato.MutantEnemies.Core;
using UnityEngine;
using UnityEngine.AI;

namespace Lorrato.MutantEnemies.Mutations;

/// <summary>Spawns up to two avatar-backed counterfeit players around the head grabber, one of them
/// copying the player whose head is currently held. The host drives them and keeps clients in sync.</summary>
public sealed class Necromancer : Mutation
{
    public override string MutationName => "Necromancer";
    protected override Color? AuraColor => new Color(0.30f, 0.16f, 0.44f);
    /// <summary>
    /// Keyed by the generation number taken from _sequence when a spawn was requested, which is
    /// also the id carried in Birth, Snapshot, Remove and Hit messages.
    /// </summary>
    private readonly Dictionary<int, NecromancerMimic> _fakes = [];
    private readonly MimicAppearanceCycle _appearanceCycle = new();

    internal readonly MimicSceneIndex SceneIndex = new();
    private EnemyHeadGrabber _grabber;
    /// <summary>
    /// Time until which host-sent state is trusted. Setup grants 3 s, and each accepted Pulse,
    /// Birth or Snapshot extends it to the message time plus 2 s.
    /// </summary>
    private double _lease;
    private double _nextSpawn;
    private double _nextSync;
    private int _sequence;
    private int _heldId;
    private Vector3 _remoteCenter;
    internal const int MaximumFakes = 2;
    /// <summary>
    /// Event kind codes matched in OnEvent; every peer must use the same numbers.
    /// </summary>
    private const int Pulse = 1, Birth = 2, Snapshot = 3, Remove = 4, Clear = 5, Hit = 6;

    internal IReadOnlyDictionary<int, NecromancerMimic> Fakes => _fakes;
    internal EnemyHeadGrabberAnim Animation => _grabber.anim;
    /// <summary>
    /// The host, or a client whose lease has expired, uses the enemy's own position; otherwise the
    /// last centre received in a Pulse is used.
    /// </summary>
    internal Vector3 Center => Host || World.Now > _lease ? Enemy?.CenterTransform.position ?? transform.position : _remoteCenter;
    internal bool FogLive => !Faulted && isActiveAndEnabled && !Dead && Brain != null && !Enemy.IsStunned() &&
        Enemy.CurrentState != EnemyState.Stunned && Native.Get(Native.ParentSpawned, GetComponentInParent<EnemyParent>(), false) &&
        _grabber != null && _grabber.currentState is not EnemyHeadGrabber.State.LookUnder and not EnemyHeadGrabber.State.LookAtPlayer and not EnemyHeadGrabber.State.Return &&
        (Host || World.Now < _lease);

    protected override void Setup()
    {
        _grabber = GetComponent<EnemyHeadGrabber>();
        // Setup fails before touching any state if any reflected native member could not be
        // resolved.
        if ((new MemberInfo[] { Native.HeadHeld, Native.HeadHeldActive, Native.AvatarVisuals, Native.AvatarDeathHead,
                Native.AvatarGrabber, Native.GrabberObject, Native.VoiceAvatar, Native.ObjectInCart,
                Native.CartInside, Native.HingeBroken, Native.HingeDead, Native.HingeClosed,
                Native.HingeJoint, Native.HingeCloseDisableTimer, Native.HingeOpenImpulse,
                Native.ExtractionState, Native.RoomInExtraction }).Any(member => member == null))
            throw new InvalidOperationException("The native head, avatar, hinge or receive-volume API has changed.");
        // The initial 3 s lease keeps client fog live until the first Pulse arrives.
        _lease = World.Now + 3;
        _remoteCenter = Enemy.CenterTransform.position;
        _nextSpawn = World.Now + .35f;
        MimicFog.Add(this);
    }

    protected override void Tick()
    {
        MimicFog.Add(this);
        if (!Host)
        {
            if (!FogLive) ClearLocal();
            return;
        }
        if (!FogLive)
        {
            // Clients are told to drop their copies whenever the fog is not live but copies still
            // exist.
            if (_fakes.Count > 0) Broadcast(Clear);
            return;
        }
        // Drops entries whose Unity object has been destroyed.
        foreach (int id in _fakes.Where(pair => pair.Value == null).Select(pair => pair.Key).ToArray()) _fakes.Remove(id);
        PlayerDeathHead head = Native.Read<PlayerDeathHead>(Native.HeadHeld, _grabber);
        // Zero means no head is held, and a change of this id drives revival handling below.
        int held = Native.Get(Native.HeadHeldActive, _grabber, false) && head != null && head.playerAvatar != null ? World.Id(head.playerAvatar) : 0;
        if (_heldId != held)
        {
            // A change of held head retires existing revival copies. RemoveFake only broadcasts,
            // so the entries leave _fakes when the Remove event is handled.
            foreach (NecromancerMimic revival in _fakes.Values.Where(fake => fake.Revival).ToArray()) RemoveFake(revival.Id);
            _heldId = held;
            if (held != 0)
            {
                // At the cap, the highest id, which is the newest generation, is evicted. For
                // example, with fakes 3 and 5, fake 5 goes.
                if (_fakes.Count >= MaximumFakes) RemoveFake(_fakes.Keys.OrderBy(id => id).Last());
                SpawnFake(head.playerAvatar, true);
            }
        }
        // Attempts repeat every 2 s whether or not the spawn succeeds.
        if (_fakes.Count < MaximumFakes && World.Now >= _nextSpawn)
        {
            _nextSpawn = World.Now + 2;
            PlayerAvatar[] players = [.. World.Players
                .Where(player => player != null && Native.Read<PlayerAvatarVisuals>(Native.AvatarVisuals, player) != null)];
            // The cycle is shown ids and dead flags in matching order. It advances only after a
            // successful spawn, so a failed placement retries the same appearance.
            PlayerAvatar appearance = World.Player(_appearanceCycle.Peek(
                players.Select(World.Id).ToArray(),
                players.Select(player => !World.Alive(player)).ToArray()));
            if (appearance != null && SpawnFake(appearance, false)) _appearanceCycle.Advance();
        }
        foreach (NecromancerMimic fake in _fakes.Values.ToArray()) if (fake != null) Guard("mimic decisions", fake.Decide);
        if (World.Now >= _nextSync)
        {
            _nextSync = World.Now + .1f;
            Broadcast(Pulse, [Center]);
            NecromancerMimic[] active = [.. _fakes.Values.Where(fake => fake != null)];
            List<Vector3> points = new();
            List<int> ids = new();
            List<float> values = new();
            foreach (NecromancerMimic fake in active)
            {
                // Per copy: two points (position, forward), four ids (id, state, loot, victim) and
                // two values (speed, crouch flag). The Snapshot handler reads them back at strides
                // of 2 and 4.
                points.Add(fake.transform.position); points.Add(fake.transform.forward);
                ids.Add(fake.Id); ids.Add((int)fake.State); ids.Add(fake.LootId); ids.Add(fake.VictimId);
                values.Add(fake.Speed);
                values.Add(fake.Crouched ? 1f : 0f);
            }
            Broadcast(Snapshot, [.. points], [.. ids], [.. values]);
        }
    }

    private bool SpawnFake(PlayerAvatar appearance, bool revival)
    {
        // The generation is consumed even if every placement attempt fails.
        int generation = ++_sequence;
        for (int attempt = 0; attempt < 18; attempt++)
        {
            // The angle steps 137.5° per attempt from a per-generation offset, and the radius
            // cycles 3, 4 and 5. For example, generation 1, attempt 2 gives 71 + 275 = 346° at
            // radius 5.
            float angle = (generation * 71f + attempt * 137.5f) * Mathf.Deg2Rad;
            // A spot is accepted only if it is on the navmesh within 2 units, has ground within 1
            // unit below, is level enough (normal.y at least 0.75) and has a clear capsule.
            if (!NavMesh.SamplePosition(Center + new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle)) * (3 + attempt % 3), out NavMeshHit navigation, 2, NavMesh.AllAreas)
                || !Physics.Raycast(navigation.position + Vector3.up * .6f, Vector3.down, out RaycastHit ground, 1, Layers.Default, QueryTriggerInteraction.Ignore)
                || ground.normal.y < .75f
                || Physics.CheckCapsule(ground.point + Vector3.up * .3f, ground.point + Vector3.up * 1.25f, .25f, Layers.DefaultHinge, QueryTriggerInteraction.Ignore)) continue;
            // The spawn point is lifted 0.04 above the ground. The single value flags a revival
            // copy.
            Broadcast(Birth, [ground.point + Vector3.up * .04f, transform.forward], [generation, World.Id(appearance)], [revival ? 1 : 0]);
            return true;
        }
        return false;
    }
    internal bool IsCarried(PhysGrabObject prop) => _fakes.Values.Any(fake => fake != null && fake.Carried == prop);
    internal void RemoveFake(int id)
    {
        // Only the host removes copies, and only known ids. The actual disposal happens in the
        // Remove handler.
        if (!Host || !_fakes.ContainsKey(id)) return;
        Broadcast(Remove, null, [id], null);
        // Any removal delays the next regular spawn by 8 s.
        _nextSpawn = World.Now + 8;
    }
    internal void Strike(NecromancerMimic fake, PlayerAvatar victim)
    {
        // A hit is sent only while the fog is live and the victim is alive. It carries 25 damage.
        if (Host && FogLive && _fakes.ContainsKey(fake.Id) && World.Alive(victim)) Broadcast(Hit, [fake.transform.position], [fake.Id, World.Id(victim)], [25]);
    }
    internal void Drive(NecromancerMimic fake) => Guard("mimic movement", fake.Drive);
    internal void Visual(NecromancerMimic fake) => Guard("mimic visual", fake.Visual);

    protected override void OnEvent(in MutationEvent e)
    {
        switch (e.Kind)
        {
            // Pulses older than 2 s are ignored.
            case Pulse: if (e.Points.Length == 1 && e.Age <= 2) { _remoteCenter = e.Points[0]; _lease = e.Time + 2; } break;
            case Birth:
                // Birth needs the exact array shapes, an unknown id, room under the cap and live
                // fog on the receiving peer.
                if (e.Points.Length == 2 && e.Ids.Length == 2 && e.Values.Length == 1 && e.Age <= 2
                    && !_fakes.ContainsKey(e.Ids[0]) && _fakes.Count < MaximumFakes && FogLive)
                {
                    var player = World.Player(e.Ids[1]); if (player == null) break;
                    _lease = e.Time + 2;
                    var go = new GameObject("Necromancer counterfeit SEMI " + e.Ids[0]);
                    // A near-zero forward vector falls back to world forward so LookRotation gets
                    // a usable direction.
                    go.transform.SetPositionAndRotation(e.Points[0], Quaternion.LookRotation(e.Points[1].sqrMagnitude > .01f ? e.Points[1] : Vector3.forward));
                    var fake = go.AddComponent<NecromancerMimic>();
                    // If Initialize throws, the half-built object is destroyed and the exception
                    // rethrown, so the copy is never registered.
                    try { fake.Initialize(this, e.Ids[0], player, e.Values[0] > .5f, e.Time); _fakes.Add(fake.Id, fake); }
                    catch { go.SetActive(false); UnityEngine.Object.Destroy(go); throw; }
                }
                break;
            case Snapshot:
                // Shape check: ids come in groups of four for at most two copies, with two points
                // and two values per copy. For example, two copies give 8 ids, 4 points and 4
                // values.
                if (e.Ids.Length % 4 == 0 && e.Ids.Length <= MaximumFakes * 4 && e.Points.Length == e.Ids.Length / 2 && e.Values.Length == e.Ids.Length / 2 && e.Age <= 2)
                {
                    _lease = e.Time + 2;
                    for (int i = 0; i < e.Ids.Length / 4; i++)
                        if (_fakes.TryGetValue(e.Ids[i * 4], out var fake) && fake != null)
                            fake.Receive(e.Points[i * 2], e.Points[i * 2 + 1], e.Ids[i * 4 + 1], e.Ids[i * 4 + 2], e.Ids[i * 4 + 3], e.Values[i * 2], e.Values[i * 2 + 1] > .5f);
                }
                break;
            case Remove: if (e.Ids.Length == 1 && _fakes.TryGetValue(e.Ids[0], out var removed)) { removed.Dispose(); _fakes.Remove(e.Ids[0]); } break;
            case Clear: ClearLocal(); break;
            case Hit:
                if (e.Ids.Length == 2 && e.Values.Length == 1 && e.Points.Length == 1 && e.Age <= 1.5f)
                {
                    if (_fakes.TryGetValue(e.Ids[0], out var fake) && fake != null) fake.AttackCue();
                    var victim = World.Player(e.Ids[1]);
                    // Damage is rounded and clamped to 0–25 on the receiving side.
                    if (victim != null) World.Hurt(victim, Mathf.Clamp(Mathf.RoundToInt(e.Values[0]), 0, 25), Enemy);
                }
                break;
        }
    }
    /// <summary>
    /// Resetting _heldId makes the next held head spawn a fresh revival copy.
    /// </summary>
    private void ClearLocal() { foreach (NecromancerMimic fake in _fakes.Values) if (fake != null) fake.Dispose(); _fakes.Clear(); _heldId = 0; }
    /// <summary>
    /// After an interruption, spawning waits 2 s, and the host tells clients to clear their copies
    /// too.
    /// </summary>
    protected override void Interrupted() { ClearLocal(); _nextSpawn = World.Now + 2; if (Host) Broadcast(Clear); }
    protected override void OnDisable() { base.OnDisable(); MimicFog.Remove(this); }
}

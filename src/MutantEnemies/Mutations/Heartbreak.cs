/*
 * Turns the Heart Hugger's gas into a lure for loose physics props and adds a small garden of
 * cuttable flowers that puff extra gas. The host plants flowers around the enemy and records which
 * props each gas cloud touches. It pulls those props toward the mouth and ends their charm when
 * gas contact lapses or the mouth loses sight of them. Every change reaches clients as Garden,
 * Objects, Cut, Clear or Focus events, which OnEvent applies on all peers, so clients only mirror
 * and prune host state. Setup must run first, since every other member relies on _heart, _bite and
 * _wings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lorrato.MutantEnemies.Core;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

namespace Lorrato.MutantEnemies.Mutations;

public sealed class Heartbreak : Mutation
{
    /// <summary>
    /// Event kinds sent through Broadcast and switched on in OnEvent.
    /// </summary>
    private const int Garden = 1, Objects = 2, Cut = 3, Clear = 4, Focus = 5;
    internal const int FlowerCount = 4;
    internal const float EscapeSeconds = 3;
    private const int ObjectLimit = 32;
    /// <summary>
    /// Shared by every instance through the static Covered, so results are only valid until the
    /// next call.
    /// </summary>
    private static readonly RaycastHit[] DoorHits = new RaycastHit[32];
    private readonly Dictionary<int, HeartFlower> _flowers = new();
    private readonly Dictionary<int, HeartCharmedObject> _objects = new();
    /// <summary>
    /// _lastGas holds the host time of each prop's latest gas contact; _cooldown holds the time
    /// before which a released prop cannot be charmed again.
    /// </summary>
    private readonly Dictionary<int, double> _lastGas = new(), _cooldown = new();
    private readonly Collider[] _overlap = new Collider[96];
    private EnemyHeartHugger _heart;
    private HurtCollider _bite;
    private bool _oldPhysLogic, _oldReleaseGrab, _planted;
    private float _oldPhysCooldown;
    private int _gardenSerial, _objectFocus;
    private Vector3 _anchor;
    private double _plantRetry, _sync;
    private int _objectMask;
    private ItemUpgradePlayerTumbleWingsLogic _wings;
    public override string MutationName => "Heartbreak";
    protected override Color? AuraColor => new Color(.83f, .27f, .44f);
    internal IReadOnlyDictionary<int, HeartFlower> Flowers => _flowers;
    internal IReadOnlyDictionary<int, HeartCharmedObject> Charmed => _objects;
    internal EnemyHeartHugger Controller => _heart;
    internal Transform Mouth => _heart.mouthTransform;
    internal bool Occluded(Vector3 from, Vector3 to) => Covered(from, to, Root);
    internal Vector3 Lip => _heart.headCenterTransform.position + Vector3.ProjectOnPlane(_heart.headCenterTransform.forward, Vector3.up).normalized * 1.2f;
    internal bool GasActive => Active && (_heart.currentState == EnemyHeartHugger.State.Awake || _heart.currentState == EnemyHeartHugger.State.LookForPlayer || _heart.currentState == EnemyHeartHugger.State.LookAtPlayer);
    protected override void Setup()
    {
        // Each reflected native field and gas part is checked before anything is changed, so a
        // missing API throws here rather than failing mid-fight.
        _heart = GetComponent<EnemyHeartHugger>();
        if (new[]{Native.HeartGasOwner,Native.HeartGasVelocity,Native.HeartGasSize,Native.HeartGasLifetime,Native.HeartGuiderOwner,Native.HeartGuiderPlayer,Native.HeartPlayers,Native.HeartStateTimer,Native.HeartLookActive,Native.PhysObjectDead}.Any(f=>f==null) ||
            _heart.gasChecker == null || _heart.gasParticles == null || _heart.mouthTransform == null || _heart.headCenterTransform == null || !HeartbreakNativeGasPatch.CoverHookReady)
            throw new InvalidOperationException("The native Heart Hugger gas or bite API has changed.");
        _ = HeartGardenArt.Parts;
        _wings = Resources.FindObjectsOfTypeAll<ItemUpgradePlayerTumbleWingsLogic>().FirstOrDefault(w => w.transformWingLeft && w.transformWingRight) ?? throw new InvalidOperationException("The native tumble wing model is unavailable.");
        _objectMask = Layers.Grab;
        _bite = _heart.biteHurtCollider?.GetComponentInChildren<HurtCollider>(true);
        if (_bite == null) throw new InvalidOperationException("The native Heart Hugger bite collider is unavailable.");
        // The bite's original physics settings are saved so Interrupted can put them back.
        _oldPhysLogic = _bite.physLogic;
        _oldPhysCooldown = _bite.physDamageCooldown;
        _oldReleaseGrab = _bite.physReleaseGrab;
        EnableObjectBite();
    }
    private void EnableObjectBite()
    {
        if (_bite == null) return;
        _bite.physLogic = true;
        // Keeps a positive saved cooldown and otherwise falls back to 0.4 s.
        _bite.physDamageCooldown = _oldPhysCooldown > 0 ? _oldPhysCooldown : .4f;
        _bite.physReleaseGrab = true;
    }
    protected override void Tick()
    {
        // Reapplied on every tick, so other code that resets the bite flags is overridden.
        EnableObjectBite();
        if (!Host)
        {
            // Clients only prune, using the Expires time from the host's Objects events, and drop
            // the focus once its prop is gone.
            bool luring = GasActive;
            foreach (int id in _objects.Where(pair => !luring || World.Now >= pair.Value.Expires || pair.Value.Object == null || !pair.Value.Object.isActiveAndEnabled || Native.Get(Native.PhysObjectDead, pair.Value.Object, false)).Select(pair => pair.Key).ToArray())
            { _objects[id].Dispose(); _objects.Remove(id); }
            if (!_objects.ContainsKey(_objectFocus)) _objectFocus = 0;
            return;
        }
        Vector3 center = Enemy.CenterTransform.position;
        // Moving more than 6 m horizontally (36 is 6 squared) from where the garden was planted
        // sends a Garden event without flower lists, then replants after 0.3 s.
        if (_planted && Vector3.ProjectOnPlane(center - _anchor, Vector3.up).sqrMagnitude > 36) { Broadcast(Garden); _planted = false; _plantRetry = World.Now + .3; }
        if (!_planted && World.Now >= _plantRetry) PlantGarden(center);
        var done=new List<int>();
        foreach (var pair in _objects)
        {
            var charm = pair.Value;
            // A charm ends when the prop is gone, inactive or dead, the gas is off, there is no
            // contact record, the last contact is 3 s or more old, or the mouth's view is blocked.
            if (charm.Object == null || !charm.Object.isActiveAndEnabled || Native.Get(Native.PhysObjectDead, charm.Object, false) || !GasActive || !_lastGas.TryGetValue(pair.Key, out var gas) || World.Now - gas >= EscapeSeconds || Covered(Mouth.position, charm.Center, Root)) { done.Add(pair.Key); continue; }
            // With no players in the gas, a prop within 0.85 m of the lip becomes the focus and
            // the enemy switches to LookAtPlayer to face it.
            if (_heart.currentState == EnemyHeartHugger.State.Awake
                && Native.Read<List<EnemyHeartHugger.PlayersInGas>>(Native.HeartPlayers, _heart)?.Count == 0
                && Vector3.Distance(charm.NearPoint(Lip), Lip) < .85f)
            { Broadcast(Focus, null, new[] { pair.Key }); _heart.StateSet(EnemyHeartHugger.State.LookAtPlayer); }
        }
        // Each released prop gets a 5 s cooldown before it can be charmed again.
        foreach (int id in done) { _lastGas.Remove(id); _cooldown[id] = World.Now + 5; if (_objects.TryGetValue(id, out var charm)) { charm.Dispose(); _objects.Remove(id); } }
        // The focus is cleared when the enemy leaves both look states or the focused prop is no
        // longer charmed.
        if (_objectFocus != 0 && (_heart.currentState != EnemyHeartHugger.State.LookAtPlayer && _heart.currentState != EnemyHeartHugger.State.LookForPlayer || !_objects.ContainsKey(_objectFocus))) Broadcast(Focus, null, new[] { 0 });
        // Syncs every 0.6 s, at once after any release, and on the next tick after TouchObject
        // sets _sync to 0.
        if (World.Now >= _sync || done.Count > 0)
        {
            _sync = World.Now + .6;
            Broadcast(Objects, null, _objects.Keys.ToArray());
            // Wilting flowers are left out, so clients wither them when the Garden event arrives.
            var sent = _flowers.Values.Where(flower => flower != null && !flower.Wilting).ToArray();
            Broadcast(Garden, sent.Select(flower => flower.transform.position).ToArray(), sent.Select(flower => flower.Id).ToArray(), sent.Select(flower => flower.transform.eulerAngles.y).ToArray());
        }
        if (SemiFunc.PerSecond(.2f, this)) foreach (int id in _cooldown.Where(pair => pair.Value < World.Now).Select(pair => pair.Key).ToArray()) _cooldown.Remove(id);
    }
    private void PlantGarden(Vector3 center)
    {
        // Set before searching, so a failed search waits 3 s before trying again.
        _plantRetry = World.Now + 3;
        var points = new List<Vector3>();
        var angles = new List<float>();
        var ids=new List<int>();
        _gardenSerial++;
        float start = Mouth.eulerAngles.y;
        // Tries up to 16 golden-angle spots and stops once 4 are found; for example i = 4 gives a
        // distance of 2 + 1 × 0.6 = 2.6 m at start + 550°.
        for (int i = 0; i < 16 && points.Count < FlowerCount; i++)
        {
            float angle = (start + i * 137.5f) * Mathf.Deg2Rad;
            float distance = 2 + i % 3 * .6f;
            // A spot needs navmesh within 2 m, at most 4 m of height difference, near-flat floor
            // (normal.y ≥ 0.8), 1.5 m spacing from other flowers, a clear view from the mouth and
            // a free capsule for the flower's body.
            if (!NavMesh.SamplePosition(center + new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle)) * distance, out var near, 2, NavMesh.AllAreas) || Mathf.Abs(near.position.y - center.y) > 4 ||
                !Physics.Raycast(near.position + Vector3.up * .5f, Vector3.down, out var floor, 1, Layers.Default, QueryTriggerInteraction.Ignore) || floor.normal.y < .8f || points.Any(point => (point - floor.point).sqrMagnitude < 2.25f) ||
                Covered(Mouth.position, floor.point + Vector3.up * 1.2f, Root) || Physics.CheckCapsule(floor.point + Vector3.up * .55f, floor.point + Vector3.up * 1.4f, .45f, Layers.Default, QueryTriggerInteraction.Ignore)) continue;
            points.Add(floor.point + Vector3.up * .01f);
            // Yaw that turns the flower toward the enemy's center.
            angles.Add(Mathf.Atan2(center.x - floor.point.x, center.z - floor.point.z) * Mathf.Rad2Deg);
            // Ids are unique for each garden; serial 3 gives 25 to 28, so a new garden's flowers
            // never reuse old ids.
            ids.Add(_gardenSerial * 8 + points.Count);
        }
        if (points.Count == 0) return;
        _planted = true;
        _anchor = center;
        Broadcast(Garden, points.ToArray(), ids.ToArray(), angles.ToArray());
    }
    internal void ScanCloud(EnemyHeartHuggerGasChecker cloud, Vector3 origin) => Guard("gas contact", () =>
    {
        if (!Host || !GasActive || cloud == null || Covered(origin, cloud.transform.position, Root)) return;
        // Radius is half the cloud's x scale, with a floor of 0.03.
        float radius = Mathf.Max(.03f, cloud.transform.lossyScale.x * .5f);
        int count = Physics.OverlapSphereNonAlloc(cloud.transform.position, radius, _overlap, _objectMask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++)
        {
            var prop = _overlap[i].GetComponentInParent<PhysGrabObject>();
            // A prop is charmed only if both the cloud and the mouth can see it.
            if (prop != null && Eligible(prop) && !Covered(cloud.transform.position, prop.centerPoint, Root) && !Covered(Mouth.position, prop.centerPoint, Root)) TouchObject(prop);
        }
    });
    /// <summary>
    /// Rules out enemies, players, tumbling bodies, hinges, kinematic bodies and dead or unspawned
    /// props.
    /// </summary>
    internal static bool Eligible(PhysGrabObject prop) => prop && prop.isActiveAndEnabled && prop.spawned && !Native.Get(Native.PhysObjectDead, prop, false) && prop.rb && !prop.rb.isKinematic && !prop.GetComponentInParent<EnemyParent>() && !prop.GetComponent<EnemyRigidbody>() && !prop.GetComponent<PlayerTumble>() && !prop.GetComponentInParent<PlayerAvatar>() && !prop.GetComponent<PhysGrabHinge>();
    internal static bool Covered(Vector3 from, Vector3 to, Transform ignore = null)
    {
        // Blocked when World.Blocked reports it or when a hinge-layer object such as a door lies
        // between the points.
        if (World.Blocked(from, to, ignore)) return true;
        var delta = to - from;
        float distance = delta.magnitude;
        if (distance <= .02f) return false;
        int count = Physics.RaycastNonAlloc(from, delta / distance, DoorHits, distance, Layers.Hinge, QueryTriggerInteraction.Ignore);
        // A full hit buffer may have dropped hits, so it counts as blocked.
        if (count == DoorHits.Length) return true;
        // Hits within 0.06 m of either end are skipped so the endpoints' own colliders don't
        // count, and so are hits on children of ignore.
        for (int i = 0; i < count; i++) if (DoorHits[i].distance > .06f && distance - DoorHits[i].distance > .06f && (!ignore || !DoorHits[i].transform.IsChildOf(ignore))) return true;
        return false;
    }
    internal static int ObjectId(PhysGrabObject prop)
    {
        var view=prop.GetComponent<PhotonView>();
        // In multiplayer a prop without a view ID gets 0, which TouchObject rejects, because peers
        // could not match it; single player uses the instance ID.
        return view && view.ViewID!=0 ? view.ViewID : SemiFunc.IsMultiplayer() ? 0 : prop.GetInstanceID();
    }
    private PhysGrabObject FindObject(int id)
    {
        if (_objects.TryGetValue(id, out var charm) && charm.Object != null) return charm.Object;
        return SemiFunc.IsMultiplayer() ? PhotonView.Find(id)?.GetComponent<PhysGrabObject>() : RailgunPhysics.Find(id);
    }
    private void TouchObject(PhysGrabObject prop)
    {
        int id = ObjectId(prop);
        // Cooled-down props are skipped; they refresh nothing.
        if (id == 0 || _cooldown.TryGetValue(id, out double cooled) && World.Now < cooled) return;
        if (!_objects.ContainsKey(id))
        {
            // New props past 32 are ignored, matching the size check on Objects events.
            if (_objects.Count >= ObjectLimit) return;
            _objects.Add(id, new HeartCharmedObject(this, prop, _wings));
            _sync = 0;
        }
        _lastGas[id] = World.Now;
    }
    internal void KeepNativeLure()
    {
        if (!Host || !GasActive || _objects.Count == 0 || _heart.currentState != EnemyHeartHugger.State.Awake) return;
        var timer = Native.HeartStateTimer.GetValue(_heart);
        // Caps the native state timer at 4 while Awake with props charmed, so it never runs longer
        // than that while props are lured.
        if (timer is float value && value > 4f) Native.HeartStateTimer.SetValue(_heart, 4f);
    }
    internal bool AimAtObject()
    {
        // Returns false when there is no visible focused prop so the caller can keep its usual
        // aiming.
        if (!Active || !_objects.TryGetValue(_objectFocus, out var charm) || charm.Object == null || Covered(Mouth.position, charm.Center, Root)) return false;
        var previous = _heart.headLook.localRotation;
        _heart.headLook.LookAt(charm.Center);
        // Eases the head toward the prop at 10 × deltaTime each frame instead of snapping.
        _heart.headLook.localRotation = Quaternion.Slerp(previous, _heart.headLook.localRotation, Time.deltaTime * 10);
        var flat = Vector3.ProjectOnPlane(charm.Center - _heart.headLook.position, Vector3.up);
        // Skips the body turn when the prop is almost straight above or below, where a flat
        // direction is near zero.
        if (flat.sqrMagnitude > .01f)
        {
            _heart.followTarget.rotation = Quaternion.Slerp(_heart.followTarget.rotation, Quaternion.LookRotation(flat), Time.deltaTime * 5);
            Native.HeartLookActive.SetValue(_heart, 1f);
        }
        return true;
    }
    internal void EmitFlowerGas(HeartFlower flower)
    {
        if (!Host || !GasActive || flower.Wilting) return;
        var direction = flower.Model.Crown.forward;
        var checker = Instantiate(_heart.gasChecker, flower.GasOrigin, Quaternion.identity).GetComponent<EnemyHeartHuggerGasChecker>();
        // Starts at zero scale, and the object is only activated after the owner, velocity, size,
        // lifetime and cloud component are set.
        checker.transform.localScale = Vector3.zero;
        Native.HeartGasOwner.SetValue(checker, _heart);
        Native.HeartGasVelocity.SetValue(checker, direction.normalized * 3);
        Native.HeartGasSize.SetValue(checker, 1.6f);
        Native.HeartGasLifetime.SetValue(checker, 1.6f);
        var cloud = checker.gameObject.AddComponent<HeartbreakGasCloud>();
        cloud.Source = this;
        cloud.Origin = flower.GasOrigin;
        cloud.Flower = flower;
        checker.gameObject.SetActive(true);
    }
    internal void CutFlower(int id)
    {
        // Clients may call this, but only the host sends Cut, and only for a flower that is still
        // alive.
        if (Host && Active && _flowers.TryGetValue(id, out var flower) && flower != null && !flower.Wilting) Broadcast(Cut, null, new[]{id});
    }
    private void FixedUpdate()
    {
        if (!Host || !GasActive) return;
        Guard("object attraction", () =>
        {
            // Pulls only props the mouth can still see, on the host in the physics step.
            foreach (var charm in _objects.Values) if (charm.Object != null && !Covered(Mouth.position, charm.Center, Root)) charm.Pull();
        });
    }
    private void LateUpdate()
    {
        if (Faulted) return;
        // Wings are posed on every peer so the charm looks the same on clients.
        Guard("object wings", () => { foreach (var charm in _objects.Values) charm.Pose(); });
    }
    protected override void OnEvent(in MutationEvent e)
    {
        switch (e.Kind)
        {
        case Garden:
            // Malformed or oversized payloads are dropped whole.
            if (e.Points.Length != e.Ids.Length || e.Values.Length != e.Ids.Length || e.Ids.Length > FlowerCount) break;
            var live=new HashSet<int>(e.Ids);
            // Any flower missing from the list withers, so a Garden event without ids clears the
            // garden.
            foreach(int id in _flowers.Keys.Where(id=>!live.Contains(id)).ToArray()){ if(_flowers[id])_flowers[id].Wither(); _flowers.Remove(id); }
            // Flowers are only created while Active, but removals still happen while inactive.
            for (int i = 0; i < e.Ids.Length; i++) if (!_flowers.ContainsKey(e.Ids[i]) && Active)
            {
                var object_ = new GameObject("Heartbreak cuttable gas flower");
                object_.transform.SetPositionAndRotation(e.Points[i], Quaternion.Euler(0, e.Values[i], 0));
                var flower = object_.AddComponent<HeartFlower>();
                flower.Initialize(this, e.Ids[i], e.Time);
                _flowers.Add(e.Ids[i], flower);
            }
            break;
        case Objects:
            // Objects is a full snapshot: anything not listed is released and each listed prop's
            // expiry moves to the event time plus 3 s.
            if (e.Ids.Length > ObjectLimit) break;
            var held=new HashSet<int>(e.Ids);
            foreach(int id in _objects.Keys.Where(id=>!held.Contains(id)).ToArray()){ _objects[id].Dispose(); _objects.Remove(id); }
            foreach(int id in held)
            {
                if(!_objects.TryGetValue(id,out HeartCharmedObject charm))
                {
                    PhysGrabObject prop=FindObject(id);
                    // Props that can't be found locally or that belong to enemies or players are
                    // skipped for this event.
                    if(prop==null || prop.GetComponentInParent<EnemyParent>() || prop.GetComponent<PlayerTumble>() || prop.GetComponentInParent<PlayerAvatar>() || !Active) continue;
                    _objects.Add(id,charm=new HeartCharmedObject(this,prop,_wings));
                }
                charm.Expires=e.Time+EscapeSeconds;
            }
            break;
        case Cut: if (e.Ids.Length == 1 && _flowers.TryGetValue(e.Ids[0], out var cut) && cut) { cut.Wither(); _flowers.Remove(e.Ids[0]); } break;
        case Clear: foreach (var charm in _objects.Values) charm.Dispose(); _objects.Clear(); _lastGas.Clear(); _objectFocus = 0; break;
        // An id of 0 means no focus.
        case Focus: if (e.Ids.Length == 1) _objectFocus = e.Ids[0]; break;
        }
    }
    protected override void Interrupted()
    {
        foreach (var charm in _objects.Values) charm.Dispose();
        _objects.Clear(); _lastGas.Clear(); _objectFocus = 0;
        if (_heart == null) return;
        if (Host)
        {
            // Players are released from the native gas list so none stay caught after the mutation
            // stops.
            foreach (var enemy in Native.Read<List<EnemyHeartHugger.PlayersInGas>>(Native.HeartPlayers, _heart)?.ToArray() ?? Array.Empty<EnemyHeartHugger.PlayersInGas>()) if (enemy.playerAvatar) _heart.RemovePlayerFromGas(enemy.playerAvatar);
            Broadcast(Clear);
        }
        // Flowers and cooldowns are cleared only when the enemy is dead, disabled, faulted or
        // gone.
        if (Dead || !isActiveAndEnabled || Faulted || Phase == Lorrato.MutantEnemies.Core.Phase.Gone)
        {
            foreach (var flower in _flowers.Values) if (flower) flower.Wither();
            _flowers.Clear(); _planted = false; _cooldown.Clear();
        }
        // Restores the bite settings saved in Setup, though the next Tick reapplies the object
        // bite.
        if (_bite != null) { _bite.physLogic = _oldPhysLogic; _bite.physDamageCooldown = _oldPhysCooldown; _bite.physReleaseGrab = _oldReleaseGrab; }
    }
    internal void FlowerTick(HeartFlower flower) => Guard("flower", flower.Step);
}

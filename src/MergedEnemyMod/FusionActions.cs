/*
 * A mutation that, while its enemy is chasing, places a jaw trap on the floor under the nearest
 * visible player. The host decides when to cast, bite and break, and sends kinds 1, 2 and 3
 * through Send, which every client handles in Receive. ChatterjawSweep draws the jaw, asks the
 * host to bite when a player stands inside after the warm-up, and animates the snap. When the snap
 * finishes, each client damages only its own player. Breaking the molar target clears the trap.
 */
using Photon.Pun;
using UnityEngine;
namespace Lorrato.MergedEnemyMod;
/// <summary>Opens a floor jaw trap under a nearby player; it snaps shut when someone stands in it.</summary>
public sealed class ChatterjawFusion : ReworkedMutation
{
    internal static readonly Color AuraColor = new Color(1f, 0.36f, 0.45f);
    private EnemyHeadController _head; private double _nextCast;
    private ChatterjawSweep _trap;
    /// <summary>
    /// The first cast can happen 2 seconds after Awake at the earliest.
    /// </summary>
    private void Awake() { _head = GetComponent<EnemyHeadController>(); Setup(AuraColor); _nextCast = ReworkAccess.Now + 2d; }
    protected override void Update()
    {
        base.Update();
        if (!Living || Stunned) { ClearEffects(); _trap = null; return; }
        // Only the host casts, and only with no trap already out, the cooldown over and the enemy
        // in Chase or ChaseSlow.
        if (!Host || _trap != null || Enemy == null || ReworkAccess.Now < _nextCast || Enemy.CurrentState is not (EnemyState.Chase or EnemyState.ChaseSlow)) return;
        Vector3 origin = Body?.rb != null ? Body.rb.position : transform.position; PlayerAvatar player = FusionShared.NearestPlayer(origin, 12f);
        // Needs a player within 12 units, a clear line to their chest and floor under them. The
        // player's position serves as both the point and the height reference.
        if (player == null || !ReworkAccess.Clear(origin, ReworkAccess.Chest(player), Root) || !GroundHazard.TryProject(player.transform.position, player.transform.position, Root, out Vector3 floor)) return;
        Vector3 forward = player.transform.position - origin; forward.y = 0;
        // Falls back to world forward when the player is almost directly above or below the
        // origin.
        if (forward.sqrMagnitude < .01f) forward = Vector3.forward;
        Send(1, new[] { floor, floor + forward.normalized }, null, 0); _nextCast = ReworkAccess.Now + 8d;
    }
    /// <summary>
    /// Ignored unless a trap exists and the enemy is alive and not stunned; _trap is cleared when
    /// either of those stops holding.
    /// </summary>
    internal void Bite() { if (Host && Living && !Stunned && _trap != null) Send(2, null, null, 0); }
    internal void BreakTrap() { if (Host && _trap != null) Send(3, null, null, 0); }
    protected override void Receive(int kind, Vector3[] points, int[] ids, double time, float value)
    {
        if (kind == 1 && points.Length == 2 && Living && !Stunned)
        {
            // The cooldown restarts from the send time, so all clients agree on it.
            ClearEffects(); _trap = Effect<ChatterjawSweep>("Chatterjaw open floor jaw"); _trap.Initialize(this, points[0], points[1] - points[0], time); _nextCast = time + 8d;
            _head?.AnimationSystem?.TeethChatter?.Play(points[0], 1, 1, 1, 1);
        }
        // BeginSnap ignores repeats, so a second bite message cannot restart the snap.
        if (kind == 2) _trap?.BeginSnap(time);
        if (kind == 3) { ClearEffects(); _trap = null; }
    }
}
public sealed class ChatterjawSweep : MonoBehaviour
{
    private ChatterjawFusion _source; private Vector3 _origin; private double _time, _snapTime; private bool _biting, _resolved;
    private readonly Transform[] _upper = new Transform[10], _lower = new Transform[10];
    private readonly Vector3[] _positions = new Vector3[10];
    private LineRenderer _rim; private Transform _upperGum, _lowerGum;
    internal void Initialize(ChatterjawFusion source, Vector3 origin, Vector3 forward, double time)
    {
        // The rim has 33 points over a full turn, so the last point repeats the first and closes
        // the 2-unit circle.
        _source = source; _origin = origin; _time = time; Vector3[] rim = new Vector3[33];
        for (int i = 0; i < rim.Length; i++) { float a = i * Mathf.PI * 2f / (rim.Length - 1); rim[i] = origin + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * 2f; }
        _rim = ReworkVisual.Line(transform, ChatterjawFusion.AuraColor, .16f, rim);
        _upperGum = MutationArt.Create("gum", transform, origin + Vector3.up * 1.55f, Vector3.one * 1.8f, ChatterjawFusion.AuraColor).transform;
        _lowerGum = MutationArt.Create("gum", transform, origin + Vector3.up * .035f, Vector3.one * 1.8f, ChatterjawFusion.AuraColor).transform;
        for (int i = 0; i < _positions.Length; i++)
        {
            // Ten teeth sit 36 degrees apart on a 1.8-unit circle, inside the rim.
            float a = i * Mathf.PI * 2f / _positions.Length; _positions[i] = origin + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * 1.8f;
            _upper[i] = MutationArt.Create("tooth", transform, _positions[i] + Vector3.up * 1.3f, new Vector3(.35f, .5f, .35f), Color.white).transform; _upper[i].rotation = Quaternion.Euler(180, i * 36f, 0);
            _lower[i] = MutationArt.Create("tooth", transform, _positions[i] + Vector3.up * .2f, new Vector3(.35f, .4f, .35f), Color.white).transform;
        }
        // Gums and teeth are cosmetic; the molar's collider is what players can break.
        GameObject g = new GameObject("Breakable jaw molar"); g.transform.SetParent(transform, false); g.transform.position = origin + Vector3.up * .45f; g.layer = LayerMask.NameToLayer("PhysGrabObject");
        // 20 hit points; breaking it calls BreakTrap, which clears the trap on every client.
        ReworkTarget target = g.AddComponent<ReworkTarget>(); target.HitPoints = 20; target.Radius = .45f; SphereCollider c = g.AddComponent<SphereCollider>(); c.radius = .45f; target.Hitbox = c; target.Broken = source.BreakTrap;
        Rigidbody body = g.AddComponent<Rigidbody>(); body.isKinematic = true; body.useGravity = false;
        MutationArt.Create("molar", g.transform, g.transform.position, new Vector3(.6f, .65f, .6f), ChatterjawFusion.AuraColor);
    }
    internal void BeginSnap(double time) { if (!_biting) { _biting = true; _snapTime = time; } }
    /// <summary>
    /// Contact needs the player's offset to pass JawTrapRules and an unblocked line from 0.4 above
    /// the trap centre to their chest.
    /// </summary>
    private bool Contact(PlayerAvatar player) { Vector3 delta = player.transform.position - _origin; return JawTrapRules.Contact(new Vector2(delta.x, delta.z).magnitude, delta.y) && ReworkAccess.Clear(_origin + Vector3.up * .4f, ReworkAccess.Chest(player), _source.Root); }
    private void Update()
    {
        if (!isActiveAndEnabled || _source == null || !_source.Living || _source.Stunned) { gameObject.SetActive(false); Destroy(gameObject); return; }
        double elapsed = ReworkAccess.Now - _time;
        // The host checks for standing players only between 1.5 and 8 seconds after the trap
        // opened, and requests at most one bite per frame.
        if (!_biting && _source.Host && elapsed >= 1.5 && elapsed < 8) foreach (PlayerAvatar p in FusionShared.AllPlayers()) if (ReworkAccess.Alive(p) && Contact(p)) { _source.Bite(); break; }
        // Closing takes 0.65 seconds: 0 is fully open and 1 is shut.
        float open = _biting ? Mathf.Clamp01((float)((ReworkAccess.Now - _snapTime) / .65f)) : 0;
        _rim.startColor = _rim.endColor = _biting ? Color.red : ChatterjawFusion.AuraColor;
        _upperGum.position = _origin + Vector3.up * Mathf.Lerp(1.55f, .7f, open); _lowerGum.position = _origin + Vector3.up * Mathf.Lerp(.035f, .25f, open);
        for (int i = 0; i < _positions.Length; i++) { _upper[i].position = _positions[i] + Vector3.up * Mathf.Lerp(1.3f, .45f, open); _lower[i].position = _positions[i] + Vector3.up * Mathf.Lerp(.2f, .45f, open); }
        if (_biting && !_resolved && ReworkAccess.Now - _snapTime >= .65f)
        {
            _resolved = true; _source.GetComponent<EnemyHeadController>()?.AnimationSystem?.TeethChatter?.Play(_origin, 1, 1, 1, 1); ReworkVisual.Burst(_origin, ChatterjawFusion.AuraColor, 2f);
            // Each client hurts only its local player, for 75, and only if that player is still
            // inside when the jaw shuts.
            foreach (PlayerAvatar p in FusionShared.AllPlayers()) if (ReworkAccess.Alive(p) && FusionShared.IsLocalPlayer(p) && Contact(p)) FusionShared.HurtOwnedPlayer(p, 75, _origin, _source.Enemy);
        }
        // Removed 8.65 seconds after opening, or 1.05 seconds after a snap started once it has
        // resolved.
        if (elapsed >= 8.65f || _resolved && ReworkAccess.Now - _snapTime > 1.05f) { gameObject.SetActive(false); Destroy(gameObject); }
    }
}

/*
 * ClownChainModel rebuilds one dynamic mesh of oval links strung along a sagging curve between two
 * points and places a hook head at the tip. ClownCast drives one chain: wall casts wait through a
 * tell delay, then a tip advances along a fixed heading while Step traces each newly covered
 * stretch for contacts. The caller is expected to call Step to find hits, Latch to record the
 * caught player or object, Render every frame and Dispose at the end. Render clips the drawn chain
 * to the first obstacle, re-tracing only when an endpoint moves or on a timer.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
namespace Lorrato.MutantEnemies.Core;

/// <summary>One coherent swept-link chain.</summary>
internal sealed class ClownChainModel
{
    /// <summary>
    /// 10 rings around each link with a 5-vertex cross-section gives 50 vertices per link; list
    /// capacities assume the 38-link maximum with 6 indices per vertex.
    /// </summary>
    private const int Along = 10, Cross = 5, LinkVertices = Along * Cross;
    private readonly Mesh _mesh;
    private readonly Transform _hook;
    private readonly List<Vector3> _vertices = new List<Vector3>(50 * 38);
    private readonly List<Vector3> _normals = new List<Vector3>(50 * 38);
    private readonly List<int> _triangles = new List<int>(50 * 228);
    private Vector3 _lastFrom;
    private Vector3 _lastTip;
    /// <summary>
    /// -1 makes the first Pose always rebuild, since callers pass non-negative slack.
    /// </summary>
    private float _lastSlack = -1f;

    internal ClownChainModel(Transform root)
    {
        _mesh = new Mesh { name = "Ringmaster interlocking links" };
        _mesh.MarkDynamic();
        root.gameObject.AddComponent<MeshFilter>().sharedMesh = _mesh;
        var renderer = root.gameObject.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = ClownArt.Steel;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        _hook = ClownArt.Hook(root);
    }

    internal void Pose(Vector3 from, Vector3 tip, float slack)
    {
        // Skips the rebuild while both endpoints moved under .001 units (squared .000001) and
        // slack is unchanged.
        if (slack == _lastSlack && (from - _lastFrom).sqrMagnitude < .000001f && (tip - _lastTip).sqrMagnitude < .000001f) return;
        _lastFrom = from; _lastTip = tip; _lastSlack = slack;
        float distance = Vector3.Distance(from, tip);
        _hook.gameObject.SetActive(distance > .04f);
        if (distance <= .04f) { if (_mesh.vertexCount > 0) _mesh.Clear(); return; }
        var forward = (tip - from).normalized;
        _hook.SetPositionAndRotation(tip, Quaternion.LookRotation(forward));
        // With no graphics device the hook is still placed but no mesh is built.
        if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
        // About one link per .37 units, clamped to 1..38; e.g. distance 5 gives ceil(13.5) = 14
        // links of about .357.
        int count = Mathf.Clamp(Mathf.CeilToInt(distance / .37f), 1, 38);
        float segment = distance / count;
        _vertices.Clear(); _normals.Clear(); _triangles.Clear();
        for (var link = 0; link < count; link++)
        {
            float u = (link + .5f) / count;
            // Sag is sin(pi u) × slack: zero at both ends and the full slack at the middle.
            var point = Vector3.Lerp(from, tip, u) - Vector3.up * (Mathf.Sin(Mathf.PI * u) * slack);
            // The tilt is the slope of that sag curve divided by distance; alternate links are
            // rolled -11 and 82 degrees, leaving neighbours about 93 degrees apart so they
            // interlock.
            var tangent = Quaternion.LookRotation(forward - Vector3.up * (Mathf.Cos(Mathf.PI * u) * slack * Mathf.PI / distance)) * Quaternion.Euler(0f, 0f, link % 2 == 0 ? -11f : 82f);
            for (var a = 0; a < Along; a++)
            {
                float angle = a * Mathf.PI * 2f / Along;
                var radial = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                // Half-length .65 × segment makes each link 1.3 segments long, overlapping its
                // neighbours; .071 is the half-width and .018 the tube radius.
                var axis = new Vector3(radial.x * .071f, 0f, radial.z * segment * .65f);
                for (var c = 0; c < Cross; c++)
                {
                    float section = c * Mathf.PI * 2f / Cross;
                    var outward = radial * Mathf.Cos(section) + Vector3.up * Mathf.Sin(section);
                    _vertices.Add(point + tangent * (axis + outward * .018f));
                    _normals.Add(tangent * outward);
                    int q = link * LinkVertices + a * Cross + c;
                    int qn = link * LinkVertices + a * Cross + (c + 1) % Cross;
                    // Both indices wrap by modulo, closing each link into a loop.
                    int r = link * LinkVertices + ((a + 1) % Along) * Cross + c;
                    int rn = link * LinkVertices + ((a + 1) % Along) * Cross + (c + 1) % Cross;
                    _triangles.Add(q); _triangles.Add(qn); _triangles.Add(r);
                    _triangles.Add(qn); _triangles.Add(rn); _triangles.Add(r);
                }
            }
        }
        _mesh.Clear();
        _mesh.SetVertices(_vertices);
        _mesh.SetNormals(_normals);
        _mesh.SetTriangles(_triangles, 0, true);
    }

    /// <summary>
    /// Destroys only the mesh; the hook and renderer live on the root, which ClownCast.Dispose
    /// destroys.
    /// </summary>
    internal void Dispose() => Object.Destroy(_mesh);
}

/// <summary>One visible ringmaster cast and its capture state.</summary>
internal sealed class ClownCast
{
    /// <summary>
    /// Flight to full range takes 14.5 / 24 ≈ .604 s; wall casts wait AnchorTell seconds first.
    /// </summary>
    internal const float Range = 14.5f, Speed = 24f, AnchorTell = .38f;
    private readonly GameObject _root;
    private readonly ClownChainModel _chain;
    private readonly LineRenderer _tell;
    private readonly Transform _socket;
    private readonly double _firedAt;
    /// <summary>
    /// Distance along Heading already traced by Step.
    /// </summary>
    private float _traveled;
    private Vector3 _traceFrom, _traceTo, _clipped;
    private double _retraceAt;
    private Vector3 _tip;

    internal readonly int Id;
    internal readonly bool Primary;
    internal readonly Vector3 Origin, Heading;
    internal bool Latched { get; private set; }
    internal double Expires { get; private set; }
    internal PlayerAvatar Player { get; private set; }
    internal PhysGrabObject TargetObject { get; private set; }

    internal ClownCast(int id, bool primary, Vector3 origin, Vector3 heading, Vector3 normal, double stamp)
    {
        Id = id; Primary = primary; Origin = _tip = origin; Heading = heading;
        _firedAt = stamp + (primary ? 0 : AnchorTell);
        // E.g. a wall cast stamped at 10 fires at 10.38 and expires at about 11.084 unless latched
        // or extended.
        Expires = _firedAt + (Range / Speed) + .1;
        _root = new GameObject(primary ? "Kaleidoscope thrown chain" : "Kaleidoscope wall chain");
        _chain = new ClownChainModel(_root.transform);
        if (!primary)
        {
            _socket = ClownArt.Socket(_root.transform, origin, normal);
            _tell = ClownArt.Line(_root.transform, "Wall chain direction", .028f, ClownArt.Copper);
        }
    }

    internal bool Step(double now, Transform root, out ClownContact contact)
    {
        contact = default;
        // Returns false while latched or during the tell delay.
        if (Latched || now < _firedAt) return false;
        float progress = Mathf.Min(Range, (float)(now - _firedAt) * Speed);
        // Nothing new to trace, including once progress is capped at Range.
        if (progress <= _traveled) return false;
        // Backs up .065 into the previous stretch; e.g. moving from 5.6 to 6 traces 5.535 to 6
        // with radius .15.
        float start = Mathf.Max(0, _traveled - .065f);
        bool hit = ClownPhysics.Trace(Origin + Heading * start, Origin + Heading * progress, .15f, root, false, out contact);
        _traveled = progress;
        return hit;
    }

    internal void Latch(Vector3 point, PlayerAvatar player, PhysGrabObject obj, double expires)
    {
        Latched = true; _tip = point; Player = player; TargetObject = obj; Expires = expires;
    }

    /// <summary>
    /// Only ever pushes expiry later.
    /// </summary>
    internal void Extend(double expires) => Expires = System.Math.Max(Expires, expires);

    internal void Render(double now, Vector3 mouth, Transform source)
    {
        var from = Primary ? mouth : Origin;
        if (_tell)
        {
            // The direction line shows only until the cast fires; during that time the socket
            // scale pulses between .64 and 1.
            _tell.enabled = now < _firedAt;
            if (_tell.enabled)
            {
                _tell.SetPosition(0, from); _tell.SetPosition(1, World.Reach(from, Heading, Range, source));
                if (_socket) _socket.localScale = Vector3.one * (.82f + .18f * Mathf.Sin(Time.time * Speed));
            }
        }
        // Latched tips follow the player, else the object's centre, else the fixed latch point;
        // free tips move along Heading, clamped to 0..Range.
        var requested = Latched
            ? Player ? ClownPhysics.PlayerPoint(Player) : TargetObject ? TargetObject.centerPoint : _tip
            : Origin + Heading * Mathf.Clamp((float)(now - _firedAt) * Speed, 0, Range);
        // Re-traces when either end moved more than .01 units (squared .0001) or .2 s have passed.
        if ((from - _traceFrom).sqrMagnitude > .0001f || (requested - _traceTo).sqrMagnitude > .0001f || now >= _retraceAt)
        {
            _traceFrom = from; _traceTo = requested; _retraceAt = now + .2;
            _clipped = ClownPhysics.Trace(from, requested, .031f, source, true, out var contact) ? contact.Point : requested;
        }
        requested = _clipped;
        // Latched chains sag .08 instead of .22, so they hang tighter.
        _chain.Pose(from, requested, Latched ? .08f : .22f);
    }

    internal void Dispose() { _chain.Dispose(); Object.Destroy(_root); }
}

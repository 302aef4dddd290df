/*
 * Builds a three-fork triangle around a center point that scales with its age and damages local
 * players its edges touch or sweep over. Initialize creates one breakable fork per corner;
 * breaking any fork calls the source's BreakCage. Each Update rescales the corners from the
 * center, and the cage destroys itself if its source dies or is stunned, if an edge is blocked, or
 * once it is 6.5 seconds old.
 */
using System.Linq;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Lorrato.MergedEnemyMod;

public sealed class ResonantCage : MonoBehaviour
{
    private readonly Vector3[] _anchors = new Vector3[3];
    private readonly Vector3[] _current = new Vector3[3];
    private readonly Vector3[] _previous = new Vector3[3];
    private readonly Transform[] _forks = new Transform[3];
    private readonly LineRenderer[] _edges = new LineRenderer[3];
    private readonly ReworkHitGate _hits = new();
    private ResonanceFusion _source;
    private Vector3 _center;
    private double _time;

    internal void Initialize(ResonanceFusion source, Vector3[] points, double time)
    {
        _source = source;
        // points[0] is the center, and points[1] to points[3] are the corners, so at least four
        // entries are needed.
        _center = points[0];
        _time = time;
        for (var i = 0; i < 3; i++)
        {
            // Corners are raised 0.8 so the forks and edges sit at about chest height.
            _anchors[i] = _current[i] = _previous[i] = points[i + 1] + Vector3.up * .8f;
            var fork = new GameObject("Breakable resonant tuning fork");
            fork.transform.SetParent(transform, false);
            fork.transform.position = _anchors[i];
            _forks[i] = fork.transform;
            var target = fork.AddComponent<ReworkTarget>();
            target.HitPoints = 20;
            target.Radius = .45f;
            target.Hitbox = fork.AddComponent<SphereCollider>();
            ((SphereCollider)target.Hitbox).radius = .45f;
            target.Broken = source.BreakCage;
            var body = fork.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.useGravity = false;
            fork.layer = LayerMask.NameToLayer("PhysGrabObject");
            MutationArt.Create("fork", fork.transform, _anchors[i], Vector3.one, ResonanceFusion.AuraColor);
            _edges[i] = ReworkVisual.Line(transform, ResonanceFusion.AuraColor, .12f,
                _anchors[i], _anchors[(i + 1) % 3]);
        }
        Refresh(0);
    }

    private void Refresh(double age)
    {
        var scale = ResonanceRules.Scale(age);
        for (var i = 0; i < 3; i++)
        {
            // Each corner is scaled from the raised center by the age-based factor, with the
            // corner's height offset scaled too.
            _current[i] = _center + Vector3.up * .8f + (_anchors[i] - _center - Vector3.up * .8f) * scale;
            if (_forks[i] != null) _forks[i].position = _current[i];
        }
        for (var i = 0; i < 3; i++)
        {
            _edges[i].SetPosition(0, _current[i]);
            _edges[i].SetPosition(1, _current[(i + 1) % 3]);
            // For the first 1.5 s the edges are thin and in aura color as a warning; after that
            // they turn thick and white, and damage starts.
            _edges[i].widthMultiplier = age < 1.5 ? .12f : .7f;
            _edges[i].startColor = _edges[i].endColor = age < 1.5 ? ResonanceFusion.AuraColor : Color.white;
        }
    }

    private void Update()
    {
        if (!isActiveAndEnabled || _source == null || !_source.Living || _source.Stunned)
        {
            gameObject.SetActive(false); Destroy(gameObject); return;
        }
        var age = ReworkAccess.Now - _time;
        Refresh(age);
        for (var i = 0; i < 3; i++)
            if (!ReworkAccess.Clear(_current[i], _current[(i + 1) % 3], _source.Root))
            {
                gameObject.SetActive(false); Destroy(gameObject); return;
            }
        if (age >= 1.5 && age <= 7)
            foreach (var player in FusionShared.AllPlayers())
            {
                if (!ReworkAccess.Alive(player) || !FusionShared.IsLocalPlayer(player)) continue;
                var target = ReworkAccess.Chest(player);
                var inside = false;
                for (var i = 0; i < 3; i++)
                {
                    var next = (i + 1) % 3;
                    // The two triangles cover the area an edge swept between last frame and this
                    // one, so a fast-moving edge still hits players it passed over.
                    var insideCurrent = ResonanceRules.InsideTriangle(target.x, target.z,
                        _previous[i].x, _previous[i].z, _previous[next].x, _previous[next].z,
                        _current[next].x, _current[next].z) ||
                        ResonanceRules.InsideTriangle(target.x, target.z,
                            _previous[i].x, _previous[i].z, _current[next].x, _current[next].z,
                            _current[i].x, _current[i].z);
                    // A player is hit when their chest is near the edge's height inside the swept
                    // area, or within 0.65 of the edge, and there is a clear line to the corner.
                    if ((Mathf.Abs(target.y - (_current[i].y + _current[next].y) * .5f) <= .65f &&
                         insideCurrent ||
                         FusionShared.DistanceToSegment(target, _current[i], _current[next]) <= .65f) &&
                        ReworkAccess.Clear(target, _current[i], _source.Root))
                    { inside = true; }
                }
                if (inside && _hits.Take(ReworkAccess.PlayerId(player), ReworkAccess.Now,
                    double.PositiveInfinity))
                    FusionShared.HurtOwnedPlayer(player, ReworkRules.WaveDamage, target, _source.Enemy);
            }
        // The positions are saved after the damage checks, so the next frame's sweep starts from
        // this frame's edges.
        for (var i = 0; i < 3; i++) _previous[i] = _current[i];
        if (age >= 6.5) { gameObject.SetActive(false); Destroy(gameObject); }
    }
}

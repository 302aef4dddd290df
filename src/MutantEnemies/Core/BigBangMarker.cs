using UnityEngine;

namespace Lorrato.MutantEnemies.Core;

/// <summary>
/// The floor warning for one Big Bang hazard: ring segments at the danger radius, a fill disc
/// that grows until the hit lands, an arrow along a roll and a sky beam over a falling bomb.
/// Timed from the shared clock, it removes itself once its duration has passed.
/// </summary>
public sealed class BigBangMarker : MonoBehaviour
{
    private const int Segments = 16;
    private readonly Transform[] _ring = new Transform[Segments];
    private Transform _fill, _arrow, _beam;
    private float _radius, _duration;
    private double _born;

    /// <summary>0 when the warning appears, 1 when the hit lands.</summary>
    internal float Progress => Mathf.Clamp01((float)(World.Now - _born) / _duration);

    internal void Configure(Vector3 position, float radius, double born, float duration, Vector3 arrow, bool skyDrop)
    {
        transform.position = position;
        _radius = Mathf.Max(0.5f, radius);
        _born = born;
        _duration = Mathf.Max(0.1f, duration);
        // Each segment spans its share of the circumference: 2πr / 16.
        float span = 2f * Mathf.PI * _radius / Segments;
        for (int i = 0; i < Segments; i++)
        {
            float angle = i * 360f / Segments;
            Transform segment = BigBangArt.Piece("Segment", transform);
            segment.localRotation = Quaternion.Euler(0f, angle, 0f);
            segment.localPosition = segment.localRotation * Vector3.forward * _radius + Vector3.up * 0.03f;
            segment.localScale = new Vector3(span, 1f, 1f);
            _ring[i] = segment;
        }
        _fill = BigBangArt.Piece("FillDisc", transform, BigBangArt.FillDiscMaterial);
        _fill.localPosition = Vector3.up * 0.02f;
        arrow.y = 0f;
        if (arrow.sqrMagnitude > 0.01f)
        {
            _arrow = BigBangArt.Piece("Arrow", transform);
            _arrow.localRotation = World.FlatLook(arrow);
            _arrow.localPosition = Vector3.up * 0.04f;
            _arrow.localScale = Vector3.one * _radius;
        }
        if (skyDrop)
        {
            _beam = BigBangArt.Piece("SkyBeam", transform, BigBangArt.SkyBeamMaterial);
            _beam.localScale = new Vector3(_radius, 1f, _radius);
        }
        Pose();
    }

    private void Update()
    {
        if (World.Now - _born >= _duration) { Destroy(gameObject); return; }
        Pose();
    }

    private void Pose()
    {
        float t = Progress;
        // The disc fills the ring as the hit nears; the ring pulses faster toward the end.
        if (_fill != null)
        {
            _fill.localScale = new Vector3(_radius * t, 1f, _radius * t);
            BigBangArt.Glow(_fill, Color.Lerp(BigBangArt.Phase1Color, BigBangArt.Phase3Color, t), 0.4f + t);
        }
        float pulse = 0.8f + Mathf.Abs(Mathf.Sin((float)(World.Now - _born) * (4f + t * 10f))) * 1.2f;
        foreach (Transform segment in _ring)
            if (segment != null) BigBangArt.Glow(segment, BigBangArt.Phase2Color, pulse);
        if (_arrow != null) BigBangArt.Glow(_arrow, BigBangArt.Phase2Color, pulse);
        if (_beam != null) BigBangArt.Glow(_beam, BigBangArt.Phase3Color, 0.5f + t);
    }
}

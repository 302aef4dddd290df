/*
 * Draws the Mindward barrier as a set of child meshes: an outer dome shell, an inner shell, two
 * tilted gyro rings and a floor ring. Awake builds every part once through MakePart. UpdateVisual
 * then repositions, scales, spins and re-materials them from the centre, radius, mode and camera
 * flag it is given. In the collapsed mode, or at a tiny radius, it hides every renderer. The floor
 * ring shows only in the expanded mode, where it is fitted to the ground with a downward raycast.
 */
using UnityEngine;

namespace Lorrato.MutantEnemies.Core;

/// <summary>
/// Visual layer for the Mindward only: translucent field with a single gentle pulse.
/// Hit "explosion" stays on the shared ripple/shatter path.
/// </summary>
internal sealed class MindwardDomeVisual : MonoBehaviour
{
    /// <summary>
    /// Cached shader ID for the texture tiling/offset vector, which is written to scroll the
    /// shell's texture without touching the shared material.
    /// </summary>
    private static readonly int MainTexStId = Shader.PropertyToID("_MainTex_ST");
    /// <summary>
    /// Only this layer is hit by the floor-ring raycast, and trigger colliders are ignored there
    /// too.
    /// </summary>
    private static readonly LayerMask GroundMask = (LayerMask)Layers.Default;

    private MeshRenderer _outerRenderer;
    private MeshRenderer _innerRenderer;
    private Transform _outerTransform;
    private Transform _innerTransform;
    private Transform _floorRing;
    private MeshRenderer _floorRenderer;
    /// <summary>
    /// Awake fills both ring slots; UpdateVisual drives them together, telling them apart by index.
    /// </summary>
    private readonly Transform[] _gyroRings = new Transform[2];
    private readonly MeshRenderer[] _gyroRenderers = new MeshRenderer[2];
    /// <summary>
    /// Reused each call, so the per-renderer scroll values are set without allocating a new block
    /// or cloning the material.
    /// </summary>
    private readonly MaterialPropertyBlock _scrollBlock = new();

    internal float DisplayRadius { get; private set; }
    /// <summary>
    /// Both the object and the outer renderer must be live, because UpdateVisual disables renderers
    /// rather than deactivating the GameObject.
    /// </summary>
    internal bool DomeVisible => gameObject.activeSelf && _outerRenderer != null && _outerRenderer.enabled;

    /// <summary>
    /// Calls MindwardArt.Prewarm before reading any of its meshes or materials, then builds all
    /// five child parts.
    /// </summary>
    private void Awake()
    {
        MindwardArt.Prewarm();
        var o = MakePart("OuterDome", MindwardArt.DomeMesh, MindwardArt.PersonalDomeMaterial);
        _outerTransform = o.Item1;
        _outerRenderer = o.Item2;

        var i = MakePart("InnerDome", MindwardArt.DomeMesh, MindwardArt.PersonalDomeMaterial);
        _innerTransform = i.Item1;
        _innerRenderer = i.Item2;

        for (var g = 0; g < _gyroRings.Length; g++)
        {
            var ring = MakePart("GyroRing" + g, MindwardArt.RingMesh, MindwardArt.RingPersonalMaterial);
            _gyroRings[g] = ring.Item1;
            _gyroRenderers[g] = ring.Item2;
        }

        var floor = MakePart("FloorBoundaryRing", MindwardArt.RingMesh, MindwardArt.RingPersonalMaterial);
        _floorRing = floor.Item1;
        _floorRenderer = floor.Item2;
    }

    /// <summary>
    /// Each part is a child at local identity, so it follows this object's position. Shadows and
    /// probes are turned off for these translucent effect meshes.
    /// </summary>
    private (Transform, MeshRenderer) MakePart(string partName, Mesh mesh, Material mat)
    {
        var go = new GameObject("Mindward " + partName);
        go.transform.SetParent(transform, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var r = go.AddComponent<MeshRenderer>();
        r.sharedMaterial = mat;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;
        r.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
        r.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
        return (go.transform, r);
    }

    /// <summary>Field pulse is a slow scale on the outer shell.</summary>
    internal void UpdateVisual(Vector3 center, float radius, MindwardBarrierMode mode, bool localCameraInside)
    {
        // DisplayRadius is recorded even when the dome is hidden. For example, a collapsed ward
        // still reports the radius it was given.
        DisplayRadius = radius;
        if (mode == MindwardBarrierMode.Collapsed || radius <= 0.08f)
        {
            if (_outerRenderer != null) _outerRenderer.enabled = false;
            if (_innerRenderer != null) _innerRenderer.enabled = false;
            for (var g = 0; g < _gyroRenderers.Length; g++)
                if (_gyroRenderers[g] != null) _gyroRenderers[g].enabled = false;
            if (_floorRenderer != null) _floorRenderer.enabled = false;
            return;
        }

        // The world rotation is reset so that the children's local rotations are measured from
        // world axes, whatever the parent does.
        transform.position = center;
        transform.rotation = Quaternion.identity;
        var expanded = mode == MindwardBarrierMode.Expanded;
        var t = Time.time;
        // The pulse swings the scale by ±1.8%, faster when expanded. For radius 4, the shell scale
        // varies between about 3.93 and 4.07.
        var breath = 1f + 0.018f * Mathf.Sin(t * (expanded ? 6.5f : 2.6f));
        // The interior material takes precedence: a camera inside the ward sees it in either mode.
        var shell = localCameraInside ? MindwardArt.InteriorDomeMaterial
            : expanded ? MindwardArt.ExpandedDomeMaterial : MindwardArt.PersonalDomeMaterial;
        var ring = expanded ? MindwardArt.RingExpandedMaterial : MindwardArt.RingPersonalMaterial;

        _outerRenderer.enabled = true;
        _outerRenderer.sharedMaterial = shell;
        _outerTransform.localScale = Vector3.one * (radius * breath);
        _outerTransform.localRotation = Quaternion.Euler(t * 7f, t * (expanded ? 28f : 12f), 0f);

        // Inner shell off: one clean translucent shell.
        _innerRenderer.enabled = false;

        // Scrolling is applied only if the chosen shader exposes the tiling/offset property. The
        // offset drifts at 0.06 and −0.11 units per second.
        if (shell.HasProperty(MainTexStId))
        {
            var tiling = expanded ? 2.4f : 1.3f;
            _scrollBlock.SetVector(MainTexStId, new Vector4(tiling, tiling, t * 0.06f, -t * 0.11f));
            _outerRenderer.SetPropertyBlock(_scrollBlock);
        }

        var ringSpin = expanded ? 72f : 28f;
        for (var g = 0; g < _gyroRings.Length; g++)
        {
            _gyroRenderers[g].enabled = true;
            _gyroRenderers[g].sharedMaterial = ring;
            var tilt = g == 0 ? 34f : -34f;
            var scale = radius * (expanded ? 1.004f : 1.02f);
            _gyroRings[g].localScale = Vector3.one * scale;
            // The rings are tilted ±34° with a ±6° wobble and spin in opposite directions. The
            // second ring is also rolled 18°, so the two never coincide.
            _gyroRings[g].localRotation = Quaternion.Euler(tilt + Mathf.Sin(t * 1.3f + g) * 6f, t * (g == 0 ? ringSpin : -ringSpin), g * 18f);
        }

        if (expanded)
        {
            _floorRenderer.enabled = true;
            _floorRenderer.sharedMaterial = ring;
            var floorPos = center + Vector3.down * 0.6f;
            var floorNormal = Vector3.up;
            // The ray starts 0.25 above the centre and reaches 4.5 down. On a miss, the ring stays
            // 0.6 below the centre, facing straight up.
            if (Physics.Raycast(center + Vector3.up * 0.25f, Vector3.down, out var floorHit, 4.5f, GroundMask, QueryTriggerInteraction.Ignore))
            {
                // Nudged 0.03 off the surface along its normal, so the ring sits just above the
                // hit ground.
                floorPos = floorHit.point + floorHit.normal * 0.03f;
                floorNormal = floorHit.normal;
            }
            _floorRing.position = floorPos;
            // Aligns the ring's up axis to the ground normal first, then spins it about that
            // normal at 40° per second.
            _floorRing.rotation = Quaternion.FromToRotation(Vector3.up, floorNormal) * Quaternion.Euler(0f, t * 40f, 0f);
            _floorRing.localScale = Vector3.one * (radius * 0.995f);
        }
        else
        {
            _floorRenderer.enabled = false;
        }
    }
}

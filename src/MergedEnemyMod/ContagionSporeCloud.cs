/*
 * Runs a spore cloud that warns for one second and then stays active for the given lifetime. Each
 * client picks its local player as victim and checks every frame whether they are inside the
 * radius and in sight of the cloud centre. While active, exposure time is handed to HazardTiming,
 * which decides when damage applies. The ring and light turn toward red as exposure nears the
 * threshold, and fade out over the last 0.6 s.
 */
using Photon.Pun;
using UnityEngine;

namespace Lorrato.MergedEnemyMod;

/// <summary>Terrain-blocked damage cloud with a one-second warning.</summary>
public sealed class ContagionSporeCloud : MonoBehaviour
{
    const float WarningSeconds = 1f;
    static readonly int CoverMask = LayerMask.GetMask("Default");
    Enemy _source;
    Transform _sourceRoot;
    PlayerAvatar _victim;
    LineRenderer _boundary;
    Material _material;
    Light _light;
    float _radius, _lifetime, _threshold, _age, _exposure;
    int _damage;
    bool _victimExposed;
    /// <summary>
    /// Reused raycast buffer. When all 24 slots fill, IsExposed treats the player as covered.
    /// </summary>
    readonly RaycastHit[] _hits = new RaycastHit[24];

    public void Initialize(Vector3 center, Enemy source, float radius, float lifetime,
        float exposureSeconds, int damage)
    {
        transform.position = center; _source = source;
        // The enemy's own colliders are skipped as cover, so the source cannot shield a player
        // from its own cloud.
        _sourceRoot = source != null ? source.GetComponentInParent<EnemyParent>()?.transform : null;
        _radius = radius; _lifetime = lifetime; _threshold = exposureSeconds; _damage = damage;
        _boundary = gameObject.AddComponent<LineRenderer>();
        _boundary.useWorldSpace = false; _boundary.loop = true; _boundary.positionCount = 48;
        _boundary.widthMultiplier = 0.1f; _boundary.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        _material = MutationArt.NewTellMaterial();
        if (_material != null) _boundary.sharedMaterial = _material;
        for (int i = 0; i < 48; i++)
        {
            float angle = i * Mathf.PI * 2f / 48f;
            _boundary.SetPosition(i, new Vector3(Mathf.Cos(angle) * radius, 0.12f, Mathf.Sin(angle) * radius));
        }
        var glowObject = new GameObject("SporeGlow");
        glowObject.transform.SetParent(transform, false);
        glowObject.transform.localPosition = Vector3.up;
        _light = glowObject.AddComponent<Light>();
        _light.type = LightType.Point; _light.color = ContagionFusion.AuraColor;
        _light.range = radius * 2f; _light.shadows = LightShadows.None;
    }

    void Update()
    {
        float previous = _age;
        _age += Time.deltaTime;
        // Total life is the warning plus the lifetime.
        if (_age >= WarningSeconds + _lifetime) { Destroy(gameObject); return; }
        // The victim is the first local player found. It is cached until it becomes null.
        if (_victim == null)
            foreach (var player in FusionShared.AllPlayers())
                if (player != null && FusionShared.IsLocalPlayer(player)) { _victim = player; break; }
        bool active = _age >= WarningSeconds;
        bool hasVictim = _victim != null && !FusionShared.IsPlayerDisabled(_victim);
        _victimExposed = hasVictim && IsExposed(_victim);
        // Exposure only builds while active and with a usable victim. Otherwise it resets to zero.
        if (hasVictim && active)
        {
            // Uses the previous and current age together with the window bounds, not just
            // Time.deltaTime.
            float deltaTime = HazardTiming.ActiveDelta(previous, _age, WarningSeconds, _lifetime);
            if (HazardTiming.Exposure(ref _exposure, deltaTime, _threshold, _victimExposed))
                FusionShared.HurtOwnedPlayer(_victim, _damage, transform.position, _source);
        }
        else _exposure = 0f;
        // Heat is exposure as a share of the threshold. For example, 0.5 s against a 2 s threshold
        // gives 0.25.
        float heat = Mathf.Clamp01(_exposure / _threshold);
        var colour = active ? Color.Lerp(ContagionFusion.AuraColor, Color.red, heat) : Color.yellow;
        // Alpha falls over the final 0.6 s. With a lifetime of 5, an age of 5.7 gives (6 - 5.7) /
        // 0.6 = 0.5.
        colour.a = Mathf.Clamp01((WarningSeconds + _lifetime - _age) / 0.6f);
        if (_boundary != null)
        {
            _boundary.startColor = _boundary.endColor = colour;
            _boundary.widthMultiplier = 0.1f + heat * 0.2f;
        }
        if (_light != null) _light.intensity = active ? 3f + heat * 5f : 1f;
    }

    bool IsExposed(PlayerAvatar player)
    {
        Vector3 delta = player.transform.position - transform.position;
        // A cylinder test: within 2.5 vertically and inside the radius horizontally.
        if (Mathf.Abs(delta.y) > 2.5f || delta.x * delta.x + delta.z * delta.z > _radius * _radius) return false;
        Vector3 origin = transform.position + Vector3.up;
        Vector3 target = player.transform.position + Vector3.up * 0.8f;
        Vector3 path = target - origin;
        float length = path.magnitude;
        // Almost identical endpoints count as exposed, which avoids dividing by a near-zero
        // length.
        if (length < 0.01f) return true;
        int count = Physics.RaycastNonAlloc(origin, path / length, _hits, length, CoverMask,
            QueryTriggerInteraction.Ignore);
        if (count == _hits.Length) return false;
        // The first hit that belongs neither to the player nor to the source enemy blocks the
        // spores.
        for (int i = 0; i < count; i++)
        {
            var collider = _hits[i].transform;
            if (collider == null || collider.IsChildOf(player.transform)) continue;
            if (_sourceRoot != null && collider.IsChildOf(_sourceRoot)) continue;
            return false;
        }
        return true;
    }

    void OnDestroy() { if (_material != null) Destroy(_material); }
}

/*
 * Gives an enemy a coloured point light that follows its physics body or centre each late frame.
 * Attach creates the light once per enemy or just recolours an existing one. LateUpdate finds the
 * body lazily, moves the light to the body's midpoint and switches it off while the enemy is
 * suppressed, unspawned, despawning or inactive.
 */
using UnityEngine;
using Object = UnityEngine.Object;

namespace Lorrato.MutantEnemies.Core;

// World light must be written after every source that can move or move the body.
[DefaultExecutionOrder(10_000)]
public sealed class Aura : MonoBehaviour
{
    internal const float Range = 6f;
    internal const float Intensity = 12f;
    private Enemy? _enemy;
    private EnemyParent? _parent;
    private Light? _light;
    private PhysGrabObject? _body;
    private EnemyOogly? _oogly;

    internal bool Suppressed { get; set; }

    /// <summary>
    /// An aura already anywhere under the enemy, including inactive children, is only recoloured;
    /// range and intensity come from the config entries and are read only when the light is
    /// created.
    /// </summary>
    public static Aura Attach(Enemy enemy, UnityEngine.Color color)
    {
        var existing = enemy.GetComponentInChildren<Aura>(true);
        if (existing != null) { existing._light!.color = color; return existing; }
        var holder = new GameObject("Mutant aura");
        holder.transform.SetParent(enemy.transform, false);
        var aura = holder.AddComponent<Aura>();
        aura._enemy = enemy;
        aura._parent = enemy.GetComponentInParent<EnemyParent>();
        aura._oogly = enemy.GetComponent<EnemyOogly>();
        var lantern = holder.AddComponent<Light>();
        lantern.type = LightType.Point;
        lantern.shadows = LightShadows.None;
        lantern.renderMode = LightRenderMode.ForcePixel;
        lantern.range = Lorrato.MergedEnemyMod.Plugin.MutationAuraRange.Value;
        lantern.intensity = Lorrato.MergedEnemyMod.Plugin.MutationAuraIntensity.Value;
        lantern.color = color;
        aura._light = lantern;
        return aura;
    }

    private void LateUpdate()
    {
        // Once the enemy is destroyed, the holder removes itself.
        if (_enemy == null) { Destroy(gameObject); return; }
        // The body lookup repeats every frame until a PhysGrabObject is found, preferring
        // EnemyOogly's rigidbody over the reflected enemy body field.
        if (_body == null)
        {
            Component? origin = _oogly != null && _oogly.rb != null ? _oogly.rb : Native.EnemyBody?.GetValue(_enemy) as Component;
            _body = origin != null ? origin.GetComponent<PhysGrabObject>() : null;
        }
        // Fallback order is the physics body, then CenterTransform, then the enemy's own
        // transform.
        var transform = _body != null ? _body.transform : _enemy.CenterTransform != null ? _enemy.CenterTransform : _enemy.transform;
        // midPointOffset is in the body's local space, so it is transformed before it is used as a
        // world position.
        base.transform.position = _body != null ? transform.TransformPoint(_body.midPointOffset) : transform.position;
        // An enemy without an EnemyParent counts as spawned.
        bool spawned = _parent == null || Native.Get(Native.ParentSpawned, _parent, true);
        _light!.enabled = !Suppressed && spawned && _enemy.CurrentState != EnemyState.Despawn && transform.gameObject.activeInHierarchy;
    }
}

/*
 * Draws a short-lived electric arc between two world points on its own LineRenderer, and
 * separately plays a harmless copy of the stun mine's lightning particles and sound. Create puts
 * the component on a new child object, and Awake then builds the renderer and a per-instance
 * material. Draw stores the endpoints, tint, width and expiry, then renders at once. LateUpdate
 * redraws every frame until the expiry passes and then disables the line. Impact is static and
 * needs no instance.
 */
using System.Linq;
using Lorrato.MutantEnemies.Mutations;
using UnityEngine;

namespace Lorrato.MutantEnemies.Core
{
    public sealed class NativeElectricVisual : MonoBehaviour
    {
        private LineRenderer _line;
        private Material _material;
        private Vector3 _from, _to;
        /// <summary>
        /// _expires is a Time.time deadline. Its default of 0 keeps a new arc hidden in LateUpdate
        /// until Draw is called.
        /// </summary>
        private float _expires, _strength, _width;
        private Color _tint;
        /// <summary>
        /// Holds the tint last written into the material, so SetColor runs only when the tint
        /// changes. It starts as transparent black, so a tint of exactly that value is never
        /// written.
        /// </summary>
        private Color _materialTint;
        private bool _straight;
        /// <summary>
        /// Static and shared by every instance. Each instance makes its own Material copy from it
        /// and never draws with it directly.
        /// </summary>
        private static Material _nativeLine;
        /// <summary>
        /// Static and resolved lazily by Impact. It stays null, and the search is repeated on later
        /// calls, until a stun mine component is found.
        /// </summary>
        private static ItemMineStun _mine;

        internal static NativeElectricVisual Create(Transform parent)
        {
            GameObject host = new GameObject("Mutant native electric arc");
            host.transform.SetParent(parent, false);
            return host.AddComponent<NativeElectricVisual>();
        }

        private void Awake()
        {
            // The search runs only while no native material has been found, so every new instance
            // retries until one succeeds.
            if (_nativeLine == null)
            {
                foreach (LineBetweenTwoPoints native in Resources.FindObjectsOfTypeAll<LineBetweenTwoPoints>())
                {
                    Transform child = native.transform.Find("Line");
                    LineRenderer renderer = child != null ? child.GetComponent<LineRenderer>() : null;
                    if (renderer?.sharedMaterial != null) { _nativeLine = renderer.sharedMaterial; break; }
                }
            }
            _line = gameObject.AddComponent<LineRenderer>();
            _line.useWorldSpace = true;
            _line.positionCount = 10;
            _line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _line.receiveShadows = false;
            // Falls back in order: a copy of the native line material, then
            // NativeTellStyle.NewMaterial, then a Sprites/Default material. The middle step can
            // return null.
            _material = _nativeLine != null ? new Material(_nativeLine) : NativeTellStyle.NewMaterial() ?? new Material(Shader.Find("Sprites/Default"));
            _line.sharedMaterial = _material;
            _line.enabled = false;
        }

        internal void Draw(Vector3 from, Vector3 to, float strength = 0.35f, float width = 0.035f,
            float duration = 0.3f, Color? tint = null, bool straight = false)
        {
            _from = from; _to = to; _strength = strength; _width = width;
            _expires = Time.time + duration;
            // A null tint means PowerLeech.Tint is used. For example, with duration 0.3 the arc
            // keeps redrawing until 0.3 s of game time after this call.
            _tint = tint ?? PowerLeech.Tint;
            _straight = straight;
            Render();
        }

        /// <summary>
        /// Zeroing the deadline stops LateUpdate from re-enabling the line on the next frame.
        /// </summary>
        internal void Hide() { _expires = 0f; _line.enabled = false; }

        private void LateUpdate()
        {
            if (Time.time >= _expires) { _line.enabled = false; return; }
            Render();
        }

        private void Render()
        {
            _line.enabled = true;
            _line.widthMultiplier = _width;
            if (_materialTint != _tint)
            {
                _materialTint = _tint;
                foreach (string property in new[] { "_Color", "_EmissionColor", "_AlbedoColor" })
                {
                    if (_material.HasProperty(property)) _material.SetColor(property, _tint);
                }
            }
            // The start color is halfway to white. For example, a red tint (1,0,0,1) starts at
            // (1,0.5,0.5,1) and ends at pure red.
            _line.startColor = Color.Lerp(_tint, Color.white, 0.5f);
            _line.endColor = _tint;
            if (_straight)
            {
                _line.positionCount = 2;
                _line.SetPosition(0, _from); _line.SetPosition(1, _to);
                return;
            }
            // The count is set back to 10 because an earlier straight draw may have left it at 2.
            _line.positionCount = 10;
            // The instance ID modulo 137 gives each arc its own value, whose magnitude stays under
            // 137.
            LineBetweenTwoPoints.DrawLightningArc(_line, _from, _to, GetInstanceID() % 137, _strength);
        }

        internal static void Impact(Vector3 position)
        {
            // The lookup order is: the Resources prefab path, then any item whose name or prefab
            // name contains "Stun", then any item prefab that carries an ItemMineStun.
            if (_mine == null)
            {
                GameObject prefab = Resources.Load<GameObject>("Items/Item Mine Stun");
                _mine = prefab?.GetComponent<ItemMineStun>()
                    ?? System.Linq.Enumerable.Where(REPOLib.Modules.Items.AllItems,
                        i => i?.prefab != null && ((!string.IsNullOrEmpty(i.name) && i.name.IndexOf("Stun", System.StringComparison.OrdinalIgnoreCase) >= 0)
                        || (!string.IsNullOrEmpty(i.prefab.PrefabName) && i.prefab.PrefabName.IndexOf("Stun", System.StringComparison.OrdinalIgnoreCase) >= 0)))
                        .Select(i => i.prefab.Prefab?.GetComponent<ItemMineStun>()).FirstOrDefault(i => i != null)
                    ?? System.Linq.Enumerable.Where(REPOLib.Modules.Items.AllItems, i => i?.prefab?.Prefab != null)
                        .Select(i => i.prefab.Prefab.GetComponent<ItemMineStun>()).FirstOrDefault(i => i != null);
            }

            // Spawn the VFX inside a disabled wrapper, disable its colliders and
            // HurtColliders, play the cue one-shot, then drop the host.
            if (_mine?.particleLightning != null)
            {
                GameObject host = new GameObject("Mutant harmless native electricity");
                // Instantiating under an inactive host means the particle object's components are
                // not awakened before their colliders and HurtColliders are switched off.
                host.SetActive(false);
                ParticleSystem instance = Object.Instantiate(_mine.particleLightning, position, Quaternion.identity, host.transform);
                foreach (Collider c in instance.GetComponentsInChildren<Collider>(true))
                    c.enabled = false;
                foreach (HurtCollider h in instance.GetComponentsInChildren<HurtCollider>(true))
                    h.enabled = false;
                host.SetActive(true);
                instance.gameObject.SetActive(true);
                instance.Play(true);
                // The particles are destroyed along with the host after 1.5 s. The sound is played
                // separately at the same position.
                Object.Destroy(host, 1.5f);
                _mine.soundElectricity?.Play(position);
            }
        }

        /// <summary>
        /// Only this instance's material copy is destroyed. The shared static source material is
        /// left alone.
        /// </summary>
        private void OnDestroy() { if (_material != null) Destroy(_material); }
    }
}

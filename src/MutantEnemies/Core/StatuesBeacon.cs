/*
 * Attaches a violet point light to a loot object and keeps it over the loot's centre of mass.
 * Target gives a small light with a quick pulse. Mark upgrades it to the stolen state, with a
 * wider light, a slower and stronger pulse, and a 5-unit vertical line. Unmark removes only
 * beacons that are not stolen. LateUpdate destroys the beacon when the loot is gone or dead, when
 * its time runs out, or when a stolen loot has been held long enough.
 */
using UnityEngine;

namespace Lorrato.MutantEnemies.Core
{
    public sealed class StatuesBeacon : MonoBehaviour
    {
        private static readonly Color Violet = new Color(0.62f, 0.45f, 1f, 0.85f);
        private PhysGrabObject _loot;
        private Light _light;
        private LineRenderer _pillar;
        private double _until;
        private double _grabbedAt = -1d;
        private bool Stolen { get { return _pillar != null; } }

        private static StatuesBeacon Ensure(PhysGrabObject loot)
        {
            // Includes inactive children, so one loot object never gets two beacons.
            var found = loot.GetComponentInChildren<StatuesBeacon>(true);
            if (found != null) return found;
            var go = new GameObject("Statues loot beacon");
            go.transform.SetParent(loot.transform, false);
            found = go.AddComponent<StatuesBeacon>();
            found._loot = loot;
            found._light = go.AddComponent<Light>();
            found._light.type = LightType.Point;
            found._light.shadows = LightShadows.None;
            found._light.color = Violet;
            return found;
        }

        internal static void Target(PhysGrabObject loot, double until)
        {
            if (loot == null) return;
            var beacon = Ensure(loot);
            // A stolen beacon ignores Target, so its range and end time are not cut back.
            if (beacon.Stolen) return;
            beacon._until = until;
            beacon._light.range = 2.2f;
        }

        internal static void Mark(PhysGrabObject loot, double until)
        {
            if (loot == null) return;
            var beacon = Ensure(loot);
            if (beacon._pillar == null)
            {
                beacon._pillar = ClownArt.Line(beacon.transform, "Stolen loot pillar", 0.06f, Violet);
                beacon._pillar.useWorldSpace = true;
            }
            beacon._light.range = 4.5f;
            beacon._until = until;
            // Marking resets the hold timer.
            beacon._grabbedAt = -1d;
        }

        internal static void Unmark(PhysGrabObject loot)
        {
            var beacon = loot != null ? loot.GetComponentInChildren<StatuesBeacon>(true) : null;
            if (beacon != null && !beacon.Stolen) Destroy(beacon.gameObject);
        }

        private void LateUpdate()
        {
            double now = World.Now;
            if (_loot == null || _loot.dead || now >= _until) { Destroy(gameObject); return; }
            if (Stolen && _loot.playerGrabbing.Count > 0)
            {
                // The timer starts at the first grab seen and is not cleared when the grab ends. A
                // stolen beacon goes once more than 0.6 has passed on World.Now since that first
                // grab and someone is holding the loot.
                if (_grabbedAt < 0d) _grabbedAt = now;
                else if (now - _grabbedAt > 0.6) { Destroy(gameObject); return; }
            }
            var point = _loot.rb != null ? _loot.rb.worldCenterOfMass : _loot.transform.position;
            transform.position = point;
            float pulse = 0.5f + 0.5f * Mathf.Sin((float)now * (Stolen ? 4f : 7f));
            // Stolen intensity swings from 1.4 to 2.6, and target intensity from 0.6 to 1.5.
            _light.intensity = Stolen ? 1.4f + 1.2f * pulse : 0.6f + 0.9f * pulse;
            if (_pillar == null) return;
            _pillar.SetPosition(0, point);
            _pillar.SetPosition(1, point + Vector3.up * 5f);
            _pillar.widthMultiplier = 0.045f + 0.03f * pulse;
        }
    }
}

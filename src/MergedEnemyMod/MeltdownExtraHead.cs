/*
 * Drives one extra head on the host. Launch throws it forward and slightly upward. Each physics
 * step then steers it horizontally toward the nearest player within 40 m and caps its horizontal
 * speed. When the flight time runs out, it triggers an explosion on all clients and destroys
 * itself 0.3 s later. Launch must be called first; an unlaunched head is destroyed only when the
 * run leaves a level. Other clients run only the explosion RPC, which hides the renderers after
 * the blast.
 */
using Photon.Pun;
using UnityEngine;

namespace Lorrato.MergedEnemyMod
{
    public class MeltdownExtraHead : MonoBehaviour
    {
        private PhotonView _pv;
        private Rigidbody _rb;
        private ParticleScriptExplosion _explosion;
        private bool _launched;
        private bool _exploding;
        private float _flightTimer;
        private float _destroyTimer;
        private float _factor = 1f;

        void Awake()
        {
            _pv = GetComponent<PhotonView>();
            // Uses the rigidbody of a PhysGrabObject if there is one, otherwise a plain Rigidbody
            // on the same object.
            _rb = GetComponent<PhysGrabObject>()?.rb ?? GetComponent<Rigidbody>();
            _explosion = GetComponent<ParticleScriptExplosion>();
            Animator a = GetComponent<Animator>();
            if (a != null) a.enabled = false;
        }

        public void Launch(float factor, Vector3 forward)
        {
            _factor = factor;
            _flightTimer = Plugin.MeltdownHeadFlightSeconds.Value;
            _launched = true;
            if (_rb != null)
            {
                _rb.isKinematic = false;
                // Moves 30% of the way toward up; for example, forward (1,0,0) becomes
                // (0.7,0.3,0). That vector is not normalized (length about 0.76), so the impulse
                // is about 15 rather than 20.
                Vector3 dir = Vector3.Lerp(forward.normalized, Vector3.up, 0.3f);
                _rb.AddForce(dir * 20f, ForceMode.Impulse);
                _rb.AddTorque(Vector3.right * 0.25f, ForceMode.Impulse);
            }
        }

        void FixedUpdate()
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            // Leaving the level destroys the head at once, even mid-flight.
            if (!SemiFunc.RunIsLevel()) { DestroySelf(); return; }

            if (_exploding)
            {
                _destroyTimer -= Time.fixedDeltaTime;
                if (_destroyTimer <= 0f) DestroySelf();
                return;
            }
            if (!_launched) return;
            // Without a rigidbody, the head only waits out its flight time and is destroyed
            // without exploding.
            if (_rb == null)
            {
                _flightTimer -= Time.fixedDeltaTime;
                if (_flightTimer <= 0f) DestroySelf();
                return;
            }

            PlayerAvatar nearest = FusionShared.NearestPlayer(_rb.position, 40f);
            if (nearest != null)
            {
                Vector3 to = nearest.transform.position - _rb.position;
                to.y = 0f;
                // Homing is horizontal only and skipped when the player is within 0.1 m on the
                // ground plane. The force scales with the factor but never drops below half; for
                // example, a factor of 0.3 still pushes at 0.5.
                if (to.sqrMagnitude > 0.01f)
                    _rb.AddForce(to.normalized * Plugin.MeltdownHomingForce.Value * Mathf.Max(0.5f, _factor), ForceMode.Force);
            }

            // For example, a base speed of 10 with factor 1.5 caps at 15. A horizontal velocity of
            // (12,12), magnitude about 17, becomes about (10.6,10.6), and vertical velocity is
            // kept so the head still falls.
            float safeMax = Plugin.MeltdownBaseSpeed.Value * _factor;
            Vector3 vel = _rb.linearVelocity;
            Vector3 hv = new Vector3(vel.x, 0f, vel.z);
            if (hv.magnitude > safeMax)
            {
                hv = hv.normalized * safeMax;
                _rb.linearVelocity = new Vector3(hv.x, vel.y, hv.z);
            }

            _flightTimer -= Time.fixedDeltaTime;
            if (_flightTimer <= 0f)
            {
                _exploding = true;
                _destroyTimer = 0.3f;
                if (SemiFunc.IsMultiplayer() && _pv != null) _pv.RPC("ExplodeRPC", RpcTarget.All, _rb.position);
                else ExplodeRPC(_rb.position);
            }
        }

        [PunRPC]
        void ExplodeRPC(Vector3 pos, PhotonMessageInfo info = default)
        {
            if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(info)) return;
            // Spawn failures are swallowed so that the renderers are still hidden.
            try { _explosion?.Spawn(pos, 2f, Plugin.MeltdownHeadDamage.Value, 30, 4f, false, false, 1f, 0f); }
            catch { }
            var rends = GetComponentsInChildren<Renderer>();
            foreach (var r in rends) r.enabled = false;
        }

        private void DestroySelf()
        {
            try
            {
                // A networked head is destroyed through PhotonNetwork only when this client owns
                // the view. Otherwise, or if that throws, the local Destroy is used.
                if (SemiFunc.IsMultiplayer() && _pv != null && _pv.IsMine) PhotonNetwork.Destroy(gameObject);
                else Destroy(gameObject);
            }
            catch { Destroy(gameObject); }
        }
    }
}

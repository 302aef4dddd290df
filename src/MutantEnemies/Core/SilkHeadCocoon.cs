/*
 * Holds a dead player's loose head in place inside a silk cocoon until the host releases it. Only
 * the host calls Wrap. It spawns a networked cocoon and sends the prefab id, the head's PhotonView
 * id and a spawn time as instantiation data. Each client checks that data in OnPhotonInstantiate
 * before binding, then finds the head by view id in Update. While holding, the cocoon disables
 * grabbing and legs on the head every frame. A hurt or heavy impact, or the head no longer being
 * free, makes the host send a buffered release RPC; the host removes the cocoon 3.3 s later.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using REPOLib.Modules;

namespace Lorrato.MutantEnemies.Core
{
    // A network object owned by the host. The real head is not carried: its PhotonView remains
    // authoritative, while every client listens to the same release event.
    public sealed class SilkHeadCocoon : MonoBehaviour, IPunInstantiateMagicCallback
    {
        /// <summary>
        /// Used both as the registration key and as the first instantiation value that
        /// OnPhotonInstantiate requires to match.
        /// </summary>
        internal const string PrefabId = "lorrato.silkweaver.head.v2";
        private const float Recovery = 3.3f;
        /// <summary>
        /// Holds every cocoon from Awake until OnDestroy, so Eligible can refuse a head that some
        /// live cocoon already tracks.
        /// </summary>
        private static readonly List<SilkHeadCocoon> Live = new List<SilkHeadCocoon>();
        /// <summary>
        /// These private head flags are read through Native.Get, and each falls back to false.
        /// </summary>
        private static readonly FieldInfo Triggered = AccessTools.Field(typeof(PlayerDeathHead), "triggered");
        private static readonly FieldInfo Extraction = AccessTools.Field(typeof(PlayerDeathHead), "inExtractionPoint");
        private static readonly FieldInfo InTruck = AccessTools.Field(typeof(PlayerDeathHead), "inTruck");
        private static PrefabRef _prefab;
        private PhotonView _view;
        private PlayerDeathHead _head;
        private PhysGrabObject _body;
        private PhysGrabObjectImpactDetector _impact;
        private Transform _model;
        private int _headId;
        private double _born;
        /// <summary>
        /// PositiveInfinity means not yet released; ReleaseHeadRPC sets it only once.
        /// </summary>
        private double _releasedAt = double.PositiveInfinity;
        private bool _bound;

        internal bool Holding => _bound && _body != null && double.IsPositiveInfinity(_releasedAt);
        internal PlayerDeathHead Head => _head;

        internal static void Install()
        {
            if (_prefab == null) _prefab = SilkFixtures.Register<SilkHeadCocoon>(PrefabId);
        }

        /// <summary>
        /// A head is free when it is active, its owner is dead, its triggered flag is set, and it
        /// is in neither an extraction point nor the truck.
        /// </summary>
        private static bool FreeHead(PlayerDeathHead head)
        {
            return head != null && head.isActiveAndEnabled && head.playerAvatar != null &&
                   !World.Alive(head.playerAvatar) && Native.Get(Triggered, head, false) &&
                   !Native.Get(Extraction, head, false) && !Native.Get(InTruck, head, false);
        }

        internal static bool Eligible(PlayerDeathHead head)
        {
            PhysGrabObject body = head != null ? head.GetComponent<PhysGrabObject>() : null;
            // The head's physics body must also be active, not dead, not grabbed, and have a
            // non-kinematic rigidbody.
            if (!FreeHead(head) || body == null || !body.isActiveAndEnabled || body.dead || body.grabbed || body.rb == null || body.rb.isKinematic) return false;
            foreach (SilkHeadCocoon live in Live)
                if (live != null && live._head == head) return false;
            return true;
        }

        internal static SilkHeadCocoon Wrap(PlayerDeathHead head)
        {
            if (!World.Host || !Eligible(head)) return null;
            Install();
            if (_prefab == null) return null;
            int id = head.GetComponent<PhotonView>().ViewID;
            double born = World.Now;
            // The order of this data (string id, int view id, double time) must match the checks
            // in OnPhotonInstantiate.
            SilkHeadCocoon wrapped = NetworkPrefabs.SpawnNetworkPrefab(_prefab, head.transform.position,
                head.transform.rotation, 0, new object[] { PrefabId, id, born })?.GetComponent<SilkHeadCocoon>();
            // Outside multiplayer, the cocoon is bound and given the head directly here.
            if (wrapped != null && !SemiFunc.IsMultiplayer())
            {
                wrapped.Bind(id, born);
                wrapped.Track(head);
            }
            return wrapped;
        }

        private void Awake()
        {
            _view = GetComponent<PhotonView>();
            Live.Add(this);
        }

        public void OnPhotonInstantiate(PhotonMessageInfo info)
        {
            // Data from a non-room view, a non-master sender or a malformed payload leaves the
            // cocoon unbound, so Update and Break do nothing.
            if (!_view.IsRoomView || !SemiFunc.MasterOnlyRPC(info)) return;
            object[] data = _view.InstantiationData;
            if (data == null || data.Length != 3 || data[0] as string != PrefabId ||
                !(data[1] is int id) || id <= 0 || !(data[2] is double born) ||
                !RobeActors.ValidTime(born, World.Now + 1.0)) return;
            Bind(id, born);
        }

        private void Bind(int id, double born)
        {
            _headId = id;
            _born = born;
            _bound = true;
        }

        private void Track(PlayerDeathHead head)
        {
            _head = head;
            _body = head.GetComponent<PhysGrabObject>();
            // A valid active head should always have its physical object. If that ever fails,
            // silently tracking the cocoon transform would leave an unbreakable native-race husk.
            if (_body == null) return;
            // Both impact events call Break, which only has an effect on the host.
            _impact = RailgunPhysics.Impact(_body);
            if (_impact != null)
            {
                _impact.onHurtColliderHit.AddListener(Break);
                _impact.onImpactHeavy.AddListener(Break);
            }
            _model = SilkArt.Cocoon(transform);
        }

        private void Update()
        {
            if (!_bound) return;
            double now = World.Now;
            // Once released, the cocoon only waits out Recovery: a release at 10.0 s is removed by
            // the host at 13.3 s or later.
            if (!double.IsPositiveInfinity(_releasedAt))
            {
                if (World.Host && now >= _releasedAt + Recovery) RobeActors.Remove(gameObject);
                return;
            }
            // The head is looked up by view id on every frame until it resolves, since it may not
            // exist yet on a client.
            if (_head == null && _headId > 0)
            {
                PlayerDeathHead found = PhotonView.Find(_headId)?.GetComponent<PlayerDeathHead>();
                if (found != null) Track(found);
            }
            // The cocoon breaks once the tracked head stops being free, or if no body was found
            // within 2.2 s of its spawn time.
            if ((_body != null && !FreeHead(_head)) || (_body == null && now >= _born + 2.2))
            {
                if (_model != null) _model.gameObject.SetActive(false);
                Break();
                return;
            }
            if (_head == null || _body == null || _model == null) return;
            if (!_model.gameObject.activeSelf) _model.gameObject.SetActive(true);
            // These 0.17 s overrides are renewed every frame, so they lapse shortly after holding
            // ends.
            _body.OverrideGrabDisable(0.17f);
            _head.LegsOverrideDisable(0.17f);
            Vector3 at = _body.centerPoint;
            _model.SetPositionAndRotation(at, _head.transform.rotation);
            // The scale eases from 36% to full size over 0.34 s; at 0.17 s the smoothed factor is
            // 0.68.
            _model.localScale = new Vector3(0.61f, 0.64f, 0.59f) * Mathf.SmoothStep(0.36f, 1f, Mathf.Clamp01((float)(now - _born) / 0.34f));
        }

        private void Break()
        {
            if (!_bound || !World.Host || !double.IsPositiveInfinity(_releasedAt)) return;
            // AllBuffered makes players who join later also receive the release.
            if (SemiFunc.IsMultiplayer()) _view.RPC("ReleaseHeadRPC", RpcTarget.AllBuffered, World.Now);
            else ReleaseHeadRPC(World.Now);
        }

        [PunRPC]
        public void ReleaseHeadRPC(double stamp, PhotonMessageInfo info = default)
        {
            // The RPC is rejected if already released, if not sent by the master, if the stamp
            // fails ValidTime with a 0.65 s allowance, or if the stamp is more than 0.1 s before
            // spawn.
            if (!_bound || !double.IsPositiveInfinity(_releasedAt) || (SemiFunc.IsMultiplayer() &&
                !SemiFunc.MasterOnlyRPC(info)) || !RobeActors.ValidTime(stamp, World.Now + 0.65) ||
                stamp < _born - 0.1) return;
            _releasedAt = stamp;
            if (_model != null) _model.gameObject.SetActive(false);
            Unhook();
            // The rip sound only plays for a fresh release, so a buffered replay to a late joiner
            // stays silent.
            if (World.Now - stamp < 0.55)
            {
                Sound rip = NativeSounds.Variant("silkweaver.cocoon-rip",
                    () => NativeSounds.EnemyPart<EnemyAnimal>()?.enemyAnimalAnim.attackStopSound, 1.52f);
                NativeSounds.Play(rip, _body != null ? _body.centerPoint : transform.position);
            }
        }

        private void Unhook()
        {
            // Clearing _impact makes a second call do nothing, so OnDestroy can call this again
            // after a release.
            if (_impact == null) return;
            _impact.onHurtColliderHit.RemoveListener(Break);
            _impact.onImpactHeavy.RemoveListener(Break);
            _impact = null;
        }

        private void OnDestroy()
        {
            Live.Remove(this);
            Unhook();
        }
    }
}

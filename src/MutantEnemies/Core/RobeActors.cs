/*
 * Builds two network prefabs from the game's robe enemy and spawns and removes their instances on
 * the host. The echo is a darkened, weakened copy of the robe; the doll is a small grabbable
 * physics object built from scratch. Both templates sit under an inactive holder that survives
 * scene loads, and each scene load retries registration until the robe prefab can be found. Plant
 * and Summon pass the owner's view ID, a kind or doll ID, a target and a deadline as spawn data.
 * In multiplayer RobeEcho checks that data when Photon instantiates it; offline, Plant and Summon
 * bind the new object directly.
 */
using System.Linq;
using BepInEx.Configuration;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Lorrato.MutantEnemies.Core
{
    internal static class RobeActors
    {
        /// <summary>
        /// These strings are the registered prefab names, and OnPhotonInstantiate also expects
        /// EchoId in the fourth spawn-data slot.
        /// </summary>
        internal const string EchoId = "lorrato.threadwraith.echo.v2", DollId = "lorrato.threadwraith.doll.v2";
        /// <summary>
        /// Each stays null until its registration succeeds, and EnsureRegistered fills them
        /// separately, so a failed one is rebuilt on a later call.
        /// </summary>
        private static PrefabRef _echo,_doll;
        private static Transform _templates;
        /// <summary>
        /// Captured from the echo template's EnemyRigidbody and passed as the spawn scale in
        /// Summon.
        /// </summary>
        private static Vector3 _echoBodyScale;
        /// <summary>
        /// Registers now and again after every scene load, for the case where the robe prefab was
        /// not yet available.
        /// </summary>
        internal static void Install()
        {
            EnsureRegistered();
            SceneManager.sceneLoaded += PrepareForScene;
        }
        private static void PrepareForScene(Scene scene,LoadSceneMode mode) { EnsureRegistered(); }
        internal static bool EnsureRegistered()
        {
            // Once both exist this returns at once, so Plant and Summon can call it on every
            // spawn.
            if(_echo!=null&&_doll!=null) return true;
            GameObject source=Resources.Load<GameObject>("Enemies/Enemy Robe");
            // Fallback: the first spawn prefab among REPOLib's known enemies that contains an
            // EnemyRobe.
            if(source==null) source=REPOLib.Modules.Enemies.AllEnemies.Where(setup=>setup!=null).SelectMany(setup=>setup.spawnObjects).Select(entry=>entry?.Prefab).FirstOrDefault(go=>go!=null&&go.GetComponentInChildren<EnemyRobe>(true)!=null);
            GameObject vanilla=source; if(vanilla==null||vanilla.GetComponentInChildren<EnemyRobe>(true)==null) return false;
            // The robe's NavMeshAgent goes to RobePlacement; without one nothing is built and the
            // call reports failure.
            UnityEngine.AI.NavMeshAgent sourceAgent=vanilla.GetComponentInChildren<EnemyRobe>(true).GetComponent<UnityEngine.AI.NavMeshAgent>(); if(sourceAgent==null) return false;
            RobePlacement.UseAgent(sourceAgent);
            // Because the holder is inactive, templates parented to it stay inactive in the
            // hierarchy, even after SetActive(true) on the echo.
            if(_templates==null) { GameObject holder=new("Threadwraith network templates"); holder.SetActive(false); Object.DontDestroyOnLoad(holder); _templates=holder.transform; }
            if(_echo==null)
            {
                GameObject echo=Object.Instantiate(vanilla,_templates,false); echo.name=EchoId; echo.SetActive(true);
                EnemyRobe robe=echo.GetComponentInChildren<EnemyRobe>(true); robe.gameObject.AddComponent<RobeSpeed>(); echo.AddComponent<RobeEcho>();
                robe.GetComponent<EnemyHealth>().spawnValuable=false;
                _echoBodyScale=echo.GetComponentInChildren<EnemyRigidbody>(true).transform.localScale;
                EnemyStateDespawn despawn=robe.GetComponent<EnemyStateDespawn>(); if(despawn!=null) { despawn.ChaseDespawn=false; despawn.StuckDespawn=false; }
                RobeArt.Blacken(echo.transform); RobeArt.WarmAudio(vanilla.GetComponentInChildren<EnemyRobe>(true));
                // Only hitboxes that hurt or kill players change: kill is turned off and damage is
                // halved with a floor of 1 (50 becomes 25, 1 stays 1). Stun and tumble last at
                // least 4.5 s, and tumble-impact damage is zeroed.
                foreach(HurtCollider hitbox in echo.GetComponentsInChildren<HurtCollider>(true))
                    if(hitbox.playerLogic&&(hitbox.playerDamage>0||hitbox.playerKill)) { hitbox.playerKill=false; hitbox.playerDamage=Mathf.Max(1,hitbox.playerDamage/2); hitbox.playerStunTime=Mathf.Max(hitbox.playerStunTime,4.5f); hitbox.playerTumbleTime=Mathf.Max(hitbox.playerTumbleTime,4.5f); hitbox.playerTumbleImpactHurtTime=0; hitbox.playerTumbleImpactHurtDamage=0; }
                _echo=Register(EchoId,echo);
            }
            if(_doll==null)
            {
                // The transform view is added but disabled; the rigidbody below is kinematic with
                // every axis frozen, so the doll does not move on its own.
                GameObject doll=new(DollId); doll.transform.SetParent(_templates,false); doll.AddComponent<PhotonView>(); doll.AddComponent<PhotonTransformView>().enabled=false;
                Rigidbody rb=doll.AddComponent<Rigidbody>(); rb.isKinematic=true; rb.useGravity=false; rb.constraints=RigidbodyConstraints.FreezeAll;
                PhysGrabObject physical=doll.AddComponent<PhysGrabObject>(); physical.overrideTagsAndLayers=false;
                // Every impact and break event gets a fresh empty event, and player hurt and
                // particles from impacts are switched off.
                PhysGrabObjectImpactDetector impacts=doll.AddComponent<PhysGrabObjectImpactDetector>(); impacts.onDestroy=new(); impacts.onAllImpacts=new(); impacts.onImpactLight=new(); impacts.onImpactMedium=new(); impacts.onImpactHeavy=new(); impacts.onAllBreaks=new(); impacts.onBreakLight=new(); impacts.onBreakMedium=new(); impacts.onBreakHeavy=new(); impacts.playerHurtDisable=true; impacts.particleDisable=true;
                // Max health is 1 and each break level costs 1, so a break of any size takes all
                // of the doll's health.
                NotValuableObject valuable=doll.AddComponent<NotValuableObject>(); valuable.physAttributePreset=ScriptableObject.CreateInstance<PhysAttribute>(); valuable.physAttributePreset.mass=1.25f; valuable.hasHealth=true; valuable.healthLossOnBreakLight=valuable.healthMax=valuable.healthLossOnBreakHeavy=valuable.healthLossOnBreakMedium=1; valuable.particleColors=new();
                GameObject hitbox=new("Doll hitbox"){layer=LayerMask.NameToLayer("PhysGrabObject"),tag="Phys Grab Object"};
                // Height 0.9 centred 0.45 up puts the capsule between the doll's pivot and 0.9
                // above it.
                hitbox.transform.SetParent(doll.transform,false); CapsuleCollider body=hitbox.AddComponent<CapsuleCollider>(); body.center=Vector3.up*.45f; body.height=.9f; body.radius=.29f; hitbox.AddComponent<PhysGrabObjectCollider>();
                doll.AddComponent<RobeDoll>(); _doll=Register(DollId,doll);
            }
            return _echo!=null&&_doll!=null;
        }
        /// <summary>
        /// If REPOLib returns null, the template is destroyed so a later EnsureRegistered builds a
        /// fresh one.
        /// </summary>
        private static PrefabRef Register(string id,GameObject template) { PrefabRef typed=NetworkPrefabs.RegisterNetworkPrefab(id,template); if(typed==null) Object.Destroy(template); return typed; }
        internal static RobeDoll Plant(RobeHaunt owner,Vector3 floor,Quaternion yaw,RobeSiteKind kind)
        {
            // Only the host plants, and it refuses a third doll while the owner already has two
            // unbroken ones.
            if(!World.Host||owner.Dolls.Count(doll=>doll!=null&&!doll.Broken)>=2||!EnsureRegistered()) return null;
            int viewId=owner.GetComponent<PhotonView>().ViewID; double due=World.Now+1.1;
            // The trailing arguments carry the doll ID, the owner view, the site kind as an int
            // and a due time 1.1 s ahead.
            GameObject dollObject=NetworkPrefabs.SpawnNetworkPrefab(_doll,floor,yaw,0,1f,1f,1f,DollId,viewId,(int)kind,due);
            if(dollObject==null) return null;
            // Offline, the doll is bound here with the same values the spawn data carries.
            RobeDoll doll=dollObject.GetComponent<RobeDoll>(); if(!SemiFunc.IsMultiplayer()) doll.Bind(owner,kind,due);
            owner.Track(doll); return doll;
        }
        internal static RobeEcho Summon(RobeHaunt owner,Vector3 floor,Quaternion yaw,PlayerAvatar target,RobeDoll doll)
        {
            if(!World.Host||!EnsureRegistered()) return null;
            // The echo lives 15 s with a doll and 12 s without; OnPhotonInstantiate accepts
            // deadlines up to now plus 16.
            int viewId=owner.GetComponent<PhotonView>().ViewID; double until=World.Now+(doll==null?12:15);
            // A dead or missing target is sent as 0, which the echo's data check still accepts.
            int targetId=World.Alive(target)?World.Id(target):0;
            GameObject actorObject=NetworkPrefabs.SpawnNetworkPrefab(_echo,floor,yaw,0,_echoBodyScale.x,_echoBodyScale.y,_echoBodyScale.z,EchoId,viewId,doll!=null?doll.NetworkId:0,targetId,until);
            if(actorObject==null) return null;
            RobeEcho actor=actorObject.GetComponent<RobeEcho>(); if(!SemiFunc.IsMultiplayer()) actor.Bind(owner,doll,targetId,until);
            return actor;
        }
        internal static void Remove(GameObject obj)
        {
            // Offline the object is destroyed locally; online only the host in a room destroys it
            // through Photon, and other clients do nothing here.
            if(!SemiFunc.IsMultiplayer()) { Object.Destroy(obj); return; }
            if(World.Host&&PhotonNetwork.InRoom) PhotonNetwork.Destroy(obj);
        }
        /// <summary>
        /// Rejects NaN, infinite values and any time after latest.
        /// </summary>
        internal static bool ValidTime(double time,double latest) { return !double.IsNaN(time)&&!double.IsInfinity(time)&&time<=latest; }
    }
    public sealed class RobeEcho:MonoBehaviour,IPunInstantiateMagicCallback
    {
        private EnemyRobe _robe; private Enemy _enemy; private EnemyHealth _health;
        private RobeHaunt _localSource; private RobeDoll _localDoll; private int _sourceId, _dollId, _targetId;
        private double _expires, _nextPlayerRefresh, _nextFloorSample;
        private bool _bound, _lastHost, _retired;
        private Vector3 _lastFloor;
        /// <summary>
        /// Prefers the owner bound offline; otherwise looks up the owner's PhotonView by the ID
        /// from the spawn data.
        /// </summary>
        internal EnemyParent Source { get { return _localSource!=null?_localSource.Parent:PhotonView.Find(_sourceId)?.GetComponent<EnemyParent>(); } }
        internal EnemyHealth Health { get { return _health; } }
        private void Awake() { _robe=GetComponentInChildren<EnemyRobe>(true); _enemy=_robe.GetComponent<Enemy>(); _health=_robe.GetComponent<EnemyHealth>(); _lastFloor=transform.position; }
        public void OnPhotonInstantiate(PhotonMessageInfo info)
        {
            PhotonView view=GetComponent<PhotonView>();
            // Requires a room view sent by the master and exactly eight data values, with EchoId
            // at index 3. The source ID must be positive, the doll and target IDs non-negative,
            // and the deadline finite and no later than now plus 16. On any failure the echo stays
            // unbound, and Start hides and removes it.
            if(!view.IsRoomView||!SemiFunc.MasterOnlyRPC(info)||view.InstantiationData is not object[] values||values.Length!=8||values[3] as string!=RobeActors.EchoId||values[4] is not int source||source<=0||values[5] is not int doll||doll<0||values[6] is not int target||target<0||values[7] is not double until||!RobeActors.ValidTime(until,World.Now+15+1))return;
            _sourceId=source;_dollId=doll;Configure(target,until);
        }
        internal void Bind(RobeHaunt source,RobeDoll doll,int target,double expires)
        {
            _localSource=source;_localDoll=doll;Configure(target,expires);
        }
        private void Configure(int target,double expires){_targetId=target;_expires=expires;_bound=true;}
        private void Start()
        {
            // An unbound echo hides its body at once; only the host destroys it.
            if(!_bound){GetComponent<EnemyParent>().EnableObject.SetActive(false);if(World.Host)RobeActors.Remove(gameObject);return;}
            _robe.robeAnim.SpawnParticlesImpulse(); RobeArt.Cue(_robe,_lastFloor,true);
        }
        private void Update()
        {
            if(!_bound||_retired)return; bool host=World.Host; double now=World.Now;
            // Every 0.5 s each current player is re-added to the enemy.
            if(now>=_nextPlayerRefresh){_nextPlayerRefresh=now+.5;foreach(PlayerAvatar player in World.Players)if(player!=null)_enemy.PlayerAdded(World.Id(player));}
            // This is true on the first frame this client is host, and again if host status is
            // lost and then regained, so the native start reruns there.
            bool beginning=host&&!_lastHost;_lastHost=host;
            if(beginning&&!RobeNative.Dead(_health)) try{RobeNative.StartEcho(_enemy,_robe,_lastFloor,World.Player(_targetId));} catch(System.Exception exception){Log.Error("Threadwraith shadow could not start its native body: "+exception);Retire();return;}
            if(!host)return;
            // The echo ends when dead, or once past its deadline, but not while RobeNative.Dying
            // reports true.
            bool ended=Native.Get(Native.EnemyDead,_health,false)||now>=_expires&&!RobeNative.Dying(_health);
            // The floor is sampled every 0.2 s and once more on ending. A failed sample keeps the
            // previous point, which starts as the spawn position from Awake.
            if(now>=_nextFloorSample||ended) { _nextFloorSample=now+.2; Vector3 floor; if(RobePlacement.Floor(RobeNative.Foot(_enemy),transform,out floor)) _lastFloor=floor; }
            if(ended)Retire();
        }
        internal bool Retired { get { return _retired;} }
        internal void Dispel()
        {
            // Works only on the host and only once, for an echo that was bound.
            if(!World.Host||_retired||!_bound)return;
            RobeArt.Cue(null,_lastFloor,false);
            Retire();
        }
        private void Retire()
        {
            _retired=true;
            // A doll ID of 0 comes from a summon without a doll, in which case nothing is returned
            // to the floor.
            RobeDoll doll=_localDoll!=null?_localDoll:PhotonView.Find(_dollId)?.GetComponent<RobeDoll>();
            if(doll!=null)doll.ReturnToFloor(_lastFloor,transform,_robe.transform.rotation);
            RobeActors.Remove(gameObject);
        }
    }
}

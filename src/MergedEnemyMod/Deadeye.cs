/*
 * Turns the Hunter's shot into a timed laser beam when a DeadeyeFusion is attached. The ShootRPC
 * postfix runs only in single player or when MasterOnlyRPC accepts the call. It switches off the
 * native hurt collider and passes the hit point to Fired. The host then broadcasts an origin and
 * direction, and each peer's Receive spawns a Photon Blaster laser driven by a PhotonBlasterBeam.
 */
using HarmonyLib;
using UnityEngine;
namespace Lorrato.MergedEnemyMod;
public sealed class DeadeyeFusion:ReworkedMutation
{
    internal static readonly Color AuraColor=new Color(.2f,.6f,1);
    EnemyHunter _hunter;
    void Awake(){_hunter=GetComponent<EnemyHunter>();Setup(AuraColor);}
    internal void Fired(Vector3 hit)
    { if(!Host||!Living)return; var direction=hit-_hunter.gunTipTransform.position; if(direction.sqrMagnitude<.0001f)direction=_hunter.gunTipTransform.forward; Send(1,new[]{_hunter.gunTipTransform.position,direction.normalized},null,Mathf.Clamp(Plugin.DeadeyeBeamSeconds.Value,.3f,30)); }
    protected override void Receive(int kind,Vector3[] p,int[] id,double times,float value)
    { if(p.Length!=2)return; var prefab=Plugin.GetPhotonBlasterLaserPrefab(); if(prefab==null){Plugin.Log.LogError("[Deadeye] Photon Blaster prefab unavailable; no substitute damage/laser spawned.");return;}
      var go=Object.Instantiate(prefab.gameObject);go.SetActive(true);Effects.Add(go);var laser=go.GetComponent<SemiLaser>();
      // Each hurt collider is re-owned by this enemy, with no causing player and the local player
      // not ignored, so the beam hurts everyone as enemy damage. Only p[1] is used, because the
      // origin follows the live gun tip.
      foreach(var hurt in go.GetComponentsInChildren<HurtCollider>(true)){hurt.enemyHost=Enemy;ReworkAccess.Write(hurt,"playerCausingHurt",null);ReworkAccess.Write(hurt,"playerCausingHurtOverride",null);ReworkAccess.Write(hurt,"ignoreLocalPlayer",false);} go.AddComponent<PhotonBlasterBeam>().Initialize(laser,_hunter.gunTipTransform,p[1],Root,times,Mathf.Max(.3f,value),Plugin.PhotonBlasterRange); }
}
[HarmonyPatch(typeof(EnemyHunter),nameof(EnemyHunter.ShootRPC))]
static class DeadeyeShotPatch { static void Postfix(EnemyHunter __instance,Vector3 _hitPosition,Photon.Pun.PhotonMessageInfo _info) { if(SemiFunc.IsMultiplayer()&&!SemiFunc.MasterOnlyRPC(_info))return; if(__instance.GetComponent<DeadeyeFusion>() is not { } mutation)return; __instance.hurtCollider.gameObject.SetActive(false); mutation.Fired(_hitPosition); } }
public sealed class PhotonBlasterBeam:MonoBehaviour
{
    SemiLaser _laser; Transform _source,_root; Vector3 _direction; double _start; float _duration,_range; DeadeyeFusion _mutation;
    internal void Initialize(SemiLaser laser,Transform source,Vector3 direction,Transform root,double start,float duration,float range)
    { _laser=laser;_source=source;_mutation=source.GetComponentInParent<DeadeyeFusion>();_direction=direction;_root=root;_start=start;_duration=duration;_range=range; }
    void Update()
    { if(_source==null||!_source.gameObject.activeInHierarchy||_mutation!=null&&!_mutation.Living||ReworkAccess.Now-_start>=_duration){gameObject.SetActive(false);Destroy(gameObject);return;} var from=_source.position; var to=from+_direction*_range; bool any=false; float dist=_range;
      // RaycastAll returns hits in no set order, so dist keeps the nearest accepted one. The
      // enemy's own colliders and player parts are skipped, so the beam stops only on world
      // geometry.
      foreach(var hit in Physics.RaycastAll(from,_direction,_range,SemiFunc.LayerMaskGetVisionObstruct())) { if(hit.collider==null||hit.collider.transform.IsChildOf(_root)||hit.distance>=dist||hit.collider.GetComponentInParent<PlayerAvatar>()!=null||hit.collider.GetComponentInParent<PlayerController>()!=null||hit.collider.GetComponentInParent<PlayerTumble>()!=null)continue; dist=hit.distance;to=hit.point;any=true; }
      _laser.LaserActive(from,to,any,8,12,-1); }
}

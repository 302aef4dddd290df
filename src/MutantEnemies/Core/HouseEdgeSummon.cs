/*
 * Finds free floor near a point and spawns one chosen enemy there on the host. TryPosition tries a
 * fixed grid of distances and bearings around the nearest navmesh point and returns the first
 * candidate that is reachable and unobstructed, with extra ceiling checks for two ceiling-bound
 * controllers. Create makes sure a gnome or bang director exists, spawns through REPOLib with a
 * single-prefab copy of the setup when needed, and forces the chosen mutation onto the spawn. It
 * then starts a coroutine that calls the native spawn method once the director lists the parent.
 */
using System.Collections;using System.Collections.Generic;using HarmonyLib;using Photon.Pun;using UnityEngine;using UnityEngine.AI;
namespace Lorrato.MutantEnemies.Core{
internal static class HouseEdgeSummon
{
    /// <summary>
    /// Distance is the outer loop, so all eight bearings are tried at 2.25 m before 3.10 m.
    /// Bearings are relative to the flattened forward direction.
    /// </summary>
    private static readonly float[] Distances={2.25f,3.10f,3.95f,1.60f,4.75f};
    private static readonly float[] Bearings={-90f,90f,-132f,132f,178f,-55f,55f,0f};
    /// <summary>
    /// Bound once; it is null when the native method was not found, which makes Ready false.
    /// </summary>
    private static readonly System.Action<EnemyParent> Spawn=Native.EnemyParentSpawn==null?null:AccessTools.MethodDelegate<System.Action<EnemyParent>>(Native.EnemyParentSpawn);
internal static bool Ready=>Spawn!=null&&Native.ParentSpawned!=null;

internal static bool TryPosition(Vector3 near,Vector3 forward,out Vector3 position,System.Type controller=null)
{
    position=default;if(!NavMesh.SamplePosition(near,out NavMeshHit logic,1.55f,NavMesh.AllAreas))return false;
    // Forward is flattened, and a vertical or zero direction falls back to world forward.
    forward.y=0;if(forward.sqrMagnitude<.1f)forward=Vector3.forward;forward.Normalize();
    int mask=Layers.DefaultPropsHingeCartEnemyPlayer;
    for(int i=0;i<Distances.Length;i++)for(int a=0;a<Bearings.Length;a++)
    {
        Vector3 xz=logic.position+Quaternion.AngleAxis(Bearings[a],Vector3.up)*forward*Distances[i];
        // Candidates more than 0.85 m above or below the start are rejected so the spawn stays on
        // the same floor.
        if(!NavMesh.SamplePosition(xz,out NavMeshHit ground,.8f,NavMesh.AllAreas)||Mathf.Abs(ground.position.y-logic.position.y)>.85f)continue;
        // 2.1025 is 1.45 squared. A candidate is also rejected if a navmesh raycast hits an edge,
        // the line at 0.85 m height is blocked, or a 0.43 m capsule 0.55–1.53 m above the floor
        // overlaps the mask.
        if((ground.position-logic.position).sqrMagnitude<2.1025f||NavMesh.Raycast(logic.position,ground.position,out _,NavMesh.AllAreas)||World.Blocked(logic.position+Vector3.up*.85f,ground.position+Vector3.up*.85f,null)||Physics.CheckCapsule(ground.position+Vector3.up*.55f,ground.position+Vector3.up*1.53f,.43f,mask,QueryTriggerInteraction.Ignore))continue;
        if(!CeilingFits(ground.position,controller))continue;
        position=ground.position;return true;
    }
    return false;
}
private static bool CeilingFits(Vector3 floor,System.Type controller)
{
    // Ceiling eyes need a free ceiling, Oogly needs headroom, and every other controller passes.
    if(controller==typeof(EnemyCeilingEye))return HasFreeCeiling(floor);
    if(controller!=typeof(EnemyOogly))return true;
    int mask=Layers.Default;
    // Casts eight upward spheres, 0.5 m around the floor point at 45° steps. It succeeds when a
    // hit pushed 0.6 m off the surface is at least 2.25 m above the floor and has room for a 0.45
    // m sphere.
    for(int a=0;a<8;a++)
    {
        Vector3 off=Quaternion.Euler(0,45*a,0)*(Vector3.forward*.5f);
        if(!Physics.SphereCast(floor+Vector3.up*.25f+off,.45f,Vector3.up,out RaycastHit hit,20f,mask,QueryTriggerInteraction.Ignore))continue;
        Vector3 origin=hit.point+hit.normal*.6f;
        if(origin.y-floor.y>=2.25f&&!Physics.CheckSphere(origin,.45f,mask,QueryTriggerInteraction.Ignore))return true;
    }
    return false;
}
private static bool HasFreeCeiling(Vector3 floor)
{
    // Fails with no ceiling within 40 m, or when an active ceiling eye is already within 2 m (4
    // squared) of the hit.
    if(!Physics.SphereCast(floor+Vector3.up*.6f,.1f,Vector3.up,out RaycastHit hit,40f,Layers.Default,QueryTriggerInteraction.Ignore))return false;
    EnemyDirector director=EnemyDirector.instance;if(director==null)return false;
    foreach(EnemyParent other in director.enemiesSpawned)
    {
        var eye=other!=null?other.GetComponentInChildren<EnemyCeilingEye>():null;
        if(eye!=null&&eye.isActiveAndEnabled&&(eye.transform.position-hit.point).sqrMagnitude<=4f)return false;
    }
    return true;
}
internal static EnemyParent Create(SummonChoice choice,Vector3 point,Quaternion rotation)
{
    if(!Ready||!World.Host||LevelGenerator.Instance==null||!LevelGenerator.Instance.Generated)return null;
    if(choice.Definition.Id==BigBangPopulation.Id&&BigBangPopulation.Occupied)return null;
    EnemySetup setup=choice.Setup;
    System.Type controller=choice.Definition.Controller;
    if(controller==typeof(EnemyGnome)&&!EnsureDirector(EnemyGnomeDirector.instance,setup,point))return null;
    if(controller==typeof(EnemyBang)&&!EnsureDirector(EnemyBangDirector.instance,setup,point))return null;
    // A setup that does not have exactly one spawn object is copied with only the chosen prefab;
    // the finally block destroys the copy whether or not the spawn succeeds.
    bool own=setup.spawnObjects.Count!=1;if(own){setup=Object.Instantiate(setup);setup.spawnObjects=new List<PrefabRef>{choice.Prefab};}
    try
    {
        List<EnemyParent> spawned=REPOLib.Modules.Enemies.SpawnEnemy(setup,point,rotation,true);
        if(spawned==null||spawned.Count!=1||spawned[0]==null)return null;
        EnemyParent parent=spawned[0];
        if(!MutationSelection.For(parent).ForceNextSpawn(choice.Definition,point))return null;
        MutationSceneRoutines.Run(Activate(parent),parent.gameObject.scene);return parent;
    }
    finally{if(own)Object.Destroy(setup);}
}
private static bool EnsureDirector<T>(T current,EnemySetup setup,Vector3 position) where T:Component
{
    if(current!=null)return true;
    // The director prefab is looked up among the setup's own spawn objects.
    var director=setup.spawnObjects.Find(entry=>entry!=null&&entry.Prefab!=null&&entry.Prefab.GetComponent<T>()!=null);
    if(director!=null)return REPOLib.Modules.NetworkPrefabs.SpawnNetworkPrefab(director,position,Quaternion.identity)!=null;
    Log.Warn($"House Edge could not find the native {typeof(T).Name} prefab in {setup.name}.");return false;
}
private static IEnumerator Activate(EnemyParent parent)
{
    // Gives up after 4 unscaled seconds, when the parent is destroyed, or when this client stops
    // being host.
    float deadline=Time.unscaledTime+4f;
    while(parent!=null&&Time.unscaledTime<deadline)
    {
        if(!World.Host)yield break;
        EnemyDirector director=EnemyDirector.instance;
        if(director!=null&&director.enemiesSpawned.Contains(parent))
        {
            // Calls the native spawn only if the parent's spawned flag is not already set, then
            // ends the coroutine.
            if(!Native.Get(Native.ParentSpawned,parent,false))Spawn(parent);
            yield break;
        }
        yield return null;
    }
}
}
}

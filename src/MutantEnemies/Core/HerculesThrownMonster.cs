/*
 * Tracks a monster picked up by a Hercules mutation as a component on the monster's rigidbody
 * object, from carry through a throw to landing. BeginCarry claims the monster in a static map.
 * The owner then calls StepCarry every step to pull the body toward an anchor, and Launch switches
 * it to flight with manual gravity. On the host, FixedUpdate and OnCollisionEnter watch the flight
 * for player hits and ground contact, and Land starts a short grace stage before Cleanup restores
 * the saved rigidbody settings and drops the claim. Harmony prefixes block impact damage while a
 * claim is throw-protected, and a death-pit hurt collider releases the claim.
 */
using System.Collections.Generic; using HarmonyLib; using UnityEngine; using UnityEngine.AI;
namespace Lorrato.MutantEnemies.Core{
[DisallowMultipleComponent]
internal sealed class HerculesThrownMonster:MonoBehaviour{
/// <summary>
/// Holds at most one claim per enemy. Cleanup and OnDestroy remove entries, and Prune drops entries
/// whose key or value Unity has already destroyed.
/// </summary>
private static readonly Dictionary<Enemy,HerculesThrownMonster> ActiveMonsters=new Dictionary<Enemy,HerculesThrownMonster>();
/// <summary>
/// Collider pairs whose collisions were switched off between the carried body and the owner, kept
/// so exactly those pairs can be switched back on.
/// </summary>
private readonly List<(Collider body,Collider owner)> _ignoredPairs=new List<(Collider,Collider)>();
/// <summary>
/// Ids of players already reported as hit during this throw, so each player is reported at most
/// once; InitCarry clears it.
/// </summary>
private readonly HashSet<int> _hitPlayers=new HashSet<int>();
/// <summary>
/// _ignoreUntil is when owner collisions are restored. It is positive infinity during the carry and
/// set to a finite time by Launch.
/// </summary>
private Lorrato.MutantEnemies.Mutations.Hercules _owner;private Enemy _enemy;private EnemyRigidbody _rig;private PhysGrabObject _phys;private Rigidbody _rb;private PhysGrabObjectImpactDetector _impact;private EnemyHealth _health;private EnemyStateStunned _stunned;private EnemyNavMeshAgent _nav;private EnemyGrounded _grounded;private EnemyVision _vision;private PlayerAvatar _targetPlayer;private Stage _stage;private float _halfHeight=.5f;private bool _wasStunnedBeforeCarry;private bool _throwProtected;private bool _oldUseGravity;private CollisionDetectionMode _oldCollisionMode;private double _stageStartedAt,_graceUntil,_ignoreUntil;
internal Stage CurrentStage=>_stage;
internal float HalfHeight=>_halfHeight;
internal bool ThrowProtected=>_throwProtected;
internal static bool IsClaimed(Enemy enemy)=>enemy!=null&&ActiveMonsters.TryGetValue(enemy,out var claim)&&claim!=null;
internal static bool IsThrowProtected(Enemy enemy)=>enemy!=null&&ActiveMonsters.TryGetValue(enemy,out var claim)&&claim!=null&&claim._throwProtected;
/// <summary>
/// Keys are collected first because removing from a Dictionary while enumerating it throws.
/// </summary>
internal static void Prune(){List<Enemy> dead=new List<Enemy>();foreach(var item in ActiveMonsters){if(item.Key==null||item.Value==null)dead.Add(item.Key);}for(int i=0;i<dead.Count;i++)ActiveMonsters.Remove(dead[i]);}
internal static HerculesThrownMonster BeginCarry(Lorrato.MutantEnemies.Mutations.Hercules owner,Enemy monster)
{
    if(owner==null||monster==null)return null;
    // Returns null when the enemy has no rigidbody wrapper; the next lines also refuse a missing
    // physics object, a missing Rigidbody or a kinematic one.
    var rig=Native.Read<EnemyRigidbody>(Native.EnemyBody,monster);if(rig==null)return null;
    var phys=Native.Read<PhysGrabObject>(Native.RigPhysGrabObject,rig)??rig.GetComponent<PhysGrabObject>();
    var rb=Native.Read<Rigidbody>(Native.RigBody,rig)??phys?.rb??rig.GetComponent<Rigidbody>();
    if(phys==null||rb==null||rb.isKinematic)return null;
    // An older live claim on the same enemy is aborted and removed at once, so its restore runs
    // before the new claim saves the current rigidbody settings, and GetComponent below cannot
    // return the dying component.
    if(ActiveMonsters.TryGetValue(monster,out var existing)&&existing!=null){existing.AbortCarry();DestroyImmediate(existing);}
    var claim=rig.gameObject.GetComponent<HerculesThrownMonster>()??rig.gameObject.AddComponent<HerculesThrownMonster>();
    claim.InitCarry(owner,monster,rig,phys,rb);
    return claim;
}

internal static void ReleaseForPit(Enemy monster)
{
    if(monster==null)return;
    if(!ActiveMonsters.TryGetValue(monster,out var claim)||claim==null)return;
    claim._throwProtected=false;
    var stun=Native.Read<EnemyStateStunned>(Native.EnemyStunState,monster)??monster.GetComponent<EnemyStateStunned>();
    if(stun!=null)Native.StunOverrideDisableTimer?.SetValue(stun,0f);
    claim.Cleanup(destroyComponent:true,warpToNavMesh:false);
}
private void InitCarry(Lorrato.MutantEnemies.Mutations.Hercules owner,Enemy monster,EnemyRigidbody rig,PhysGrabObject phys,Rigidbody rb)
{
    _owner=owner;_enemy=monster;_rig=rig;_phys=phys;_rb=rb;_impact=RailgunPhysics.Impact(phys)??rig.GetComponent<PhysGrabObjectImpactDetector>();
    _health=monster.GetComponent<EnemyHealth>();_stunned=Native.Read<EnemyStateStunned>(Native.EnemyStunState,monster)??monster.GetComponent<EnemyStateStunned>();_nav=Native.Read<EnemyNavMeshAgent>(Native.EnemyNavigation,monster)??monster.GetComponent<EnemyNavMeshAgent>();_grounded=Native.Read<EnemyGrounded>(Native.EnemyGroundSensor,monster)??monster.GetComponent<EnemyGrounded>();_vision=monster.GetComponent<EnemyVision>();
    // The original gravity and collision mode are saved for every restore path.
    // _wasStunnedBeforeCarry keeps the carry from cancelling a stun the monster already had.
    _stage=Stage.Carry;_stageStartedAt=World.Now;_wasStunnedBeforeCarry=monster.IsStunned();_throwProtected=true;_oldUseGravity=rb.useGravity;_oldCollisionMode=rb.collisionDetectionMode;_hitPlayers.Clear();
    ActiveMonsters[monster]=this;
    // The half height comes from the vertical extent clamped to 0.25–1.35; for example, an extent
    // of 2 gives 1.35. It sizes the landing raycast and the player hit radius.
    Bounds estimated=EstimatedBounds();_halfHeight=Mathf.Clamp(estimated.extents.y,.25f,1.35f);
    RailgunPhysics.ReleasePlayers(phys);IgnoreOwnerCollisions(owner.OwnerRoot,true);
    _ignoreUntil=double.PositiveInfinity;
}
private Bounds EstimatedBounds()
{
    // Starts from the first child collider's bounds, or a 0.6 m box at centerPoint if there is
    // none, then grows to cover every enabled solid collider on this rigidbody.
    Collider probe=_phys.GetComponentInChildren<Collider>();
    Bounds bounds=probe!=null?probe.bounds:new Bounds(_phys.centerPoint,Vector3.one*.6f);
    foreach(Collider c in _phys.GetComponentsInChildren<Collider>()) if(c!=null&&c.enabled&&!c.isTrigger&&c.attachedRigidbody==_rb)bounds.Encapsulate(c.bounds);
    return bounds;
}
private void IgnoreOwnerCollisions(Transform ownerRoot,bool ignore)
{
    // With ignore false, every recorded pair is re-enabled and the list emptied; ownerRoot is not
    // read on this path, so callers pass null.
    if(!ignore){for(int i=0;i<_ignoredPairs.Count;i++){var pair=_ignoredPairs[i];if(pair.body!=null&&pair.owner!=null)Physics.IgnoreCollision(pair.body,pair.owner,false);}_ignoredPairs.Clear();return;}
    if(ownerRoot==null)return;
    Collider[] ownerColliders=ownerRoot.GetComponentsInChildren<Collider>(true);
    Collider[] bodyColliders=_phys.GetComponentsInChildren<Collider>(true);
    for(int a=0;a<ownerColliders.Length;a++)
    {
        Collider owner=ownerColliders[a];if(owner==null||owner.isTrigger)continue;
        // Triggers and any collider found in both sets are skipped.
        for(int b=0;b<bodyColliders.Length;b++){Collider body=bodyColliders[b];if(body==null||body.isTrigger||owner==body)continue;Physics.IgnoreCollision(owner,body,true);_ignoredPairs.Add((body,owner));}
    }
}
internal void StepCarry(Vector3 anchorPos,Quaternion anchorRot,float dt)
{
    // A call outside the carry stage or after the monster dies aborts the claim instead of moving
    // it.
    if(_stage!=Stage.Carry||!IsMonsterAlive()){AbortCarry();return;}
    ApplyCarryOrFlightSuppressions(true);
    // A centerPoint of zero is treated as unset, and the Rigidbody position is used instead.
    Vector3 center=_phys.centerPoint!=Vector3.zero?_phys.centerPoint:_rb.position;
    Vector3 delta=anchorPos-center;
    // 0.0004 is 2 cm squared; inside that distance the velocity is only damped by 0.8 per call.
    if(delta.sqrMagnitude>.0004f)
    {
        // Desired speed is 10.5 m/s per metre of offset, capped at 11.5 m/s; a 0.5 m gap asks for
        // 5.25 m/s. k closes part of the velocity gap each step: dt 0.02 gives 0.44, and dt of
        // about 0.045 or more closes it fully.
        Vector3 desiredVelocity=Vector3.ClampMagnitude(delta*10.5f,11.5f);
        float k=Mathf.Min(1f,22f*dt);
        _rb.AddForce((desiredVelocity-_rb.linearVelocity)*k,ForceMode.VelocityChange);
    }
    else _rb.linearVelocity*=.8f;
    Vector3 torque=SemiFunc.PhysFollowRotation(_rb.transform,anchorRot,_rb,.45f);
    _rb.AddTorque(Vector3.ClampMagnitude(torque,24f)*(8f*dt),ForceMode.Acceleration);
}

internal void Launch(Vector3 velocity,PlayerAvatar targetPlayer)
{
    // Launching anything not in the carry stage, or a dead monster, only tears the claim down with
    // a navmesh warp.
    if(_stage!=Stage.Carry||!IsMonsterAlive()){Cleanup(destroyComponent:true,warpToNavMesh:true);return;}
    // Owner collisions come back 0.45 s after launch, when FixedUpdate sees _ignoreUntil pass.
    _stage=Stage.Flight;_stageStartedAt=World.Now;_targetPlayer=targetPlayer;_ignoreUntil=World.Now+.45;_throwProtected=true;
    _phys.ResetMass();
    _rb.collisionDetectionMode=CollisionDetectionMode.ContinuousDynamic;
    // Built-in gravity is turned off because FixedUpdate applies 9.81 m/s² itself during flight.
    _rb.useGravity=false;_rb.linearVelocity=velocity;_rb.angularVelocity=new Vector3(Random.Range(-4.5f,4.5f),Random.Range(-3.5f,3.5f),Random.Range(-4.5f,4.5f));_phys.enemyInteractTimer=10f;
    ApplyCarryOrFlightSuppressions(overrideMassForCarry:false);
}

internal void AbortCarry()
{
    // Velocity is capped at 1.5 m/s so an aborted carry drops the monster rather than flinging it.
    if(_rb!=null){_rb.useGravity=_oldUseGravity;_rb.collisionDetectionMode=_oldCollisionMode;if(!_rb.isKinematic)_rb.linearVelocity=Vector3.ClampMagnitude(_rb.linearVelocity,1.5f);}
    if(_phys!=null)_phys.ResetMass();_throwProtected=false;
    Cleanup(destroyComponent:true,warpToNavMesh:true);
}

/// <summary>
/// These are short disable timers of 0.15–0.35 s, so they hold only while this runs every step,
/// from StepCarry during carry and from FixedUpdate during flight.
/// </summary>
private void ApplyCarryOrFlightSuppressions(bool overrideMassForCarry)
{
    _rig.DisableFollowPosition(.28f,12f);_rig.DisableFollowRotation(.28f,12f);_rig.DeactivateCustomGravity(.28f);_rig.WarpDisable(.35f);_rig.OverrideColliderMaterialStunned(.15f);
    _impact?.ImpactDisable(.35f);_health?.ObjectHurtDisable(.35f);
    if(_stunned!=null&&!_wasStunnedBeforeCarry)_stunned.OverrideDisable(.35f);_nav?.Stop(.25f);
    // In carry, the physics object also gets zero gravity, a mass override and no grabbing; in
    // flight, only Unity gravity is kept off.
    if(overrideMassForCarry){_phys.OverrideZeroGravity(.2f);_phys.OverrideMass(.6f,.1f);_phys.OverrideGrabDisable(.25f);}
    else{_rb.useGravity=false;}
}
private void FixedUpdate()
{
    // Only the host runs the flight. A dead or despawned monster is cleaned up without warping.
    if(!World.Host)return;if(!IsMonsterAlive()){Cleanup(true,false);return;}
    if(_ignoreUntil<=World.Now&&_ignoredPairs.Count>0)IgnoreOwnerCollisions(null,false);
    if(_stage==Stage.Flight)
    {
        ApplyCarryOrFlightSuppressions(overrideMassForCarry:false);
        _rb.AddForce(Vector3.down*9.81f,ForceMode.Acceleration);
        float age=(float)(World.Now-_stageStartedAt);CheckPlayerImpactInFlight();
        // The stage is checked again because the owner's hit handling runs in between.
        if(_stage!=Stage.Flight)return;
        bool grounded=_grounded!=null&&Native.Get(Native.EnemyFeetOnGround,_grounded,false);
        bool centerNearGround=age>=.3f&&Mathf.Abs(_rb.linearVelocity.y)<1.35f&&Physics.Raycast(_phys.centerPoint,Vector3.down,_halfHeight+.38f,Layers.DefaultHinge,QueryTriggerInteraction.Ignore);
        // There are three ways to land: the feet sensor after 0.16 s; after 0.3 s, a vertical
        // speed under 1.35 with ground within halfHeight+0.38 below the center (0.88 m for
        // halfHeight 0.5); or a 1.85 s timeout.
        if(grounded&&age>=.16f||centerNearGround||age>=1.85f){Land(true);return;}
    }
    else if(_stage==Stage.LandingGrace)
    {
        _impact?.ImpactDisable(.15f);_health?.ObjectHurtDisable(.15f);
        // Cleanup skips the warp because Land already snapped the monster to the navmesh.
        if(World.Now>=_graceUntil)Cleanup(true,false);
    }
}

private void CheckPlayerImpactInFlight()
{
    if(_owner==null||!_owner.Active)return;
    Vector3 center=_phys.centerPoint!=Vector3.zero?_phys.centerPoint:_rb.position;
    // Hit radius is the half height plus 0.55, clamped; a half height of 0.5 gives 1.05 m.
    float radius=Mathf.Clamp(_halfHeight+.55f,.72f,1.35f);
    foreach(var p in World.Players)
    {
        if(!DeathlightRoute.Living(p))continue;int id=World.Id(p);
        if(_hitPlayers.Contains(id))continue;
        if(Vector3.Distance(World.Chest(p),center)<=radius){_hitPlayers.Add(id);_owner.NotifyThrownMonsterHitPlayer(p,center,_rb.linearVelocity);}
    }
}

private void OnCollisionEnter(Collision collision)
{
        if(!World.Host||_stage!=Stage.Flight||!IsMonsterAlive())return;
        // Falls back to PlayerTumble for a player whose hit collider belongs to the tumble object.
        PlayerAvatar player=collision.transform.GetComponentInParent<PlayerAvatar>()??collision.transform.GetComponentInParent<PlayerTumble>()?.playerAvatar;
        // HashSet.Add returns false for a player already counted by the distance check, so no
        // second notification is sent.
        if(player!=null&&DeathlightRoute.Living(player)&&_owner!=null){int id=World.Id(player);if(_hitPlayers.Add(id))_owner.NotifyThrownMonsterHitPlayer(player,collision.GetContact(0).point,_rb.linearVelocity);}
        // Contacts in the first 0.12 s of flight do not land it.
        if((float)(World.Now-_stageStartedAt)<.12f)return;
        // A contact normal with y of at least 0.45, within about 63° of straight up, counts as
        // floor.
        for(int i=0;i<collision.contactCount;i++)if(collision.GetContact(i).normal.y>=.45f){Land(true);return;}
}
internal void Land(bool wakeImmediately)
{
    // Land runs once per throw; later calls return here. Grace lasts 0.35 s.
    if(_stage==Stage.LandingGrace)return;_stage=Stage.LandingGrace;_stageStartedAt=World.Now;_graceUntil=World.Now+.35f;
    IgnoreOwnerCollisions(null,false);
    if(_rb!=null)
    {
        _rb.useGravity=_oldUseGravity;_rb.collisionDetectionMode=_oldCollisionMode;
        // Keeps a quarter of the velocity and drops any upward part, and keeps 20% of the spin;
        // (8, 4, -2) becomes (2, 0, -0.5).
        if(!_rb.isKinematic){var v=_rb.linearVelocity;_rb.linearVelocity=new Vector3(v.x*.25f,Mathf.Min(0,v.y*.25f),v.z*.25f);_rb.angularVelocity*=.2f;}
    }
    if(_phys!=null)_phys.ResetMass();
    if(_rig!=null)
    {
        // Zeroing the rig disable timers lets position and rotation following and warping resume
        // at once.
        Native.RigDisableFollowPos?.SetValue(_rig,0f);Native.RigDisableFollowRot?.SetValue(_rig,0f);Native.RigWarpDisable?.SetValue(_rig,0f);
    }
    _impact?.ImpactDisable(.35f);_health?.ObjectHurtDisable(.35f);
    // Snaps to the nearest navmesh point within 2.5 m; if none is found, the monster stays where
    // it is.
    if(NavMesh.SamplePosition(_rb!=null?_rb.position:_enemy.transform.position,out NavMeshHit hit,2.5f,NavMesh.AllAreas))
    {
        _nav?.Warp(hit.position,false);_enemy.transform.position=hit.position;
    }
    if(!_wasStunnedBeforeCarry&&_stunned!=null)
    {
        _stunned.stunTimer=0f;Native.StunOverrideDisableTimer?.SetValue(_stunned,0f);
        // A stun that the carry itself caused is ended by moving StunnedInit to Investigate.
        if(_enemy.CurrentState==EnemyState.StunnedInit)_enemy.CurrentState=EnemyState.Investigate;
    }
    // The monster chases the throw target only if that player is still alive.
    if(wakeImmediately&&World.Alive(_targetPlayer))
    {
        Native.EnemyDisableChaseTimer?.SetValue(_enemy,0f);
        if(_vision!=null)Native.VisionDisableTimer?.SetValue(_vision,0f);
        _enemy.SetChaseTarget(_targetPlayer);
    }
}
private bool IsMonsterAlive()=>_enemy!=null&&_phys!=null&&_rb!=null&&_enemy.gameObject.activeInHierarchy&&_enemy.CurrentState!=EnemyState.Despawn&&(_health==null||!Native.Get(Native.EnemyDead,_health,false));
/// <summary>
/// Shared teardown. Each step checks its reference for null, so it works after a partial setup or
/// after Unity has destroyed objects.
/// </summary>
private void Cleanup(bool destroyComponent,bool warpToNavMesh)
{
    IgnoreOwnerCollisions(null,false);
    _throwProtected=false;
    if(_rb!=null){_rb.useGravity=_oldUseGravity;_rb.collisionDetectionMode=_oldCollisionMode;}
    if(_phys!=null)_phys.ResetMass();
    if(_rig!=null){Native.RigDisableFollowPos?.SetValue(_rig,0f);Native.RigDisableFollowRot?.SetValue(_rig,0f);Native.RigWarpDisable?.SetValue(_rig,0f);}
    if(_enemy!=null)
    {
        if(warpToNavMesh&&NavMesh.SamplePosition(_rb!=null?_rb.position:_enemy.transform.position,out NavMeshHit hit,2.5f,NavMesh.AllAreas)){_nav?.Warp(hit.position,false);_enemy.transform.position=hit.position;}
        ActiveMonsters.Remove(_enemy);
    }
    // this!=null uses Unity's overloaded equality, which skips an already destroyed component.
    if(destroyComponent&&this!=null)Destroy(this);
}
/// <summary>
/// Clears the claim when the component is destroyed by any path, so the static map keeps no stale
/// entry.
/// </summary>
private void OnDestroy()
{
    IgnoreOwnerCollisions(null,false);
    _throwProtected=false;
    if(_enemy!=null)ActiveMonsters.Remove(_enemy);
}
internal enum Stage{Carry,Flight,LandingGrace}
}
[HarmonyPatch(typeof(EnemyHealth))]
internal static class HerculesThrownHealthPatch
{
[HarmonyPatch("LightImpact")][HarmonyPatch("MediumImpact")][HarmonyPatch("HeavyImpact")][HarmonyPrefix]
private static bool ImpactPrefix(EnemyHealth __instance)=>!HerculesThrownMonster.IsThrowProtected(__instance!=null?__instance.GetComponent<Enemy>():null);
// Harmony takes only the last of the stacked targets above, so the lighter impacts get their own prefix.
[HarmonyPatch("LightImpact")][HarmonyPrefix] private static bool LightImpactPrefix(EnemyHealth __instance)=>ImpactPrefix(__instance);
[HarmonyPatch("MediumImpact")][HarmonyPrefix] private static bool MediumImpactPrefix(EnemyHealth __instance)=>ImpactPrefix(__instance);
}
[HarmonyPatch(typeof(HurtCollider),"EnemyHurt")]
internal static class HerculesDeathPitReleasePatch
{
/// <summary>
/// Runs only for death-pit hurt colliders and fires before the hurt logic, so the monster has
/// already lost throw protection.
/// </summary>
private static void Prefix(HurtCollider __instance,Enemy _enemy){if(__instance!=null&&_enemy!=null&&Native.Get(Native.HurtColliderDeathPit,__instance,false))HerculesThrownMonster.ReleaseForPit(_enemy);}
}
}

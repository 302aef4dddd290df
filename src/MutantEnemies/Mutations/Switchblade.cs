/*
 * Runs a two-stage dash-cut attack on an EnemyTumbler: a draw, a straight dash, an optional
 * reversal tell and a second dash, plus ground waves and parries. The host makes every decision in
 * Tick, FixedUpdate and TryParryHurt and announces it with Broadcast. OnEvent applies the
 * announced Action, cut endpoints, timing and effects, and hit events hurt only the local player.
 * The round counter ties each draw to its later dash, reversal and hit events. A release or clear
 * event ends the combo through ResetCombo.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Lorrato.MutantEnemies.Core;
using UnityEngine;
namespace Lorrato.MutantEnemies.Mutations;
/// <summary>
/// Event kinds are the integer codes matched in OnEvent. ChangeState binds the tumbler's non-public
/// UpdateState through AccessTools, so the native state machine can be driven directly. Both hash
/// sets use the key stage*100000+playerId to dedupe hits per dash stage.
/// </summary>
public sealed class Switchblade:Mutation{const int ClearEvent=0,DrawEvent=1,DashEvent=2,ReversalTellEvent=3,ReversalDashEvent=4,HitEvent=5,WaveEvent=6,ParryEvent=7,ReleaseEvent=8;static readonly Action<EnemyTumbler,EnemyTumbler.State> ChangeState=AccessTools.MethodDelegate<Action<EnemyTumbler,EnemyTumbler.State>>(AccessTools.Method(typeof(EnemyTumbler),"UpdateState"));internal static readonly Color32 Tint=new(233,159,117,255);EnemyTumbler _chef;EnemyRigidbody _rig;Rigidbody _body;EnemyNavMeshAgent _nav;SwitchbladeBlades _blades;SwitchbladeModelRig _modelRig;SwitchbladeCutVisual _cutVisual;PlayerAvatar _runner;readonly HashSet<int> _hitStagePlayers=new();readonly HashSet<int> _hurtApplied=new();Vector3 _lastFeet,_runnerVelocity,_cutStart,_cutEnd,_cutDir,_lastDashPos,_wallNormal;float _dashDuration,_cutDistance;double _since,_readyAt,_waveReadyAt,_nextParryAt,_sheathedUntil,_lastSightAt;EnemyTumbler.State _lastNativeState;int _round;bool _sawTell,_hitWall;
    /// <summary>
    /// ActionAge is the time since the current Action's event started, clamped so it never goes
    /// negative.
    /// </summary>
    internal const int Id=42;internal const string Title="Switchblade";public override string MutationName=>Title;protected override Color? AuraColor=>(Color)Tint;internal SwitchbladeAction Action{get;private set;}internal float ActionAge => Mathf.Max(0,(float)(World.Now-_since));internal Transform OwnerRoot => Root;internal Enemy NativeEnemy => Enemy;internal Vector3 BodyPosition => _body!=null?_body.position:transform.position;internal Vector3 CutStart => _cutStart;internal Vector3 CutEnd => _cutEnd;internal int ReversalCount{get;private set;}internal int ParryCount{get;private set;}internal int WaveCount{get;private set;}
    /// <summary>
    /// MaskNativeHit stays true during any combo action and for the short sheathed window that
    /// ResetCombo opens after a dash.
    /// </summary>
    internal bool CanWave=>isActiveAndEnabled&&!Faulted&&!Dead&&Enemy?.IsStunned()!=true;internal bool MaskNativeHit=>!Faulted&&(Action!=SwitchbladeAction.Idle||World.Now<_sheathedUntil);internal SwitchbladeBlades Blades=>_blades;internal SwitchbladeModelRig ModelRig=>_modelRig;
    /// <summary>
    /// Setup fails fast with an exception if the rig, rigidbody or navigation agent cannot be read.
    /// Later code uses those fields without null checks.
    /// </summary>
    protected override void Setup(){_chef=GetComponent<EnemyTumbler>();_rig=Native.Read<EnemyRigidbody>(Native.EnemyBody,Enemy)??throw new InvalidOperationException("Missing Chef rig");_body=Native.Read<Rigidbody>(Native.RigBody,_rig)??throw new InvalidOperationException("Missing Chef body");_nav=Native.Read<EnemyNavMeshAgent>(Native.EnemyNavigation,Enemy)??throw new InvalidOperationException("Missing Chef navigation");
        // The edge guard is reused if one is already on the hurt collider, otherwise added. The
        // sound keys preloaded here are the same keys and pitch/volume pairs that the later
        // Variant calls ask for.
        _blades=new SwitchbladeBlades(_chef);_modelRig=new SwitchbladeModelRig(_chef,_blades);var light=GetComponentInChildren<Aura>(true)?.GetComponent<Light>();if(light!=null){light.range=3.8f;light.intensity=1.35f;}(_chef.hurtCollider.GetComponent<SwitchbladeEdgeGuard>()??_chef.hurtCollider.gameObject.AddComponent<SwitchbladeEdgeGuard>()).Owner=this;NativeSounds.Preload("switchblade.draw",()=>_chef.enemyTumblerAnim.sfxCleaverSwing,.78f,.72f);NativeSounds.Preload("switchblade.cut",()=>_chef.enemyTumblerAnim.sfxCleaverSwing,1.18f,.96f);NativeSounds.Preload("switchblade.parry",()=>_chef.enemyTumblerAnim.sfxHurtColliderImpactAny,1f,1.25f);NativeSounds.Preload("switchblade.wave",()=>_chef.enemyTumblerAnim.sfxCleaverSwing,1.08f,.9f);}
    /// <summary>
    /// The pulse during Draw and ReversalTell swings between 1.8 and 2.6 about every 0.17 s
    /// (|sin(18t)|). Clearing _sawTell whenever the native state leaves Tell lets each new Tell
    /// plan exactly one draw.
    /// </summary>
    protected override void Tick(){bool alive=Active&&Enemy?.IsStunned()!=true;_modelRig?.ApplyActive(alive);if(_modelRig!=null&&alive)_modelRig.Pulse(Action switch{SwitchbladeAction.Draw or SwitchbladeAction.ReversalTell=>1.8f+Mathf.Abs(Mathf.Sin(Time.time*18))*.8f,SwitchbladeAction.Dash or SwitchbladeAction.ReversalDash=>2.7f,_=>.42f});var state=_chef.currentState;if(state!=EnemyTumbler.State.Tell)_sawTell=false;
        // Non-hosts only guard against a missing release by resetting a combo older than 2.6 s. On
        // the host, a combo ends without recovery once the native state leaves Tell and Dash.
        if(!Host){if(Action!=SwitchbladeAction.Idle&&ActionAge>2.6f)ResetCombo();return;}double now=World.Now;if(Target!=null&&(state==EnemyTumbler.State.Chase||state==EnemyTumbler.State.Tell))TrackRunner(Target,now);if(Action!=SwitchbladeAction.Idle&&state is not(EnemyTumbler.State.Tell or EnemyTumbler.State.Dash)){FinishCombo(false);return;}
        // A wave fires only on the frame the native state enters Tumble, and it arms a 4 s
        // cooldown. Its id is a fresh round number.
        if(state==EnemyTumbler.State.Tumble && _lastNativeState!=EnemyTumbler.State.Tumble && Action==SwitchbladeAction.Idle && now>=_waveReadyAt && !Enemy.IsStunned()){var wave=ResolveTargetForward();_waveReadyAt=now+4;Broadcast(WaveEvent,new[]{BodyPosition,wave},new[]{++_round});}
        _lastNativeState=state;
        // The host starts a native Tell only from Chase, when the target is alive, between 2.1 and
        // 11 units away, and in clear sight. Updating the local state lets the next block plan the
        // draw on the same tick.
        if(Action==SwitchbladeAction.Idle&&state==EnemyTumbler.State.Chase&&now>=_readyAt&&DeathlightRoute.Living(Target)&&Vector3.Distance(BodyPosition,Target.transform.position)is>=2.1f and<=11&&!World.Blocked(BodyPosition+Vector3.up*.4f,World.Chest(Target),Root)){Native.TumblerTarget?.SetValue(_chef,Target);ChangeState(_chef,EnemyTumbler.State.Tell);state=EnemyTumbler.State.Tell;}
        // The draw carries _round+1 because OnEvent accepts a draw only with a higher round than
        // the current one.
        if(state==EnemyTumbler.State.Tell&&!_sawTell&&Action==SwitchbladeAction.Idle){_sawTell=true;if(now>=_readyAt&&DeathlightRoute.Living(Target)&&TryPlanCut(BodyPosition,World.Chest(Target),_runnerVelocity,out var start,out var end,out var distance))Broadcast(DrawEvent,new[]{start,end},new[]{_round+1},new[]{SwitchbladeRules.ComputeDashDuration(distance,15.5f)});}
        // After the 0.62 s draw, the cut is re-traced from the current body position toward the
        // stored end with no lead. If it no longer fits, the combo ends with recovery.
        if(Action==SwitchbladeAction.Draw){_nav.Stop(.15f);_rig.OverrideFollowRotation(.15f,28);FaceFlat(_cutDir);if(ActionAge>=.62f){if(!TryPlanCut(BodyPosition,_cutEnd,Vector3.zero,out var start,out var end,out var distance)){FinishCombo(true);return;}Broadcast(DashEvent,new[]{start,end},new[]{_round},new[]{SwitchbladeRules.ComputeDashDuration(distance,15.5f)});if(_chef.currentState!=EnemyTumbler.State.Dash)ChangeState(_chef,EnemyTumbler.State.Dash);}}
        else if(Action==SwitchbladeAction.ReversalTell){_nav.Stop(.15f);_rig.OverrideFollowRotation(.15f,34);FaceFlat(_cutDir);if(ActionAge>=.38f)Broadcast(ReversalDashEvent,new[]{BodyPosition,_cutEnd},new[]{_round},new[]{SwitchbladeRules.ComputeDashDuration(_cutDistance,16.7f)});}}
    /// <summary>
    /// Samples are throttled to every 0.08 s. Velocity is blended (lerp 0.72) only for the same
    /// player seen 0.001–0.45 s ago and moved under 2 units, clamped to 6 units/s. Any other case
    /// zeroes it. Example: 0.5 units in 0.1 s gives 5, blended from 0 to 3.6.
    /// </summary>
    void TrackRunner(PlayerAvatar player,double now){double age=now-_lastSightAt;if(_runner==player&&age<.08)return;var feet=player.transform.position;var delta=feet-_lastFeet;_runnerVelocity=_runner==player&&age is>.001and<.45&&delta.sqrMagnitude<4?Vector3.Lerp(_runnerVelocity,Vector3.ClampMagnitude(StatuesAmbush.Flat(delta)/(float)age,6),.72f):Vector3.zero;_runner=player;_lastFeet=feet;_lastSightAt=now;}
    /// <summary>
    /// Returns true only on the host during an active, unstunned combo. It pins the transform to
    /// the rigidbody and briefly suspends navigation, follow and custom gravity on each call.
    /// </summary>
    internal bool NativeStep(){if(Action==SwitchbladeAction.Idle)return false;if(!Host||!Active||Enemy.IsStunned())return false;transform.position=_body.position;_nav.Disable(.14f);_rig.DisableFollowPosition(.16f,10);_rig.DisableFollowRotation(.16f,10);_rig.DeactivateFollowTargetPhysics(.14f);_rig.DeactivateCustomGravity(.14f);return true;}
    /// <summary>
    /// Dash physics runs only on the host, inside Guard, during either dash action.
    /// </summary>
    void FixedUpdate(){if(!Host||!Active||Enemy.IsStunned())return;if(Action is SwitchbladeAction.Dash or SwitchbladeAction.ReversalDash)Guard("iai dash physics",StepDashPhysics);}
    /// <summary>
    /// A kinematic body ends the combo. The sweep length is one physics step of travel plus 0.36,
    /// capped at the remaining distance plus 0.25. At 15.5 u/s and a 0.02 s step this is min(0.67,
    /// remaining+0.25). The sweep ignores the enemy's own parts, players, surfaces with |normal.y|
    /// ≥ 0.55, and movable grab objects, so only wall-like blockers stop the dash.
    /// </summary>
    void StepDashPhysics(){if(_body.isKinematic){FinishCombo(true);return;}_nav.Disable(.14f);_rig.DisableFollowPosition(.16f,10);_rig.DeactivateFollowTargetPhysics(.14f);_rig.DeactivateCustomGravity(.14f);float distance=Action==SwitchbladeAction.ReversalDash?16.7f:15.5f;Vector3 position=_body.position,toEnd=StatuesAmbush.Flat(_cutEnd-position);float remaining=toEnd.magnitude;var dir=remaining>.05f?toEnd/remaining:_cutDir;float stepDistance=Mathf.Min(distance*Time.fixedDeltaTime+.36f,remaining+.25f);bool hitWall=Physics.SphereCast(position+Vector3.up*.22f,.26f,dir,out var hit,stepDistance,SwitchbladeGeometry.Solid,QueryTriggerInteraction.Ignore)&&!hit.collider.transform.IsChildOf(Root)&&hit.collider.GetComponentInParent<PlayerAvatar>()==null&&hit.collider.GetComponentInParent<PlayerController>()==null&&hit.collider.GetComponentInParent<PlayerTumble>()==null&&Mathf.Abs(hit.normal.y)<.55f&&(hit.rigidbody==null||!hit.rigidbody.TryGetComponent<PhysGrabObject>(out var grab)||!RailgunPhysics.Movable(grab));
    // The flattened wall normal is kept for TryStartReversal's reflection.
    if(hitWall){_hitWall=true;
        // Damage sweeps the segment since the previous step. The dash ends on a wall, within 0.42
        // of the end, or after its duration, and only a first-stage dash may chain into a
        // reversal. Velocity is corrected toward the dash speed at 28× the error, capped at 165,
        // then scaled by the step. At 0.02 s that is at most 3.3 u/s of change per step.
        _wallNormal=StatuesAmbush.Flat(hit.normal).normalized;}SweepDashDamage(_lastDashPos,position,Action==SwitchbladeAction.ReversalDash?2:1,Action==SwitchbladeAction.ReversalDash?26:28);_lastDashPos=position;if(hitWall||remaining<=.42f||ActionAge>=_dashDuration){if(Action==SwitchbladeAction.Dash&&TryStartReversal())return;FinishCombo(true);return;}Vector3 target=dir*distance,current=StatuesAmbush.Flat(_body.linearVelocity),step=Vector3.ClampMagnitude((target-current)*28,165);_body.AddForce(step*Time.fixedDeltaTime,ForceMode.VelocityChange);FaceFlat(dir);_body.angularVelocity=Vector3.up*(Action==SwitchbladeAction.ReversalDash?-8.5f:8.5f);}
    /// <summary>
    /// The key is claimed before testing and given back if the player is beyond 0.92 of the segment
    /// or occluded, so they can still be hit on a later step. A broadcast hit keeps the key until
    /// ResetCombo, giving one hit per player per stage.
    /// </summary>
    void SweepDashDamage(Vector3 from,Vector3 to,int stage,int damage){foreach(var player in World.Players){if(DeathlightRoute.Living(player)==false)continue;int id=World.Id(player),key=stage*100000+id;if(!_hitStagePlayers.Add(key))continue;var point=ClownPhysics.PlayerPoint(player);if(World.DistanceToSegment(point,from,to)>.92f){_hitStagePlayers.Remove(key);continue;}if(!SwitchbladeGeometry.Clear(from+Vector3.up*.35f,point,0,Root,null,StatuesMotion.TumbleBody(player))){_hitStagePlayers.Remove(key);continue;}Broadcast(HitEvent,new[]{from,to},new[]{_round,stage,id,damage});}}
    /// <summary>
    /// The reversal aims at the target's chest. If the target is almost on top, it uses the cut
    /// direction reflected off the wall, or simply reversed. A direction still pointing into the
    /// wall is slerped 45% from the reflection toward the wall tangent. Length is distance+1.35
    /// clamped to 2.4–6.2. Example: 3 units gives 4.35.
    /// </summary>
    bool TryStartReversal(){if(Target==null)return false;var chest=World.Chest(Target);float distance=Vector3.Distance(BodyPosition,chest);bool visible=!World.Blocked(BodyPosition+Vector3.up*.4f,chest,Root);if(!SwitchbladeRules.ShouldTriggerReversal(_hitWall,DeathlightRoute.Living(Target),visible,distance,Enemy.IsStunned()))return false;var from=BodyPosition;var direction=StatuesAmbush.Flat(chest-from);if(direction.sqrMagnitude<.04f){if(_hitWall&&_wallNormal.sqrMagnitude>.1f){var r=SwitchbladeRules.ReflectFlatDirection(_cutDir.x,_cutDir.z,_wallNormal.x,_wallNormal.z);direction=new Vector3(r.nx,0,r.nz);}else direction=-_cutDir;}direction.Normalize();if(_hitWall&&_wallNormal.sqrMagnitude>.1f&&Vector3.Dot(direction,_wallNormal)<0){var reflected=SwitchbladeRules.ReflectFlatDirection(_cutDir.x,_cutDir.z,_wallNormal.x,_wallNormal.z);var toward=new Vector3(reflected.nx,0,reflected.nz);var tangential=Vector3.ProjectOnPlane(direction,_wallNormal);direction=Vector3.Slerp(toward,tangential.normalized,.45f).normalized;}float want=Mathf.Clamp(distance+1.35f,2.4f,6.2f);if(!TraceFloorCut(from,direction,want,out var end,out var traced))return false;Broadcast(ReversalTellEvent,new[]{from,end},new[]{_round,_hitWall?1:0},new[]{traced});return true;}
    /// <summary>
    /// The aim leads the runner by 0.35 s of flattened velocity. Length is the lead distance plus
    /// 1.45 clamped to 2.4–7.4. Example: 5 units gives 6.45.
    /// </summary>
    bool TryPlanCut(Vector3 from,Vector3 aimPoint,Vector3 runnerVel,out Vector3 start,out Vector3 end,out float dist){start=from;end=from;dist=0;Vector3 predicted=aimPoint+StatuesAmbush.Flat(runnerVel)*.35f;var dir=StatuesAmbush.Flat(predicted-from);if(dir.sqrMagnitude<.04f)dir=StatuesAmbush.Flat(transform.forward);if(dir.sqrMagnitude<.04f)dir=Vector3.forward;dir.Normalize();float want=Mathf.Clamp(StatuesAmbush.Flat(predicted-from).magnitude+1.45f,2.4f,7.4f);return TraceFloorCut(from,dir,want,out end,out dist);}
    /// <summary>
    /// A qualifying wall shortens the trace to its hit distance minus 0.32. Floor is probed every
    /// 0.45 and stops at the first gap or height change over 0.95. Fewer than four good probes
    /// (1.8) fail the plan, since 1.35 is under 1.5.
    /// </summary>
    bool TraceFloorCut(Vector3 from,Vector3 dir,float wantDistance,out Vector3 end,out float actualDistance){end=from;actualDistance=0;Vector3 origin=from+Vector3.up*.32f;float max=wantDistance;if(Physics.SphereCast(origin,.25f,dir,out var wall,wantDistance,SwitchbladeGeometry.Solid,QueryTriggerInteraction.Ignore)&&!wall.collider.transform.IsChildOf(Root)&&wall.collider.GetComponentInParent<PlayerAvatar>()==null&&wall.collider.GetComponentInParent<PlayerController>()==null&&wall.collider.GetComponentInParent<PlayerTumble>()==null&&(wall.rigidbody==null||!wall.rigidbody.TryGetComponent<PhysGrabObject>(out var movable)||!RailgunPhysics.Movable(movable)))max=Mathf.Max(0,wall.distance-.32f);float safe=0;for(float probe=.45f;probe<=max;probe+=.45f){if(!FaultlinePaths.Floor(from+dir*probe,Root,out var floor,.4f,1.8f)||Mathf.Abs(floor.point.y-from.y)>.95f)break;safe=probe;}if(safe<1.5f)return false;actualDistance=safe;end=from+dir*safe;return true;}
    /// <summary>
    /// Falls back from the flattened direction to the target, to the flattened forward, to world
    /// forward when a vector is too short.
    /// </summary>
    Vector3 ResolveTargetForward(){if(DeathlightRoute.Living(Target)){var away=StatuesAmbush.Flat(Target.transform.position-BodyPosition);if(away.sqrMagnitude>.04f)return away.normalized;}var forward=StatuesAmbush.Flat(transform.forward);return forward.sqrMagnitude>.04f?forward.normalized:Vector3.forward;}
    void FaceFlat(Vector3 direction)=>transform.rotation=World.FlatLook(direction,transform.forward);
    /// <summary>
    /// The wave check runs before the release broadcast, while Action still shows the dash.
    /// Recovery caps speed at 3.2 and forces Tumble only if the native state was Dash. A queued
    /// wave reuses the finished round's id and restarts the 4 s cooldown.
    /// </summary>
    void FinishCombo(bool recover){bool dashWasActive=_chef.currentState==EnemyTumbler.State.Dash;bool queueWave=Host&&Action is SwitchbladeAction.Dash or SwitchbladeAction.ReversalDash&&World.Now>=_waveReadyAt&&DeathlightRoute.Living(Target)&&Vector3.Distance(BodyPosition,Target.transform.position)<=9&&!Enemy.IsStunned();var forward=queueWave?ResolveTargetForward():Vector3.forward;Broadcast(ReleaseEvent,null,new[]{_round});if(recover&&dashWasActive){if(_body!=null&&!_body.isKinematic)_body.linearVelocity=Vector3.ClampMagnitude(_body.linearVelocity,3.2f);ChangeState(_chef,EnemyTumbler.State.Tumble);}if(queueWave){_waveReadyAt=World.Now+4;Broadcast(WaveEvent,new[]{BodyPosition,forward},new[]{_round});}}
    /// <summary>
    /// A parry needs the host and health, and depends on SwitchbladeRules.CanParry. It sets a 4.5 s
    /// parry cooldown and pulls the next attack to at most 0.35 s away.
    /// </summary>
    internal bool TryParryHurt(int incomingDamage){if(!Host||Health==null||!SwitchbladeRules.CanParry(Active,Enemy?.IsStunned()==true,Action!=SwitchbladeAction.Idle,incomingDamage,World.Now,_nextParryAt))return false;_nextParryAt=World.Now+4.5;_readyAt=Math.Min(_readyAt,World.Now+.35f);Health.OverrideDamageResistance(.5f,.35f);Broadcast(ParryEvent,new[]{BodyPosition});return true;}
    internal void PlayWaveSound(Vector3 at)=>NativeSounds.Play(NativeSounds.Variant("switchblade.wave",()=>_chef.enemyTumblerAnim.sfxCleaverSwing,1.08f,.9f),at);
    /// <summary>
    /// Clear is honoured even when the enemy is dead or stunned. Other events need a live, active,
    /// unstunned enemy. A draw must carry a newer round, a duration of 0.1–1.2 s, an age of at most
    /// 2.2 s and endpoints no more than 14 apart. It starts from a reset combo.
    /// </summary>
    protected override void OnEvent(in MutationEvent e){if(e.Kind==ClearEvent){ResetCombo();return;}if(!isActiveAndEnabled||Dead||Enemy?.IsStunned()==true)return;switch(e.Kind){case DrawEvent when e.Ids.Length==1&&e.Points.Length==2&&e.Values.Length==1&&e.Ids[0]>_round&&e.Values[0]is>=.1f and<=1.2f&&e.Age<=2.2f&&Vector3.Distance(e.Points[0],e.Points[1])<=14f:ResetCombo();_round=e.Ids[0];_cutStart=e.Points[0];_cutEnd=e.Points[1];_cutDir=StatuesAmbush.Flat(_cutEnd-_cutStart).normalized;_cutDistance=StatuesAmbush.Flat(_cutEnd-_cutStart).magnitude;_dashDuration=e.Values[0];_hitWall=false;Action=SwitchbladeAction.Draw;_since=e.Time;_cutVisual=Spawn<SwitchbladeCutVisual>("iai cutline");_cutVisual.Begin(_cutStart,_cutEnd,e.Time,.62f,false);NativeSounds.Play(NativeSounds.Variant("switchblade.draw",()=>_chef.enemyTumblerAnim.sfxCleaverSwing,.78f,.72f),BodyPosition);break;
        // A dash is accepted only for the current round while drawing. It resets _lastDashPos so
        // the first damage sweep starts at the body.
        case DashEvent when e.Ids.Length==1&&e.Points.Length==2&&e.Values.Length==1&&e.Ids[0]==_round&&Action==SwitchbladeAction.Draw&&e.Values[0]is>=.1f and<=1.2f&&e.Age<=1.5f:_cutStart=e.Points[0];_cutEnd=e.Points[1];_cutDir=StatuesAmbush.Flat(_cutEnd-_cutStart).normalized;_dashDuration=e.Values[0];_lastDashPos=BodyPosition;Action=SwitchbladeAction.Dash;_since=e.Time;_cutVisual?.EnterDash(e.Time,_dashDuration,false);NativeSounds.Play(NativeSounds.Variant("switchblade.cut",()=>_chef.enemyTumblerAnim.sfxCleaverSwing,1.18f,.96f),BodyPosition);break;
    // The traced reversal length is clamped to 0.5–7.2. Only the host damps its own body to 12% of
    // its speed for the tell.
    case ReversalTellEvent when e.Ids.Length==2&&e.Points.Length==2&&e.Values.Length==1&&e.Ids[0]==_round&&Action==SwitchbladeAction.Dash&&e.Age<=1.5f&&Vector3.Distance(e.Points[0],e.Points[1])<=14f:_cutStart=e.Points[0];_cutEnd=e.Points[1];_cutDir=StatuesAmbush.Flat(_cutEnd-_cutStart).normalized;_cutDistance=Mathf.Clamp(e.Values[0],.5f,7.2f);ReversalCount++;Action=SwitchbladeAction.ReversalTell;_since=e.Time;if(Host&&_body!=null&&!_body.isKinematic)_body.linearVelocity*=.12f;_cutVisual?.Begin(_cutStart,_cutEnd,e.Time,.38f,true);NativeSounds.Play(NativeSounds.Variant("switchblade.parry",()=>_chef.enemyTumblerAnim.sfxHurtColliderImpactAny,1,1.25f),_cutStart);break;
        // A reversal dash needs the current round and an active ReversalTell. Its sound is pitched
        // slightly higher than the first dash's.
        case ReversalDashEvent when e.Ids.Length==1&&e.Points.Length==2&&e.Values.Length==1&&e.Ids[0]==_round&&Action==SwitchbladeAction.ReversalTell&&e.Values[0]is>=.1f and<=1.2f&&e.Age<=1.5f:_cutStart=e.Points[0];_cutEnd=e.Points[1];_cutDir=StatuesAmbush.Flat(_cutEnd-_cutStart).normalized;_dashDuration=e.Values[0];_lastDashPos=BodyPosition;Action=SwitchbladeAction.ReversalDash;_since=e.Time;_cutVisual?.EnterDash(e.Time,_dashDuration,true);NativeSounds.Play(NativeSounds.Variant("switchblade.cut",()=>_chef.enemyTumblerAnim.sfxCleaverSwing,1.24f,1.05f),BodyPosition);break;
    // Only the hurt player's own client applies damage, deduped by stage and player. It re-checks
    // with a looser 1.35 segment tolerance than the host's 0.92, and checks line of sight.
    case HitEvent when e.Ids.Length==4&&e.Points.Length==2&&e.Ids[0]==_round&&e.Age<=.9f&&SwitchbladeRules.ValidAttackDamage(e.Ids[3]):var target=World.Player(e.Ids[2]);if(target==null||!World.IsLocal(target)||!DeathlightRoute.Living(target))return;int applyKey=e.Ids[1]*100000+e.Ids[2];if(!_hurtApplied.Add(applyKey))return;var point=ClownPhysics.PlayerPoint(target);if(World.DistanceToSegment(point,e.Points[0],e.Points[1])>1.35f||!SwitchbladeGeometry.Clear(e.Points[0]+Vector3.up*.3f,point,0,Root,null,StatuesMotion.TumbleBody(target)))break;World.Hurt(target,e.Ids[3],Enemy);
    break;
        // Waves are not tied to the current round. They only need finite points and an age of at
        // most 0.9 s.
        case WaveEvent when e.Points.Length==2&&e.Ids.Length==1&&e.Age<=.9f&&World.Finite(e.Points[0])&&World.Finite(e.Points[1]):WaveCount++;Spawn<SwitchbladeWaveVisual>("crimson x-wave").Begin(this,e.Points[0],e.Points[1],e.Time,7.2f,11.5f,.48f);NativeSounds.Play(NativeSounds.Variant("switchblade.draw",()=>_chef.enemyTumblerAnim.sfxCleaverSwing,.72f,.65f),e.Points[0]);break;
        case ParryEvent when e.Points.Length==1&&e.Age<=.8f:ParryCount++;NativeSounds.Play(NativeSounds.Variant("switchblade.parry",()=>_chef.enemyTumblerAnim.sfxHurtColliderImpactAny,1.05f,1.32f),e.Points[0]);Spawn<SwitchbladeParryVisual>("parry flare").Begin(e.Points[0],e.Time);break;
        // A release ends the combo on every peer.
        case ReleaseEvent:ResetCombo();break;
    }}
    /// <summary>
    /// After a dash the native hit stays masked for 0.25 s. Ending any non-idle combo delays the
    /// next attack by 3 s. Hit dedupe sets are cleared so a new round can hit again.
    /// </summary>
    void ResetCombo(){if(Action==SwitchbladeAction.Dash||Action==SwitchbladeAction.ReversalDash)_sheathedUntil=World.Now+.25;if(Action!=SwitchbladeAction.Idle)_readyAt=World.Now+3;Action=SwitchbladeAction.Idle;_hitStagePlayers.Clear();_hurtApplied.Clear();_hitWall=false;if(_cutVisual!=null){Destroy(_cutVisual.gameObject);_cutVisual=null;}}
    /// <summary>
    /// The host also broadcasts Clear so other peers drop their combo state.
    /// </summary>
    protected override void Interrupted(){ResetCombo();_runner=null;_runnerVelocity=default;_sawTell=false;ClearEffects();_modelRig?.ApplyActive(false);if(Host)Broadcast(ClearEvent);}
    /// <summary>
    /// Disposes the model rig built in Setup.
    /// </summary>
    void OnDestroy(){_modelRig?.Dispose();_modelRig=null;}
}

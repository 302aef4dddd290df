/*
 * Turns an EnemySlowMouth enemy into a larva-spreading mutant. Setup reads native fields through
 * reflection handles, records the original collider, mass and grab force, then enlarges the body,
 * raises its health and builds a model rig. The host-only Tick follows the mouth's state machine:
 * it tracks which player is latched and reports it to BroodInfectionManager, vomits larvae on the
 * frame it enters Attack or AttachedChew, and drops trail larvae while moving. Each larva spawn is
 * broadcast as PopEvent and each latch change as InfectEvent, and OnEvent plays bursts, sounds and
 * pustule visuals on every client. Disabling, or an interruption after a fault, restores the
 * recorded native body, and OnEnable applies the mutant body again.
 */
using System;
using System.Collections;
using ExitGames.Client.Photon;
using Lorrato.MutantEnemies.Core;
using Photon.Pun;
using UnityEngine;
namespace Lorrato.MutantEnemies.Mutations
{
    /// <summary>
    /// Unity runs lower order values first, so this LateUpdate's scale write comes after components
    /// with a lower execution order.
    /// </summary>
    [DefaultExecutionOrder(9050)]
    public sealed class Broodspitter:Mutation
    {
        internal const int Id=44;internal const string Title="Broodspitter";internal static readonly Color32 Tint=new Color32(158,224,62,255);
        /// <summary>
        /// Event kinds shared by Broadcast and OnEvent: PopEvent carries two points (spawn
        /// position, direction); InfectEvent carries two ids (player, active flag) and one
        /// duration.
        /// </summary>
        private const int PopEvent=1,InfectEvent=2;
        /// <summary>
        /// The _orig* fields hold values from CaptureOriginalCollider so RestoreNativeBody can undo
        /// ApplyMutantBody. _tellPlayedAt starts at -999 so the first notice sound passes the 2 s
        /// throttle. _vomitQueued blocks overlapping vomit routines.
        /// </summary>
        private EnemySlowMouth _mouth;private EnemySlowMouthAnim _anim;private EnemyRigidbody _rig;private Rigidbody _bodyCache;private Transform _visuals,_mouthOrigin,_upperJaw,_lowerJaw;private Collider _scaledCollider;private PhysGrabObject _grabObject;private float _origSphereRadius;private Vector3 _origBoxSize,_baseVisualScale=Vector3.one,_lastAppliedScale=Vector3.one;private float _origCapsuleRadius,_origMass,_origMassOriginal;private GrabForce _origGrabForce;private BroodspitterModelRig _modelRig;private EnemySlowMouth.State _prevState;private PlayerAvatar _latchedPlayer;private Vector3 _lastTrailPos;private float _pathTimer,_tellPlayedAt=-999f;private bool _vomitQueued;
        /// <summary>
        /// Lazily cached; Unity's overloaded != treats a destroyed rigidbody as null, so the cache
        /// is fetched again from _rig.
        /// </summary>
        private Rigidbody Body{get{return _bodyCache!=null?_bodyCache:_bodyCache=_rig!=null?_rig.GetComponent<Rigidbody>():null;}}
        public override string MutationName{get{return Title;}}
        protected override Color? AuraColor{get{return Tint;}}
        protected override float HealthScale{get{return 2f;}}
        /// <summary>
        /// True only when the rig was built with at least one sac part and the component is running
        /// unfaulted.
        /// </summary>
        internal bool IsInfectedVisualActive{get{return _modelRig!=null&&_modelRig.SacPartCount>0&&isActiveAndEnabled&&!Faulted;}}
        internal int ActiveSpawnedLarvae{get{return BroodLarvaPool.CountFor(this);}}
        /// <summary>
        /// Falls back from the mouth transform to the enemy's center, then to 0.85 above Root.
        /// </summary>
        internal Vector3 MouthWorldPos{get{return _mouthOrigin!=null?_mouthOrigin.position:Enemy!=null&&Enemy.CenterTransform!=null?Enemy.CenterTransform.position:Root.position+Vector3.up*0.85f;}}
        protected override void Setup()
        {
            // Each missing prerequisite throws before any body change, so a partly set up mutant
            // never alters the enemy.
            _mouth=GetComponent<EnemySlowMouth>();if(_mouth==null||!BroodspitterNative.Ready||Enemy==null)throw new InvalidOperationException("Native Spewer or Larva API is unavailable for Broodspitter.");_rig=Native.Read<EnemyRigidbody>(Native.EnemyBody,Enemy);if(_rig==null||Body==null)throw new InvalidOperationException("Native Spewer rigidbody is missing.");
            // The `as` casts leave null on a missing or mistyped field; later code null-checks
            // each of these.
            _visuals=BroodspitterNative.Visuals.GetValue(_mouth) as Transform;_mouthOrigin=BroodspitterNative.MouthTransform.GetValue(_mouth) as Transform;_anim=BroodspitterNative.Anim.GetValue(_mouth) as EnemySlowMouthAnim;_scaledCollider=BroodspitterNative.EnemyCollider.GetValue(_mouth) as Collider;
            // A near-zero scale (sqrMagnitude ≤ 0.01, e.g. 0.05 per axis gives 0.0075) is replaced
            // by one, so the 1.38 factor in LateUpdate has a usable base.
            if(_visuals!=null){_baseVisualScale=_visuals.localScale.sqrMagnitude>0.01f?_visuals.localScale:Vector3.one;_lastAppliedScale=_baseVisualScale;}
            if(_anim!=null){_upperJaw=BroodspitterNative.UpperJaw.GetValue(_anim) as Transform;_lowerJaw=BroodspitterNative.LowerJaw.GetValue(_anim) as Transform;}
            // Originals must be captured before ApplyMutantBody changes them, or a restore would
            // put back mutant values.
            CaptureOriginalCollider();BroodspitterArt.WarmScene(gameObject.scene,Root.position);if(BroodspitterArt.LarvaPrefab==null)throw new InvalidOperationException("McJannek Larva prefab ('Larva/Larva') could not be loaded.");
            // Seeding _prevState with the current state keeps the first Tick from seeing a false
            // entry into Attack.
            _prevState=_mouth.currentState;_lastTrailPos=Body!=null?Body.position:Root.position;ApplyMutantBody();
        }
        private void CaptureOriginalCollider()
        {
            // Only the matching collider shape is recorded; the other fields stay zero, and the >
            // 0 guards in ApplyMutantBody and RestoreNativeBody then skip those shapes.
            var sphere=_scaledCollider as SphereCollider;if(sphere!=null)_origSphereRadius=sphere.radius;else{var box=_scaledCollider as BoxCollider;if(box!=null)_origBoxSize=box.size;else{var capsule=_scaledCollider as CapsuleCollider;if(capsule!=null)_origCapsuleRadius=capsule.radius;}}
            _grabObject=_rig.GetComponent<PhysGrabObject>();_origMass=Body!=null?Mathf.Max(0.1f,Body.mass):1f;
            // Without a PhysGrabObject or MassOriginal handle, the rigidbody mass doubles as the
            // original mass. Both masses have a floor of 0.1.
            if(_grabObject!=null&&BroodspitterNative.MassOriginal!=null)_origMassOriginal=Mathf.Max(0.1f,(float)BroodspitterNative.MassOriginal.GetValue(_grabObject));else _origMassOriginal=_origMass;_origGrabForce=_rig.grabForceNeeded;
        }
        /// <summary>
        /// Scales from the recorded originals, not current values, so calling again from OnEnable
        /// does not compound: radius 0.5 becomes 0.6 every time.
        /// </summary>
        private void ApplyMutantBody()
        {
            var sphere=_scaledCollider as SphereCollider;
            if(sphere!=null&&_origSphereRadius>0f)sphere.radius=_origSphereRadius*1.2f;
            else{var box=_scaledCollider as BoxCollider;if(box!=null&&_origBoxSize.sqrMagnitude>0f)box.size=_origBoxSize*1.2f;else{var capsule=_scaledCollider as CapsuleCollider;if(capsule!=null&&_origCapsuleRadius>0f)capsule.radius=_origCapsuleRadius*1.2f;}}
            // Mass is max(original × 2.4, 2.2): 0.5 gives 2.2, 3 gives 7.2. It is written to
            // MassOriginal and the rigidbody, then ResetMass is called.
            var mass=Mathf.Max(_origMassOriginal*2.4f,2.2f);if(_grabObject!=null&&BroodspitterNative.MassOriginal!=null)BroodspitterNative.MassOriginal.SetValue(_grabObject,mass);if(Body!=null)Body.mass=mass;_grabObject?.ResetMass();
            // Borrows the EnemyTumbler's grab force only when there was none or the Tumbler's
            // amount is larger, so the grab requirement never drops.
            var tumbler=NativeSounds.EnemyPart<EnemyTumbler>();var heavyGrab=tumbler!=null?tumbler.GetComponentInChildren<EnemyRigidbody>(true):null;if(heavyGrab!=null&&heavyGrab.grabForceNeeded!=null&&((_origGrabForce==null)||(heavyGrab.grabForceNeeded.amount>_origGrabForce.amount)))_rig.grabForceNeeded=heavyGrab.grabForceNeeded;
            // Host only: raises current health to MutantMaxHealth when it is lower.
            if(World.Host&&Health!=null){var hp=Health.GetComponent<MutantHealth>();if(hp!=null&&hp.MutantMaxHealth>0&&Health.health<hp.MutantMaxHealth)Health.health=hp.MutantMaxHealth;}
            // The rig is built once, when its transforms exist; later calls only switch it active
            // again.
            if(_modelRig==null&&_visuals!=null&&_lowerJaw!=null&&_upperJaw!=null)_modelRig=new BroodspitterModelRig(_visuals,_lowerJaw,_upperJaw);else _modelRig?.ApplyActive(true);
        }
        private void RestoreNativeBody()
        {
            // Uses the same > 0 guards as ApplyMutantBody, so shapes that were never captured are
            // left alone.
            if(_visuals!=null)_visuals.localScale=_baseVisualScale;var sphere=_scaledCollider as SphereCollider;if(sphere!=null&&_origSphereRadius>0f)sphere.radius=_origSphereRadius;else{var box=_scaledCollider as BoxCollider;if(box!=null&&_origBoxSize.sqrMagnitude>0f)box.size=_origBoxSize;else{var capsule=_scaledCollider as CapsuleCollider;if(capsule!=null&&_origCapsuleRadius>0f)capsule.radius=_origCapsuleRadius;}}
            if(_grabObject!=null&&BroodspitterNative.MassOriginal!=null&&_origMassOriginal>0f)BroodspitterNative.MassOriginal.SetValue(_grabObject,_origMassOriginal);if(Body!=null&&_origMass>0f)Body.mass=_origMass;_grabObject?.ResetMass();if(_rig!=null&&_origGrabForce!=null)_rig.grabForceNeeded=_origGrabForce;_modelRig?.ApplyActive(false);
        }
        /// <summary>
        /// True only while the mouth is in Attached or AttachedChew and the player is either the
        /// native target or the player recorded by Tick or OnHostJawAttached.
        /// </summary>
        internal bool IsLatchedTo(PlayerAvatar player){if(player==null||!isActiveAndEnabled||Faulted||Dead)return false;var state=_mouth.currentState;if(state!=EnemySlowMouth.State.Attached&&state!=EnemySlowMouth.State.AttachedChew)return false;var target=BroodspitterNative.PlayerTarget?.GetValue(_mouth) as PlayerAvatar;return target==player||_latchedPlayer==player;}
        protected override void Tick()
        {
            var state=_mouth.currentState;var dt=Time.deltaTime;
            // Clients only keep _prevState current; latching, larvae and infection are driven by
            // the host.
            if(!Host){_prevState=state;return;}
            if(!SemiFunc.RunIsLevel()){ReleaseLatchIfNeeded();_prevState=state;return;}
            // While returning or leaving, caps the native idle-puke cooldown at 7.5 (12 becomes
            // 7.5; 5 stays 5). A non-float value is ignored.
            if(state==EnemySlowMouth.State.Return||state==EnemySlowMouth.State.ReturnOver||state==EnemySlowMouth.State.AttachedEnd||state==EnemySlowMouth.State.Leave){var timerValue=BroodspitterNative.IdlePukeCooldown?.GetValue(_mouth);if(timerValue is float cooldown&&cooldown>7.5f)BroodspitterNative.IdlePukeCooldown.SetValue(_mouth,7.5f);}
            // SetAttached runs every latched frame, but InfectEvent (16 s) is only broadcast when
            // the latched player changes.
            if(state==EnemySlowMouth.State.Attached||state==EnemySlowMouth.State.AttachedChew){var player=BroodspitterNative.PlayerTarget?.GetValue(_mouth) as PlayerAvatar??Target;if(World.Alive(player)){var changed=_latchedPlayer!=player;_latchedPlayer=player;BroodInfectionManager.SetAttached(gameObject.scene,this,player);if(changed)BroadcastInfectionState(player,true,16f);}}
            else if(_latchedPlayer!=null)ReleaseLatchIfNeeded();
            // These fire only on the frame the state is entered: Attack spits two free larvae, and
            // AttachedChew spits one aimed from the victim.
            if(state==EnemySlowMouth.State.Attack&&_prevState!=EnemySlowMouth.State.Attack)TriggerVomitLarvae(2,false);
            else if(state==EnemySlowMouth.State.AttachedChew&&_prevState!=EnemySlowMouth.State.AttachedChew)TriggerVomitLarvae(1,true);
            // Trail larvae drop only in states outside this list, i.e. while moving, returning or
            // leaving.
            if(state!=EnemySlowMouth.State.Idle&&state!=EnemySlowMouth.State.Walking&&state!=EnemySlowMouth.State.Look&&state!=EnemySlowMouth.State.Attack&&state!=EnemySlowMouth.State.AttackOver&&state!=EnemySlowMouth.State.Blink&&state!=EnemySlowMouth.State.Attached&&state!=EnemySlowMouth.State.AttachedChew){
                var hurrying=state==EnemySlowMouth.State.Return||state==EnemySlowMouth.State.ReturnOver||state==EnemySlowMouth.State.AttachedEnd||state==EnemySlowMouth.State.Leave;
                var interval=BroodspitterRules.PathInterval(hurrying);_pathTimer+=dt;
                // The notice sound plays 0.65 s before a drop is due, at least 0.2 s into the
                // interval, and at most once per 2 s. With an interval of 3 it plays at 2.35.
                if(_pathTimer>=Mathf.Max(0.2f,interval-0.65f)&&Time.time-_tellPlayedAt>2f){_tellPlayedAt=Time.time;NativeSounds.Play(NativeSounds.Variant("broodspitter.larva.notice",()=>BroodspitterArt.LarvaPrefab?.GetComponent<Larva>()?.soundNotice,1.12f,0.72f),MouthWorldPos);}
                // A drop needs at least 1.8 units of horizontal travel since the last one, unless
                // hurrying. Otherwise the timer is set back to interval - 0.65, so the check
                // repeats 0.65 s later.
                if(_pathTimer>=interval){var bodyPos=Body!=null?Body.position:Root.position+Vector3.up*0.7f;var movement=bodyPos-_lastTrailPos;movement.y=0f;if(movement.magnitude>=1.8f||hurrying){_pathTimer=0f;_lastTrailPos=bodyPos;TryDropPathLarva(bodyPos);}else _pathTimer=interval-0.65f;}
            }
            _prevState=state;
        }
        internal void OnHostAttachedVomit()
        {
            if(!Host||Faulted||!isActiveAndEnabled||Dead)return;
            TriggerVomitLarvae(1,true);
        }
        internal void OnHostJawAttached(PlayerAvatar target)
        {
            // Same latch bookkeeping as in Tick, for jaw attachments reported from outside this
            // class.
            if(!Host||Faulted||!isActiveAndEnabled||Dead||!World.Alive(target))return;
            var changed=_latchedPlayer!=target;_latchedPlayer=target;BroodInfectionManager.SetAttached(gameObject.scene,this,target);
            if(changed)BroadcastInfectionState(target,true,16f);
        }
        internal void BroadcastInfectionState(PlayerAvatar target,bool active,float duration)
        {
            if(!Host||Faulted||target==null)return;
            // Payload: mouth position, player id and 1/0 active flag, and duration clamped to at
            // least 0.
            Broadcast(InfectEvent,new[]{MouthWorldPos},new[]{World.Id(target),active?1:0},new[]{Mathf.Max(0f,duration)});
        }
        private void ReleaseLatchIfNeeded()
        {
            // The field is cleared before the manager call, so repeat calls return early.
            if(_latchedPlayer==null)return;var player=_latchedPlayer;_latchedPlayer=null;
            if(Host&&World.Alive(player))BroodInfectionManager.MarkDetached(gameObject.scene,this,player);
        }
        private void TryDropPathLarva(Vector3 bodyPos)
        {
            var enemyBody=Native.Read<EnemyRigidbody>(Native.EnemyBody,Enemy);
            var forward=enemyBody!=null?enemyBody.transform.forward:transform.forward;
            // Uses the reverse of the lower jaw's forward, flattened. A vertical jaw leaves a
            // near-zero vector, which falls back to world forward.
            var back=_lowerJaw!=null?-_lowerJaw.forward:forward;
            back.y=0f;
            back=back.sqrMagnitude>0.01f?back.normalized:Vector3.forward;
            // A random sideways jitter of up to ±0.28 spreads trail larvae.
            var side=Vector3.Cross(Vector3.up,back).normalized*UnityEngine.Random.Range(-0.28f,0.28f);
            // The offset is roughly 0.45 long plus jitter, capped at 0.55 reach by SafeSpawnPoint.
            var spawn=SafeSpawnPoint(bodyPos,-back*0.45f+side-Vector3.up*0.05f,0.55f);
            var spit=-back*1.45f+side*1.5f+Vector3.up*2f;
            // PopEvent is broadcast only when the pool actually spawned a larva.
            if(BroodLarvaPool.TrySpawn(gameObject.scene,spawn,Quaternion.LookRotation(-back,Vector3.up),spit,this,6,false))
                Broadcast(PopEvent,new[]{spawn,Vector3.up});
        }
        /// <summary>
        /// Requests made while a routine is running are dropped, not queued.
        /// </summary>
        internal void TriggerVomitLarvae(int count,bool attached){if(!Host||Faulted||!isActiveAndEnabled||Dead||_vomitQueued)return;_vomitQueued=true;MutationSceneRoutines.Run(VomitRoutine(count,attached),gameObject.scene);}
        private IEnumerator VomitRoutine(int count,bool attached)
        {
            try
            {
            for(int i=0;i<count;i++)
            {
                // Spaces larvae 0.24 s apart. The check after each wait stops the routine if the
                // enemy was destroyed, disabled, faulted or killed meanwhile.
                if(i>0)yield return new WaitForSeconds(0.24f);
                if(this==null||!isActiveAndEnabled||Faulted||Dead)yield break;
                Vector3 origin,aim;
                // Attached spits start 0.52 above the victim's chest and follow the victim's
                // camera override direction, else the body's forward.
                if(attached&&_latchedPlayer!=null&&World.Alive(_latchedPlayer)){origin=World.Chest(_latchedPlayer)+Vector3.up*0.52f;aim=_latchedPlayer.localCamera!=null?_latchedPlayer.localCamera.GetOverrideTransform().forward:_latchedPlayer.transform.forward;}
                else
                {
                    origin=MouthWorldPos;
                    var enemyBody=Native.Read<EnemyRigidbody>(Native.EnemyBody,Enemy);
                    var enemyForward=enemyBody!=null?enemyBody.transform.forward:transform.forward;
                    aim=_lowerJaw!=null?-_lowerJaw.forward:_mouthOrigin!=null?_mouthOrigin.forward:enemyForward;
                }
                aim=aim.sqrMagnitude>0.01f?aim.normalized:Vector3.forward;
                var back=new Vector3(aim.x,0f,aim.z);if(back.sqrMagnitude<0.01f)back=Vector3.forward;back.Normalize();
                var side=Vector3.Cross(Vector3.up,back).normalized;
                // Two larvae spread to -0.45 and +0.45; a single larva gets a random lateral in
                // ±0.35.
                var lateral=count>1?(i==0?-0.45f:0.45f):UnityEngine.Random.Range(-0.35f,0.35f);
                var spawn=SafeSpawnPoint(origin,aim*0.48f+side*(lateral*0.35f),0.58f);
                var spit=aim*3.8f+side*(lateral*1.9f)+Vector3.up*2.2f;
                if(BroodLarvaPool.TrySpawn(gameObject.scene,spawn,Quaternion.LookRotation(back,Vector3.up),spit,this,6,true))
                    Broadcast(PopEvent,new[]{spawn,aim});
            }
            }finally{_vomitQueued=false;}
        }
        /// <summary>
        /// Moves from the anchor along the offset's direction for min(maxReach, length) via
        /// World.Reach. An offset of length 1.0 with maxReach 0.58 moves 0.58. A zero offset
        /// returns the anchor itself.
        /// </summary>
        internal static Vector3 SafeSpawnPoint(Vector3 safeAnchor,Vector3 desiredOffset,float maxReach)
        {
            if(desiredOffset.sqrMagnitude<0.0001f)return safeAnchor;
            var direction=desiredOffset.normalized;var reach=Mathf.Min(maxReach,desiredOffset.magnitude);
            return World.Reach(safeAnchor,direction,reach);
        }
        protected override void OnEvent(in MutationEvent e)
        {
            // Pop events older than 1.2 s are ignored, so late arrivals spawn no burst.
            if(e.Kind==PopEvent&&e.Points.Length==2&&e.Age<1.2f){BroodspitterArt.SpawnBurst(gameObject.scene,e.Points[0],e.Points[1]);NativeSounds.Play(NativeSounds.Variant("broodspitter.pop",()=>BroodspitterArt.LarvaPrefab?.GetComponent<Larva>()?.soundDestroySplat,1.08f,0.95f),e.Points[0]);return;}
            if(e.Kind==InfectEvent&&e.Ids.Length==2&&e.Values.Length==1&&e.Age<2f)
            {
                // The active flag also needs the player alive on this client.
                var target=World.Player(e.Ids[0]);if(target==null)return;var active=e.Ids[1]!=0&&World.Alive(target);
                // Duration is clamped to 0–30 s. Sync gets the end time, or 0 to clear the visual.
                var duration=Mathf.Clamp(e.Values[0],0f,30f);HostPustuleVisual.Sync(target,active?e.Time+duration:0d);
                // Only the infected player hears the notice sound, at their chest.
                if(active&&World.IsLocal(target))NativeSounds.Play(NativeSounds.Variant("broodspitter.larva.notice",()=>BroodspitterArt.LarvaPrefab?.GetComponent<Larva>()?.soundNotice,0.96f,0.85f),World.Chest(target));
            }
        }
        private void LateUpdate(){if(Faulted||!isActiveAndEnabled)return;Guard("broodspitter visuals",()=>{
            // In Idle and Look, a scale changed elsewhere since the last write (squared difference
            // > 0.0001) is adopted × 1.38. In other states base × 1.38 is forced each frame, e.g.
            // base 1 gives 1.38.
            if(_visuals!=null){var state=_mouth.currentState;if(state==EnemySlowMouth.State.Idle||state==EnemySlowMouth.State.Look){if((_visuals.localScale-_lastAppliedScale).sqrMagnitude>0.0001f)_lastAppliedScale=_visuals.localScale*1.38f;_visuals.localScale=_lastAppliedScale;}else{_lastAppliedScale=_baseVisualScale*1.38f;_visuals.localScale=_lastAppliedScale;}}
            var mouthState=_mouth.currentState;
            var hurrying=mouthState==EnemySlowMouth.State.Return||mouthState==EnemySlowMouth.State.ReturnOver||mouthState==EnemySlowMouth.State.AttachedEnd||mouthState==EnemySlowMouth.State.Leave;
            // Attack counts as latched here, unlike in IsLatchedTo.
            var latched=mouthState==EnemySlowMouth.State.AttachedChew||mouthState==EnemySlowMouth.State.Attack;
            var interval=BroodspitterRules.PathInterval(hurrying);
            // Pulse progress is the trail timer's fraction of the interval, clamped to 0–1.
            _modelRig?.Pulse(Mathf.Clamp01(_pathTimer/Mathf.Max(0.2f,interval)),latched);
        });}
        /// <summary>
        /// The body is restored only when faulted; otherwise an interruption just releases the
        /// latch.
        /// </summary>
        protected override void Interrupted(){ReleaseLatchIfNeeded();if(Faulted)RestoreNativeBody();}
        protected override void OnDisable(){ReleaseLatchIfNeeded();base.OnDisable();RestoreNativeBody();}
        /// <summary>
        /// _mouth is only set by Setup, so enables that happen before Setup skip this.
        /// </summary>
        private void OnEnable(){if(_mouth!=null&&!Faulted)ApplyMutantBody();}
        private void OnDestroy(){ReleaseLatchIfNeeded();_modelRig?.Dispose();}
    }
}

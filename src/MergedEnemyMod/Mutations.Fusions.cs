/*
 * Gives three enemy types new attacks in place of their native ones, with a floor-light hazard and
 * Harmony prefixes that switch off the native code those attacks replace. Each fusion decides on
 * the host, in Update or FixedUpdate, and passes an event kind number with points, player or
 * object ids, a time and a value to Send. Its Receive handles those same kind numbers, setting
 * shared state such as the Deathlight phase and caught player, and building effects. The patches
 * check whether the enemy carries one of these fusion components before letting native attack,
 * state-machine, wrestle or hurt code run.
 */
using System.Collections.Generic;
using System;
using Photon.Pun;
using HarmonyLib;
using UnityEngine;

namespace Lorrato.MergedEnemyMod
{
    public sealed class ResonanceFusion : ReworkedMutation
    {
        internal static readonly Color AuraColor=new Color(.25f,.8f,1f);
        /// <summary>
        /// _previous holds last frame's state, so a cage is attempted only on the frame the enemy
        /// enters Attack, not on every frame it stays there.
        /// </summary>
        EnemyUpscream _scream;
        EnemyUpscream.State _previous;
        double _next;
        ResonantCage _cage;
        void Awake()
        {
            // _scream must be fetched before _previous is read from it.
            _scream=GetComponent<EnemyUpscream>();
            Setup(AuraColor);
            _previous=_scream.currentState;
        }
        protected override void Update()
        {
            base.Update();
            // Forgetting the cage while dead or stunned makes BreakCage do nothing and lets a new
            // cage form later.
            if(!Living||Stunned){ClearEffects();_cage=null;return;}
            var state=_scream.currentState;
            if(Host&&state==EnemyUpscream.State.Attack&&_previous!=state&&_cage==null&&ReworkAccess.Now>=_next)
            {
                // Measures from the rigidbody when there is one, otherwise from the transform, and
                // looks for players within 18 units.
                var player=FusionShared.NearestPlayer(Body?.rb!=null?Body.rb.position:transform.position,18f);
                // Needs a clear line from just above the enemy to the player's chest, and a ground
                // point under the player that becomes the gate.
                if(player!=null&&ReworkAccess.Clear(transform.position+Vector3.up,ReworkAccess.Chest(player),Root)&&GroundHazard.TryProject(player.transform.position,player.transform.position,Root,out var gate))
                foreach(var distance in new[]{4.5f,3f,2f})
                {
                    // raw[0] is the gate and raw[1..3] are the corners.
                    var raw=new Vector3[4];raw[0]=gate;bool fits=true;
                    // Corner i sits i*120 degrees round the gate, so at 4.5 the corners are 4.5
                    // units away at 0, 120 and 240 degrees. A corner fails if it can't be
                    // projected, differs from the gate in height by more than .5, or is blocked
                    // from the gate at .8 height.
                    for(int i=0;i<3;i++)if(!GroundHazard.TryProject(gate+Quaternion.Euler(0,i*120,0)*Vector3.forward*distance,gate,Root,out raw[i+1])||
                        Mathf.Abs(raw[i+1].y-gate.y)>.5f||!ReworkAccess.Clear(gate+Vector3.up*.8f,raw[i+1]+Vector3.up*.8f,Root))fits=false;
                    // (i+1)%3+1 gives the pairs 1-2, 2-3 and 3-1, so all three sides of the
                    // triangle must also be clear.
                    for(int i=0;i<3;i++)if(!ReworkAccess.Clear(raw[i+1]+Vector3.up*.8f,raw[(i+1)%3+1]+Vector3.up*.8f,Root))fits=false;
                    // Sends kind 1 with the four points and waits 8 seconds before the next try.
                    if(fits){Send(1,raw);_next=ReworkAccess.Now+8;break;}
                }
            }
            _previous=state;
        }
        internal void BreakCage()
        {
            if(Host&&Living&&_cage!=null){Send(2);GetComponent<EnemyStateStunned>()?.Set(2f);}
        }
        protected override void Receive(int kind,Vector3[] points,int[] ids,double time,float value)
        {
            // Kind 1 needs exactly four points and a living, unstunned enemy.
            if(kind==1&&points.Length==4&&Living&&!Stunned)
            {
                ClearEffects();
                _cage=Effect<ResonantCage>("Resonance breakable tuning-fork cage");
                _cage.Initialize(this,points,time);
                // The cooldown is taken from the event time, not the local clock.
                _next=time+8;
            }
            // Kind 2 removes the cage and its effects and shows a white burst.
            if(kind==2)
            {
                ClearEffects();_cage=null;
                ReworkVisual.Burst(transform.position,Color.white,2f);
            }
        }
    }
    [HarmonyPatch(typeof(EnemyUpscreamAnim),"AttackImpulse")]
    internal static class ResonanceNativeImpulsePatch
    {
        /// <summary>
        /// A null controller keeps the native impulse; an enemy with ResonanceFusion skips it.
        /// </summary>
        static bool Prefix(EnemyUpscreamAnim __instance)=>__instance.controller==null||
            __instance.controller.GetComponent<ResonanceFusion>()==null;
    }

    /// <summary>
    /// _phase 0 paints floor strips and waits; 1 is the dash; 2 is a caught player who must start
    /// tumbling; 3 carries the player up and ends in a slam.
    /// </summary>
    public sealed class DeathlightFusion : ReworkedMutation
    {
        internal static readonly Color AuraColor=new Color(1f,.85f,.25f);
        EnemyOogly _oogly;
        /// <summary>
        /// 17 points for 16 segments: point 16 lands at angle 2π, the same spot as point 0, which
        /// closes the ring.
        /// </summary>
        readonly Vector3[] _ringPoints=new Vector3[17];
        int _phase;double _start,_next,_paintAt;Vector3 _aim,_direction,_lastFloor;
        Vector3 _carryBase,_carryOffset;float _lift;
        PlayerAvatar _caught;LineRenderer _aimLine,_bodyRing;
        /// <summary>
        /// Read by DeathlightAiPatch to hold back the native state machine.
        /// </summary>
        internal bool ControlsAttack=>_phase!=0;
        /// <summary>
        /// The first dash is held back for 1.2 seconds.
        /// </summary>
        void Awake(){_oogly=GetComponent<EnemyOogly>();Setup(AuraColor);_next=ReworkAccess.Now+1.2;}
        protected override void Update()
        {
            base.Update();
            // Runs on every client: it keeps the caught player's tumble override at least .15 s,
            // stops enemy hurt on that tumble and resets fall damage, so that holding the player
            // doesn't count as a fall.
            if(_caught!=null&&ReworkAccess.Alive(_caught))
            {
                var tumble=ReworkAccess.Read<PlayerTumble>(_caught,"tumble");
                if(tumble!=null)
                {
                    ReworkAccess.Write(tumble,"tumbleOverrideTimer",Mathf.Max(.15f,ReworkAccess.Read<float>(tumble,"tumbleOverrideTimer")));
                    tumble.OverrideEnemyHurt(.15f);
                }
                _caught.FallDamageResetSet(.2f);
                if(FusionShared.IsLocalPlayer(_caught))
                    ReworkAccess.Read<PlayerCollisionController>(PlayerController.instance,"CollisionController")?.ResetFalling();
            }
            if(!Host)return;
            // In phases 2 and 3, losing the caught player also ends the attack.
            if(!Living||Stunned||(_phase>=2&&!ReworkAccess.Alive(_caught))){if(_phase!=0)Release();return;}
            if(_phase==0)
            {
                if(_oogly.currentState!=EnemyOogly.State.Moving)_lastFloor=Vector3.zero;
                // The native Attack state is turned back to Idle at once; the dash stands in for
                // it.
                if(_oogly.currentState==EnemyOogly.State.Attack){_oogly.StateSet(EnemyOogly.State.Idle);return;}
                // While moving, a floor strip is painted at most every 1.6 seconds.
                if(_oogly.currentState==EnemyOogly.State.Moving&&ReworkAccess.Now>=_paintAt)
                {
                    _paintAt=ReworkAccess.Now+1.6;
                    var player=FusionShared.NearestPlayer(_oogly.rb.position,20f);
                    var anchor=player!=null?player.transform.position:transform.position;
                    if(GroundHazard.TryProject(_oogly.rb.position,anchor,Root,out var projected))
                    {
                        // The strip is centred on the player's floor point when the player is
                        // visible, otherwise on the floor under the enemy.
                        var fixedPoint=projected;
                        if(player!=null&&ReworkAccess.Clear(_oogly.rb.position,ReworkAccess.Chest(player),Root)&&
                            GroundHazard.TryProject(player.transform.position,player.transform.position,Root,out var center))fixedPoint=center;
                        // The strip runs along the line from the enemy's floor point to its
                        // centre. Below about .32 units (square under .1) it uses the enemy's
                        // facing, then world forward.
                        var axis=fixedPoint-projected;axis.y=0;
                        if(axis.sqrMagnitude<.1f)axis=_oogly.rb.transform.forward;
                        axis.y=0;if(axis.sqrMagnitude<.1f)axis=Vector3.forward;axis.Normalize();
                        // Reaches up to 3 units each way from the centre, cut short by
                        // Default-layer cover tested at .15 height, then flattened to the centre's
                        // height, so a strip is at most 6 units long.
                        var first=FusionShared.ClipToDefaultCover(fixedPoint+Vector3.up*.15f,-axis,3f,Root);
                        var second=FusionShared.ClipToDefaultCover(fixedPoint+Vector3.up*.15f,axis,3f,Root);
                        first.y=second.y=fixedPoint.y;
                        Send(4,new[]{first,second});
                        _lastFloor=projected;
                    }
                }
                if(ReworkAccess.Now>=_next&&(_oogly.currentState==EnemyOogly.State.Hunting||
                    _oogly.currentState==EnemyOogly.State.Preplerp||_oogly.currentState==EnemyOogly.State.Moving))
                {
                    var target=ReworkAccess.Read<PlayerAvatar>(_oogly,"targetPlayer");
                    // The native target is kept if it is alive and within 18 units while moving,
                    // or 25 otherwise; if not, the nearest player in that range is used.
                    float range=_oogly.currentState==EnemyOogly.State.Moving?18:25;
                    if(!ReworkAccess.Alive(target)||Vector3.Distance(target.transform.position,_oogly.rb.position)>range)
                        target=FusionShared.NearestPlayer(_oogly.rb.position,range);
                    // Kind 1 carries the dash start and the target's chest.
                    if(ReworkAccess.Alive(target)&&ReworkAccess.Clear(_oogly.rb.position,ReworkAccess.Chest(target),Root))
                        Send(1,new[]{_oogly.rb.position,ReworkAccess.Chest(target)});
                    else if(_oogly.currentState==EnemyOogly.State.Preplerp){_oogly.StateSet(EnemyOogly.State.Idle);_next=ReworkAccess.Now+2;}
                }
            }
        }
        /// <summary>
        /// Draws a halo of radius .7 just above the enemy's rigidbody each frame, and hides it
        /// while dead.
        /// </summary>
        void LateUpdate()
        {
            if(_oogly?.rb==null)return;
            var existing=transform.Find("LorratoMutationAura");
            if(existing!=null)existing.GetComponent<MutationAuraFollower>()?.Synchronize();
            if(!Living){if(_bodyRing!=null)_bodyRing.gameObject.SetActive(false);return;}
            if(_bodyRing==null)
            {
                var holder=Effect<ReworkMaterial>("Deathlight body halo");
                _bodyRing=ReworkVisual.Line(holder.transform,AuraColor,.075f,_ringPoints);
            }
            _bodyRing.gameObject.SetActive(true);
            for(int i=0;i<_ringPoints.Length;i++)
            {
                float p=i*Mathf.PI*2/(_ringPoints.Length-1);
                _ringPoints[i]=_oogly.rb.position+new Vector3(Mathf.Cos(p),.05f,Mathf.Sin(p))*.7f;
            }
            _bodyRing.SetPositions(_ringPoints);
        }
        /// <summary>
        /// Host-only movement for phases 1 to 3, while the native hurt collider is off and the body
        /// is kept kinematic.
        /// </summary>
        void FixedUpdate()
        {
            if(!Host||_phase==0||!Living||Stunned||_oogly.rb==null)return;
            _oogly.hurtCollider.gameObject.SetActive(false);
            Body?.OverrideKinematic(.15f);
            float t=(float)(ReworkAccess.Now-_start);
            if(_phase==1)
            {
                // The first second of phase 1 is the wind-up, while the spotlight and warning ring
                // show.
                if(t<1f)return;
                var from=_oogly.rb.position;
                // Moves 19 units per second; the sweep stops .1 short of any Default-layer hit.
                float distance=19f*Time.fixedDeltaTime;
                bool blocked=Physics.SphereCast(from,.4f,_direction,out var hit,distance+.1f,LayerMask.GetMask("Default"),QueryTriggerInteraction.Ignore);
                var to=from+_direction*(blocked?Mathf.Max(0,hit.distance-.1f):distance);
                _oogly.rb.MovePosition(to);
                // Of living players whose chest lies within 1 unit of this step's path and can be
                // seen, the one nearest the step's start is caught.
                PlayerAvatar touched=null;float best=float.MaxValue;
                foreach(var player in FusionShared.AllPlayers())
                {
                    if(!ReworkAccess.Alive(player)||FusionShared.DistanceToSegment(ReworkAccess.Chest(player),from,to)>1f||
                        !ReworkAccess.Clear(from,ReworkAccess.Chest(player),Root))continue;
                    float score=(ReworkAccess.Chest(player)-from).sqrMagnitude;
                    if(score<best){best=score;touched=player;}
                }
                if(touched!=null){Send(2,null,new[]{ReworkAccess.PlayerId(touched)});return;}
                // A wall or 2.8 seconds (about 1.8 s of travel, some 34 units) ends a dash that
                // caught no one.
                if(blocked||t>2.8f)Release();
            }
            else if(_phase==2&&_caught!=null)
            {
                var tumble=ReworkAccess.Read<PlayerTumble>(_caught,"tumble");
                var phys=FusionShared.GetPlayerPhysGrabObject(_caught);
                // Waits for the tumble to begin; if it hasn't after .75 s, the attack is released.
                if(phys?.rb==null||!ReworkAccess.Read<bool>(tumble,"isTumbling")){if(t>.75f)Release();return;}
                var playerPoint=phys.rb.position;var bossOffset=_oogly.rb.position-playerPoint;
                // More than 3 units between enemy and player (square over 9) releases.
                if(bossOffset.sqrMagnitude>9f){Release();return;}
                // The lift is the smaller headroom of player and enemy, so neither rises into a
                // ceiling.
                float roof=Mathf.Min(CeilingClearance(playerPoint,.35f),CeilingClearance(_oogly.rb.position,.45f));
                Send(5,new[]{playerPoint,bossOffset},null,roof);
            }
            else if(_phase==3&&_caught!=null)
            {
                var phys=FusionShared.GetPlayerPhysGrabObject(_caught);
                if(phys?.rb==null){Release();return;}
                float rise=ReworkRules.CarryHeight(t,_lift);
                var hold=_carryBase+Vector3.up*rise;
                var bossTarget=hold+_carryOffset;
                // Any blocked step ends the carry without a slam.
                if(BlockedMove(phys.rb.position,hold,.35f)||BlockedMove(_oogly.rb.position,bossTarget,.45f)){Release();return;}
                phys.OverrideKinematic(.15f);phys.rb.MovePosition(hold);_oogly.rb.MovePosition(bossTarget);
                // After 1.75 seconds the player's velocity is zeroed and the slam is released.
                if(t>=1.75f){phys.rb.linearVelocity=Vector3.zero;Release(true);}
            }
        }
        /// <summary>
        /// Returns 0 when the sphere already overlaps cover and 5 when nothing is within 5.1.
        /// Otherwise it is the hit distance less .1, so a hit at 2.6 gives 2.5.
        /// </summary>
        static float CeilingClearance(Vector3 position,float radius)
        {
            int mask=LayerMask.GetMask("Default");
            if(Physics.CheckSphere(position,radius,mask,QueryTriggerInteraction.Ignore))return 0f;
            if(!Physics.SphereCast(position,radius,Vector3.up,out var hit,5.1f,mask,QueryTriggerInteraction.Ignore))return 5f;
            return Mathf.Clamp(hit.distance-.1f,0f,5f);
        }
        /// <summary>
        /// Moves under .01 units (square under .0001) are never blocked; others are blocked if the
        /// end spot overlaps cover or the sweep hits something.
        /// </summary>
        static bool BlockedMove(Vector3 from,Vector3 to,float radius)
        {
            var delta=to-from;
            if(delta.sqrMagnitude<.0001f)return false;
            int mask=LayerMask.GetMask("Default");
            return Physics.CheckSphere(to,radius,mask,QueryTriggerInteraction.Ignore)||Physics.SphereCast(
                from,radius,delta.normalized,out _,delta.magnitude,mask,QueryTriggerInteraction.Ignore);
        }
        /// <summary>
        /// Victim id 0 means no one was caught; value 1 marks a slam. The next dash waits 3
        /// seconds.
        /// </summary>
        void Release(bool slam=false)
        {
            int victim=_caught!=null?ReworkAccess.PlayerId(_caught):0;
            Send(3,ids:new[]{victim},value:slam?1:0);_next=ReworkAccess.Now+3;
            if(Living&&!Stunned)_oogly.StateSet(EnemyOogly.State.Idle);
        }
        protected override void Receive(int kind,Vector3[] points,int[] ids,double time,float value)
        {
            // Kind 1 starts the dash: it aims from the start point at the chest and shows the
            // spotlight, a floor warning ring and the charge sound.
            if(kind==1&&points.Length==2){_phase=1;_start=time;_aim=points[1];_direction=(_aim-points[0]).normalized;_caught=null;
                var holder=Effect<ReworkMaterial>("Deathlight locked spotlight");
                _aimLine=ReworkVisual.Line(holder.transform,AuraColor,.2f,new[]{points[0],_aim});
                FusionShared.SpawnWarningRing(ReworkAccess.Floor(_aim),AuraColor,1.5f,.2f,1f);
                ReworkVisual.Sound(_oogly,"audioStartCharge",points[0]);}
            // Kind 2 removes the spotlight. Tumble is requested only by the host and by the caught
            // player's own client.
            if(kind==2&&ids.Length==1){_phase=2;_start=time;_caught=ReworkAccess.Player(ids[0]);_lastFloor=Vector3.zero;if(_aimLine!=null)UnityEngine.Object.Destroy(_aimLine.transform.parent.gameObject);
                if(_caught!=null&&(Host||FusionShared.IsLocalPlayer(_caught)))ReworkAccess.Read<PlayerTumble>(_caught,"tumble")?.TumbleRequest(true,false);}
            // The lift is clamped to 0..5, the range CeilingClearance returns.
            if(kind==5&&points.Length==2&&_caught!=null){_phase=3;_start=time;_carryBase=points[0];_carryOffset=points[1];
                _lift=Mathf.Clamp(value,0f,5f);}
            // Kind 3 ends any phase. With value above 0 it applies slam damage from the carry base
            // and shows a burst there.
            if(kind==3)
            {
                var victim=_caught;
                if(victim!=null){
                    if(value>0)FusionShared.HurtOwnedPlayer(victim,ReworkRules.SlamDamage,_carryBase,Enemy);
                    victim.FallDamageResetSet(.3f);
                    if(FusionShared.IsLocalPlayer(victim))ReworkAccess.Read<PlayerCollisionController>(PlayerController.instance,"CollisionController")?.ResetFalling();}
                if(value>0)ReworkVisual.Burst(ReworkAccess.Floor(_carryBase),AuraColor,2f);
                _phase=0;_caught=null;if(_aimLine!=null)UnityEngine.Object.Destroy(_aimLine.transform.parent.gameObject);
            }
            // Kind 4 builds a floor strip from the two end points.
            if(kind==4&&points.Length==2)
                Effect<DeathlightStrip>("Deathlight burning floor light").Initialize(this,points,time);
        }
        protected override void OnDisable(){base.OnDisable();_caught=null;_phase=0;_lastFloor=Vector3.zero;}
    }

    /// <summary>
    /// A strip shows as a thin warning line for .8 s, then widens and burns until 4.8 s after its
    /// event time. Each client checks only its own player, within 1.25 units of the segment and
    /// visible from .3 above end _a. Hits go through a static gate with a 1.0 interval that all
    /// strips share.
    /// </summary>
    public sealed class DeathlightStrip : MonoBehaviour
    {
        static readonly ReworkHitGate SharedHits=new ReworkHitGate();
        DeathlightFusion _source;Vector3 _a,_b;double _start;LineRenderer _line;
        internal void Initialize(DeathlightFusion source,Vector3[] points,double time)
        {_source=source;_a=points[0];_b=points[1];_start=time;_line=ReworkVisual.Line(transform,DeathlightFusion.AuraColor,.12f,new[]{_a,_b});}
        void Update()
        {
            // The strip is removed at once when its enemy is gone, dead or stunned.
            if(_source==null||!_source.Living||_source.Stunned){gameObject.SetActive(false);Destroy(gameObject);return;}
            double t=ReworkAccess.Now-_start;_line.widthMultiplier=t<.8?.12f:2.5f;
            if(t>=.8)foreach(var player in FusionShared.AllPlayers())
            {
                if(!ReworkAccess.Alive(player)||!FusionShared.IsLocalPlayer(player)||
                    FusionShared.DistanceToSegment(player.transform.position,_a,_b)>1.25f||
                    !ReworkAccess.Clear(_a+Vector3.up*.3f,ReworkAccess.Chest(player),_source.Root))continue;
                if(SharedHits.Take(ReworkAccess.PlayerId(player),Time.time,1.0))
                    FusionShared.HurtOwnedPlayer(player,ReworkRules.LightDamage,_a,_source.Enemy);
            }
            if(t>=4.8)Destroy(gameObject);
        }
    }
    [HarmonyPatch(typeof(EnemyOogly),"StateMachine")]
    internal static class DeathlightAiPatch
    {
        /// <summary>
        /// Skips the native state machine while the fusion controls an attack, and also in Attack
        /// state, which Update turns back to Idle.
        /// </summary>
        static bool Prefix(EnemyOogly __instance){var f=__instance.GetComponent<DeathlightFusion>();return
            !(f!=null&&(f.ControlsAttack||__instance.currentState==EnemyOogly.State.Attack));}
    }
    [HarmonyPatch(typeof(EnemyOogly),"WrestlePlayerPhysics")]
    internal static class DeathlightWrestlePatch
    {
        /// <summary>
        /// Native wrestling never runs for an enemy with DeathlightFusion.
        /// </summary>
        static bool Prefix(EnemyOogly __instance)=>__instance.GetComponent<DeathlightFusion>()==null;
    }
    [HarmonyPatch(typeof(HurtCollider),"PlayerHurt")]
    internal static class ReplacedNativeAttackPatch
    {
        static bool Prefix(HurtCollider __instance)
        {
            // Searches from the collider's enemyHost when set, otherwise from the collider itself.
            var fusion=__instance.enemyHost!=null?(Component)__instance.enemyHost:__instance;
            // Native player hurt is skipped for Deathlight and Heartbreak enemies, whose damage
            // comes from their own effects.
            return ReworkAccess.Find<DeathlightFusion>(fusion)==null&&ReworkAccess.Find<HeartbreakFusion>(fusion)==null;
        }
    }
    /// <summary>
    /// Every 6.5 seconds the host takes up to three visible loose physics objects within 12 units,
    /// nearest first, and sends them with the target's chest as the last point.
    /// </summary>
    public sealed class PoltergeistFusion : ReworkedMutation
    {
        internal static readonly Color AuraColor=new Color(.65f,.15f,1f);
        double _next;
        /// <summary>
        /// Single-player has no network ids, so this maps the generated ids back to objects for
        /// Receive.
        /// </summary>
        readonly Dictionary<int,PhysGrabObject> _localObjects=new Dictionary<int,PhysGrabObject>();
        internal readonly ReworkHitGate HitGate=new ReworkHitGate();
        bool _possessing;
        void Awake(){Setup(AuraColor);}
        protected override void Update()
        {
            base.Update();if(!Host)return;
            // If the enemy dies or is stunned while possessing, kind 2 ends it and delays the next
            // use by 3 seconds.
            if(!Living||Stunned){if(_possessing){Send(2);_next=ReworkAccess.Now+3;}return;}
            if(ReworkAccess.Now<_next)return;
            var target=FusionShared.NearestPlayer(transform.position,18f);
            if(target==null||!ReworkAccess.Clear(transform.position+Vector3.up,ReworkAccess.Chest(target),Root))return;
            var nearby=FusionShared.PhysObjectsInRadius(transform.position,12f);
            _localObjects.Clear();
            nearby.Sort((a,b)=>(a.transform.position-transform.position).sqrMagnitude.CompareTo(
                (b.transform.position-transform.position).sqrMagnitude));
            var ids=new List<int>();var points=new List<Vector3>();
            foreach(var item in nearby)
            {
                // Skips players, death heads, tumble bodies, enemies, guns, melee items, carts,
                // vehicles, kinematic bodies and objects the enemy can't see.
                if(item.GetComponentInParent<PlayerDeathHead>()!=null||item.GetComponentInParent<PlayerAvatar>()!=null||
                    item.GetComponentInParent<PlayerTumble>()!=null||item.GetComponentInParent<EnemyParent>()!=null||
                    ReworkAccess.Read<bool>(item,"isGun")||ReworkAccess.Read<bool>(item,"isMelee")||item.name.ToLowerInvariant().Contains("cart")||
                    item.name.ToLowerInvariant().Contains("vehicle")||item.rb.isKinematic||
                    !ReworkAccess.Clear(transform.position+Vector3.up,item.transform.position,Root))continue;
                var view=item.GetComponent<PhotonView>();
                int id=ReworkRules.ObjectId(SemiFunc.IsMultiplayer(),view!=null?view.ViewID:0,
                    item.GetInstanceID());
                // An id of 0 is kept for placeholders, so objects given that id are skipped.
                if(id==0)continue;
                if(!SemiFunc.IsMultiplayer())_localObjects[id]=item;
                ids.Add(id);points.Add(item.rb.position);
                if(ids.Count==3)break;
            }
            // With no usable object, three empty slots are placed .5 above the floor to the
            // enemy's left, centre and right, .9 units apart.
            if(ids.Count==0)for(int i=0;i<3;i++)
            {ids.Add(0);points.Add(ReworkAccess.Floor(transform.position+transform.right*(i-1)*.9f)+Vector3.up*.5f);}
            points.Add(ReworkAccess.Chest(target));
            Send(1,points.ToArray(),ids.ToArray());
            _next=ReworkAccess.Now+6.5;
        }
        protected override void Receive(int kind,Vector3[] points,int[] ids,double time,float value)
        {
            // Every event clears old effects and the hit gate; only kind 1 goes on to build rams.
            ClearEffects();
            _possessing=(kind==1);
            HitGate.Clear();
            // Needs at most three ids and exactly one more point than ids, for the target.
            if(kind!=1||ids.Length>3||points.Length!=ids.Length+1)return;
            for(int i=0;i<ids.Length;i++)
            {
                PhysGrabObject item=null;
                if(ids[i]!=0)
                {
                    if(SemiFunc.IsMultiplayer())item=PhotonView.Find(ids[i])?.GetComponent<PhysGrabObject>();
                    else _localObjects.TryGetValue(ids[i],out item);
                }
                // An object that can't be found is skipped; id 0 still gets a ram with no object,
                // at its placeholder point.
                if(ids[i]!=0&&item==null)continue;
                Effect<PossessedRam>("Poltergeist possessed ram").Initialize(this,item,points[i],points[points.Length-1],time);
            }
        }
        protected override void OnDisable(){base.OnDisable();_possessing=false;_localObjects.Clear();}
    }
}

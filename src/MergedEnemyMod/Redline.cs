/*
 * Gives the Runner a telegraphed straight dash that leaves a delayed cutting trail. The host picks
 * a target and sends kind 1 to start a warning phase, then streams kind 6 aim updates. In
 * FixedUpdate it moves the body itself, sending kind 2 segments that each peer tests against its
 * own local player. Kind 3 ends the dash and spawns a RedlineTrail, kind 4 returns control after a
 * cooldown, and kind 5 cancels. _phase runs 0 idle, 1 warning, 2 dashing, 3 finished.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
namespace Lorrato.MergedEnemyMod;
public sealed class RedlineFusion:ReworkedMutation
{
    internal static readonly Color AuraColor=new Color(1,.04f,.02f);
    EnemyRunner _runner;
    Vector3 _direction,_feetOffset,_controllerOffset;float _feetClearance;double _start,_ready;int _phase;
    internal int ChargePhase=>_phase;internal Vector3 ChargeDirection=>_direction;internal bool Ground(Vector3 point,out Vector3 floor)=>ChargeFloor(point,out floor);
    /// <summary>
    /// Read by the Harmony prefix below. It is true in phases 1 to 3, so the native runner Update
    /// stays off until kind 4 or 5 resets the phase.
    /// </summary>
    internal bool ControlsMovement=>_phase!=0&&Living&&!Stunned;
    /// <summary>
    /// States that take priority: a charge won't start during them, and a charge still in warning
    /// or dashing is ended.
    /// </summary>
    bool NativeBusy=>_runner.currentState is EnemyRunner.State.Spawn or EnemyRunner.State.Sticky or EnemyRunner.State.ScanWait or EnemyRunner.State.ScanExit or EnemyRunner.State.Vision or EnemyRunner.State.GetUp||Enemy?.CurrentState is EnemyState.Investigate or EnemyState.Tumble;
    LineRenderer _tell;
    Lorrato.MutantEnemies.Core.RedlineSamurai _samurai;
    PlayerAvatar _aimTarget;
    bool _aimLocked;double _aimSync;
    readonly List<Vector3> _route=new List<Vector3>();
    readonly ReworkHitGate _chargeHits=new ReworkHitGate();
    readonly RaycastHit[] _worldHits=new RaycastHit[24];
    static readonly System.Reflection.FieldInfo RunnerRotationTarget=AccessTools.Field(typeof(EnemyRunner),"rotationTarget");
    static readonly System.Reflection.FieldInfo RunnerRotationSpring=AccessTools.Field(typeof(EnemyRunner),"rotationSpring");
    void Awake(){_runner=GetComponent<EnemyRunner>();Setup(AuraColor);_samurai=gameObject.AddComponent<Lorrato.MutantEnemies.Core.RedlineSamurai>();_samurai.Bind(this,_runner);}
    protected override void Update()
    {
        base.Update();
        // A death or stun mid-charge is cancelled on every peer. The host broadcasts kind 5, and
        // other peers also apply it locally at once.
        if(!Living||Stunned){if(_phase!=0){if(Host)Send(5);else Receive(5,System.Array.Empty<Vector3>(),System.Array.Empty<int>(),ReworkAccess.Now,0);}return;}
        if(!Host)return;
        if(!Living||Stunned){if(_phase!=0)EndCharge();return;}
        if(NativeBusy){if(_phase is 1 or 2)EndCharge();if(_phase==0)return;}
        bool normalLoop=_runner.currentState==EnemyRunner.State.Chase||_runner.currentState==EnemyRunner.State.Roam||_runner.currentState==EnemyRunner.State.StuckWait||_runner.currentState==EnemyRunner.State.StuckEscape||_runner.currentState==EnemyRunner.State.Wander||Enemy?.CurrentState==EnemyState.Stunned||Enemy?.CurrentState==EnemyState.Hunt;
        if(_phase==0&&ReworkAccess.Now>=_ready&&normalLoop&&!NativeBusy)
        {
            if(Body?.rb==null)return; var target=ReworkAccess.Read<PlayerAvatar>(_runner,"targetPlayer");
            if(!ReworkAccess.Alive(target)||Vector3.Distance(target.transform.position,Body.rb.position)>18)target=FusionShared.NearestPlayer(Body.rb.position,18);
            if(!ReworkAccess.Alive(target)||!ReworkAccess.Clear(Body.rb.position,ReworkAccess.Chest(target),Root))return;
            var direction=target.transform.position-Body.rb.position;direction.y=0;if(direction.sqrMagnitude<.01f)direction=transform.forward;_aimTarget=target;Send(1,new[]{Body.rb.position,direction.normalized});
        }
        if(_phase==1&&!_aimLocked)
        {
            // Aim follows the target only for the first 30% of ChargeWarning, for example 0.3 s of
            // a 1 s warning. The next kind 6 then carries 1 and locks the heading everywhere.
            // Unlocked updates go out at most every 0.08 s.
            bool exact=ReworkAccess.Now-_start>=ReworkRules.ChargeWarning*.3f;
            if(!exact&&ReworkAccess.Alive(_aimTarget)&&Body?.rb!=null&&ReworkAccess.Clear(Body.rb.position,ReworkAccess.Chest(_aimTarget),Root))
            {var direction=_aimTarget.transform.position-Body.rb.position;direction.y=0;if(direction.sqrMagnitude>.01f)_direction=direction.normalized;}
            if(exact||ReworkAccess.Now>=_aimSync){Send(6,new[]{_direction},null,exact?1:0);_aimSync=ReworkAccess.Now+.08;}
        }
        if(_phase==3&&ReworkAccess.Now>=_ready)Send(4);
    }
    void ApplyChargeRotation(Vector3 direction)
    {
        direction.y=0;
        if(direction.sqrMagnitude<.001f)return;
        var rotation=Quaternion.LookRotation(direction.normalized,Vector3.up);
        transform.rotation=rotation;
        if(Body?.rb!=null)
        {
            if(Body.rb.isKinematic)Body.rb.MoveRotation(rotation);else Body.rb.rotation=rotation;
        }
        if(_runner!=null)
        {
            // EnemyRunner otherwise keeps sampling old velocity/target vectors and
            // catches up over multiple frames. Hold native targets to this exact
            // charge heading so the dash starts under its warning reticle.
            RunnerRotationTarget?.SetValue(_runner,rotation);
            ReworkAccess.SnapSpring(RunnerRotationSpring?.GetValue(_runner),rotation);
        }
    }
    void FixedUpdate()
    {
        if(!Host||_phase==0||Body?.rb==null||Enemy==null||!Living||Stunned)return;
        // Each physics step of a charge, warning included, freezes the nav agent, pins the heading
        // and disables the native hurt collider, so only kind 2 segments deal damage.
        FusionShared.FreezeAgent(Enemy);Body.OverrideKinematic(.15f);ApplyChargeRotation(_direction);_runner.hurtCollider.gameObject.SetActive(false);
        if(_phase==3||ReworkAccess.Now-_start<ReworkRules.ChargeWarning)return;_phase=2;
        var current=Body.rb.position;double elapsed=ReworkAccess.Now-_start;
        if(ReworkRules.ChargeFinished(elapsed)){EndCharge();return;}
        float allowed=ReworkRules.ChargeDistance(elapsed,Time.fixedDeltaTime);var feet=current+_feetOffset;
        // The knee-height sphere cast covers the step plus 0.1 units. A full 24-slot buffer may
        // hide hits, so it counts as a wall, and so does any hit not on this enemy.
        int worldHits=Physics.SphereCastNonAlloc(feet+Vector3.up*.7f,.4f,_direction,_worldHits,allowed+.1f,LayerMask.GetMask("Default"),QueryTriggerInteraction.Ignore);bool wall=worldHits>=_worldHits.Length;for(int i=0;i<worldHits&&!wall;i++)if(_worldHits[i].collider!=null&&!_worldHits[i].collider.transform.IsChildOf(Root))wall=true;
        Vector3 candidate=current+_direction*allowed;
        if(!ChargeFloor(candidate+_feetOffset,out var next))wall=true;
        if(!wall)
        {
            // The body shifts vertically so the feet keep their starting clearance. With the floor
            // at 1.0, clearance 0.2 and candidate feet at 0.9, candidate.y rises by 0.3. Route
            // points sit 0.08 above the floor, with at most 200 of them.
            candidate.y+=next.y+_feetClearance-(candidate+_feetOffset).y;Body.rb.MovePosition(candidate);transform.position=candidate+_controllerOffset;if(_route.Count<200)_route.Add(next+Vector3.up*.08f);Send(2,new[]{feet,candidate+_feetOffset});
        }
        if(wall||ReworkRules.ChargeFinished(elapsed+Time.fixedDeltaTime)||_route.Count>=200)EndCharge(wall);
    }
    bool ChargeFloor(Vector3 foot,out Vector3 floor)
    {
        // The ray reaches from 0.6 above the foot to 0.9 below it. A full hit buffer counts as no
        // floor.
        floor=foot;int count=Physics.RaycastNonAlloc(foot+Vector3.up*.6f,Vector3.down,_worldHits,1.5f,LayerMask.GetMask("Default"),QueryTriggerInteraction.Ignore);if(count>=_worldHits.Length)return false;
        // The nearest hit that isn't this enemy and has normal.y of at least 0.35 wins, which
        // allows slopes up to about 70 degrees. If no hit qualifies, floor keeps the foot point.
        float best=float.MaxValue;for(int i=0;i<count;i++){var h=_worldHits[i];if(h.collider==null||h.collider.transform.IsChildOf(Root)||h.normal.y<.35f||h.distance>=best)continue;best=h.distance;floor=h.point;}
        return best<float.MaxValue;
    }
    void EndCharge(bool wall=false)
    {
        // The phase 3 guard makes a charge end only once. A route goes out only with two or more
        // points while the enemy is alive, and v carries whether a wall stopped the dash.
        if(_phase==3)return;if(_route.Count>=2&&Living)Send(3,_route.ToArray(),null,wall?1:0);else Send(3,System.Array.Empty<Vector3>(),null,wall?1:0);_ready=ReworkAccess.Now+2;
    }
    protected override void Receive(int kind,Vector3[] p,int[] id,double t,float v)
    {
        // Cancel sets a 3 s cooldown and locks aim, so late kind 6 messages are dropped. Kinds 4
        // and 5 still apply while the enemy is dead or stunned.
        if(kind==5){ClearEffects();_samurai.Cancel();_phase=0;_ready=t+3;_aimTarget=null;_aimLocked=true;return;}
        if(kind is 1 or 2 or 3 or 6){if(!Living||Stunned)return;}
        if(kind==6&&p.Length==1&&_phase==1&&!_aimLocked)
        {
            var direction=p[0];direction.y=0;
            if(!Lorrato.MutantEnemies.Core.World.Finite(direction)||direction.sqrMagnitude<.01f)return;
            _direction=direction.normalized;
            _aimLocked=v>=.5f;
            if(Host)ApplyChargeRotation(_direction);
            if(Body!=null)_samurai.Aim(Body.rb.position+_feetOffset,_direction,_start);
            return;
        }
        // The feet and transform offsets from the body position let later steps place both from
        // the rigidbody. The feet's clearance above the floor is clamped to 0..0.35.
        if(kind==1&&p.Length==2){_phase=1;_start=t;_direction=p[1];_chargeHits.Clear();_route.Clear();if(Host)ApplyChargeRotation(_direction);_feetOffset=_runner.feetTransform.position-p[0];_controllerOffset=transform.position-p[0];var sourceFloor=p[0]+_feetOffset;bool found=ChargeFloor(sourceFloor,out var floor);_feetClearance=found?Mathf.Clamp(sourceFloor.y-floor.y,0,.35f):0;_route.Add(floor+Vector3.up*.08f);_aimLocked=false;_aimSync=t;_samurai.Begin(sourceFloor,_direction,t);}
        // Each peer damages only its local player. The player must be within 1.2 units of this
        // step's segment, visible from 1 unit above its start, and accepted by _chargeHits, which
        // is cleared only when a new charge starts and is given an infinite window.
        if(kind==2&&p.Length==2){if(_phase is not 1 and not 2)return;_phase=2;_aimLocked=true;_samurai.Dash();foreach(var player in FusionShared.AllPlayers())if(ReworkAccess.Alive(player)&&FusionShared.IsLocalPlayer(player)&&FusionShared.DistanceToSegment(player.transform.position,p[0],p[1])<=1.2f
        &&ReworkAccess.Clear(p[0]+Vector3.up,ReworkAccess.Chest(player),Root)
        &&_chargeHits.Take(ReworkAccess.PlayerId(player),t,double.PositiveInfinity))FusionShared.HurtOwnedPlayer(player,ReworkRules.ChargeDamage,p[0],Enemy);}
        if(kind==3){_phase=3;_ready=t+2;if(_tell!=null)Destroy(_tell.transform.parent.gameObject);_samurai.End(v>=.5f);if(p.Length>=2)Effect<RedlineTrail>("Redline delayed route").Initialize(this,p,t);}
        // After the cooldown the host reports the feet position as a teleport and puts the runner
        // into StuckEscape, so native movement resumes from there.
        if(kind==4){_phase=0;_ready=t+3;_samurai.Cancel();if(Host&&Living&&Enemy!=null){Enemy.EnemyTeleported(_runner.feetTransform.position);ReworkAccess.Call(_runner,"UpdateState",EnemyRunner.State.StuckEscape);}}
    }
    protected override void OnDisable(){base.OnDisable();_phase=0;_route.Clear();if(_samurai!=null)_samurai.Cancel();}
}
[HarmonyPatch(typeof(EnemyRunner),"Update")]
static class RedlineMovementPatch{static bool Prefix(EnemyRunner __instance)=>__instance.GetComponent<RedlineFusion>()?.ControlsMovement!=true;}
/// <summary>
/// Delayed cut along a finished route. After TrailDelay it tests each local player against the
/// route once, then lingers 0.5 s before destroying itself.
/// </summary>
public sealed class RedlineTrail:MonoBehaviour
{
    RedlineFusion _source;Vector3[] _points;double _time;bool _fired;Lorrato.MutantEnemies.Core.RedlineCutField _samurai;
    readonly ReworkHitGate _hits=new ReworkHitGate();
    internal void Initialize(RedlineFusion source,Vector3[] points,double time){_source=source;_points=points;_time=time;_samurai=gameObject.AddComponent<Lorrato.MutantEnemies.Core.RedlineCutField>();_samurai.Trail(source,points,time);}
    void Update()
    {
        if(_source==null||!_source.Living){Destroy(gameObject);return;}
        if(_source.Stunned){gameObject.SetActive(false);Destroy(gameObject);return;}
        double age=ReworkAccess.Now-_time;
        if(!_fired&&age>=ReworkRules.TrailDelay)
        {
            _fired=true;
            foreach(var player in FusionShared.AllPlayers())
            {
                if(!ReworkAccess.Alive(player)||!FusionShared.IsLocalPlayer(player))continue;
                // Segments are tested in order, and one more than 2 units above or below the
                // player is skipped. The first segment within TrailHalfWidth with a clear view
                // ends the search for that player, whether or not it deals a hit.
                for(int i=1;i<_points.Length;i++)
                {
                    var p=player.transform.position;float f=AttackGeometry.ClosestFraction(p.x,p.y,p.z,_points[i-1].x,_points[i-1].y,_points[i-1].z,_points[i].x,_points[i].y,_points[i].z);
                    var closest=Vector3.Lerp(_points[i-1],_points[i],f);var delta=p-closest;if(Mathf.Abs(delta.y)>2)continue;var flat=new Vector2(delta.x,delta.z);
                    if(flat.magnitude<=ReworkRules.TrailHalfWidth&&ReworkAccess.Clear(closest+Vector3.up*.5f,ReworkAccess.Chest(player),_source.Root))
                    {
                        if(!_hits.Take(ReworkAccess.PlayerId(player),ReworkAccess.Now,double.PositiveInfinity))break;
                        FusionShared.HurtOwnedPlayer(player,ReworkRules.TrailDamage,closest,_source.Enemy);
                        ReworkAccess.Impulse(player,Vector3.up*6);
                        break;
                    }
                }
            }
            _samurai?.Slash();GameDirector.instance?.CameraShake?.ShakeDistance(4,2,15,_points[0],.4f);
        }
        if(age>ReworkRules.TrailDelay+.5f)Destroy(gameObject);
    }
}

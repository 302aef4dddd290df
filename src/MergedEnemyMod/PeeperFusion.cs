/*
 * Runs a repeating blink attack for the ceiling eye. The host starts a cycle with Send(1) whenever
 * the eye is Active, unstunned and the last cycle is over. Receive stamps the shared start time on
 * every peer. Each peer then fires once after EyeWarning, hurting only its own local player and
 * only if that camera is looking at the eye. A _cycle of -100 means no cycle, and that also counts
 * as closed for damage immunity.
 */
using UnityEngine;
namespace Lorrato.MergedEnemyMod;
public sealed class PeeperFusion : ReworkedMutation
{
    internal static readonly Color AuraColor=new Color(1f,.1f,.1f);
    EnemyCeilingEye _eye;
    bool _fired;
    double _cycle=-100;
    internal bool Closed=>_cycle<-99||ReworkRules.EyeClosed((float)(ReworkAccess.Now-_cycle));
    Vector3 _eyeScale;
    void Awake(){_eye=GetComponent<EnemyCeilingEye>();Setup(AuraColor);if(_eye.eyeTransform)_eyeScale=_eye.eyeTransform.localScale;}
    protected override void Update(){base.Update();if(!Living)return;float age=(float)(ReworkAccess.Now-_cycle);if(Host&&age>=ReworkRules.EyeWarning+ReworkRules.EyeOpen&&!Stunned&&_eye.currentState==EnemyCeilingEye.State.Active){Send(1);age=0;}
    // The gaze test needs the eye within 25 units (squared 625), the view within about 26 degrees
    // of it (dot 0.9), and no cover between the camera and the eye.
    if(!_fired&&_cycle>-99&&age>=ReworkRules.EyeWarning){_fired=true;var p=_eye.eyeTransform?_eye.eyeTransform.position:transform.position;ReworkVisual.Burst(p,Color.white,2);_eye.eyeAnim?.SfxLaserBeam();var cam=Camera.main;if(cam&&!Stunned){var to=p-cam.transform.position;if(to.sqrMagnitude<=625&&Vector3.Dot(cam.transform.forward,to.normalized)>=.9f&&!FusionShared.HasDefaultCover(cam.transform.position,p,Root,.08f,.45f))foreach(var player in FusionShared.AllPlayers())if(ReworkAccess.Alive(player)&&FusionShared.IsLocalPlayer(player))FusionShared.HurtOwnedPlayer(player,ReworkRules.EyeDamage,p,Enemy);}}
    if(_fired&&age>=ReworkRules.EyeWarning+ReworkRules.EyeOpen){_cycle=-100;_fired=false;}if(Stunned&&_cycle>-99){_cycle=-100;_fired=false;}}
    void LateUpdate(){if(_eye.eyeTransform)_eye.eyeTransform.localScale=new Vector3(_eyeScale.x,_eyeScale.y*(Closed?.035f:1),_eyeScale.z);if(_eye.eyeBeamLeft)ReworkAccess.Write(_eye.eyeBeamLeft,"outro",true);if(_eye.eyeBeamRight)ReworkAccess.Write(_eye.eyeBeamRight,"outro",true);}
    protected override void Receive(int kind,Vector3[] p,int[] id,double t,float v){_cycle=t;_fired=false;_eye.eyeAnim?.SfxLaserBuildup();}
    protected override void OnDisable(){base.OnDisable();_cycle=-100;_fired=false;if(_eye&&_eye.eyeTransform)_eye.eyeTransform.localScale=_eyeScale;}
}

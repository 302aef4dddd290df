/*
 * Runs an expanding ground ring from a Bang boss that can hit the local player once. Begin
 * positions it, clamps its settings, builds the ring visual and plays a sound. Each Update then
 * derives the radius from the shared clock, rescales and recolors the ring, and tests only local
 * living players. A hit deals damage and pushes the player outward, either through a tumble or
 * through a rigidbody impulse.
 */
namespace Lorrato.MutantEnemies.Core;
using UnityEngine;using Mutations;

public sealed class BigBangShockwave:MonoBehaviour
{
    Vector3 _origin;
    Enemy _source;
    Transform _ownerRoot,_ring;
    int _damage;
    float _maxRadius,_speed;
    double _born;
    bool _hitLocal;
    internal float CurrentRadius{get;private set;}
    internal void Begin(Vector3 origin,float maxRadius,float speed,int damage,double born,Transform ownerRoot,Enemy source)
    {
        // The radius is at least 1.5, the speed at least 4 and the damage 1..75.
        _origin=origin;_maxRadius=Mathf.Max(1.5f,maxRadius);_speed=Mathf.Max(4,speed);_damage=Mathf.Clamp(damage,1,BigBangRules.WallCrashSelfDamage);
        _born=born;_ownerRoot=ownerRoot;_source=source;transform.position=origin;
        _ring=BigBangArt.Piece("ShockRing",transform,BigBangArt.ShockwaveMaterial);
        _ring.localPosition=Vector3.zero;_ring.localScale=new(.4f,.55f,.4f);
        NativeSounds.Play(NativeSounds.Variant(
            "bigbang:shockwave",
            ()=>NativeSounds.EnemyPart<EnemySlowWalkerAnim>()?.sfxAttackImpact ?? NativeSounds.EnemyPart<EnemyBangAnim>()?.soundLandSFX,
            .74f,.95f),
            origin);
    }
    void Update()
    {
        // The radius comes from elapsed clock time, not accumulated frames; speed 10 at age 0.5
        // gives radius 5.
        float age=Mathf.Max(0,(float)(World.Now-_born));
        float radius=age*_speed;CurrentRadius=radius;
        // Destroyed once the ring reaches its maximum radius or after four seconds, whichever
        // comes first.
        if(radius>=_maxRadius||age>4){Destroy(gameObject);return;}
        float t=Mathf.Clamp01(radius/_maxRadius);
        float height=Mathf.Lerp(1.05f,.38f,t);
        if(_ring)
        {
            _ring.localScale=new(radius,height,radius);
            Color c=Color.Lerp(BigBangArt.Phase2Color,BigBangArt.Phase3Color,t);
            BigBangArt.Glow(_ring,c,Mathf.Lerp(2.1f,.25f,t));
        }
        // Once it has hit, the ring stops testing players but keeps growing visually.
        if(_hitLocal)return;
        foreach(var p in World.Players)
        {
            if(!World.Alive(p)||!World.IsLocal(p))continue;
            Vector3 pos=p.transform.position,flat=new(pos.x-_origin.x,0,pos.z-_origin.z);
            float dist=flat.magnitude,dy=pos.y-_origin.y;
            // The band half-width is 1.15; the hit is skipped if World.Blocked reports the line
            // from just above the origin to the player's chest as blocked.
            if(!BigBangRules.ShockwaveHit(dist,radius,1.15f,dy)||World.Blocked(_origin+Vector3.up*.45f,World.Chest(p),_ownerRoot))continue;
            _hitLocal=true;World.Hurt(p,_damage,_source);
            // A player within 0.2 horizontally of the center is pushed along world forward, since
            // the offset is too small to normalize reliably.
            Vector3 away=flat.sqrMagnitude>.04f?flat.normalized:Vector3.forward;
            var tumble=Native.Read<PlayerTumble>(Native.AvatarTumble,p);var body=tumble?Native.Read<Rigidbody>(Native.TumbleBody,tumble):null;
            // The tumble force is scaled by the body's mass; without a tumble, a non-kinematic
            // controller rigidbody gets a plain impulse instead.
            if(tumble && body){tumble.TumbleRequest(true,false);tumble.TumbleOverrideTime(1.1f);tumble.TumbleForce((away*8.5f+Vector3.up*4.5f)*body.mass);return;}
            if(PlayerController.instance?.rb!=null&&!PlayerController.instance.rb.isKinematic)PlayerController.instance.rb.AddForce(away*8+Vector3.up*4,ForceMode.Impulse);
            return;
        }
    }
}

/*
 * Runs two enemy fusion behaviours and the shared rules behind them. A house-colour zone applies
 * timed effects around a point by colour. A necromancer fusion runs its casts, summons and single
 * revival only on the host and announces each change as a numbered event. Every client handles
 * those events in Receive and keeps a mirror of SpectralSummon objects keyed by sequence id.
 * Summons report player contact back to the host, which limits hits per player and broadcasts the
 * damage. ReworkRules holds tunable numbers that can be exported and checked as a 22-value
 * snapshot; the small classes at the end track per-player cooldowns, ids, windups, durability and
 * one revival per life.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

namespace Lorrato.MergedEnemyMod;

/// <summary>
/// A zone with a limited lifetime. Initialize applies the immediate effect to local players, Update
/// applies the timed Red and Black effects, and the zone destroys itself when its time runs out or
/// its source dies.
/// </summary>
public sealed class HouseColorRule : MonoBehaviour
{
    /// <summary>
    /// Where each player stood at their first sample after the Red warning. Later movement is
    /// measured horizontally from this point.
    /// </summary>
    readonly Dictionary<int, Vector3> _anchors = new();
    /// <summary>
    /// Uses the default infinite cooldown, so each player is hurt at most once per zone.
    /// </summary>
    readonly ReworkHitGate _hit = new();
    HouseEdgeFusion _source;
    EnemySpinny.Colors _color;
    Vector3 _center;
    double _time;
    int[] _ids;
    bool _armed;
    /// <summary>
    /// Number of Black launch waves already applied. Update compares it with a target that grows
    /// with age.
    /// </summary>
    int _launches;

    /// <summary>
    /// Black maps to a white ring, and any colour not listed falls back to purple. Yellow makes the
    /// player drop what they hold and blocks grabbing for 4 s. Purple pushes the player only when
    /// the zone targets exactly one player.
    /// </summary>
    internal void Initialize(HouseEdgeFusion source, EnemySpinny.Colors color, Vector3 center, int[] ids, double time)
    {
        _source=source;_color=color;_center=center;_ids=ids;_time=time;
        Color c=color==EnemySpinny.Colors.Black?Color.white:color==EnemySpinny.Colors.Green?Color.green:
            color==EnemySpinny.Colors.Yellow?Color.yellow:color==EnemySpinny.Colors.Red?Color.red:new Color(.4f,.1f,.7f);
        FusionShared.SpawnWarningRing(center,c,ReworkRules.HouseRadius,ReworkRules.HouseRadius,4.5f);
        foreach(int id in ids)
        {
            PlayerAvatar p=ReworkAccess.Player(id);
            // Each client acts only on its own living player, so no effect is applied twice across
            // the network.
            if(!ReworkAccess.Alive(p)||!FusionShared.IsLocalPlayer(p)) continue;
            if(color==EnemySpinny.Colors.Yellow){PhysGrabber pg=p.physGrabber;if(pg!=null){pg.ReleaseObject(-1,4f);pg.OverrideGrabDisable(4f);}}
            if(color==EnemySpinny.Colors.Purple&&ids.Length==1)
            {
                Vector3 d=p.transform.position-_source.transform.position;d.y=0f;
                // If the player stands within 0.1 m of the source horizontally (squared length
                // under .01), the push uses the player's facing, because a near-zero vector gives
                // no usable direction.
                if(d.sqrMagnitude<.01f){d=p.transform.forward;d.y=0f;}
                ReworkAccess.Impulse(p,Vector3.up*5f+d.normalized*4f);
            }
        }
    }

    void Update()
    {
        if(_source==null||!_source.Living){Destroy(gameObject);return;}
        // Age is measured from the time given to Initialize, so all clients use the same clock
        // rather than their own spawn moment.
        float age=(float)(ReworkAccess.Now-_time);
        // Red punishes movement: after the warning, a local player in the radius with a clear line
        // to the centre who drifts more than HouseTolerance from their anchor is hurt. For
        // example, with tolerance .45 a drift of 0.5 m hurts and 0.4 m does not.
        if(_color==EnemySpinny.Colors.Red&&age>=ReworkRules.HouseWarning)
        {
            foreach(PlayerAvatar p in FusionShared.PlayersInRadius(_center,ReworkRules.HouseRadius))
            if(FusionShared.IsLocalPlayer(p)&&ReworkAccess.Clear(_center+Vector3.up,ReworkAccess.Chest(p),_source.Root))
            {
                int id=ReworkAccess.PlayerId(p);
                // The first sample only stores the anchor, so no damage is possible on that frame.
                if(!_anchors.TryGetValue(id,out Vector3 a))_anchors[id]=p.transform.position;
                else
                {
                    Vector3 d=p.transform.position-a;d.y=0f;
                    if(d.magnitude>ReworkRules.HouseTolerance&&_hit.Take(id,ReworkAccess.Now))FusionShared.HurtOwnedPlayer(p,ReworkRules.HouseDamage,_center,_source.Enemy);
                }
            }
            // _armed keeps the red burst to a single play.
            if(!_armed){_armed=true;ReworkVisual.Burst(_center,Color.red,2f);}
        }
        if(_color==EnemySpinny.Colors.Black)
        {
            // Target wave count is min(clamp(HouseStrength,1,6), 1+floor(age/stepDelay)), with the
            // delay at least .05. With the defaults 4 and .11: age 0 gives 1, age .25 gives 3, and
            // age .4 caps at 4.
            int target=Mathf.Min(Mathf.Clamp(ReworkRules.HouseStrength,1,6),1+Mathf.FloorToInt(age/Mathf.Max(.05f,ReworkRules.HouseStepDelay)));
            // The loop catches up on waves that a long frame skipped.
            while(_launches<target)
            {
                _launches++;
                foreach(int id in _ids)
                {
                    PlayerAvatar p=ReworkAccess.Player(id);
                    if(!ReworkAccess.Alive(p))continue;
                    Vector3 d=p.transform.position-_center;d.y=0f;
                    // A player exactly at the centre gets a zero horizontal direction from
                    // normalized, so they are only lifted.
                    ReworkAccess.Impulse(p,d.normalized*4f+Vector3.up*5f);
                }
            }
        }
        // Lifetime is max(HouseWarning+3.2, strength*delay+0.2). With the defaults this is
        // max(4.0, 0.64), which is 4 s.
        if(age>=Mathf.Max(ReworkRules.HouseWarning+3.2f,ReworkRules.HouseStrength*ReworkRules.HouseStepDelay+0.2f))Destroy(gameObject);
    }
}

[HarmonyPatch(typeof(EnemySpinny),"Update")]
internal static class HouseEdgeNativeRulePatch
{
    static void Prefix(EnemySpinny __instance)
    {
        // Forces effectDone on fused spinners in Dissipate before their own Update reads it.
        if(__instance.GetComponent<HouseEdgeFusion>()!=null&&__instance.currentState==EnemySpinny.State.Dissipate)
            ReworkAccess.Write(__instance,"effectDone",true);
    }
}
public sealed class NecromancerFusion:ReworkedMutation
{
    internal static readonly Color AuraColor=new(.5f,.08f,.85f);
    readonly ReworkRevival _revival=new();
    /// <summary>
    /// Keyed by sequence id. Only Receive kind 1 adds entries, so the host and clients build the
    /// same set.
    /// </summary>
    readonly Dictionary<int,SpectralSummon> _summons=new();
    /// <summary>
    /// The host draws ids with Next. Receive calls Observe, so the counter stays above every id it
    /// has seen.
    /// </summary>
    readonly ReworkSequence _summonIds=new();
    /// <summary>
    /// Infinite cooldown, so each player is hit at most once until a kind 7 event, a new life, or
    /// disabling clears the gate.
    /// </summary>
    readonly ReworkHitGate _summonHits=new();
    EnemyHeadGrabber _grabber;
    double _castAt;double _reviveAt;double _syncAt;bool _finalDeath;bool _castHands;Vector3 _deathDirection;
    internal bool Ritual=>_revival.Pending;
    /// <summary>
    /// True while the head grabber has an active head target, which raises the skull and hand
    /// limits.
    /// </summary>
    bool Equipped=>ReworkAccess.Read(_grabber,"headTargetActive",false)&&ReworkAccess.Read<PlayerDeathHead>(_grabber,"headTarget",null)!=null;

    void Awake(){_grabber=GetComponent<EnemyHeadGrabber>();Setup(AuraColor);_castAt=ReworkAccess.Now+3;}
    protected override void Update()
    {
        base.Update();
        if(!Host)return;
        // A dead host still clears leftover summons through event 7.
        if(!Living){if(_summons.Count>0)Send(7);return;}
        if(Ritual)
        {
            if(Enemy!=null){FusionShared.FreezeAgent(Enemy);Enemy.Freeze(.15f);}
            if(Body?.rb!=null)Body.OverrideKinematic(.15f);
            // _reviveAt is set by kind 5 to three seconds after the ritual starts. Kind 6 then
            // ends the ritual, and health is set to half of Health.health, but never below 1.
            if(ReworkAccess.Now>=_reviveAt){Send(6);if(Health!=null)FusionShared.SetHealthCurrent(Health,Mathf.Max(1,Health.health/2));_castAt=ReworkAccess.Now+2;}
            return;
        }
        // Stunning clears all summons and pushes the next cast two seconds away.
        if(Stunned){if(_summons.Count>0)Send(7);_castAt=ReworkAccess.Now+2;return;}
        List<int> skulls=new();List<int> hands=new();
        foreach(KeyValuePair<int,SpectralSummon> pair in _summons)
        if(pair.Value!=null)
        {
            if(pair.Value.Kind==0)skulls.Add(pair.Key);
            else if(pair.Value.Kind==1)hands.Add(pair.Key);
        }
        // Trim removes summons above the current limit. The limit falls when the head is lost, for
        // example from 3 skulls to 2.
        Trim(skulls,ReworkRules.SkullLimit(Equipped));Trim(hands,ReworkRules.HandLimit(Equipped));
        if(ReworkAccess.Now>=_castAt)
        {
            List<PlayerAvatar> players=FusionShared.PlayersInRadius(transform.position,18f);
            // Only players within 18 m with a clear line of sight to the body are possible
            // targets.
            players.RemoveAll(i=>!ReworkAccess.Clear(transform.position+Vector3.up,ReworkAccess.Chest(i),Root));
            if(players.Count>0)
            {
                bool summonHands=_castHands;
                // Event 7 clears the previous summons and carries the next type: Receive sets
                // _castHands to ids[0]!=0, so a hand cast is followed by skulls and a skull cast
                // by hands. The last argument is the cast interval, 6 s with a head and 7 s
                // without. If no one is in view, nothing is sent and the check runs again next
                // frame.
                Send(7,null,new[]{summonHands?0:1},Equipped?6:7);
                if(summonHands)
                    for(int i=0;i<ReworkRules.HandLimit(Equipped);i++)
                    {
                        // Hands go 0.8 m to alternate sides of the targets, who are picked in turn
                        // by i%count. A hand is skipped when no ground point is found.
                        PlayerAvatar t=players[i%players.Count]; if(!GroundHazard.TryProject(t.transform.position+transform.right*(i%2==0?.8f:-.8f),t.transform.position,Root,out Vector3 p))continue;
                        Spawn(1,p,t);
                    }
                else
                    for(int i=0;i<ReworkRules.SkullLimit(Equipped);i++)Spawn(0,transform.position+Vector3.up*1.4f+transform.right*(i%3-1)*.8f,players[i%players.Count]);
            }
        }
        // Every 0.12 s the host sends all summon positions. Receive applies them only on clients.
        if(ReworkAccess.Now>=_syncAt&&_summons.Count>0)
        {
            _syncAt=ReworkAccess.Now+.12;
            List<int> ids=new();List<Vector3> points=new();
            foreach(KeyValuePair<int,SpectralSummon> pair in _summons)
            if(pair.Value!=null){ids.Add(pair.Key);points.Add(pair.Value.transform.position);}
            Send(3,points.ToArray(),ids.ToArray());
        }
    }
    /// <summary>
    /// Sorting ascending and removing from the end drops the highest ids, which are the newest
    /// summons.
    /// </summary>
    void Trim(List<int> ids,int limit)
    {ids.Sort();while(ids.Count>limit){Remove(ids[ids.Count-1]);ids.RemoveAt(ids.Count-1);}}
    /// <summary>
    /// The id payload is [summon id, kind, target player id]. The target id is 0 when there is no
    /// target.
    /// </summary>
    void Spawn(int kind,Vector3 position,PlayerAvatar target)=>Send(1,new[]{position},new[]{_summonIds.Next(),kind,target!=null?ReworkAccess.PlayerId(target):0});
    internal void Remove(int id){if(Host&&_summons.ContainsKey(id))Send(2,null,new[]{id});}
    /// <summary>
    /// Only the host checks contacts. Damage is sent only if the per-player gate allows it, but a
    /// skull is used up on any valid contact.
    /// </summary>
    internal void Contact(int summonId,PlayerAvatar player,Vector3 position,int kind)
    {
        if(!Host||!Living||Stunned||!_summons.ContainsKey(summonId)||!ReworkAccess.Alive(player))return;
        int target=ReworkAccess.PlayerId(player);
        if(_summonHits.Take(target,ReworkAccess.Now,double.PositiveInfinity))Send(8,new[]{position},new[]{summonId,target,kind});
        if(kind==0)Remove(summonId);
    }
    /// <summary>
    /// Returns true while a revival is in progress or has just begun. It returns false when this is
    /// not the host, when disabled, during BreakRitual's Death call, or when the one revival per
    /// life is already used. Starting a revival sets health to 1, releases the head, sends event 5
    /// and spawns the ritual object.
    /// </summary>
    internal bool TryRevive(Vector3 direction)
    {
        if(!Host||!isActiveAndEnabled||_finalDeath)return false;if(Ritual)return true;if(!_revival.Begin())return false;
        _deathDirection=direction;if(Health!=null)FusionShared.SetHealthCurrent(Health,1);_grabber.DeathHeadRelease();Send(5);Spawn(2,ReworkAccess.Floor(transform.position)+Vector3.up*1.2f,null);return true;
    }
    internal void BreakRitual()
    {
        // _finalDeath makes TryRevive refuse while Death runs. The finally block resets it even if
        // Death throws.
        if(!Host||!Ritual||Health==null)return;Send(6);_finalDeath=true;FusionShared.SetHealthCurrent(Health,0);
        try{ReworkAccess.Call(Health,"Death",_deathDirection);}finally{_finalDeath=false;}
    }
    internal void NewLife(){_revival.NewLife();_summonHits.Clear();_castHands=false;_castAt=ReworkAccess.Now+3;}
    protected override void Receive(int kind,Vector3[] points,int[] ids,double time,float value)
    {
        if(kind==1&&ids.Length==3&&points.Length==1&&!_summons.ContainsKey(ids[0]))
        {_summonIds.Observe(ids[0]);SpectralSummon s=Effect<SpectralSummon>("Necromancer spectral summon");_summons[ids[0]]=s;s.Initialize(this,ids[0],ids[1],ids[2],points[0],time);}
        // Deactivating before Destroy stops the summon's Update from running for the rest of the
        // frame.
        if(kind==2&&ids.Length==1){if(_summons.TryGetValue(ids[0],out SpectralSummon s)&&s!=null){s.gameObject.SetActive(false);Destroy(s.gameObject);}_summons.Remove(ids[0]);}
        if(kind==3&&ids.Length==points.Length&&!Host)for(int i=0;i<ids.Length;i++)if(_summons.TryGetValue(ids[i],out SpectralSummon s)&&s!=null)s.NetworkPosition=points[i];
        // Ritual start clears all summons and effects on every client and schedules the revival
        // three seconds after the event time.
        if(kind==5){_revival.Begin();_reviveAt=time+3;ClearEffects();_summons.Clear();ReworkVisual.Burst(transform.position,AuraColor,2f);}
        if(kind==6){_revival.Resolve();ClearEffects();_summons.Clear();ReworkVisual.Burst(transform.position,Color.white,2f);}
        if(kind==7){ClearEffects();_summons.Clear();_summonHits.Clear();if(ids.Length==1){_castHands=ids[0]!=0;_castAt=time+value;}}
        if(kind==8&&ids.Length==3&&points.Length==1&&(ids[2]==0||ids[2]==1))
        {
            // Clients record the hit too, so their gate matches the host's.
            if(!Host)_summonHits.Take(ids[1],time,double.PositiveInfinity);
            // Skulls deal 20 and hands 16, hurting only through the player's owner.
            PlayerAvatar t=ReworkAccess.Player(ids[1]);if(ReworkAccess.Alive(t))FusionShared.HurtOwnedPlayer(t,ids[2]==0?20:16,points[0],Enemy);
        }
    }
    protected override void OnDisable(){base.OnDisable();_summons.Clear();_summonHits.Clear();_revival.Resolve();}
}
/// <summary>
/// Kind 0 is a skull that flies along a fixed direction. Kind 1 is a hand that holds and slows
/// players. Kind 2 is the static ritual object. Each summon is a destructible target whose breaking
/// calls back into its source.
/// </summary>
public sealed class SpectralSummon:MonoBehaviour
{
    NecromancerFusion _source;int _id;int _target;internal int Kind;internal Vector3 NetworkPosition;
    /// <summary>
    /// Time of each player's first contact, used only by hands.
    /// </summary>
    double _start;Vector3 _previous;Vector3 _origin;Vector3 _direction;readonly Dictionary<int,double> _grabs=new();

    internal void Initialize(NecromancerFusion source,int id,int kind,int target,Vector3 position,double time)
    {
        _source=source;_id=id;Kind=kind;_target=target;_start=time;gameObject.layer=LayerMask.NameToLayer("PhysGrabObject");
        transform.position=NetworkPosition=_previous=_origin=position;PlayerAvatar player=ReworkAccess.Player(target);
        // Aims at the target's chest. With no target player it uses the source's forward
        // direction.
        _direction=player!=null?(ReworkAccess.Chest(player)-position).normalized:source.transform.forward;
        Color color=kind==2?Color.white:NecromancerFusion.AuraColor;
        ReworkTarget destructible=gameObject.AddComponent<ReworkTarget>();destructible.HitPoints=kind==2?25:20;destructible.Radius=.45f;
        // Breaking the ritual object (25 HP) ends the ritual with a final death. Breaking any
        // other summon (20 HP) only removes it.
        destructible.Broken=()=>{if(Kind==2)source.BreakRitual();else source.Remove(_id);};
        SphereCollider box=gameObject.AddComponent<SphereCollider>();box.radius=.35f;destructible.Hitbox=box;
        Rigidbody body=gameObject.AddComponent<Rigidbody>();body.isKinematic=true;body.useGravity=false;
        MutationArt.Create(kind==2?"ritual":kind==1?"hand":"skull",transform,position,Vector3.one,color);
        FusionShared.SpawnWarningRing(position,color,.1f,kind==1?1.1f:.6f,1.5f);
        // The preview line covers the skull's full 17 m path, cut short at cover.
        if(kind==0)ReworkVisual.Line(transform,color,.09f,position,FusionShared.ClipToDefaultCover(position,_direction,17f,source.Root,.08f,.18f));
    }

    void Update()
    {
        if(!isActiveAndEnabled)return;
        // Summons vanish when the source stuns, except during the ritual.
        if(_source==null||!_source.Living||(_source.Stunned&&!_source.Ritual)){gameObject.SetActive(false);Destroy(gameObject);return;}
        float age=(float)(ReworkAccess.Now-_start);
        if(Kind==2)return;
        if(_source.Host&&age>=1.5f&&Kind==0)
        {
            // After a 1.5 s windup the skull moves 3.4 m/s for up to 5 s, which gives the 17 m
            // preview length. For example, at age 2.5 it should be 3.4 m from its origin, clipped
            // at cover.
            Vector3 desired=_origin+_direction*3.4f*Mathf.Clamp(age-1.5f,0f,5f)-transform.position;
            transform.position=FusionShared.ClipToDefaultCover(transform.position,desired.normalized,desired.magnitude,_source.Root,.01f,.12f);
            if(_direction.sqrMagnitude>.01f)transform.rotation=Quaternion.LookRotation(_direction);
        }
        else if(!_source.Host&&Kind==0)transform.position=Vector3.Lerp(transform.position,NetworkPosition,Mathf.Min(1,Time.deltaTime*15f));
        if(age>=1.5f)foreach(PlayerAvatar p in FusionShared.AllPlayers())
        if(ReworkAccess.Alive(p))
        {
            int id=ReworkAccess.PlayerId(p);
            // A skull tests against the segment it moved this frame, so a fast skull cannot pass
            // through a player unseen. A hand tests 1.1 m from the player's feet.
            bool touch=Kind==0?FusionShared.DistanceToSegment(ReworkAccess.Chest(p),_previous,transform.position)<.85f:
                Vector3.Distance(p.transform.position,transform.position)<1.1f;
            if(!touch||!ReworkAccess.Clear(transform.position+Vector3.up*.3f,ReworkAccess.Chest(p),_source.Root))continue;
            if(Kind==0)
            {
                if(!_source.Host)continue;
                // A skull reports only its first contact, then stops checking.
                _source.Contact(_id,p,transform.position,Kind);break;
            }
            // The first touch records its time and reports the contact once. For 0.8 s after that
            // the local player is slowed to 55% speed.
            if(!_grabs.TryGetValue(id,out double started)){started=ReworkAccess.Now;_grabs[id]=started;_source.Contact(_id,p,transform.position,Kind);}
            if(ReworkAccess.Now-started<.8f&&FusionShared.IsLocalPlayer(p))PlayerController.instance?.OverrideSpeed(.55f,.1f,-1f);
        }
        _previous=transform.position;
        // The host removes summons 6.5 s after spawn.
        if(age>=6.5f&&_source.Host)_source.Remove(_id);
    }
}
[HarmonyPatch(typeof(EnemyHealth),"Hurt")]
internal static class NecromancerRitualDamagePatch
{
    static bool Prefix(EnemyHealth __instance,int _damage){
        NecromancerFusion n=ReworkAccess.Find<NecromancerFusion>(__instance);
        // During the ritual the native Hurt is always skipped. Any positive damage turns into a
        // final death through BreakRitual.
        if(n==null||!n.Ritual)return true;
        if(_damage>0)n.BreakRitual();
        return false;
    }
}

[HarmonyPatch(typeof(EnemyHealth),"OnSpawn")]
internal static class NecromancerLifePatch
{
    static void Postfix(EnemyHealth __instance)=>ReworkAccess.Find<NecromancerFusion>(__instance)?.NewLife();
}

[HarmonyPatch(typeof(EnemyHeadGrabber),"Update")]
internal static class NecromancerRitualAiPatch
{
    /// <summary>
    /// The head grabber's own AI is suspended while the ritual runs.
    /// </summary>
    static bool Prefix(EnemyHeadGrabber __instance)=>__instance.GetComponent<NecromancerFusion>()?.Ritual!=true;
}
internal static class ReworkRules
{
    internal static float EyeWarning=1.2f;internal static float EyeOpen=3f;
    internal static int EyeDamage=60;internal static int LegacyTricksterDamage=75;
    internal static int ChargeDamage=60;internal static int TrailDamage=75;
    internal static float ChargeWarning=1f;internal static float TrailDelay=2f;internal static float TrailHalfWidth=1.5f;
    internal static float WaveWarning=1f;internal static float WaveSpeed=8f;
    internal static float WaveHalfWidth=3f;internal static int WaveDamage=55;
    internal static int SlamDamage=80;internal static int LightDamage=25;internal static int EchoDamage=65;
    internal static int HouseStrength=4;
    internal static int HouseDamage=55;
    internal static float HouseRadius=12f;
    internal static float HouseWarning=.8f;
    internal static float HouseTolerance=.45f;
    internal static float HouseStepDelay=.11f;
    /// <summary>
    /// Snapshot order is fixed, with 22 entries. HouseDamage sits at index 20, after
    /// HouseTolerance, and ApplySnapshot reads the same indices.
    /// </summary>
    internal static float[] Snapshot() => new[]{
        EyeWarning,EyeOpen,EyeDamage,LegacyTricksterDamage,ChargeDamage,TrailDamage,
        ChargeWarning,TrailDelay,TrailHalfWidth,WaveWarning,WaveSpeed,WaveHalfWidth,WaveDamage,SlamDamage,LightDamage,EchoDamage,
        HouseStrength,HouseRadius,HouseWarning,HouseTolerance,HouseDamage,HouseStepDelay
    };
    /// <summary>
    /// All checks run before any assignment, so a rejected snapshot changes nothing. Integer fields
    /// are truncated, so 55.9 becomes 55. Index 16, HouseStrength, must be between 1 and 6.
    /// </summary>
    internal static bool ApplySnapshot(float[] values)
    {
        if(values==null||values.Length!=22)return false;
        foreach(float value in values)if(float.IsNaN(value)||float.IsInfinity(value)||value<0||value>500)return false;
        if(values[0]<.1f||values[1]<.1f||values[6]<.1f||values[7]<.1f||
            values[8]<.1f||values[9]<.1f||values[10]<.1f||values[11]<.1f||
            values[16]<1||values[16]>6||values[17]<1||values[18]<.1f||
            values[19]<.05f||values[21]<.05f)return false;
        EyeWarning=values[0];EyeOpen=values[1];EyeDamage=(int)values[2];LegacyTricksterDamage=(int)values[3];
        ChargeDamage=(int)values[4];TrailDamage=(int)values[5];
        ChargeWarning=values[6];TrailDelay=values[7];TrailHalfWidth=values[8];
        WaveWarning=values[9];WaveSpeed=values[10];WaveHalfWidth=values[11];WaveDamage=(int)values[12];
        SlamDamage=(int)values[13];LightDamage=(int)values[14];EchoDamage=(int)values[15];
        HouseStrength=(int)values[16];HouseRadius=values[17];HouseWarning=values[18];
        HouseTolerance=values[19];HouseDamage=(int)values[20];HouseStepDelay=values[21];
        return true;
    }
    internal static int SkullLimit(bool equippedHead)=>equippedHead?3:2;
    internal static int HandLimit(bool equippedHead)=>equippedHead?2:1;
    internal static bool EyeClosed(float age)=>age>=0&&age<EyeWarning;
    /// <summary>
    /// Distance this step is 13 m/s times the step, capped by the time left in the 1.5 s charge.
    /// For example, with warning 1, age 2.4 and a 0.2 s step, 0.1 s is left, which gives 1.3 m.
    /// </summary>
    internal static float ChargeDistance(double age,float stepSeconds)=>age<ChargeWarning?0f:13f*(float)Math.Max(0,Math.Min(Math.Max(0,stepSeconds),ChargeWarning+1.5-age));
    internal static bool ChargeFinished(double age)=>age>=ChargeWarning+1.5;
    internal static int ObjectId(bool multiplayer,int networkId,int localId)=>multiplayer?Math.Max(0,networkId):localId;
    internal static bool ShouldLeaveEcho(bool departure,bool host,bool alive)=>departure&&host&&alive;
    /// <summary>
    /// The band between from and to is given 0.4 of slack at each end. A band with zero or negative
    /// length never matches.
    /// </summary>
    internal static bool WaveContact(float along,float side,float vertical,float from,float to)=>to>from&&along>=from-.4f&&along<=to+.4f&&Math.Abs(side)<=WaveHalfWidth&&Math.Abs(vertical)<=1.3f;
    internal static float CarryHeight(float age,float lift)
    {
        float Clamp(float value)=>Math.Max(0f,Math.Min(1f,value));
        // Rises linearly to lift over 1.2 s, then falls to zero over 0.55 s. With lift 2, age 0.6
        // gives 1, and age 1.475 also gives 1.
        return Math.Max(0f,lift)*(age<1.2f?Clamp(age/1.2f):1f-Clamp((age-1.2f)/.55f));
    }
    /// <summary>
    /// The serial must be strictly newer than the last one received, so repeated or older events
    /// are rejected.
    /// </summary>
    internal static bool ValidEvent(int serial,int received,int points,int ids)=>serial>received&&points>=0&&points<=256&&ids>=0&&ids<=128;
}

internal static class ChatterjawRules
{
    internal const float Cooldown=6,Warning=1.5f,Range=8.5f,HalfAngle=65;
    internal const int Damage=75;
    /// <summary>
    /// cos(65°) is about 0.42, so the facing dot must reach that value. Crouched stances never
    /// count.
    /// </summary>
    internal static bool Contact(float distance,float facingDot,float vertical,bool lowStance)=>
        !lowStance&&distance>=.25f&&distance<=Range&&facingDot>=Mathf.Cos(HalfAngle*Mathf.Deg2Rad)&&Math.Abs(vertical)<=2.2f;
}

internal sealed class ReworkHitGate
{
    readonly Dictionary<int,double> _next=new();
    /// <summary>
    /// The first Take for a player succeeds. After that, calls fail until now reaches now+cooldown.
    /// A negative cooldown is treated as 0, and an infinite one blocks until Clear.
    /// </summary>
    internal bool Take(int player,double now,double cooldown=double.PositiveInfinity)
    {
        if(_next.TryGetValue(player,out double next)&&now<next)return false;
        _next[player]=now+Math.Max(0,cooldown);
        return true;
    }
    internal void Clear()=>_next.Clear();
}
internal sealed class ReworkSequence
{
    int _last;
    internal int Next(){return ++_last;}
    internal void Observe(int id)=>_last=Math.Max(_last,id);
}
internal sealed class ReworkWindup
{
    double _due;
    internal bool Pending{get;private set;}
    internal void Begin(double time,double duration){_due=time+duration;Pending=true;}
    internal bool Ready(double time)=>Pending&&time>=_due;
    internal bool Resolve(){bool pending=Pending;Pending=false;return pending;}
}
internal sealed class ReworkDurability
{
    readonly ReworkHitGate _hits=new();
    internal int Remaining{get;private set;}
    /// <summary>
    /// Health below 1 is raised to 1, so a new object is never already broken.
    /// </summary>
    internal ReworkDurability(int health){Remaining=Math.Max(1,health);}
    internal bool Hit(bool host,int source,int damage,double now,double cooldown)
    {
        // Only the host applies damage. Positive damage counts once per source per cooldown, and
        // Remaining stops at 0.
        if(!host||Remaining<=0||damage<=0||!_hits.Take(source,now,cooldown))return false;
        Remaining=Math.Max(0,Remaining-damage);return true;
    }
}
internal sealed class ReworkRevival
{
    internal bool Used{get;private set;}
    internal bool Pending{get;private set;}
    /// <summary>
    /// Begin succeeds once per life and marks the revival as pending. NewLife makes it available
    /// again.
    /// </summary>
    internal bool Begin(){if(Used)return false;return Used=Pending=true;}
    internal void Resolve(){Pending=false;}
    internal void NewLife(){Used=Pending=false;}
}

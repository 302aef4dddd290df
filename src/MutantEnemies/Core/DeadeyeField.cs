/*
 * Runs a networked shot-and-mine effect for one enemy. The host simulates ricocheting slugs, their
 * replay along the recorded bounce marks, proximity mines and a delayed death shot. Every state
 * change is sent through Emit as a numbered event, and every peer, the host included, applies it
 * through FieldEventRPC, ValidPacket and Receive. Clients only extrapolate visuals in Update,
 * while host physics runs in FixedUpdate, and players who join late are sent snapshots. Work is
 * wrapped in Guard, which halts the field on any exception; the host destroys the field once it
 * has been empty for 5 seconds, after 180 seconds, or outside a level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;
using Random = UnityEngine.Random;

namespace Lorrato.MutantEnemies.Core;

public sealed class DeadeyeField : MonoBehaviourPunCallbacks, IPunInstantiateMagicCallback
{
    /// <summary>
    /// Event kinds carried in the kind argument of FieldEventRPC; ValidPacket fixes the exact array
    /// shapes for each one. DeathWarningEvent's value, 10, also serves below as the cap on marks
    /// per volley.
    /// </summary>
    internal const int LaunchEvent = 1;
    internal const int BounceEvent = 2;
    internal const int ReplayEvent = 3;
    internal const int HitEvent = 4;
    internal const int MineEvent = 5;
    internal const int MineTripEvent = 6;
    internal const int EchoEvent = 7;
    internal const int RestEvent = 8;
    internal const int SnapshotEvent = 9;
    internal const int DeathWarningEvent = 10;
    internal const int RemoveMineEvent = 11;

    /// <summary>
    /// Every enabled field registers here, so PlantMine can enforce a cap of 24 mines summed across
    /// all fields.
    /// </summary>
    private static readonly HashSet<DeadeyeField> Fields = [];
    /// <summary>
    /// Volleys keyed by shot id. Phase 0 is flight, 1 is replay and 2 is rest.
    /// </summary>
    private readonly Dictionary<int,DeadeyeVolley> _volleys = [];
    private readonly Dictionary<int,DeadeyeMine> _mines = [];
    /// <summary>
    /// Per-target cooldown end times used by MovingEchoes, so a moving target makes at most one
    /// echo every 1.2 seconds.
    /// </summary>
    private readonly Dictionary<int,double> _noiseAt = [];
    /// <summary>
    /// Keys of (volley id, phase, player id) that this peer has already applied damage for, so
    /// repeated hit events hurt at most once per volley phase.
    /// </summary>
    private readonly HashSet<(int,int,int)> _damaged = [];
    /// <summary>
    /// Shared buffer for SphereCastNonAlloc. A cast that fills all 96 slots is treated by Cast as
    /// blocked.
    /// </summary>
    private readonly RaycastHit[] _hits = new RaycastHit[96];
    /// <summary>
    /// _serial is the last serial this host sent and _received is the last one applied. Events must
    /// arrive with strictly increasing serials.
    /// </summary>
    private int _serial;
    private int _received;
    private int _nextShot;
    private int _nextMine;
    private int _owner;
    private int _damage;
    private int _enemyIndex;
    private bool _bound;
    private bool _faulted;
    private bool _deathSpent;
    /// <summary>
    /// Time stamps from World.Now. _emptyAt is refreshed while anything is active and drives the
    /// 5-second idle teardown.
    /// </summary>
    private double _born;
    private double _emptyAt;
    /// <summary>
    /// _deathAt is the moment the death shot fires, and zero means none is pending. _deathWarnAt is
    /// 0.6 seconds earlier, and _gunUntil is 0.4 seconds later, when the gun model and warning
    /// round are removed.
    /// </summary>
    private double _deathAt;
    private double _deathWarnAt;
    private double _gunUntil;
    private Vector3 _deathOrigin;
    private Vector3 _deathDirection;
    private Transform? _ownerRoot;
    private Transform? _gun;
    private Transform? _warningRound;
    private Material? _lineMaterial;

    /// <summary>
    /// A destroyed MonoBehaviour compares equal to null in Unity, so this drops fields that were
    /// destroyed without being disabled.
    /// </summary>
    internal static void Prune() => Fields.RemoveWhere(static f => f == null);
    internal string? FaultReason { get; private set; }
    internal IReadOnlyDictionary<int,DeadeyeVolley> Volleys => _volleys;
    internal IReadOnlyDictionary<int,DeadeyeMine> Mines => _mines;
    internal bool DeathPending => _deathAt > 0;
    internal bool IsHost => World.Host;

    private void Awake() => _born = _emptyAt = World.Now;

    public override void OnEnable()
    {
        base.OnEnable();
        _ = Fields.Add(this);
    }

    public override void OnDisable()
    {
        _ = Fields.Remove(this);
        base.OnDisable();
    }

    public void OnPhotonInstantiate(PhotonMessageInfo info)
    {
        // Binds only when the instantiation data is exactly four entries whose leading tag
        // matches; any other payload leaves the field unbound, and it then ignores all events and
        // updates.
        if (photonView.InstantiationData is [string type,int owner,int damage,int enemy] &&
            type=="deadeye2") Bind(owner,damage,enemy,null);
    }

    internal void Bind(int owner,int damage,int enemy,Transform? root)
    {
        _owner=owner;
        // Damage is kept between 1 and 100000 before it is passed to Hurt.
        _damage=Mathf.Clamp(damage,1,100000);
        _enemyIndex=enemy;
        _ownerRoot=root;
        // With no root given, the owner's EnemyParent is looked up from its photon view. This root
        // is what DeadeyePhysics.Ignore uses to keep shots and mines from reacting to the owning
        // enemy.
        if (_ownerRoot==null && owner!=0) _ownerRoot=PhotonView.Find(owner)?.GetComponentInParent<EnemyParent>()?.transform;
        _bound=true;
    }

    /// <summary>
    /// Created lazily and shared by every trail and replay line. OnDestroy destroys it because the
    /// field owns it.
    /// </summary>
    private Material LineMaterial => _lineMaterial!=null ? _lineMaterial :
        _lineMaterial=NativeTellStyle.NewMaterial();

    private void Guard(string where,Action action)
    {
        // Once faulted, all guarded work is skipped permanently. The fault reason keeps the stage
        // name and the full exception text.
        if (_faulted) return;
        try { action(); }
        catch (Exception error)
        {
            _faulted=true;
            FaultReason=where+": "+error;
            Log.Error("Deadeye field stopped: "+FaultReason);
            DisposeVisuals();
            // Only the host may destroy the field. Clients just clear their visuals and wait for
            // the networked destroy.
            if (World.Host) DestroyField();
        }
    }

    private void Emit(int kind,Vector3[]? points=null,int[]? ids=null,
        float[]? values=null,Photon.Realtime.Player? receiver=null)
    {
        // Only the host originates events. Without a receiver the event goes to all peers, the
        // host included; with one, it goes only to that player, which OnPlayerEnteredRoom uses for
        // catch-up. Single-player calls the handler directly.
        if (!World.Host || _faulted) return;
        points??=[];
        ids??=[];
        values??=[];
        // The serial is advanced past anything already applied. For example, with _serial 4 and
        // _received 6, the next event gets 7, so it is never rejected as stale.
        int serial=_serial=Math.Max(_serial,_received)+1;
        if (SemiFunc.IsMultiplayer())
        {
            if (receiver==null) photonView.RPC(nameof(FieldEventRPC),RpcTarget.All,
                serial,kind,points,ids,values,World.Now);
            else photonView.RPC(nameof(FieldEventRPC),receiver,
                serial,kind,points,ids,values,World.Now);
        }
        else FieldEventRPC(serial,kind,points,ids,values,World.Now);
    }

    [PunRPC]
    public void FieldEventRPC(int serial,int kind,Vector3[] points,
        int[] ids,float[] values,double stamp,PhotonMessageInfo info = default)
    {
        // Only events from the master client are accepted. The next checks cap array sizes at 64
        // points, 32 ids and 16 values, and reject stamps more than 1 second in the future.
        if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(info)) return;
        if (!_bound || _faulted || serial<=_received || points==null ||
            ids==null || values==null || points.Length>64 || ids.Length>32 ||
            values.Length>16 || double.IsNaN(stamp) || double.IsInfinity(stamp) ||
            stamp>World.Now+1.0) return;
        foreach (var point in points) if (!World.Finite(point)) return;
        foreach (float value in values) if (!World.Finite(value)) return;
        if (!ValidPacket(kind,points,ids,values,stamp)) return;
        // The serial is recorded before Receive runs, so a packet that then fails inside Guard is
        // not applied a second time.
        _received=serial;
        Guard("event "+kind,()=> Receive(kind,points,ids,values,stamp));
    }

    /// <summary>
    /// Direction vectors count as unit length when their squared magnitude lies between 0.8 and
    /// 1.2, which allows for float error after transfer.
    /// </summary>
    private static bool Unit(Vector3 v) => v.sqrMagnitude is >= 0.8f and <= 1.2f;

    private bool ValidPacket(int kind,Vector3[] p,int[] ids,float[] v,double stamp)
    {
        double age=World.Now-stamp;
        // Packets must be at most 2 seconds old, with up to 0.25 seconds of clock skew allowed the
        // other way.
        if (age<-.25 || age>2) return false;
        switch (kind)
        {
            case LaunchEvent:
                return p.Length==2 && ids.Length==2 && ids[0]>0 &&
                    ids[1] is 0 or 1 && v.Length==0 && Unit(p[1]);
            case BounceEvent:
                // A bounce carries [point, normal, reflected direction, local point, local normal]
                // and [shot, mark index, target]. The local normal is checked only when the target
                // is not zero.
                return p.Length==5 && ids.Length==3 && ids[1]>=0 &&
                    ids[1]<DeathWarningEvent && v.Length==0 &&
                    Unit(p[1]) && Unit(p[2]) &&
                    (ids[2]==0 || Unit(p[4]));
            case ReplayEvent:
            case MineTripEvent:
            case RestEvent:
            case RemoveMineEvent:
                return p.Length==0 && ids.Length==1 && ids[0]>0 && v.Length==0;
            case HitEvent:
                return p.Length==1 && ids.Length==3 && ids[0]>0 &&
                    ids[1] is 0 or 1 && v.Length==0;
            case MineEvent:
                // A mine carries [remaining life, age, time since trip or -1]. Its remaining life
                // must exceed the packet age, so it is still alive on arrival, and the trip time
                // is bounded by the 1.4-second tripped lifetime.
                return p.Length==2 && ids.Length==1 && ids[0]>0 &&
                    v.Length==3 && Unit(p[1]) && p[1].y>=.65f &&
                    v[0]>Math.Max(0,age) && v[0]<=60 && v[1]>=0 &&
                    v[1]<=60 && v[2]>=-1 && v[2]<=1.4f;
            case EchoEvent:
                return p.Length==1 && ids.Length==0 && v.Length==0;
            case DeathWarningEvent:
                return p.Length==2 && ids.Length==0 && v.Length==1 &&
                    Unit(p[1]) && v[0]>Math.Max(0,age) && v[0]<=.6f;
            case SnapshotEvent:
                // A snapshot carries ids [shot, phase, n, n targets], points [position, direction,
                // then point, normal, local and local normal for each mark] and values [age since
                // born, phase elapsed, time left, replay distance]. For two marks that is 5 ids
                // and 10 points. The age tests reject volleys that the host would already have
                // moved on: flight past 20 seconds, replay past 30, or rest past expiry.
                if (ids.Length<3 || ids[0]<=0 || ids[1]<0 || ids[1]>2 ||
                    ids[2]<0 || ids[2]>DeathWarningEvent ||
                    ids.Length!=3+ids[2] || p.Length!=2+ids[2]*4 || v.Length!=4 ||
                    !Unit(p[1]) || v[0]<0 || v[0]>70 || v[1]<0 || v[1]>40 ||
                    v[2]<0 || v[2]>12 || v[3]<0 || v[3]>10000 ||
                    (ids[1]==0 && v[0]+age>=20) || (ids[1]==1 && v[1]+age>=30) ||
                    (ids[1]==2 && v[2]<=age)) return false;
                for (int i=0;i<ids[2];i++)
                    if (!Unit(p[3+4*i]) || (ids[3+i]!=0 && !Unit(p[5+4*i])))
                        return false;
                return true;
            default:
                return false;
        }
    }

    internal bool Launch(Vector3 origin,Vector3 direction,bool death=false)
    {
        // At most 12 volleys may exist and at most 4 may be unrested; the direction must not be
        // near zero. The second id flags the death shot.
        if (!World.Host || !_bound || _faulted || _volleys.Count>=12 ||
            _volleys.Values.Count(v=>v.Phase!=2)>=4 ||
            !World.Finite(origin) || !World.Finite(direction) ||
            direction.sqrMagnitude<.5f) return false;
        Emit(LaunchEvent,[origin,direction.normalized],
            [++_nextShot,death ? 1 : 0]);
        return true;
    }

    internal void QueueDeathShot(Vector3 origin,Vector3 direction)
    {
        // The warning always gives 0.6 seconds of lead time. _deathSpent is set only when the
        // event is applied, and Receive ignores any warning after the first.
        if (!World.Host || _deathSpent || direction.sqrMagnitude<.01f) return;
        Emit(DeathWarningEvent,[origin,direction.normalized],null,[.6f]);
    }

    internal bool PlantMine(Vector3 point,Vector3 normal)
    {
        // A mine needs a surface whose normal has y of at least 0.65. Mines may be no closer than
        // 2.5 units (6.25 squared), with 8 per field and 24 across all fields. A new mine gets 60
        // seconds of life, age 0, and is untripped.
        if (!World.Host || _mines.Count>=8 || Fields.Sum(f=>f._mines.Count)>=24 ||
            normal.y<.65f || _mines.Values.Any(m=>(m.Point-point).sqrMagnitude<6.25f))
            return false;
        Emit(MineEvent,[point,normal],[++_nextMine],[60,0,-1]);
        return true;
    }

    private DeadeyeVolley MakeVolley(
        int id,Vector3 origin,Vector3 direction,double stamp)
    {
        // The slug and its trail share the volley root. The replay line gets its own object under
        // the field, so hiding the slug does not hide the line.
        var root=new GameObject("Deadeye travelling slug "+id);
        root.transform.SetParent(transform,false);
        DeadeyeArt.Glow(DeadeyeArt.Piece("Bullet",root.transform),.45f);
        var trail=root.AddComponent<TrailRenderer>();
        trail.time=.13f;
        trail.minVertexDistance=.025f;
        trail.startWidth=.045f;
        trail.endWidth=.005f;
        trail.sharedMaterial=LineMaterial;
        trail.startColor=new Color(1,.65f,.18f);
        trail.endColor=new Color(1,.3f,.05f,0);
        trail.shadowCastingMode=ShadowCastingMode.Off;

        var lineRoot=new GameObject("Deadeye contact replay tell");
        lineRoot.transform.SetParent(transform,false);
        var line=lineRoot.AddComponent<LineRenderer>();
        line.useWorldSpace=true;
        line.sharedMaterial=LineMaterial;
        line.widthMultiplier=.0375f;
        line.startColor=line.endColor=new Color(1,.48f,.12f,.85f);
        line.shadowCastingMode=ShadowCastingMode.Off;
        line.positionCount=0;
        var result=new DeadeyeVolley(id,root,line,origin,direction,stamp);
        _volleys.Add(id,result);
        return result;
    }

    private void AddMark(DeadeyeVolley volley,int index,DeadeyeAnchor anchor)
    {
        // Marks must be added in order and capped at 10. A duplicate or out-of-order index is
        // dropped, so mark indices always match list positions.
        if (index!=volley.Marks.Count || index>=DeathWarningEvent) return;
        var root=new GameObject("Deadeye lodged echo pin "+index).transform;
        root.SetParent(transform,false);
        DeadeyeArt.Piece("Mark",root);
        var core=DeadeyeArt.Piece("MarkCore",root);
        core.localPosition=Vector3.forward*.024f;
        DeadeyeArt.Glow(core,.65f);
        volley.Marks.Add(new DeadeyeMark(anchor,root));
    }

    private void Receive(int kind,Vector3[] p,int[] ids,float[] v,double stamp)
    {
        // Age is this peer's time since the host stamped the event. Several branches refuse to
        // apply effects that are 2 seconds old or more.
        float age=(float)(World.Now-stamp);
        if (kind==LaunchEvent && !_volleys.ContainsKey(ids[0]) && _volleys.Count<12)
        {
            // This is a tighter unit-length check than ValidPacket's, between 0.9 and 1.1 squared.
            if (p[1].sqrMagnitude<.9f || p[1].sqrMagnitude>1.1f) return;
            MakeVolley(ids[0],p[0],p[1],stamp).VisualAt=stamp;
            _nextShot=Math.Max(_nextShot,ids[0]);
            // The death shot consumes the pending warning: it clears _deathAt, plays the shot
            // sound and removes the glowing warning round. The gun model stays until _gunUntil.
            if (ids[1]==1)
            {
                _deathAt=0;
                _deathSpent=true;
                PlayShot(p[0]);
                if (_warningRound!=null)
                {
                    Destroy(_warningRound.gameObject);
                    _warningRound=null;
                }
            }
        }
        else if (kind==BounceEvent && ids.Length==3 && p.Length==5 &&
            _volleys.TryGetValue(ids[0],out var bounced) && bounced.Phase==0 && age<2)
        {
            // A bounce applies only when it is the next mark in order. The slug restarts 0.067 off
            // the surface, a little more than the 0.055 cast radius, so the next cast does not
            // begin touching that wall.
            if (ids[1]!=bounced.Marks.Count) return;
            AddMark(bounced,ids[1],new DeadeyeAnchor(p[0],p[1],ids[2],p[3],p[4]));
            bounced.Position=p[0]+p[1]*.067f;
            bounced.Direction=p[2].normalized;
            bounced.VisualAt=stamp;
            PlayHit(p[0]);
        }
        else if (kind==ReplayEvent && ids.Length==1 &&
            _volleys.TryGetValue(ids[0],out var replay) && replay.Phase==0)
        {
            // Replay starts from the first mark, with the slug hidden. On the host, Replay starts
            // moving it 0.8 seconds after PhaseAt; clients use VisualAt, set here to the same
            // moment, to place it.
            replay.Phase=1;
            replay.PhaseAt=stamp;
            replay.PulseIndex=1;
            replay.PulseDistance=0;
            replay.VisualAt=stamp+.8f;
            replay.VisualReplayDistance=0;
            replay.Position=replay.Marks.Count>0 ? replay.Marks[0].Anchor.FlightPoint :
                replay.Position;
            replay.Bullet.SetActive(false);
        }
        else if (kind==RestEvent && ids.Length==1 && _volleys.TryGetValue(ids[0],out var rest))
        {
            rest.Phase=2;
            rest.PhaseAt=stamp;
            // A resting volley keeps its marks for 12 seconds before Update disposes of it.
            rest.Expires=stamp+12;
            rest.Bullet.SetActive(false);
            rest.Line.positionCount=0;
        }
        else if (kind==HitEvent && ids.Length==3 && ids[1] is >=0 and <=1 &&
            p.Length==1 && age<2 && _volleys.ContainsKey(ids[0]))
        {
            // Each peer hurts only its own local player, and only once per (volley, phase,
            // player). Duplicate or replayed hit events therefore do nothing.
            var player=World.Player(ids[2]);
            if (!World.Alive(player) || !World.IsLocal(player) ||
                !_damaged.Add((ids[0],ids[1],ids[2]))) return;
            player.playerHealth.Hurt(_damage,true,_enemyIndex);
        }
        else if (kind==MineEvent && ids.Length==1 && ids[0]>0 && p.Length==2 &&
            v.Length==3 && v[0]>age && v[0]<=60 && v[1]>=0 && v[1]<=60 &&
            p[1].y>=.65f)
        {
            if (_mines.ContainsKey(ids[0]) || _mines.Count>=8) return;
            var root=new GameObject("Deadeye acoustic mine "+ids[0]);
            root.transform.SetParent(transform,false);
            // The mine is lifted 0.005 off the surface and turned so its up axis follows the
            // surface normal. Its trigger box and kinematic body let DeadeyeMineSensor report
            // contacts back through ContactMine.
            root.transform.SetPositionAndRotation(
                p[0]+p[1]*.005f,Quaternion.FromToRotation(Vector3.up,p[1]));
            var model=DeadeyeArt.Mine(root.transform);
            var box=root.AddComponent<BoxCollider>();
            box.isTrigger=true;
            box.center=new Vector3(0,.15f,0);
            box.size=new Vector3(.43f,.30f,.37f);
            var body=root.AddComponent<Rigidbody>();
            body.isKinematic=true;
            body.useGravity=false;
            body.collisionDetectionMode=CollisionDetectionMode.ContinuousSpeculative;
            var sensor=root.AddComponent<DeadeyeMineSensor>();
            sensor.Field=this;
            sensor.Id=ids[0];
            var mine=new DeadeyeMine(
                ids[0],root,model,p[0],p[1],stamp-v[1],stamp+v[0]);
            if (v[2]>=0) mine.TriggeredAt=stamp-v[2];
            _mines.Add(ids[0],mine);
            _nextMine=Math.Max(_nextMine,ids[0]);
        }
        else if (kind==MineTripEvent && ids.Length==1 &&
            _mines.TryGetValue(ids[0],out var trip) && trip.TriggeredAt<0)
        {
            // Tripping shortens the mine's life to 1.4 seconds and sounds the first alarm. Update
            // adds two more beeps.
            trip.TriggeredAt=stamp;
            trip.Expires=stamp+1.4;
            PlayAlarm(trip.Point);
        }
        else if (kind==RemoveMineEvent && ids.Length==1 &&
            _mines.TryGetValue(ids[0],out var spent))
        {
            Destroy(spent.Root);
            _mines.Remove(ids[0]);
        }
        else if (kind==EchoEvent && p.Length==1 && age<2) PlayHit(p[0]);
        else if (kind==DeathWarningEvent && !_deathSpent)
        {
            _deathSpent=true;
            _deathOrigin=p[0];
            _deathDirection=p[1].normalized;
            // With the usual 0.6-second lead, the gun appears at the stamp, settles over 0.6
            // seconds, fires, and is removed 0.4 seconds after firing. A late joiner can get a
            // shorter lead, so _deathWarnAt falls before its stamp and the gun starts partly
            // settled.
            _deathAt=stamp+v[0];
            _deathWarnAt=_deathAt-.6;
            _gunUntil=_deathAt+.4;
            _gun=DeadeyeArt.NativeGun(transform);
            _gun.SetPositionAndRotation(
                p[0],Quaternion.LookRotation(_deathDirection));
            _warningRound=DeadeyeArt.Piece("Bullet",transform);
            _warningRound.SetPositionAndRotation(
                p[0],Quaternion.LookRotation(_deathDirection));
            PlayHit(p[0]);
        }
        else if (kind==SnapshotEvent) ReceiveSnapshot(p,ids,v,stamp);
    }

    private void Update()
    {
        if (!_bound || _faulted) return;
        Guard("field update",()=>
        {
            foreach (var volley in _volleys.Values)
            {
                // Marks are repositioned every frame from their anchors, 0.003 off the surface, so
                // they stay on whatever target they lodged in.
                foreach (var mark in volley.Marks)
                    mark.Model.SetPositionAndRotation(
                        mark.Anchor.Point+mark.Anchor.Normal*.003f,
                        Quaternion.LookRotation(mark.Anchor.Normal));
                // Clients extrapolate flight at the same 20 units per second as the host and stop
                // just off the first surface they meet. The host's positions come only from
                // FixedUpdate and bounce events.
                if (!World.Host && volley.Phase==0)
                {
                    var next=volley.Position+volley.Direction*
                        20f*Time.deltaTime;
                    if (Cast(volley.Position,next,out var hit,false,volley,0))
                        next=hit.point+hit.normal*.067f;
                    volley.Position=next;
                }
                if (volley.Phase==1) DrawReplay(volley);
                volley.Bullet.transform.SetPositionAndRotation(volley.Position,
                    Quaternion.LookRotation(volley.Direction));
            }
            foreach (var mine in _mines.Values)
            {
                mine.Model.Pose(
                    (float)(World.Now-mine.Born),mine.TriggeredAt>=0);
                // After a trip, beeps play once 0.3 seconds and once 0.6 seconds have passed. With
                // the trip alarm, that makes three alarms in all.
                if (mine.TriggeredAt>=0 && mine.Beep<2 &&
                    World.Now-mine.TriggeredAt>(mine.Beep+1)*.3)
                {
                    mine.Beep++;
                    PlayAlarm(mine.Point);
                }
            }
            if (_gun!=null)
            {
                // The gun sinks by settle squared times 0.2, reaching 0.2 below the origin once
                // the 0.6-second wind-up is done. The fallback launch origin below uses that same
                // offset.
                float settle=Mathf.Clamp01((float)(World.Now-_deathWarnAt)/.6f);
                _gun.position=_deathOrigin-Vector3.up*(settle*settle*.2f);
                if (World.Now>=_gunUntil)
                {
                    Destroy(_gun.gameObject);
                    _gun=null;
                }
            }
            if (_warningRound!=null)
            {
                float charge=Mathf.Clamp01((float)(World.Now-_deathWarnAt)/.6f);
                if (_gun!=null) _warningRound.position=_gun.position;
                DeadeyeArt.Glow(_warningRound,.2f+charge*2.5f);
                if (World.Now>=_gunUntil)
                {
                    Destroy(_warningRound.gameObject);
                    _warningRound=null;
                }
            }
            foreach (var mine in _mines.Values.ToArray())
                if (World.Now>=mine.Expires)
                {
                    // The host removes mines through an event so every peer drops them together.
                    // Clients also drop expired mines themselves rather than wait.
                    if (World.Host) Emit(RemoveMineEvent,ids:[mine.Id]);
                    else
                    {
                        Destroy(mine.Root);
                        _ = _mines.Remove(mine.Id);
                    }
                }
            // Clients drop stalled volleys a little after the host's limits (22 seconds of flight
            // and 32 of replay against 20 and 30), in case the replay or rest event never arrives.
            foreach (var volley in _volleys.Values.ToArray())
                if ((volley.Phase==2 && World.Now>=volley.Expires) ||
                    (!World.Host && ((volley.Phase==0 && World.Now-volley.Born>22) ||
                    (volley.Phase==1 && World.Now-volley.PhaseAt>32))))
                {
                    volley.Dispose();
                    _ = _volleys.Remove(volley.Id);
                }
            if (!World.Host) return;
            // Firing the death shot bypasses QueueDeathShot and goes through Launch with the death
            // flag. Launch still refuses it if the volley limits are full.
            if (_deathAt>0 && World.Now>=_deathAt)
            {
                _deathAt=0;
                Launch(_gun!=null ? _gun.position :
                    _deathOrigin-Vector3.up*.2f,_deathDirection,true);
            }
            if (_volleys.Count>0 || _mines.Count>0 || _deathAt>0) _emptyAt=World.Now;
            if (World.Now-_emptyAt>5 || World.Now-_born>180 || !SemiFunc.RunIsLevel())
                DestroyField();
        });
    }

    private void FixedUpdate()
    {
        if (!World.Host || !_bound || _faulted) return;
        Guard("projectile physics",()=>
        {
            // A copy is iterated because Emit applies events on the host right away, and those can
            // add, remove or change volleys during the loop.
            foreach (var shot in _volleys.Values.ToArray())
                if (shot.Phase==0) Fly(shot,Time.fixedDeltaTime);
                else if (shot.Phase==1 && World.Now>=shot.PhaseAt+.8f)
                    Replay(shot,Time.fixedDeltaTime);
        });
    }

    private bool Cast(Vector3 from,Vector3 to,out RaycastHit solid,
        bool damage,DeadeyeVolley volley,int phase)
    {
        solid=default;
        var delta=to-from;
        float length=delta.magnitude;
        if (length<.00001f) return false;
        // The segment is swept with a sphere of radius 0.055. The first loop keeps the nearest
        // solid hit that is not a player, not the owner, and not closer than 0.003, so a slug
        // resting on a surface does not hit that same surface again.
        int count=Physics.SphereCastNonAlloc(from,
            .055f,delta/length,_hits,length,
            DeadeyePhysics.Mask,QueryTriggerInteraction.Ignore);
        float limit=length+.001f;
        bool impact=false;
        for (int i=0;i<count;i++)
        {
            var hit=_hits[i];
            if (hit.distance>=limit || DeadeyePhysics.Ignore(
                hit.collider,_ownerRoot) || hit.distance<.003f ||
                DeadeyePhysics.Player(hit.collider)!=null)
                continue;
            limit=hit.distance;
            solid=hit;
            impact=true;
        }
        // Players count only if they lie no farther than the solid hit, so walls shield them. Each
        // player is reported at most once per volley phase, through the FlightHits or ReplayHits
        // sets.
        if (damage)
            for (int i=0;i<count;i++)
            {
                var hit=_hits[i];
                if (hit.collider==null || hit.distance>limit ||
                    DeadeyePhysics.Ignore(hit.collider,_ownerRoot)) continue;
                var player=DeadeyePhysics.Player(hit.collider);
                if (!World.Alive(player)) continue;
                int id=World.Id(player);
                var set=phase==0 ? volley.FlightHits : volley.ReplayHits;
                if (set.Add(id)) Emit(HitEvent,[hit.point],[volley.Id,phase,id]);
            }
        // A full hit buffer also counts as blocked. In that case solid stays default with a null
        // collider, and Fly ends the flight.
        return impact || count>=_hits.Length;
    }

    private void Fly(DeadeyeVolley shot,float delta)
    {
        // A slug flies for at most 20 seconds before switching to replay.
        if (World.Now-shot.Born>=20)
        {
            Emit(ReplayEvent,ids:[shot.Id]);
            return;
        }
        float step=20f*delta;
        // Each physics step covers 20 units per second of travel and up to 4 bounces. Applying the
        // bounce event locally updates the position, direction and mark count, so the next pass
        // continues from the new wall. Each bounce uses up at least 0.015 of the step so the loop
        // always makes progress.
        for (int bounce=0;bounce<4 && step>.0001f && shot.Phase==0;bounce++)
        {
            var next=shot.Position+shot.Direction*step;
            if (!Cast(shot.Position,next,out var hit,true,shot,0))
            {
                shot.Position=next;
                return;
            }
            if (hit.collider==null)
            {
                Emit(ReplayEvent,ids:[shot.Id]);
                return;
            }
            var anchor=DeadeyeAnchor.Hit(hit);
            var reflected=Vector3.Reflect(shot.Direction,hit.normal).normalized;
            Emit(BounceEvent,[hit.point,hit.normal,reflected,anchor.Local,
                anchor.LocalNormal],[shot.Id,shot.Marks.Count,anchor.Target]);
            step-=Mathf.Max(.015f,hit.distance);
            // Reaching 10 marks ends the flight at once.
            if (shot.Marks.Count>=DeathWarningEvent)
            {
                Emit(ReplayEvent,ids:[shot.Id]);
                return;
            }
        }
    }

    private void Replay(DeadeyeVolley shot,float delta)
    {
        // Replay needs at least two marks and ends after 30 seconds. Otherwise the slug travels
        // each mark-to-mark segment in order at 20 units per second.
        if (shot.Marks.Count<2 || shot.PulseIndex>=shot.Marks.Count ||
            World.Now-shot.PhaseAt>30)
        {
            Emit(RestEvent,ids:[shot.Id]);
            return;
        }
        float step=20f*delta;
        for (int bounce=0;bounce<4 && step>.0001f && shot.PulseIndex<shot.Marks.Count;bounce++)
        {
            var start=shot.Marks[shot.PulseIndex-1].Anchor.FlightPoint;
            var end=shot.Marks[shot.PulseIndex].Anchor.FlightPoint;
            float total=Vector3.Distance(start,end);
            // Segments shorter than 0.02 are skipped, which also avoids dividing by a near-zero
            // total.
            if (total<.02f)
            {
                shot.PulseIndex++;
                shot.PulseDistance=0;
                continue;
            }
            var from=shot.PulseDistance==0 ? start : shot.Position;
            float travel=Mathf.Min(step,Mathf.Max(0,total-shot.PulseDistance));
            shot.PulseDistance+=travel;
            var next=Vector3.Lerp(start,end,Mathf.Clamp01(shot.PulseDistance/total));
            bool hadContact=Cast(from,next,out var hit,true,shot,1);
            // Only contact more than 0.18 from the segment's end point counts as blocked, so the
            // surface the mark itself sits on does not stop the pulse. Blocked contact sends the
            // volley to rest.
            bool replayContact=hadContact && hit.collider!=null && Vector3.Distance(hit.point,end)>.18f;
            if (replayContact)
            {
                shot.Position=hit.point;
                Emit(RestEvent,ids:[shot.Id]);
                return;
            }
            shot.Position=next;
            shot.Direction=(end-start).normalized;
            shot.Bullet.SetActive(true);
            step-=travel;
            if (shot.PulseDistance>=total-.001f)
            {
                shot.PulseIndex++;
                shot.PulseDistance=0;
            }
        }
        if (shot.PulseIndex>=shot.Marks.Count) Emit(RestEvent,ids:[shot.Id]);
    }

    private void DrawReplay(DeadeyeVolley shot)
    {
        if (shot.Marks.Count<2) return;
        // The line is rebuilt at most every 0.1 seconds, because each rebuild sweeps every
        // segment. It is cut off at the first blocked segment, as Replay would be.
        if (World.Now>=shot.DrawAt)
        {
            shot.DrawAt=World.Now+.1;
            var points=new List<Vector3>{shot.Marks[0].Anchor.FlightPoint};
            for (int i=1;i<shot.Marks.Count;i++)
            {
                var from=points[^1];
                var to=shot.Marks[i].Anchor.FlightPoint;
                bool hadContact=Cast(from,to,out var hit,false,shot,1);
                bool contact=hadContact && hit.collider!=null && Vector3.Distance(hit.point,to)>.18f;
                if (contact)
                {
                    points.Add(hit.point);
                    break;
                }
                points.Add(to);
            }
            shot.Line.positionCount=points.Count;
            shot.Line.SetPositions(points.ToArray());
        }
        float age=(float)(World.Now-shot.PhaseAt);
        // For the first 0.8 seconds the width pulses as a warning. For example, at age 0.13 the
        // sine term is close to 1, giving about 0.075; afterwards it stays at 0.0525.
        shot.Line.widthMultiplier=age<.8f ?
            .0375f+Mathf.Abs(Mathf.Sin(age*12))*.0375f : .0525f;
        if (!World.Host && age>=.8f)
        {
            // Clients place the slug by total distance: the snapshot's starting distance plus 20
            // units per second since VisualAt. For example, 0.5 seconds after VisualAt with a
            // starting distance of 0, it is 10 units along the chain of marks.
            float travelled=shot.VisualReplayDistance+(float)Math.Max(
                0,World.Now-shot.VisualAt)*20f;
            for (int i=1;i<shot.Marks.Count;i++)
            {
                var a=shot.Marks[i-1].Anchor.FlightPoint;
                var b=shot.Marks[i].Anchor.FlightPoint;
                float length=Vector3.Distance(a,b);
                if (travelled<=length)
                {
                    var at=Vector3.Lerp(a,b,length>0 ? travelled/length : 1);
                    bool contactAvailable=Cast(a,at,out var hit,false,shot,1);
                    bool contact=contactAvailable && hit.collider!=null &&
                        Vector3.Distance(hit.point,b)>.18f;
                    if (contact) at=hit.point;
                    shot.Position=at;
                    if (length>.0001f) shot.Direction=(b-a).normalized;
                    shot.PulseIndex=i;
                    shot.PulseDistance=travelled;
                    shot.Bullet.SetActive(true);
                    return;
                }
                travelled-=length;
            }
        }
    }

    internal void ContactMine(int id,Collider collider)
    {
        // A mine arms 0.8 seconds after it is born and trips only once. Only a living player, a
        // grabbable object or an enemy body can set it off, and the owner never can.
        if (!World.Host || _faulted || !_mines.TryGetValue(id,out var mine) ||
            mine.TriggeredAt>=0 || World.Now-mine.Born<.8 ||
            DeadeyePhysics.Ignore(collider,_ownerRoot)) return;
        var player=DeadeyePhysics.Player(collider);
        var item=collider.GetComponentInParent<PhysGrabObject>();
        var enemy=collider.GetComponentInParent<EnemyRigidbody>();
        if (!World.Alive(player) && item==null && enemy==null) return;
        Guard("mine contact",()=>
        {
            Emit(MineTripEvent,ids:[id]);
            NativeNoise(mine.Point,20);
        });
    }

    private void MovingEchoes()
    {
        foreach (var volley in _volleys.Values)
            foreach (var mark in volley.Marks)
            {
                var point=mark.Anchor.Point;
                // An echo is raised when a mark's anchor point moves more than 0.1 units between
                // calls. Marks with no target, or whose target is still cooling down, are skipped.
                bool moving=(point-mark.Previous).sqrMagnitude>.01f;
                mark.Previous=point;
                int target=mark.Anchor.Target;
                if (!moving || target==0 ||
                    (_noiseAt.TryGetValue(target,out double until) &&
                    World.Now<until)) continue;
                _noiseAt[target]=World.Now+1.2;
                Emit(EchoEvent,[point]);
                NativeNoise(point,10);
            }
    }

    private static void NativeNoise(Vector3 point,float range)
    {
        // Enemy investigation noise is raised only on the host, and only when an enemy director
        // exists.
        if (World.Host && EnemyDirector.instance!=null)
            SemiFunc.EnemyInvestigate(point,range);
    }

    private static void PlayHit(Vector3 point)
    {
        var source=NativeSounds.Variant("deadeye.hardware.hit",
            static ()=>NativeSounds.EnemyPart<EnemyHunter>()?.soundHit,.8f,.8f);
        NativeSounds.Play(source,point,1);
    }

    private static void PlayAlarm(Vector3 point)
    {
        var source=NativeSounds.Variant("deadeye.mine.alarm",
            static ()=>NativeSounds.ItemPart<ItemMine>()?.soundTriggereringBeep,
            .72f,1.4f);
        NativeSounds.Play(source,point,1);
    }

    private static void PlayShot(Vector3 point)
    {
        var source=NativeSounds.Variant("deadeye.death.shot",
            static ()=>NativeSounds.EnemyPart<EnemyHunter>()?.soundShoot,1,1);
        NativeSounds.Play(source,point,1);
    }

    public override void OnPlayerEnteredRoom(Photon.Realtime.Player player)
    {
        if (!World.Host || !_bound) return;
        foreach (var volley in _volleys.Values)
        {
            // Each volley is sent to the new player in the snapshot layout that ValidPacket
            // checks. Timings are sent relative to now, so the receiver rebuilds them against its
            // own stamp.
            var points=new List<Vector3>{volley.Position,volley.Direction};
            var ids=new List<int>{volley.Id,volley.Phase,volley.Marks.Count};
            foreach (var mark in volley.Marks)
            {
                points.Add(mark.Anchor.Point);
                points.Add(mark.Anchor.Normal);
                points.Add(mark.Anchor.Local);
                points.Add(mark.Anchor.LocalNormal);
                ids.Add(mark.Anchor.Target);
            }
            float elapsed=volley.Phase==0 ? 0 : (float)(World.Now-volley.PhaseAt);
            // The replay distance is the length of every finished segment plus progress along the
            // current one. For example, with PulseIndex 3, segments of 4 and 5, and PulseDistance
            // 2, it is 11.
            float replayDistance=volley.Marks.Zip(volley.Marks.Skip(1)
                .Take(Math.Max(0,volley.PulseIndex-1)),(a,b)=>
                Vector3.Distance(a.Anchor.FlightPoint,b.Anchor.FlightPoint))
                .Sum()+volley.PulseDistance;
            Emit(SnapshotEvent,points.ToArray(),ids.ToArray(),[
                (float)(World.Now-volley.Born),elapsed,
                (float)Math.Max(0,volley.Expires-World.Now),replayDistance],player);
        }
        foreach (var mine in _mines.Values)
            Emit(MineEvent,[mine.Point,mine.Normal],[mine.Id],
                [(float)(mine.Expires-World.Now),(float)(World.Now-mine.Born),
                mine.TriggeredAt<0 ? -1 : (float)(World.Now-mine.TriggeredAt)],player);
        // A pending death shot is resent with its remaining lead, capped at 0.6 seconds.
        if (_deathAt>World.Now)
            Emit(DeathWarningEvent,[_deathOrigin,_deathDirection],
                null,[(float)Math.Min(.6,_deathAt-World.Now)],player);
    }

    private void ReceiveSnapshot(Vector3[] p,int[] ids,float[] v,double stamp)
    {
        // Snapshots never overwrite a volley that already exists, so they cannot conflict with
        // live events that arrived first.
        if (_volleys.ContainsKey(ids[0]) || _volleys.Count>=12) return;
        var volley=MakeVolley(ids[0],p[0],p[1],stamp-v[0]);
        volley.Phase=ids[1];
        volley.PhaseAt=stamp-v[1];
        volley.Expires=stamp+v[2];
        for (int i=0;i<ids[2];i++)
            AddMark(volley,i,new DeadeyeAnchor(p[2+4*i],p[3+4*i],ids[3+i],
                p[4+4*i],p[5+4*i]));
        _nextShot=Math.Max(_nextShot,volley.Id);
        // VisualAt is set so client replay placement starts counting no earlier than 0.8 seconds
        // into the replay phase.
        volley.VisualAt=Math.Max(stamp,volley.PhaseAt+.8f);
        volley.VisualReplayDistance=v[3];
        volley.Bullet.SetActive(volley.Phase==0);
    }

    private void DestroyField()
    {
        // A networked destroy is used only when this object actually has a view in a room;
        // otherwise only the local copy is destroyed.
        if (SemiFunc.IsMultiplayer() && PhotonNetwork.InRoom && photonView.ViewID!=0)
            PhotonNetwork.Destroy(gameObject);
        else Destroy(gameObject);
    }

    private void DisposeVisuals()
    {
        foreach (var shot in _volleys.Values) shot.Dispose();
        _volleys.Clear();
        foreach (var mine in _mines.Values)
            if (mine.Root!=null) Destroy(mine.Root);
        _mines.Clear();
        if (_gun!=null) Destroy(_gun.gameObject);
        if (_warningRound!=null) Destroy(_warningRound.gameObject);
    }

    /// <summary>
    /// The field leaves the registry and tears down all the visual objects it created, along with
    /// the line material it owns.
    /// </summary>
    private void OnDestroy()
    {
        _ = Fields.Remove(this);
        DisposeVisuals();
        if (_lineMaterial!=null) Destroy(_lineMaterial);
    }
}

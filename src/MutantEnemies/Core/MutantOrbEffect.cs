/*
 * Decorates an orb with animated mesh pieces in a mutation's colour, and recolours the orb's own
 * renderers and particles to match. Configure runs once: it looks up the mutation, snapshots the
 * native renderer and particle colours, picks a motif and piece count, and builds the pieces under
 * a new child root that share one cached mesh and one material per mutation id. Each LateUpdate,
 * while the plugin setting is on, applies the stored recolours, pulses the outer mesh's fresnel
 * colour, fits the root to the orb's bounds and poses every piece for its motif. Switching the
 * setting off, disabling or destroying the component writes the snapshotted colours back.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Lorrato.MutantEnemies.Core
{
    /// <summary>
    /// Only one effect per object; every piece lives under _root, which is parented to this
    /// transform so it follows the orb and is removed with it in OnDestroy.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class MutantOrbEffect : MonoBehaviour
    {
        /// <summary>
        /// Static and keyed by mutation id, so all orbs of one mutation draw with the same
        /// material; an entry whose material has been destroyed reads as null and is rebuilt by the
        /// next Configure.
        /// </summary>
        static readonly Dictionary<int, Material> Materials=new Dictionary<int, Material>();
        /// <summary>
        /// Built on first use by Facet and Box and shared by every piece of every instance.
        /// </summary>
        static Mesh _facet;
        static Mesh _box;
        /// <summary>
        /// Piece transforms in creation order; the list position is the index i that Pose uses to
        /// decide where each piece goes.
        /// </summary>
        readonly List<Transform> _pieces=new List<Transform>();

        /// <summary>
        /// One entry per native renderer, holding two blocks copied at Configure time: the
        /// untouched one to restore, and a copy with the mutation colours written in.
        /// </summary>
        readonly List<(Renderer renderer,MaterialPropertyBlock original,MaterialPropertyBlock styled)> _nativeRenderers=new List<(Renderer,MaterialPropertyBlock,MaterialPropertyBlock)>();
        /// <summary>
        /// Each particle system with its authored start colour and colour-over-lifetime gradient,
        /// kept so RestoreNativeEffects can put back what Recolor replaced.
        /// </summary>
        readonly List<(ParticleSystem system,ParticleSystem.MinMaxGradient start,ParticleSystem.MinMaxGradient colour)> _nativeParticles=new List<(ParticleSystem,ParticleSystem.MinMaxGradient,ParticleSystem.MinMaxGradient)>();
        /// <summary>
        /// Scratch block reused for every fresnel read and write so LateUpdate allocates nothing
        /// per frame.
        /// </summary>
        readonly MaterialPropertyBlock _block=new MaterialPropertyBlock();
        static readonly int Fresnel=Shader.PropertyToID("_FresnelColor");
        /// <summary>
        /// True while the styled colours are applied; it makes ApplyNativeEffects and
        /// RestoreNativeEffects run once per switch rather than every frame.
        /// </summary>
        bool _nativeStyled;
        /// <summary>
        /// Local positions of the nine Effigy pieces, indexed by piece number; Profile gives Effigy
        /// exactly nine pieces to match.
        /// </summary>
        static readonly Vector3[] EffigySpots={new Vector3(0,.85f,-1.05f),new Vector3(0,.30f,-1.05f),new Vector3(-.38f,.35f,-1.05f),new Vector3(.38f,.35f,-1.05f),new Vector3(-.20f,-.35f,-1.05f),new Vector3(.20f,-.35f,-1.05f),new Vector3(-.80f,.70f,-.65f),new Vector3(.80f,.10f,-.65f),new Vector3(0,-.80f,-.65f)};
        /// <summary>
        /// _tinted is the outer renderer whose fresnel is overridden and _nativeFresnel its colour
        /// before that; _hasTint marks an override in place. _id stays 0 until Configure gets past
        /// the catalog lookup.
        /// </summary>
        Transform _root; EnemyValuable _orb; MeshRenderer _tinted; Color _nativeFresnel; Color _color; bool _hasTint; int _id; Motif _motif;
        internal string Style=>_motif.ToString();
        internal int PieceCount=>_pieces.Count;

        /// <summary>
        /// Profile maps each mutation id to one of these; the motif picks the mesh, the material
        /// finish and the layout in Pose.
        /// </summary>
        enum Motif{Electric,Eye,Ice,Lasso,Roulette,Balloons,Levitation,ThreeHeads,Portal,Reverb,Hooligans,Blast,Predator,Bell,Flame,Trail,Gravity,Fracture,Shackles,Forks,Rail,Threads,Infection,Ghosts,Teeth,Heart,Wings,Mirrors,Echoes,Water,Embers,Glitch,Cross,Barrage,Effigy,Web,Quackback,Fusebell,Statues,Switchblade,Skullblaster,Broodspitter,Mindward,Dullahan,AmbushBug,Gravekeeper,EyeStalker,Hercules}

        internal void Configure(int id)
        {
            // Only the first configured id counts; any later call, even with another id, returns
            // here.
            if(_id!=0)return;
            var def=MutationCatalog.Find(id);
            // An id missing from the catalog leaves _root null, and LateUpdate then does nothing.
            if(def==null)return;
            _id=id;_color=def.Color;
            _orb=GetComponent<EnemyValuable>();
            // _orb must be set first, because the capture walks the orb's inner and speck
            // transforms; and it must run before any styling so the snapshots hold authored
            // values.
            CaptureNativeEffects();
            (Motif motif,int count)=Profile(id);
            _motif=motif;
            int pieces=count;
            _root=new GameObject(def.Name+" orb effect").transform;_root.SetParent(transform,false);
            // The listed motifs are drawn with the cube mesh, every other motif with the
            // octahedron.
            var solid=_motif is Motif.Fracture or Motif.Forks or Motif.Threads or Motif.Mirrors or Motif.Glitch or Motif.Cross or Motif.Effigy or Motif.Web;
            var shape=solid?Box():Facet();
            // Standard shader with one named fallback, throwing if neither exists. Mirrors gets a
            // glossy, metallic finish and the rest a matte one; emission at 0.28 of the colour
            // gives each piece a faint glow.
            if(!Materials.TryGetValue(id,out var material)||material==null){material=new Material(Shader.Find("Standard")??Shader.Find("Semiwork/Standard")??throw new InvalidOperationException("Native orb decoration shader unavailable."))
            {name=def.Name+" orb fragments",color=_color,enableInstancing=true,hideFlags=HideFlags.HideAndDontSave};material.SetFloat("_Glossiness",_motif==Motif.Mirrors?.72f:.17f);material.SetFloat("_Metallic",_motif==Motif.Mirrors?.65f:.08f);material.EnableKeyword("_EMISSION");material.SetColor("_EmissionColor",_color*.28f);Materials[id]=material;}
            for(int index=0;index<pieces;index++)
            {
                // The piece object's index in its name matches its position in _pieces.
                var empty=new GameObject("Orb motif "+index).transform;empty.SetParent(_root,false);
                var filter=empty.gameObject.AddComponent<MeshFilter>();filter.sharedMesh=shape;
                var renderer=empty.gameObject.AddComponent<MeshRenderer>();renderer.sharedMaterial=material;
                // Shadow casting is off for the decoration, but pieces still receive shadows.
                renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;renderer.receiveShadows=true;
                // Roulette gives each piece the colour of a catalog entry spread evenly by integer
                // division: with 24 definitions and 12 pieces, piece 5 takes entry 5*24/12 = 10.
                if(_motif==Motif.Roulette){var others=MutationCatalog.Definitions;var block=new MaterialPropertyBlock();block.SetColor("_Color",others[index*others.Length/pieces].Color);renderer.SetPropertyBlock(block);}
                _pieces.Add(empty);
            }
        }

        /// <summary>
        /// Maps a mutation id to motif and piece count. Pose splits pieces by index on the basis of
        /// these counts (Dullahan's 8 as four heads and four stems, Effigy's 9 as EffigySpots), so
        /// a count and its Pose case have to change together. Unlisted ids throw.
        /// </summary>
        static (Motif,int) Profile(int id)=>id switch
        {
            1=>(Motif.Electric,12),2=>(Motif.Eye,10),49=>(Motif.EyeStalker,10),3=>(Motif.Ice,7),4=>(Motif.Lasso,12),5=>(Motif.Roulette,12),10=>(Motif.Balloons,10),
            11=>(Motif.Levitation,6),12=>(Motif.ThreeHeads,6),13=>(Motif.Portal,8),14=>(Motif.Reverb,9),15=>(Motif.Hooligans,8),16=>(Motif.Blast,12),
            17=>(Motif.Web,12),18=>(Motif.Predator,6),19=>(Motif.Bell,16),20=>(Motif.Flame,7),21=>(Motif.Trail,9),22=>(Motif.Gravity,10),23=>(Motif.Fracture,8),24=>(Motif.Shackles,12),
            25=>(Motif.Forks,9),26=>(Motif.Rail,6),50=>(Motif.Hercules,10),27=>(Motif.Threads,8),28=>(Motif.Infection,7),29=>(Motif.Ghosts,6),
            48=>(Motif.Gravekeeper,10),
            30=>(Motif.Teeth,12),31=>(Motif.Heart,10),32=>(Motif.Wings,8),33=>(Motif.Mirrors,10),34=>(Motif.Echoes,3),
            39=>(Motif.Quackback,12),40=>(Motif.Fusebell,12),41=>(Motif.Statues,9),42=>(Motif.Switchblade,10),43=>(Motif.Skullblaster,10),44=>(Motif.Broodspitter,10),
            45=>(Motif.Mindward,12),46=>(Motif.Dullahan,8),47=>(Motif.AmbushBug,8),
            101=>(Motif.Water,12),102=>(Motif.Embers,8),103=>(Motif.Glitch,8),104=>(Motif.Cross,8),105=>(Motif.Barrage,6),106=>(Motif.Effigy,9),_=>throw new ArgumentOutOfRangeException(nameof(id),"No orb motif for this mutation.")
        };

        void LateUpdate()
        {
            // Nothing to draw until Configure has built the root and the orb has an outer mesh to
            // measure.
            if(_root==null||_orb==null||_orb.outerMeshRenderer==null)return;
            bool visible=MergedEnemyMod.Plugin.MutantOrbEffects.Value;
            _root.gameObject.SetActive(visible);
            // When hidden, the orb's own colours go back to their authored values in the same
            // frame.
            if(!visible){RestoreTint();RestoreNativeEffects();return;}
            ApplyNativeEffects();
            var renderer=_orb.outerMeshRenderer;
            // If the orb swapped its outer renderer, the old one gets its fresnel back and the new
            // one's native value is recorded before being overridden.
            if(!ReferenceEquals(_tinted,renderer))
            {
                RestoreTint();_tinted=renderer;
                renderer.GetPropertyBlock(_block);
                // Native fresnel is read from the existing property block first, then the shared
                // material, and is white when neither has it.
                _nativeFresnel=_block.HasColor(Fresnel)?_block.GetColor(Fresnel):renderer.sharedMaterial!=null&&renderer.sharedMaterial.HasProperty(Fresnel)?renderer.sharedMaterial.GetColor(Fresnel):Color.white;
            }
            float t=Time.time;
            renderer.GetPropertyBlock(_block);
            // The factor swings between 0.47 and 0.83 of the mutation colour at 2.1 rad/s; adding
            // _id as phase puts different mutations out of step.
            _block.SetColor(Fresnel,_color*(.65f+.18f*Mathf.Sin(t*2.1f+_id)));
            renderer.SetPropertyBlock(_block);_hasTint=true;
            // Radius is the largest half-extent of the world bounds, never below 0.03, so a
            // collapsed mesh still gives a visible effect.
            var bounds=renderer.bounds;float radius=Mathf.Max(.03f,Mathf.Max(bounds.extents.x,Mathf.Max(bounds.extents.y,bounds.extents.z)));
            // Dividing by the parent's world scale makes the root's world size radius*1.18
            // whatever the orb's scale: extents (0.2, 0.3, 0.25) under scale 2 give radius 0.3,
            // local scale 0.3/2*1.18 = 0.177, world 0.354. Identity rotation keeps motifs upright
            // in world space while the orb tumbles.
            _root.position=bounds.center;_root.rotation=Quaternion.identity;var parentScale=transform.lossyScale;_root.localScale=new Vector3(radius/Mathf.Max(.001f,Mathf.Abs(parentScale.x)),radius/Mathf.Max(.001f,Mathf.Abs(parentScale.y)),radius/Mathf.Max(.001f,Mathf.Abs(parentScale.z)))*1.18f;
            for(int index=0;index<_pieces.Count;index++)Pose(_pieces[index],index,t);
        }

        /// <summary>
        /// Point on a horizontal circle in the XZ plane at height y; the default radius 1.35 puts
        /// pieces just outside an orb of radius 1 in root space.
        /// </summary>
        static Vector3 Ring(float angle,float radius=1.35f,float y=0)=>new Vector3(Mathf.Cos(angle)*radius,y,Mathf.Sin(angle)*radius);

        /// <summary>
        /// Gathers every particle system under this object and every renderer under the orb's inner
        /// and speck transforms, inactive ones included, and precomputes a restore block and a
        /// styled block for each renderer.
        /// </summary>
        void CaptureNativeEffects()
        {
            // A renderer reached both through a particle system and through an orb transform is
            // stored once.
            var seen=new HashSet<Renderer>();
            foreach(var particle in GetComponentsInChildren<ParticleSystem>(true))
            {
                _nativeParticles.Add((particle,particle.main.startColor,particle.colorOverLifetime.color));
                var renderer=particle.GetComponent<Renderer>();if(renderer!=null)seen.Add(renderer);
            }
            if(_orb!=null)
            {
                foreach(var root in new[]{_orb.innerTransform,_orb.speckBigTransform,_orb.speckSmallTransform})
                {
                    if(root==null)continue;
                    foreach(var renderer in root.GetComponentsInChildren<Renderer>(true))seen.Add(renderer);
                }
            }
            foreach(var renderer in seen)
            {
                var original=new MaterialPropertyBlock();
                renderer.GetPropertyBlock(original);
                var styled=new MaterialPropertyBlock();
                renderer.GetPropertyBlock(styled);
                var material=renderer.sharedMaterial;
                // A renderer with no shared material is skipped, so it is neither styled nor
                // restored.
                if(material==null)continue;
                if(material.HasProperty("_Color"))
                {
                    var native=material.GetColor("_Color");
                    // Particle renderers get white so that their colour comes only from the
                    // recoloured gradients. Others keep their brightness clamped to 0.15–0.8:
                    // native (0.9, 0.4, 0.2) has max 0.9, clamped to 0.8, so the tone is the
                    // mutation colour times 0.8.
                    var tone=renderer is ParticleSystemRenderer?Color.white:_color*Mathf.Clamp(native.maxColorComponent,.15f,.8f);
                    tone.a=native.a;
                    styled.SetColor("_Color",tone);
                }
                // Emission follows the same idea but is capped at 0.45 of the mutation colour and
                // can reach zero for an unlit native material.
                if(material.HasProperty("_EmissionColor"))styled.SetColor("_EmissionColor",_color*Mathf.Clamp(material.GetColor("_EmissionColor").maxColorComponent,0f,.45f));
                _nativeRenderers.Add((renderer,original,styled));
            }
        }

        /// <summary>
        /// Builds a new gradient of the same mode from the source. A key (0.2, 0.6, 1, 0.5) tinted
        /// with red has brightness 1 and becomes (1, 0, 0, 0.5).
        /// </summary>
        static ParticleSystem.MinMaxGradient Recolor(ParticleSystem.MinMaxGradient source,Color hue)
        {
            // Keep each native key's light-to-dark shape, but replace its
            // saturated authored hue with the selected mutation colour.
            Color Tint(Color color){float v=Mathf.Clamp01(color.maxColorComponent);return new Color(hue.r*v,hue.g*v,hue.b*v,color.a);}
            // Only colour keys are tinted; alpha keys and blend mode are kept. The result is a
            // fresh Gradient, so the stored source gradient stays usable for restoring.
            Gradient TintGradient(Gradient original){var keys=original.colorKeys;for(int i=0;i<keys.Length;i++)keys[i].color=Tint(keys[i].color);return new Gradient{colorKeys=keys,alphaKeys=original.alphaKeys,mode=original.mode};}
            switch(source.mode)
            {
            case ParticleSystemGradientMode.Color:return new ParticleSystem.MinMaxGradient(Tint(source.color));
            case ParticleSystemGradientMode.TwoColors:return new ParticleSystem.MinMaxGradient(Tint(source.colorMin),Tint(source.colorMax));
            case ParticleSystemGradientMode.Gradient:return new ParticleSystem.MinMaxGradient(TintGradient(source.gradient));
            case ParticleSystemGradientMode.TwoGradients:return new ParticleSystem.MinMaxGradient(TintGradient(source.gradientMin),TintGradient(source.gradientMax));
            // The remaining mode (random colour) is rebuilt from the source gradient with the mode
            // copied back.
            default:return new ParticleSystem.MinMaxGradient(TintGradient(source.gradient)){mode=source.mode};
            }
        }

        void ApplyNativeEffects()
        {
            // Once styled, later frames skip the per-renderer and per-system writes until a
            // restore clears the flag.
            if(_nativeStyled)return;
            foreach(var item in _nativeRenderers)if(item.renderer!=null)item.renderer.SetPropertyBlock(item.styled);
            foreach(var item in _nativeParticles)
            {
                if(item.system==null)continue;
                // Start colour carries the hue at 0.8 strength; the lifetime gradient is
                // recoloured with white, so it keeps only its brightness and alpha shape and
                // darkens the tinted start colour over lifetime.
                var main=item.system.main;main.startColor=Recolor(item.start,_color*.8f);
                // A disabled lifetime module is left untouched.
                var over=item.system.colorOverLifetime;if(over.enabled)over.color=Recolor(item.colour,Color.white);
            }
            _nativeStyled=true;
        }

        void RestoreNativeEffects()
        {
            if(!_nativeStyled)return;
            // Renderers or particle systems that are no longer under this transform are not
            // written back.
            foreach(var item in _nativeRenderers)if(item.renderer!=null&&item.renderer.transform.IsChildOf(transform))item.renderer.SetPropertyBlock(item.original);
            foreach(var item in _nativeParticles)
            {
                if(item.system==null||!item.system.transform.IsChildOf(transform))continue;
                var main=item.system.main;main.startColor=item.start;
                // The lifetime gradient is restored even if the module was disabled; it was never
                // changed in that case, so this writes back the same value.
                var over=item.system.colorOverLifetime;over.color=item.colour;
            }
            _nativeStyled=false;
        }

        /// <summary>
        /// Places a piece in root-local space from position, scale and Euler angles in degrees.
        /// </summary>
        static void Set(Transform piece,Vector3 position,Vector3 scale,Vector3 euler)
        {
            piece.localPosition=position;piece.localScale=scale;piece.localRotation=Quaternion.Euler(euler);
        }

        /// <summary>
        /// Both meshes span -1 to 1 on every axis, so half the distance as Y scale and a rotation
        /// of up onto the delta make the piece run exactly from a to b. From (0,0,0) to (0,2,0):
        /// centre (0,1,0), Y scale 1, no rotation.
        /// </summary>
        static void Segment(Transform piece,Vector3 a,Vector3 b,float width)
        {
            var delta=b-a;piece.localPosition=(a+b)*.5f;piece.localScale=new Vector3(width,delta.magnitude*.5f,width);
            piece.localRotation=Quaternion.FromToRotation(Vector3.up,delta);
        }

        /// <summary>
        /// angle spaces pieces evenly round the circle, spin turns layouts at 0.55 rad/s and pulse
        /// runs 0 to 1 with a per-piece phase. The constant 57.29578 below converts radians to
        /// degrees.
        /// </summary>
        void Pose(Transform p,int i,float t)
        {
            float angle=i*Mathf.PI*2f/_pieces.Count,spin=t*.55f,pulse=.5f+.5f*Mathf.Sin(t*2.5f+i);
            switch(_motif)
            {
            // Twelve arcs as two rings of six: the second ring is 0.32 higher and half a cycle
            // later, and each arc thins as it expands outward from 0.65 to 1.65.
            case Motif.Quackback:{float motion=Mathf.Repeat(t*.75f+(i/6)*.5f,1);float a=i%6*Mathf.PI/3+spin+(i/6)*.22f;float r=Mathf.Lerp(.65f,1.65f,motion);float w=Mathf.Lerp(.052f,.017f,motion);Segment(p,Ring(a-.26f,r,(i/6)*.32f-.16f),Ring(a+.26f,r,(i/6)*.32f-.16f),w);return;}
            // Two sets of five blades. The open ramp e climbs from 0 to 1 while the cycle runs
            // from 0.36 to about 0.65 and then holds; the first set turns from angle 0 to pi and
            // the second from pi back to 0, so they swap sides.
            case Motif.Switchblade:{int h=i%5;int side=(i/5)==0?1:-1;float e=Mathf.SmoothStep(0,1,Mathf.Clamp01((Mathf.Repeat(t*.63f,1)-.36f)*3.5f));float a=((i/5)+e*side)*Mathf.PI+h*.19f+spin*.28f;Segment(p,Ring(a,.76f+h*.09f,.34f*side),Ring(a+.28f*side,1.32f+h*.085f,(.30f-h*.095f)*side),.075f);return;}
            // Three groups of three posts on a 2.9 s loop. Ranks rise 0.52 s apart: at phase 1.0,
            // rank 0 is fully up but rank 2 gives (1.0-1.04)*7 < 0 and stays down; all sink over
            // the last 0.25 s.
            case Motif.Statues:{int rank=i%3,side2=i/3;float phase=Mathf.Repeat(t,2.9f);float rise=Mathf.Clamp01((phase-rank*.52f)*7)*Mathf.Clamp01((2.9f-phase)*4);float a=side2*Mathf.PI*2/3+(rank-1)*.16f+spin*.32f;Segment(p,Ring(a,1.13f,-.31f),Ring(a+.09f,1.17f,-.30f+.69f*rise),.053f);return;}
            // Pieces 0–3 form an upper jaw and 4–7 a lower one, parting by the open curve, which
            // eases up to 0.42 over 55% of the cycle and closes to 0.05. Pieces 8 and 9 are
            // opposite beams, full length only between 0.42 and 0.78 of the cycle.
            case Motif.Skullblaster:{float photo=Mathf.Repeat(t*1.1f,1);float open=photo<.55f?Mathf.SmoothStep(0,.42f,photo/.55f):Mathf.Lerp(.42f,.05f,(photo-.55f)/.45f);if(i<8){bool left=i<4;float a=((i%4)-1.5f)*.42f+spin*.45f;float d=(left?1:-1)*(.22f+open);Set(p,Ring(a,1.18f,d),new Vector3(.09f,.24f,.11f),new Vector3(left?-22:22,-a*57.29578f,0));}else{float vis=photo>.42f&&photo<.78f?1:.22f;float a=spin*.45f+(i==8?0:Mathf.PI);Segment(p,Ring(a,.82f,0),Ring(a,.82f+.75f*vis,0),.07f*vis+.025f);}return;}
            // Pieces 0–5 are two bodies of three wavy tube segments, each ending at the next
            // tube's height; pieces 6–9 are four sparks alternating above and below.
            case Motif.Broodspitter:{if(i<6){int body=i/3,tube=i%3;float a=spin*.75f+body*Mathf.PI+tube*.26f;float y=Mathf.Sin(t*4.2f+tube*1.1f+body*2)*.28f;float r=1.22f+Mathf.Cos(t*3.1f+tube*.9f)*.12f;Segment(p,Ring(a,r,y),Ring(a+.22f,r,Mathf.Sin(t*4.2f+(tube+1)*1.1f+body*2)*.28f),.065f-tube*.01f);}else{int spark=i-6;float a=spark*Mathf.PI*.5f-spin*.22f;float s=.11f+.06f*(.5f+.5f*Mathf.Sin(t*3.4f+spark*1.4f));Set(p,Ring(a,1.02f,spark%2==0?.28f:-.28f),new Vector3(s*1.25f,s,s*1.25f),new Vector3(0,t*20,spark*45));}return;}
            // Eight tilted panels around a breathing radius, then four crossing segments on a
            // slightly wider ring.
            case Motif.Mindward:{
            float r=1.24f+.16f*(.5f+.5f*Mathf.Sin(t*2.4f));
            if(i<8){float a=i*Mathf.PI*.25f+spin*.35f,ch=(i%2==0?.42f:-.42f)*Mathf.Cos(t*1.5f+i);var pos=Ring(a,r,ch);Set(p,pos,new Vector3(.22f,.24f,.025f),new Vector3(ch*38,-a*57.29578f+90,0));}
            else{int k=i-8;float a=k*Mathf.PI*.5f-spin*.55f,ch=k%2==0?.52f:-.52f;Segment(p,Ring(a,r*1.08f,ch),Ring(a+.72f,r*1.08f,-ch),.045f);}return;}
            case Motif.Dullahan:{
            // Four slots take turns: cycle runs 0 to 4, and only the slot equal to its integer
            // part gets x rising and falling through a half sine. At cycle 1.5, slot 1 has x = 1,
            // so head 1 sits at radius 1.93.
            int bad=i%4;float cycle=Mathf.Repeat(t*.45f,4);float x=bad==(int)cycle?Mathf.Sin(Mathf.Repeat(cycle,1)*Mathf.PI):0;float a=bad*Mathf.PI*.5f+spin*.8f,r=1.08f+x*.85f,y=Mathf.Sin(t*1.7f+bad*1.9f)*.1f;
            // The stem's length shrinks to zero while its head is out; the extra 0.001 keeps the
            // segment from having a zero direction.
            if(i<4){float s=.2f+x*.05f;Set(p,Ring(a,r,y),new Vector3(s,s*.9f,s),new Vector3(0,-a*57.29578f,t*30*x));}
            else{float scale=(1-x)*(.25f+.1f*pulse);Segment(p,Ring(a,r+.14f,y),Ring(a,r+.14f+scale+.001f,y),.03f);}return;}
            case Motif.Gravekeeper:{
            // Pieces 0–5 are bobbing vertical posts; pieces 6–9 are bats spiralling inward and
            // upward, a quarter cycle apart and largest mid-flight.
            if(i<6){float a=i*Mathf.PI/3f+spin*.35f,y=Mathf.Sin(t*2.2f+i)*.12f;Segment(p,Ring(a,1.18f,-.38f+y),Ring(a,1.18f,.18f+y),.045f);}
            else{int bat=i-6;float phase=Mathf.Repeat(t*.42f+bat*.25f,1);float a=bat*Mathf.PI*.5f-spin*1.1f+phase*3.1f;float r=Mathf.Lerp(1.38f,.72f,phase),y=Mathf.Lerp(-.55f,.78f,phase),scale=Mathf.Sin(phase*Mathf.PI)*.11f+.035f;Set(p,Ring(a,r,y),new Vector3(scale,scale*1.4f,scale),new Vector3(0,-a*57.29578f,0));}return;}
            case Motif.AmbushBug:{
            // Within each cycle the six bugs sit dim until 0.5, flicker until 0.62, then jump out
            // and back along a sine, arching upward through leap*(1-leap).
            float cycle=Mathf.Repeat(t*.42f,1);
            // Pieces 6 and 7 are small drips falling from the bugs' perch and shrinking to
            // nothing.
            if(i<6){float leap=cycle<.62f?0:Mathf.Sin((cycle-.62f)/.38f*Mathf.PI),blink=cycle<.5f?.18f:cycle<.62f?(Mathf.Sin(t*40)>0?1:.2f):1,a=(i-2.5f)*.32f+spin*.15f;Vector3 from=Ring(a,.55f,.95f),to=Ring(a*.4f,1.25f,-.25f),pos=Vector3.Lerp(from,to,leap)+Vector3.up*(leap*(1-leap)*.9f);float s=(.11f+(i%3)*.03f)*blink;Set(p,pos,new Vector3(s*1.4f,s,s),new Vector3(180*(1-leap),-a*57.29578f,i*30));}
            else{float walk=Mathf.Repeat(t*.55f+(i-6)*.5f,1);float a=(i-6.5f)*.5f+spin*.15f;Set(p,Ring(a,.55f,.9f-walk*1.3f),Vector3.one*(.035f*(1-walk)),Vector3.zero);}return;}
            case Motif.Fusebell:{
            // i/3 picks one of four directions and i%3 staggers three sparks a third of the cycle
            // apart along it.
            float a=(i/3)*Mathf.PI*.5f+spin*.36f,time=Mathf.Repeat(t*.73f+(i%3)/3f,1);
            Vector3 spark=Ring(a,Mathf.Lerp(.7f,1.68f,time),.12f+time*.28f),bell=Ring(a+.13f*Mathf.Sin(i+t*8),Mathf.Lerp(.42f,1.35f,time),spark.y-.15f);Segment(p,bell,spark,Mathf.Lerp(.085f,.022f,time));return;}
            // Each piece joins its own angle to the next piece's, with radii alternating. With 12
            // pieces, piece 0 runs from 0 degrees at 1.15 to 30 degrees at 1.55, and piece 1 from
            // there back to 1.15, giving one continuous zigzag.
            case Motif.Electric:{float b=angle+Mathf.PI*2f/_pieces.Count;float wiggle=.22f*Mathf.Sin(t*8f+i);Segment(p,Ring(angle+spin,i%2==0?1.15f:1.55f,wiggle),Ring(b+spin,i%2==0?1.55f:1.15f,.22f*Mathf.Sin(t*8f+i+1)),.045f);break;}
            // An upright ellipse in the XY plane, each piece turned to point along the rim.
            case Motif.Eye:Set(p,new Vector3(Mathf.Cos(angle)*1.55f,Mathf.Sin(angle)*.7f,0),new Vector3(.12f,.25f,.08f),new Vector3(0,0,angle*57.29578f-90));break;
            case Motif.EyeStalker:{
            // Six stalks droop outward in the second half of each cycle; pieces 6–9 are four arms
            // walking outward and thinning.
            if(i<6){float a=i*Mathf.PI/3+spin*.28f,cycle=Mathf.Repeat(t*.45f,1),age=cycle<.45f?0:Mathf.Sin((cycle-.45f)/.55f*Mathf.PI);var pos=Ring(a,Mathf.Lerp(1.02f,1.38f,age),Mathf.Lerp(.08f,-.25f,age));Set(p,pos,new Vector3(.18f,.07f,.34f),new Vector3(Mathf.Lerp(-38,32,age),-a*57.29578f+90,0));}
            else{int arm=i-6;float walk=Mathf.Repeat(t*.75f+arm*.25f,1);float a=arm*Mathf.PI*.5f-spin*.65f,r=Mathf.Lerp(.95f,1.65f,walk);Segment(p,Ring(a,r,-.38f+walk*.2f),Ring(a+.45f,r,-.38f+walk*.2f),.045f*(1-walk*.6f));}return;}
            case Motif.Hercules:{
            // Six tilted horns around the top, then four legs below that lift independently.
            if(i<6){float a=i*Mathf.PI/3+spin*.45f;Set(p,Ring(a,1.24f,.52f+.08f*Mathf.Sin(t*2.5f+i)),new Vector3(.12f,.34f,.07f),new Vector3(28,-a*57.29578f,i%2==0?18:-18));}
            else{int j=i-6;float a=j*Mathf.PI*.5f-spin*.3f,l=.18f*Mathf.Abs(Mathf.Sin(t*2.8f+j*1.1f));Set(p,Ring(a,1.05f,-.28f+l),new Vector3(.18f,.42f+.1f*pulse,.18f),new Vector3(12,-a*57.29578f,0));}return;}
            case Motif.Ice:Set(p,Ring(angle+spin*.3f,1.2f,.2f*Mathf.Sin(t+i)),new Vector3(.13f,.4f+i%3*.1f,.13f),new Vector3(12,angle*57.29578f,12));break;
            case Motif.Lasso:{float a=angle+spin,b=a+.52f;Segment(p,new Vector3(Mathf.Sin(a)*1.5f,Mathf.Sin(a*2)*.7f,Mathf.Cos(a)*.7f),new Vector3(Mathf.Sin(b)*1.5f,Mathf.Sin(b*2)*.7f,Mathf.Cos(b)*.7f),.04f);break;}
            case Motif.Roulette:Set(p,Ring(angle+spin,1.4f,0),new Vector3(.2f,.06f,.35f),new Vector3(0,-(angle+spin)*57.29578f,0));break;
            // Five balloon and string pairs: even pieces are balloons, odd pieces their strings
            // just below.
            case Motif.Balloons:{int loop=i/2;float a=loop*Mathf.PI*2/5+spin*.25f;Set(p,Ring(a,1.35f,(i%2==0?.5f:.05f)+.12f*Mathf.Sin(t*1.4f+loop)),i%2==0?new Vector3(.22f,.3f,.22f):new Vector3(.018f,.2f,.018f),Vector3.zero);break;}
            case Motif.Levitation:Set(p,Ring(angle-spin,1.4f,.5f*Mathf.Sin(t+i*1.2f)),new Vector3(.28f,.11f,.35f),new Vector3(t*12+i*30,t*25,i*17));break;
            // Three heads of two pieces (head and neck); each head spins at its own rate,
            // (head+1)*0.6 of spin.
            case Motif.ThreeHeads:{int head=i/2;float a=head*Mathf.PI*2/3+spin*(head+1)*.6f;Set(p,Ring(a,1.35f,i%2==0?.15f:-.25f),i%2==0?Vector3.one*.32f:new Vector3(.12f,.25f,.12f),new Vector3(0,-a*57.29578f,0));break;}
            case Motif.Portal:Set(p,new Vector3(Mathf.Cos(angle+spin)*1.4f,Mathf.Sin(angle+spin)*1.4f,.35f*Mathf.Sin(t+i)),new Vector3(.16f,.4f*(.7f+pulse*.3f),.1f),new Vector3(0,0,(angle+spin)*57.29578f));break;
            case Motif.Reverb:Set(p,Ring(i/3*Mathf.PI*2/3+spin,1.25f,(i%3-1)*.38f),new Vector3(.1f,.3f/(i%3+1),.1f),new Vector3(30,i*40+t*35,60));break;
            case Motif.Hooligans:{int tier=i/2;float a=tier*Mathf.PI*.5f+spin*.25f;float up=-.3f+Mathf.Abs(Mathf.Sin(t*2+tier))*.5f;Set(p,Ring(a,1.35f,up+((i%2)*.28f)),i%2==0?new Vector3(.24f,.22f,.14f):new Vector3(.15f,.25f,.15f),new Vector3(0,i*45,0));break;}
            // Pieces 0–5 make a horizontal ring and 6–11 the same ring tipped into the XY plane;
            // both expand from 1.05 to 1.70 and shrink over each 1/0.6 s cycle.
            case Motif.Blast:{Vector3 p0=Ring((i%6)*Mathf.PI/3,1.05f+.65f*Mathf.Repeat(t*.6f,1),0);if(i>=6)p0=new Vector3(p0.x,p0.z,0);Set(p,p0,Vector3.one*(.16f-.08f*Mathf.Repeat(t*.6f,1)),new Vector3(i*30,t*25,0));break;}
            case Motif.Predator:{bool front=i<2;Set(p,new Vector3(i%2==0?-.65f:.65f,.35f+(i/2)*.35f,front?-1.05f:.1f),front?new Vector3(.28f,.1f,.1f):new Vector3(.1f,.42f,.1f),new Vector3(0,0,i%2==0?-25:25));break;}
            // Sixteen pieces as two rings of eight; the second ring is half a cycle behind and 0.3
            // higher.
            case Motif.Bell:{float a=i%8*Mathf.PI/4;Set(p,Ring(a,1.1f+.65f*Mathf.Repeat(t*.55f+(i/8)*.5f,1),(i/8)*.3f-.15f),new Vector3(.07f,.09f,.28f),new Vector3(0,-i*45,0));break;}
            case Motif.Flame:{float height=.1f+.35f*pulse;Set(p,Ring(angle+spin*.2f,1.15f,height),new Vector3(.18f,.3f+.35f*pulse,.14f),new Vector3(0,i*47,12*Mathf.Sin(t*3+i)));break;}
            case Motif.Trail:Set(p,new Vector3((i/3-1)*.65f,-.8f,(i%3-1)*.6f+Mathf.Repeat(t*1.1f,.6f)),new Vector3(.07f,.08f,.4f/(i%3+1)),new Vector3(0,-25,0));break;
            case Motif.Gravity:{Vector3 o=Ring(angle+spin*(i%2==0?1:-1),1.5f,0);Set(p,Quaternion.Euler(i%2==0?55:-55,0,0)*o,new Vector3(.16f,.1f,.25f),new Vector3(i*35,t*35,0));break;}
            case Motif.Fracture:Set(p,Ring(angle,1.35f,-.75f+.18f*Mathf.Max(0,Mathf.Sin(t*2.2f+i*.8f))),new Vector3(.3f,.1f+i%3*.08f,.23f),new Vector3(5+i*3,i*47,i%2*13));break;
            case Motif.Shackles:{float a=angle+spin*.35f;Set(p,Ring(a,1.34f,Mathf.Sin(a*2)*.46f),new Vector3(.095f,.14f,.25f),new Vector3(i%2==0?8:65,-a*57.29578f+90,0));break;}
            case Motif.Forks:{var handle=Ring(i/3*Mathf.PI*2/3,1.4f,0);Set(p,handle+Vector3.right*(i%3==0?-.15f:i%3==1?.15f:0)+Vector3.up*(i%3<2?.2f:-.2f),i%3<2?new Vector3(.035f,.3f,.035f):new Vector3(.18f,.035f,.035f),Vector3.zero);break;}
            case Motif.Rail:Set(p,Ring(i/2*Mathf.PI*2/3+spin*.4f,1.2f,(i%2)*.45f-.2f),new Vector3(.07f,.4f,.07f),new Vector3(70,i/2*120,0));break;
            // Pieces 0–3 are hanging strands and 4–7 are swaying knots beneath them, set in front
            // of the orb on the negative Z side.
            case Motif.Threads:{float u=(i%4-1.5f)*.55f,v=Mathf.Sin(t*1.7f+i%4)*.14f;Set(p,new Vector3(u+v,i<4?.34f:-.4f+v,-1.1f+.28f*Mathf.Abs(u)),i<4?new Vector3(.028f,.58f,.026f):new Vector3(.105f,.17f,.085f),new Vector3(0,0,i<4?12*v:v*75));break;}
            case Motif.Web:{bool hexagon=i<6;float a=(i%6+(hexagon?0:.5f))*Mathf.PI/3+spin*.25f;Set(p,Ring(a,hexagon?.79f:1.05f,-.38f+pulse*.15f),new Vector3(.026f,.031f,hexagon?.61f:.53f),new Vector3(0,-a*57.29578f+(hexagon?90:0),0));break;}
            case Motif.Infection:Set(p,Ring(angle+spin*.2f,1.25f+.15f*pulse,.45f*Mathf.Sin(t*1.4f+i)),Vector3.one*(.13f+.1f*pulse),new Vector3(i*37,t*10,0));break;
            case Motif.Ghosts:{int wing=i/3;Set(p,new Vector3(wing==0?-1.3f:1.3f,.4f-(i%3)*.4f+.15f*Mathf.Sin(t+wing),.2f),i%3==0?Vector3.one*.24f:new Vector3(.22f-i%3*.05f,.3f,.1f),new Vector3(0,t*12,0));break;}
            case Motif.Teeth:{var bite=new Vector3(Mathf.Cos(angle)*1.25f,Mathf.Sin(angle)*.7f+(i<6?.08f:-.08f)*Mathf.Sin(t*7),-.65f);Set(p,bite,new Vector3(.12f,.23f,.1f),new Vector3(0,0,angle*57.29578f-90));break;}
            // The classic parametric heart, x from sin³ and y from 13cos t − 5cos 2t − 2cos 3t −
            // cos 4t, scaled down, with a gentle 4 rad/s throb.
            case Motif.Heart:{float s=Mathf.Sin(angle),c=Mathf.Cos(angle);Vector3 point=new Vector3(1.3f*s*s*s,(13*c-5*Mathf.Cos(2*angle)-2*Mathf.Cos(3*angle)-Mathf.Cos(4*angle))*.085f,-.35f)*(1f+.04f*Mathf.Sin(t*4));Set(p,point,new Vector3(.14f,.23f,.12f),new Vector3(0,0,-angle*57.29578f));break;}
            case Motif.Wings:Set(p,new Vector3((i<4?-1:1)*(1.1f+(i%4)*.18f),.6f-(i%4)*.3f,Mathf.Sin(t*1.8f)*.3f),new Vector3(.1f,.55f-(i%4)*.08f,.09f),new Vector3(0,0,(i<4?-1:1)*(25+(i%4)*10)));break;
            // Two frames of five, left and right: piece 0 of each is the pane and pieces 1–4 its
            // left, right, bottom and top bars.
            case Motif.Mirrors:{bool right=i>=5;int local=i%5;float side=right?1:-1;var c=new Vector3(side*1.35f,.08f*Mathf.Sin(t),0);Vector3 o=local==1?Vector3.right*-.38f:local==2?Vector3.right*.38f:local==3?Vector3.up*-.62f:local==4?Vector3.up*.62f:Vector3.zero;Set(p,c+o,local==0?new Vector3(.32f,.56f,.025f):local<3?new Vector3(.04f,.66f,.06f):new Vector3(.42f,.04f,.06f),Vector3.zero);break;}
            case Motif.Echoes:Set(p,new Vector3((i-1)*1.25f,.25f*Mathf.Sin(t*1.2f-i*.9f),.6f),new Vector3(.35f,.55f,.08f),new Vector3(0,t*15,0));break;
            case Motif.Water:Set(p,Ring(angle-spin,1.4f,.35f*Mathf.Sin(angle*2+t*2)),new Vector3(.1f,.13f,.27f),new Vector3(0,-angle*57.29578f+t*30,20));break;
            case Motif.Embers:Set(p,Ring(angle,1.1f+.1f*pulse,Mathf.Repeat(t*.65f+i*.13f,1.6f)-.7f),Vector3.one*(.17f-.08f*Mathf.Repeat(t*.4f+i*.1f,1)),new Vector3(i*39,t*30,0));break;
            // Floor turns time into steps, so pieces jump between positions five to six times a
            // second instead of moving smoothly.
            case Motif.Glitch:Set(p,Ring(angle,1.4f,.3f*Mathf.Sin(Mathf.Floor(t*5+i)*2))+Vector3.right*.12f*Mathf.Sin(Mathf.Floor(t*6+i)),Vector3.one*(.12f+i%3*.025f),new Vector3(0,i*90,0));break;
            case Motif.Cross:Set(p,new Vector3((i<4?1:-1)*((i%4)-1.5f)*.58f,((i%4)-1.5f)*.58f,-.65f),new Vector3(.07f,.35f,.07f),new Vector3(0,0,i<4?-45:45));break;
            case Motif.Barrage:Set(p,new Vector3((i/2-1)*.65f,.5f,Mathf.Repeat(t*1.2f+i/2*.3f,1.6f)-.8f+i%2*.3f),new Vector3(.09f,.09f,i%2==0?.3f:.15f),new Vector3(0,0,0));break;
            // Piece 0 is the head, 1–5 the thicker limbs and 6–8 thin stakes; all bob together.
            case Motif.Effigy:Set(p,EffigySpots[i]+Vector3.up*.08f*Mathf.Sin(t*1.5f),i==0?Vector3.one*.2f:i<6?new Vector3(.07f,.3f,.07f):new Vector3(.025f,.3f,.025f),new Vector3(0,0,i==3?65:i==2?-65:i<6?(i==4?-15:15):i*40));break;
            }
        }

        /// <summary>
        /// Octahedron from the six axis points, eight triangles, built once and cached.
        /// </summary>
        static Mesh Facet()=>_facet!=null?_facet:_facet=Mesh(new[]{Vector3.up,Vector3.down,Vector3.left,Vector3.right,Vector3.forward,Vector3.back},new[]{0,4,3,0,3,5,0,5,2,0,2,4,1,3,4,1,5,3,1,2,5,1,4,2},"Orb eight-sided crystal");

        /// <summary>
        /// Cube from -1 to 1 on every axis, twelve triangles, built once and cached.
        /// </summary>
        static Mesh Box()=>_box!=null?_box:_box=Mesh(new[]{new Vector3(-1,-1,-1),new Vector3(1,-1,-1),new Vector3(1,1,-1),new Vector3(-1,1,-1),new Vector3(-1,-1,1),new Vector3(1,-1,1),new Vector3(1,1,1),new Vector3(-1,1,1)},new[]{0,2,1,0,3,2,4,5,6,4,6,7,0,4,7,0,7,3,1,2,6,1,6,5,3,7,6,3,6,2,0,1,5,0,5,4},"Orb solid fragment");

        /// <summary>
        /// Builds both shared meshes ahead of the first Configure.
        /// </summary>
        internal static void Prewarm(){Facet();Box();}

        /// <summary>
        /// Gives each triangle its own three vertices so RecalculateNormals yields flat faces; the
        /// cube becomes 36 vertices with indices 0 to 35.
        /// </summary>
        static Mesh Mesh(Vector3[] source,int[] triangles,string name)
        {
            var vertices=new Vector3[triangles.Length];var indices=new int[triangles.Length];
            for(int i=0;i<indices.Length;i++){vertices[i]=source[triangles[i]];indices[i]=i;}
            var mesh=new Mesh{name=name,hideFlags=HideFlags.HideAndDontSave,vertices=vertices,triangles=indices};mesh.RecalculateNormals();mesh.RecalculateBounds();return mesh;
        }

        void RestoreTint()
        {
            // Does nothing unless this component wrote a fresnel colour and the renderer still
            // exists.
            if(!_hasTint||_tinted==null)return;
            _tinted.GetPropertyBlock(_block);_block.SetColor(Fresnel,_nativeFresnel);_tinted.SetPropertyBlock(_block);_hasTint=false;
        }
        /// <summary>
        /// Disabling restores the orb's colours and hides the pieces; LateUpdate shows them again
        /// once re-enabled.
        /// </summary>
        void OnDisable(){RestoreTint();RestoreNativeEffects();if(_root!=null)_root.gameObject.SetActive(false);}
        /// <summary>
        /// The root is destroyed with the component; the shared materials and meshes stay cached
        /// for other orbs.
        /// </summary>
        void OnDestroy(){RestoreTint();RestoreNativeEffects();if(_root!=null)Destroy(_root.gameObject);}
    }
}

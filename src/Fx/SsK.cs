using System;
using UnityEngine;

namespace NR.Fx
{
    public static class SsK
    {
        /// <summary>
        /// Every object built through Root and SsBolts.Make without a parent carries this prefix in
        /// its name, so the effect objects can be found by name.
        /// </summary>
        public const string Prefix="JJK_ssfx_";
        public static GameObject Root(string name,Vector3 pos,Quaternion rot)
        {
            // Created inactive so the caller can add components and settings before anything runs;
            // the caller has to activate it. Layer 2 is Unity's built-in Ignore Raycast layer, so
            // the effect never blocks raycasts.
            var r=new GameObject(Prefix+name);
            r.SetActive(false);r.layer=2;
            r.transform.SetPositionAndRotation(pos,rot);return r;
        }
        /// <summary>
        /// Returns a value in [0,1): the sine is scaled up and only its fractional part is kept, so
        /// nearby inputs give unrelated values while the same input always gives the same value.
        /// </summary>
        public static float Hash(float x)
        { float v=Mathf.Sin(x*12.9898f+78.233f)*43758.5453f;return v-Mathf.Floor(v); }
        /// <summary>
        /// Both ends are fixed, f(0)=0 and f(1)=1, and inputs are clamped first. EaseOut(0.5)=0.75
        /// and EaseIn(0.5)=0.25.
        /// </summary>
        public static float EaseOut(float x){x=Mathf.Clamp01(x);return 1f-(1f-x)*(1f-x);}
        public static float EaseIn(float x){x=Mathf.Clamp01(x);return x*x;}
        /// <summary>
        /// Smoothstep with zero slope at both ends, so Smooth(0.5)=0.5 and Smooth(0.25)=0.15625.
        /// </summary>
        public static float Smooth(float x)
        { x=Mathf.Clamp01(x);return x*x*(3f-2f*x); }
        public static Vector3 Ground(Vector3 p,out Vector3 n)=>NrK.Ground(p,out n);
        public static Vector3 Ground(Vector3 p)=>NrK.Ground(p,out _);
        // Downward from well above, falling back to Ground when nothing is hit.
        public static Vector3 GroundFar(Vector3 p,float above=40f)
        {
            // The ray starts 'above' units up and runs above+60, so it reaches 60 units below p.
            // With the default that is 40 up and 100 long.
            if(Combat.StaticCast(p+Vector3.up*above,Vector3.down,above+60f,out var h,0f))return h.point;
            return Ground(p);
        }
        public static void Shake(Vector3 at,float amount)=>NrK.Shake(at,amount);
        public static GameObject Obj(string name,Transform parent,Mesh mesh,Material mat)
            =>MdK.Obj(name,parent,mesh,mat,false);
        // Rotation whose forward is dir.
        public static Quaternion Look(Vector3 dir)
            =>dir.sqrMagnitude<1e-6f?Quaternion.identity
             :Quaternion.LookRotation(dir.normalized,
                 Mathf.Abs(dir.normalized.y)>0.97f?Vector3.forward:Vector3.up);

        // Scene lighting gate, clamped to 0.3..1, cached per scene.
        static float dayLight=-1f; static int dayScene=-1;
        public static float DayLight
        {
            get
            {
                int s=UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle;
                // The cache only holds while the active scene handle stays the same. Because
                // dayLight is clamped to at least 0.3, the >0 test only fails before the first
                // computation.
                if(s==dayScene&&dayLight>0f)return dayLight;
                dayScene=s;
                var sun=RenderSettings.sun;
                // With no RenderSettings.sun, the brightest active directional light is chosen.
                // With no light at all the value is 1.
                if(!sun)foreach(var l in UnityEngine.Object.FindObjectsOfType<Light>())
                    if(l.type==LightType.Directional&&l.isActiveAndEnabled&&(!sun||l.intensity>sun.intensity))sun=l;
                // Intensity is weighted by the light colour's grayscale. A 2.0 intensity white sun
                // clamps to 1, and a 0.2 intensity light rises to 0.3.
                dayLight=Mathf.Clamp(sun?sun.intensity*sun.color.grayscale:1f,0.3f,1f);
                return dayLight;
            }
        }

        // Earthy colour under a point, mixed toward rock.
        public static Color Earth(Vector3 p,float rock=.45f)
        {
            // rock is the Lerp weight. 0 gives the sampled ground colour, 1 gives pure rock, and
            // alpha is always forced opaque.
            var c=Color.Lerp(GroundColor.Sample(p,Vector3.up,2f),NrTones.Rock,rock);
            c.a=1; return c;
        }

        // The caster's body mesh: the hero avatar's "body" renderer, otherwise the
        // largest skinned mesh under the unit (skipping disabled, outline and
        // mesh-less renderers).
        public static SkinnedMeshRenderer BodyOf(Transform t)
        {
            if(!t)return null;
            var hero=t.GetComponentInParent<NR.Hero.HeroAvatar>();
            if(hero)
            {
                // A hero's direct child named "body" takes priority over the size search below.
                var titan=hero.transform.Find("body");
                if(titan)
                {
                    var browser=titan.GetComponent<SkinnedMeshRenderer>();
                    if(browser)return browser;
                }
            }
            var unit=t.GetComponentInParent<Landfall.TABS.Unit>();
            var root=unit?unit.transform:t;
            // Bounds are compared by squared diagonal, so only the ordering matters. With no
            // qualifying renderer the result is null.
            SkinnedMeshRenderer best=null;float bestSize=0f;
            foreach(var s in root.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                // Renderers that are disabled, have no mesh, or contain "utline" in their name are
                // skipped. Matching "utline" catches both "Outline" and "outline".
                if(!s||!s.enabled||!s.sharedMesh||s.name.Contains("utline"))continue;
                float size=s.bounds.size.sqrMagnitude;
                if(size>bestSize){bestSize=size;best=s;}
            }
            return best;
        }

        // Distance scale of a renderer: its x scale clamped to 1..20.
        public static float EmitScale(Renderer r)
        {
            if(!r)return 1f;
            // Only the x axis of lossyScale is read. A negative or tiny scale clamps to 1.
            return Mathf.Clamp(r.transform.lossyScale.x,1f,20f);
        }

        // Height of the body mesh's bounds, 1.8 when there is none.
        public static float Height(SkinnedMeshRenderer s)
            =>s?Mathf.Clamp(s.bounds.size.y,0.4f,30f):1.8f;

        // Ground crater; failures are logged, not thrown.
        public static void Crater(CraterKind kind,Vector3 pos,float radius,float power,Vector3 dir)
        {
            // Craters.Make exceptions are caught here so a failed crater never interrupts the
            // effect that calls it. Only the message is kept.
            try{Craters.Make(kind,pos,radius,power,dir);}
            catch(Exception e){NRPlugin.Log.LogWarning("ssfx crater: "+e.Message);}
        }

        // Full-screen flash, skipped when the camera is farther than range.
        public static void Blind(Vector3 at,float range,Color c,float hold,float fade)
        {
            var cam=CamUtil.Main;
            // Without a main camera the distance test is skipped and the flash always plays. The
            // comparison uses squared distance, so range is compared as range*range.
            if(cam&&(cam.transform.position-at).sqrMagnitude>range*range)return;
            // Any exception from the flash is swallowed silently.
            try{ScreenFx.Flash(c,hold,fade);}catch{}
        }

        // Expanding dark ground ring: grows first, then holds, then fades.
        public static void GroundRing(Transform tr,Vector3 local,float to,float life,
            NrTone tone,float hdr=1.6f,float from=0.1f)
        {
            // The size curve starts at from/to of full size, guarded against a zero 'to'. It
            // reaches full size at 0.27 of life, then stays there. The alpha steps hold at 1 until
            // 0.45 of life and end at 0.32.
            MdK.AlphaSteps(new NrP(tr,"ground_ring").Life(life,life).Size(to,to).Burst(1).Point()
                .At(local+Vector3.up*0.08f,default).Flat(NrMat.Cut(MdTex.RingThin,0.25f,hdr))
                .Steps((0f,tone.core),(0.25f,tone.body),(0.7f,tone.dark))
                .SizeOver(NrCurves.C(0f,from/Mathf.Max(0.01f,to),0.27f,0.66f,1f,1f)),
                (0.45f,1f),(0.75f,0.7f),(1f,0.32f))
                .MaxSize(1000f);
        }

        // Bright expanding shell: grows to a cap then lingers.
        public static void Shell(Transform tr,Vector3 local,float size,float life,Color c,float hdr=1.3f,float delay=0f)
        {
            new NrP(tr,"shell").Delay(delay).Life(life,life).Size(size,size).Burst(1).Point().At(local,default)
                .Color(c).Mesh(NrMat.Erode(hdr),NrMesh.Sphere)
                .SizeOver(NrCurves.Shock).Alpha((0f,0.5f),(0.3f,0.4f),(1f,0.2f));
        }

        // Single billboard star, four-pointed or eight-pointed.
        public static void Star(Transform tr,Vector3 local,float size,float life,Color c,float hdr=2.8f,bool eight=false,float delay=0f)
        {
            new NrP(tr,"star").Delay(delay).Life(life,life).Size(size,size).Burst(1).Point().Roll()
                .At(local,default).Billboard(NrMat.Cut(eight?NrTex.Star8:NrTex.Star,0.5f,hdr))
                .Color(c);
        }

        // A NrP twin: the same recipe emitted twice, the second a marginally
        // larger copy in the rim colour. One seed, so the shapes sit exactly on
        // top of each other and the rim outlines the inner shape.
        public static ParticleSystem[] Twin(Transform tr,string name,bool tongue,
            Color inner,Color rim,float hdr,float edge,Func<NrP,NrP> recipe,float rimHdr=-1f)
        {
            // Starts at 1 so the seed is never zero. Both systems must share it so their particles
            // spawn identically.
            uint seed=(uint)UnityEngine.Random.Range(1,int.MaxValue);
            var main=recipe(new NrP(tr,name));
            var edgeP=recipe(new NrP(tr,name+"_rim"));
            // The inner copy gets a 0 edge and the rim copy gets the 'edge' extra. That difference
            // is the only thing that makes the rim larger.
            main.Mesh(NrMat.Flat(hdr,false),tongue?SsMesh.TongueParts(0f):SsMesh.LumpParts(0f)).Color(inner);
            edgeP.Mesh(NrMat.Flat(rimHdr>0f?rimHdr:hdr,false),tongue?SsMesh.TongueParts(edge):SsMesh.LumpParts(edge)).Color(rim);
            foreach(var p in new[]{main,edgeP})
            {
                // Auto random seed must be turned off, or Unity reseeds each system and the two
                // copies separate.
                p.ps.useAutoRandomSeed=false;p.ps.randomSeed=seed;
                if(tongue)SsBlackFlame.Upright(p.ps);
            }
            return new[]{main.ps,edgeP.ps};
        }
        // Pure black with its dark rim, via Twin.
        public static ParticleSystem[] Black(Transform tr,string name,bool tongue,Func<NrP,NrP> recipe)
            =>Twin(tr,name,tongue,SsTones.Black,SsTones.BlackRim,1f,tongue?0.10f:0.12f,recipe,1.7f);

        // Handful of hot debris specks for an energy bolt.
        public static NrP Glints(Transform tr,string name,int n,float speed,float size,NrTone tone,float life=.35f)
            =>new NrP(tr,name).Life(life*.5f,life).Speed(speed*.5f,speed).Size(size*.6f,size).Burst(n).Sphere(.1f)
                .Gravity(.8f).Stretch(NrMat.Cut(NrTex.Dot,.5f,tone.glow),0f,0f).Color(tone.core,tone.body)
                .SizeOver(NrCurves.Shrink).Drag(.25f,0,0)
                .Trail(.3f,NrCurves.Taper,NrMat.Flat(tone.glow*.8f),true,.1f);
    }
}

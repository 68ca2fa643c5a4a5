/*
 * Runs a charging effect between two avatars. Make spawns the component, and Build attaches a ball
 * to one avatar's mouth, draws an arrow on the other's bow, and raises ground lifts, rumbles and
 * cracks along the line toward the target. Update adds flicker and sparks until the charge is
 * released, cancelled, times out or leaves battle. If the ball avatar is playing BallClip, the
 * ball's size follows radius keys from that clip's JSON and pulses on its events. Near searches
 * the static live list for the closest unreleased charge.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using NR.Anim;
namespace NR.Fx;

public class SxFinalCharge:MonoBehaviour{
 public SnBeastBall Ball;
 public SxBow Arrow;
 /// <summary>
 /// Filled by Make and emptied by Release and OnDestroy; Near only scans these.
 /// </summary>
 static readonly List<SxFinalCharge>live=new List<SxFinalCharge>();
 readonly List<SnLift>lifts=new List<SnLift>();
 readonly List<GameObject>rumbles=new List<GameObject>();
 Vector3 field,mid;
 float seconds,t,nextFlicker,nextSpark,growG=1f,throbAt=-99f;
 bool released;
 Transform mouth;
 Hero.HeroAvatar kurama;
 bool synced;
 List<Vector2> radii;
 public static string BallClip="ka_sx_final";
 public static Vector3 BallOff=new Vector3(0f,0.180f,0.858f);
 public static string[] BowClips={"su_sx_final","su_cb_ixrora"};
 public static string ArrowProp="ixrora_arrow";
 public static string BowProp="bow";
 public static float ArrowLength=2.6f;
 public static Vector3 BowRest=new Vector3(-0.02f,0,0.035f);
 /// <summary>
 /// Caches per clip even an empty list, so a missing or broken JSON is read once.
 /// </summary>
 static readonly Dictionary<string,List<Vector2>>radiiCache=new();
 public float Diameter{get;private set;}
 int nextPulse;
 readonly List<float>pulses=new List<float>();
 public static SxFinalCharge Make(Hero.HeroAvatar kurama,Hero.HeroAvatar susanoo,Vector3 ground,float seconds,bool ballAndArrow){
  var f=SxK.Live("final_charge",ground).AddComponent<SxFinalCharge>();
  // Duration is clamped to 0.5–10 seconds, so 20 becomes 10.
  f.seconds=Mathf.Clamp(seconds,0.5f,10f);f.Build(kurama,susanoo,SxK.Ground(ground),ballAndArrow);live.Add(f);return f;
 }
 public static SxFinalCharge Near(Vector3 p,float range){
  SxFinalCharge best=null;float b=range;
  foreach(var f in live)if(f&&!f.released){
   // A missing ball or arrow counts as 999 so only the other distances matter; nothing closer than
   // range (strict) gives null.
   var d=Mathf.Min(f.Ball?(f.Ball.transform.position-p).magnitude:999,f.Arrow?(f.Arrow.From-p).magnitude:999,(f.mid-p).magnitude);
   if(d<b){b=d;best=f;}}
  return best;
 }
 void Build(Hero.HeroAvatar kurama,Hero.HeroAvatar susanoo,Vector3 middle,bool ballAndArrow){
  // a falls back to susanoo, then 30 units behind middle; b falls back to a, making mid equal a.
  Vector3 a=kurama?kurama.transform.position:susanoo?susanoo.transform.position:middle-Vector3.forward*30f;
  Vector3 b=susanoo?susanoo.transform.position:a;
  mid=(a+b)*0.5f;
  Vector3 towards=middle-mid;towards.y=0;
  // The anchor lies as far beyond middle as mid is before it: mid at 0 and middle at 10 give 20.
  Vector3 at=SxK.Ground(mid+towards*2f);
  field=at;

  if(ballAndArrow){
   if(kurama&&kurama.B[2]){
    this.kurama=kurama;
    mouth=new GameObject("JJK_sxfx_final_mouth").transform;
    mouth.SetParent(kurama.B[2],false);

    ClipPlayer ap=kurama.Player;
    // Keys are loaded only while BallClip is the current clip, and syncing needs at least two.
    radii=ap!=null&&ap.Current!=null&&ap.Current.Name==BallClip?Radii(BallClip):null;
    synced=radii!=null&&radii.Count>=2;
    if(synced){
     mouth.localPosition=BallOff;
     float smax=0;
     foreach(var r in radii)smax=Mathf.Max(smax,r.y);
     Ball=SnBeastBall.Make(mouth,Mathf.Max(0.5f,2f*smax*(float)kurama.Scale));
     // Real seconds left to the last key, divided by 0.8, plus 2, at least 1: last key 3, elapsed
     // 1, speed 1 gives 4.5.
     growG=Mathf.Max(1f,(radii[radii.Count-1].x-ap.Elapsed)/Mathf.Max(0.1f,ap.Speed)/0.8f+2f);
     Ball.Grow(growG);
     foreach(var e in ap.Current.Events)if(e.name=="pulse"||e.name=="full")pulses.Add(e.t);
     while(nextPulse<pulses.Count&&pulses[nextPulse]<=ap.Elapsed)nextPulse++;
     Size(ap.Elapsed);
    }else{
     mouth.localPosition=SixPaths.SnContent.Mouth+Vector3.forward*0.14f;
     Ball=SnBeastBall.Make(mouth,4.4f);Ball.Grow(seconds);Diameter=4.4f;
    }
   }
   if(susanoo&&susanoo.B[6]){
    Transform stick=susanoo.B[6];
    Arrow=SxBow.Draw(stick.position,at+Vector3.up*1.5f,seconds,26f);
    Arrow.Follow(stick);
    Transform bow=susanoo.PropTransform(BowProp);
    Transform nockT=susanoo.PropTransform(ArrowProp);
    // Without the arrow prop the nock falls back to bone 9; Drawn decides when the string shows.
    Transform nock=nockT?nockT:susanoo.B[9];
    if(nock)Arrow.Nock(nock,bow?bow:stick,bow?BowRest:Vector3.zero,()=>Drawn(susanoo));
    if(nockT)Arrow.OnProp(nockT,ArrowLength);
   }
  }
  Vector3 span=at-mid;span.y=0;float d=span.magnitude;
  // If the anchor is within 1 unit of mid, world forward is used.
  Vector3 forward=d>1f?span/d:Vector3.forward;
  Vector3 right=Vector3.Cross(Vector3.up,forward);
  float[] fractions={0.12f,0.32f,0.52f,0.72f,0.90f};
  for(int i=0;i<fractions.Length;i++){
   Vector3 foot=SxK.Ground(mid+forward*d*fractions[i]+right*UnityEngine.Random.Range(-5f,5f));
   // Width runs from 6 at the start to 9 at the end; the foot at 0.52 gets 7.56.
   float lateral=Mathf.Lerp(6f,9f,fractions[i]);
   // Lifts last 85–97% of the duration, ending a little before it.
   var lift=SnLift.Rise(foot,1f,lateral,22,1.2f,Mathf.Lerp(4f,7f,UnityEngine.Random.value),seconds*UnityEngine.Random.Range(0.85f,0.97f),UnityEngine.Random.Range(1.7f,2.3f));
   lift.DropSpeed=15f;
   lifts.Add(lift);
   rumbles.Add(SnK.Rumble(foot,lateral,seconds,1.6f));
   SnK.Cracks(foot,1.5f,lateral*0.9f,8,22f);
  }
  rumbles.Add(SnK.Rumble(at,14f,seconds,2.2f));
 }
 /// <summary>
 /// Release runs first so lifts drop and rumbles stop, then the mouth anchor goes at once and the
 /// arrow is cancelled.
 /// </summary>
 public void Cancel(){if(released)return;Release();if(mouth){Destroy(mouth.gameObject);mouth=null;}if(Arrow)Arrow.Cancel();}
 public void Release(){
  if(released)return;released=true;live.Remove(this);
  foreach(var l in lifts)if(l)l.Drop();
  // Emission stops but live particles fade during the 2 s before destruction.
  foreach(var r in rumbles)if(r){foreach(var s in r.GetComponentsInChildren<ParticleSystem>())s.Stop(false,ParticleSystemStopBehavior.StopEmitting);}
  Destroy(gameObject,2f);
 }
 void Update(){
  float dt=Time.deltaTime;t+=dt;
  bool battle=Abilities.NRAbility.InBattle;
  // Outside battle the object is destroyed after 1 s, released or not.
  if(!battle&&t>1f){Destroy(gameObject);return;}
  if(released)return;
  if(t>seconds+6f){Release();return;}
  // Shrinking the object below 0.98 scale counts as a cancel.
  if(transform.localScale.x<0.98f){Cancel();return;}
  // Progress shortens flicker gaps from about 0.7 to 0.22 s and spark gaps from 0.25 to 0.06 s.
  float p=Mathf.Clamp01(t/seconds);
  if(synced&&Ball)SyncBall();
  if(!synced&&t>=nextFlicker){
   nextFlicker=t+Mathf.Lerp(0.7f,0.22f,p)*UnityEngine.Random.Range(0.7f,1.3f);
   if(SxK.Near(mid,140f))try{ScreenFx.Flash(new Color(1,1,1,Mathf.Lerp(0.1f,0.3f,p)),0.03f,0.07f);}catch{}}
  if(t>=nextSpark){
   nextSpark=t+Mathf.Lerp(0.25f,0.06f,p);
   Vector3 at=SxK.Ground(Vector3.Lerp(mid,field,UnityEngine.Random.value)+new Vector3(UnityEngine.Random.Range(-8f,8f),0,UnityEngine.Random.Range(-8f,8f)))+Vector3.up*UnityEngine.Random.Range(0.3f,4f);
   var o=SxK.Root("final_spark",at);
   SxK.Star(o.transform,Vector3.zero,UnityEngine.Random.Range(0.8f,2.2f),0.08f,Color.white,3f,UnityEngine.Random.value<0.5f);
   SxK.Go(o,0.3f);
  }
 }
 void OnDestroy(){
  live.Remove(this);
  // Destroyed without release, it still drops lifts and cancels the arrow; the anchor lingers 1 s
  // only after a release.
  if(!released){foreach(var l in lifts)if(l)l.Drop();if(Arrow)Arrow.Cancel();}
  if(mouth)Destroy(mouth.gameObject,released?1f:0f);
 }
 void SyncBall(){
  ClipPlayer ap=kurama?kurama.Player:null;
  if(ap==null||ap.Current==null||ap.Current.Name!=BallClip)return;
  float ct=ap.Elapsed;
  // Fires, in order, every pulse event passed since the last frame.
  while(nextPulse<pulses.Count&&pulses[nextPulse]<=ct){Pulse(nextPulse,pulses.Count);nextPulse++;}
  Size(ct);
 }
 void Size(float ct){
  float dt=t-throbAt;
  // A 12% bump decaying as e^-18dt after each pulse; throbAt of -99 means none at start.
  float act=1+0.12f*Mathf.Exp(-dt*18f);
  Diameter=Mathf.Max(0.05f,2f*RadiusAt(radii,ct)*(float)kurama.Scale*act);
  float p=Mathf.Clamp01(t/growG);
  float peak=p/0.82f;
  // Eases from 0.05 to 1.06 over the first 82% of growG, then to 0.62 over the next 4.5%; at p
  // 0.41, peak 0.5 gives 0.8075.
  float f=p<0.82f?Mathf.Lerp(0.05f,1.06f,1f-(1f-peak)*(1f-peak)):Mathf.Lerp(1.06f,0.62f,Mathf.Clamp01((p-0.82f)/0.18f/0.25f));
  Ball.size=Diameter/Mathf.Max(0.05f,f);
 }
 void Pulse(int i,int n){
  throbAt=t;
  if(!Ball)return;
  // Later pulses hit harder: the last, with f 1, shakes at 12 and flashes at 0.3 alpha.
  float f=n>1?(float)i/(n-1):1f;
  var at=Ball.transform.position;
  float d=Mathf.Max(1f,Diameter);
  var tn=SxTones.Beast;
  var o=SxK.Root("final_pulse",at);
  new NrP(o.transform,"ring").Life(0.16f,0.16f).Size(d*2.6f,d*2.6f).Burst(1,0).Point()
   .Billboard(NrMat.Cut(MdTex.Ring,0.25f,2f,true))
   .Steps((0f,Color.white),(0.5f,tn.core))
   .SizeOver(NrCurves.C(0f,0.4f,1f,1f));
  SxK.Star(o.transform,Vector3.zero,d*(1.2f+0.8f*f),0.07f,tn.core,2.8f);
  SxK.Go(o,0.4f);SxK.Shake(at,4f+8f*f);
  if(SxK.Near(mid,140f))try{ScreenFx.Flash(new Color(1,1,1,Mathf.Lerp(0.1f,0.3f,f)),0.03f,0.07f);}catch{}
 }
 /// <summary>
 /// Keeps events with a radius and a frame ("f" or "frame"), turning frames into seconds by fps (30
 /// by default): frame 45 is 1.5 s. Sorted by time; errors are logged and an empty list cached.
 /// </summary>
 static List<Vector2>Radii(string clip){
  if(radiiCache.TryGetValue(clip,out var c))return c;
  c=new List<Vector2>();
  try{
   string path=AnimClip.Folder+"/"+clip+".json";
   if(JAssets.Has(path)){
    var root=MiniJson.Parse(System.IO.File.ReadAllText(JAssets.PathOf(path)));
    float fps=MiniJson.F(MiniJson.Get(root,"fps"),30f);
    var events=MiniJson.Arr(MiniJson.Get(root,"events"));
    if(events!=null)foreach(var e in events){
     var r=MiniJson.Get(e,"r");
     float f=MiniJson.F(MiniJson.Get(e,"f")??MiniJson.Get(e,"frame"),-1f);
     if(r!=null&&f>=0)c.Add(new Vector2(f/fps,MiniJson.F(r,0f)));
    }
    c.Sort((a,b)=>a.x.CompareTo(b.x));
   }
  }catch(Exception e){NRPlugin.Log.LogWarning("sxfx ball radii: "+e.Message);}
  radiiCache[clip]=c;return c;
 }
 static float RadiusAt(List<Vector2>l,float t){
  if(l==null||l.Count==0)return 0;
  // Before the first key the radius is zero until within 0.05 s of it.
  if(t<=l[0].x)return t<l[0].x-0.05f?0:l[0].y;
  // Linear between neighbouring keys; past the last key it holds the last radius.
  for(int i=1;i<l.Count;i++)if(t<=l[i].x)return Mathf.Lerp(l[i-1].y,l[i].y,Mathf.InverseLerp(l[i-1].x,l[i].x,t));
  return l[l.Count-1].y;
 }
 static bool Drawn(Hero.HeroAvatar su){
  // The string is drawn only while one of the bow clips plays, from its nock event to just
  // after its release.
  var ap=su?su.Player:null;var c=ap!=null?ap.Current:null;
  if(c==null||Array.IndexOf(BowClips,c.Name)<0)return false;
  // Release defaults to the clip length; the first nock and the last release win.
  float nock=-1,rel=c.Length;
  foreach(var e in c.Events){if(e.name=="nock"&&nock<0)nock=e.t;else if(e.name=="release")rel=e.t;}
  return nock>=0&&ap.Elapsed>=nock-0.05f&&ap.Elapsed<=rel+0.1f;
 }
}

/*
 * Builds procedural effect meshes and caches each one under a key made from its parameters. Each
 * builder seeds System.Random from its seed, so a seed always rebuilds the same shape. Shapes come
 * from SsBuild tubes and triangles; the cloud uses MdBuild instead. A rim shell is the same shape
 * grown by edge with its winding reversed, so only its inner faces show around the body.
 */
using UnityEngine;
using System.Collections.Generic;
namespace NR.Fx{
/// <summary>Meshes the build kit can't express: taper + spirals (tongue, spike), tube variants (arrow), and a soft cloud.</summary>
public static class SsMesh{static readonly Dictionary<string,Mesh> cache=new Dictionary<string,Mesh>();
 /// <summary>
 /// The cache is reused only while the stored mesh still exists. A destroyed mesh tests false, so
 /// it is rebuilt and its entry overwritten.
 /// </summary>
 static Mesh Get(string key,System.Func<Mesh> make){if(cache.TryGetValue(key,out var m)&&m)return m;m=make();Object.DontDestroyOnLoad(m);cache[key]=m;return m;}
 /// <summary>
 /// Returns a uniform float in [a,b).
 /// </summary>
 static float R(float a,float b,System.Random rnd)=>a+(float)rnd.NextDouble()*(b-a);
 /// <summary>A tongue: smooth tapering tube bending off-axis along a shallow arc, wrapped in an inward-facing rim shell.</summary>
 public static Mesh Tongue(int seed,Color inner,Color rim,float edge=0.055f)=>Get($"tongue{seed}{ColorUtility.ToHtmlStringRGB(inner)}{ColorUtility.ToHtmlStringRGB(rim)}{edge:0.###}",()=>{
  var rnd=new System.Random(seed*131+7);float ox=R(-.2f,.2f,rnd),oz=R(-.2f,.2f,rnd);
  // t samples height along the tongue and rad is its radius profile. The final zero closes the
  // tip.
  var t=new[]{0f,.16f,.36f,.56f,.76f,1f};var rad=new[]{.26f,.31f,.26f,.17f,.085f,0f};
  var outer=new List<Vector3>();var rO=new List<float>();var rI=new List<float>();var inn=new List<Vector3>();
  // The sideways bend grows with u squared, so at u=.5 the offset is .25*ox. Each radius is
  // jittered by ±15%.
  for(int i=0;i<t.Length;i++){float u=t[i];var p=new Vector3(ox*u*u,u,oz*u*u);outer.Add(p);rO.Add(rad[i]*R(.85f,1.15f,rnd));
   // The shell's tip is lifted by 1.6*edge, its base lowered by edge, and each radius grown by
   // edge so it encloses the body.
   inn.Add(p+(i==t.Length-1?Vector3.up*edge*1.6f:Vector3.zero)+(i==0?Vector3.down*edge:Vector3.zero));rI.Add((i==t.Length-1?0f:rO[i]+edge));}
  // Both tubes share the phase, so their rings line up.
  var b=new SsBuild();float phase=R(0,6f,rnd);b.Tube(outer,rO,6,.25f,inner,false,phase);b.Tube(inn,rI,6,.25f,rim,true,phase);return b.Make("tongue");});
 /// <summary>One tongue cut by seed; with edge above zero it is the grown, inward-facing rim shell.</summary>
 public static Mesh TonguePart(int seed,float edge)=>Get($"tonguepart{seed}{edge:0.###}",()=>{
  // The seed formula and draw order match Tongue, so the geometry equals Tongue's body for the
  // same seed.
  var rnd=new System.Random(seed*131+7);float ox=R(-.2f,.2f,rnd),oz=R(-.2f,.2f,rnd);
  var t=new[]{0f,.16f,.36f,.56f,.76f,1f};var rad=new[]{.26f,.31f,.26f,.17f,.085f,0f};
  var outer=new List<Vector3>();var r=new List<float>();
  for(int i=0;i<t.Length;i++){float u=t[i];Vector3 p=new Vector3(ox*u*u,u,oz*u*u);float re=rad[i]*R(.85f,1.15f,rnd);
   // A positive edge applies Tongue's shell growth, and the Tube call below flips the winding.
   if(edge>0){p+=(i==t.Length-1?Vector3.up*edge*1.6f:Vector3.zero)+(i==0?Vector3.down*edge:Vector3.zero);re=i==t.Length-1?0f:re+edge;}
   outer.Add(p);r.Add(re);}
  var b=new SsBuild();b.Tube(outer,r,6,.25f,Color.white,edge>0,R(0,6f,rnd));return b.Make("tongue_part");});
 public static Mesh[] TongueParts(float edge)=>new[]{TonguePart(1,edge),TonguePart(2,edge),TonguePart(3,edge)};
 /// <summary>A lumpy, slightly stretched sphere by seed; with edge above zero it is the grown, inward-facing rim shell.</summary>
 public static Mesh LumpPart(int seed,float edge)=>Get($"lumppart{seed}{edge:0.###}",()=>{
  MdMesh.Ico(1,out var verts,out var idx);var rnd=new System.Random(seed*7919+3);var pts=new Vector3[verts.Count];
  // Each vertex is scaled by a random factor in [.78,1.22] about radius .5, then stretched 1.15 in
  // height.
  for(int i=0;i<verts.Count;i++){float y=1f+.22f*((float)rnd.NextDouble()*2-1);pts[i]=verts[i]*.5f*y;pts[i].y*=1.15f;}
  // A positive edge pushes each vertex out along its icosphere vertex times edge and swaps two
  // corners to face inward.
  var b=new SsBuild();if(edge<=0)for(int i=0;i<idx.Count;i+=3)b.Tri(pts[idx[i]],pts[idx[i+1]],pts[idx[i+2]],Color.white);
  else for(int i=0;i<idx.Count;i+=3)b.Tri(D(idx[i]),D(idx[i+2]),D(idx[i+1]),Color.white);
  Vector3 D(int j)=>pts[j]+verts[j]*edge;
  return b.Make("lump_part");});
 public static Mesh[] LumpParts(float edge)=>new[]{LumpPart(1,edge),LumpPart(2,edge),LumpPart(3,edge)};
 /// <summary>A black stalk tapering along a leaning arc, with two or three smaller claws branching off low on it.</summary>
 public static Mesh Spike(int seed)=>Get($"spike{seed}",()=>{
  var rnd=new System.Random(seed*977+11);var b=new SsBuild();
  // The main stalk has length 1 and base radius .15, tilted slightly off vertical.
  Stalk(Vector3.zero,new Vector3(R(-.06f,.06f,rnd),1,R(-.06f,.06f,rnd)).normalized,1,.15f,R(0,6,rnd));
  // Next(2,4) yields 2 or 3 claws.
  int claws=rnd.Next(2,4);
  for(int k=0;k<claws;k++){float h=R(.18f,.55f,rnd),ang=R(0,6.28f,rnd);
   // Each claw root sits at height h, .07 outward in direction ang.
   Vector3 o=new Vector3(0,h,0)+new Vector3(Mathf.Cos(ang),0,Mathf.Sin(ang))*.07f;
   Vector3 d=(new Vector3(Mathf.Cos(ang),0,Mathf.Sin(ang))*R(.5f,.9f,rnd)+Vector3.up).normalized;
   Stalk(o,d,R(.22f,.42f,rnd),R(.05f,.08f,rnd),R(0,6,rnd));}
  void Stalk(Vector3 root,Vector3 tipDir,float len,float r0,float ph){
   var n=new List<Vector3>();var rn=new List<float>();var outer=new List<Vector3>();var ro=new List<float>();
   // side bends the stalk; right is the fallback when tipDir is nearly parallel to forward.
   Vector3 side=Vector3.Cross(tipDir,Vector3.forward).sqrMagnitude>.01f?Vector3.Cross(tipDir,Vector3.forward).normalized:Vector3.right;
   float lean=R(-.12f,.12f,rnd);const int rings=5;
   // The lean grows with u squared, curving the stalk toward its tip.
   for(int i=0;i<=rings;i++){float u=i/(float)rings;Vector3 c=root+tipDir*len*u+side*lean*len*u*u;
    // The radius falls from r0 to 0 as 1-u^.85, and the second ring is bulged 12%. At u=.4 that
    // gives about .54*r0.
    float rad=r0*Mathf.Lerp(1f,0,Mathf.Pow(u,.85f))*(i==1?1.12f:1f);
    // The rim shell runs .04 past the tip and .03 below the root, with radius plus .035.
    n.Add(c);rn.Add(i==rings?0:rad);outer.Add(c+(i==rings?tipDir*.04f:Vector3.zero)+(i==0?-tipDir*.03f:Vector3.zero));ro.Add(i==rings?0:rad+.035f);}
   b.Tube(n,rn,5,.18f,SsTones.Black,false,ph);b.Tube(outer,ro,5,.18f,SsTones.BlackRim,true,ph);}
  return b.Make("spike");});
 /// <summary>Arrow along +Z: body shaft + three little fletches + a rimmed head, orientation via the transform.</summary>
 public static Mesh Arrow(Color head,Color body,Color rim)=>Get($"arrow{ColorUtility.ToHtmlStringRGB(head)}{ColorUtility.ToHtmlStringRGB(body)}{ColorUtility.ToHtmlStringRGB(rim)}",()=>{
  var b=new SsBuild();
  var axis=new List<Vector3>{new Vector3(0,0,-.5f),new Vector3(0,0,.3f)};
  b.Tube(axis,new float[]{.016f,.016f},6,0,body,false);
  // The rim tube is slightly longer and wider than the shaft.
  b.Tube(new List<Vector3>{new Vector3(0,0,-.505f),new Vector3(0,0,.305f)},new float[]{.026f,.026f},6,0,rim,true);
  Hexa(0,head,false);Hexa(.012f,rim,true);
  // Fletches sit at 30, 150 and 270 degrees around Z.
  for(int k=0;k<3;k++){var q=Quaternion.AngleAxis(k*120+30,Vector3.forward);
   // The ±t2 offset gives each fletch two faces of opposite winding, so it is seen from both
   // sides.
   Vector3 tip=q*new Vector3(0,.012f,-.32f),up=q*new Vector3(0,.075f,-.48f),tail=q*new Vector3(0,.05f,-.58f),root=q*new Vector3(0,.012f,-.5f),t2=q*new Vector3(.008f,0,0);
   b.Tri(tip+t2,up+t2,root+t2,body);b.Tri(up+t2,tail+t2,root+t2,body);b.Tri(tip-t2,root-t2,up-t2,body);b.Tri(up-t2,root-t2,tail-t2,body);}
  // Six points form the head: tip, four around the middle, and a back point. grow pushes each
  // outward, with the tip pushed 1.6 times as far.
  void Hexa(float grow,Color col,bool inside){var p=new[]{new Vector3(0,0,.5f+grow*1.6f),new Vector3(.075f+grow,0,.36f),new Vector3(0,.022f+grow,.3f),new Vector3(-.075f-grow,0,.36f),new Vector3(0,-.022f-grow,.3f),new Vector3(0,0,.27f-grow)};
   void T(int x,int y,int z){if(inside)b.Tri(p[x],p[z],p[y],col);else b.Tri(p[x],p[y],p[z],col);}
   // Four triangles fan from the tip and four from the back point.
   T(0,1,2);T(0,2,3);T(0,3,4);T(0,4,1);T(5,2,1);T(5,3,2);T(5,4,3);T(5,1,4);}
  return b.Make("arrow");});
 /// <summary>Broadhead variant: one long point, a wide middle and two swept barbs at the back.</summary>
 public static Mesh Broadhead(Color head,Color body,Color rim)=>Get($"broadhead{ColorUtility.ToHtmlStringRGB(head)}{ColorUtility.ToHtmlStringRGB(body)}{ColorUtility.ToHtmlStringRGB(rim)}",()=>{
  var b=new SsBuild();
  // eight-point wedge: long point, wide middle, swept barbs
  void Wedge(float grow,Color face,Color under,bool inside){var p=new[]{new Vector3(0,0,1f+grow*2),new Vector3(-.48f-grow,0,.22f),new Vector3(.48f+grow,0,.22f),new Vector3(0,.13f+grow,.3f),new Vector3(0,-.13f-grow,.3f),new Vector3(0,0,.05f-grow),new Vector3(-.6f-grow,0,-.28f-grow),new Vector3(.6f+grow,0,-.28f-grow)};
   void T(int u,int v,int w,Color c){if(inside)b.Tri(p[u],p[w],p[v],c);else b.Tri(p[u],p[v],p[w],c);}
   // Triangles touching the upper point 3 take face, and those touching the lower point 4 take
   // under.
   T(0,2,3,face);T(0,3,1,face);T(0,1,4,under);T(0,4,2,under);T(5,3,2,face);T(5,1,3,face);T(5,4,1,under);T(5,2,4,under);T(2,7,3,face);T(2,4,7,under);T(3,7,5,face);T(5,7,4,under);T(1,3,6,face);T(1,6,4,under);T(3,5,6,face);T(5,4,6,under);}
  // The rim wedge is grown .035, coloured rim on both sides and faces inward.
  Wedge(0,head,body,false);Wedge(.035f,rim,rim,true);
  return b.Make("broadhead");});
 /// <summary>A soft lumpy cloud: a cluster of flattened noisy blobs, shaded lighter where faces point up.</summary>
 public static Mesh Cloud(int seed)=>Get($"cloud{seed}",()=>{
  var rnd=new System.Random(seed*337+5);var bb=new MdBuild{ambient=1f,direct=0f};
  var light=NrK.Hex("B9BBCB");var mid=NrK.Hex("8A8B9E");var dark=NrK.Hex("55526A");
  // There are 4 to 6 lumps; the first is centred at the origin with radius .55.
  int lumps=rnd.Next(4,7);
  for(int l=0;l<lumps;l++){
   Vector3 c=l==0?Vector3.zero:new Vector3(R(-.6f,.6f,rnd),R(-.12f,.18f,rnd),R(-.6f,.6f,rnd));
   float r=l==0?.55f:R(.3f,.48f,rnd);
   MdMesh.Ico(1,out var verts,out var idx);var pts=new Vector3[verts.Count];
   // Vertex distance is jittered by ±16%, and height is squashed to .62.
   for(int i=0;i<verts.Count;i++){float s=1f+.16f*(float)(rnd.NextDouble()*2-1);var p=verts[i]*r*s;p.y*=.62f;pts[i]=c+p;}
   for(int i=0;i<idx.Count;i+=3){var a=pts[idx[i]];var q=pts[idx[i+1]];var d=pts[idx[i+2]];
    var nrm=Vector3.Cross(q-a,d-a).normalized;
    // Upward faces blend mid to light and reach light at y=.9, so y=.625 is halfway. Lower faces
    // blend dark to mid.
    Color col=nrm.y>.35f?Color.Lerp(mid,light,Mathf.InverseLerp(.35f,.9f,nrm.y)):Color.Lerp(dark,mid,Mathf.InverseLerp(-.9f,.35f,nrm.y));
    bb.Tri(a,q,d,col);}}
  return bb.Make("cloud");});
 /// <summary>Unit quad on the XY plane with simple UVs.</summary>
 public static Mesh Quad=>Get("quad",()=>{
  // Built directly rather than through SsBuild.
  var m=new Mesh{name="JJK_ssfx_quad"};
  m.vertices=new[]{new Vector3(-.5f,-.5f,0),new Vector3(.5f,-.5f,0),new Vector3(.5f,.5f,0),new Vector3(-.5f,.5f,0)};
  m.uv=new[]{new Vector2(0,0),new Vector2(1,0),new Vector2(1,1),new Vector2(0,1)};
  m.colors=new[]{Color.white,Color.white,Color.white,Color.white};
  m.triangles=new[]{0,2,1,0,3,2};m.RecalculateNormals();m.RecalculateBounds();return m;});}}

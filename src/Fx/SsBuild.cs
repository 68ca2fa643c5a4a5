/*
 * Collects triangles into parallel vertex, colour, UV and index lists and turns them into a Unity
 * mesh. Tri adds three unshared vertices per triangle, with white vertex colour and the UV that
 * SsPal.Uv gives for the colour. Tube builds rings around a centre line and stitches them through
 * Tri, and Make is called once the lists are filled.
 */
using UnityEngine;
using UnityEngine.Rendering;
using System.Collections.Generic;
namespace NR.Fx{public class SsBuild{public readonly List<Vector3> v=new List<Vector3>();public readonly List<Color> c=new List<Color>();public readonly List<Vector2> uv=new List<Vector2>();public readonly List<int> t=new List<int>();public void Tri(Vector3 a,Vector3 b,Vector3 cc,Color col){int s=v.Count;Vector2 ul=SsPal.Uv(col);v.Add(a);v.Add(b);v.Add(cc);for(int i=0;i<3;i++)c.Add(Color.white);for(int i=0;i<3;i++)uv.Add(ul);t.Add(s);t.Add(s+1);t.Add(s+2);}
/// <summary>A tube along an ordered centre line with per-point radius; twist phase-shifts each ring so a spiral stays smooth.</summary>
public void Tube(IList<Vector3> centre,IList<float> radius,int sides,float twist,Color col,bool inside,float phase=0,IList<float> squash=null){
 int n=centre.Count;var ring=new Vector3[n,sides];
 // The tangent comes from a central difference, and it is one-sided at the two ends.
 for(int i=0;i<n;i++){Vector3 d=(centre[Mathf.Min(i+1,n-1)]-centre[Mathf.Max(i-1,0)]).normalized;
  Vector3 axis=Vector3.Cross(d,Mathf.Abs(d.y)<0.95f?Vector3.up:Vector3.right).normalized;if(Mathf.Abs(d.y)>0.5f)axis=Vector3.Cross(Vector3.forward,d).normalized;
  Vector3 o=Vector3.Cross(axis,d);
  // Squash scales only the axis term, which flattens the ring.
  for(int s=0;s<sides;s++){float ang=phase+s/(float)sides*Mathf.PI*2f+twist*i;float k=squash!=null?squash[i]:1f;ring[i,s]=centre[i]+(axis*Mathf.Cos(ang)*k+o*Mathf.Sin(ang))*radius[i];}}
 // Swapping two corners reverses the winding, so the face points inward.
 void T(Vector3 a,Vector3 q,Vector3 cc){if(inside){Tri(a,cc,q,col);return;}Tri(a,q,cc,col);}
 for(int i=0;i<n-1;i++)for(int s=0;s<sides;s++){int s1=(s+1)%sides;
  // When the next radius is near zero, the tube closes with a fan to that centre point instead of
  // degenerate quads.
  if(radius[i+1]<=1e-4f){T(ring[i,s],centre[i+1],ring[i,s1]);continue;}
  T(ring[i,s],ring[i+1,s],ring[i+1,s1]);T(ring[i,s],ring[i+1,s1],ring[i,s1]);}
 if(radius[0]>1e-4f)for(int s=0;s<sides;s++)T(centre[0],ring[0,s],ring[0,(s+1)%sides]);
}
public Mesh Make(string name){var m=new Mesh{name="JJK_ssfx_"+name};
 // Past 65000 vertices, the mesh switches to 32-bit indices.
 if(v.Count>65000)m.indexFormat=IndexFormat.UInt32;m.SetVertices(v);var co=new Color32[c.Count];for(int i=0;i<co.Length;i++)co[i]=c[i];m.colors32=co;
 m.SetUVs(0,uv);m.SetTriangles(t,0);m.RecalculateNormals();m.RecalculateBounds();return m;}}}

/*
 * Breaks an axis-aligned box into convex polyhedral pieces and turns each piece into a coloured
 * mesh. Shatter starts from BoxPiece, repeatedly takes the largest remaining piece and cuts it
 * with Split. Split clips every face polygon against a plane and closes the opening with a cap
 * polygon ordered by Loop. Build then converts one piece into a flat-shaded mesh and reports its
 * volume.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace NR.Fx
{
    //Convex-polyhedron shatter by recursive plane cuts
    public static class Fracture
    {
        const float Eps=1e-5f;
        //Axis-aligned box as a piece: 6 planar quad faces
        public static Piece BoxPiece(Bounds b){
            Piece p=new Piece();
            Vector3 mn=b.min,mx=b.max;
            // Bit 0 of i picks x, bit 1 picks y and bit 2 picks z from min or max, e.g. V(5) =
            // (mx.x, mn.y, mx.z).
            Vector3 V(int i)=>new Vector3((i&1)==0?mn.x:mx.x,(i&2)==0?mn.y:mx.y,(i&4)==0?mn.z:mx.z);
            // Each quad lists its corners counter-clockwise as seen from outside the box, so
            // Build's computed normals point outward.
            int[][] quads={
                new[]{0,2,3,1},new[]{4,5,7,6},new[]{0,4,6,2},
                new[]{1,3,7,5},new[]{2,6,7,3},new[]{0,1,5,4}};
            foreach(var q in quads)p.faces.Add(new Face{v=new List<Vector3>{V(q[0]),V(q[1]),V(q[2]),V(q[3])},inner=false});
            return p;
        }
        //Cut a convex piece by the plane through `at` with normal `n`.
        //front = n̂·(x-at)>0. Cap is re-closed as an inner face.
        public static void Split(Piece p,Vector3 n,Vector3 at,
            out Piece front,out Piece back){
            // This is a signed distance scaled by the length of n, since n is not normalized here;
            // only its sign and ratios matter.
            float D(Vector3 x)=>Vector3.Dot(n,x-at);
            front=new Piece();back=new Piece();
            List<Vector3> cut=new List<Vector3>();
            foreach(var f in p.faces){
                List<Vector3> pf=new List<Vector3>(),pb=new List<Vector3>();
                int k=f.v.Count;
                for(int i=0;i<k;i++){
                    Vector3 a=f.v[i],c=f.v[(i+1)%k];
                    float da=D(a),dc=D(c);
                    // A vertex within Eps of the plane goes to both sides and also into the cap
                    // point list.
                    if(da>=-Eps)pf.Add(a);
                    if(da<=Eps)pb.Add(a);
                    if(Mathf.Abs(da)<=Eps)cut.Add(a);
                    // An intersection is made only on a strict crossing, at t = da/(da-dc); e.g.
                    // da=2, dc=-1 gives t=2/3 along a→c.
                    if((da>Eps&&dc<-Eps)||(da<-Eps&&dc>Eps)){
                        Vector3 iv=a+(c-a)*(da/(da-dc));
                        pf.Add(iv);pb.Add(iv);cut.Add(iv);
                    }
                }
                // A face lying wholly on the other side yields fewer than 3 points and is dropped.
                if(pf.Count>=3)front.faces.Add(new Face{v=pf,inner=f.inner});
                if(pb.Count>=3)back.faces.Add(new Face{v=pb,inner=f.inner});
            }
            // Neighbouring faces share edges, so cut holds each point more than once; Loop removes
            // the duplicates.
            List<Vector3> cap=Loop(cut,n);
            if(cap!=null){
                // Loop winds the cap counter-clockwise about n, which faces out of the back piece;
                // the front piece's outside is -n, so it gets the reversed order.
                List<Vector3> rev=new List<Vector3>(cap);rev.Reverse();
                front.faces.Add(new Face{v=rev,inner=true});
                back.faces.Add(new Face{v=cap,inner=true});
            }
            // Fewer than 4 faces cannot enclose a volume; a null result tells Shatter the cut
            // failed.
            if(front.faces.Count<4)front=null;
            if(back.faces.Count<4)back=null;
        }
        //Dedupe coplanar points and order them counter-clockwise about
        //their centroid with plane normal n (CCW from outside for n=+out)
        static List<Vector3> Loop(List<Vector3> pts,Vector3 n){
            List<Vector3> u=new List<Vector3>();
            foreach(var x in pts){
                bool dup=false;
                // Points closer than about 3e-5 (squared distance 1e-9) count as the same point.
                foreach(var y in u)if((x-y).sqrMagnitude<1e-9f){dup=true;break;}
                if(!dup)u.Add(x);
            }
            if(u.Count<3)return null;
            Vector3 c=Vector3.zero;
            foreach(var x in u)c+=x;c/=u.Count;
            // The helper axis is switched when n is nearly vertical, so the cross product does not
            // collapse.
            Vector3 e1=Vector3.Cross(n,Mathf.Abs(n.y)<0.9f?Vector3.up:Vector3.right).normalized;
            Vector3 e2=Vector3.Cross(n,e1);
            // Sorting by angle works because a convex cross-section's points lie in convex
            // position around their centroid.
            u.Sort((a,b)=>Mathf.Atan2(Vector3.Dot(a-c,e2),Vector3.Dot(a-c,e1))
                .CompareTo(Mathf.Atan2(Vector3.Dot(b-c,e2),Vector3.Dot(b-c,e1))));
            return u;
        }
        //Recursively cut a box along its longest axis with a jittered plane
        //and a blow bias, until pieces are below a target size
        //(distance-scaled by the impact point: fine near, coarse far)
        //or the piece cap is reached
        public static List<Piece> Shatter(Bounds b,Vector3 blow,float fine,float coarse,
            float reach,int max,System.Random rng){
            float R(float a,float w)=>a+(float)rng.NextDouble()*(w-a);
            List<Piece> done=new List<Piece>();
            List<Piece> work=new List<Piece>{BoxPiece(b)};
            int guard=0;
            while(work.Count>0&&guard++<4000){
                // This picks the piece with the largest longest-extent, so big pieces are cut
                // first.
                int bi=0;float best=-1;
                for(int i=0;i<work.Count;i++){
                    var s=work[i].Box.size;
                    float m=Mathf.Max(s.x,Mathf.Max(s.y,s.z));
                    if(m>best){best=m;bi=i;}
                }
                Piece pc=work[bi];work.RemoveAt(bi);
                Bounds cb=pc.Box;
                Vector3 s2=cb.size;
                float m2=Mathf.Max(s2.x,Mathf.Max(s2.y,s2.z));
                float dist=Vector3.Distance(cb.center,blow);
                // For example fine=0.1, coarse=0.5, reach=2 and dist=1 give t=0.5 and target 0.3.
                float target=Mathf.Lerp(fine,coarse,Mathf.Clamp01(dist/Mathf.Max(0.01f,reach)));
                // The +2 makes sure the next cut cannot push the piece count past max.
                if(m2<=target||done.Count+work.Count+2>max){done.Add(pc);continue;}
                Vector3 ax=s2.x>=s2.y&&s2.x>=s2.z?Vector3.right:
                    (s2.y>=s2.z?Vector3.up:Vector3.forward);
                Vector3 meridian=cb.center-blow;
                // If the centre coincides with the blow point, a random direction is used instead.
                meridian=meridian.sqrMagnitude>1e-6f?meridian.normalized:UnityEngine.Random.onUnitSphere;
                Vector3 n=(ax+new Vector3(R(-.55f,.55f),R(-.55f,.55f),R(-.55f,.55f))).normalized;
                // Half the time, 60% of the normal's component along the blow direction is
                // removed.
                if(rng.NextDouble()<.5)n=(n-meridian*Vector3.Dot(n,meridian)*.6f).normalized;
                // The plane passes within 18% of each extent from the box centre.
                Vector3 at=cb.center+new Vector3(s2.x*R(-.18f,.18f),s2.y*R(-.18f,.18f),s2.z*R(-.18f,.18f));
                Piece f,bk;Split(pc,n,at,out f,out bk);
                if(f==null||bk==null){done.Add(pc);continue;}
                work.Add(f);work.Add(bk);
            }
            // Pieces still waiting when the guard stops the loop are returned uncut.
            done.AddRange(work);
            return done;
        }
        //Build a mesh from a piece: fan-triangulated faces (one mesh vertex set
        //per polygon), outside tone on outer faces, dark inner on caps.
        //Also returns the volume (centroid fan sum / 6).
        public static Mesh Build(Piece p,Func<Vector3,Vector3> toWorld,Vector3 origin,
            Color outside,Color inner,out float volume){
            List<Vector3> V=new List<Vector3>(),N=new List<Vector3>();
            List<Color> C=new List<Color>();
            List<int> T=new List<int>();
            volume=0f;
            foreach(var f in p.faces){
                int k=f.v.Count;
                if(k<3)continue;
                Vector3[] w=new Vector3[k];
                for(int i=0;i<k;i++)w[i]=toWorld(f.v[i])-origin;
                Vector3 nrm=Vector3.zero;
                for(int i=0;i<k;i++){Vector3 a=w[i],c=w[(i+1)%k];
                    // Newell's method gives a normal that also works for slightly non-planar
                    // polygons.
                    nrm.x+=(a.y-c.y)*(a.z+c.z);nrm.y+=(a.z-c.z)*(a.x+c.x);
                    nrm.z+=(a.x-c.x)*(a.y+c.y);}
                // Zero-area polygons are skipped.
                if(nrm.sqrMagnitude<1e-14f)continue;
                nrm.Normalize();
                int b=V.Count;
                // Each polygon gets its own vertices, so normals stay flat per face.
                for(int i=0;i<k;i++){V.Add(w[i]);N.Add(nrm);C.Add(f.inner?inner:outside);}
                for(int i=1;i<k-1;i++){T.Add(b);T.Add(b+i);T.Add(b+i+1);
                    // Each triangle adds the signed tetrahedron volume against origin; over a
                    // closed surface the sum equals the enclosed volume.
                    volume+=Vector3.Dot(w[0],Vector3.Cross(w[i],w[i+1]))/6f;}
            }
            // Twelve indices make four triangles, the fewest a closed solid can have.
            if(T.Count<12)return null; //degenerate sliver
            volume=Mathf.Abs(volume);
            Mesh m=new Mesh{name="JJK_fragment"};
            m.SetVertices(V);m.SetNormals(N);m.SetColors(C);m.SetTriangles(T,0);
            m.RecalculateBounds();
            return m;
        }
        public class Face{public List<Vector3> v;public bool inner;}
        public class Piece{
            public readonly List<Face> faces=new List<Face>();
            /// <summary>
            /// Shared corners are counted once per face, so this is a weighted average of the
            /// corners, not the true centroid.
            /// </summary>
            public Vector3 Centre{get{Vector3 s=Vector3.zero;int n=0;
                foreach(var f in faces)foreach(var x in f.v){s+=x;n++;}
                return n>0?s/n:Vector3.zero;}}
            /// <summary>
            /// Recomputed on every access; a piece with no vertices yields a default Bounds.
            /// </summary>
            public Bounds Box{get{bool first=true;Bounds bb=new Bounds();
                foreach(var f in faces)foreach(var x in f.v){
                    if(first){bb=new Bounds(x,Vector3.zero);first=false;}
                    else bb.Encapsulate(x);}
                return bb;}}
        }
    }
}

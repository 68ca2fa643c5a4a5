using System;
using System.Collections.Generic;
using NR.Fx;
using UnityEngine;
using Xunit;

namespace Selbezo.Tests
{
    /// <summary>Rules the effects are built on: curves from NrCurves.C hit their keys, and the shared
    /// meshes are well formed.</summary>
    public class EffectsCoreTests
    {
        [Fact]
        public void CurveFromPairsPassesThroughItsKeysWithoutOvershoot()
        {
            // A pop with a 1.1 peak (as MdErase builds it) and a shrink to 0: size over life must hit
            // each key and never swell past the highest one nor drop below the lowest.
            float[] pairs = { 0f, 0.3f, 0.14f, 1.1f, 0.3f, 1f, 0.55f, 0.95f, 1f, 0f };
            var c = NrCurves.C(pairs);
            for (int i = 0; i < pairs.Length; i += 2)
                Assert.Equal(pairs[i + 1], c.Evaluate(pairs[i]), 4);
            for (int s = 0; s <= 200; s++)
            {
                float v = c.Evaluate(s / 200f);
                Assert.InRange(v, -1e-4f, 1.1f + 1e-4f);
            }
        }

        [Fact]
        public void LibraryMeshesIndexTheirOwnVerticesAndFaceTheirNormals()
        {
            var meshes = new List<Mesh> { NrMesh.Sphere, NrMesh.Ball, NrMesh.Band, NrMesh.BandThin, NrMesh.Ring,
                NrMesh.Crescent, NrMesh.Cube, NrMesh.Shard, NrMesh.Spiral, NrMesh.Rock(1), NrMesh.Blob(2) };
            meshes.AddRange(NrMesh.Blobs);
            meshes.AddRange(NrMesh.Rocks);
            foreach (var m in meshes)
            {
                var v = m.vertices;
                var n = m.normals;
                var t = m.triangles;
                Assert.True(t.Length > 0 && t.Length % 3 == 0, m.name);
                Assert.Equal(v.Length, n.Length);
                Assert.All(t, i => Assert.InRange(i, 0, v.Length - 1));
                for (int i = 0; i < t.Length; i += 3)
                {
                    // The winding decides which side is drawn under back-face culling; it must agree
                    // with the normals the lighting uses. Zero-area triangles have no side.
                    var f = Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]);
                    if (f.sqrMagnitude < 1e-12f) continue;
                    Assert.True(Vector3.Dot(f, n[t[i]] + n[t[i + 1]] + n[t[i + 2]]) > 0f, m.name + " triangle " + i / 3);
                }
            }
        }

        [Fact]
        public void SmoothNormalsAreUnitAndSharedByVerticesAtOnePosition()
        {
            foreach (var m in new[] { NrMesh.Cube, NrMesh.Sphere })
            {
                var v = m.vertices;
                var n = NrMesh.SmoothNormals(m);
                Assert.Equal(v.Length, n.Length);
                for (int i = 0; i < v.Length; i++)
                {
                    Assert.Equal(1f, n[i].magnitude, 3);
                    for (int j = i + 1; j < v.Length; j++)
                        if ((v[i] - v[j]).sqrMagnitude == 0f)
                            Assert.True((n[i] - n[j]).sqrMagnitude < 1e-8f, m.name + " vertices " + i + "," + j);
                }
            }
            // A cube corner meets three faces at right angles, so its smooth normal is the diagonal.
            var cv = NrMesh.Cube.vertices;
            var cn = NrMesh.SmoothNormals(NrMesh.Cube);
            for (int i = 0; i < cv.Length; i++)
            {
                var diag = new Vector3(Math.Sign(cv[i].x), Math.Sign(cv[i].y), Math.Sign(cv[i].z)) / Mathf.Sqrt(3f);
                Assert.True((cn[i] - diag).sqrMagnitude < 1e-6f, "corner " + cv[i]);
            }
        }
    }
}

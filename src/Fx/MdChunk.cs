using System.Collections.Generic;
using NR.Abilities;
using UnityEngine;
using UnityEngine.Rendering;

namespace NR.Fx;

// Thrown rim chunks land and stay physical. One shared pool (Max): once it is full, the oldest chunk is
// removed for the newest. After their life, chunks sink into the ground and are gone.
public class MdChunk : MonoBehaviour
{
    private const int Max = 160;
    private static readonly List<GameObject> all = new();

    public float life = 10f;
    public float coolAt = 2.5f;             // seconds after the throw when the chunk swaps to the cool material
    public Material cool;
    private float t;
    private Vector3 scale;

    public static GameObject Throw(Vector3 p, Vector3 v, float s, Material mat, float life, Mesh mesh, Material[] mats = null)
    {
        var go = new GameObject("JJK_md_chunk"); go.layer = 20; go.transform.position = p;
        go.transform.rotation = Random.rotation;
        go.transform.localScale = new Vector3(s * Random.Range(0.85f, 1.30f), s * Random.Range(0.60f, 1.00f), s * Random.Range(0.85f, 1.30f));
        var mf = go.AddComponent<MeshFilter>(); mf.sharedMesh = mesh;                 // one shared mesh for all chunks
        var mr = go.AddComponent<MeshRenderer>();
        // Only shared materials are assigned, so every chunk draws with the same material objects
        // and none is cloned per chunk.
        if (mats != null) mr.sharedMaterials = mats;                                  // a shared material set
        else mr.sharedMaterial = mat;                                                 // single shared tint (sharedMaterial -- NEVER color, which clones one material per chunk)
        mr.shadowCastingMode = ShadowCastingMode.On; mr.receiveShadows = true;
        var bc = go.AddComponent<BoxCollider>(); bc.size = new Vector3(0.78f, 0.56f, 0.78f);
        // Mass grows with the cube of the size and is clamped to 0.2..120; s = 0.2 gives 0.008 *
        // 2400 = 19.2.
        var rb = go.AddComponent<Rigidbody>(); rb.mass = Mathf.Clamp(s * s * s * 2400f, 0.2f, 120f);      // a stone-ish chunk
        rb.drag = 0.05f; rb.angularDrag = 0.5f; rb.interpolation = RigidbodyInterpolation.Interpolate;
        rb.collisionDetectionMode = CollisionDetectionMode.Continuous;                // a throw this fast tunnels thin geometry on a discrete scan
        rb.velocity = v; rb.angularVelocity = Random.insideUnitSphere * 8f;
        var ch = go.AddComponent<MdChunk>(); ch.life = life;
        all.Add(go);
        // The oldest entry is dropped first, so the 161st throw destroys the chunk at index 0;
        // entries already destroyed are skipped by the null check.
        while (all.Count > Max) { var old = all[0]; all.RemoveAt(0); if (old) Object.Destroy(old); }   // the rim expires, it doesn't pile up without bound
        return go;
    }

    // Throws a copy of a mesh with its materials as a physical chunk that owns the mesh. Null if the mesh is gone.
    public static GameObject ThrowMesh(Vector3 p, Quaternion rot, Vector3 v, Mesh mesh, Material[] mats, float life)
    {
        if (!mesh) return null;
        var go = new GameObject("JJK_md_chunk"); go.layer = 20; go.transform.SetPositionAndRotation(p, rot);
        var mf = go.AddComponent<MeshFilter>(); mf.sharedMesh = mesh;
        var mr = go.AddComponent<MeshRenderer>(); mr.sharedMaterials = mats;
        mr.shadowCastingMode = ShadowCastingMode.On; mr.receiveShadows = true;
        var b = mesh.bounds;
        // The collider is 85% of the mesh bounds but never under 0.1 on any axis, so a flat sliver
        // still has something to collide with.
        var bc = go.AddComponent<BoxCollider>(); bc.center = b.center; bc.size = Vector3.Max(b.size * 0.85f, Vector3.one * 0.1f);
        // Volume-based mass clamped to 1..160; a 1 x 0.5 x 1 bounds gives 0.5 * 1400 = 700, which
        // clamps to 160.
        var rb = go.AddComponent<Rigidbody>(); rb.mass = Mathf.Clamp(b.size.x * b.size.y * b.size.z * 1400f, 1f, 160f);
        rb.drag = 0.05f; rb.angularDrag = 0.5f; rb.interpolation = RigidbodyInterpolation.Interpolate;
        rb.collisionDetectionMode = CollisionDetectionMode.Continuous;                 // the throw is fast; the discrete scan tunnels thin world geometry
        rb.velocity = v; rb.angularVelocity = Random.insideUnitSphere * 5f;
        var ch = go.AddComponent<MdChunk>(); ch.life = life;                          // shared pool: the rim expires
        // The chunk owns the mesh it was given, so the caller must not destroy or reuse that mesh
        // afterwards.
        go.AddComponent<Craters.MeshOwner>().mesh = mesh;
        all.Add(go);
        while (all.Count > Max) { var old = all[0]; all.RemoveAt(0); if (old) Object.Destroy(old); }
        return go;
    }

    /// <summary>
    /// Destroy is deferred, so OnDestroy removals run after the list is already cleared and find
    /// nothing.
    /// </summary>
    public static void ClearAll()
    {
        foreach (var c in all) if (c) Object.Destroy(c);
        all.Clear();
    }

    private void Start() { scale = transform.localScale; }

    private void Update()
    {
        t += Time.deltaTime;
        // Out of battle, chunks vanish.
        if (!NRAbility.InBattle && t > 0.5f) { Object.Destroy(gameObject); return; }
        // Cool is cleared after the swap, so the material is set only once.
        if (cool && t >= coolAt) { var mr = GetComponent<MeshRenderer>(); if (mr) mr.sharedMaterial = cool; cool = null; }
        if (t < life) return;
        var rb = GetComponent<Rigidbody>();
        // The chunk turns kinematic and its collider is disabled before sinking, so physics does
        // not fight the downward move or push it back up.
        if (rb && !rb.isKinematic) { rb.isKinematic = true; var col = GetComponent<Collider>(); if (col) col.enabled = false; }
        // Over 1.6 s the scale follows 1 - k²: at k = 0.5 it is 0.75, at k = 1 it is 0 and the
        // chunk is destroyed.
        float k = (t - life) / 1.6f; // sinks gently into the earth and is gone (no scale-to-zero pop)
        transform.position += Vector3.down * 0.3f * Time.deltaTime;
        transform.localScale = scale * Mathf.Clamp01(1f - k * k);
        if (k >= 1f) Object.Destroy(gameObject);
    }

    /// <summary>
    /// This also covers chunks destroyed elsewhere, so the pool never counts dead entries.
    /// </summary>
    private void OnDestroy() { all.Remove(gameObject); }
}

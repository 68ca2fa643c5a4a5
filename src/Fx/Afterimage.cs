using UnityEngine;
using UnityEngine.Rendering;

namespace NR.Fx
{
    /// <summary>
    /// Bakes a unit's skinned meshes into a fading additive ghost copy.
    /// </summary>
    public static class Afterimage
    {
        static Material ghostMat;

        /// <summary>
        /// Spawns a ghost of the unit's current pose that fades out over life seconds.
        /// </summary>
        public static GameObject Spawn(GameObject unitRoot, Color color, float life = 0.45f,
            float scaleUp = 1f)
        {
            if (!unitRoot) return null;
            // One additive material is shared by every ghost and created the first time it is
            // needed.
            if (!ghostMat) ghostMat = FxMat.Get("", Blend.Additive, Color.white, false, 10);
            var root = new GameObject("JJK_Afterimage");
            root.transform.position = unitRoot.transform.position;
            var smrs = unitRoot.GetComponentsInChildren<SkinnedMeshRenderer>();
            int made = 0;
            foreach (var smr in smrs)
            {
                if (!smr || !smr.enabled || !smr.gameObject.activeInHierarchy || !smr.sharedMesh) continue;
                // Outline renderers are skipped so the ghost does not get a doubled shell.
                if (smr.name.StartsWith("JJK_Outline")) continue;
                // A mesh that is not readable may fail to bake, so it is skipped.
                if (!smr.sharedMesh.isReadable) continue;
                // Off-screen renderers are skipped once at least one ghost part exists.
                if (!smr.isVisible && made > 0) continue;
                var mesh = new Mesh { name = "ghost" };
                // A bake that throws discards the new mesh so it is not leaked.
                try { smr.BakeMesh(mesh); }
                catch { UnityEngine.Object.Destroy(mesh); continue; }

                var g = new GameObject("g");
                g.transform.SetParent(root.transform, false);
                g.transform.position = smr.transform.position;
                g.transform.rotation = smr.transform.rotation;
                var mf = g.AddComponent<MeshFilter>();
                mf.sharedMesh = mesh;
                var mr = g.AddComponent<MeshRenderer>();
                // One ghost material per sub-mesh.
                var mats = new Material[mesh.subMeshCount];
                for (int i = 0; i < mats.Length; i++) mats[i] = ghostMat;
                mr.sharedMaterials = mats;
                mr.shadowCastingMode = ShadowCastingMode.Off;
                mr.receiveShadows = false;
                g.AddComponent<GhostMeshCleanup>().mesh = mesh;
                made++;
                // At most thirteen parts per ghost, which caps the cost of each spawn.
                if (made > 12) break;
            }
            if (scaleUp != 1f) root.transform.localScale = Vector3.one * scaleUp;
            FxFade.On(root, color, life, new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(0.15f, 0.8f), new Keyframe(1f, 0f)));
            // Lifetime is a little longer than the fade so the fade reaches zero before removal.
            FxLife.On(root, life + 0.05f);
            return root;
        }

        /// <summary>
        /// Destroys the baked mesh together with its ghost object.
        /// </summary>
        class GhostMeshCleanup : MonoBehaviour { public Mesh mesh; void OnDestroy() { if (mesh) Destroy(mesh); } }
    }
}

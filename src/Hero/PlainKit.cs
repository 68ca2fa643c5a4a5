/*
 * Makes copies of a unit and strengthens units. Clone spawns another unit from the owner's
 * blueprint on the same team, removes its placement effects and ability objects, and sets its
 * health from a share of the owner's. Drawn collects the renderers that are actually visible;
 * Statue bakes them into a static object; Boost writes permanent entries into MoveKit's Boost and
 * Armour tables, which Filter applies. PlainBuff is a component that heals its unit each frame
 * during battle.
 */
using System.Collections.Generic;
using Landfall.TABS;
using NR.Abilities;
using UnityEngine;

namespace NR.Hero
{
    // Shadow body doubles.
    public static class PlainKit
    {
        public static Unit Clone(Unit owner, Vector3 at, float yaw, float healthShare)
        {
            UnitBlueprint bp = owner ? owner.unitBlueprint : null;
            if (!bp)
            {
                return null;
            }
            Unit u = null;
            try
            {
                // The spawn point is lifted 0.05. A thrown exception is logged and leads to a null
                // return.
                bp.Spawn(at + Vector3.up * 0.05f, Quaternion.Euler(0f, yaw, 0f), owner.Team, out u,
                    1f, false, true, 0, default(TFBGames.UnitPoolInfo?));
            }
            catch (System.Exception e)
            {
                NRPlugin.Log.LogWarning("plain clone: " + e.Message);
            }
            if (!u)
            {
                return null;
            }
            foreach (PlacementSpawnEffects p in u.GetComponentsInChildren<PlacementSpawnEffects>(true))
            {
                if (p)
                {
                    // The whole GameObject holding each effect or ability is destroyed, not just
                    // the component.
                    Object.Destroy(p.gameObject);
                }
            }
            foreach (NRAbility ab in u.GetComponentsInChildren<NRAbility>(true))
            {
                if (ab)
                {
                    Object.Destroy(ab.gameObject);
                }
            }
            if (u.data && owner.data && owner.data.maxHealth > 0f)
            {
                // Health has a floor of 60. Owner max 500 with share 0.3 gives 150, while share
                // 0.05 gives 25 and is raised to 60.
                float hp = Mathf.Max(60f, owner.data.maxHealth * healthShare);
                u.data.health = hp;
                u.data.maxHealth = hp;
            }
            return u;
        }

        // Drawn renderers only; LOD1..n are alternate meshes of the same model (would draw double).
        // Particle, trail and line renderers are skipped.
        public static List<Renderer> Drawn(Unit u)
        {
            var list = new List<Renderer>();
            if (!u)
            {
                return list;
            }
            HeroLook look = u.GetComponent<HeroLook>();
            // When HeroLook has a non-plain avatar, the avatar's renderers are the ones collected
            // instead of the unit's.
            GameObject root = look && !look.Plain && look.Avatar ? look.Avatar.gameObject : u.gameObject;
            var lod = new HashSet<Renderer>();
            foreach (LODGroup lg in root.GetComponentsInChildren<LODGroup>())
            {
                LOD[] lods = lg.GetLODs();
                // Starting at 1 keeps LOD0 and excludes every other level.
                for (int i = 1; i < lods.Length; i++)
                {
                    foreach (Renderer r in lods[i].renderers)
                    {
                        if (r)
                        {
                            lod.Add(r);
                        }
                    }
                }
            }
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>())
            {
                if (!r || !r.enabled || r.forceRenderingOff || !r.gameObject.activeInHierarchy
                    || lod.Contains(r) || r is ParticleSystemRenderer || r is TrailRenderer
                    || r is LineRenderer)
                {
                    continue;
                }
                list.Add(r);
            }
            return list;
        }

        // Bake a unit's posed mesh into a static copy standing at ground.
        public static GameObject Statue(Unit u, Vector3 ground, float yaw, List<Mesh> meshes)
        {
            if (!u || !u.data || !u.data.mainRig)
            {
                return null;
            }
            var g = new GameObject("JJK_plain_copy");
            HeroLook look = u.GetComponent<HeroLook>();
            // The copy starts where the unit is drawn: at the avatar when there is one, otherwise
            // at the ground below the main rig.
            Vector3 drawn = look && !look.Plain && look.Avatar
                ? look.Avatar.transform.position : Combat.Ground(u.data.mainRig.position);
            Vector3 fwd = Combat.Forward(u);
            // Parts are placed in world space under g at the unit's pose. Moving g afterwards
            // carries them along with their layout intact.
            g.transform.SetPositionAndRotation(drawn, Quaternion.LookRotation(fwd, Vector3.up));
            foreach (Renderer r in Drawn(u))
            {
                Mesh m = null;
                Matrix4x4 mat;
                SkinnedMeshRenderer smr = r as SkinnedMeshRenderer;
                if (smr != null)
                {
                    if (!smr.sharedMesh)
                    {
                        continue;
                    }
                    m = new Mesh { name = "JJK_plain_copy" };
                    // Baked meshes are new objects and go into meshes for the caller to free;
                    // shared meshes from MeshFilters are reused and not added.
                    smr.BakeMesh(m);
                    meshes?.Add(m);
                    mat = Matrix4x4.TRS(smr.transform.position, smr.transform.rotation, Vector3.one);
                }
                else
                {
                    MeshFilter mf = r.GetComponent<MeshFilter>();
                    if (!mf || !mf.sharedMesh)
                    {
                        continue;
                    }
                    m = mf.sharedMesh;
                    mat = r.transform.localToWorldMatrix;
                }
                var part = new GameObject("part") { layer = r.gameObject.layer };
                part.transform.SetParent(g.transform, false);
                part.transform.position = mat.GetColumn(3);
                part.transform.rotation = mat.rotation;
                part.transform.localScale = mat.lossyScale;
                part.AddComponent<MeshFilter>().sharedMesh = m;
                MeshRenderer mr = part.AddComponent<MeshRenderer>();
                mr.sharedMaterials = r.sharedMaterials;
                var mpb = new MaterialPropertyBlock();
                r.GetPropertyBlock(mpb);
                // Copying the property block carries any per-renderer overrides over to the copy.
                mr.SetPropertyBlock(mpb);
            }
            g.transform.SetPositionAndRotation(ground, Quaternion.Euler(0f, yaw, 0f));
            return g;
        }

        // Permanent outgoing damage multiplier and armour; never lowers an existing boost
        // or raises an existing armour value.
        public static void Boost(Unit u, float hit, float armour)
        {
            if (!u)
            {
                return;
            }
            float cur = MoveKit.BoostOf(u);
            // An until of float.MaxValue makes the boost permanent. An existing 1.5 with hit 1.2
            // stays 1.5, while an expired boost reads as 1 and is replaced.
            MoveKit.Boost[u] = new Vector2(float.MaxValue, Mathf.Max(cur, hit));
            // A missing entry counts as 1, so an existing 0.8 with armour 0.6 becomes 0.6, and
            // armour 1.2 on a fresh unit stays 1.
            MoveKit.Armour[u] = Mathf.Min(MoveKit.Armour.TryGetValue(u, out float a) ? a : 1f, armour);
        }

    }

    // Regenerates a unit's health while in battle; keeps the larger of existing and new rates.
    public class PlainBuff : MonoBehaviour
    {
        public Unit unit;
        public float until = float.MaxValue;
        public float regen;

        public static PlainBuff On(PlainLook l, float regenPerSecond)
        {
            if (!l)
            {
                return null;
            }
            // Each object keeps one buff, reused across calls, and its rate only ever rises.
            PlainBuff pb = l.GetComponent<PlainBuff>(); if (!pb) pb = l.gameObject.AddComponent<PlainBuff>();
            pb.unit = l.Unit;
            pb.regen = Mathf.Max(pb.regen, regenPerSecond);
            return pb;
        }

        private void Update()
        {
            DataHandler d = unit ? unit.data : null;
            if (!d || d.Dead || d.maxHealth <= 0f || !NRAbility.InBattle || Time.time > until)
            {
                return;
            }
            // regen is a fraction of max health per second: 0.02 on 500 max heals 10 per second,
            // capped at max health.
            d.health = Mathf.Min(d.maxHealth, d.health + d.maxHealth * regen * Time.deltaTime);
        }
    }
}

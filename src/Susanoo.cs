/*
 * Adds the combat behaviour for the Susanoo ability. CollisionDam deals fixed contact damage to
 * living enemy units. The Susanoo move adds health to the parent unit and tints its visuals.
 * Chakra holds the colour Susanoo uses, and the shown code reads only that colour.
 */
using Landfall.TABS;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using SLMA;
using FhpSLib.BundleModCore;
using Landfall.TABS.UnitEditor;
using Landfall.TABS.Audio;
using UnityEngine.Rendering;
using System;
using HarmonyLib;
using DM;
using Landfall.TABS.AI;
using Object = UnityEngine.Object;
using System.Linq;
using Landfall.TABS.GameMap;

/// <summary>
/// Needs a Rigidbody so Unity reports collisions. Start adds a kinematic one if there is none, so
/// the collider follows its parent without physics moving it.
/// </summary>
public class CollisionDam : MonoBehaviour//须佐能乎的碰撞伤害
{
    /// <summary>
    /// Read first in OnCollisionEnter, so it must be set before any collision happens.
    /// </summary>
    public Unit owner;
    public void Start()
    {
        if (!GetComponent<Rigidbody>())
            gameObject.AddComponent<Rigidbody>().isKinematic = true;
    }
    public void Update()
    {
    }
    private void OnCollisionEnter(UnityEngine.Collision col)
    {
        Unit unit;
        // Hits only units whose root has a Unit, that are alive, that have a rigidbody, and that
        // are on another team than owner.
        if (!owner.dead && col.rigidbody && col.transform.root.TryGetComponent<Unit>(out unit) && !unit.data.Dead && unit.data.team != owner.Team)
        {
            // Deals a flat 85 damage, using this part's own velocity as the hit direction.
            unit.data.healthHandler.TakeDamage(85, GetComponentInChildren<Rigidbody>().velocity, owner, DamageType.Normal);
            GetComponentInChildren<CollisionSound>().DoEffect(col.transform, col, 1);
            GetComponentInChildren<ParticleSystem>().Play();
        }
    }
}
public class Susanoo:Move//增加生命上限和现有生命
{
    public Chakra chakra;
    /// <summary>
    /// Adds 24000 health and raises maxHealth to match if it is now higher. For example, health
    /// 1000 and max 1500 become health 25000 and max 25000.
    /// </summary>
    public override void DoMove(Rigidbody enemyWeapon, Rigidbody enemyTorso, DataHandler targetData)
    {
        base.GetComponentInParent<Unit>().data.health += 24000;
        if (base.GetComponentInParent<Unit>().data.health > base.GetComponentInParent<Unit>().data.maxHealth)
            base.GetComponentInParent<Unit>().data.maxHealth = base.GetComponentInParent<Unit>().data.health;
    }
    public void Start()
    {
        // Uses a random colour unless a Chakra is found in the parents, in which case its colour
        // is used.
        Color color = UnityEngine.Random.ColorHSV();
        if (base.GetComponentInParent<Chakra>())
        {
            chakra = base.GetComponentInParent<Chakra>();
            color = chakra.color;
        }
        Debug.Log(color);
        // Assumes a child at index 1 that holds the particles and meshes to tint.
        var particles = transform.GetChild(1).GetComponentsInChildren<ParticleSystem>();//改变这些系统的颜色
        for (int i = 0; i < particles.Length; i++)
        {
            particles[i].startColor = color;
            Debug.Log(particles[i].startColor);
        }
        foreach (MeshRenderer meshRenderer in transform.GetChild(1).GetComponentsInChildren<MeshRenderer>())
        {
            List<Material> mats = new();
            foreach (var mat in meshRenderer.materials)
            {
                // Each material is copied, tinted through _Color, and the whole array is assigned
                // back so the renderer uses the copies.
                Material newmat = new(mat);
                newmat.SetColor("_Color", color);
                mats.Add(newmat);
            }
            meshRenderer.materials = mats.ToArray();
        }

    }
}
public class Chakra : MonoBehaviour
{
    public Color color;
    public float amount;
}

/*
 * Changes ability prefabs after they are loaded, choosing what to change by the exact GameObject
 * name. The 须佐能乎 object gets contact damage on its box colliders and the Susanoo move. In the 雷切
 * object, a chain of events is linked up: the delayed event triggers a dodge, the unit collision
 * event spawns an object, and that spawn makes an explosion. Objects with any other name are left
 * unchanged.
 */
using Landfall.Modding;
using Landfall.TABS;
using Landfall.TABS.GameMap;
using Landfall.TABS.UnitEditor;
using ModMapCore;
using SLMA;
using SLMA.ModifyBase;
using UnityEngine;
using Random = UnityEngine.Random;
using Landfall.TABS.AI;
using System;
using DM;

namespace Selbezo
{
    public static class 预制
    {
        /*
         * 除了须佐能乎的碰撞伤害外，对每一种技能效果基础属性加成。
         */
        public static void Alls(GameObject gameObject)
        {
            if (gameObject.name == "须佐能乎")
            {
                // Every child BoxCollider gets its own CollisionDam, so each part of the body can
                // deal hits on contact.
                foreach (BoxCollider boxCollider in gameObject.GetComponentsInChildren<BoxCollider>()) boxCollider.gameObject.AddComponent<CollisionDam>();
                gameObject.AddComponent<Susanoo>();
            }
            // Each GetComponentInChildren call returns only the first match, and the lambdas look
            // components up when they fire, not when they are added.
            if (gameObject.name == "雷切")
            {
                //开启雷切后的闪避
                gameObject.GetComponent<DelayEvent>().delayedEvent.AddListener(() => gameObject.GetComponentInChildren<DodgeMove>().DoMove());
                //添加雷切致死释放后的闪避
                gameObject.GetComponentInChildren<AddCollisionEventToUnit>().eventToCall.AddListener(() => gameObject.GetComponentInChildren<SpawnObject>().SpawnUpwardsOnTarget());
                //修改致死气浪cd
                gameObject.GetComponentInChildren<AddCollisionEventToUnit>().cd = 15f;
                //添加致死气浪爆炸
                gameObject.GetComponentInChildren<SpawnObject>().spawnEvent.AddListener(() => gameObject.GetComponentInChildren<Explosion>().Explode());
                // These values are set on the same Explosion that the spawn listener above calls.
                gameObject.GetComponentInChildren<Explosion>().damage = 650f;
                gameObject.GetComponentInChildren<Explosion>().percentDamage = 0.1f;
            }
        }
    }
}

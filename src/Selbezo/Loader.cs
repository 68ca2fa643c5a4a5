/*
 * Sets up the mod once when the plugin wakes. It initialises UManager with the base game's content
 * database and applies every Harmony patch in the assembly. It then adds UManager's handlers for
 * weapons, clothes, combat moves, projectiles and post-spawn code to the matching GOSLMA
 * delegates. Finally it runs UManager.EditBlueprint on each UnitBlueprint already loaded and logs
 * that loading finished.
 */
using BepInEx;
using HarmonyLib;
using Landfall.TABS;
using SLMA;
using UnityEngine;

namespace Selbezo
{
    [BepInPlugin("Selbezo", "Selbezo", "1.0.0")]
    //这三个字符串代表了MOD的ID、名字以及版本。在其他地方可以通过这个ID调用你的MOD
    internal class Loader : BaseUnityPlugin
    {
        private void Awake()
        {
            SLMALoader.GetInstance();
            //获取SFT原版的数据库
            var LandfallContentDatabase = DM.ContentDatabase.Instance().LandfallContentDatabase;
            // UManager gets the database before the patches are applied or its handlers are
            // attached.
            UManager.Init(LandfallContentDatabase);
            ((Harmony) new Harmony(UManager.modname)).PatchAll();
            // Delegate.Combine puts UManager's handler first, so it runs before any handler
            // already on the delegate. If the delegate was null, the result is just UManager's
            // handler. The cast is needed because Combine returns a plain Delegate. The four lines
            // below follow the same pattern.
            GOSLMA.EditWeapons = (System.Action<GameObject, Team, Unit, MeleeWeapon, RangeWeapon, DM.LandfallContentDatabase>) System.Delegate.Combine((System.Action<GameObject, Team, Unit, MeleeWeapon, RangeWeapon, DM.LandfallContentDatabase>)UManager.EditWeapons, GOSLMA.EditWeapons);//注册编辑武器
            GOSLMA.EditClothes = (System.Action<GameObject, CharacterItem, PropItemData, Unit, int, DM.LandfallContentDatabase>) System.Delegate.Combine((System.Action<GameObject, CharacterItem, PropItemData, Unit, int, DM.LandfallContentDatabase>)UManager.EditClothes, GOSLMA.EditClothes);//注册编辑装备
            GOSLMA.EditCombatMoves = (System.Action<GameObject, int, Unit, DM.LandfallContentDatabase>) System.Delegate.Combine((System.Action<GameObject, int, Unit, DM.LandfallContentDatabase>)UManager.EditCombatMoves, GOSLMA.EditCombatMoves);
            GOSLMA.CodeAfterSpawn = (System.Action<Unit, DM.LandfallContentDatabase>) System.Delegate.Combine((System.Action<Unit, DM.LandfallContentDatabase>)UManager.CodeAfterSpawn, GOSLMA.CodeAfterSpawn);
            GOSLMA.EditProjectiles = (System.Action<GameObject, ProjectileHit, Unit, DM.LandfallContentDatabase>) System.Delegate.Combine((System.Action<GameObject, ProjectileHit, Unit, DM.LandfallContentDatabase>)UManager.EditProjectiles, GOSLMA.EditProjectiles);
            // FindObjectsOfTypeAll also returns inactive and unspawned assets, so blueprints
            // outside the scene are edited too. Blueprints loaded after this point are not
            // covered.
            foreach (UnitBlueprint unitBlueprint in Resources.FindObjectsOfTypeAll<UnitBlueprint>())
                UManager.EditBlueprint(unitBlueprint, LandfallContentDatabase);

            Debug.Log("Loaded " + (object) UManager.modname + " Successfully");
            Debug.Log((object) (UManager.modname + "is made in SFT by NorriRo"));
            Debug.Log((object) (UManager.modder + "wished you a pleasant trip"));
        }
    }
}

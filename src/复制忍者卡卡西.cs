/*
 * Lets a unit copy an enemy's special ability. A timer gives it a copy after 20 seconds. The
 * copied ability object is cloned under this unit, fires its first event at once, and is removed
 * after ten seconds by 被复制. Start loads a stump prefab and adds a damage action. The first time
 * the unit is hurt while it has a target, that action leaves a stump and blinks the unit to the
 * target. A 木桩 marker stops it from happening again.
 */
using SLMA;
using SLMA.UPool;
using UnityEngine;
using UnityEngine.UIElements;
using FhpSLib.BundleModCore;
using Landfall.TABS;
using Landfall.TABS.UI;
using Landfall.TABS.UnitEditor;
using Landfall.TABS.GameMap;
using UpgenAPI;
using UnityEngine.Events;
using HarmonyLib;
using DM;

/*基本原理
*
*为卡卡西开启一个20秒的Cd复制对方特殊技能的时间
*复制出的技能10秒后销毁。
*
*操作
*调用对方的特殊技能
*受到伤害时留下木桩并闪现到目标身边
*/

public class 复制忍者卡卡西 : MonoBehaviour
{
    Unit unit;
    bool candocopy;
    public GameObject 木桩;
    private float C;
    void Start()
    {
        if (木桩 == null)
        {
            木桩 = SLMABundleMod.mods.Find((SLMABundleMod bundle) => bundle.bundlepools.ContainsKey("narutopro")).GetAssetBundle("narutopro").LoadAsset<GameObject>("木桩");
            // This changes the loaded prefab asset itself, so every stump spawned from it gets an
            // upward force.
            木桩.GetComponentInChildren<AddForce>().worldForce = new Vector3(0, 1, 0);
        }
  
  
        // A fallback used only if the bundle lookup gave nothing.
        if (木桩 == null)
            木桩 = MyPool.GetObject("test.phone");
        unit = gameObject.GetComponentInChildren<Unit>();
        candocopy = false;
        C = 0;
        unit.data.healthHandler.AssignDamageAction(() =>
        {
            // GetComponentInChildren also checks the unit itself, so the marker added below blocks
            // later escapes.
            if (!unit.GetComponentInChildren<木桩>() && unit.GetComponent<Unit>().data.targetData != null)
            {
                Instantiate(木桩, unit.data.mainRig.position, unit.data.mainRig.rotation);
                BlinkEffect.Blink(unit.GetComponent<Unit>().data, unit.GetComponent<Unit>().data.targetData.mainRig);
                unit.gameObject.AddComponent<木桩>();
            }
        });
    }
    void Update()
    {
        // The timer runs only while no copy is ready. Once it reaches 20 it resets, and it stays
        // paused until a copy is made.
        if (candocopy == false)
            C += Time.deltaTime;
        if (C >= 20)
        {
            candocopy = true;
            C = 0;
        }
        // If the target has no SpecialAbility, candocopy stays true. The copy then happens on the
        // first frame the current target has one.
        if (unit.data.targetData != null && candocopy == true)
            if (unit.data.targetData.gameObject.GetComponentInChildren<SpecialAbility>())
            {
                GameObject gameObject = Instantiate(unit.data.targetData.gameObject.GetComponentInChildren<SpecialAbility>().gameObject,transform);
                gameObject.AddComponent<被复制>();
                // Only the first ConditionalEvent entry is fired, and only when it has moves.
                if (gameObject.GetComponentInChildren<ConditionalEvent>().events[0] != null&&gameObject.GetComponentInChildren<ConditionalEvent>().events[0].moves != null)
                    gameObject.GetComponentInChildren<ConditionalEvent>().DoMovesAndContinuousEvent(gameObject.GetComponentInChildren<ConditionalEvent>().events[0].NetworkId);
                candocopy = false;
            }
    }
    /// <summary>
    /// Blinks to the target and marks the unit, but spawns no stump.
    /// </summary>
    void Death()
    {
        if (!unit.GetComponentInChildren<木桩>() && unit.GetComponent<Unit>().data.targetData != null)
        {
            BlinkEffect.Blink(unit.GetComponent<Unit>().data, unit.GetComponent<Unit>().data.targetData.mainRig);
            unit.gameObject.AddComponent<木桩>();
        }
    }
    void test()
    {
        if (!unit.GetComponentInChildren<木桩>() && unit.GetComponent<Unit>().data.targetData != null)
        {
            Instantiate(木桩, unit.data.mainRig.position, unit.data.mainRig.rotation);
            BlinkEffect.Blink(unit.GetComponent<Unit>().data, unit.GetComponent<Unit>().data.targetData.mainRig);
            unit.gameObject.AddComponent<木桩>();
        }
    }
}

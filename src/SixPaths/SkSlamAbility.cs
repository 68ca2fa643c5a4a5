/*
 * Runs the overhead slam. Update acts only for a living target within punch reach plus 7 units
 * that has company nearby or at least 1500 max health, unless Forced, and then sets an 8–11 second
 * cooldown. Do picks the clip, dashes in when out of reach, turns, and plays it; the first windup
 * event starts one charge and tremor, and the first impact or slam event stops the tremor and
 * calls Smash, with a closing call if neither came. Smash finds the strike point, cuts a crater,
 * hurts enemies right at it and runs a wider blast.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Landfall.TABS;
using NR.Anim;
using NR.Fx;
using NR.Hero;
using NR.Selbezo;
using UnityEngine;

namespace NR.SixPaths
{
    /// <summary>N Kurama's Uncloaked Slam — the iconic hammer: raise the fist overhead, stamp the ground, crater-explode.
    /// Melee: punish real pressure.</summary>
    public class SkSlamAbility:KuramaAbility
    {
        protected override float InitialCooldown
        {
            get
            {
                return Random.Range(3f,6f);
            }
        }

        protected override void Update()
        {
            base.Update();
            if(!Usable||!Ready||!AvatarReady)
                return;
            Unit t=TargetUnit;
            if(!Combat.Alive(t))
                return;
            float d=Combat.Flat(Combat.Pos(t)-KPos);
            int count=Combat.EnemiesIn(unit,Combat.Pos(t),6f).Count;
            // Example: with reach 10, a target 20 units away is skipped (20 > 17), and so is a
            // close one with fewer than 2 enemies within 6 units and 1000 max health.
            if(d>KReach(SnAbility.Clip("ka_punch","md_staff_smash"),0.95f)+7f||(count<2&&t.data.maxHealth<1500f))
            {
                if(!Forced)
                    return;
            }
            if(!TryLock())
                return;
            Forced=false;
            cooldownLeft=Random.Range(8f,11f);
            StartCoroutine(Do(t));
        }

        private IEnumerator Do(Unit t)
        {
            Begin();
            if(Plain)
                yield return PlainKurama();
            look.Emote("shout",2.5f);
            // With both ka clips present one is picked at even odds; otherwise SnAbility.Clip
            // chooses from the list.
            string clip=AnimClip.Has("ka_punch")&&AnimClip.Has("ka_slam")
                ?(Random.value<0.5f?"ka_punch":"ka_slam")
                :SnAbility.Clip("ka_punch","ka_slam","md_staff_smash");
            float reach=KReach(clip,0.95f);
            // The dash happens only when the target stands more than 2 units beyond reach.
            if(Combat.Flat(Combat.Pos(t)-A.transform.position)>reach+2f)
                yield return DashTo(t,reach,7f,look.RunClip,1.4f);
            if(Combat.Alive(t))
                yield return Turn(Combat.Pos(t),0.4f);
            // under is the ground below the target, or reach units ahead of the avatar, or Center,
            // once the target is dead.
            Vector3 under=Combat.Alive(t)
                ?SnAbility.G(Combat.Pos(t))
                :SnAbility.G(K?K.transform.position+K.Forward*reach:Center);
            float impact=MoveAbility.EventTime(clip,"impact",1.3f);
            Command(impact);
            Coroutine tremor=null;
            bool hit=false;
            float t0=Now;
            yield return AvatarAct(clip,delegate(string e)
            {
                if(e=="anticipate"||e=="lift"||e=="charge")
                {
                    if(tremor==null)
                    {
                        // tremor doubles as a flag so the charge and tremor start once across the
                        // three windup names; the charge lasts the time left until impact, at
                        // least 0.1 s: impact at 1.3 s reached at 0.5 s leaves 0.8 s.
                        SnAbility.Charge(under,1f,"sn_riser",1.4f,Mathf.Max(0.1f,impact-(Now-t0)),"md_chibaku_rumble");
                        tremor=StartCoroutine(Tremor(under,Mathf.Max(0.3f,impact-0.3f),5f,1.2f));
                    }
                }
                if(!hit&&(e=="impact"||e=="slam"))
                {
                    hit=true;
                    // hit keeps Smash to one call though impact and slam can both arrive, and the
                    // tremor stops at the blow.
                    if(tremor!=null)StopCoroutine(tremor);
                    Smash(clip);
                }
            },1f,fallback:new[]{"anticipate","impact"},fallbackSeconds:1.2f);
            // Lands the blow when the clip produced neither event.
            if(!hit)Smash(clip);
            Settle();
            Finish();
        }

        private void Smash(string clip)
        {
            BigAvatar ka=K;
            Vector3 p;
            // Strike point order: the clip's impact event, then its hit point with a default
            // offset, then 5 units ahead of Center when there is no avatar.
            bool got=KEvent(clip,"impact",0,out p);
            if(!got)p=ka?ka.EventPoint(clip,"hit",new Vector3(0.1f,0f,0.95f)):Center+Fwd*5f;
            Vector3 ground=Combat.Ground(p+Vector3.up*2f);
            HeroSfx.Pick(ground,1f,"sn_avatar_slam","md_dive_impact");
            HeroSfx.Pick(ground,0.7f,"nr_crater_l");
            HeroRunner.Delay(0.6f,delegate{HeroSfx.Pick(ground,1f,"nr_debris");});
            SnAbility.Crater(ground,7.5f,3.2f,CraterKind.Fragments);
            // Enemies within 3.5 units take 1600 downward; the loop walks a copied list.
            foreach(Unit u in Combat.EnemiesIn(unit,ground,3.5f).ToList())
            {
                if(!Combat.Alive(u))
                    continue;
                Hurt(u,1600f,Vector3.down,Combat.Chest(u),goreStyle:0);
            }
            NrCombat.Blast(unit,ground,13f,40f,16f,1000f,burst:3.5f);
            Weight(ground,0.14f,32f);
            Flash(ground,SnAbility.GoldFlash);
            CamDirector.Shake(0.5f,0.7f);
        }
    }
}

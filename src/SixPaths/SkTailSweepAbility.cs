/*
 * Runs the tail sweep. Update counts living enemies within 14 units and those more than 80 degrees
 * off the avatar's facing, and starts with at least four near, at least two on the sides or
 * behind, or Forced. Do calls Sweep for each hit or impact event with a rising index, with index 0
 * if none came, and last with no clip for a tight ring around the avatar. A hit set shared across
 * these calls gives each enemy damage and knockback once, while the sounds and lastSound fields,
 * reset each cast, space and cap the thwacks.
 */
using System;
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
    /// <summary>N Kurama's Tail Reaping Sweep — swings both tails and flings whatever's around him. Area control
    /// melee: answers being surrounded.</summary>
    public class SkTailSweepAbility:KuramaAbility
    {
        private const float Range=14f;
        private int sounds;
        private float lastSound=-1f;
        protected override float InitialCooldown
        {
            get
            {
                return UnityEngine.Random.Range(4f,7f);
            }
        }

        protected override void Update()
        {
            base.Update();
            if(!Usable||!Ready||!AvatarReady)
                return;
            int near=0;
            int onSide=0;
            Vector3 p=KPos;
            Vector3 f=KFwd;
            foreach(Unit u in Combat.EnemiesIn(unit,p,Range))
            {
                if(!Combat.Alive(u))
                    continue;
                near++;
                Vector3 d=Combat.Pos(u)-p;
                d.y=0;
                // Example: three enemies near with two of them behind trigger the sweep through
                // onSide, though near is under 4.
                if(Vector3.Angle(f,d)>80f)
                    onSide++;
            }
            if(near<4&&onSide<2&&!Forced)
                return;
            if(!TryLock())
                return;
            Forced=false;
            // The cooldown draws from 10 up to Range, so 10–14 s.
            cooldownLeft=UnityEngine.Random.Range(10f,Range);
            StartCoroutine(Do());
        }

        private IEnumerator Do()
        {
            Begin();
            if(Plain)
                yield return PlainKurama();
            look.Emote("shout",1.5f);
            string clip=SnAbility.Clip("ka_tail_sweep","md_staff_spin","nr_kick_spin");
            HashSet<Unit> hit=new HashSet<Unit>();
            int hits=0;
            sounds=0;
            lastSound=-1f;
            // The whoosh leads the first hit by 0.35 s at play speed 0.95: the default 0.6 / 0.95
            // − 0.35 ≈ 0.28 s.
            SoundIn(MoveAbility.EventTime(clip,"hit",0.6f)/0.95f-0.35f,
                delegate{return K?K.transform.position:Center;},1f,"sn_tail_sweep","nr_whoosh_l");
            yield return AvatarAct(clip,delegate(string e)
            {
                if(e=="hit"||e=="impact")
                    Sweep(clip,hits++,hit);
            },0.95f,fallback:new[]{"sweep","hit"},fallbackSeconds:0.6f);
            if(hits==0)
                Sweep(clip,0,hit);
            Sweep(null,-1,hit); // whatever the clip's timing missed
            Settle();
            Finish();
        }

        private void Sweep(string clip,int n,HashSet<Unit> hit)
        {
            BigAvatar ka=K;
            Vector3 o=ka?ka.transform.position:Center;
            Vector3 p=o;
            // at holds only when a clip and index yield a hit point, making a 5-unit circle there;
            // otherwise the circle sits on the avatar, 14 units for index 0 and 5.5 for the
            // closing n = −1 call.
            bool at=clip!=null&&n>=0&&KEvent(clip,"hit",n,out p);
            if(!at)p=o;
            float reach=at?5f:(n<0?5.5f:Range);
            if(at||n==0)
                FxLib.Spawn("dust_ring",Combat.Ground(p+Vector3.up),at?2.5f:5f);
            int got=0;
            foreach(Unit u in Combat.EnemiesIn(unit,p,reach).ToList())
            {
                // hit.Add fails for units struck by an earlier call, so nobody is hit twice per
                // cast.
                if(!Combat.Alive(u)||!hit.Add(u))
                    continue;
                Vector3 d=Combat.Pos(u)-o;
                d.y=0;
                // A unit at the centre gets a random direction, which can include height.
                Vector3 away=d.sqrMagnitude>0.001f?d.normalized:UnityEngine.Random.onUnitSphere;
                // For away (1,0,0), cross(up, away) is (0,0,−1), so kb ≈ (0.86,0,−0.51).
                Vector3 kb=(away+Vector3.Cross(Vector3.up,away)*0.6f).normalized; // across, spinning off
                got++;
                Hurt(u,600f,kb,Combat.Chest(u),-1,true);
                Throw(u,kb,30f,12f,16f);
                HitSound(Combat.Chest(u));
            }
            // Weight runs only when this call struck someone.
            if(got>0)
                Weight(p,0.05f,Range);
        }

        /// <summary>Each hit thwacks its victim, staggered ~50ms and capped at three, so a crowded sweep reads as
        /// area without piling up sound.</summary>
        private void HitSound(Vector3 p)
        {
            if(sounds>=3)
                return;
            sounds++;
            // Three hits in one frame at time T play at T, T+0.05 and T+0.10; a fourth is dropped
            // until the next cast resets sounds.
            float at=Mathf.Max(Time.time,lastSound+0.05f);
            lastSound=at;
            Action play=delegate
            {
                HeroSfx.Pick(p,0.8f,"nr_punch_h");
                HeroSfx.Pick(p,1f,"nr_launch");
            };
            if(at-Time.time<=0.001f)
                play();
            else
                HeroRunner.Delay(at-Time.time,play);
        }
    }
}

/*
 * Decides when the tailed beast ball fires and then stages it. Update needs the base readiness
 * checks, a crowd of at least three around some unit or a Forced request, and the lock; it then
 * sets a 22–28 second cooldown and starts Do. Do turns the avatar, then plays the clip, whose
 * events call begin to build and grow the ball at the mouth and release to fire it. Each step
 * guards itself so it runs once, and a closing release covers a clip whose events never came.
 * Blast puts the crater, damage and shake at the landing point.
 */
using System.Collections;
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
    /// <summary>N Kurama's Tailed Beast Ball — a ball gathers at his mouth, swells, and is fired at the thick of the
    /// enemy for a giant crater blast. Cinematic.</summary>
    public class SkBeastBallAbility:KuramaAbility
    {
        protected override float InitialCooldown
        {
            get
            {
                return Random.Range(6f,10f);
            }
        }

        public override bool Cinematic
        {
            get
            {
                return true;
            }
        }
        protected override bool DodgeableStrikes
        {
            get
            {
                return false;
            }
        }

        protected override void Update()
        {
            base.Update();
            if(!Usable||!Ready||!AvatarReady)
                return;
            int around;
            // Crowd gives back a unit and, through around, a count; the move goes ahead on its own
            // only when a unit came back and the count is at least 3, otherwise only a Forced
            // request carries on.
            Unit outer=Crowd(14f,50f,8f,out around);
            if(outer==null||around<3)
                if(!Forced)
                    return;
            // A Forced cast with no crowd falls back to the current target.
            if(outer==null)outer=TargetUnit;
            if(!Combat.Alive(outer))
                return;
            if(!TryLock())
                return;
            Forced=false;
            cooldownLeft=Random.Range(22f,28f);
            StartCoroutine(Do(outer));
        }

        private IEnumerator Do(Unit t)
        {
            Begin();
            if(Plain)
                yield return PlainKurama();
            string clip=SnAbility.Clip("ka_bijudama","nk_roar");
            // a is null when the clip is missing, and the untouchable window then uses 2 seconds,
            // giving 3 seconds in all.
            AnimClip a=AnimClip.Get(clip);
            // the whole move is invulnerable until a little after the clip ends
            global::NR.Hero.MoveKit.Untouchable[unit]=Time.time+(a!=null?a.Length:2f)+1f;
            look.Emote("shout",3f);
            yield return Turn(Combat.Pos(t),0.6f);
            if(!K)
            {
                Finish();
                yield break;
            }
            Transform mouth=null;
            SnBeastBall ball=null;
            bool fired=false;
            // Aim is the target's chest, or 30 units ahead of the avatar if the target died during
            // the turn; release refreshes it while the target lives.
            Vector3 target=Combat.Alive(t)?Combat.Chest(t):K.transform.position+K.Forward*30f;
            // the ball forms at his mouth and grows until it is fired
            System.Action begin=delegate
            {
                if(ball||!K)
                    return;
                mouth=SnAbility.Holder(K.Body.B[2],SnContent.Mouth,"mouth");
                ball=SnBeastBall.Make(mouth,2.6f);
                // Growth spans the clip's gather-to-full gap, at least 0.8 s: with default event
                // times that is 2.8 − 0.8 = 2.0 s, and riseSecs is 3 − 0.8 = 2.2 s.
                ball.Grow(Mathf.Max(0.8f,MoveAbility.EventTime(clip,"full",2.8f)-MoveAbility.EventTime(clip,"gather",0.8f)));
                float riseSecs=Mathf.Max(0.6f,MoveAbility.EventTime(clip,"fire",3f)-MoveAbility.EventTime(clip,"gather",0.8f));
                SnAbility.Charge(mouth.position,1f,"sn_tbb_charge",2.6f,riseSecs,"md_riser");
                StartCoroutine(Tremor(K.transform.position,riseSecs,9f,1.4f));
                NrUltimate.Charge(mouth.position,riseSecs,SnTones.Beast,
                    5.5f);
            };
            System.Action release=delegate
            {
                // fired makes release one-shot, since fire, roar and release events and the call
                // after the clip can all reach it; begin runs first so a ball exists even if no
                // gather event came.
                if(fired||!K)
                    return;
                fired=true;
                begin();
                if(Combat.Alive(t))target=Combat.Chest(t);
                // Launch point falls back from the ball to the mouth holder to bone 3 of the
                // avatar.
                Vector3 start=ball?ball.transform.position:mouth?mouth.position:K.Bone(3);
                HeroSfx.Pick(start,1f,"sn_tbb_fire","nr_whoosh_l");
                // The target marker lasts the flight time at speed 48: a target 24 units away
                // gives 0.5 s.
                NrUltimate.Charge(target,Vector3.Distance(start,target)/48f,SnTones.Beast,5.5f);
                FxLib.Spawn("dust_ring",K.transform.position,4f);
                ScreenFx.Shake(start,14f);
                // unit is captured now so the blast callback on landing credits this caster.
                Unit self=unit;
                // launch the ball at the target; without a ball the blast lands at once
                if(ball)
                    ball.Fire(target,48f,delegate(Vector3 p){Blast(self,p);});
                else
                    Blast(self,target);
            };
            // no fire event in the clip → start the gather and hold before the act
            bool hasFire=a!=null&&a.Events.Any(delegate(AnimClip.Event e){return e.name=="fire";});
            if(!hasFire){begin();yield return Wait(1.4f);}
            Command(MoveAbility.EventTime(clip,"fire",3.1f));
            yield return AvatarAct(clip,delegate(string e)
            {
                if(e=="gather"||e=="charge")
                    begin();
                else if(e=="pulse"&&K)
                {
                    ScreenFx.Shake(K.transform.position,4f);
                    HeroSfx.Pick(mouth?mouth.position:K.Bone(3),0.6f,"sn_beast_ball_pulse","nr_transform_pulse");
                }
                else if(e=="fire"||e=="roar"||e=="release")
                    release();
            },1f,fallback:new[]{"fire"},fallbackSeconds:0.5f);
            // Fires the ball when no clip event did, as long as the avatar exists; the mouth
            // holder is destroyed one second later.
            release();
            if(mouth)Destroy(mouth.gameObject,1f);
            Settle();
            Finish();
        }

        private static void Blast(Unit self,Vector3 p)
        {
            // Effects use the ground point found from 2 units above p, not p itself, which may be
            // chest height.
            Vector3 g=Combat.Ground(p+Vector3.up*2f);
            SnFx.BeastBallBlast(g,2.4f,false);
            NrUltimate.Impact(g,5.5f,SnTones.Beast,2);
            HeroSfx.Pick(g,1f,"sn_tbb_explode","nr_oodama_impact");
            HeroSfx.Pick(g,0.7f,"nr_crater_l");
            HeroRunner.Delay(0.8f,delegate{HeroSfx.Pick(g,1f,"nr_debris");});
            SnAbility.Crater(g,9f,3.5f,CraterKind.Giant);
            // Damage needs the caster still present; crater, sound and shake happen either way.
            if(self)NrCombat.Blast(self,g,17f,44f,20f,2600f,burst:4f);
            ScreenFx.Shake(g,34f);
            Finale.Hold(3f);
        }
    }
}

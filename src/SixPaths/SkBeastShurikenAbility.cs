/*
 * Stages the giant shuriken. Update needs a crowd of at least four or Forced, sets a 34–42 second
 * cooldown, reserves a turn and starts Do. Do makes the avatar untouchable for the form clip plus
 * a second, turns to the target, lines up an optional rider clip with the throw, then plays clips
 * whose events call shape to build and grow the shuriken above the wrist and release to throw it.
 * A delayed callback timed to the flight bursts it and lays down the damaging dome. shape and
 * release each act once, and a closing release covers clips that never sent a throw event.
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
    /// <summary>N Kurama's Rasenshuriken — formed above his hand, thrown at the thick of the enemy, and bursting into
    /// a dome where it lands. Cinematic.</summary>
    public class SkBeastShurikenAbility:KuramaAbility
    {
        private const float Radius=14f;

        protected override float InitialCooldown
        {
            get
            {
                return Random.Range(10f,16f);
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
            Unit outer=Crowd(15f,52f,9f,out around);
            if(outer==null||around<4)
                if(!Forced)
                    return;
            if(outer==null)outer=TargetUnit;
            if(!Combat.Alive(outer))
                return;
            if(!TryLock())
                return;
            Forced=false;
            cooldownLeft=Random.Range(34f,42f);
            // The turn reserved here is released in Do right after Begin.
            ReserveTurn(5f);
            StartCoroutine(Do(outer));
        }

        private IEnumerator Do(Unit t)
        {
            Begin();
            UnreserveTurn();
            if(Plain)
                yield return PlainKurama();
            string form=SnAbility.Clip("ka_rasenshuriken","nr_rshuriken_form");
            AnimClip formClip=AnimClip.Get(form);
            // Without the clip the untouchable window is 3 + 1 = 4 seconds.
            global::NR.Hero.MoveKit.Untouchable[unit]=Time.time+(formClip!=null?formClip.Length:3f)+1f;
            look.Emote("focus",3f);
            yield return Turn(Combat.Pos(t),0.6f);
            if(!K)
            {
                Finish();
                yield break;
            }
            string raise=SnAbility.Clip("sn_avatar_raise");
            if(AnimClip.Has(raise))
                RiderCast(Mathf.Max(0f,MoveAbility.EventTime(form,"throw",2.6f)-MoveAbility.EventTime(raise,"throw",1.07f)),raise);
            SnShuriken sh=null;
            Transform hand=null;
            bool thrown=false;
            // Aim is the target's position passed through SnAbility.G and lifted 1 unit; release
            // refreshes it while the target lives.
            Vector3 target=SnAbility.G(Combat.Pos(t))+Vector3.up;
            // forms above his hand and grows until "full"
            System.Action shape=delegate
            {
                if(sh||!K)
                    return;
                Transform wrist=K.Body.B[9];
                // Without bone 9 nothing is built, and release then returns without throwing.
                if(!wrist)
                    return;
                // The holder sits 1.6 world units above the wrist, converted into the wrist's
                // local space.
                hand=SnAbility.Holder(wrist,wrist.InverseTransformPoint(wrist.position+Vector3.up*1.6f),"beast_shuriken");
                sh=SnShuriken.Make(hand,Vector3.zero,3.4f,false);
                // Growth spans form to full, 2.07 − 0.47 = 1.6 s by default and at least 0.8 s;
                // the charge effects span form to throw, 2.13 s by default and at least 0.3 s.
                sh.Grow(Mathf.Max(0.8f,MoveAbility.EventTime(form,"full",2.07f)-MoveAbility.EventTime(form,"form",0.47f)));
                SnAbility.Charge(hand.position,1f,"sn_tbb_charge",2.6f,Mathf.Max(0.3f,MoveAbility.EventTime(form,"throw",2.6f)-MoveAbility.EventTime(form,"form",0.47f)),"sn_rshuriken_form");
                NrUltimate.Charge(hand.position,Mathf.Max(0.3f,MoveAbility.EventTime(form,"throw",2.6f)-MoveAbility.EventTime(form,"form",0.47f)),SnTones.Blade,6.3f);
                StartCoroutine(Tremor(K.transform.position,1.9f,10f,1.5f));
            };
            // the throw: out it flies and bursts into a dome on landing
            System.Action release=delegate
            {
                // thrown is set before shape, so a failed build still counts as thrown and later
                // events do nothing.
                if(thrown)
                    return;
                thrown=true;
                shape();
                if(!sh)
                    return;
                if(Combat.Alive(t))
                    target=SnAbility.G(Combat.Pos(t))+Vector3.up;
                Vector3 from=sh.Position;
                Vector3 off=target-from;
                float speed=36f;
                HeroSfx.Pick(from,1f,"sn_rshuriken_throw","nr_whoosh_l");
                sh.Release(off.normalized*speed);
                // Flight time is distance over speed 36: 18 units gives 0.5 s, used for the target
                // marker and the burst delay alike.
                NrUltimate.Charge(target,off.magnitude/speed,SnTones.Blade,6.3f);
                Unit self=unit;
                // s keeps this shuriken for the delayed callback; if it is gone by then, the dome
                // lands at the aimed target.
                SnShuriken s=sh;
                HeroRunner.Delay(off.magnitude/speed,delegate
                {
                    Vector3 p=s?s.Position:target;
                    if(s)s.Burst();
                    // The dome is centred on the ground below the landing point with the class
                    // Radius of 14.
                    SnAbility.Dome(self,Combat.Ground(p+Vector3.up),Radius,1.7f,230f,1200f,false,8f,null,2);
                });
            };
            // fallback: no throw event in the form clip → hold through it, then a separate throw clip
            if(formClip!=null&&formClip.Events.Any(delegate(AnimClip.Event e){return e.name=="throw";}))
            {
                yield return AvatarAct(form,delegate(string e)
                {
                    if(e=="form")
                        shape();
                    else if(e=="blades"&&K)
                    {
                        HeroSfx.Pick(K.Bone(9),1f,"sn_rshuriken_blades","nr_rasengan_hold");
                        ScreenFx.Shake(K.transform.position,8f);
                    }
                    else if(e=="full"&&sh)
                        sh.Hold();
                    else if(e=="throw")
                        release();
                },1f,fallback:new[]{"form","throw"},fallbackSeconds:2.0f);
            }
            else
            {
                // Here the form clip only shapes and holds, shape runs again in case no form event
                // came, then a separate throw clip carries the release.
                yield return AvatarAct(form,delegate(string e){if(e=="form")shape();else if(e=="full"&&sh)sh.Hold();},1f,fallback:new[]{"form","full"},fallbackSeconds:2f);
                shape();
                yield return AvatarAct(SnAbility.Clip("ka_throw","nr_rshuriken_throw"),delegate(string e){if(e=="throw")release();},1f,fallback:new[]{"throw"},fallbackSeconds:0.45f);
            }
            // Catches a throw event that never arrived; the hand holder is removed half a second
            // later.
            release();
            if(hand)Destroy(hand.gameObject,0.5f);
            Settle();
            Finish();
        }
    }
}

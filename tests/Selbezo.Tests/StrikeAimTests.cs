/*
 * Tests StrikeAim on a small hand-built rig. Begin starts a strike. Keep records the striking pose
 * and its contact point. Follow then turns the chosen joints far away from that pose and can move
 * the hip, standing in for the ragdoll. Show turns each joint back toward the kept pose, but by no
 * more than MaxTwist, or MaxTwistLeg for leg bones, and records ShownPoint and ShownMiss. Further
 * tests check that a new Begin answers a waiting Expect callback with float.MaxValue, and that
 * Show leaves the body alone when nothing was kept.
 */
using NR.Hero;
using UnityEngine;
using Xunit;

namespace Selbezo.Tests
{
    // StrikeAim's Keep/Show: Keep records the striking pose, Show puts it back over the pose the
    // ragdoll follow gave the body, each joint turning from its followed rotation by at most
    // MaxTwist (MaxTwistLeg for leg bones).
    public class StrikeAimTests
    {
        /// <summary>
        /// The float tolerance added to the twist limits.
        /// </summary>
        const float Eps = 0.05f;   // degrees / metres of float slack

        // A bare rig on the engine stand-in: hip, chest, a bent right arm and a bent right leg,
        // laid out in HeroAvatar's bone slots.
        static HeroAvatar Rig()
        {
            var go = new GameObject("strike_rig");
            var a = go.AddComponent<HeroAvatar>();
            // Stores each bone in a.B at its slot. SetParent with false keeps the given local
            // position as the offset from the parent.
            Transform Bone(int i, Transform parent, Vector3 local)
            {
                var t = new GameObject("b" + i).transform;
                t.SetParent(parent, false);
                t.localPosition = local;
                a.B[i] = t;
                return t;
            }
            var hip = Bone(HeroAvatar.Hip, go.transform, new Vector3(0f, 1f, 0f));
            var chest = Bone(HeroAvatar.Torso, hip, new Vector3(0f, 0.35f, 0f));
            var arm = Bone(HeroAvatar.ArmR, chest, new Vector3(0.2f, 0.15f, 0f));
            var fore = Bone(HeroAvatar.ElbowR, arm, new Vector3(0.3f, 0f, 0f));
            Bone(HeroAvatar.HandR, fore, new Vector3(0.28f, 0f, 0f));
            var leg = Bone(HeroAvatar.LegR, hip, new Vector3(0.1f, -0.05f, 0f));
            var knee = Bone(HeroAvatar.KneeR, leg, new Vector3(0f, -0.45f, 0f));
            Bone(HeroAvatar.FootR, knee, new Vector3(0f, -0.45f, 0f));
            // The striking pose: chest turned, upper arm swung forward, elbow bent 90°, leg lifted.
            chest.localRotation = Quaternion.Euler(0f, -25f, 0f);
            arm.localRotation = Quaternion.Euler(0f, -70f, 10f);
            fore.localRotation = Quaternion.Euler(0f, -90f, 0f);
            leg.localRotation = Quaternion.Euler(-70f, 0f, 0f);
            knee.localRotation = Quaternion.Euler(60f, 0f, 0f);
            return a;
        }

        /// <summary>
        /// Punch and Kick differ only in their bone slots and their Local offset. StrikeAim.Point
        /// turns a contact into the world point the tests measure.
        /// </summary>
        static StrikeContact Punch() => new StrikeContact { Upper = 7, Mid = 8, End = 9, Local = new Vector3(0.06f, 0f, 0f) };
        static StrikeContact Kick() => new StrikeContact { Upper = 13, Mid = 14, End = 15, Local = new Vector3(0f, -0.06f, 0.04f) };

        /// <summary>
        /// Arm starts with the torso, so the chest joint is checked against the arm limit too. Leg
        /// starts at LegR, which the leg test calls the hip joint (index 0).
        /// </summary>
        static readonly int[] Arm = { HeroAvatar.Torso, HeroAvatar.ArmR, HeroAvatar.ElbowR, HeroAvatar.HandR };
        static readonly int[] Leg = { HeroAvatar.LegR, HeroAvatar.KneeR, HeroAvatar.FootR };

        /// <summary>
        /// Takes world rotations, so a bone's angle also includes every turn made by its parents.
        /// </summary>
        static Quaternion[] Worlds(HeroAvatar a, int[] bones)
        {
            var q = new Quaternion[bones.Length];
            for (int i = 0; i < bones.Length; i++) q[i] = a.B[bones[i]].rotation;
            return q;
        }

        // The ragdoll follow: every joint turned far off the strike, and the hip moved.
        static void Follow(HeroAvatar a, int[] bones, float deg, Vector3 hipMove)
        {
            // Four different axes, used in turn by i % 4. Arm's four bones each get their own
            // axis; Leg's three use the first three. Multiplying on the left applies each turn in
            // the parent's space.
            var axes = new[] { new Vector3(1f, 0.3f, 0f), new Vector3(0f, 1f, 0.5f), new Vector3(0.4f, 0f, 1f), new Vector3(1f, 1f, 1f) };
            for (int i = 0; i < bones.Length; i++)
                a.B[bones[i]].localRotation = Quaternion.AngleAxis(deg, axes[i % axes.Length].normalized) * a.B[bones[i]].localRotation;
            // Moving the hip in world space shifts the whole chain, so the contact point is off
            // even before any joint is turned.
            a.B[HeroAvatar.Hip].position += hipMove;
        }

        [Fact]
        public void Show_turns_each_arm_joint_by_at_most_MaxTwist_and_draws_the_blade_back_toward_its_mark()
        {
            var a = Rig();
            var sc = Punch();
            var aim = new StrikeAim();
            aim.Begin(sc, null, 1f);
            aim.Keep(a, sc);
            // mark is the contact point in the kept pose; each miss is measured from it.
            Vector3 mark = StrikeAim.Point(a, sc);
            var kept = Worlds(a, Arm);

            // At 140° every arm joint is far beyond MaxTwist, so the limit must take effect.
            Follow(a, Arm, 140f, new Vector3(0.08f, -0.3f, 0.05f));
            var followed = Worlds(a, Arm);
            float missBefore = (StrikeAim.Point(a, sc) - mark).magnitude;

            aim.Show(a);

            var shown = Worlds(a, Arm);
            for (int i = 0; i < Arm.Length; i++)
            {
                // Measures how far Show turned this bone away from its followed rotation.
                float twist = Quaternion.Angle(followed[i], shown[i]);
                Assert.True(twist <= StrikeAim.MaxTwist + Eps, $"bone {Arm[i]} twisted {twist}° > {StrikeAim.MaxTwist}°");
                // Turned toward the strike, never away from it.
                Assert.True(Quaternion.Angle(shown[i], kept[i]) < Quaternion.Angle(followed[i], kept[i]) - 1f,
                    $"bone {Arm[i]} did not turn toward the kept pose");
            }
            // ShownPoint must equal the contact point of the pose actually shown, and ShownMiss
            // must be its distance from mark, smaller than the miss before Show.
            Assert.True(aim.HasShown);
            Assert.True((aim.ShownPoint - StrikeAim.Point(a, sc)).magnitude < 1e-4f);
            Assert.Equal((mark - aim.ShownPoint).magnitude, aim.ShownMiss, 4);
            Assert.True(aim.ShownMiss < missBefore, $"shown miss {aim.ShownMiss} not below followed miss {missBefore}");
        }

        [Fact]
        public void Show_lets_leg_joints_twist_up_to_MaxTwistLeg_and_no_further()
        {
            var a = Rig();
            var sc = Kick();
            var aim = new StrikeAim();
            aim.Begin(sc, null, 1f);
            aim.Keep(a, sc);

            // The hip is not moved, so only joint rotations separate the followed pose from the
            // kept one.
            Follow(a, Leg, 150f, Vector3.zero);
            var followed = Worlds(a, Leg);
            aim.Show(a);
            var shown = Worlds(a, Leg);
            for (int i = 0; i < Leg.Length; i++)
            {
                float twist = Quaternion.Angle(followed[i], shown[i]);
                Assert.True(twist <= StrikeAim.MaxTwistLeg + Eps, $"leg bone {Leg[i]} twisted {twist}°");
            }
            // The hip joint is far enough off that it uses the whole leg allowance, more than an
            // arm would get.
            Assert.True(Quaternion.Angle(followed[0], shown[0]) > StrikeAim.MaxTwist + 1f);
        }

        /// <summary>
        /// Expect registers a callback for the current strike's sweep. Calling Begin again while
        /// that callback is still waiting answers it with float.MaxValue and clears Pending.
        /// </summary>
        [Fact]
        public void A_new_strike_answers_the_sweep_still_waiting_on_the_last_one_with_a_miss()
        {
            var aim = new StrikeAim();
            aim.Begin(Punch(), null, 1f);
            // -1 cannot be a distance, so it shows whether the callback ran at all.
            float answer = -1f;
            aim.Expect(d => answer = d);
            aim.Begin(Kick(), null, 1f);
            Assert.Equal(float.MaxValue, answer);
            Assert.False(aim.Pending);
        }

        [Fact]
        public void Show_without_a_kept_pose_leaves_the_body_alone()
        {
            var a = Rig();
            var sc = Punch();
            var aim = new StrikeAim();
            // Begin without Keep: there is no kept pose for Show to restore.
            aim.Begin(sc, null, 1f);
            Follow(a, Arm, 140f, Vector3.zero);
            var followed = Worlds(a, Arm);

            aim.Show(a);

            Assert.False(aim.HasShown);
            var after = Worlds(a, Arm);
            // Every joint stays within a thousandth of a degree of where the follow left it.
            for (int i = 0; i < Arm.Length; i++) Assert.True(Quaternion.Angle(followed[i], after[i]) < 1e-3f);
        }
    }
}

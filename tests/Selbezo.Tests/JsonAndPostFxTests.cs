/*
 * Tests two helpers. MiniJson's Parse turns text into a node tree; Get, Obj and Arr walk that
 * tree, and F, Floats, Vec3 and Mat turn its leaves into numbers, vectors and matrices, giving
 * null, a fallback or false when a node is missing or of the wrong kind. PostFx puts its own
 * post-processing volumes on the layer of the volume the game already has. Cinematic and Pure each
 * turn a look on at full weight, and CineOff takes both back to zero.
 */
using System;
using System.Linq;
using NR;
using NR.Fx;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using Xunit;

namespace Selbezo.Tests
{
    public class JsonAndPostFxTests
    {
        /// <summary>
        /// The clip holds a string, numbers, a bool, an object of quaternion arrays and an event
        /// with a null field, so every reader below meets each kind of node at least once.
        /// </summary>
        const string Clip = @"{
            ""name"": ""jab"", ""fps"": 24, ""loop"": true,
            ""rot"": { ""M_Torso"": [[0, 0, 0, 1], [0, 0.7071, 0, 0.7071]] },
            ""events"": [ { ""name"": ""hit"", ""f"": 12, ""at"": [0.1, 1.2, -0.5], ""state"": null } ]
        }";

        [Fact]
        public void MiniJson_reads_nested_objects_arrays_and_numbers()
        {
            var root = MiniJson.Obj(MiniJson.Parse(Clip));
            Assert.NotNull(root);
            Assert.Equal("jab", MiniJson.Get(root, "name"));
            // F's second argument is the fallback; the expected 24 shows the number was read and
            // the 30 was not used.
            Assert.Equal(24f, MiniJson.F(MiniJson.Get(root, "fps"), 30f));
            // A JSON bool comes back as a boxed bool, so the pattern match checks both its type
            // and its value.
            Assert.True(MiniJson.Get(root, "loop") is bool b && b);
            var frames = MiniJson.Arr(MiniJson.Get(MiniJson.Obj(MiniJson.Get(root, "rot")), "M_Torso"));
            Assert.Equal(2, frames.Count);
            Assert.True(MiniJson.Floats(frames[1], out float[] q));
            Assert.Equal(new[] { 0f, 0.7071f, 0f, 0.7071f }, q);
            var ev = MiniJson.Arr(MiniJson.Get(root, "events"))[0];
            // The ?? only looks up "frame" when "f" is missing; here "f" is present, so 12 is
            // read.
            Assert.Equal(12f, MiniJson.F(MiniJson.Get(ev, "f") ?? MiniJson.Get(ev, "frame"), -1f));
            Assert.True(MiniJson.Vec3(MiniJson.Get(ev, "at"), out Vector3 at));
            Assert.Equal(new Vector3(0.1f, 1.2f, -0.5f), at);
        }

        [Fact]
        public void MiniJson_missing_or_wrong_nodes_give_null_fallback_or_false()
        {
            var root = MiniJson.Parse(Clip);
            Assert.Null(MiniJson.Get(root, "nope"));
            Assert.Null(MiniJson.Get(MiniJson.Get(root, "nope"), "deeper"));
            Assert.Equal(30f, MiniJson.F(MiniJson.Get(root, "nope"), 30f));
            Assert.Equal(-1f, MiniJson.F(MiniJson.Get(root, "name"), -1f));      // a string is no number
            Assert.Null(MiniJson.Obj(MiniJson.Get(root, "events")));             // an array is no object
            Assert.Null(MiniJson.Arr(MiniJson.Get(root, "rot")));
            // Floats fails on an object node, just as it would on any node that is not an array of
            // numbers.
            Assert.False(MiniJson.Floats(MiniJson.Get(root, "rot"), out _));
            // Vec3 needs three components; a two-element array fails.
            Assert.False(MiniJson.Vec3(MiniJson.Parse("[1, 2]"), out _));
            Assert.ThrowsAny<Exception>(() => MiniJson.Parse("{ \"a\": "));     // callers catch and log
        }

        [Fact]
        public void Vec3_reads_arrays_and_xyz_objects_and_leaves_the_target_on_a_miss()
        {
            Assert.True(MiniJson.Vec3(MiniJson.Parse("{\"x\": 1, \"y\": -2, \"z\": 3.5}"), out Vector3 v));
            Assert.Equal(new Vector3(1f, -2f, 3.5f), v);
            // HeroModel writes a manifest muzzle straight into a field holding the default tip.
            var holder = new Vector3[] { new Vector3(0f, 0f, 0.9f) };
            Assert.False(MiniJson.Vec3(MiniJson.Get(MiniJson.Parse("{}"), "muzzle"), out holder[0]));
            Assert.Equal(new Vector3(0f, 0f, 0.9f), holder[0]);
        }

        [Fact]
        public void Mat_reads_rows_flat_or_nested_and_column_dumps_of_poses()
        {
            // The same matrix in three layouts: flat rows, nested rows, and flat columns in the
            // order Matrix4x4 stores them. Mat must recognise all three.
            var rows = "[0,-1,0,1, 1,0,0,2, 0,0,1,3, 0,0,0,1]";
            var nested = "[[0,-1,0,1], [1,0,0,2], [0,0,1,3], [0,0,0,1]]";
            var columns = "[0,1,0,0, -1,0,0,0, 0,0,1,0, 1,2,3,1]";
            foreach (var text in new[] { rows, nested, columns })
            {
                // Worked example: column 0 is (0, 1, 0) and the translation is (1, 2, 3), so the
                // point (1, 0, 0) maps to (1, 3, 3).
                Assert.True(MiniJson.Mat(MiniJson.Parse(text), out Matrix4x4 m), text);
                // A quarter turn about z, then a move by (1, 2, 3).
                Assert.Equal(new Vector3(1f, 3f, 3f), m.MultiplyPoint3x4(new Vector3(1f, 0f, 0f)));
                // MultiplyVector ignores the translation, so (0, 1, 0) maps to column 1 alone,
                // which is (-1, 0, 0).
                Assert.Equal(new Vector3(-1f, 0f, 0f), m.MultiplyVector(new Vector3(0f, 1f, 0f)));
            }
            // Three numbers cannot fill a 4×4 matrix, so Mat reports false.
            Assert.False(MiniJson.Mat(MiniJson.Parse("[1, 2, 3]"), out _));
        }

        [Fact]
        public void PostFx_switches_volumes_on_the_layer_of_the_games_volume()
        {
            // This volume plays the game's own volume. Layer() takes its layer from an existing
            // volume, and 8 makes that easy to see.
            var game = new GameObject("game volume") { layer = 8 };
            game.AddComponent<PostProcessVolume>();
            Assert.Equal(8, PostFx.Layer());
            PostFx.Cinematic(true);
            PostFx.Pure(true);
            // Priority 1100 or above picks out the volumes that Cinematic and Pure created. The
            // game's volume keeps the default priority, so it is left out.
            var mine = UnityEngine.Object.FindObjectsOfType<PostProcessVolume>().Where(v => v.priority >= 1100f).ToList();
            // Each look has a volume of its own, so two are found, not one shared volume.
            Assert.Equal(2, mine.Count);
            Assert.All(mine, v => { Assert.Equal(8, v.gameObject.layer); Assert.Equal(1f, v.weight); });
            // An aborted cutscene calls only CineOff: the pure backdrop goes off with the look.
            PostFx.CineOff();
            Assert.All(mine, v => Assert.Equal(0f, v.weight));
        }
    }
}

using System.Collections.Generic;
using NR.Anim;
using UnityEngine;
using Xunit;

namespace Selbezo.Tests
{
    // ClipPlayer fires a clip's keyframe events as its time passes them, a looping clip's once in every loop.
    public class ClipPlayerTests
    {
        [Fact]
        public void A_tick_into_the_next_loop_first_fires_the_events_left_at_the_end_of_the_last()
        {
            // One looping second at 30 fps, with a step near its start and one near its end.
            var clip = new AnimClip { Name = "loop_steps", Frames = 31, Loop = true };
            clip.Events.Add(new AnimClip.Event { t = 0.1f, name = "step" });
            clip.Events.Add(new AnimClip.Event { t = 0.9f, name = "last_step" });
            var seen = new List<string>();
            var player = new ClipPlayer(new Transform[16], Vector3.zero);
            player.OnEvent += (c, e) => seen.Add(e.name);
            player.Play(clip, 0f);
            player.Tick(0.85f);
            // From 0.85 s past 0.9 s and the end of the loop, to 0.05 s into the next one.
            player.Tick(0.2f);
            Assert.Equal(new[] { "step", "last_step" }, seen);
            player.Tick(0.1f);
            Assert.Equal(new[] { "step", "last_step", "step" }, seen);
        }
    }
}

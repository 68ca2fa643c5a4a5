using NR.Fx;
using UnityEngine;
using Xunit;

namespace Selbezo.Tests
{
    /// <summary>The one-value and no-value forms of the NrP particle DSL that the effects call:
    /// <c>Life(x)</c>/<c>Size(x)</c> fix the value, <c>Loop()</c> loops a one-second cycle, <c>Burst()</c>
    /// emits a single particle.</summary>
    public class ParticleDslTests
    {
        [Fact]
        public void OneValueLifeAndSizeGiveEveryParticleExactlyThatValue()
        {
            // nrfx's flare shell: .Life(0.32f).Size(2.6f * s) must be a fixed lifetime and size, not a
            // range to something else.
            var root = NrK.Root("dsl_life", Vector3.zero);
            var p = new NrP(root.transform, "shell").Life(0.32f).Size(2.6f).Point();
            var main = p.ps.main;
            Assert.Equal(ParticleSystemCurveMode.Constant, main.startLifetime.mode);
            Assert.Equal(ParticleSystemCurveMode.Constant, main.startSize.mode);
            NrK.Go(root, 5f);
            p.ps.Emit(20);
            var parts = new ParticleSystem.Particle[20];
            Assert.Equal(20, p.ps.GetParticles(parts));
            foreach (var q in parts)
            {
                Assert.Equal(0.32f, q.startLifetime, 5);
                Assert.Equal(2.6f, q.startSize, 5);
            }
            // The two-value form still gives a range.
            Assert.Equal(ParticleSystemCurveMode.TwoConstants, new NrP(root.transform, "range").Life(0.2f, 0.4f).ps.main.startLifetime.mode);
            Object.DestroyImmediate(root);
        }

        [Fact]
        public void LoopWithoutArgumentsLoopsOneSecondAndBurstWithoutArgumentsEmitsOne()
        {
            // NrDome's star: .Burst() with nothing else emitting must put out exactly one particle.
            var root = NrK.Root("dsl_loop", Vector3.zero);
            var p = new NrP(root.transform, "aura").Loop().Burst().Life(0.3f).Point();
            var main = p.ps.main;
            Assert.True(main.loop);            // the NrP constructor makes systems one-shot
            Assert.Equal(1f, main.duration, 5);
            NrK.Go(root, 5f);
            Assert.True(p.ps.isPlaying);       // Go activates the root and the system starts
            EngineLoop.Step();
            Assert.Equal(1, p.ps.particleCount);
            Object.DestroyImmediate(root);
        }
    }
}

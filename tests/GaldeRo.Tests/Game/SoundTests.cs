/*
 * Checks GaldeRoSound's static mixing: layer volume and pitch against spool and afterburner, the
 * SpoolWeight curve, the voice each preset gets, and ShockGain around the design Mach.
 */
using System;
using GaldeRo.Core;
using GaldeRo.FX;
using Xunit;

namespace GaldeRo.Tests
{
    public class SoundTests
    {
        /// <summary>
        /// Vol and Pitch pass the spool as both spool arguments of LayerAt; Pitch also holds the
        /// afterburner at 0.
        /// </summary>
        static float Vol(string id, float spool, float ab) { float v, p; GaldeRoSound.LayerAt(GaldeRoSound.IndexOf(id), spool, ab, spool, out v, out p); return v; }
        static float Pitch(string id, float spool) { float v, p; GaldeRoSound.LayerAt(GaldeRoSound.IndexOf(id), spool, 0f, spool, out v, out p); return p; }

        [Fact]
        public void LayersFollowSpoolAndAfterburner()
        {
            Assert.Equal(9, GaldeRoSound.SpecCount);
            Assert.True(Pitch("whine", 0.2f) < Pitch("whine", 0.6f) && Pitch("whine", 0.6f) < Pitch("whine", 1f));
            Assert.True(Vol("res250", 0f, 0f) <= 0.001f);
            Assert.True(Vol("ab_roar", 1f, 0f) <= 0.001f && Vol("ab_roar", 1f, 1f) > 0.05f);
            Assert.True(Vol("big180", 0f, 0f) < 0.06f);
            // SpoolWeight must stay low at idle and under 0.45 at 0.6, then nearly reach 1 at full
            // spool.
            Assert.True(GaldeRoSound.SpoolWeight(0) < 0.08f && GaldeRoSound.SpoolWeight(0.6) < 0.45f && GaldeRoSound.SpoolWeight(1) > 0.98f);
        }

        [Fact]
        public void VoiceByPreset()
        {
            var rd = GaldeRoSound.VoiceOf(Presets.Build("RD-33"));
            var j79 = GaldeRoSound.VoiceOf(Presets.Build("J79"));
            var j85 = GaldeRoSound.VoiceOf(Presets.Build("J85"));
            Assert.True(rd.Pitch < j85.Pitch);
            Assert.True(Math.Abs(rd.Pitch - j79.Pitch) > 0.02f && Math.Abs(rd.Pitch - j85.Pitch) > 0.02f && Math.Abs(j79.Pitch - j85.Pitch) > 0.02f);
            // The J79 must get no fan layer but more roar than the RD-33.
            Assert.True(j79.Fan <= 0.001f && j79.Roar > rd.Roar);
            Assert.True(rd.Fan > j85.Fan && rd.Fan > j79.Fan);
            Assert.True(j79.Whine < 1f && j85.Whine < j79.Whine);
        }

        [Fact]
        public void ShockGainOnlyPastDesignAndSupersonic()
        {
            Assert.True(GaldeRoSound.ShockGain(1.3, 1.3) <= 1.3f);
            // 1.15 × 1.3 = 1.495 is past the design Mach, so the gain there must exceed the gain
            // at design.
            Assert.True(GaldeRoSound.ShockGain(1.3 * 1.15, 1.3) > GaldeRoSound.ShockGain(1.3, 1.3));
            // A subsonic design Mach must give a gain of exactly 1, to three decimals.
            Assert.Equal(1f, GaldeRoSound.ShockGain(0.9, 0.9), 3);
        }
    }
}

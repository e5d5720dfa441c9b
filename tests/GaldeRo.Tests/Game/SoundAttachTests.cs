/*
 * Attaches GaldeRoSound to a bare part and checks for nine looping, playing sources. It then
 * checks that the whine layer's volume and pitch rise between two Update calls, and finally
 * detaches the sound.
 */
using GaldeRo.Core;
using GaldeRo.FX;
using UnityEngine;
using Xunit;

namespace GaldeRo.Tests
{
    public class SoundAttachTests
    {
        [Fact]
        public void AttachedSourcesFollowSpoolThenDetach()
        {
            KSPUtil.ApplicationRootPath = Ui.Root();
            var part = new GameObject("engine").AddComponent<Part>();
            var snd = new GaldeRoSound();
            snd.Attach(part, new EngineDesignData());
            AudioSource[] src = part.GetComponentsInChildren<AudioSource>();
            Assert.True(snd.Attached);
            Assert.Equal(9, src.Length);
            Assert.All(src, s => Assert.True(s.isPlaying && s.loop && s.clip != null));

            AudioSource whine = src[GaldeRoSound.IndexOf("whine")];
            snd.Update(0.3, 0.3, 0, true, 0);
            float vLow = whine.volume, pLow = whine.pitch;
            // Only the first two arguments rise, from 0.3 to 1; the other arguments are held.
            snd.Update(1, 1, 0, true, 0);
            Assert.True(whine.volume > vLow && whine.pitch > pLow);

            snd.Detach();
            // The frame lets Unity finish destroying the sources before the child list is read.
            EngineLoop.Frame();
            Assert.Empty(part.GetComponentsInChildren<AudioSource>());
            Assert.False(snd.Attached);
        }
    }
}

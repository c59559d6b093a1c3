using System.Linq;
using Xunit;

namespace SignalInterference.Tests
{
    /// <summary>RadioDsp's rules. Its settings are static and the game tests set them too, so these run in that collection.</summary>
    [Collection("game")]
    public class DspTests : System.IDisposable
    {
        // Events counted here would read as a symptom on the next game test's day.
        private readonly int _voiceEvents = RadioDsp.VoiceEventSerial;

        public void Dispose() { RadioDsp.VoiceEventSerial = _voiceEvents; }

        private static float[] Tone(int frames) =>
            Enumerable.Range(0, frames * 2).Select(i => 0.3f * (float)System.Math.Sin(i / 2 * 0.0576)).ToArray();

        [Fact]
        public void IdleWalkieIsUntouchedWhileVoiceGetsHiss()
        {
            RadioDsp.Hiss = 0.05f;
            var dsp = new RadioDsp(48000, 1);
            var silent = new float[1024];
            dsp.Process(silent, 2, RadioDsp.ModeRelay);
            Assert.All(silent, v => Assert.Equal(0f, v));
            dsp.Process(silent, 2, RadioDsp.ModeVoice);
            Assert.Contains(silent, v => v != 0f);
        }

        [Fact]
        public void ForcedDropoutSilencesVoiceOnly()
        {
            RadioDsp.Hiss = 0f;
            RadioDsp.DropMin = RadioDsp.DropMax = 0.5f;
            RadioDsp.DropPerSec = RadioDsp.GarbPerSec = 0f;
            var voice = new RadioDsp(48000, 1);
            var relay = new RadioDsp(48000, 2);
            InterferenceFilter.ForceVoiceEvent(1);
            float[] v = Tone(4800), r = Tone(4800), original = Tone(4800);
            voice.Process(v, 2, RadioDsp.ModeVoice);
            relay.Process(r, 2, RadioDsp.ModeRelay);
            Assert.Equal((1, 0), (voice.Dropouts, relay.Dropouts));
            // After the 10 ms ramp the voice is gone; the relayed sound is as it was.
            Assert.All(v.Skip(2000), s => Assert.Equal(0f, s));
            Assert.Equal(original, r);
        }
    }
}

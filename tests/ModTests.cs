/*
 * Drives a fresh game through text commands and checks how registry weather, solar flares and the
 * mimic voice line change radio interference. Each test reads its result from the text that show
 * and state return, or from the shared log and Radio.
 */
using Xunit;

namespace SignalInterference.Tests
{
    /// <summary>The links to WeatherRegistry, LethalElements and Mimic+, through their stand-ins.</summary>
    [Collection("game")]
    public class ModTests
    {
        private readonly GameFixture _f;
        private readonly Example.Game _game;

        public ModTests(GameFixture f)
        {
            _f = f;
            _game = f.Fresh();
        }

        [Fact]
        public void CombinedRegistryWeatherGivesTheCombinedChance()
        {
            // A combined registry weather gives Stormy's 30 in full plus half of Rainy's 6, so
            // 33%.
            _game.Do("registry Stormy + Rainy");
            _game.Do("moon 8 Rainy 85 Rend");
            _game.Do("wait 2.5");
            Assert.Contains("Day Info: Radio interference: 33% on Stormy + Rainy", _game.Do("show"));
        }

        [Fact]
        public void SolarFlareEndsTheDayAndSkipsTheNextRoll()
        {
            _game.Do("land");
            _game.Do("force 3");
            _game.Do("flare on");
            _game.Do("wait 2.5");
            // Once the flare takes effect, the radio is off and the log gives the flare as the
            // reason.
            Assert.False(Radio.Active);
            Assert.Contains("Signal interference ended (solar flare).", _f.Log.ToString());
            _game.Do("leave");
            _game.Do("land");
            // After a flare day, the next landing does not roll for interference.
            Assert.Contains("Roll: Solar flare day: LethalElements handles the radio", _game.Do("state"));
        }

        [Fact]
        public void MimicLineIsFilteredOnInterferenceDaysAndDistortedOnFlareDays()
        {
            _game.Do("land");
            _game.Do("force 3");
            _game.Do("walkie held");
            _game.Do("mimic on");
            Assert.Contains("Mimic+ line: playing, interference filter on, LethalElements distortion none", _game.Do("show"));
            _game.Do("flare on");
            _game.Do("wait 2.5");
            // On a flare day the interference filter is switched off and distortion is applied
            // instead.
            Assert.Contains("Mimic+ line: playing, interference filter off, LethalElements distortion on", _game.Do("show"));
        }
    }
}

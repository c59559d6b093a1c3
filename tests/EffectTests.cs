/*
 * Checks what players see and hear on a forced Severe day: walkie voice filtering, crackle and
 * ghost bursts on walkie receivers, the map's lost-signal overlay and drawn static, failed door
 * and mine codes at the terminal, garbled translator messages, flashlight flicker, and the Radio
 * attach API for other mods' audio sources. Each test starts from the fixture's fresh session,
 * whose setting resets keep changes such as CodeFailScale or MapNoiseStyle from leaking into the
 * next test. Results are read back from the game's text commands, mostly 'show' and 'listen'.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace SignalInterference.Tests
{
    /// <summary>The effects on a forced Severe day, as the players see and hear them.</summary>
    [Collection("game")]
    public class EffectTests
    {
        private readonly Example.Game _game;

        /// <summary>
        /// Runs before every test, so each one gets a fresh hosted session in orbit with the
        /// default test settings.
        /// </summary>
        public EffectTests(GameFixture f)
        {
            _game = f.Fresh();
        }

        /// <summary>
        /// Passes the seed to the land command, then forces Severe (3) once the ship is down.
        /// </summary>
        private void SevereDay(string seed = "7")
        {
            _game.Do("land " + seed);
            _game.Do("force 3");
        }

        /// <summary>
        /// Returns the first output line that starts with the prefix; First throws when no line
        /// does, so a missing line fails the test.
        /// </summary>
        private static string Line(string text, string start) => text.Split('\n').First(l => l.StartsWith(start));

        [Fact]
        public void VoiceOverAWalkieGetsStaticOnlyWhileItsFilterIsOn()
        {
            SevereDay();
            _game.Do("talk on");
            string on = Line(_game.Do("listen"), "Player1 voice");
            // Only the ending is checked here, while with talking off the in and out levels must
            // both be exactly 0.2130.
            Assert.EndsWith(", changed, filter on", on);
            _game.Do("talk off");
            Assert.Equal("Player1 voice: level in 0.2130, out 0.2130, unchanged, filter off", Line(_game.Do("listen"), "Player1 voice"));
        }

        [Fact]
        public void WalkiesCrackleAndGhostCallsStopForARealCall()
        {
            SevereDay();
            _game.Do("walkie floor");
            _game.Do("burst crackle");
            Assert.Contains("WalkieTalkie0 (floor): static playing", _game.Do("show"));
            _game.Do("wait 1.5");
            // The ghost burst fires while the walkie is held, so the 2D receiver plays static.
            _game.Do("walkie held");
            _game.Do("burst ghost");
            _game.Do("wait 0.2");
            string show = _game.Do("show");
            Assert.Contains("Your walkie's receiver (2D): static playing", show);
            // Held walkies only: the one on the floor clicks but carries no ghost static.
            Assert.Contains("WalkieTalkie0 (floor): static quiet, clicks 1", show);
            _game.Do("talk on");
            // A real call silences the ghost static on the receiver, and the floor walkie clicks a
            // second time.
            Assert.Contains("Your walkie's receiver (2D): quiet", _game.Do("show"));
            Assert.Contains("clicks 2", Line(_game.Do("show"), "WalkieTalkie0"));
        }

        [Fact]
        public void GhostStaticOutlastsACrackleStartedJustBefore()
        {
            SevereDay();
            _game.Do("walkie pocket");
            _game.Do("burst crackle");
            // Calls the ghost burst directly, right after the crackle; 1.5 s later static still
            // plays on the pocketed walkie.
            Bursts.Run(Bursts.Ghost, 7, 3f, 0);
            _game.Do("wait 1.5");
            Assert.Contains("WalkieTalkie0 (pocket): static playing, clicks 1", _game.Do("show"));
        }

        [Fact]
        public void MapFlashesAndFreezes()
        {
            SevereDay();
            _game.Do("burst mapnoise");
            Assert.Contains("Map: camera off, lost-signal overlay shown", _game.Do("show"));
            // Seven seconds outlasts the map noise; the freeze below turns the camera off without
            // the overlay, and lightning alone shows the overlay again.
            _game.Do("wait 7");
            Assert.Contains("Map: camera on, lost-signal overlay hidden", _game.Do("show"));
            _game.Do("burst mapfreeze");
            Assert.Contains("Map: camera off, lost-signal overlay hidden", _game.Do("show"));
            _game.Do("wait 6");
            Assert.Contains("Map: camera on", _game.Do("show"));
            _game.Do("lightning");
            Assert.Contains("lost-signal overlay shown", _game.Do("show"));
        }

        [Fact]
        public void StaticStyleDrawsIntoTheMap()
        {
            // With the Static style, static is drawn into the map instead of the overlay, so the
            // overlay stays hidden while the camera is off.
            Plugin.MapNoiseStyle.Value = NoiseStyle.Static;
            SevereDay();
            _game.Do("burst mapnoise");
            _game.Do("wait 0.1");
            string map = Line(_game.Do("show"), "Map:");
            Assert.StartsWith("Map: camera off, lost-signal overlay hidden, static drawn", map);
            // At least one draw must have happened in the 0.1 s waited.
            Assert.DoesNotContain("drawn 0 times", map);
        }

        [Fact]
        public void FailedCodeLetsItsRetryThrough()
        {
            // Scale 10, against the 1 that Fresh sets, makes the first code fail here; the
            // identical retry must still go through, and an empty code finds no object.
            Plugin.CodeFailScale.Value = 10f;
            SevereDay();
            _game.Do("door a1");
            Assert.Equal("Terminal: code a1 didn't get through: door a1 closed", _game.Do("code a1"));
            Assert.Equal("Terminal: code a1 got through: door a1 open", _game.Do("code a1"));
            Assert.Equal("Terminal: code '': no such object", _game.Do("code"));
        }

        [Fact]
        public void DoorsOnlyLeavesHazardCodesAlone()
        {
            Plugin.CodeFailScale.Value = 10f;
            // Even at scale 10, DoorsOnly lets a mine code through.
            Plugin.CodeFailTargets.Value = CodeTargets.DoorsOnly;
            SevereDay();
            _game.Do("mine b2");
            Assert.Equal("Terminal: code b2 got through: mine b2 disarmed", _game.Do("code b2"));
        }

        [Fact]
        public void FailNextFailsOneCodeEvenOnAClearDay()
        {
            // A plain landing with no forced severity, so the failure can come only from failnext.
            _game.Do("land");
            _game.Do("door c3");
            Assert.Equal("FailNextCode: True", _game.Do("failnext"));
            Assert.StartsWith("Terminal: code c3 didn't get through", _game.Do("code c3"));
            // One failure uses up the flag: the state no longer lists it and the retry passes.
            Assert.DoesNotContain("next code fails", _game.Do("state"));
            Assert.StartsWith("Terminal: code c3 got through", _game.Do("code c3"));
        }

        [Fact]
        public void TranslatorMessagesAreGarbledOrLost()
        {
            SevereDay("7");
            string garbled = _game.Do("translate HELLO THERE");
            Assert.StartsWith("Signal translator: H", garbled);
            Assert.NotEqual("Signal translator: HELLO THERE", garbled);
            // With the lost rate at 1, the next message comes through as static only.
            DayState.Rates.TransLost = 1f;
            Assert.Equal("Signal translator: (lost: only static)", _game.Do("translate HELLO THERE"));
        }

        [Fact]
        public void FlashlightsFlickerWhenFlickerIsOn()
        {
            SevereDay();
            // Flicker is off after Fresh, so the first burst leaves the flashlight steady; with it
            // on, the same burst flickers for under a second.
            _game.Do("flashlight");
            _game.Do("burst flicker");
            Assert.Contains("Flashlight0: steady", _game.Do("show"));
            Plugin.Flicker.Value = true;
            _game.Do("burst flicker");
            Assert.Contains("Flashlight0: flickering", _game.Do("show"));
            _game.Do("wait 1");
            Assert.Contains("Flashlight0: steady", _game.Do("show"));
        }

        [Fact]
        public void RadioAttachFiltersAnotherModsSourceUntilDetach()
        {
            SevereDay();
            _game.Do("walkie held");
            // Attach and detach report whether the filter is on for the held walkie's source.
            Assert.Equal("Radio.Attach: True filter on", _game.Do("attach"));
            Assert.Equal("Radio.Detach: filter off", _game.Do("detach"));
        }

        [Fact]
        public void HeldWalkiesOnlyMutesLinesOnWalkiesNobodyHolds()
        {
            SevereDay();
            _game.Do("walkie floor");
            // A line from another mod, parented under the floor walkie, is attached through the
            // public API and muted because nobody holds that walkie.
            var line = new GameObject("OtherModLine");
            line.transform.SetParent(WalkieTalkie.allWalkieTalkies[0].transform);
            var src = line.AddComponent<AudioSource>();
            Assert.True(Radio.Attach(src));
            Assert.Contains("muted lines 1", _game.Do("show"));
            // Once the local player holds the walkie, a second of ticks unmutes the line; dropping
            // it mutes it again, and stop leaves it unmuted.
            WalkieTalkie.allWalkieTalkies[0].playerHeldBy = GameNetworkManager.Instance.localPlayerController;
            _game.Do("wait 1");
            Assert.False(src.mute);
            WalkieTalkie.allWalkieTalkies[0].playerHeldBy = null;
            _game.Do("wait 1");
            Assert.Contains("muted lines 1", _game.Do("show"));
            _game.Do("stop");
            Assert.False(src.mute);
        }
    }
}

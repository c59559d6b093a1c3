/*
 * Drives the example game through its text commands to check a day of radio interference from end
 * to end: the config written at load, the landing roll and its log line, forced days with their
 * start delay and their end at takeoff, the company moon, alternating spells, the Day Info reveal
 * modes, host-only debug commands, session end and the error trip. Each test gets a fresh hosted
 * session in orbit over 85 Rend (Stormy) from the shared fixture, so settings a test changes last
 * only for that test.
 */
using System.IO;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace SignalInterference.Tests
{
    /// <summary>
    /// Shares the one GameFixture with every other test that touches the plug-in's static state,
    /// and the collection runs without parallelism.
    /// </summary>
    [Collection("game")]
    public class DayTests
    {
        private readonly GameFixture _f;
        private readonly Example.Game _game;

        /// <summary>
        /// xUnit builds a new instance for each test, so Fresh runs before every one: it shuts the
        /// session down, resets the edited settings and starts a new host.
        /// </summary>
        public DayTests(GameFixture f)
        {
            _f = f;
            _game = f.Fresh();
        }

        [Fact]
        public void LoadWritesConfigAndReadsEdits()
        {
            string cfg = File.ReadAllText(Path.Combine(_f.Folder, "BepInEx", "config", "talvotor.signalinterference.cfg"));
            Assert.Contains("[Reveal]", cfg);
            Assert.Contains("## Master switch.", cfg);
            Assert.Contains("WeatherPercents = stormy:30,", cfg);
            Assert.Contains("StartDelaySeconds = 1-2", cfg);
            // Counts every line of the form 'Name = ', so the file must hold 41 settings and not
            // just the two the fixture wrote.
            Assert.Equal(41, System.Text.RegularExpressions.Regex.Matches(cfg, @"(?m)^\w+ = ").Count);
            // LogRolls and the 1-2 s delay come from the fixture's edited file, while BadFactor
            // 1.6 is a value the file never set.
            Assert.True(Plugin.LogRolls.Value);
            Assert.Contains("[Info   :SignalInterference] SignalInterference 1.0.1 loaded (15 hooks). Enabled=True.", _f.LoadLog);
            Assert.Equal(1.6f, Plugin.BadFactor.Value);
        }

        [Fact]
        public void RolledDayLogsItsChance()
        {
            _game.Do("land");
            // 30% is the stormy entry of WeatherPercents, and Fresh put the ship at Rend with
            // Stormy weather.
            Assert.Contains("Roll on 85 Rend (Stormy): 30% -> ", _f.Log.ToString());
        }

        [Fact]
        public void ForcedDayStartsAfterTheDelayAndEndsWhenTheShipLeaves()
        {
            Assert.Equal("Force: True", _game.Do("force 3"));
            _game.Do("land");
            Assert.False(Radio.Active);
            // 2.5 s passes the top of the 1-2 s StartDelaySeconds range, so the forced Severe (3)
            // day must have begun by now.
            _game.Do("wait 2.5");
            Assert.True(Radio.Active);
            Assert.Equal(3, Radio.Severity);
            Assert.StartsWith("Active: Severe (forced)", _game.Do("state"));
            Assert.Contains("Day Info: Radio: signal breaking up today", _game.Do("show"));
            _game.Do("leave");
            Assert.False(Radio.Active);
            // Leaving stops the effects at once, but the state still remembers the day for the one
            // after it.
            Assert.Contains("Day after interference: yes", _game.Do("state"));
            _game.Do("wait 2.5");
            Assert.Contains("Day Info: Radio interference: 15% on Stormy", _game.Do("show"));
        }

        [Fact]
        public void CompanyMoonNeverRolls()
        {
            // Gordion is the company moon: the state reports no roll and Day Info gets no radio
            // line.
            _game.Do("moon 3 None 71 Gordion");
            _game.Do("land");
            _game.Do("wait 3");
            Assert.Contains("Roll: Company moon: no roll", _game.Do("state"));
            Assert.Contains("Day Info: (no radio line)", _game.Do("show"));
        }

        [Fact]
        public void SpellsAlternateCalmAndBad()
        {
            // One-second spells make the swaps happen inside the test: 1.3 s passes the first calm
            // spell, and one more second passes the bad one.
            Plugin.CalmSpellSeconds.Value = "1";
            Plugin.BadSpellSeconds.Value = "1";
            _game.Do("land");
            _game.Do("force 2");
            Assert.Contains("Spell: calm x0.3", _game.Do("state"));
            _game.Do("wait 1.3");
            // x1.6 matches the BadFactor read at load.
            Assert.Contains("Spell: bad x1.6", _game.Do("state"));
            _game.Do("wait 1");
            Assert.Contains("Spell: calm x0.3", _game.Do("state"));
        }

        [Fact]
        public void RevealAfterFirstSymptomHidesTheLineUntilThen()
        {
            Plugin.RevealInDayInfo.Value = RevealMode.AfterFirstSymptom;
            _game.Do("land");
            _game.Do("force 1");
            Assert.Contains("Day Info: (no radio line)", _game.Do("show"));
            // Reports a symptom directly, which is the event AfterFirstSymptom waits for before
            // showing the line.
            Reveal.Symptom("test");
            Assert.Contains("Day Info: Radio: patchy signal today", _game.Do("show"));
        }

        [Fact]
        public void RevealNeverKeepsTheMoonLineHidden()
        {
            Plugin.RevealInDayInfo.Value = RevealMode.Never;
            _game.Do("land");
            _game.Do("force 1");
            Reveal.Symptom("test");
            Assert.Contains("Day Info: (no radio line)", _game.Do("show"));
        }

        [Fact]
        public void DebugIsRefusedOffTheHostAndUnknownBurstsAnswerFalse()
        {
            // Unknown burst names answer False even on the host; after the shutdown below, debug
            // commands answer False or empty because this side is no longer the host.
            Assert.Equal("Burst: False", _game.Do("burst nosuch"));
            NetworkManager.Singleton.Shutdown();
            Assert.Equal("Force: False", _game.Do("force 3"));
            Assert.Equal("TodayState: (empty: not the host)", _game.Do("state"));
        }

        [Fact]
        public void SessionEndResetsTheDay()
        {
            _game.Do("land");
            _game.Do("force 3");
            NetworkManager.Singleton.Shutdown();
            // Half a second of engine time lets the plug-in see the session end and clear both the
            // active day and its short line.
            Engine.Run(0.5f);
            Assert.False(Radio.Active);
            Assert.Null(InterferenceState.ShortLine);
        }

        [Fact]
        public void ThirtyErrorsSwitchTheEffectsOff()
        {
            _game.Do("land");
            _game.Do("force 3");
            // 29 errors stay under the limit; the 30th trips it, and the log holds a single 'Error
            // in test' entry plus the limit message.
            for (int i = 0; i < 29; i++) Runner.Error("test", new System.Exception("boom"));
            Assert.False(Runner.Tripped);
            Runner.Error("test", new System.Exception("boom"));
            Assert.True(Runner.Tripped);
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(_f.Log.ToString(), "Error in test"));
            Assert.Contains("Too many errors (30)", _f.Log.ToString());
            // The runner no longer ticks: no spell change, no session end.
            NetworkManager.Singleton.Shutdown();
            Engine.Run(0.5f);
            // Still active because the tripped runner never ran the session-end reset.
            Assert.True(Radio.Active);
        }
    }
}

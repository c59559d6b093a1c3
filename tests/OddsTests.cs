/*
 * Checks the helpers that turn config text and weather names into interference odds, severities,
 * ranges and display lines, along with the Rates presets and their buffer layout. No test starts a
 * game, and the severity test passes its own seeded Random so its draw counts repeat.
 */
using System;
using System.Linq;
using Xunit;

namespace SignalInterference.Tests
{
    public class OddsTests
    {
        [Fact]
        public void WeatherPercentCombinesAndProgresses()
        {
            // The third argument is the percent for a name the table lacks, so Meteor Shower gets
            // 3 below.
            var table = Odds.ParseTable(Odds.DefaultWeatherPercents, null);
            Assert.Equal(30f, Odds.WeatherPercent("Stormy", table, 3f));
            // Combined: the worst in full plus half the next; a third adds nothing.
            Assert.Equal(33f, Odds.WeatherPercent("Stormy + Rainy", table, 3f));
            Assert.Equal(33f, Odds.WeatherPercent("Rainy + Stormy + Foggy", table, 3f));
            // Progressing: only the landing part counts.
            Assert.Equal(6f, Odds.WeatherPercent("Rainy > Stormy", table, 3f));
            Assert.Equal("Stormy", Odds.LaterPart("None > Rainy > Stormy"));
            Assert.Equal(3f, Odds.WeatherPercent("Meteor Shower", table, 3f));
            // An empty name or one of only separators gets 2, not the 3 given to an unlisted name.
            Assert.Equal(2f, Odds.WeatherPercent("", table, 3f));
            Assert.Equal(2f, Odds.WeatherPercent("+", table, 3f));
        }

        [Fact]
        public void TableParsingReportsBadEntries()
        {
            var problems = new System.Collections.Generic.List<string>();
            // Names are keyed in lower case without spaces. A missing name, a missing colon or a
            // non-number is reported as written. A negative number is kept as 0 without a report,
            // and a repeated name keeps the later value.
            var table = Odds.ParseTable("Black Fog:8, :5, rainy, stormy:x, foggy:-4, foggy:7", problems);
            Assert.Equal(8f, table["blackfog"]);
            Assert.Equal(7f, table["foggy"]);
            Assert.Equal(new[] { ":5", "rainy", "stormy:x" }, problems);
            Assert.Equal(0f, Odds.ParseTable("foggy:-4", null)["foggy"]);
        }

        [Fact]
        public void ChanceMultipliesAndCaps()
        {
            // 30 × 1.5 = 45, halved by the true flag's 0.5 to 22.5. Next, 50 × 2 = 100 is capped
            // at 60, and a negative base stays at 0.
            Assert.Equal(22.5f, Odds.Chance(30f, 1.5f, true, 0.5f, 60f));
            Assert.Equal(60f, Odds.Chance(50f, 2f, false, 0.5f, 60f));
            Assert.Equal(0f, Odds.Chance(-5f, 1f, false, 0.5f, 60f));
        }

        [Fact]
        public void SeverityFollowsWeightsWithStormBump()
        {
            var r = new Random(1);
            var picks = Enumerable.Range(0, 3000).Select(_ => Odds.PickSeverity(r, new[] { 50, 35, 15 }, false, 0f)).ToArray();
            // With weights 50/35/15, 3000 picks expect 1500 Mild and 450 Severe; the ranges leave
            // room for the seeded draw.
            Assert.InRange(picks.Count(p => p == 1), 1350, 1650);
            Assert.InRange(picks.Count(p => p == 3), 340, 560);
            // A zero weight is never picked; an all-zero or missing table gives Mild.
            Assert.All(Enumerable.Range(0, 200).Select(_ => Odds.PickSeverity(r, new[] { 0, 1, 0 }, false, 0f)), p => Assert.Equal(2, p));
            Assert.Equal(1, Odds.PickSeverity(r, null, false, 0f));
            // A sure bump lifts storm days one step, never past Severe.
            Assert.Equal(3, Odds.PickSeverity(r, new[] { 0, 1, 0 }, true, 1f));
            Assert.Equal(3, Odds.PickSeverity(r, new[] { 0, 0, 1 }, true, 1f));
            Assert.True(Odds.IsStormLike("Rainy + Aurora Borealis"));
            Assert.False(Odds.IsStormLike("Rainy > Stormy"));
        }

        [Fact]
        public void RangesParseOrFail()
        {
            Assert.True(Odds.TryParseRange("120-30", out float lo, out float hi));
            Assert.Equal((30f, 120f), (lo, hi));
            Assert.True(Odds.TryParseRange("5", out lo, out hi));
            Assert.Equal((5f, 5f), (lo, hi));
            // A negative number, three parts or a non-number fail, and a failure leaves both
            // bounds at 0.
            Assert.False(Odds.TryParseRange("-5", out _, out _));
            Assert.False(Odds.TryParseRange("1-2-3", out _, out _));
            Assert.False(Odds.TryParseRange("a-2", out lo, out hi));
            Assert.Equal((0f, 0f), (lo, hi));
        }

        [Fact]
        public void WeightsFallBackWhenInvalid()
        {
            Assert.Equal(new[] { 1, 2, 3 }, Odds.ParseWeights(" 1, 2 ,3"));
            // Anything but three non-negative numbers with a non-zero sum falls back to 50, 35,
            // 15.
            Assert.Equal(new[] { 50, 35, 15 }, Odds.ParseWeights("1,2"));
            Assert.Equal(new[] { 50, 35, 15 }, Odds.ParseWeights("1,-2,3"));
            Assert.Equal(new[] { 50, 35, 15 }, Odds.ParseWeights("0,0,0"));
        }

        [Fact]
        public void MoonKeysDropNumbersAndCase()
        {
            Assert.Equal("experimentation", Odds.MoonKey("41 Experimentation"));
            // Moon names drop their leading number and case, and blank entries are skipped.
            Assert.Equal(new[] { "titan", "rend" }, Odds.ParseMoonList("8 Titan, rend, ,").ToArray());
            // A bad multiplier is dropped, with no report when the problem list is null.
            var mult = Odds.ParseMoonMultipliers("Titan:1.3, Embrion:x, 85 Rend:0.5", null);
            Assert.Equal(1.3f, mult["titan"]);
            Assert.Equal(0.5f, mult["rend"]);
            Assert.False(mult.ContainsKey("embrion"));
        }

        [Fact]
        public void LinesForMoonAndOrbit()
        {
            Assert.Equal("Radio: signal breaking up today", Odds.MoonLine(3));
            Assert.Null(Odds.MoonLine(0));
            // The orbit line names only the part before the first '>' and calls None clear
            // weather; 0% gives no line.
            Assert.Equal("Radio interference: 33% on Stormy + Rainy", Odds.OrbitLine(33, "Stormy + Rainy > Foggy"));
            Assert.Equal("Radio interference: 2% (clear weather)", Odds.OrbitLine(2, "None"));
            Assert.Null(Odds.OrbitLine(0, "Stormy"));
        }
    }

    public class RatesTests
    {
        [Fact]
        public void PresetsRiseWithSeverity()
        {
            Rates mild = Rates.ForSeverity(1), severe = Rates.ForSeverity(3);
            Assert.True(severe.Hiss > mild.Hiss && severe.CodeFail > mild.CodeFail && severe.GhostMax < mild.GhostMax);
            // Mild keeps TransLost and FlickMax at 0. Severity 4 has no preset, so every rate
            // writes as 0.
            Assert.Equal(0f, mild.TransLost);
            Assert.Equal(0f, mild.FlickMax);
            var none = new float[Rates.Count];
            Rates.ForSeverity(4).Write(none);
            Assert.All(none, v => Assert.Equal(0f, v));
        }

        [Fact]
        public void WireOrderRoundTrips()
        {
            // Write lays the rates out as Rates.Count floats in a fixed order, and Read takes them
            // back in that order, so writing a read copy gives the same buffer.
            var buf = new float[Rates.Count];
            Rates.ForSeverity(2).Write(buf);
            Assert.Equal(0.030f, buf[0]);
            Assert.Equal(0.2f, buf[14]);
            Assert.Equal(360f, buf[18]);
            var copy = new Rates();
            copy.Read(buf);
            var back = new float[Rates.Count];
            copy.Write(back);
            Assert.Equal(buf, back);
            copy.Clear();
            Assert.Equal(0f, copy.Hiss);
        }
    }
}

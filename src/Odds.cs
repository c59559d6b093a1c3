using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SignalInterference
{
    /// <summary>
    /// The day's odds: weather and moon tables from config, the chance for a day, its
    /// severity, and the lines shown for them.
    ///
    /// Pure decisions, no Unity references, so they can be tested directly.
    /// </summary>
    internal static class Odds
    {
        /// <summary>
        /// Default chance each weather value gives, in percent for the day.
        /// "none" is here so clear weather still gets a sensible number instead of 0%
        /// (which would mean the day could not fail at all).
        /// </summary>
        public const string DefaultWeatherPercents =
            "stormy:30, auroraborealis:20, eclipsed:8, blackout:10, blizzard:10, blackfog:8, rainy:6, dustclouds:6, "
          + "foggy:5, toxicsmog:5, flooded:4, snowfall:4, heatwave:4, cloudy:3, none:2, "
          + "solarflare:0, eclipsedflare:0";

        /// <summary>Lower-case, without spaces, dashes or underscores. Weather names in config are not case-sensitive.</summary>
        public static string Normalise(string s)
        {
            // Example: "Black-Out_ Fog" becomes "blackoutfog". Lowering uses the invariant
            // culture, so the result is the same in every locale.
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            foreach (char ch in s)
            {
                if (char.IsWhiteSpace(ch) || ch == '-' || ch == '_') continue;
                sb.Append(char.ToLowerInvariant(ch));
            }
            return sb.ToString();
        }

        /// <summary>The bit of a weather string before any "&gt; later" part.</summary>
        public static string LandingPart(string weather)
        {
            // A blank weather string counts as "None", so it reads as clear.
            if (string.IsNullOrEmpty(weather)) return "None";
            // This splits at the first '>', while LaterPart splits at the last. "A > B > C" gives
            // "A" here and "C" there.
            int gt = weather.IndexOf('>');
            string head = (gt >= 0 ? weather.Substring(0, gt) : weather).Trim();
            return head.Length == 0 ? "None" : head;
        }

        /// <summary>The bit after the last "&gt;", or null if there isn't one.</summary>
        public static string LaterPart(string weather)
        {
            if (string.IsNullOrEmpty(weather)) return null;
            int gt = weather.LastIndexOf('>');
            if (gt < 0) return null;
            string tail = weather.Substring(gt + 1).Trim();
            return tail.Length == 0 ? null : tail;
        }

        /// <summary>
        /// Parse "name:number, name:number". Unparseable entries are skipped and (if asked)
        /// returned in <paramref name="problems"/> so the caller can report them.
        /// Names are normalised, so "Blackout", "black out" and "blackout"
        /// all mean the same thing.
        /// </summary>
        public static Dictionary<string, float> ParseTable(string cfg, List<string> problems)
        {
            var dict = new Dictionary<string, float>();
            if (string.IsNullOrEmpty(cfg)) return dict;
            foreach (string part in cfg.Split(','))
            {
                string p = part.Trim();
                if (p.Length == 0) continue;
                int colon = p.IndexOf(':');
                // colon <= 0 catches both an entry with no colon and an entry with an empty name,
                // such as ":5". The name is everything before the first colon.
                if (colon <= 0 ||
                    !float.TryParse(p.Substring(colon + 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float val))
                {
                    problems?.Add(p);
                    continue;
                }
                // Negative values become 0. If a name appears twice, the later entry wins.
                dict[Normalise(p.Substring(0, colon))] = Math.Max(0, val);
            }
            return dict;
        }

        /// <summary>
        /// The percent for a weather string's landing part. With several weathers joined by
        /// "+", the worst counts in full plus half of the next worst.
        /// </summary>
        public static float WeatherPercent(string weather, Dictionary<string, float> table, float unknown)
        {
            string head = LandingPart(weather);
            float worst = -1f, second = -1f;
            foreach (string raw in head.Split('+'))
            {
                string key = Normalise(raw);
                if (key.Length == 0) continue;
                // Weathers missing from the table use the caller's unknown value.
                float v = (table != null && table.TryGetValue(key, out float found)) ? found : unknown;
                if (v > worst) { second = worst; worst = v; }
                else if (v > second) second = v;
            }
            // Only reached when the head is nothing but separators, such as "+". A truly blank
            // weather already arrives as "None".
            if (worst < 0f)
            {
                // A blank weather reads the same as clear.
                return (table != null && table.TryGetValue("none", out float none)) ? none : unknown;
            }
            // Example with the defaults: "Stormy + Rainy" gives 30 + 6 × 0.5 = 33. A third weather
            // adds nothing.
            return worst + (second > 0f ? second * 0.5f : 0f);
        }

        /// <summary>Landing weather that counts as storm-like: stormy or aurora borealis.</summary>
        public static bool IsStormLike(string weather)
        {
            // Only the landing part counts. "Rainy > Stormy" is not storm-like.
            foreach (string raw in LandingPart(weather).Split('+'))
            {
                string k = Normalise(raw);
                if (k == "stormy" || k == "auroraborealis") return true;
            }
            return false;
        }

        /// <summary>
        /// Today's chance, clamped to 0..<paramref name="maxPct"/>.
        /// </summary>
        public static float Chance(float weatherPct, float moonMult, bool yesterdayWasInterference, float repeatMult, float maxPct)
        {
            // Example: a 30% weather on a ×1.5 moon after an interference day with repeat ×0.5
            // gives 30 × 1.5 × 0.5 = 22.5, before the clamp.
            float c = weatherPct * moonMult * (yesterdayWasInterference ? repeatMult : 1f);
            if (c < 0f) c = 0f;
            if (c > maxPct) c = maxPct;
            return c;
        }

        /// <summary>Pick 1..3, weighted. Storm-ish landings may get bumped up one step.</summary>
        public static int PickSeverity(Random r, int[] weights, bool stormLike, float bump)
        {
            int total = 0;
            // A null weights array, or missing entries, count as 0. If the total is 0, the result
            // is Mild.
            for (int i = 0; i < 3; i++) total += Math.Max(0, i < weights?.Length ? weights[i] : 0);
            int sev = 1;
            if (total > 0)
            {
                // With 50/35/15, a roll of 0–49 gives Mild, 50–84 Moderate and 85–99 Severe.
                // Because roll < total, the loop stops before it reads past the entries it summed.
                int roll = r.Next(total);
                int acc = 0;
                for (int i = 0; i < 3; i++)
                {
                    acc += Math.Max(0, weights[i]);
                    if (roll < acc) { sev = i + 1; break; }
                }
            }
            // The second draw happens only on a storm-like day below Severe. Any later draws from
            // the same Random depend on that.
            if (stormLike && sev < 3 && r.NextDouble() < bump) sev++;
            return sev;
        }

        /// <summary>A moon name as a key: any leading number dropped ("41 Experimentation"), then normalised.</summary>
        public static string MoonKey(string planetName)
        {
            if (string.IsNullOrEmpty(planetName)) return "";
            string name = planetName.Trim();
            int start = 0;
            while (start < name.Length && (char.IsDigit(name[start]) || char.IsWhiteSpace(name[start]))) start++;
            if (start < name.Length) name = name.Substring(start);
            return Normalise(name);
        }

        /// <summary>Parse a comma-separated list of moon names into keys.</summary>
        public static HashSet<string> ParseMoonList(string cfg)
        {
            var set = new HashSet<string>();
            if (string.IsNullOrEmpty(cfg)) return set;
            foreach (string part in cfg.Split(','))
            {
                string key = MoonKey(part);
                if (key.Length > 0) set.Add(key);
            }
            return set;
        }

        /// <summary>
        /// Parse "moon:number, moon:number". The last ":" splits name from number;
        /// unparseable entries go to <paramref name="problems"/> if given.
        /// </summary>
        public static Dictionary<string, float> ParseMoonMultipliers(string cfg, List<string> problems)
        {
            var dict = new Dictionary<string, float>();
            if (string.IsNullOrEmpty(cfg)) return dict;
            foreach (string part in cfg.Split(','))
            {
                string p = part.Trim();
                if (p.Length == 0) continue;
                // Splitting at the last colon lets a moon name contain a colon.
                int colon = p.LastIndexOf(':');
                if (colon <= 0 ||
                    !float.TryParse(p.Substring(colon + 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float val))
                {
                    problems?.Add(p);
                    continue;
                }
                dict[MoonKey(p.Substring(0, colon))] = Math.Max(0, val);
            }
            return dict;
        }

        /// <summary>Parse "n" or "lo-hi" (non-negative; swapped if given the wrong way round).</summary>
        public static bool TryParseRange(string s, out float lo, out float hi)
        {
            // Both outputs are 0 whenever this returns false.
            lo = hi = 0f;
            if (string.IsNullOrEmpty(s)) return false;
            // Splitting on '-' means a leading minus sign leaves an empty first part, so negative
            // input fails to parse.
            string[] parts = s.Split('-');
            if (parts.Length == 1)
            {
                if (!float.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out lo)) return false;
                hi = lo;
                return lo >= 0f;
            }
            if (parts.Length != 2) return false;
            if (!float.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out lo)) return false;
            if (!float.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out hi)) return false;
            if (lo < 0f || hi < 0f) return false;
            if (hi < lo) { float t = lo; lo = hi; hi = t; }
            return true;
        }

        /// <summary>Parse "mild, moderate, severe" weights; anything invalid gives 50/35/15.</summary>
        public static int[] ParseWeights(string s)
        {
            int[] fallback = { 50, 35, 15 };
            if (string.IsNullOrEmpty(s)) return fallback;
            string[] parts = s.Split(',');
            if (parts.Length != 3) return fallback;
            var weights = new int[3];
            for (int i = 0; i < 3; i++)
            {
                if (!int.TryParse(parts[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out weights[i]) || weights[i] < 0)
                    return fallback;
            }
            // Weights of all zero fall back too, so PickSeverity always has a positive total from
            // parsed weights.
            if (weights[0] + weights[1] + weights[2] <= 0) return fallback;
            return weights;
        }

        public static string SeverityName(int s)
        {
            switch (s)
            {
                case 1: return "Mild";
                case 2: return "Moderate";
                case 3: return "Severe";
                default: return "None";
            }
        }

        /// <summary>The line shown for a moon on a trouble day, or null if none.</summary>
        public static string MoonLine(int severity)
        {
            switch (severity)
            {
                case 1: return "Radio: patchy signal today";
                case 2: return "Radio: poor signal today";
                case 3: return "Radio: signal breaking up today";
                default: return null;
            }
        }

        /// <summary>The chance line shown in orbit, or null at 0%.</summary>
        public static string OrbitLine(int chancePercent, string landingWeather)
        {
            if (chancePercent <= 0) return null;
            string head = LandingPart(landingWeather);
            // The landing weather is compared normalised, so "None" and "none" both read as clear
            // weather.
            if (Normalise(head) == "none") return $"Radio interference: {chancePercent}% (clear weather)";
            return $"Radio interference: {chancePercent}% on {head}";
        }
    }
}

/*
 * Decides on the host, once per landing, whether the radio is disturbed today and how badly. It
 * takes the chance from the weather and moon config, then schedules a start after a random delay.
 * While interference is active, Tick alternates calm and bad spells that scale every interval. It
 * also fires ghost, map and flicker bursts, each with a seed broadcast to clients. All state sits
 * in static fields that OnShipLeave, OnBackInOrbit and OnSessionEnd reset. EnsureDecided must run
 * before a start is scheduled, and Start must fill the rates after it sets severity.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace SignalInterference
{
    /// <summary>
    /// Host-side logic: rolls the day's interference, runs calm/bad spells and fires the timed effects.
    /// </summary>
    internal static class Director
    {
        /// <summary>
        /// Picks which config range string URange reads: StartDelay is the wait before a rolled
        /// interference begins, while Calm and Bad are the spell lengths.
        /// </summary>
        internal enum ConfigEntryRange
        {
            StartDelay = 0,
            Calm = 1,
            Bad = 2,
        }

        /// <summary>
        /// Bits packed into DayState.Flags. Each value must stay a distinct power of two.
        /// </summary>
        private const int FlagVoice = 1;
        private const int FlagRelayed = 2;
        private const int FlagWalkieChildren = 4;
        private const int FlagCrackle = 8;
        private const int FlagGhosts = 16;
        private const int FlagRadar = 32;
        private const int FlagLightning = 64;
        private const int FlagTranslator = 128;
        private const int FlagCodeFail = 256;
        private const int FlagFlicker = 512;
        private const int FlagHeldOnly = 1024;
        private const int FlagCodeFailCrackle = 2048;
        private const int FlagNeverFailTwice = 4096;
        /// <summary>
        /// Set by FillFromConfig from AllowFreeze; Tick checks it before rolling FreezeShare, so a
        /// map freeze can't happen without it.
        /// </summary>
        private const int FlagFreeze = 8192;

        /// <summary>
        /// Stored in DayState.Source and synced. TodayState shows "forced" only for SourceForced.
        /// </summary>
        private const int SourceRoll = 1;
        private const int SourceForced = 2;
        /// <summary>
        /// Set only by MidDayCheck; Start adds "(weather changed)" to its log line for it.
        /// </summary>
        private const int SourceWeatherChange = 3;

        /// <summary>
        /// One shared generator, built without a seed, feeds the day rolls, severities, spell
        /// lengths, timers and the burst seeds sent to clients.
        /// </summary>
        private static readonly System.Random Rng = new System.Random();

        /// <summary>
        /// Limits EnsureDecided to one roll per landing; the three reset methods clear it again.
        /// </summary>
        private static bool _decided;
        /// <summary>
        /// True when the roll, a force or a mid-day hit wants interference today; OnShipLeave
        /// copies it into _yesterday.
        /// </summary>
        private static bool _rolledActive;
        /// <summary>
        /// Whether the previous landing had interference; it feeds the repeat multiplier in
        /// ChanceFor and is part of the orbit key.
        /// </summary>
        private static bool _yesterday;
        /// <summary>
        /// Allows at most one mid-day reroll per landing after a weather change.
        /// </summary>
        private static bool _midDayUsed;
        private static bool _landed;
        /// <summary>
        /// Severity and source that Start receives once _startAt passes.
        /// </summary>
        private static int _pendingSeverity;
        private static int _pendingSource;
        /// <summary>
        /// Severity queued by Force while in orbit; 0 means nothing is queued, and EnsureDecided
        /// consumes it.
        /// </summary>
        private static int _forcedNext;
        /// <summary>
        /// Weather enum at landing; MidDayCheck compares the current weather against it to spot a
        /// change.
        /// </summary>
        private static int _landingWeatherEnum;
        private static float _spellEnd;
        private static float _nextGhost;
        private static float _nextRadar;
        private static float _nextFlicker;
        /// <summary>
        /// Throttles the flare check and the mid-day check to one every 2 seconds.
        /// </summary>
        private static float _nextPoll;
        private static float _nextOrbit;
        private static bool _spellBad;
        private static bool _flare;
        /// <summary>
        /// Realtime at which the pending interference starts; -1 means nothing is scheduled, which
        /// is why checks test &lt; 0 and &gt; 0.
        /// </summary>
        private static float _startAt = -1f;
        /// <summary>
        /// Starting far in the past makes quiet windows count as already elapsed: with 20 quiet
        /// seconds at now = 5, 5 - (-999) = 1004 &gt; 20.
        /// </summary>
        private static float _lastRealTx = -999f;
        private static float _lastRadioLine = -999f;
        private static string _rollInfo = "";
        private static string _landingWeather = "";
        /// <summary>
        /// Last key UpdateOrbitChance published; the resets put it back to int.MinValue so the next
        /// orbit poll sees a change.
        /// </summary>
        private static int _orbitKey = int.MinValue;

        /// <summary>
        /// Uniform float: NextDouble is in [0,1), so U(30, 120) at 0.5 gives 75 and the result
        /// stays in [a, b) when b &gt; a.
        /// </summary>
        internal static float U(float a, float b)
        {
            return a + (float)Rng.NextDouble() * (b - a);
        }

        /// <summary>
        /// Reads the chosen range string from config; if it doesn't parse, a fixed fallback is
        /// used, e.g. 30 to 120 seconds for StartDelay, then sampled with U.
        /// </summary>
        internal static float URange(ConfigEntryRange which)
        {
            string text;
            switch (which)
            {
                case ConfigEntryRange.StartDelay: text = Plugin.StartDelaySeconds.Value; break;
                case ConfigEntryRange.Calm: text = Plugin.CalmSpellSeconds.Value; break;
                default: text = Plugin.BadSpellSeconds.Value; break;
            }
            if (!Odds.TryParseRange(text, out float min, out float max))
            {
                if (which == ConfigEntryRange.StartDelay) { min = 30f; max = 120f; }
                else if (which == ConfigEntryRange.Calm) { min = 90f; max = 240f; }
                else { min = 30f; max = 90f; }
            }
            return U(min, max);
        }

        /// <summary>
        /// A null level counts as the company, so every caller skips rolling; any one of the three
        /// tests is enough.
        /// </summary>
        internal static bool IsCompany(SelectableLevel l)
        {
            if (l == null) return true;
            return l.levelID == 3 || l.sceneName == "CompanyBuilding"
                   || (l.PlanetName ?? "").IndexOf("Gordion", System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Excluded when the moon is the company or its key appears in the configured exclusion
        /// list.
        /// </summary>
        private static bool IsExcluded(SelectableLevel l)
        {
            if (IsCompany(l)) return true;
            return Odds.ParseMoonList(Plugin.ExcludedMoons.Value).Contains(Odds.MoonKey(l.PlanetName));
        }

        /// <summary>
        /// Returns 0, with weatherPct 0, when the mod is off, the level is null or excluded.
        /// Otherwise it looks up the weather percent, falling back to the unknown-weather value. A
        /// moon multiplier defaults to 1 when the moon isn't listed. These go to Odds.Chance with
        /// the repeat flag and the cap.
        /// </summary>
        internal static float ChanceFor(SelectableLevel level, string weather, out float weatherPct)
        {
            weatherPct = 0f;
            if (!Plugin.Enabled.Value || level == null || IsExcluded(level)) return 0f;
            var table = Odds.ParseTable(Plugin.WeatherPercents.Value, new List<string>());
            weatherPct = Odds.WeatherPercent(weather, table, Plugin.UnknownWeatherPercent.Value);
            float moonMult = 1f;
            if (Odds.ParseMoonMultipliers(Plugin.MoonMultipliers.Value, null)
                    .TryGetValue(Odds.MoonKey(level.PlanetName), out float m))
                moonMult = m;
            return Odds.Chance(weatherPct, moonMult, _yesterday, Plugin.RepeatMultiplier.Value, Plugin.MaxChancePercent.Value);
        }

        /// <summary>
        /// Weighted severity pick; the storm bump applies only when the weather counts as
        /// storm-like.
        /// </summary>
        private static int PickSeverity(string weather)
        {
            return Odds.PickSeverity(Rng, Odds.ParseWeights(Plugin.SeverityWeights.Value),
                Odds.IsStormLike(weather), Plugin.StormBump.Value);
        }

        /// <summary>
        /// Host only. When StartOfRound or its level is missing, it returns without setting
        /// _decided, so a later call retries. After that the branches run in order: company,
        /// forced, disabled, flare, then the actual roll.
        /// </summary>
        internal static void EnsureDecided()
        {
            if (_decided || !DayState.IsHost) return;
            var sor = StartOfRound.Instance;
            if (sor == null || sor.currentLevel == null) return;

            // Set before any early return, so the company, disabled and flare exits still count as
            // this landing's decision.
            _decided = true;
            _rolledActive = false;
            _midDayUsed = false;
            _startAt = -1f;

            var level = sor.currentLevel;
            _landingWeatherEnum = (int)level.currentWeather;
            string weather = WeatherLink.DisplayName(level);
            _landingWeather = Odds.LandingPart(weather);
            DayState.Weather = _landingWeather;

            if (IsCompany(level))
            {
                _rollInfo = "Company moon: no roll";
                DayState.ChancePercent = 0;
                return;
            }

            // A queued force is checked before the Enabled setting, so it applies even with the
            // mod disabled, and it leaves ChancePercent untouched.
            if (_forcedNext > 0)
            {
                _pendingSeverity = _forcedNext;
                _pendingSource = SourceForced;
                _rolledActive = true;
                _forcedNext = 0;
                _rollInfo = "Forced (DNC): " + Odds.SeverityName(_pendingSeverity);
                if (Plugin.LogRolls.Value)
                    Plugin.Log.LogInfo("Roll on " + level.PlanetName + ": forced " + Odds.SeverityName(_pendingSeverity) + " (DNC).");
                return;
            }

            if (!Plugin.Enabled.Value)
            {
                _rollInfo = "Disabled in config";
                return;
            }

            if (FlareLink.Active())
            {
                _rollInfo = "Solar flare day: LethalElements handles the radio";
                DayState.ChancePercent = 0;
                return;
            }

            // roll is in [0, 100) and interference needs roll < chance. At 25% a roll of 17.3 hits
            // and a roll of 40 misses; a 0% chance can never hit.
            float chance = ChanceFor(level, weather, out _);
            DayState.ChancePercent = Mathf.RoundToInt(chance);
            double roll = Rng.NextDouble() * 100d;
            _rolledActive = roll < chance;
            if (_rolledActive)
            {
                _pendingSeverity = PickSeverity(weather);
                _pendingSource = SourceRoll;
            }

            _rollInfo = (_rolledActive ? Odds.SeverityName(_pendingSeverity) : "No")
                        + " (" + _landingWeather + ", " + chance.ToString("0.#") + "% chance, rolled " + roll.ToString("0.#")
                        + (_yesterday ? ", day after interference" : "") + ")";
            if (Plugin.LogRolls.Value)
                Plugin.Log.LogInfo("Roll on " + level.PlanetName + " (" + weather + "): " + chance.ToString("0.#") + "% -> "
                                   + (_rolledActive ? "interference, " + Odds.SeverityName(_pendingSeverity) : "clear radio") + ".");

            // Covers deciding after landing was already recorded; before landing, OnLanded
            // schedules the start instead.
            if (_landed && _rolledActive)
                _startAt = Time.realtimeSinceStartup + URange(ConfigEntryRange.StartDelay);
        }

        /// <summary>
        /// Decides first so _rolledActive is known, and the _landed guard makes repeat calls do
        /// nothing. It schedules a start only if one is due, not running and not already scheduled,
        /// and puts the first poll 2 s out.
        /// </summary>
        internal static void OnLanded()
        {
            if (!DayState.IsHost) return;
            EnsureDecided();
            if (_landed) return;
            _landed = true;
            var sor = StartOfRound.Instance;
            if (sor != null && sor.currentLevel != null)
                _landingWeatherEnum = (int)sor.currentLevel.currentWeather;
            if (_rolledActive && !DayState.Active && _startAt < 0f)
                _startAt = Time.realtimeSinceStartup + URange(ConfigEntryRange.StartDelay);
            _nextPoll = Time.realtimeSinceStartup + 2f;
        }

        /// <summary>
        /// Copies today's result into _yesterday only if a decision was made. It ends an active
        /// spell without a log line and clears the per-landing state; _orbitKey is left for
        /// OnBackInOrbit.
        /// </summary>
        internal static void OnShipLeave()
        {
            if (!DayState.IsHost) return;
            if (_decided) _yesterday = _rolledActive;
            if (DayState.Active) End("ship left", false);
            _decided = false;
            _landed = false;
            _startAt = -1f;
            _rolledActive = false;
        }

        /// <summary>
        /// No host check here. It clears the per-landing state and the orbit key so the orbit
        /// chance is published again, while _yesterday and _forcedNext survive.
        /// </summary>
        internal static void OnBackInOrbit()
        {
            _decided = false;
            _landed = false;
            _startAt = -1f;
            _rolledActive = false;
            _orbitKey = int.MinValue;
        }

        /// <summary>
        /// Unlike the other resets, this one also forgets yesterday's result and any queued force.
        /// </summary>
        internal static void OnSessionEnd()
        {
            _decided = false;
            _landed = false;
            _startAt = -1f;
            _rolledActive = false;
            _yesterday = false;
            _forcedNext = 0;
            _orbitKey = int.MinValue;
        }

        /// <summary>
        /// Timestamp read by Tick's ghost quiet window, so ghosts don't talk over a real radio
        /// line.
        /// </summary>
        internal static void MarkRadioLine()
        {
            _lastRadioLine = Time.realtimeSinceStartup;
        }

        /// <summary>
        /// Serial rises only when interference turns on or severity changes. Every start gets a
        /// fresh DaySeed and begins in a calm spell. It is revealed at once only in OnLanding mode.
        /// </summary>
        internal static void Start(int severity, int source)
        {
            float now = Time.realtimeSinceStartup;
            bool wasActive = DayState.Active;
            if (!DayState.Active || DayState.Severity != severity) DayState.Serial++;
            DayState.Active = true;
            DayState.Severity = Mathf.Clamp(severity, 1, 3);
            DayState.Source = source;
            DayState.DaySeed = Rng.Next();
            DayState.Revealed = Plugin.RevealInDayInfo.Value == RevealMode.OnLanding;
            DayState.HaveState = true;
            // Rates come from DayState.Severity, so this must follow the severity assignment.
            FillFromConfig();

            // The day always opens calm, with the factor floored at 0.01 so Interval never divides
            // by zero; the first timers use that calm factor.
            _spellBad = false;
            DayState.Factor = Mathf.Max(0.01f, Plugin.CalmFactor.Value);
            _spellEnd = now + URange(ConfigEntryRange.Calm);
            _nextGhost = now + Interval(DayState.Rates.GhostMin, DayState.Rates.GhostMax);
            _nextRadar = now + Interval(DayState.Rates.RadarMin, DayState.Rates.RadarMax);
            _nextFlicker = now + Interval(DayState.Rates.FlickMin, DayState.Rates.FlickMax);

            string why;
            switch (source)
            {
                case SourceForced: why = " (forced)"; break;
                case SourceWeatherChange: why = " (weather changed)"; break;
                default: why = ""; break;
            }
            Plugin.Log.LogInfo("Signal interference started: " + Odds.SeverityName(DayState.Severity) + why + ".");
            // Effects receives the previous active flag before clients get the new state.
            Effects.OnStateChanged(wasActive);
            Net.BroadcastState();
        }

        /// <summary>
        /// Does nothing when already inactive. Otherwise it restores severity 0 and factor 1 and
        /// bumps Serial so peers notice the change.
        /// </summary>
        internal static void End(string why, bool log)
        {
            if (!DayState.Active) return;
            DayState.Active = false;
            DayState.Severity = 0;
            DayState.Factor = 1f;
            DayState.Serial++;
            if (log) Plugin.Log.LogInfo("Signal interference ended (" + why + ").");
            Effects.OnStateChanged(true);
            Net.BroadcastState();
        }

        /// <summary>
        /// Packs the config toggles into flags; crackle and ghosts also need Sounds.Ready. Severity
        /// rates are scaled, with negative scales treated as 0, and CodeFail is clamped to 0..1:
        /// 0.4 with scale 3 gives 1.2, which becomes 1.
        /// </summary>
        internal static void FillFromConfig()
        {
            int flags = 0;
            if (Plugin.VoiceEnabled.Value) flags |= FlagVoice;
            if (Plugin.FilterRelayedSounds.Value) flags |= FlagRelayed;
            if (Plugin.FilterWalkieChildSources.Value) flags |= FlagWalkieChildren;
            if (Plugin.Crackle.Value && Sounds.Ready) flags |= FlagCrackle;
            if (Plugin.GhostTransmissions.Value && Sounds.Ready) flags |= FlagGhosts;
            if (Plugin.RadarEnabled.Value) flags |= FlagRadar;
            if (Plugin.AllowFreeze.Value) flags |= FlagFreeze;
            if (Plugin.LightningGlitch.Value) flags |= FlagLightning;
            if (Plugin.TranslatorEnabled.Value) flags |= FlagTranslator;
            if (Plugin.CodeFailEnabled.Value) flags |= FlagCodeFail;
            if (Plugin.Flicker.Value) flags |= FlagFlicker;
            if (Plugin.HeldWalkiesOnly.Value) flags |= FlagHeldOnly;
            if (Plugin.CodeFailCrackle.Value) flags |= FlagCodeFailCrackle;
            if (Plugin.NeverFailTwiceInARow.Value) flags |= FlagNeverFailTwice;
            DayState.Flags = flags;

            DayState.RevealModeValue = (int)Plugin.RevealInDayInfo.Value;
            DayState.ShowOrbit = Plugin.ShowChanceInOrbit.Value;
            DayState.CodeTargetsValue = (int)Plugin.CodeFailTargets.Value;
            DayState.NoiseStyleValue = (int)Plugin.MapNoiseStyle.Value;

            Rates rates = Rates.ForSeverity(DayState.Severity);
            rates.Hiss *= Mathf.Max(0f, Plugin.HissScale.Value);
            rates.DropRate *= Mathf.Max(0f, Plugin.DropoutScale.Value);
            rates.GarbRate *= Mathf.Max(0f, Plugin.GarbleScale.Value);
            rates.CodeFail = Mathf.Clamp01(rates.CodeFail * Mathf.Max(0f, Plugin.CodeFailScale.Value));
            if (!Plugin.LoseMessages.Value) rates.TransLost = 0f;
            if (!Plugin.AllowFreeze.Value) rates.FreezeShare = 0f;
            DayState.Rates.CopyFrom(rates);
        }

        /// <summary>
        /// A sampled gap divided by the current factor, so a higher factor shortens it: U(40, 80) =
        /// 60 at factor 2 gives 30 s.
        /// </summary>
        private static float Interval(float min, float max)
        {
            // A zero or negative max returns a very large interval instead of sampling; Tick
            // separately skips effects whose max is not positive.
            if (max <= 0f) return 8.5070587e+37f;
            return U(min, max) / Mathf.Max(0.01f, DayState.Factor);
        }

        /// <summary>
        /// In orbit it only republishes the orbit chance every 2 s. On a moon it decides once
        /// landed and polls flare and mid-day weather every 2 s. It starts pending interference
        /// when due. While active it tracks real transmissions, flips spells and fires the timed
        /// bursts.
        /// </summary>
        internal static void Tick(float now)
        {
            var sor = StartOfRound.Instance;
            if (sor == null || sor.currentLevel == null) return;

            if (sor.inShipPhase)
            {
                if (now >= _nextOrbit)
                {
                    _nextOrbit = now + 2f;
                    UpdateOrbitChance(sor);
                }
                return;
            }

            // Catches a landing whose decision didn't happen through OnLanded.
            if (!_decided && sor.shipHasLanded) EnsureDecided();

            if (now >= _nextPoll)
            {
                _nextPoll = now + 2f;
                _flare = FlareLink.Active();
                // A flare cancels any pending start and ends active interference; _flare also
                // blocks the start check below.
                if (_flare)
                {
                    _startAt = -1f;
                    if (DayState.Active) End("solar flare", true);
                }
                else if (_landed && !DayState.Active && _startAt < 0f && !_midDayUsed && Plugin.Enabled.Value)
                {
                    // Runs only after landing, with nothing active or scheduled, the mid-day roll
                    // still unused and the mod enabled.
                    MidDayCheck(sor);
                }
            }

            if (!DayState.Active)
            {
                // A due start also needs no flare, a landed ship that isn't leaving; otherwise
                // _startAt stays set and is retried next tick.
                if (_startAt > 0f && now >= _startAt && !_flare && sor.shipHasLanded && !sor.shipIsLeaving)
                {
                    _startAt = -1f;
                    Start(_pendingSeverity, _pendingSource);
                }
                return;
            }

            // Records the last time any controlled player was talking into a walkie, stopping at
            // the first one found.
            PlayerControllerB[] players = sor.allPlayerScripts;
            if (players != null)
            {
                foreach (var p in players)
                {
                    if (p != null && p.isPlayerControlled && p.speakingToWalkieTalkie)
                    {
                        _lastRealTx = now;
                        break;
                    }
                }
            }

            // A playing line from Mimic+ counts as radio traffic for the ghost quiet window.
            if (MimicLink.Playing()) _lastRadioLine = now;

            // Flips between calm and bad and sets the new factor and end time. Timers already
            // scheduled keep their times; the new factor only affects the next Interval call.
            if (now >= _spellEnd)
            {
                _spellBad = !_spellBad;
                DayState.Factor = Mathf.Max(0.01f, _spellBad ? Plugin.BadFactor.Value : Plugin.CalmFactor.Value);
                _spellEnd = now + URange(_spellBad ? ConfigEntryRange.Bad : ConfigEntryRange.Calm);
                Effects.OnStateChanged(true);
                Net.BroadcastState();
            }

            // If a real talk or radio line fell within the quiet seconds, or a ghost is playing,
            // the ghost is pushed 15 to 30 s without firing. Otherwise the next slot is scheduled
            // and a ghost fires only if a walkie is on, so a skipped slot is still used up.
            if (DayState.Has(FlagGhosts) && DayState.Rates.GhostMax > 0f && now >= _nextGhost)
            {
                float quiet = Mathf.Max(0f, Plugin.GhostQuietSeconds.Value);
                if (now - _lastRealTx < quiet || now - _lastRadioLine < quiet || Walkies.GhostPlaying)
                {
                    _nextGhost = now + U(15f, 30f);
                }
                else
                {
                    _nextGhost = now + Interval(DayState.Rates.GhostMin, DayState.Rates.GhostMax);
                    if (Walkies.AnyOn()) FireGhost();
                }
            }

            // With freeze allowed, FreezeShare is the chance of a 2 to 6 s map freeze; otherwise a
            // map noise burst with count 1 to 3 fires, since Next's upper bound is exclusive.
            if (DayState.Has(FlagRadar) && DayState.Rates.RadarMax > 0f && now >= _nextRadar)
            {
                _nextRadar = now + Interval(DayState.Rates.RadarMin, DayState.Rates.RadarMax);
                if (DayState.Has(FlagFreeze) && Rng.NextDouble() < DayState.Rates.FreezeShare)
                    FireBurst(Bursts.MapFreeze, U(2f, 6f), 1);
                else
                    FireBurst(Bursts.MapNoise, 0f, Rng.Next(1, 4));
            }

            // Each flicker lasts 0.2 to 0.8 s.
            if (DayState.Has(FlagFlicker) && DayState.Rates.FlickMax > 0f && now >= _nextFlicker)
            {
                _nextFlicker = now + Interval(DayState.Rates.FlickMin, DayState.Rates.FlickMax);
                FireBurst(Bursts.Flicker, U(0.2f, 0.8f), 1);
            }
        }

        /// <summary>
        /// Count 1 marks a voice ghost and 0 a plain one; the share is clamped to 0..1 before
        /// comparing.
        /// </summary>
        internal static void FireGhost()
        {
            bool voice = Rng.NextDouble() < Mathf.Clamp01(Plugin.GhostVoiceShare.Value);
            FireBurst(Bursts.Ghost, U(0.8f, 3f), voice ? 1 : 0);
        }

        /// <summary>
        /// One seed goes to the clients and is also used locally, so every peer can run the same
        /// burst; the broadcast goes out before the local run.
        /// </summary>
        internal static void FireBurst(int kind, float duration, int count)
        {
            int seed = Rng.Next();
            Net.BroadcastBurst(kind, seed, duration, count);
            Bursts.Run(kind, seed, duration, count);
        }

        /// <summary>
        /// Acts only when the weather enum differs from the one at landing. It marks itself used
        /// before rolling, so a miss isn't rerolled. A hit appends to _rollInfo and schedules a
        /// start after the usual delay.
        /// </summary>
        private static void MidDayCheck(StartOfRound sor)
        {
            var level = sor.currentLevel;
            if (level == null || IsCompany(level)) return;
            if ((int)level.currentWeather == _landingWeatherEnum) return;

            _midDayUsed = true;
            string weather = WeatherLink.CurrentName(level);
            float chance = ChanceFor(level, weather, out _);
            bool hit = Rng.NextDouble() * 100d < chance;
            if (Plugin.LogRolls.Value)
                Plugin.Log.LogInfo("Weather changed to " + weather + ": mid-day roll " + chance.ToString("0.#") + "% -> "
                                   + (hit ? "interference" : "clear radio") + ".");
            if (!hit) return;

            _rolledActive = true;
            _pendingSeverity = PickSeverity(weather);
            _pendingSource = SourceWeatherChange;
            _rollInfo = _rollInfo + "; mid-day " + weather + ": " + Odds.SeverityName(_pendingSeverity);
            _startAt = Time.realtimeSinceStartup + URange(ConfigEntryRange.StartDelay);
        }

        private static void UpdateOrbitChance(StartOfRound sor)
        {
            var level = sor.currentLevel;
            // Packs level, weather and the yesterday flag: levelID 5 with weather 2 and yesterday
            // true gives (5002) * 2 + 1 = 10005, so a change in any of them changes the key.
            int key = level == null ? -1 : (level.levelID * 1000 + (int)level.currentWeather) * 2 + (_yesterday ? 1 : 0);
            if (key == _orbitKey) return;
            _orbitKey = key;

            string weather = level == null ? "" : WeatherLink.DisplayName(level);
            int chance = Mathf.RoundToInt(level == null ? 0f : ChanceFor(level, weather, out _));
            string landing = Odds.LandingPart(weather);
            // Skips the broadcast when the rounded chance and landing weather match state that is
            // already published.
            if (chance == DayState.ChancePercent && landing == DayState.Weather && DayState.HaveState) return;

            DayState.ChancePercent = chance;
            DayState.Weather = landing;
            DayState.HaveState = true;
            DayState.ShowOrbit = Plugin.ShowChanceInOrbit.Value;
            DayState.RevealModeValue = (int)Plugin.RevealInDayInfo.Value;
            DayInfo.Refresh();
            Net.BroadcastState();
        }

        /// <summary>
        /// Returns false only without StartOfRound. In orbit or before landing it queues the
        /// clamped severity for the next landing. Otherwise it marks the day decided, so
        /// EnsureDecided won't roll over it, and starts immediately.
        /// </summary>
        internal static bool Force(int severity)
        {
            var sor = StartOfRound.Instance;
            if (sor == null) return false;
            severity = Mathf.Clamp(severity, 1, 3);
            if (sor.inShipPhase || !sor.shipHasLanded)
            {
                _forcedNext = severity;
                Plugin.Log.LogInfo("Forced " + Odds.SeverityName(severity) + " for the next landing.");
                return true;
            }
            _decided = true;
            _rolledActive = true;
            _startAt = -1f;
            _rollInfo = "Forced (DNC): " + Odds.SeverityName(severity);
            Start(severity, SourceForced);
            return true;
        }

        /// <summary>
        /// Clears any scheduled and queued start; the return value tells whether interference was
        /// actually running.
        /// </summary>
        internal static bool StopNow()
        {
            _startAt = -1f;
            _forcedNext = 0;
            if (!DayState.Active) return false;
            End("stopped from the testing menu", true);
            return true;
        }

        /// <summary>
        /// Text lines for the testing menu; countdowns are rounded up and never shown below 0.
        /// </summary>
        internal static string[] TodayState()
        {
            float now = Time.realtimeSinceStartup;
            var lines = new List<string>();
            lines.Add(DayState.Active
                ? "Active: " + Odds.SeverityName(DayState.Severity) + " (" + (DayState.Source == SourceForced ? "forced" : DayState.Weather) + ")"
                : "Active: no");
            lines.Add("Roll: " + (string.IsNullOrEmpty(_rollInfo) ? "not rolled yet" : _rollInfo));
            // A countdown appears only while inactive with a start scheduled.
            if (!DayState.Active && _startAt > 0f)
                lines.Add("Starts in ~" + Mathf.CeilToInt(_startAt - now) + " s");
            if (_forcedNext > 0)
                lines.Add("Forced for next landing: " + Odds.SeverityName(_forcedNext));
            if (DayState.Active)
            {
                lines.Add("Spell: " + (_spellBad ? "bad" : "calm") + " x" + DayState.Factor.ToString("0.##") + ", "
                          + Mathf.Max(0, Mathf.CeilToInt(_spellEnd - now)) + " s left");
                lines.Add(DayState.Has(FlagGhosts) && DayState.Rates.GhostMax > 0f
                    ? "Next ghost ~" + Mathf.Max(0, Mathf.CeilToInt(_nextGhost - now)) + " s"
                    : "Ghosts: off");
                lines.Add(DayState.Has(FlagRadar) && DayState.Rates.RadarMax > 0f
                    ? "Next map glitch ~" + Mathf.Max(0, Mathf.CeilToInt(_nextRadar - now)) + " s"
                    : "Map glitches: off");
                lines.Add("Code fail " + Mathf.RoundToInt(DayState.Rates.CodeFail * 100f) + "%, translator garble "
                          + Mathf.RoundToInt(DayState.Rates.TransCorrupt * 100f) + "% / lost " + Mathf.RoundToInt(DayState.Rates.TransLost * 100f) + "%"
                          + (DayState.FailNext ? ", next code fails" : ""));
                lines.Add("Revealed in Day Info: " + (DayState.Revealed ? "yes" : "no"));
            }
            lines.Add("Day after interference: " + (_yesterday
                ? "yes (chance x" + Plugin.RepeatMultiplier.Value.ToString("0.##") + ")"
                : "no"));
            lines.Add("Flare mode: " + (FlareLink.Active() ? "yes (LethalElements filter on Mimic+ lines)" : "no"));
            lines.Add("Mimic+ found: " + (MimicLink.Found ? "yes" : "no") + ", LethalElements found: " + (FlareLink.Found ? "yes" : "no"));
            return lines.ToArray();
        }
    }
}

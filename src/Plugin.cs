/*
 * Awake binds every configuration entry into static fields that the rest of the plugin reads, then
 * patches a fixed list of game methods with prefixes and postfixes from Hooks, looked up by name.
 * Each patch attempt is counted as hooked or missing. A target that can't be found or patched is
 * skipped with a warning, and the remaining patches still go ahead. Awake then creates a hidden,
 * persistent object that carries the Runner, tries to build the static sound, and ends with one
 * summary log line.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SignalInterference
{
    // On some landings, depending on weather and moon, radio and electronics suffer
    // interference: static and filtered voices, ghost calls, noise flashes on the ship
    // map, occasional failed terminal codes and glitched signal translator messages.
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("mrov.WeatherRegistry", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("voxx.LethalElementsPlugin", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Serves as both the plugin's identifier and the Harmony instance id in Awake, so every
        /// patch this plugin applies is grouped under this one id.
        /// </summary>
        public const string Guid = "talvotor.signalinterference";
        public const string Name = "SignalInterference";
        /// <summary>
        /// Printed in the load summary line at the end of Awake.
        /// </summary>
        public const string Version = "1.0.1";

        /// <summary>
        /// Assigned first thing in Awake, so it is null before then. It is static so other classes
        /// can log through the plugin's source.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Set once in Awake to the Runner component on the persistent holder object.
        /// </summary>
        internal static Runner RunnerInstance;

        // Odds.
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Entries typed as string keep lists and ranges as plain text, in the formats their
        /// descriptions give. Nothing in this class parses them.
        /// </summary>
        internal static ConfigEntry<string> WeatherPercents;
        internal static ConfigEntry<float> UnknownWeatherPercent;
        internal static ConfigEntry<string> MoonMultipliers;
        internal static ConfigEntry<float> MaxChancePercent;
        internal static ConfigEntry<float> RepeatMultiplier;
        internal static ConfigEntry<string> SeverityWeights;
        internal static ConfigEntry<float> StormBump;
        internal static ConfigEntry<string> ExcludedMoons;

        // Timing.
        internal static ConfigEntry<string> StartDelaySeconds;
        internal static ConfigEntry<string> CalmSpellSeconds;
        internal static ConfigEntry<string> BadSpellSeconds;
        /// <summary>
        /// Plain float multipliers. Bind puts no range limit on them, so the file can hold any
        /// value.
        /// </summary>
        internal static ConfigEntry<float> CalmFactor;
        internal static ConfigEntry<float> BadFactor;

        // Voice.
        internal static ConfigEntry<bool> VoiceEnabled;
        internal static ConfigEntry<float> HissScale;
        internal static ConfigEntry<float> DropoutScale;
        internal static ConfigEntry<float> GarbleScale;
        internal static ConfigEntry<bool> FilterRelayedSounds;
        internal static ConfigEntry<bool> FilterWalkieChildSources;

        // Walkies.
        internal static ConfigEntry<bool> Crackle;
        internal static ConfigEntry<bool> GhostTransmissions;
        internal static ConfigEntry<float> GhostVoiceShare;
        internal static ConfigEntry<float> GhostQuietSeconds;
        internal static ConfigEntry<bool> HeldWalkiesOnly;

        // Radar.
        internal static ConfigEntry<bool> RadarEnabled;
        internal static ConfigEntry<bool> AllowFreeze;
        internal static ConfigEntry<bool> LightningGlitch;
        /// <summary>
        /// Enum-typed entries are written to the config file by member name rather than by number.
        /// </summary>
        internal static ConfigEntry<NoiseStyle> MapNoiseStyle;

        // Terminal.
        internal static ConfigEntry<bool> CodeFailEnabled;
        internal static ConfigEntry<float> CodeFailScale;
        internal static ConfigEntry<CodeTargets> CodeFailTargets;
        internal static ConfigEntry<bool> NeverFailTwiceInARow;
        internal static ConfigEntry<bool> CodeFailCrackle;

        // Translator and flashlights.
        internal static ConfigEntry<bool> TranslatorEnabled;
        internal static ConfigEntry<bool> LoseMessages;
        internal static ConfigEntry<bool> Flicker;

        // Reveal and debug.
        internal static ConfigEntry<RevealMode> RevealInDayInfo;
        internal static ConfigEntry<bool> ShowChanceInOrbit;
        internal static ConfigEntry<bool> LogRolls;
        internal static ConfigEntry<bool> LogVoiceComponents;

        /// <summary>
        /// Counts of hook attempts that succeeded and failed. Only Patch changes them, and only the
        /// Awake summary reads them.
        /// </summary>
        private int _patched;
        private int _failed;

        /// <summary>
        /// Order matters here. BindConfig runs first, so every static entry is bound before the
        /// hooks, the Runner and the summary line that reads Enabled.Value can touch it.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            BindConfig();

            // One Harmony instance carries every patch below.
            Harmony harmony = new Harmony(Guid);
            // Each call names a Hooks method as a string, with null for the side that isn't used,
            // so renaming a hook means changing the string here too. The calls are independent: if
            // one fails, the others stay in place.
            Patch(harmony, typeof(RoundManager), "FinishGeneratingNewLevelClientRpc", null, "AfterLevelGenerated");
            Patch(harmony, typeof(StartOfRound), "OnShipLandedMiscEvents", null, "AfterShipLanded");
            Patch(harmony, typeof(StartOfRound), "ShipLeave", null, "AfterShipLeave");
            Patch(harmony, typeof(StartOfRound), "ShipHasLeft", null, "AfterShipHasLeft");
            Patch(harmony, typeof(StartOfRound), "SetShipReadyToLand", null, "AfterBackInOrbit");
            Patch(harmony, typeof(StartOfRound), "Start", null, "AfterStartOfRoundStart");
            Patch(harmony, typeof(StartOfRound), "UpdatePlayerVoiceEffects", null, "AfterUpdatePlayerVoiceEffects");
            Patch(harmony, typeof(StartOfRound), "RefreshPlayerVoicePlaybackObjects", null, "AfterRefreshVoiceObjects");
            // Prefix only, so the hook runs before the game's OnDisable body.
            Patch(harmony, typeof(PlayerVoiceIngameSettings), "OnDisable", "BeforeVoiceSettingsDisable", null);
            // The only target in this list with both a prefix and a postfix.
            Patch(harmony, typeof(ManualCameraRenderer), "MeetsCameraEnabledConditions", "BeforeMeetsCameraEnabledConditions", "AfterMeetsCameraEnabledConditions");
            Patch(harmony, typeof(ManualCameraRenderer), "Update", null, "AfterCameraUpdate");
            Patch(harmony, typeof(StormyWeather), "LightningStrike", null, "AfterLightningStrike");
            Patch(harmony, typeof(Terminal), "CallFunctionInAccessibleTerminalObject", "BeforeBroadcastCode", null);
            Patch(harmony, typeof(HUDManager), "DisplaySignalTranslatorMessage", "BeforeSignalTranslatorMessage", null);
            Patch(harmony, typeof(FlashlightItem), "Start", null, "AfterFlashlightStart");

            // HideAndDontSave keeps the holder out of the scene hierarchy and out of saved scenes.
            GameObject holder = new GameObject("SignalInterferenceRunner")
            {
                hideFlags = HideFlags.HideAndDontSave,
            };
            // The holder is kept across scene loads, so the Runner keeps updating through menus
            // and between sessions. That is how it notices a session ending.
            UnityEngine.Object.DontDestroyOnLoad(holder);
            // Unity starts calling the Runner's Update from the next frame on.
            RunnerInstance = holder.AddComponent<Runner>();

            // The sound is built after the patching and the Runner, so a failure here leaves both
            // in place. Only the exception's message is logged.
            try
            {
                Sounds.Build();
            }
            catch (Exception e)
            {
                Logger.LogWarning("Couldn't generate the static sound: " + e.Message +
                                  ". Walkie crackle and ghost calls are off.");
            }

            // With all 15 patch calls made, a run with one missing target reads "14 hooks, 1
            // missing". With none missing, the missing part is left out.
            Logger.LogInfo("SignalInterference " + Version + " loaded (" + _patched + " hooks" +
                           (_failed > 0 ? ", " + _failed + " missing" : "") +
                           "). Enabled=" + Enabled.Value + ".");
        }

        /// <summary>
        /// Bind returns the entry already in the config file under that section and key, or creates
        /// it with the default and the description. The key Enabled appears under General, Voice
        /// and Radar; the section and key together keep each entry distinct.
        /// </summary>
        private void BindConfig()
        {
            Enabled = Config.Bind("General", "Enabled", true,
                "Master switch. Host's value decides whether interference days happen at all.");

            // Its default text comes from Odds.DefaultWeatherPercents rather than from a literal
            // here.
            WeatherPercents = Config.Bind("Odds", "WeatherPercents", Odds.DefaultWeatherPercents,
                "Chance per landing by weather, as name:percent pairs. Names are lower case without spaces (\"Black Fog\" = blackfog). Combined weathers use the highest part plus half the second highest. Progressing weathers (\"None > Stormy\") use the part before '>' at landing, and roll once more mid-day when the weather changes. Host's value is used.");
            UnknownWeatherPercent = Config.Bind("Odds", "UnknownWeatherPercent", 3f,
                "Percent for a weather not in WeatherPercents.");
            MoonMultipliers = Config.Bind("Odds", "MoonMultipliers", "",
                "Per-moon multipliers, e.g. Titan:1.3, Embrion:1.2 (name without the number, any case). Empty = 1.0 everywhere.");
            MaxChancePercent = Config.Bind("Odds", "MaxChancePercent", 60f,
                "Cap on the chance for one landing.");
            RepeatMultiplier = Config.Bind("Odds", "RepeatMultiplier", 0.5f,
                "Chance multiplier the day after an interference day.");
            // Three comma-separated weights in the order Mild, Moderate, Severe, kept as text.
            SeverityWeights = Config.Bind("Odds", "SeverityWeights", "50,35,15",
                "Mild, Moderate, Severe weights.");
            StormBump = Config.Bind("Odds", "StormBump", 0.3f,
                "Chance that a Stormy or Aurora Borealis day goes one severity up.");
            // Empty by default, like MoonMultipliers.
            ExcludedMoons = Config.Bind("Odds", "ExcludedMoons", "",
                "Never on these moons (comma-separated, name without the number). Gordion is always excluded.");

            StartDelaySeconds = Config.Bind("Timing", "StartDelaySeconds", "30-120",
                "Real seconds after landing before the first effects.");
            CalmSpellSeconds = Config.Bind("Timing", "CalmSpellSeconds", "90-240",
                "Length of a calm spell (real seconds). The day starts calm.");
            BadSpellSeconds = Config.Bind("Timing", "BadSpellSeconds", "30-90",
                "Length of a bad spell (real seconds).");
            CalmFactor = Config.Bind("Timing", "CalmFactor", 0.3f, "Rate multiplier during calm spells.");
            BadFactor = Config.Bind("Timing", "BadFactor", 1.6f, "Rate multiplier during bad spells.");

            VoiceEnabled = Config.Bind("Voice", "Enabled", true,
                "Static, dropouts and garbling on radio voice (and Mimic+ radio lines).");
            HissScale = Config.Bind("Voice", "HissScale", 1f, "Multiplier on the hiss level.");
            DropoutScale = Config.Bind("Voice", "DropoutScale", 1f, "Multiplier on the dropout rate.");
            GarbleScale = Config.Bind("Voice", "GarbleScale", 1f, "Multiplier on the garble rate.");
            FilterRelayedSounds = Config.Bind("Voice", "FilterRelayedSounds", true,
                "Also put the filter on sounds a walkie relays (footsteps, screams, clicks).");
            FilterWalkieChildSources = Config.Bind("Voice", "FilterWalkieChildSources", true,
                "Find other mods' radio audio playing under a switched-on walkie (Mimic+'s mp_radio_3d and mp_radio_2d) and filter it the same way.");

            Crackle = Config.Bind("Walkies", "Crackle", true,
                "Random crackle on switched-on walkies (local to each PC).");
            GhostTransmissions = Config.Bind("Walkies", "GhostTransmissions", true,
                "Synced calls that are only clicks and static.");
            GhostVoiceShare = Config.Bind("Walkies", "GhostVoiceShare", 0.25f,
                "Share of ghost calls with a garbled, voice-like layer.");
            GhostQuietSeconds = Config.Bind("Walkies", "GhostQuietSeconds", 15f,
                "No ghost call within this many seconds of a real call or a Mimic+ radio line.");
            HeldWalkiesOnly = Config.Bind("Walkies", "HeldWalkiesOnly", true,
                "On interference days, fake calls (ghost static and Mimic+ radio lines) are only heard from walkies a player is carrying, never from dropped or ship walkies. Their start and stop clicks still play on every switched-on walkie, the way a real call's do.");

            RadarEnabled = Config.Bind("Radar", "Enabled", true,
                "Noise flashes and freezes on the ship map screen.");
            AllowFreeze = Config.Bind("Radar", "AllowFreeze", true, "Allow map freezes.");
            LightningGlitch = Config.Bind("Radar", "LightningGlitch", true,
                "Map flash and walkie burst on Stormy lightning strikes.");
            MapNoiseStyle = Config.Bind("Radar", "NoiseStyle", NoiseStyle.Auto,
                "Auto: the game's own lost-signal overlay, or static if the map has none. LostSignal: overlay only. Static: drawn static only.");

            CodeFailEnabled = Config.Bind("Terminal", "CodeFailEnabled", true,
                "Typed terminal codes sometimes don't get through.");
            CodeFailScale = Config.Bind("Terminal", "CodeFailScale", 1f, "Multiplier on the code fail percent.");
            CodeFailTargets = Config.Bind("Terminal", "CodeFailTargets", CodeTargets.All,
                "Which codes can fail: All (doors, turrets, mines, everything), DoorsOnly, HazardsOnly.");
            NeverFailTwiceInARow = Config.Bind("Terminal", "NeverFailTwiceInARow", true,
                "The same code typed again right after a fail always gets through.");
            CodeFailCrackle = Config.Bind("Terminal", "CodeFailCrackle", true,
                "A short crackle from the terminal when a code fails.");

            TranslatorEnabled = Config.Bind("Translator", "Enabled", true, "Scramble signal translator messages.");
            LoseMessages = Config.Bind("Translator", "LoseMessages", true, "Allow messages to be lost entirely.");

            Flicker = Config.Bind("Flashlights", "Flicker", false,
                "Occasional flashlight flicker on Moderate and Severe days (both host and your own setting must be on).");

            RevealInDayInfo = Config.Bind("Reveal", "RevealInDayInfo", RevealMode.AfterFirstSymptom,
                "PerfWatcher Day Info line on the moon. AfterFirstSymptom: once the first effect has happened on either PC (shared, same on both). OnLanding: as soon as it starts. Never. Host's value is used.");
            ShowChanceInOrbit = Config.Bind("Reveal", "ShowChanceInOrbit", true,
                "In orbit, Day Info shows the routed moon's chance. Host's value is used.");

            LogRolls = Config.Bind("Debug", "LogRolls", false, "One host log line per roll.");
            LogVoiceComponents = Config.Bind("Debug", "LogVoiceComponents", false,
                "Log the component order on the first voice object the filter is added to (once per launch).");
        }

        /// <summary>
        /// Resolves the target method, then attaches the named Hooks prefix and postfix. A null
        /// name gives a null HarmonyMethod, so only the other side is attached. A missing target
        /// and a failed patch both count as failed and log a warning, and neither throws out of
        /// Awake.
        /// </summary>
        private void Patch(Harmony h, Type type, string method, string prefix, string postfix)
        {
            MethodInfo original = null;
            // Any exception from the lookup is swallowed and falls through to the same
            // missing-target path as a null result.
            try
            {
                // AccessTools.Method looks the method up by name on the given type, including
                // non-public members.
                original = AccessTools.Method(type, method);
            }
            catch
            {
            }
            if (original == null)
            {
                _failed++;
                Logger.LogWarning("Hook target missing: " + type.Name + "." + method + ". That feature is off.");
                return;
            }
            try
            {
                // The prefix and postfix methods are looked up on Hooks by the given names.
                h.Patch(original,
                    prefix != null ? new HarmonyMethod(typeof(Hooks), prefix) : null,
                    postfix != null ? new HarmonyMethod(typeof(Hooks), postfix) : null);
                // Counted only after Patch returns without throwing.
                _patched++;
            }
            catch (Exception e)
            {
                _failed++;
                Logger.LogWarning("Couldn't hook " + type.Name + "." + method + ": " + e.Message +
                                  ". That feature is off.");
            }
        }
    }
}

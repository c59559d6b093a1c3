/*
 * Static methods shaped as Harmony patches (prefixes named Before, postfixes named After, with
 * Harmony's __instance, __N, ___field, __state and __result parameters) that pass game events on
 * to Director, Effects, Voice, Radar, Walkies, Flashlights and Net. Most bodies are wrapped in
 * try/catch, so an exception is logged or swallowed instead of reaching the game's method. Two
 * prefixes change game behaviour: BeforeBroadcastCode can swallow a terminal code, and
 * BeforeSignalTranslatorMessage can drop or garble a translator message. Both are gated on
 * DayState flags and rates. The only state kept here is _lastFailedCode, shared between code
 * broadcasts and cleared when the ship leaves.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace SignalInterference
{
    internal static class Hooks
    {
        /// <summary>
        /// Unseeded generator used only for the per-attempt code failure roll, so outcomes differ
        /// between machines and runs.
        /// </summary>
        private static readonly System.Random CodeRng = new System.Random();
        /// <summary>
        /// Last code that was swallowed. It is cleared when a code passes the roll, when a retry is
        /// let through, and in AfterShipLeave.
        /// </summary>
        private static string _lastFailedCode;

        // Roll once the level is ready.
        internal static void AfterLevelGenerated()
        {
            // A failed roll is logged as a warning and not rethrown, so the game's level
            // generation continues.
            try { Director.EnsureDecided(); }
            catch (Exception e) { Plugin.Log.LogWarning("Roll failed: " + e.Message); }
        }

        internal static void AfterShipLanded()
        {
            try { Director.OnLanded(); }
            catch (Exception e) { Plugin.Log.LogWarning("Landing hook failed: " + e.Message); }
        }

        internal static void AfterShipLeave()
        {
            try
            {
                Director.OnShipLeave();
                // Runs after Director.OnShipLeave, so only clients still marked active are reset
                // here.
                if (DayState.Active && !DayState.IsHost)
                {
                    // A client can still be marked active from the previous day until host sync arrives.
                    // This resets to the inactive defaults. Serial is bumped so anything comparing
                    // it sees a change, and OnStateChanged is told the state was active.
                    DayState.Active = false; DayState.Severity = 0; DayState.Factor = 1f; DayState.Serial++;
                    Effects.OnStateChanged(true);
                }
                // Effects are stopped whether or not the day was active, and the failed-code
                // memory is dropped so it can't carry into the next day.
                Effects.StopAll();
                _lastFailedCode = null;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Ship leave hook failed: " + e.Message); }
        }

        internal static void AfterShipHasLeft()
        {
            // Any exception is swallowed without logging.
            try { Effects.StopAll(); Walkies.Prune(); } catch { }
        }

        internal static void AfterBackInOrbit()
        {
            try { Director.OnBackInOrbit(); DayInfo.Refresh(); } catch { }
        }

        internal static void AfterStartOfRoundStart()
        {
            try { Net.EnsureRegistered(); }
            catch (Exception e) { Plugin.Log.LogWarning("Network setup failed: " + e.Message); }
        }

        internal static void AfterUpdatePlayerVoiceEffects()
        {
            // Voice filters are only rechecked while a day is active. Otherwise the game's own
            // voice setup is left as it is.
            if (!DayState.Active) return;
            try { Voice.Recheck(); }
            catch (Exception e) { Runner.Error("voice filters", e); }
        }

        internal static void AfterRefreshVoiceObjects()
        {
            try { Voice.OnVoiceObjectsRefreshed(); } catch { }
        }

        internal static void BeforeVoiceSettingsDisable(PlayerVoiceIngameSettings __instance)
        {
            try { if (__instance != null) Voice.OnVoiceSettingsDisabled(__instance.voiceAudio); } catch { }
        }

        /// <summary>
        /// Harmony passes __state from this prefix to the matching postfix. Zero means Radar
        /// changed nothing and the postfix does nothing. ___playerIsInCaves is a ref to the
        /// renderer's private field, so Radar can change it before the game's check runs.
        /// </summary>
        internal static void BeforeMeetsCameraEnabledConditions(ManualCameraRenderer __instance,
            ref bool ___playerIsInCaves, out int __state)
        {
            __state = 0;
            if (!Radar.Any) return;
            // A nonzero return from BeforeConditions is what AfterConditions later uses to restore
            // the field.
            try { __state = Radar.BeforeConditions(__instance, ref ___playerIsInCaves); }
            catch (Exception e) { Runner.Error("map noise", e); }
        }

        internal static void AfterMeetsCameraEnabledConditions(ref bool ___playerIsInCaves, int __state)
        {
            if (__state == 0) return;
            try { Radar.AfterConditions(__state, ref ___playerIsInCaves); }
            catch (Exception e) { Runner.Error("map noise", e); }
        }

        internal static void AfterCameraUpdate(ManualCameraRenderer __instance)
        {
            if (!Radar.Any) return;
            try { Radar.AfterUpdate(__instance); }
            catch (Exception e) { Runner.Error("map freeze", e); }
        }

        internal static void AfterLightningStrike()
        {
            if (!DayState.Active) return;
            try { Effects.OnLightning(); }
            catch (Exception e) { Runner.Error("lightning", e); }
        }

        /// <summary>
        /// Returning true lets the game's broadcast run; returning false skips it. A forced failure
        /// (FailNext) skips the flag check, the retry guarantee and the random roll.
        /// </summary>
        internal static bool BeforeBroadcastCode(Terminal __instance, string __0, ref bool ___broadcastedCodeThisFrame)
        {
            if (!DayState.Active && !DayState.FailNext) return true;
            try
            {
                if (string.IsNullOrEmpty(__0)) return true;
                StartOfRound sor = StartOfRound.Instance;
                if (sor == null || sor.inShipPhase) return true;

                bool forced = DayState.FailNext;
                if (!forced)
                {
                    if (!DayState.Has(DayState.F_CodeFail)) return true;
                    // "Last code makes it" guarantee: one failed attempt at a code lets a retry through.
                    if (DayState.Has(DayState.F_NeverTwice) && _lastFailedCode == __0)
                    {
                        _lastFailedCode = null;
                        return true;
                    }
                    // Example: with Rates.CodeFail at 0.25, a draw of 0.4 passes and a draw of 0.1
                    // goes on to fail. That is about one attempt in four.
                    if (CodeRng.NextDouble() >= DayState.Rates.CodeFail)
                    {
                        _lastFailedCode = null; // it got through, so the next identical attempt is a fresh failure roll
                        return true;
                    }
                }

                // A code is swallowed only if it matches an existing TerminalAccessibleObject
                // allowed by CodeTargetsValue. For example, with DoorsOnly a code that belongs
                // only to a non-door object stays unknown and passes normally.
                bool known = false;
                TerminalAccessibleObject[] all = UnityEngine.Object.FindObjectsOfType<TerminalAccessibleObject>();
                for (int i = 0; i < all.Length && !known; i++)
                {
                    TerminalAccessibleObject t = all[i];
                    if (t == null || t.objectCode != __0) continue;
                    switch ((CodeTargets)DayState.CodeTargetsValue)
                    {
                        case CodeTargets.DoorsOnly: known = t.isBigDoor; break;
                        case CodeTargets.HazardsOnly: known = !t.isBigDoor; break;
                        default: known = true; break;
                    }
                }
                // Unknown or empty codes always reach the game unchanged, so the game handles them
                // itself.
                if (!known) return true;
                // The terminal's per-frame broadcast flag is set even though the game's method is
                // skipped.
                ___broadcastedCodeThisFrame = true;
                // Remembered so that, with NeverFailTwiceInARow on, the next identical attempt passes.
                _lastFailedCode = __0;
                // The one-shot forced failure is reported as used only when it was the reason for
                // this failure.
                if (forced) Reveal.UsedFailNext();
                if (DayState.Has(DayState.F_CodeCrackle) && Sounds.Short != null && __instance != null && __instance.terminalAudio != null)
                    __instance.terminalAudio.PlayOneShot(Sounds.Short, 0.7f);
                Plugin.Log.LogInfo("Code " + __0 + " didn't get through (signal interference).");
                Reveal.Symptom("failed code");
                return false; // suppress "received and validated"
            }
            catch (Exception e)
            {
                // On any error the code is let through instead of being swallowed.
                Runner.Error("terminal codes", e);
                return true;
            }
        }

        /// <summary>
        /// __0 is a ref so a garbled string reaches the game's method. __result is replaced with
        /// LostMessage when the message is dropped. The generator is seeded from __1 and the map
        /// seed, so the same values always reproduce the same lost and garble rolls.
        /// </summary>
        internal static bool BeforeSignalTranslatorMessage(HUDManager __instance, ref string __0, int __1,
            SignalTranslator __2, ref IEnumerator __result)
        {
            if (!DayState.Active) return true;
            try
            {
                if (!DayState.Has(DayState.F_Translator) || string.IsNullOrEmpty(__0)) return true;
                StartOfRound sor = StartOfRound.Instance;
                if (sor == null) return true;
                System.Random seeded = new System.Random(__1 * 7919 + sor.randomMapSeed + 20897);
                // The first draw of the seeded sequence decides whether the message is lost. Later
                // draws decide which characters are corrupted.
                if (seeded.NextDouble() < DayState.Rates.TransLost)
                {
                    __result = LostMessage(__instance, __2);
                    Plugin.Log.LogInfo("Signal translator message lost (signal interference).");
                    Reveal.Symptom("lost translator message");
                    return false;
                }

                float corrupt = DayState.Rates.TransCorrupt;
                if (corrupt <= 0f) return true;
                char[] chars = __0.ToCharArray();
                bool changed = false;
                // Starts at index 1, so the first character is never replaced. Replacements are
                // printable ASCII from 33 to 126, because Next's upper bound is exclusive.
                // Example: "HELLO" at 0.2 gives each of the four later letters a one-in-five
                // chance.
                for (int i = 1; i < chars.Length; i++)
                {
                    if (seeded.NextDouble() >= corrupt) continue;
                    chars[i] = (char)seeded.Next(33, 127);
                    changed = true;
                }
                if (changed)
                {
                    __0 = new string(chars);
                    Reveal.Symptom("garbled translator message");
                }
                // A garbled message still returns true, so the game shows the altered text.
                return true;
            }
            catch (Exception e) { Runner.Error("signal translator", e); return true; }
        }

        /// <summary>
        /// Coroutine used in place of the game's translator display: the start sound, a 0.4 s
        /// pause, then the lost clip. Each sound is skipped if its source or clip is null.
        /// </summary>
        private static IEnumerator LostMessage(HUDManager hud, SignalTranslator st)
        {
            AudioSource ui = hud != null ? hud.UIAudio : null;
            if (ui != null && st != null && st.startTransmissionSFX != null)
                ui.PlayOneShot(st.startTransmissionSFX, 1f);
            yield return new WaitForSeconds(0.4f);
            if (ui != null && Sounds.Lost != null) ui.PlayOneShot(Sounds.Lost, 0.8f);
        }

        internal static void AfterFlashlightStart(FlashlightItem __instance)
        {
            try { Flashlights.Track(__instance); } catch { }
        }
    }
}

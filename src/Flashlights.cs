/*
 * Lets registered flashlights be made to flicker for a moment. Track collects lights into a list,
 * and Flicker raises interference on the ones in use. Those lights go into a second list, so only
 * they are reset later, either by a realtime coroutine on the plugin runner or by RestoreAll.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace SignalInterference
{
    // Flicker sets flashlightInterferenceLevel to 1 on lights in use and restores it to 0
    // after a short delay.
    internal static class Flashlights
    {
        /// <summary>
        /// Every registered light. Destroyed entries are pruned at the start of each Flicker.
        /// </summary>
        private static readonly List<FlashlightItem> Known = new List<FlashlightItem>();
        /// <summary>
        /// Only the lights this class raised to 1, so RestoreAll never touches any others.
        /// </summary>
        private static readonly List<FlashlightItem> Flickering = new List<FlashlightItem>();
        private static Coroutine _co;

        internal static void Track(FlashlightItem f)
        {
            if (f != null && !Known.Contains(f)) Known.Add(f);
        }

        internal static int Flicker(float seconds)
        {
            // Goes backwards so that RemoveAt does not skip the entry that shifts down into slot
            // i.
            for (int i = Known.Count - 1; i >= 0; i--)
            {
                if (Known[i] == null) Known.RemoveAt(i);
            }
            // Ends any earlier flicker and its timer first, so lights from a previous call are not
            // left at 1 and only one restore is pending.
            RestoreAll();
            for (int i = 0; i < Known.Count; i++)
            {
                FlashlightItem f = Known[i];
                if (!f.isBeingUsed) continue;
                if (f.flashlightInterferenceLevel != 0) continue; // leave lights that already have interference alone
                f.flashlightInterferenceLevel = 1;
                Flickering.Add(f);
            }
            // With no runner, the lights stay at 1 until the next Flicker or RestoreAll.
            if (Flickering.Count > 0 && Plugin.RunnerInstance != null)
            {
                _co = Plugin.RunnerInstance.StartCoroutine(RestoreAfter(seconds));
            }
            return Flickering.Count;
        }

        private static IEnumerator RestoreAfter(float seconds)
        {
            // The delay is clamped, so a request of 5 waits 2 seconds. Realtime is used, so the
            // wait ignores the time scale.
            yield return new WaitForSecondsRealtime(Mathf.Clamp(seconds, 0.1f, 2f));
            // Cleared first so that RestoreAll does not try to stop the coroutine that is running
            // it.
            _co = null;
            RestoreAll();
        }

        internal static void RestoreAll()
        {
            if (_co != null && Plugin.RunnerInstance != null)
            {
                Plugin.RunnerInstance.StopCoroutine(_co);
                _co = null;
            }
            for (int i = 0; i < Flickering.Count; i++)
            {
                FlashlightItem f = Flickering[i];
                // Lights whose level was changed to something other than 1 in the meantime keep
                // that value.
                if (f != null && f.flashlightInterferenceLevel == 1)
                {
                    f.flashlightInterferenceLevel = 0;
                }
            }
            Flickering.Clear();
        }
    }
}

/*
 * Decides which audio sources carry interference and switches an InterferenceFilter on each.
 * Recheck walks the player voice sources and each walkie's target, and ScanWalkies picks up extra
 * playing sources under walkies in use. AttachSource hands a source to the flare distortion on
 * flare-only days, or gives it a filter during a call. GateHeld mutes lines on unheld walkies on
 * held-only days and records them in Muted so AllOff can unmute them. The static collections
 * persist between calls; AllOff trims them and Clear empties them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SignalInterference
{
    internal static class Voice
    {
        // Pass 1 marks the dictionary, pass 2 removes: never Remove() while enumerating.
        static readonly Dictionary<AudioSource, Entry> VoiceSources = new Dictionary<AudioSource, Entry>();
        /// <summary>
        /// Scratch list of keys to remove after enumeration, emptied before and after each use.
        /// </summary>
        static readonly List<AudioSource> Dead = new List<AudioSource>();
        static readonly List<AudioSource> Children = new List<AudioSource>(16);
        static readonly HashSet<AudioSource> FlareAttached = new HashSet<AudioSource>();   // flare day, foreign AS
        static readonly HashSet<AudioSource> Muted = new HashSet<AudioSource>();           // held-only: not ours

        private sealed class Entry
        {
            public InterferenceFilter Filter;
            public AudioHighPassFilter HighPass;
        }

        static bool _loggedComponents;

        // --------------------------------------------------------------- players

        internal static void Recheck()
        {
            var round = StartOfRound.Instance;
            if (round == null || round.allPlayerScripts == null) return;

            bool radio = DayState.Active && DayState.Has(Symptoms.RadioStatic);
            foreach (var p in round.allPlayerScripts)
            {
                if (p == null) continue;
                var src = p.currentVoiceChatAudioSource;
                if (src == null) continue;

                // A voice source is adopted only while radio static is on and its
                // AudioHighPassFilter exists and is enabled. Once adopted it stays in the
                // dictionary, so later passes can switch its filter off.
                if (!VoiceSources.TryGetValue(src, out var e))
                {
                    if (!radio) continue;
                    var hp = src.GetComponent<AudioHighPassFilter>();
                    if (hp == null || !hp.enabled) continue;
                    e = new Entry { HighPass = hp, Filter = InterferenceFilter.GetOrAdd(src) };
                    VoiceSources[src] = e;
                    LogComponentsOnce(src);
                }

                // Static also drops for a dead player or once the high-pass filter is disabled;
                // the symptom is revealed only when the filter switches from off to on.
                bool staticOn = radio && e.HighPass != null && e.HighPass.enabled && !p.isPlayerDead;
                if (e.Filter != null)
                {
                    bool was = e.Filter.On;
                    e.Filter.SetOn(staticOn);
                    if (staticOn && !was) Reveal.Symptom("static on a radio call");
                }
            }

            bool walkies = DayState.Active && DayState.Has(Symptoms.WalkieStatic);
            var all = WalkieTalkie.allWalkieTalkies;
            if (all == null) return;
            for (int i = 0; i < all.Count; i++)
            {
                var w = all[i];
                if (w == null || w.target == null) continue;
                bool staticOn = walkies && Walkies.On(w);
                var f = w.target.GetComponent<InterferenceFilter>();
                // A walkie target gets a filter only when static is needed, but an existing filter
                // is always set, which is how it turns off after the call.
                if (f == null)
                {
                    if (!staticOn) continue;
                    f = InterferenceFilter.GetOrAdd(w.target, InterferenceFilter.Kind.Walkie);
                }
                f.SetOn(staticOn);
            }
        }

        internal static void OnVoiceSettingsDisabled(AudioSource src)
        {
            if (src == null) return;
            if (VoiceSources.TryGetValue(src, out var e))
            {
                if (e.Filter != null) e.Filter.SetOn(false);
                VoiceSources.Remove(src);
            }
        }

        // Every tracked voice source is switched off and forgotten; a running call rebuilds the set in one pass.
        internal static void OnVoiceObjectsRefreshed()
        {
            foreach (var kv in VoiceSources)
                if (kv.Value.Filter != null) kv.Value.Filter.SetOn(false);
            VoiceSources.Clear();
            if (DayState.Active) Recheck();
        }

        internal static void AllOff()
        {
            InterferenceFilter.AllOff();
            Dead.Clear();
            foreach (var kv in VoiceSources)
                if (kv.Key == null) Dead.Add(kv.Key);
            for (int i = 0; i < Dead.Count; i++) VoiceSources.Remove(Dead[i]);
            Dead.Clear();
            foreach (var m in Muted) if (m != null) m.mute = false;
            Muted.Clear();
        }

        // Full wipe.
        internal static void Clear()
        {
            // Unlike AllOff, this also forgets live voice entries and flare sources, without
            // calling FlareLink.Forget on them.
            AllOff();
            VoiceSources.Clear();
            FlareAttached.Clear();
        }

        // --------------------------------------------------------------- walkie talkies (all variants, enemy and player)

        internal static void ScanWalkies()
        {
            bool lines = DayState.Active && DayState.Has(Symptoms.RadioLines);
            // Flare day: the same strays feed LethalElements' radio distortion while no call is on.
            bool flare = Effects.FlareMode && !DayState.Active;
            // With neither the radio-line symptom nor flare-only mode there is nothing to attach,
            // so no walkies are walked.
            if (!lines && !flare) return;
            var all = WalkieTalkie.allWalkieTalkies;
            if (all == null) return;
            for (int i = 0; i < all.Count; i++)
            {
                var w = all[i];
                if (w == null || !w.isBeingUsed) continue;

                Children.Clear();
                w.GetComponentsInChildren(true, Children);
                for (int k = 0; k < Children.Count; k++)
                {
                    var src = Children[k];
                    // The walkie's own three sources and any that Walkies.IsOurs claims are
                    // skipped, which leaves only extra lines parented under it.
                    if (src == null || src == w.thisAudio || src == w.target || src == w.wallAudio) continue;
                    if (Walkies.IsOurs(src)) continue;
                    if (!flare)
                    {
                        var f = src.GetComponent<InterferenceFilter>();
                        // During a call, a source that already has a filter just has its state and
                        // mute gate refreshed instead of being attached again.
                        if (f != null) { f.SetOn(DayState.Has(Symptoms.RadioStatic)); GateHeld(w, src); continue; }
                    }
                    else if (FlareAttached.Contains(src)) continue;
                    // A new source is attached only while it plays or when its object name begins
                    // with mp_radio, so silent child sources are left alone.
                    if (src.isPlaying || src.gameObject.name.StartsWith("mp_radio", System.StringComparison.Ordinal))
                        AttachSource(src, w);
                }
            }
            Children.Clear();
        }

        // Other mods' own radio-chatter sources (Radio.Attach) and stray walkie lines.
        internal static bool AttachSource(AudioSource src, WalkieTalkie parent)
        {
            if (src == null) return false;
            if (Effects.FlareMode && !DayState.Active)
            {
                // The source is recorded before FlareLink.Attach, so a failed attach is not
                // retried on later scans, and a repeat request reports true.
                if (FlareAttached.Contains(src)) return true;
                FlareAttached.Add(src);
                return FlareLink.Attach(src);
            }
            // With neither a call nor a flare day the request still reports success but changes
            // nothing.
            if (!DayState.Active) return true;
            var f = InterferenceFilter.GetOrAdd(src);
            if (f != null) f.SetOn(DayState.Has(Symptoms.RadioStatic));
            // Sources from Radio.Attach arrive with no parent, so the walkie is looked up above
            // them in the hierarchy.
            if (parent == null) parent = src.GetComponentInParent<WalkieTalkie>();
            if (parent != null) GateHeld(parent, src);
            Reveal.Symptom("static on a radio line");
            return true;
        }

        // Held-walkie-only days: any radio line not on a held walkie goes quiet.
        static void GateHeld(WalkieTalkie w, AudioSource src)
        {
            if (!DayState.Active || !DayState.Has(Symptoms.WalkiesOnly) || w == null || src == null) return;
            // Only a walkie nobody holds is muted, and a line muted here is unmuted once its walkie
            // is held. A source that was already muted is not recorded, so AllOff leaves it muted.
            if (w.playerHeldBy == null && !src.mute) { src.mute = true; Muted.Add(src); }
            else if (w.playerHeldBy != null && Muted.Remove(src)) src.mute = false;
        }

        internal static void ForgetFlareSources()
        {
            // Effects.Tick calls this when flare mode ends, so each still-live source is released
            // from the flare distortion before the set is emptied.
            foreach (var s in FlareAttached) if (s != null) FlareLink.Forget(s);
            FlareAttached.Clear();
        }

        static void LogComponentsOnce(AudioSource src)
        {
            if (_loggedComponents || !Plugin.LogVoiceComponents.Value) return;
            // The flag is set before the try, so logging is tried at most once even if it throws;
            // null components print as "?".
            _loggedComponents = true;
            try
            {
                var comps = src.gameObject.GetComponents<Component>();
                var names = new string[comps.Length];
                for (int i = 0; i < comps.Length; i++) names[i] = comps[i] == null ? "?" : comps[i].GetType().Name;
                Plugin.Log.LogInfo($"Voice object '{src.gameObject.name}' components in order: {string.Join(", ", names)}. " +
                                   "InterferenceFilter should be last.");
            }
            catch { }
        }
    }
}

using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace SignalInterference
{
    // Everything that involves the walkie talkies themselves. Every audio source created here
    // is tracked, so it can be told apart from the game's own sources.
    internal static class Walkies
    {
        /// <summary>
        /// Entries go dead when Unity destroys a walkie or its source; Prune and StopAll drop them,
        /// and StaticSource replaces a dead source.
        /// </summary>
        private static readonly Dictionary<WalkieTalkie, AudioSource> StaticSources = new Dictionary<WalkieTalkie, AudioSource>();
        private static readonly List<WalkieTalkie> Tmp = new List<WalkieTalkie>(8);
        private static readonly List<WalkieTalkie> DeadKeys = new List<WalkieTalkie>();
        private static readonly List<AudioSource> GhostSources = new List<AudioSource>(8);
        private static readonly List<WalkieTalkie> GhostWalkies = new List<WalkieTalkie>(8);

        // Positional static sources are created at most once per walkie talkie; the 2D source
        // is created lazily.
        internal const string StaticName = "SignalInterference_static";
        /// <summary>
        /// Destroyed sources compare equal to null and are removed by Prune and StopAll through
        /// IsDead.
        /// </summary>
        private static readonly HashSet<AudioSource> Ours = new HashSet<AudioSource>();
        private static AudioSource _src2D;   // 2D receiver used when the listener holds a ghosted walkie
        private static InterferenceFilter _f2D;

        internal static bool IsOurs(AudioSource s)
        {
            return Ours.Contains(s);
        }

        /// <summary>
        /// A walkie counts as on only while in use with a battery that is not empty and has charge
        /// above zero.
        /// </summary>
        internal static bool On(WalkieTalkie w)
        {
            return w != null
                && w.isBeingUsed
                && w.insertedBattery != null
                && !w.insertedBattery.empty
                && w.insertedBattery.charge > 0f;
        }

        internal static bool AnyOn()
        {
            List<WalkieTalkie> all = WalkieTalkie.allWalkieTalkies;
            if (all == null) return false;
            for (int i = 0; i < all.Count; i++) if (On(all[i])) return true;
            return false;
        }

        /// <summary>
        /// While the local player is dead and spectating, the spectated player is the listener, so
        /// effects follow what is actually heard.
        /// </summary>
        internal static PlayerControllerB Listener()
        {
            GameNetworkManager gnm = GameNetworkManager.Instance;
            PlayerControllerB player = gnm != null ? gnm.localPlayerController : null;
            if (player == null) return null;
            if (player.isPlayerDead && player.spectatedPlayerScript != null) return player.spectatedPlayerScript;
            return player;
        }

        // A pocketed walkie whose owner is holding another walkie talkie does not click.
        private static bool Clicks(WalkieTalkie w)
        {
            // A walkie with no audio source of its own can never click.
            if (!On(w) || w.thisAudio == null) return false;
            PlayerControllerB owner = w.playerHeldBy;
            if (owner != null && w.isPocketed && owner.currentlyHeldObjectServer != null
                && owner.currentlyHeldObjectServer is WalkieTalkie)
            {
                return false;
            }
            return true;
        }

        private static void Click(WalkieTalkie w, AudioClip[] clips, System.Random r)
        {
            if (clips == null || clips.Length == 0 || w.thisAudio == null) return;
            // With a seeded Random, a given seed always picks the same sequence of clips.
            AudioClip c = clips[r.Next(clips.Length)];
            if (c != null) w.thisAudio.PlayOneShot(c); // on the walkie's own source: 3D heard from itself
        }

        // A per-walkie receiver copying the walkie's own spatial setup, with the interference
        // filter mode that matches the sound we put through it.
        private static AudioSource StaticSource(WalkieTalkie w)
        {
            AudioSource src;
            // A destroyed source compares equal to null, so a fresh one is built and overwrites
            // the stale entry.
            if (StaticSources.TryGetValue(w, out src) && src != null) return src;
            GameObject go = new GameObject(StaticName);
            // Keeping the local position at zero makes the static come from the walkie's own
            // position.
            go.transform.SetParent(w.transform, false);
            src = go.AddComponent<AudioSource>();
            AudioSource own = w.thisAudio;
            if (own != null)
            {
                src.outputAudioMixerGroup = own.outputAudioMixerGroup;
                src.spatialBlend = own.spatialBlend;
                src.rolloffMode = own.rolloffMode;
                src.minDistance = own.minDistance;
                src.maxDistance = own.maxDistance;
                src.spread = own.spread;
                src.priority = own.priority;
                // The curve is copied only for Custom rolloff; the other modes ignore it.
                if (own.rolloffMode == AudioRolloffMode.Custom) src.SetCustomCurve(AudioSourceCurveType.CustomRolloff, own.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
            }
            else
            {
                src.spatialBlend = 1f;
                src.maxDistance = 25f;
            }
            // Without doppler, the static keeps its pitch while the walkie moves.
            src.dopplerLevel = 0f;
            src.playOnAwake = false;
            src.loop = false;
            src.clip = Sounds.Static;
            // ModeStatic is only the initial mode; PlayStatic sets the mode on every play.
            InterferenceFilter.GetOrAdd(src, InterferenceFilter.ModeStatic);
            StaticSources[w] = src;
            Ours.Add(src);
            return src;
        }

        private static void PlayStatic(AudioSource src, float volume, float seconds, bool loop, System.Random r, int mode)
        {
            AudioClip c = Sounds.Static;
            if (src == null || c == null) return;
            src.clip = c;
            src.volume = volume;
            src.loop = loop;
            // This is the latest start offset that still leaves room to play without running past
            // the clip's end. With a 5 s clip, a 1.5 s one-shot gives 5 - 1.5 - 0.02 = 3.48 s, and
            // a loop gives 4.93 s. A clip shorter than the play time gives 0, so playback starts
            // at the beginning.
            float room = Mathf.Max(0f, c.length - (loop ? 0.05f : seconds) - 0.02f);
            src.time = (float)r.NextDouble() * room;
            InterferenceFilter f = src.GetComponent<InterferenceFilter>();
            if (f != null)
            {
                f.Mode = mode;
                f.SetOn(DayState.Active);
            }
            src.Play();
            // Looped sources are never scheduled here, and a stop still pending for the source is
            // dropped; the ghost routine or StopAll stops them.
            if (!loop) StopLater(src, Time.realtimeSinceStartup + seconds);
            else for (int i = 0; i < PendingStops; i++) if (StopSrc[i] == src) StopSrc[i] = null;
        }

        /// <summary>
        /// At most 16 stops can be pending at once.
        /// </summary>
        private static readonly AudioSource[] StopSrc = new AudioSource[16];
        private static readonly float[] StopAt = new float[16];

        private static void StopLater(AudioSource src, float at)
        {
            for (int i = 0; i < PendingStops; i++)
            {
                // Rescheduling a source already pending only moves its stop time, so a source
                // never holds two entries.
                if (StopSrc[i] == src) { StopAt[i] = at; return; }
            }
            // When the table is full, the sound is stopped at once instead of being scheduled.
            if (PendingStops >= StopSrc.Length) { src.Stop(); return; }
            StopSrc[PendingStops] = src;
            StopAt[PendingStops] = at;
            PendingStops++;
        }

        // Stops the due sources and compacts the list in place.
        internal static int PendingStops;
        internal static void StopDue(float now)
        {
            // Iterating backwards is needed because removal moves the last entry into slot i, and
            // that entry has already been checked. Entries whose source was destroyed, or whose stop
            // a loop dropped, are removed without a call.
            for (int i = PendingStops - 1; i >= 0; i--)
            {
                if (StopSrc[i] == null || now >= StopAt[i])
                {
                    if (StopSrc[i] != null) StopSrc[i].Stop();
                    PendingStops--;
                    StopSrc[i] = StopSrc[PendingStops];
                    StopAt[i] = StopAt[PendingStops];
                    StopSrc[PendingStops] = null;
                }
            }
        }

        // One short crackle on each active walkie's static source, heard from the walkie.
        // minVol/maxVol are multipliers on the walkie's own volume. Skipped while a ghost is running.
        internal static bool GhostPlaying;
        /// <summary>
        /// Returns how many walkies started a crackle. All of them share one length, and each draws
        /// its own volume. A source that is already playing is not restarted.
        /// </summary>
        internal static int Crackle(float minLen, float maxLen, float minVol, float maxVol)
        {
            if (!Sounds.Ready || GhostPlaying) return 0;
            List<WalkieTalkie> all = WalkieTalkie.allWalkieTalkies;
            if (all == null) return 0;
            int n = 0;
            float len = Effects.U(minLen, maxLen);
            for (int i = 0; i < all.Count; i++)
            {
                WalkieTalkie w = all[i];
                if (!On(w)) continue;
                AudioSource src = StaticSource(w);
                if (src.isPlaying) continue;
                float baseVol = w.thisAudio != null ? w.thisAudio.volume : 1f;
                PlayStatic(src, baseVol * Effects.U(minVol, maxVol), len, false, Effects.LocalRng, InterferenceFilter.ModeStatic);
                n++;
            }
            return n;
        }

        // Ghost-walkie chatter: every active walkie carries static for the given seconds, cut
        // short when someone really transmits. Skipped if we are already mid-ghost.
        internal static bool StartGhost(int seed, float seconds, bool voiceLayer)
        {
            // Returns false and starts nothing when sounds aren't ready, there is no runner, a
            // ghost is already running, or no walkie is on.
            if (!Sounds.Ready || Plugin.RunnerInstance == null || GhostPlaying) return false;
            if (!AnyOn()) return false;
            // The handle is kept so StopAll can end the routine early.
            _ghost = Plugin.RunnerInstance.StartCoroutine(GhostRoutine(seed, seconds, voiceLayer));
            return true;
        }

        private static bool AnyoneTalking()
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null || sor.allPlayerScripts == null) return false;
            PlayerControllerB[] players = sor.allPlayerScripts;
            for (int i = 0; i < players.Length; i++)
            {
                PlayerControllerB p = players[i];
                if (p != null && p.isPlayerControlled && p.speakingToWalkieTalkie) return true;
            }
            return false;
        }

        private static Coroutine _ghost;

        /// <summary>
        /// The code up to the first yield runs inside StartCoroutine, so GhostPlaying is already
        /// true when StartGhost returns. The walkie set is taken once, so a walkie switched on
        /// later does not join.
        /// </summary>
        private static IEnumerator GhostRoutine(int seed, float seconds, bool voiceLayer)
        {
            GhostPlaying = true;
            // The seed drives the clicks, the burst length and every start offset, so the same
            // seed replays the same sequence.
            System.Random r = new System.Random(seed);
            GhostWalkies.Clear();
            GhostSources.Clear();
            List<WalkieTalkie> all = WalkieTalkie.allWalkieTalkies;
            if (all != null)
            {
                for (int i = 0; i < all.Count; i++)
                {
                    if (On(all[i])) GhostWalkies.Add(all[i]);
                }
            }
            // Contacts sound like their real counterpart: the walkies click on briefly, then the
            // carrier arrives - and the exchange ends the same way a real one ends: carrier cut,
            // walkies click off.
            for (int i = 0; i < GhostWalkies.Count; i++)
            {
                if (Clicks(GhostWalkies[i])) Click(GhostWalkies[i], GhostWalkies[i].startTransmissionSFX, r);
            }
            // The burst lasts 0.3 to 0.8 s.
            InterferenceFilter.TriggerBurst(0.3f + (float)r.NextDouble() * 0.5f);
            // This is the short gap between the click-on and the carrier arriving.
            yield return new WaitForSecondsRealtime(0.12f);
            int mode = voiceLayer ? InterferenceFilter.ModeStaticVoice : InterferenceFilter.ModeStatic;
            // In this case, walkies that nobody holds get no static.
            bool soloed = DayState.Has(DayState.F_HeldOnly) || !DayState.Active;
            PlayerControllerB listener = Listener();
            WalkieTalkie listenerWalkie = null;
            // The listener's own walkie is skipped in the positional loop and plays through the 2D
            // receiver, which goes through a voice mixer instead.
            if (listener != null && listener.holdingWalkieTalkie)
            {
                for (int i = 0; i < GhostWalkies.Count; i++)
                {
                    if (GhostWalkies[i] != null && GhostWalkies[i].playerHeldBy == listener) { listenerWalkie = GhostWalkies[i]; break; }
                }
            }
            for (int i = 0; i < GhostWalkies.Count; i++)
            {
                WalkieTalkie w = GhostWalkies[i];
                if (w == null || w == listenerWalkie) continue;
                if (soloed && w.playerHeldBy == null) continue;
                AudioSource src = StaticSource(w);
                float baseVol = w.thisAudio != null ? w.thisAudio.volume : 1f;
                // Looped playback is never passed to StopLater; the loop below and the cleanup end
                // it.
                PlayStatic(src, baseVol * 0.8f, seconds, true, r, mode);
                GhostSources.Add(src);
            }
            if (listenerWalkie != null)
            {
                Ensure2D();
                PlayStatic(_src2D, 0.9f, seconds, true, r, mode);
                GhostSources.Add(_src2D);
            }
            // Cut the instant someone really transmits; a walkie switched off falls silent at once.
            float end = Time.realtimeSinceStartup + seconds;
            // The checks run once per frame, on real time.
            while (Time.realtimeSinceStartup < end)
            {
                if (AnyoneTalking()) break;
                for (int i = 0; i < GhostWalkies.Count; i++)
                {
                    WalkieTalkie w = GhostWalkies[i];
                    // A walkie switched off is silenced but stays in GhostSources; the later Stop
                    // on it does no harm.
                    if (w == null || On(w)) continue;
                    AudioSource gone;
                    if (StaticSources.TryGetValue(w, out gone) && gone != null) gone.Stop();
                    if (w == listenerWalkie && _src2D != null) _src2D.Stop();
                }
                yield return null;
            }
            for (int i = 0; i < GhostSources.Count; i++)
            {
                if (GhostSources[i] != null) { GhostSources[i].Stop(); GhostSources[i].loop = false; }
            }
            for (int i = 0; i < GhostWalkies.Count; i++)
            {
                // Clicks rechecks On, so a walkie switched off mid-ghost gives no click-off.
                if (Clicks(GhostWalkies[i])) Click(GhostWalkies[i], GhostWalkies[i].stopTransmissionSFX, r);
            }
            GhostSources.Clear();
            GhostWalkies.Clear();
            // If the coroutine is stopped early, these resets never run; StopAll does them itself.
            GhostPlaying = false;
            _ghost = null;
        }

        // The 2D receiver for the listener's own walkie: parented to the runner, with low-pass
        // and high-pass filters, routed through a remote player's voice mixer.
        private static void Ensure2D()
        {
            // The receiver is built once, but the mixer, high-pass and pan are refreshed on every
            // call because players join, leave and die.
            if (_src2D == null)
            {
                GameObject go = new GameObject("SignalInterference_radio2d");
                // This needs RunnerInstance, which StartGhost has already checked.
                go.transform.SetParent(Plugin.RunnerInstance.transform, false);
                _src2D = go.AddComponent<AudioSource>();
                _src2D.spatialBlend = 0f;
                _src2D.playOnAwake = false;
                _src2D.panStereo = 0.4f;
                AudioLowPassFilter lp = go.AddComponent<AudioLowPassFilter>();
                lp.cutoffFrequency = 4000f;
                lp.lowpassResonanceQ = 3f;
                AudioHighPassFilter hp = go.AddComponent<AudioHighPassFilter>();
                hp.cutoffFrequency = 1500f;
                hp.highpassResonanceQ = 1f;
                _f2D = InterferenceFilter.GetOrAdd(_src2D, InterferenceFilter.ModeStatic);
            }
            StartOfRound sor = StartOfRound.Instance;
            SoundManager sm = SoundManager.Instance;
            PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            // Copy the first remote player's voice high-pass and mixer group.
            if (sor != null && sor.allPlayerScripts != null)
            {
                // Only the first controlled remote player is used. With none, the initial filter
                // values and default mixer group stay.
                foreach (PlayerControllerB p in sor.allPlayerScripts)
                {
                    if (p == null || p == local || !p.isPlayerControlled) continue;
                    if (p.currentVoiceChatAudioSource != null)
                    {
                        AudioHighPassFilter playerHp = p.currentVoiceChatAudioSource.GetComponent<AudioHighPassFilter>();
                        AudioHighPassFilter hp2d = _src2D.GetComponent<AudioHighPassFilter>();
                        if (playerHp != null && hp2d != null)
                        {
                            hp2d.cutoffFrequency = playerHp.cutoffFrequency;
                            hp2d.highpassResonanceQ = playerHp.highpassResonanceQ;
                        }
                    }
                    int id = (int)p.playerClientId;
                    // The client id is bounds-checked before it indexes the mixer array.
                    if (sm != null && sm.playerVoiceMixers != null && id >= 0 && id < sm.playerVoiceMixers.Length)
                    {
                        _src2D.outputAudioMixerGroup = sm.playerVoiceMixers[id];
                    }
                    break;
                }
            }
            // The sound is centred while the local player is dead, and panned 0.4 to the right
            // otherwise.
            _src2D.panStereo = local != null && local.isPlayerDead ? 0f : 0.4f;
        }

        // Stops everything. The static sources are kept for reuse, but every one is stopped
        // and dead ones are dropped.
        internal static void StopAll()
        {
            if (_ghost != null && Plugin.RunnerInstance != null)
            {
                Plugin.RunnerInstance.StopCoroutine(_ghost);
                _ghost = null;
            }
            GhostPlaying = false;
            GhostSources.Clear();
            GhostWalkies.Clear();
            // float.MaxValue makes every pending stop due, so all of them stop now.
            StopDue(float.MaxValue);
            DeadKeys.Clear();
            foreach (KeyValuePair<WalkieTalkie, AudioSource> kv in StaticSources)
            {
                // Dead keys are collected first because the dictionary cannot be changed while it
                // is being enumerated.
                if (kv.Key == null || kv.Value == null) { DeadKeys.Add(kv.Key); continue; }
                kv.Value.Stop();
                kv.Value.loop = false;
            }
            for (int i = 0; i < DeadKeys.Count; i++) StaticSources.Remove(DeadKeys[i]);
            DeadKeys.Clear();
            Ours.RemoveWhere(IsDead);
            if (_src2D != null) { _src2D.Stop(); _src2D.loop = false; }
        }

        private static bool IsDead(AudioSource s)
        {
            return s == null;
        }

        /// <summary>
        /// Drops destroyed entries without stopping anything that is playing.
        /// </summary>
        internal static void Prune()
        {
            Ours.RemoveWhere(IsDead);
            DeadKeys.Clear();
            foreach (KeyValuePair<WalkieTalkie, AudioSource> kv in StaticSources)
            {
                if (kv.Key == null || kv.Value == null) DeadKeys.Add(kv.Key);
            }
            for (int i = 0; i < DeadKeys.Count; i++) StaticSources.Remove(DeadKeys[i]);
            DeadKeys.Clear();
        }
    }
}

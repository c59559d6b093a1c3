/*
 * Keeps host and clients on the same day state using Netcode named messages. EnsureRegistered must
 * run once a NetworkManager is listening. It registers the three handlers on the current
 * CustomMessagingManager, sends one hello from a connected client, and subscribes to client
 * connections so the host pushes state to newcomers. SendState writes DayState and the rate array
 * in a fixed order, and OnState reads them back in that order before calling
 * DayState.ApplyFromHost. Bursts and reports follow the same pattern, with the version byte first.
 * The host turns reports into a state resend, a reveal, or clearing the fail-next flag and
 * rebroadcasting.
 */
using System;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace SignalInterference
{
    /// <summary>
    /// Keeps every modded install agreeing on the same day.
    ///
    /// Host → clients: the full DayState, and a quick "play this burst" message.
    /// Client → host: "I'm here", "I saw the signal", "I used the Fail Next PC".
    ///
    /// Everything goes through CustomMessagingManager named messages.
    /// </summary>
    internal static class Net
    {
        /// <summary>
        /// Host and client must use identical strings, or messages are never matched to a handler.
        /// </summary>
        internal const string StateMsg  = "talvotor.signalinterference.state";
        internal const string BurstMsg  = "talvotor.signalinterference.burst";
        internal const string ReportMsg = "talvotor.signalinterference.report";

        // Wire-format versions. A mismatch (host and client on different releases) is
        // ignored rather than misread.
        private const byte Version      = 1;
        /// <summary>
        /// A report kind is the single byte after the version; OnReport's switch drops any other
        /// value.
        /// </summary>
        internal const byte ReportHello     = 0;
        internal const byte ReportSymptom   = 1;
        internal const byte ReportFailNextUsed = 2;

        /// <summary>
        /// Filled from DayState.Rates on every SendState and then written element by element, so
        /// its contents only matter during one send.
        /// </summary>
        private static readonly float[] RateBuf = new float[Rates.Count]; // reused

        /// <summary>
        /// Compared by reference: a new session brings a new CustomMessagingManager, which fails
        /// the check, re-registers all three handlers and resets _helloSent.
        /// </summary>
        private static CustomMessagingManager _registeredOn;   // so we re-register per session
        private static NetworkManager _callbackOn;             // track the connect subscription separately
        /// <summary>
        /// Nothing here resets it, so the version warning logs at most once.
        /// </summary>
        private static bool _warnedVersion;
        private static bool _helloSent;

        // ------------------------------------------------------------------------ registration

        /// <summary>Register the named-message handlers for the current NetworkManager, once
        /// per session. We can't do this at plugin load because there's no network manager
        /// running then.</summary>
        internal static void EnsureRegistered()
        {
            var nm = NetworkManager.Singleton;
            // Before a session is listening this returns without doing anything, so callers can
            // invoke it repeatedly until the checks pass.
            if (nm == null || !nm.IsListening || nm.CustomMessagingManager == null) return;
            if (!ReferenceEquals(_registeredOn, nm.CustomMessagingManager))
            {
                _registeredOn = nm.CustomMessagingManager;
                var mm = nm.CustomMessagingManager;
                mm.RegisterNamedMessageHandler(StateMsg,  OnState);
                mm.RegisterNamedMessageHandler(BurstMsg,  OnBurst);
                mm.RegisterNamedMessageHandler(ReportMsg, OnReport);
                // Resetting here ties the hello to registration: each new messaging manager gets
                // one hello from this client.
                _helloSent = false;
            }

            // A client tells the host it's here, so it gets the current state.
            if (!_helloSent && !nm.IsServer && nm.IsConnectedClient)
            {
                _helloSent = true;
                SendReport(ReportHello);
            }

            // Tracked per NetworkManager rather than per messaging manager, so Forget does not
            // cause a second subscription. Any exception while unsubscribing from the old manager
            // is swallowed.
            if (!ReferenceEquals(_callbackOn, nm))
            {
                if (_callbackOn != null) { try { _callbackOn.OnClientConnectedCallback -= OnClientConnected; } catch { } }
                _callbackOn = nm;
                nm.OnClientConnectedCallback += OnClientConnected;
            }
        }

        /// <summary>
        /// Clears only the handler marker, so the next EnsureRegistered re-registers handlers and
        /// sends hello again; the connect subscription is kept.
        /// </summary>
        internal static void Forget() { _registeredOn = null; }

        /// <summary>
        /// Runs on connection events. A joining client can also send a hello, so it may receive the
        /// state twice; each message is a full snapshot.
        /// </summary>
        private static void OnClientConnected(ulong clientId)
        {
            try
            {
                var nm = NetworkManager.Singleton;
                // Only the host sends state, and never to itself.
                if (nm != null && nm.IsServer && clientId != NetworkManager.ServerClientId) SendState(clientId);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Sending state to a new client failed: {e.Message}"); }
        }

        /// <summary>Host: send today's state to every client. No-op on a client.</summary>
        internal static void BroadcastState()
        {
            var nm = NetworkManager.Singleton;
            // Returns early on clients and before a session is listening.
            if (nm == null || !nm.IsListening || !nm.IsServer) return;
            // Makes sure handlers and the connect callback exist even if nothing else registered
            // this session.
            EnsureRegistered();
            var ids = nm.ConnectedClientsIds;
            // The host's own id is skipped because it already holds DayState locally.
            for (int i = 0; i < ids.Count; i++) if (ids[i] != NetworkManager.ServerClientId) SendState(ids[i]);
        }

        private static void SendState(ulong clientId)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || nm.CustomMessagingManager == null) return;

            // Positional layout — keep in step with OnState.
            DayState.Rates.Write(RateBuf);
            // Example of size: a version byte plus four 4-byte values comes to 17 bytes in the
            // burst message, while this state message also carries a string and 19 floats.
            using (var w = new FastBufferWriter(512, Allocator.Temp))
            {
                // The version goes first so a receiver can reject the message before reading any
                // other field.
                byte v = Version;
                w.WriteValueSafe(in v);
                w.WriteValueSafe(in DayState.Active);
                w.WriteValueSafe(in DayState.Severity);
                w.WriteValueSafe(in DayState.Factor);
                w.WriteValueSafe(in DayState.Source);
                w.WriteValueSafe(in DayState.DaySeed);
                w.WriteValueSafe(in DayState.Revealed);
                w.WriteValueSafe(in DayState.FailNext);
                w.WriteValueSafe(in DayState.ChancePercent);
                // A null weather is sent as an empty string.
                w.WriteValueSafe(DayState.Weather ?? "");
                w.WriteValueSafe(in DayState.Flags);
                w.WriteValueSafe(in DayState.RevealModeValue);
                w.WriteValueSafe(in DayState.ShowOrbit);
                w.WriteValueSafe(in DayState.CodeTargetsValue);
                w.WriteValueSafe(in DayState.NoiseStyleValue);
                // The count goes before the rates so the reader knows how many floats follow.
                int n = Rates.Count;
                w.WriteValueSafe(in n);
                for (int i = 0; i < n; i++) w.WriteValueSafe(in RateBuf[i]);
                // Reliable and sequenced delivery means successive state messages to one client
                // arrive in send order.
                nm.CustomMessagingManager.SendNamedMessage(StateMsg, clientId, w, NetworkDelivery.ReliableSequenced);
            }
        }

        private static void OnState(ulong sender, FastBufferReader r)
        {
            try
            {
                var nm = NetworkManager.Singleton;
                // Only clients apply state; the host is its source.
                if (nm == null || nm.IsServer) return;
                r.ReadValueSafe(out byte v);
                if (v != Version)
                {
                    // A mismatched version is reported once and then dropped quietly.
                    if (!_warnedVersion) { _warnedVersion = true; Plugin.Log.LogWarning($"Host runs a different SignalInterference version (message v{v}); ignoring its state."); }
                    return;
                }
                // Each read must match SendState's write order and type. Reading one field out of
                // step shifts every field after it.
                r.ReadValueSafe(out bool active);
                r.ReadValueSafe(out int severity);
                r.ReadValueSafe(out float factor);
                r.ReadValueSafe(out int source);
                r.ReadValueSafe(out int seed);
                r.ReadValueSafe(out bool revealed);
                r.ReadValueSafe(out bool failNext);
                r.ReadValueSafe(out int chance);
                r.ReadValueSafe(out string weather);
                r.ReadValueSafe(out int flags);
                r.ReadValueSafe(out int revealModeValue);
                r.ReadValueSafe(out bool showOrbit);
                r.ReadValueSafe(out int codeTargets);
                r.ReadValueSafe(out int noiseStyle);
                r.ReadValueSafe(out int n);
                // The array is at least Rates.Count long and holds at most 64 read values. For
                // example, n=19 reads 19 values. n=5 leaves indices 5 through 18 at zero. n=100
                // reads only the first 64. A negative n reads nothing.
                var rates = new float[Math.Max(Rates.Count, Math.Min(n, 64))];
                for (int i = 0; i < n && i < 64; i++) { r.ReadValueSafe(out float f); rates[i] = f; }

                // Captured before applying so the log line appears only when the active flag
                // changes.
                bool wasActive = DayState.Active;
                DayState.ApplyFromHost(active, severity, factor, source, seed, revealed, failNext, chance, weather,
                                flags, revealModeValue, showOrbit, codeTargets, noiseStyle, rates);
                if (active != wasActive) Plugin.Log.LogInfo(active ? $"Host: signal interference started ({Odds.SeverityName(severity)})." : "Host: signal interference ended.");
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Bad state message: {e.Message}"); }
        }

        /// <summary>
        /// Builds a separate writer for each client. Unlike BroadcastState, it does not call
        /// EnsureRegistered.
        /// </summary>
        internal static void BroadcastBurst(int kind, int seed, float duration, int count)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening || !nm.IsServer || nm.CustomMessagingManager == null) return;
            var ids = nm.ConnectedClientsIds;
            for (int i = 0; i < ids.Count; i++)
            {
                if (ids[i] == NetworkManager.ServerClientId) continue;
                // The payload is a version byte plus four 4-byte values, 17 bytes in all.
                using (var w = new FastBufferWriter(32, Allocator.Temp))
                {
                    byte v = Version;
                    w.WriteValueSafe(in v);
                    w.WriteValueSafe(in kind);
                    w.WriteValueSafe(in seed);
                    w.WriteValueSafe(in duration);
                    w.WriteValueSafe(in count);
                    nm.CustomMessagingManager.SendNamedMessage(BurstMsg, ids[i], w, NetworkDelivery.ReliableSequenced);
                }
            }
        }

        private static void OnBurst(ulong sender, FastBufferReader r)
        {
            try
            {
                var nm = NetworkManager.Singleton;
                // Bursts are only played from messages on clients.
                if (nm == null || nm.IsServer) return;
                r.ReadValueSafe(out byte v);
                // A version mismatch here is dropped without a warning; only OnState logs one.
                if (v != Version) return;
                r.ReadValueSafe(out int kind);
                r.ReadValueSafe(out int seed);
                r.ReadValueSafe(out float duration);
                r.ReadValueSafe(out int count);
                // Plays the burst locally with the host's kind, seed, duration and count.
                Bursts.Run(kind, seed, duration, count);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Bad burst message: {e.Message}"); }
        }

        // ------------------------------------------------------------------------ client → host

        /// <summary>Client: ask the host to send us today's state (on join), or report what we saw.</summary>
        internal static void SendReport(byte kind)
        {
            var nm = NetworkManager.Singleton;
            // Only a connected client sends reports; on the host this does nothing.
            if (nm == null || !nm.IsListening || nm.IsServer || !nm.IsConnectedClient || nm.CustomMessagingManager == null) return;
            // The payload is two bytes: version and kind.
            using (var w = new FastBufferWriter(8, Allocator.Temp))
            {
                byte v = Version;
                w.WriteValueSafe(in v);
                w.WriteValueSafe(in kind);
                nm.CustomMessagingManager.SendNamedMessage(ReportMsg, NetworkManager.ServerClientId, w, NetworkDelivery.ReliableSequenced);
            }
        }

        private static void OnReport(ulong sender, FastBufferReader r)
        {
            try
            {
                var nm = NetworkManager.Singleton;
                // Reports are acted on only by the host.
                if (nm == null || !nm.IsServer) return;
                r.ReadValueSafe(out byte v);
                if (v != Version) return;
                r.ReadValueSafe(out byte kind);
                switch (kind)
                {
                    case ReportHello:
                        // Replies to the sender alone, not to every client.
                        SendState(sender);                      // a client just joined — tell them the state
                        break;
                    case ReportSymptom:
                        Reveal.HostReveal("seen on the other PC"); // a client saw the signal
                        break;
                    case ReportFailNextUsed:
                        // The flag is checked first, so duplicate reports of the one-shot cause a
                        // single clear and broadcast; later ones find it false.
                        if (DayState.FailNext) { DayState.FailNext = false; BroadcastState(); } // a client used the one-shot
                        break;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Bad report message: {e.Message}"); }
        }
    }
}

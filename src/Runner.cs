/*
 * Update runs every frame, but stops for good once Tripped is set. Each frame it watches for a
 * radio line starting and sends any walkie stops that are due. The rest runs at most four times a
 * second: it checks for a networked session, lets the host's director tick, ticks the effects on
 * every PC, and refreshes the day info when the ship moves between orbit and the moon. Leaving a
 * session calls EndSession. Error is the shared handler: it logs each place once, and the
 * thirtieth error turns all effects off.
 */
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace SignalInterference
{
    // One instance, created with Awake. Everything timed lives here so the timing is in
    // one place, and everything speaks to Unity from a MonoBehaviour.
    internal class Runner : MonoBehaviour
    {
        private const int ErrorBudget = 30;
        private static int _errors;
        private static readonly HashSet<string> Logged = new HashSet<string>();

        /// <summary>
        /// Nothing here clears it, so once it is set, Update returns at its first line until the
        /// game restarts.
        /// </summary>
        internal static bool Tripped;

        // One line per place per launch is plenty.
        internal static void Error(string where, Exception e)
        {
            _errors++;
            try
            {
                if (Logged.Add(where))
                {
                    Plugin.Log.LogError("Error in " + where + " (handled): " + e);
                }
                // The thirtieth error trips the switch and stops all effects. The !Tripped test
                // keeps later errors from calling StopAll again.
                if (_errors >= ErrorBudget && !Tripped)
                {
                    Tripped = true;
                    Plugin.Log.LogError("Too many errors (" + _errors + ")." +
                                        " SignalInterference switches its effects off" +
                                        " until the game restarts.");
                    Effects.StopAll();
                }
            }
            catch
            {
                // Nothing the logger can do about it.
            }
        }

        private float _nextTick;
        private bool _inGame;
        private bool _wasMimicPlaying;

        private void Update()
        {
            if (Tripped)
            {
                return;
            }
            float now = Time.realtimeSinceStartup;
            try
            {
                // A Mimic+ radio line that starts playing is handled like a real call.
                if (DayState.Active || Effects.FlareMode)
                {
                    bool playing = MimicLink.Playing();
                    // Only the frame a line starts triggers the scan and, on the host, the mark. A
                    // long line doesn't repeat them each frame.
                    if (playing && !_wasMimicPlaying)
                    {
                        Voice.ScanWalkies();
                        if (DayState.IsHost)
                        {
                            Director.MarkRadioLine();
                        }
                    }
                    _wasMimicPlaying = playing;
                }
                else
                {
                    // Cleared while nothing is active, so a line already playing when a day starts
                    // counts as a fresh start.
                    _wasMimicPlaying = false;
                }
                // Checked every frame, ahead of the throttle, so a stop isn't up to a quarter
                // second late.
                if (Walkies.PendingStops > 0)
                {
                    Walkies.StopDue(now);
                }
                if (now < _nextTick)
                {
                    return;
                }
                _nextTick = now + 0.25f;

                NetworkManager net = NetworkManager.Singleton;
                StartOfRound round = StartOfRound.Instance;
                bool inGame = net != null && net.IsListening && round != null;
                if (!inGame)
                {
                    // EndSession runs only on the change from in game to not in game, not on every
                    // menu tick.
                    if (_inGame)
                    {
                        EndSession();
                    }
                    return;
                }
                _inGame = true;
                Net.EnsureRegistered();
                if (DayState.IsHost)
                {
                    Director.Tick(now);
                }
                Effects.Tick(now);

                // _wasOrbit starts true, so the first tick on a moon refreshes the day info, but
                // the first tick in orbit doesn't.
                bool orbit = round.inShipPhase;
                if (orbit != _wasOrbit)
                {
                    _wasOrbit = orbit;
                    DayInfo.Refresh();
                }
            }
            catch (Exception e)
            {
                Error("runner", e);
            }
        }

        private bool _wasOrbit = true;

        private void EndSession()
        {
            _inGame = false;
            _wasOrbit = true;
            Net.Forget();
            Director.OnSessionEnd();
            DayState.Reset();
            Voice.Clear();
            // This is refreshed last, so it reads the state after DayState.Reset has cleared it.
            DayInfo.Refresh();
        }
    }
}

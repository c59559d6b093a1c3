/*
 * Runs the host in this process and an example client in another on a free port, then checks that
 * the host's interference state, bursts and first symptom cross the network. The host only
 * advances when HostFrame runs, so every wait either passes HostFrame to client.Until or loops
 * through HostUntil. Each client sits in a using block so it quits before its test ends.
 */
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace SignalInterference.Tests
{
    /// <summary>The test's process is the host; the example joins it as a client.</summary>
    [Collection("game")]
    public class SyncTests
    {
        private readonly GameFixture _f;
        private readonly Example.Game _game;
        /// <summary>
        /// Each test gets its own free port, which goes to Fresh so the host listens there and the
        /// client joins it.
        /// </summary>
        private readonly int _port = ClientProcess.FreePort();

        public SyncTests(GameFixture f)
        {
            _f = f;
            _game = f.Fresh(_port);
        }

        private void HostFrame() => Engine.Frame();

        /// <summary>Runs the host's frames until <paramref name="done"/> holds, for up to 5 s.</summary>
        private void HostUntil(System.Func<bool> done)
        {
            // 500 rounds of a 10 ms sleep plus one frame give the 5 s limit. It stops early once
            // done holds and never fails on timeout, so the asserts after it do the checking.
            for (int i = 0; i < 500 && !done(); i++) { System.Threading.Thread.Sleep(10); HostFrame(); }
        }

        [Fact]
        public void HostStateReachesTheClientAndAnotherVersionIsIgnored()
        {
            using (var client = new ClientProcess(_port))
            {
                Assert.Contains("Radio interference: 30% on Stormy", client.Until("show", "Radio interference: 30% on Stormy", HostFrame));
                // The client lands on the same moon and sets up door a1 before the host forces
                // severity 3 and arms failnext.
                client.Ask("land 7");
                client.Ask("door a1");
                _game.Do("land 7");
                _game.Do("force 3");
                _game.Do("failnext");
                string show = client.Until("show", "Severity=3", HostFrame);
                Assert.Contains("Day Info: Radio: signal breaking up today", show);
                Assert.Contains("Radio: Active=True, Severity=3, Serial=1, HeldWalkiesOnly=True", show);
                // The armed failnext makes the client's first code fail.
                Assert.Contains("code a1 didn't get through", client.Ask("code a1"));
                // The same rates and map seed garble the same message the same way on both PCs.
                Assert.Equal(_game.Do("translate HELLO THERE"), client.Ask("translate HELLO THERE").Trim());
                // A client cannot force a severity; the command reports False.
                Assert.Equal("Force: False", client.Ask("force 1").Trim());

                using (var w = new FastBufferWriter(8, Allocator.Temp))
                {
                    // A state message whose leading byte says version 2 goes to the client, which
                    // is ID 1 after the host's 0. The client notes it but keeps severity 3.
                    byte version = 2;
                    w.WriteValueSafe(in version);
                    w.WriteValueSafe(in version);
                    NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(Net.StateMsg, NetworkManager.Singleton.ConnectedClientsIds[1], w);
                }
                Assert.Contains("message v2", client.Until("show", "message v2", HostFrame));
                Assert.Contains("Severity=3", client.Ask("show"));
            }
        }

        [Fact]
        public void BurstsReplayOnTheClient()
        {
            using (var client = new ClientProcess(_port))
            {
                client.Until("show", "30%", HostFrame);
                client.Ask("land 7");
                _game.Do("land 7");
                _game.Do("force 3");
                client.Until("show", "Severity=3", HostFrame);
                _game.Do("burst mapnoise");
                Assert.Contains("Map: camera off, lost-signal overlay shown", client.Until("show", "overlay shown", HostFrame));
            }
        }

        [Fact]
        public void ClientSymptomRevealsTheDayAndClearsFailNextOnTheHost()
        {
            Plugin.RevealInDayInfo.Value = RevealMode.AfterFirstSymptom;
            using (var client = new ClientProcess(_port))
            {
                client.Until("show", "30%", HostFrame);
                client.Ask("land 7");
                client.Ask("door a1");
                _game.Do("land 7");
                _game.Do("force 3");
                _game.Do("failnext");
                client.Until("show", "Severity=3", HostFrame);
                // With reveal set to after the first symptom, the host shows no short line until
                // the client's failed code arrives.
                Assert.Null(InterferenceState.ShortLine);
                client.Ask("code a1");
                HostUntil(() => !DayState.FailNext);
                Assert.False(DayState.FailNext);
                Assert.Equal("Radio: signal breaking up today", InterferenceState.ShortLine);
                Assert.Contains("Day Info: Radio: signal breaking up today", client.Until("show", "breaking up", HostFrame));
            }
            // The client's quit leaves the host running, with the client gone.
            HostUntil(() => NetworkManager.Singleton.ConnectedClientsIds.Count == 1);
            Assert.Equal(new ulong[] { 0 }, NetworkManager.Singleton.ConnectedClientsIds);
            Assert.True(Radio.Active);
        }
    }
}

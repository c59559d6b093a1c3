using System;
using System.IO;
using Example;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace SignalInterference.Tests
{
    /// <summary>
    /// The example's game, with the other mods installed, and the plug-in loaded once, as BepInEx loads it, in a folder of its own
    /// whose config file a user has edited. The plug-in's state is static, so every test that uses
    /// it is in this one collection and starts from a fresh session (the code's own session end).
    /// </summary>
    public sealed class GameFixture
    {
        public readonly Game Game;
        public readonly StringWriter Log = new StringWriter();
        public readonly string LoadLog;
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "si-tests-" + Guid.NewGuid().ToString("N"));

        public GameFixture()
        {
            Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(Folder, "BepInEx", "config", "talvotor.signalinterference.cfg"),
                "[Timing]\nStartDelaySeconds = 1-2\n\n[Debug]\nLogRolls = true\n");
            Environment.CurrentDirectory = Folder;
            Console.SetOut(TextWriter.Synchronized(Log));
            Game = new Game(0, false, true);
            LoadLog = Log.ToString();
        }

        /// <summary>Ends the session and starts a new one in orbit, with the test's config.</summary>
        public Game Fresh(int port = 0)
        {
            Runner.Tripped = false;
            NetworkManager.Singleton.Shutdown();
            Engine.Run(0.5f);
            foreach (var o in UnityEngine.Object.FindObjectsOfType<GrabbableObject>()) UnityEngine.Object.Destroy(o.gameObject);
            GameNetworkManager.Instance.localPlayerController.holdingWalkieTalkie = false;
            foreach (var o in UnityEngine.Object.FindObjectsOfType<TerminalAccessibleObject>()) UnityEngine.Object.Destroy(o.gameObject);
            Game.Do("talk off");
            Game.Do("registry");
            Game.Do("flare off");
            Engine.Run(2.5f);
            Plugin.RevealInDayInfo.Value = RevealMode.OnLanding;
            Plugin.CalmSpellSeconds.Value = "90-240";
            Plugin.BadSpellSeconds.Value = "30-90";
            Plugin.CodeFailScale.Value = 1f;
            Plugin.CodeFailTargets.Value = CodeTargets.All;
            Plugin.MapNoiseStyle.Value = NoiseStyle.Auto;
            Plugin.Flicker.Value = false;
            Game.Do("leave");
            Game.Do("moon 5 Stormy 85 Rend");
            NetworkManager.Singleton.StartHost(port);
            Engine.Run(0.5f);
            Log.GetStringBuilder().Clear();
            return Game;
        }
    }

    [CollectionDefinition("game", DisableParallelization = true)]
    public class GameCollection : ICollectionFixture<GameFixture> { }
}

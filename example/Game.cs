using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GameNetcodeStuff;
using SignalInterference;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Audio;

namespace Example
{
    /// <summary>
    /// The host's part: the stand-in scene (ship, map, terminal, four players), the network, the
    /// plug-in loaded as BepInEx loads it, and the game actions of DESIGN.md, each calling the game's
    /// own (hooked) methods in the order the game does.
    /// </summary>
    public sealed class Game
    {
        private readonly StartOfRound _round;
        private readonly RoundManager _roundManager;
        private readonly Terminal _terminal;
        private readonly HUDManager _hud;
        private readonly SignalTranslator _translator;
        private readonly StormyWeather _storm;
        private readonly PlayerControllerB _local;
        private readonly List<FlashlightItem> _flashlights = new List<FlashlightItem>();
        private readonly System.Random _rng = new System.Random();
        private string _terminalResult = "nothing typed yet";
        private int _messages;

        public bool Quit { get; private set; }

        public Game(int port, bool join, bool mods)
        {
            _round = Add<StartOfRound>("StartOfRound");
            _round.currentLevel = new SelectableLevel { levelID = 0, PlanetName = "41 Experimentation" };
            _roundManager = Add<RoundManager>("RoundManager");
            _round.mapScreen = Add<ManualCameraRenderer>("MapScreen");
            _round.mapScreen.cam = Add<Camera>("MapCamera");
            _round.mapScreen.cam.targetTexture = new RenderTexture(64, 64, 16);
            _round.mapScreen.LostSignalUI = new GameObject("LostSignalUI");
            _round.mapScreen.LostSignalUI.SetActive(false);
            _round.allPlayerScripts = Enumerable.Range(0, 4).Select(MakePlayer).ToArray();
            _local = _round.allPlayerScripts[join ? 1 : 0];
            Add<GameNetworkManager>("GameNetworkManager").localPlayerController = _local;
            Add<SoundManager>("SoundManager").playerVoiceMixers = Enumerable.Range(0, 4).Select(i => new AudioMixerGroup { name = "Voice" + i }).ToArray();
            _terminal = Add<Terminal>("Terminal");
            _terminal.terminalAudio = _terminal.gameObject.AddComponent<AudioSource>();
            _hud = Add<HUDManager>("HUDManager");
            _hud.UIAudio = _hud.gameObject.AddComponent<AudioSource>();
            _translator = Add<SignalTranslator>("SignalTranslator");
            _translator.startTransmissionSFX = Clip("translator_start");
            _storm = Add<StormyWeather>("StormyWeather");

            var network = Add<NetworkManager>("NetworkManager");
            if (join) network.StartClient(port);
            else network.StartHost(port);

            // BepInEx: every installed mod's assembly is loaded, then each plugin class is added to
            // a GameObject of its own.
            if (mods) Mods.Load();
            Add<Plugin>("BepInEx_Manager");
            Engine.Frame();
        }

        private static T Add<T>(string name) where T : Component => new GameObject(name).AddComponent<T>();

        private static AudioClip Clip(string name) => AudioClip.Create(name, 4800, 1, 48000, false);

        private static PlayerControllerB MakePlayer(int i)
        {
            var p = Add<PlayerControllerB>("Player" + i);
            p.playerClientId = (ulong)i;
            p.isPlayerControlled = true;
            var voice = new GameObject("VoicePlayback" + i);
            voice.transform.SetParent(p.transform);
            p.currentVoiceChatAudioSource = voice.AddComponent<AudioSource>();
            voice.AddComponent<AudioHighPassFilter>().enabled = false;
            voice.AddComponent<PlayerVoiceIngameSettings>().voiceAudio = p.currentVoiceChatAudioSource;
            return p;
        }

        /// <summary>Runs one frame, then the action; returns what the players would see and hear.</summary>
        public string Do(string line)
        {
            Engine.Frame();
            string[] w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return "";
            string rest = string.Join(" ", w.Skip(1));
            try
            {
                switch (w[0])
                {
                    case "moon": return Route(int.Parse(w[1]), Weather(w[2]), string.Join(" ", w.Skip(3)));
                    case "weather":
                        _round.currentLevel.currentWeather = Weather(rest);
                        return "Weather on " + _round.currentLevel.PlanetName + " is now " + rest + ".";
                    case "land": return Land(w.Length > 1 ? int.Parse(w[1]) : _rng.Next(1, 100000000));
                    case "leave": return Leave();
                    case "wait":
                        Engine.Run(float.Parse(rest, System.Globalization.CultureInfo.InvariantCulture));
                        return "";
                    case "force": return "Force: " + SignalInterference.Debug.Force(int.Parse(rest));
                    case "stop": return "Stop: " + SignalInterference.Debug.Stop();
                    case "burst": return "Burst: " + SignalInterference.Debug.Burst(rest);
                    case "failnext": return "FailNextCode: " + SignalInterference.Debug.FailNextCode();
                    case "state":
                        string[] state = SignalInterference.Debug.TodayState();
                        return state.Length == 0 ? "TodayState: (empty: not the host)" : string.Join("\n", state);
                    case "show": return Show();
                    case "quit":
                        NetworkManager.Singleton.Shutdown();
                        Engine.Frame();
                        Engine.Frame();
                        Quit = true;
                        return "Session ended.";
                    default: return "Unknown action: " + w[0];
                }
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
            {
                return "Can't read that line: " + e.Message;
            }
        }

        private static LevelWeatherType Weather(string name) => (LevelWeatherType)Enum.Parse(typeof(LevelWeatherType), name, true);

        private string Route(int id, LevelWeatherType weather, string name)
        {
            _round.currentLevel = new SelectableLevel { levelID = id, PlanetName = name, currentWeather = weather };
            return "Routed to " + name + " (" + weather + ").";
        }

        private string Land(int seed)
        {
            _round.randomMapSeed = seed;
            _round.inShipPhase = false;
            _roundManager.FinishGeneratingNewLevelClientRpc();
            _round.shipHasLanded = true;
            _round.OnShipLandedMiscEvents();
            return "Landed on " + _round.currentLevel.PlanetName + " (map seed " + seed + ").";
        }

        private string Leave()
        {
            _round.ShipLeave();
            _round.ShipHasLeft();
            _round.SetShipReadyToLand();
            return "The ship left; back in orbit.";
        }

        private string Show()
        {
            var sb = new StringBuilder();
            sb.Append("Day Info: ").AppendLine(InterferenceState.ShortLine ?? InterferenceState.OrbitLine ?? "(no radio line)");
            sb.Append("Radio: Active=").Append(Radio.Active).Append(", Severity=").Append(Radio.Severity)
              .Append(", Serial=").Append(Radio.Serial).Append(", HeldWalkiesOnly=").Append(Radio.HeldWalkiesOnly);
            return sb.ToString();
        }
    }
}

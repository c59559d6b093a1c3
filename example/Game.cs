/*
 * Builds the game objects the plug-in hooks, starts this PC as network host or client, then adds
 * the plug-in component. Do reads one typed line, runs a frame and dispatches on its first word to
 * a helper that edits the scene or calls a hooked game method, and answers with a text report.
 * Walkies, flashlights, doors and mines made by commands stay in the scene, and Show and Listen
 * find them again through WalkieTalkie.allWalkieTalkies or FindObjectsOfType. _terminalResult and
 * _messages carry the outcomes of Code and Translate on to Show.
 */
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
        private readonly System.Random _rng = new System.Random();
        private string _terminalResult = "nothing typed yet";
        /// <summary>
        /// Counts translator messages started, from 0; each message's seed is the count before it,
        /// and 0 tells Show that nothing was sent.
        /// </summary>
        private int _messages;

        public bool Quit { get; private set; }

        /// <summary>
        /// join makes this PC a client whose local player is Player1; otherwise it hosts as
        /// Player0. The network starts before the plug-in component is added, so the session is
        /// already host or client when that component is created.
        /// </summary>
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
            // One mixer group per player, Voice0 to Voice3, in the same order as allPlayerScripts.
            Add<SoundManager>("SoundManager").playerVoiceMixers = Enumerable.Range(0, 4).Select(i => new AudioMixerGroup { name = "Voice" + i }).ToArray();
            _terminal = Add<Terminal>("Terminal");
            _terminal.terminalAudio = _terminal.gameObject.AddComponent<AudioSource>();
            _hud = Add<HUDManager>("HUDManager");
            // The translator coroutine plays its start clip through UIAudio.PlayOneShot, so
            // UIAudio has to exist before any translate action.
            _hud.UIAudio = _hud.gameObject.AddComponent<AudioSource>();
            _translator = Add<SignalTranslator>("SignalTranslator");
            _translator.startTransmissionSFX = Clip("translator_start");
            _storm = Add<StormyWeather>("StormyWeather");

            var network = Add<NetworkManager>("NetworkManager");
            // The client connects at once, so a host must already be listening on that port.
            if (join) network.StartClient(port);
            else network.StartHost(port);

            // BepInEx: every installed mod's assembly is loaded, then each plugin class is added to
            // a GameObject of its own.
            if (mods) Mods.Load();
            Add<Plugin>("BepInEx_Manager");
            Engine.Frame();
        }

        private static T Add<T>(string name) where T : Component => new GameObject(name).AddComponent<T>();

        /// <summary>
        /// 4800 samples on one channel at 48,000 Hz, a clip a tenth of a second long.
        /// </summary>
        private static AudioClip Clip(string name) => AudioClip.Create(name, 4800, 1, 48000, false);

        private static PlayerControllerB MakePlayer(int i)
        {
            var p = Add<PlayerControllerB>("Player" + i);
            p.playerClientId = (ulong)i;
            p.isPlayerControlled = true;
            var voice = Child(p.transform, "VoicePlayback" + i);
            p.currentVoiceChatAudioSource = voice.AddComponent<AudioSource>();
            // Off at first; StartOfRound.UpdatePlayerVoiceEffects turns it on only while this
            // player speaks into a walkie and is alive.
            voice.AddComponent<AudioHighPassFilter>().enabled = false;
            voice.AddComponent<PlayerVoiceIngameSettings>().voiceAudio = p.currentVoiceChatAudioSource;
            return p;
        }

        /// <summary>Runs one frame, then the action; returns what the players would see and hear.</summary>
        public string Do(string line)
        {
            Engine.Frame();
            // Empty entries are dropped, so 'land   42' gives ['land', '42']; rest is every word
            // after the first, rejoined with single spaces.
            string[] w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return "";
            string rest = string.Join(" ", w.Skip(1));
            try
            {
                switch (w[0])
                {
                    // The form is moon <id> <weather> <name>, and the name may hold spaces; a
                    // missing weather word throws IndexOutOfRangeException, which the catch below
                    // reports.
                    case "moon": return Route(int.Parse(w[1]), Weather(w[2]), string.Join(" ", w.Skip(3)));
                    case "weather":
                        _round.currentLevel.currentWeather = Weather(rest);
                        return "Weather on " + _round.currentLevel.PlanetName + " is now " + rest + ".";
                    // Without a seed, one is drawn from 1 to 99,999,999, because Next's upper
                    // bound is exclusive.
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
                    case "walkie": return Walkie(rest);
                    case "talk": return Talk(rest == "on");
                    case "flashlight": return Flashlight();
                    case "door":
                    // door and mine share one helper: the first word picks the object and rest
                    // becomes its code.
                    case "mine": return Accessible(rest, w[0] == "door");
                    case "code": return Code(rest);
                    case "translate": return Translate(rest);
                    case "lightning":
                        _storm.LightningStrike();
                        return "Lightning strikes.";
                    case "listen": return Listen();
                    // Attach runs before Filter is read, so the report shows the filter state
                    // after attaching; with no walkie held, the source is null and Filter says no
                    // filter.
                    case "attach": return "Radio.Attach: " + Radio.Attach(OtherModSource()) + Filter(" ", OtherModSource());
                    case "detach":
                        Radio.Detach(OtherModSource());
                        return "Radio.Detach:" + Filter(" ", OtherModSource());
                    case "registry":
                    case "flare":
                    case "mimic": return Mod(w[0], rest);
                    case "show": return Show();
                    case "quit":
                        // Shutdown clears IsListening, so a named message still waiting in the
                        // network queue is dropped rather than handed to the plug-in.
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
                // Only the errors that bad input raises here are caught: FormatException for a
                // non-number, IndexOutOfRangeException for a missing word, and ArgumentException
                // for an unknown or empty weather name.
                return "Can't read that line: " + e.Message;
            }
        }

        /// <summary>
        /// Matches member names case-insensitively, so 'stormy' gives Stormy; a number such as '2'
        /// is accepted too, and an unknown name throws ArgumentException.
        /// </summary>
        private static LevelWeatherType Weather(string name) => (LevelWeatherType)Enum.Parse(typeof(LevelWeatherType), name, true);

        private string Route(int id, LevelWeatherType weather, string name)
        {
            // A fresh level replaces the current one, so weather set earlier by the weather action
            // is not carried over.
            _round.currentLevel = new SelectableLevel { levelID = id, PlanetName = name, currentWeather = weather };
            return "Routed to " + name + " (" + weather + ").";
        }

        private string Land(int seed)
        {
            // The seed and inShipPhase are set before the generation call and shipHasLanded after
            // it. A hook on FinishGeneratingNewLevelClientRpc therefore sees the new seed with the
            // ship not yet landed, and a hook on OnShipLandedMiscEvents sees it landed.
            _round.randomMapSeed = seed;
            _round.inShipPhase = false;
            _roundManager.FinishGeneratingNewLevelClientRpc();
            _round.shipHasLanded = true;
            _round.OnShipLandedMiscEvents();
            return "Landed on " + _round.currentLevel.PlanetName + " (map seed " + seed + ").";
        }

        private string Leave()
        {
            // Hooks see the flags change step by step: ShipLeave sets shipIsLeaving, ShipHasLeft
            // clears shipHasLanded, and SetShipReadyToLand sets inShipPhase and clears
            // shipIsLeaving.
            _round.ShipLeave();
            _round.ShipHasLeft();
            _round.SetShipReadyToLand();
            return "The ship left; back in orbit.";
        }

        private string Walkie(string where)
        {
            if (where != "held" && where != "pocket" && where != "floor") return "walkie held|pocket|floor";
            // The name uses the count before this walkie is added, so the first one is
            // WalkieTalkie0; each walkie adds itself to allWalkieTalkies in Awake.
            var w = Add<WalkieTalkie>("WalkieTalkie" + WalkieTalkie.allWalkieTalkies.Count);
            w.thisAudio = w.gameObject.AddComponent<AudioSource>();
            w.target = Child(w.transform, "Target").AddComponent<AudioSource>();
            w.wallAudio = Child(w.transform, "WallAudio").AddComponent<AudioSource>();
            w.startTransmissionSFX = new[] { Clip("walkie_on") };
            w.stopTransmissionSFX = new[] { Clip("walkie_off") };
            w.insertedBattery = new Battery(false, 1f);
            w.isBeingUsed = true;
            // A floor walkie has no parent and no holder. A pocketed one belongs to the player but
            // leaves holdingWalkieTalkie and currentlyHeldObjectServer unchanged.
            if (where != "floor")
            {
                w.transform.SetParent(_local.transform);
                w.playerHeldBy = _local;
                w.isPocketed = where == "pocket";
            }
            if (where == "held")
            {
                _local.holdingWalkieTalkie = true;
                _local.currentlyHeldObjectServer = w;
            }
            return "A switched-on walkie is " + (where == "floor" ? "on the floor" : where == "held" ? "in your hands" : "in your pocket") + ".";
        }

        private static GameObject Child(Transform parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent);
            return go;
        }

        /// <summary>
        /// The first player that is not the local one: Player1 on the host, Player0 on a client.
        /// </summary>
        private PlayerControllerB Other => _round.allPlayerScripts.First(p => p != _local);

        private string Talk(bool on)
        {
            // Both flags are set before UpdatePlayerVoiceEffects, which reads
            // speakingToWalkieTalkie to switch this player's high-pass filter.
            Other.speakingToWalkieTalkie = on;
            Other.holdingWalkieTalkie = on;
            _round.UpdatePlayerVoiceEffects();
            return Other.name + (on ? " speaks into a walkie." : " stops talking.");
        }

        private string Flashlight()
        {
            var f = Add<FlashlightItem>("Flashlight" + UnityEngine.Object.FindObjectsOfType<FlashlightItem>().Length);
            f.isBeingUsed = true;
            f.playerHeldBy = _local;
            return "A flashlight is switched on.";
        }

        private static string Accessible(string code, bool door)
        {
            var t = Add<TerminalAccessibleObject>(door ? "BigDoor" : "Landmine");
            t.objectCode = code;
            t.isBigDoor = door;
            return (door ? "A big door" : "A mine") + " with code " + code + " appears.";
        }

        private static string Describe(TerminalAccessibleObject t) =>
            t.isBigDoor ? "door " + t.objectCode + (t.isDoorOpen ? " open" : " closed") : "mine " + t.objectCode + (t.isPoweredOn ? " armed" : " disarmed");

        private string Code(string code)
        {
            // Matching objects and their summed terminal calls are taken before the call. If the
            // sum has not grown afterwards, no object was reached. For example, two mines with
            // code a1 at 0 calls that reach a sum of 2 got through.
            var hits = UnityEngine.Object.FindObjectsOfType<TerminalAccessibleObject>().Where(t => t.objectCode == code).ToArray();
            int calls = hits.Sum(t => t.callsFromTerminal);
            _terminal.CallFunctionInAccessibleTerminalObject(code);
            _terminalResult = hits.Length == 0 ? "code '" + code + "': no such object"
                : "code " + code + (hits.Sum(t => t.callsFromTerminal) == calls ? " didn't get through: " : " got through: ")
                  + string.Join(", ", hits.Select(Describe));
            return "Terminal: " + _terminalResult;
        }

        private string Translate(string text)
        {
            // Cleared first so that, if no text gets set, TranslatorText falls back to the lost
            // message.
            _hud.signalTranslatorText = null;
            // The text is read straight after StartCoroutine, so this relies on the coroutine
            // running to its first yield at once, as Unity's StartCoroutine does.
            _hud.StartCoroutine(_hud.DisplaySignalTranslatorMessage(text, _messages++, _translator));
            return "Signal translator: " + TranslatorText;
        }

        private string TranslatorText => _hud.signalTranslatorText ?? "(lost: only static)";

        /// <summary>A tone block through each voice and walkie source, as the audio thread would.</summary>
        private string Listen()
        {
            // Every player's voice source, then each walkie's target source, which is labelled
            // relay.
            var sources = _round.allPlayerScripts.Select(p => (p.name + " voice", p.currentVoiceChatAudioSource))
                .Concat(WalkieTalkie.allWalkieTalkies.Select(w => (w.name + " relay", w.target)));
            var sb = new StringBuilder();
            foreach (var (label, src) in sources)
            {
                // Interleaved stereo: i / 2 gives both channels of a frame the same sample. That
                // makes 1024 frames of a 440 Hz tone at amplitude 0.3, an input level of about 0.3
                // / √2 ≈ 0.21.
                var block = new float[2048];
                for (int i = 0; i < block.Length; i++) block[i] = 0.3f * (float)Math.Sin(2 * Math.PI * 440 * (i / 2) / 48000.0);
                // The filters run on a copy, so the original block stays for SequenceEqual to
                // compare against.
                float[] heard = (float[])block.Clone();
                src.RunFilters(heard, 2);
                sb.Append(label).Append(": level in ").Append(Rms(block).ToString("0.0000")).Append(", out ")
                  .Append(Rms(heard).ToString("0.0000")).Append(heard.SequenceEqual(block) ? ", unchanged" : ", changed")
                  .AppendLine(Filter(", ", src));
            }
            return sb.ToString().TrimEnd();
        }

        private static float Rms(float[] block) => (float)Math.Sqrt(block.Sum(v => (double)v * v) / block.Length);

        private static string Filter(string sep, AudioSource src)
        {
            // There are three answers after sep: no filter when there is no source or no
            // InterferenceFilter on it, filter on, or filter off.
            var f = src != null ? src.GetComponent<InterferenceFilter>() : null;
            return sep + (f == null ? "no filter" : f.enabled ? "filter on" : "filter off");
        }

        /// <summary>
        /// A walkie counts as held only when the local player holds it and it is not pocketed.
        /// </summary>
        private WalkieTalkie Held => WalkieTalkie.allWalkieTalkies.FirstOrDefault(w => w.playerHeldBy == _local && !w.isPocketed);

        private AudioSource _otherMod;

        /// <summary>Another mod's own radio source, on the walkie in the local player's hands.</summary>
        private AudioSource OtherModSource()
        {
            // Created once, on the walkie held at the first call, and reused after that even if
            // another walkie is held later. While none has been made and no walkie is held, the
            // result is null.
            if (_otherMod == null && Held != null)
            {
                _otherMod = Child(Held.transform, "OtherModRadio").AddComponent<AudioSource>();
                _otherMod.Play();
            }
            return _otherMod;
        }

        private string Mod(string which, string arg)
        {
            // Each mod action needs the mods loaded at start; mod classes are reached by type name
            // and method name through Mods.Call.
            if (!Mods.Loaded) return "No such mod installed (start with --mods).";
            switch (which)
            {
                case "registry":
                    Mods.Call("WeatherRegistry.WeatherManager", "Report", arg);
                    return "WeatherRegistry reports the weather as " + arg + ".";
                case "flare":
                    Mods.Call("VoxxWeatherPlugin.Weathers.SolarFlareWeather", "Set", arg == "on");
                    return "Solar flare " + (arg == "on" ? "on." : "off.");
                default:
                    if (arg != "on")
                    {
                        Mods.Call("MimicPlus.RadioPlayer", "Stop");
                        return "The Mimic+ line stops.";
                    }
                    if (Held == null) return "Mimic+ plays on a walkie: take one in your hands first.";
                    Mods.Call("MimicPlus.RadioPlayer", "Play", Held);
                    return "A Mimic+ line plays on your walkie.";
            }
        }

        private string Show()
        {
            var sb = new StringBuilder();
            // Falls back from ShortLine to OrbitLine, then to a fixed text when both are null.
            sb.Append("Day Info: ").AppendLine(InterferenceState.ShortLine ?? InterferenceState.OrbitLine ?? "(no radio line)");
            var map = _round.mapScreen;
            sb.Append("Map: camera ").Append(map.cam.enabled ? "on" : "off").Append(", lost-signal overlay ")
              .Append(map.LostSignalUI.activeSelf ? "shown" : "hidden").Append(", static drawn ")
              .Append(map.cam.targetTexture.draws).AppendLine(" times");
            foreach (var w in WalkieTalkie.allWalkieTalkies)
            {
                // Inactive children are included, so the static source is found even when its
                // object is switched off.
                var sources = w.GetComponentsInChildren<AudioSource>(true);
                bool hiss = sources.Any(a => a.name == "SignalInterference_static" && a.isPlaying);
                sb.Append(w.name).Append(w.playerHeldBy == null ? " (floor)" : w.isPocketed ? " (pocket)" : " (held)")
                  .Append(": static ").Append(hiss ? "playing" : "quiet").Append(", clicks ").Append(w.thisAudio.oneShots)
                  .Append(",").Append(Filter(" relay ", w.target))
                  .Append(", muted lines ").AppendLine(sources.Count(a => a.mute).ToString());
            }
            // Sources are matched by object name and the distortion component by type name, so
            // this code names no type from another mod.
            foreach (var line in UnityEngine.Object.FindObjectsOfType<AudioSource>().Where(a => a.name == "mp_radio_3d"))
            {
                var distortion = line.GetComponents<MonoBehaviour>().FirstOrDefault(b => b.GetType().Name == "WalkieDistortionFilter");
                sb.Append("Mimic+ line: ").Append(line.isPlaying ? "playing" : "stopped").Append(",").Append(Filter(" interference ", line))
                  .Append(", LethalElements distortion ").Append(distortion == null ? "none" : distortion.enabled ? "on" : "off")
                  .AppendLine(line.mute ? ", muted" : "");
            }
            var receiver = UnityEngine.Object.FindObjectsOfType<AudioSource>().FirstOrDefault(a => a.name == "SignalInterference_radio2d");
            if (receiver != null) sb.Append("Your walkie's receiver (2D): ").AppendLine(receiver.isPlaying ? "static playing" : "quiet");
            foreach (var f in UnityEngine.Object.FindObjectsOfType<FlashlightItem>())
                sb.Append(f.name).Append(": ").AppendLine(f.flashlightInterferenceLevel > 0 ? "flickering" : "steady");
            // _messages == 0 means nothing was sent, which Show tells apart from a message that
            // was lost.
            sb.Append("Signal translator: ").AppendLine(_messages == 0 ? "(no message yet)" : TranslatorText);
            sb.Append("Terminal: ").AppendLine(_terminalResult);
            sb.Append("Radio: Active=").Append(Radio.Active).Append(", Severity=").Append(Radio.Severity)
              .Append(", Serial=").Append(Radio.Serial).Append(", HeldWalkiesOnly=").Append(Radio.HeldWalkiesOnly);
            return sb.ToString();
        }
    }
}

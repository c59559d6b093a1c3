// Stand-in for the game's own classes that the plug-in reads and hooks: only the members it uses,
// with the plainest behaviour its hooks expect. Every method the plug-in patches with Harmony is a
// real method marked NoInlining, so the patch always takes.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Audio;

public enum LevelWeatherType
{
    None = -1,
    DustClouds = 0,
    Rainy = 1,
    Stormy = 2,
    Foggy = 3,
    Flooded = 4,
    Eclipsed = 5,
}

public class SelectableLevel
{
    public int levelID;
    public string PlanetName = "";
    public string sceneName = "";
    public LevelWeatherType currentWeather = LevelWeatherType.None;
}

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance { get; private set; }

    public SelectableLevel currentLevel;
    public bool inShipPhase = true;
    public bool shipHasLanded;
    public bool shipIsLeaving;
    public int randomMapSeed;
    public PlayerControllerB[] allPlayerScripts;
    public ManualCameraRenderer mapScreen;

    private void Awake() { Instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnShipLandedMiscEvents() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipLeave() { shipIsLeaving = true; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipHasLeft() { shipHasLanded = false; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetShipReadyToLand()
    {
        inShipPhase = true;
        shipIsLeaving = false;
    }

    /// <summary>A player's voice goes through its high-pass filter while it speaks into a walkie.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlayerVoiceEffects()
    {
        foreach (PlayerControllerB p in allPlayerScripts)
        {
            AudioHighPassFilter hp = p.currentVoiceChatAudioSource != null ? p.currentVoiceChatAudioSource.GetComponent<AudioHighPassFilter>() : null;
            if (hp != null) hp.enabled = p.speakingToWalkieTalkie && !p.isPlayerDead;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshPlayerVoicePlaybackObjects() { }
}

public class RoundManager : MonoBehaviour
{
    public static RoundManager Instance { get; private set; }

    private void Awake() { Instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FinishGeneratingNewLevelClientRpc() { }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public PlayerControllerB localPlayerController;

    private void Awake() { Instance = this; }
}

public class SoundManager : MonoBehaviour
{
    public static SoundManager Instance { get; private set; }
    public AudioMixerGroup[] playerVoiceMixers;

    private void Awake() { Instance = this; }
}

public class PlayerVoiceIngameSettings : MonoBehaviour
{
    public AudioSource voiceAudio;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDisable() { }
}

public class Battery
{
    public bool empty;
    public float charge;

    public Battery(bool isEmpty, float newCharge)
    {
        empty = isEmpty;
        charge = newCharge;
    }
}

public class GrabbableObject : MonoBehaviour
{
    public bool isBeingUsed;
    public bool isPocketed;
    public PlayerControllerB playerHeldBy;
    public Battery insertedBattery;
}

public class WalkieTalkie : GrabbableObject
{
    public static List<WalkieTalkie> allWalkieTalkies = new List<WalkieTalkie>();

    public AudioSource thisAudio;
    public AudioSource target;
    public AudioSource wallAudio;
    public AudioClip[] startTransmissionSFX;
    public AudioClip[] stopTransmissionSFX;

    private void Awake() { allWalkieTalkies.Add(this); }
    private void OnDestroy() { allWalkieTalkies.Remove(this); }
}

public class FlashlightItem : GrabbableObject
{
    public int flashlightInterferenceLevel;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }
}

/// <summary>The ship's map screen: its camera draws into a render texture unless the conditions fail.</summary>
public class ManualCameraRenderer : MonoBehaviour
{
    public Camera cam;
    public GameObject LostSignalUI;
    private bool playerIsInCaves;
    private bool isScreenOn = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool MeetsCameraEnabledConditions()
    {
        if (LostSignalUI != null) LostSignalUI.SetActive(playerIsInCaves);
        return isScreenOn && !playerIsInCaves;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (cam != null) cam.enabled = MeetsCameraEnabledConditions();
    }
}

public class StormyWeather : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LightningStrike() { }
}

/// <summary>A big door or a hazard (turret, mine) with a code the terminal can send.</summary>
public class TerminalAccessibleObject : MonoBehaviour
{
    public string objectCode;
    public bool isBigDoor;
    public bool isDoorOpen;
    public bool isPoweredOn = true;
    public int callsFromTerminal;

    public void CallFunctionFromTerminal()
    {
        callsFromTerminal++;
        if (isBigDoor) isDoorOpen = true;
        else isPoweredOn = false;
    }
}

public class Terminal : MonoBehaviour
{
    public AudioSource terminalAudio;
    private bool broadcastedCodeThisFrame;

    private void Update() { broadcastedCodeThisFrame = false; }

    /// <summary>The code typed reaches every object that carries it: doors open, hazards switch off.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CallFunctionInAccessibleTerminalObject(string word)
    {
        foreach (TerminalAccessibleObject t in FindObjectsOfType<TerminalAccessibleObject>())
        {
            if (t.objectCode == word) t.CallFunctionFromTerminal();
        }
        broadcastedCodeThisFrame = true;
    }
}

public class SignalTranslator : MonoBehaviour
{
    public AudioClip startTransmissionSFX;
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance { get; private set; }
    public AudioSource UIAudio;
    public string signalTranslatorText;

    private void Awake() { Instance = this; }

    /// <summary>The translator's start sound, then its text on screen for a while.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator DisplaySignalTranslatorMessage(string signalMessage, int seed, SignalTranslator signalTranslator)
    {
        if (signalTranslator != null && signalTranslator.startTransmissionSFX != null)
            UIAudio.PlayOneShot(signalTranslator.startTransmissionSFX, 1f);
        signalTranslatorText = signalMessage;
        yield return new WaitForSeconds(0.5f + signalMessage.Length * 0.1f);
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public ulong playerClientId;
        public bool isPlayerControlled;
        public bool isPlayerDead;
        public bool speakingToWalkieTalkie;
        public bool holdingWalkieTalkie;
        public AudioSource currentVoiceChatAudioSource;
        public PlayerControllerB spectatedPlayerScript;
        public GrabbableObject currentlyHeldObjectServer;
    }
}

// Stand-in for the game: the run, the players, their chat, voice chat and text-to-speech, the
// valuables, grabbing, the voice's volume logic and item batteries. Only what the plug-in and the
// example use; it prints what the game would show.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Voice;
using UnityEngine;

public static class SemiFunc
{
    public static bool IsMasterClientOrSingleplayer() => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;
    public static bool RunIsLevel() => RunManager.instance?.levelCurrent?.isLevel == true;
    public static PlayerAvatar? PlayerAvatarLocal() =>
        UnityEngine.Object.FindObjectsByType<PlayerAvatar>(FindObjectsSortMode.None).FirstOrDefault(a => a.isLocal);
}

public class Level : UnityEngine.Object
{
    public bool isLevel; // false for the lobby and the shop
}

public class RunManager : MonoBehaviour
{
    public static RunManager? instance;
    public int levelsCompleted;
    public Level? levelCurrent;
    private void Awake() => instance = this;
}

public class PlayerAvatar : MonoBehaviour
{
    public bool isLocal;
    public string playerName = "";
    public PhotonView photonView = null!;
    public PlayerVoiceChat voiceChat = null!;

    /// <summary>What the chat box does with a line the player sends: every player's game gets it.</summary>
    public void ChatMessageSend(string message) => ChatMessageSendRPC(message);

    /// <summary>Shows the line, and the player's character says it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChatMessageSendRPC(string message)
    {
        Console.WriteLine($"[chat] {playerName}: {message}");
        voiceChat.ttsVoice.TTSSpeakNow(message, false);
    }
}

public class PlayerVoiceChat : MonoBehaviour
{
    public PhotonView photonView = null!;
    public LocalVoice? localVoice;
    public TTSVoice ttsVoice = null!;
    public AudioSource ttsAudioSource = null!;
    private short[] playing = [];
    private int position;
    private float micTime;

    /// <summary>The game's message once its voice is made.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PhotonVoiceCreated() { }

    /// <summary>The microphone hears a clip: a voice for its rate and channels, then the clip in 20 ms frames.</summary>
    public void Hear(short[] samples, int rate, int channels)
    {
        if (localVoice == null || localVoice.Info.SamplingRate != rate || localVoice.Info.Channels != channels)
        {
            localVoice = new LocalVoiceFramed<short> { Info = new VoiceInfo { SamplingRate = rate, Channels = channels } };
            micTime = Time.unscaledTime;
            PhotonVoiceCreated();
        }
        playing = samples;
        position = 0;
    }

    /// <summary>Pushes the frames that the time since the last frame holds; silence when nothing plays.</summary>
    private void Update()
    {
        if (localVoice is not LocalVoiceFramed<short> voice)
            return;
        var size = voice.Info.SamplingRate / 50 * voice.Info.Channels;
        for (; micTime + 0.02f <= Time.unscaledTime; micTime += 0.02f)
        {
            var frame = new short[size];
            var n = Math.Clamp(playing.Length - position, 0, size);
            Array.Copy(playing, position, frame, 0, n);
            position += n;
            voice.PushData(frame);
        }
    }
}

public class TTSVoice : MonoBehaviour
{
    public AudioSource audioSource = null!;
    public float speed = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TTSSpeakNow(string text, bool crouch) => StartSpeakingWithHighlight(text, crouch, text);

    public void StartSpeakingWithHighlight(string text, bool crouch, string highlight)
    {
        Console.WriteLine($"[tts] {name} says \"{text}\" at speed {speed:0.##}, volume {audioSource.volume:0.##}");
        audioSource.Play(0.3f + 0.08f * text.Length / speed);
    }
}

/// <summary>Sets the voice's volume every frame, as the game does.</summary>
public class AudioLowPassLogic : MonoBehaviour
{
    public AudioSource AudioSource = null!;
    public float Volume = 1f;
    private void Update() => LowPassValuesApply();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LowPassValuesApply() => AudioSource.volume = Volume;
}

public class ValuableObject : MonoBehaviour { }

public class PhysGrabber : MonoBehaviour
{
    public PlayerAvatar playerAvatar = null!;
}

public class PhysGrabObject : MonoBehaviour
{
    public List<PhysGrabber> playerGrabbing = [];

    /// <summary>A player grabs this object; the first argument is the grabber's view id.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabPlayerAddRPC(int photonViewID)
    {
        if (PhotonView.Find(photonViewID)?.GetComponent<PhysGrabber>() is not { } grabber)
            return;
        playerGrabbing.Add(grabber);
        Console.WriteLine($"[game] {grabber.playerAvatar.playerName} grabs {name}");
    }

    public void GrabPlayerRemoveRPC(int photonViewID)
    {
        if (playerGrabbing.RemoveAll(g => g.GetComponent<PhotonView>()?.ViewID == photonViewID) > 0)
            Console.WriteLine($"[game] {name} is dropped");
    }
}

/// <summary>An item's battery: its life in percent, shown as bars.</summary>
public class ItemBattery : MonoBehaviour
{
    public float batteryLife = 100f;
    public int batteryBars = 6;
    public int BarsLeft => (int)Math.Round(batteryLife * batteryBars / 100f);
    public void RemoveFullBar(int bars) => batteryLife = Math.Max(0f, batteryLife - 100f * bars / batteryBars);
}

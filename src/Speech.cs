using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using HarmonyLib;
using Photon.Voice;
using Vosk;

namespace Magic;

/// <summary>Recognises a player's own voice on their own machine, and hands whatever they said to the
/// existing chat path - a spoken word is indistinguishable from a typed one after that.</summary>
internal static class Speech
{
    /// <summary>
    /// Filled from audio threads and drained on the main thread, so it must be a concurrent queue.
    /// </summary>
    public static readonly ConcurrentQueue<string> Heard = new();
    public static Model? SpeechModel;
    public static volatile bool Listening;

    /// <summary>The speech library's native parts are loaded by their bare names, which fails wherever
    /// they aren't already in the game folder; loading them from the plugin's folder first avoids that.</summary>
    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr LoadLibraryW(string path);

    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetDllDirectoryW(string path);

    /// <summary>
    /// Loads on a background thread so loading the model does not stall the game. SpeechModel stays
    /// null until loading succeeds, and every consumer checks for that.
    /// </summary>
    public static void Load(string dir) => new Thread(() =>
    {
        try
        {
            SetDllDirectoryW(dir);
            // Dependencies come before libvosk, so each one is already loaded when the next needs
            // it. A file that is absent is skipped and left to the normal search; a file that is
            // present but fails to load aborts loading.
            foreach (var name in new[] { "libwinpthread-1.dll", "libgcc_s_seh-1.dll", "libstdc++-6.dll", "libvosk.dll" })
            {
                var path = Path.Combine(dir, name);
                if (File.Exists(path) && LoadLibraryW(path) == IntPtr.Zero)
                    throw new Exception($"could not load {name} (Windows error {Marshal.GetLastWin32Error()})");
            }
            Vosk.Vosk.SetLogLevel(-1);
            SpeechModel = new Model(Path.Combine(dir, "model"));
            Plugin.Log.LogInfo("speech ready");
        }
        catch (Exception e) { Plugin.Log.LogError("speech failed to load: " + e); }
    })
    { IsBackground = true, Name = "Ember Words speech load" }.Start();

    private static readonly FieldInfo? LocalVoiceField = AccessTools.Field(typeof(PlayerVoiceChat), "localVoice");

    /// <summary>Only the local player's own voice is tapped; it is polled for until it appears.</summary>
    private static float nextCheck;
    private static readonly FieldInfo? ViewField = AccessTools.Field(typeof(PlayerVoiceChat), "photonView");
    private static PlayerVoiceChat? localChat;

    public static void Tick()
    {
        if (SpeechModel == null || UnityEngine.Time.unscaledTime < nextCheck)
            return;
        // Checked every second: a player who joins mid-game may have no voice to read yet.
        nextCheck = UnityEngine.Time.unscaledTime + 1f;
        try
        {
            // A found chat is kept and never searched for again.
            if (localChat == null)
            {
                foreach (var chat in UnityEngine.Object.FindObjectsByType<PlayerVoiceChat>(
                             UnityEngine.FindObjectsSortMode.None))
                {
                    if (ViewField?.GetValue(chat) is Photon.Pun.PhotonView v && v.IsMine)
                    {
                        localChat = chat;
                        break;
                    }
                }
            }
            if (localChat != null && LocalVoiceField?.GetValue(localChat) is LocalVoice voice)
                VoiceHook.Tap(voice);
        }
        catch (Exception e) { Plugin.Log.LogError("voice check failed: " + e); nextCheck = UnityEngine.Time.unscaledTime + 30f; }
    }

    internal static LocalVoice? VoiceOf(PlayerVoiceChat chat) => LocalVoiceField?.GetValue(chat) as LocalVoice;
}

/// <summary>Fires the moment a player's voice chat is created - whenever that happens, including late.</summary>
[HarmonyPatch(typeof(PlayerVoiceChat), nameof(PlayerVoiceChat.PhotonVoiceCreated))]
internal static class VoiceHook
{
    private static void Postfix(PlayerVoiceChat __instance)
    {
        if (Speech.VoiceOf(__instance) is { } voice)
            Tap(voice);
    }

    private static LocalVoice? tapped;

    internal static void Tap(LocalVoice voice)
    {
        // The same voice is tapped only once. Tap is reached from both the hook and the poll, and
        // a second processor would push every buffer twice.
        if (ReferenceEquals(voice, tapped) || Speech.SpeechModel == null || !Plugin.VoiceEnabled.Value)
            return;
        try
        {
            // At least one channel is assumed, so a reported zero does not break the listener.
            var listener = Listener.Create(voice.Info.SamplingRate, Math.Max(1, voice.Info.Channels));
            switch (voice)
            {
                case LocalVoiceFramed<float> f:
                    f.AddPostProcessor(new FloatTap(listener));
                    break;
                case LocalVoiceFramed<short> s:
                    s.AddPostProcessor(new ShortTap(listener));
                    break;
                default:
                    Plugin.Log.LogError($"unknown voice audio type {voice.GetType().Name}");
                    return;
            }
            // Recorded only after a processor is attached. An unknown type or an exception leaves
            // it untapped, and it is tried again on the next poll.
            tapped = voice;
            Plugin.Log.LogInfo($"voice chat connected ({voice.Info.SamplingRate} Hz)");
        }
        catch (Exception e) { Plugin.Log.LogError("voice connect failed: " + e); }
    }
}

/// <summary>Audio leaving this player's microphone. Returns the buffer untouched, so the voice chat
/// sends exactly what it would have without us.</summary>
internal sealed class FloatTap(Listener l) : IProcessor<float>
{
    public float[] Process(float[] buf)
    {
        // The voice chat is never blocked: audio reaches the listener only while a wand is held,
        // and the buffer always passes through.
        if (Speech.Listening)
            l.Push(buf);
        return buf;
    }
    public void Dispose() { }
}

internal sealed class ShortTap(Listener l) : IProcessor<short>
{
    public short[] Process(short[] buf)
    {
        if (Speech.Listening)
            l.Push(buf);
        return buf;
    }
    public void Dispose() { }
}

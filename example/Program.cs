// The host's part, and no more: what BepInEx's chain loader and the game do, so that the plug-in runs.
// It builds a small scene, creates the plug-in as BepInEx does, runs frames, and takes commands.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using HatterWeaponsPack;
using Photon.Pun;
using UnityEngine;

public sealed class Host : IDisposable
{
    public readonly PlayerAvatar Player;
    public readonly EmberWand Wand;
    public readonly Magic.Plugin Plugin;
    private readonly RunManager run;

    public Host(string configDir)
    {
        // The stub's BaseUnityPlugin constructor combines ConfigPath with the plug-in's GUID to
        // find its .cfg file, so this path must be set before the plug-in component is created
        // below.
        Paths.ConfigPath = configDir;
        // A fresh client starts with no EventReceived handlers, so events reach only handlers
        // added after this point.
        PhotonNetwork.NetworkingClient = new();
        // BepInEx's chain loader: a GameObject that holds the plug-in.
        Plugin = new GameObject("BepInEx_Manager").AddComponent<Magic.Plugin>();

        run = new GameObject("Run Manager").AddComponent<RunManager>();
        run.levelCurrent = new Level { name = "Level 1", isLevel = true };
        var player = new GameObject("Player");
        var view = player.AddComponent<PhotonView>();
        // GrabPlayerAddRPC looks this id up with PhotonView.Find and takes the PhysGrabber from
        // the same GameObject, so the view, the grabber and the avatar must share one object; the
        // items use ids 2 to 7, so no id repeats.
        view.ViewID = 1;
        Player = player.AddComponent<PlayerAvatar>();
        Player.isLocal = true;
        Player.playerName = "You";
        Player.photonView = view;
        player.AddComponent<PhysGrabber>().playerAvatar = Player;
        // One AudioSource serves both the volume logic and the text-to-speech voice, so the volume
        // that AudioLowPassLogic sets each frame is the one the TTS line prints.
        var source = player.AddComponent<AudioSource>();
        player.AddComponent<AudioLowPassLogic>().AudioSource = source;
        Player.voiceChat = player.AddComponent<PlayerVoiceChat>();
        Player.voiceChat.photonView = view;
        Player.voiceChat.ttsAudioSource = source;
        Player.voiceChat.ttsVoice = player.AddComponent<TTSVoice>();
        Player.voiceChat.ttsVoice.audioSource = source;

        var wand = Item("Ember Wand", 2);
        // The battery is added before the wand because EmberWand.Start fetches it with
        // GetComponent and sets its bar count.
        wand.AddComponent<ItemBattery>();
        Wand = wand.AddComponent<EmberWand>();
        var id = 3;
        foreach (var name in new[] { "Crystal Ball", "Yellow Scroll", "Gold Watch", "Small Vase", "Old Clock" })
            Item(name, id++).AddComponent<ValuableObject>();
        // The player starts out holding the wand, because ChatHook casts only for a player that
        // R.HeldBy finds gripping a wand.
        Command("/grab Ember Wand");
    }

    private static GameObject Item(string name, int viewId)
    {
        var item = new GameObject(name);
        item.AddComponent<PhotonView>().ViewID = viewId;
        item.AddComponent<PhysGrabObject>();
        return item;
    }

    /// <summary>A plain line is typed into chat; a / command acts for the player or the game.</summary>
    public void Command(string line)
    {
        // The line is split at its first space. "/grab Ember Wand" gives the verb "/grab" and the
        // argument "Ember Wand". A line with no space, or one that starts with a space (i is 0),
        // stays whole with an empty argument, so it falls through to chat.
        var (verb, arg) = line.IndexOf(' ') is var i and > 0 ? (line[..i], line[(i + 1)..].Trim()) : (line, "");
        switch (verb)
        {
            case "/trigger": Wand.TriggerPull(); break;
            case "/grab": Find(arg)?.GrabPlayerAddRPC(Player.photonView.ViewID); break;
            case "/drop":
                foreach (var item in UnityEngine.Object.FindObjectsByType<PhysGrabObject>(FindObjectsSortMode.None))
                    item.GrabPlayerRemoveRPC(Player.photonView.ViewID);
                break;
            case "/say": Say(arg); break;
            case "/wait": Frames(float.Parse(arg, System.Globalization.CultureInfo.InvariantCulture)); break;
            case "/level": run.levelsCompleted++; run.levelCurrent = new Level { name = $"Level {run.levelsCompleted + 1}", isLevel = true }; break;
            case "/run": run.levelsCompleted = 0; run.levelCurrent = new Level { name = "Level 1", isLevel = true }; break;
            case "/reload": Plugin.Config.Reload(); break;
            default:
                if (line.Trim().Length > 0)
                    Player.ChatMessageSend(line);
                break;
        }
        // After every command, a short run of frames lets the wand's charge, the chat and the
        // voice react before the next line is read.
        Frames(0.05f);
    }

    private static PhysGrabObject? Find(string name) =>
        UnityEngine.Object.FindObjectsByType<PhysGrabObject>(FindObjectsSortMode.None)
            .FirstOrDefault(o => o.name.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Plays a 16-bit WAV file into the local player's microphone.</summary>
    private void Say(string file)
    {
        var wav = File.ReadAllBytes(file);
        int channels = 1, rate = 0;
        // Chunks start at byte 12, after the RIFF header. Each chunk has a 4-byte id and a 4-byte
        // size, and the size is clamped to the bytes that remain.
        for (var at = 12; at + 8 <= wav.Length;)
        {
            var size = Math.Min(BitConverter.ToInt32(wav, at + 4), wav.Length - at - 8);
            if (wav.AsSpan(at, 4).SequenceEqual("fmt "u8))
            {
                // In the fmt chunk, the channel count sits 10 bytes from the chunk start (8 header
                // bytes plus the 2-byte format tag), and the rate sits at 12. A data chunk met
                // before fmt is played with rate 0 and one channel.
                channels = BitConverter.ToInt16(wav, at + 10);
                rate = BitConverter.ToInt32(wav, at + 12);
            }
            else if (wav.AsSpan(at, 4).SequenceEqual("data"u8))
            {
                var samples = new short[size / 2];
                Buffer.BlockCopy(wav, at + 8, samples, 0, samples.Length * 2);
                Player.voiceChat.Hear(samples, rate, channels);
                return;
            }
            // Odd-sized chunks carry a pad byte. A 16-byte fmt chunk at byte 12 puts the next
            // chunk at 36, while a 17-byte one puts it at 38.
            at += 8 + size + (size & 1);
        }
        Console.WriteLine($"[example] no audio in {file}");
    }

    /// <summary>Runs frames, in real time, for this many seconds.</summary>
    public static void Frames(float seconds)
    {
        var end = Time.unscaledTime + seconds;
        // Do-while runs at least one frame, even for zero seconds. The 15 ms sleep keeps
        // unscaledTime moving in real time between frames.
        do
        {
            PlayerLoop.RunFrame();
            Thread.Sleep(15);
        } while (Time.unscaledTime < end);
    }

    /// <summary>The game closes: its objects go, and the plug-in's patches with them.</summary>
    public void Dispose()
    {
        foreach (var o in UnityEngine.Object.FindObjectsByType<Component>(FindObjectsSortMode.None))
            UnityEngine.Object.Destroy(o.gameObject);
        // UnpatchAll with this id removes only the patches that were applied under the plug-in's
        // Harmony id.
        new HarmonyLib.Harmony(Magic.Plugin.Guid).UnpatchAll(Magic.Plugin.Guid);
    }

    public static void Main(string[] args)
    {
        using var host = new Host(args.Length > 0 ? args[0] : "config");
        var lines = new BlockingCollection<string>();
        // The reader thread only queues lines, so all game code runs on the main thread. Being a
        // background thread, it does not keep the process alive.
        new Thread(() =>
        {
            while (Console.ReadLine() is { } line)
                lines.Add(line);
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();
        // The loop ends once input has closed and every queued line is taken. While idle it keeps
        // running frames, so charges and voice frames advance; leaving the loop disposes the host.
        while (!lines.IsCompleted)
        {
            if (lines.TryTake(out var line))
                host.Command(line);
            else
                Frames(0.02f);
        }
    }
}

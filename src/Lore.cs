/*
 * Chooses which valuables on the current level carry a spell word, and whispers a word through
 * text-to-speech to whoever grabs one of them first. The hook on the game's grab RPC runs only on
 * the master client or in single player, and it hands the valuable and the grabbing avatar to
 * Lore.OnGrab. OnGrab rebuilds the carrier set when the level changes, removes the grabbed
 * valuable from the set, picks a weighted word and then speaks it locally or sends it as a Photon
 * event to the grabber's client. Whisper lowers the text-to-speech source's volume for the word.
 * WhisperVolumeHook keeps the volume lowered against the game's own volume updates, and
 * Whisper.Tick restores it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Magic;

/// <summary>Words the level whispers: magic items carry them, and the first grab of one whispers it
/// to whoever picked it up.</summary>
internal static class Lore
{
    /// <summary>
    /// Photon event code for a whisper. Send raises it and the handler in Listen filters on it, so
    /// both sides must use the same value.
    /// </summary>
    private const byte WhisperEvent = 177;

    public static ConfigEntry<bool> Enabled = null!;
    public static ConfigEntry<string> MagicItems = null!;
    /// <summary>
    /// Set to 0, only the valuables named in MagicItems carry a word.
    /// </summary>
    public static ConfigEntry<int> RandomCarriers = null!;
    /// <summary>
    /// PickWord leaves out roles whose count has reached this value. Once every rotating role has
    /// reached it, grabbing a carrier still uses it up but whispers nothing.
    /// </summary>
    public static ConfigEntry<int> MaxTimesSaid = null!;
    public static ConfigEntry<float> WhisperVolume = null!;

    public static void Bind(ConfigFile cfg)
    {
        Enabled = cfg.Bind("Lore", "Enabled", true,
            "Valuables whisper this run's spell words when first picked up.");
        MagicItems = cfg.Bind("Lore", "MagicItems",
            "Cube of Knowledge, Crystal Ball, Fortune Card, Locked Book, Yellow Scroll",
            "Valuables that always carry a word, by name, separated by commas.");
        RandomCarriers = cfg.Bind("Lore", "RandomCarriersPerLevel", 3,
            new ConfigDescription("Other valuables per level that also carry a word, picked at random.",
                new AcceptableValueRange<int>(0, 20)));
        MaxTimesSaid = cfg.Bind("Lore", "MaxTimesSaid", 5,
            new ConfigDescription("After a word has been whispered or cast this many times in a run, "
                                + "items stop whispering it.",
                new AcceptableValueRange<int>(1, 20)));
        WhisperVolume = cfg.Bind("Lore", "WhisperVolume", 0.4f,
            new ConfigDescription("How loud a whisper is, compared with normal text-to-speech (each player's own setting).",
                new AcceptableValueRange<float>(0.05f, 1f)));
    }

    /// <summary>
    /// PickWord and NoteCast both add to these counts, so casting a word makes items whisper it
    /// less often.
    /// </summary>
    private static readonly Dictionary<int, int> timesSaid = [];   // role id -> whispers and casts this run
    /// <summary>
    /// Entries are removed as carriers are grabbed, and the whole set is rebuilt only when the
    /// level key changes.
    /// </summary>
    private static readonly HashSet<int> carriers = [];            // valuable instance ids carrying a word
    private static string levelKey = "";

    public static void ResetRun()
    {
        timesSaid.Clear();
        carriers.Clear();
        levelKey = "";
    }

    /// <summary>Casting a word counts against it, like a whisper.</summary>
    public static void NoteCast(Spell spell)
    {
        // Distinct makes a spell that repeats a role count once. Only rotating roles are counted,
        // the same filter that PickWord uses.
        foreach (var id in spell.Roles.Distinct())
        {
            if (SpellBook.RoleById(id)?.Rotates == true)
                timesSaid[id] = Said(id) + 1;
        }
    }

    private static int Said(int id) => timesSaid.TryGetValue(id, out var n) ? n : 0;

    private static readonly System.Random rng = new();

    /// <summary>
    /// Returns early, with no level refresh, when lore is off or when the grabber is unknown.
    /// </summary>
    public static void OnGrab(ValuableObject valuable, PlayerAvatar? who)
    {
        if (!Enabled.Value || valuable == null || who == null)
            return;
        // The refresh comes before the membership check, so the first grab on a new level is
        // tested against that level's carriers.
        RefreshLevel();
        // Remove both tests and uses up the carrier, so a second grab of the same valuable returns
        // here.
        if (!carriers.Remove(valuable.GetInstanceID()))
            return;
        var word = PickWord();
        if (word != null)
            Send(who, word);
    }

    private static string? PickWord()
    {
        // The pool holds rotating roles that are still under the MaxTimesSaid limit.
        var pool = SpellBook.Roles.Where(r => r.Rotates && Said(r.Id) < MaxTimesSaid.Value).ToList();
        if (pool.Count == 0)
            return null;
        // Each role's weight is 1/(1+times said). For roles said 0, 1 and 3 times, the weights are
        // 1, 0.5 and 0.25 and the total is 1.75. A roll of 1.2 passes the first role (leaving 0.2)
        // and lands on the second (0.2 - 0.5 ≤ 0).
        var total = pool.Sum(r => 1.0 / (1 + Said(r.Id)));
        var roll = rng.NextDouble() * total;
        foreach (var r in pool)
        {
            roll -= 1.0 / (1 + Said(r.Id));
            if (roll <= 0)
            {
                // The whisper counts against the word before the word is returned.
                timesSaid[r.Id] = Said(r.Id) + 1;
                return SpellBook.ActiveWord(r);
            }
        }
        // Reached only if floating-point rounding leaves the roll slightly above zero after the
        // loop; the last role in the pool takes it.
        var last = pool[^1];
        timesSaid[last.Id] = Said(last.Id) + 1;
        return SpellBook.ActiveWord(last);
    }

    /// <summary>Works out this level's carriers once: named items, plus a few valuables at random.</summary>
    private static void RefreshLevel()
    {
        var run = RunManager.instance;
        // The key joins the level name with the number of completed levels, so level "X" after 2
        // completed levels gives "X#2". Playing the same level again at a later stage still counts
        // as a new level.
        var key = run == null ? "" : (run.levelCurrent != null ? run.levelCurrent.name : "") + "#" + run.levelsCompleted;
        if (key == levelKey)
            return;
        levelKey = key;
        carriers.Clear();

        // Empty entries, such as the one a trailing comma leaves, are dropped. An empty name would
        // otherwise match every valuable.
        var names = MagicItems.Value.Split(',').Select(Normalize).Where(n => n.Length > 0).ToArray();
        var rest = new List<ValuableObject>();
        foreach (var v in UnityEngine.Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None))
        {
            var name = Normalize(v.gameObject.name);
            // Matching is by substring after normalising, so "Crystal Ball" becomes "crystalball"
            // and matches an object name that contains those letters among others.
            if (names.Any(n => name.Contains(n)))
                carriers.Add(v.GetInstanceID());
            else
                rest.Add(v);
        }
        // Ordering by random keys shuffles the remaining valuables. When fewer than RandomCarriers
        // remain, all of them carry a word.
        foreach (var v in rest.OrderBy(_ => rng.Next()).Take(RandomCarriers.Value))
            carriers.Add(v.GetInstanceID());
    }

    /// <summary>
    /// Lowercases the text and keeps letters only, so "Fortune Card" becomes "fortunecard"; null is
    /// treated as empty text.
    /// </summary>
    private static string Normalize(string s) => new((s ?? "").ToLowerInvariant().Where(char.IsLetter).ToArray());

    /// <summary>A whisper is spoken only on the machine of whoever picked the item up.</summary>
    private static void Send(PlayerAvatar who, string word)
    {
        var view = who.photonView;
        // Speaks on this machine when the grabber has no view, is the local player, or the game is
        // offline.
        if (view == null || view.IsMine || !PhotonNetwork.InRoom)
        {
            Whisper.Speak(word);
            return;
        }
        // A reliable event sent only to the actor who owns the grabber's view.
        PhotonNetwork.RaiseEvent(WhisperEvent, word,
            new RaiseEventOptions { TargetActors = [view.OwnerActorNr] }, SendOptions.SendReliable);
    }

    /// <summary>
    /// Each call adds another handler. Plugin.Update calls this once, behind its listening flag.
    /// </summary>
    public static void Listen() => PhotonNetwork.NetworkingClient.EventReceived += ev =>
    {
        // Events whose payload is not a string are ignored.
        if (ev.Code == WhisperEvent && ev.CustomData is string word)
            Whisper.Speak(word);
    };
}

/// <summary>Speaks a word aloud, if the player has text-to-speech switched on.</summary>
internal static class Whisper
{
    /// <summary>
    /// Non-null while a whisper is playing. Requiet, the volume hook and Tick all check it.
    /// </summary>
    internal static AudioSource? Source;
    /// <summary>
    /// The source's volume before it was lowered; Restore writes it back.
    /// </summary>
    private static float normalVolume;
    private static float started;

    public static void Speak(string word)
    {
        try
        {
            var avatar = SemiFunc.PlayerAvatarLocal();
            // The voice chat, TTS voice and audio source are read through reflection. A missing
            // field leads to the warning below, not to an exception.
            var chat = avatar != null ? VoiceChatField?.GetValue(avatar) as PlayerVoiceChat : null;
            var tts = chat != null ? TtsVoiceField?.GetValue(chat) as TTSVoice : null;
            var source = chat != null ? TtsSourceField?.GetValue(chat) as AudioSource : null;
            if (tts == null || source == null || SpeakNow == null)
            {
                Plugin.Log.LogWarning("whisper: no voice to speak with");
                return;
            }
            // Ends any earlier whisper first. Without this, normalVolume would be read from a
            // volume that was already lowered, and the quiet level would stay after the restore.
            Restore();
            Source = source;
            normalVolume = source.volume;
            // A normal volume of 1 with WhisperVolume 0.4 plays at 0.4.
            source.volume = normalVolume * Lore.WhisperVolume.Value;
            started = Time.unscaledTime;
            SpeakNow.Invoke(tts, [word, false, word]);
        }
        catch (Exception e) { Plugin.Log.LogError("whisper failed: " + e); Restore(); }
    }

    /// <summary>Puts the voice's volume back once the word has been said.</summary>
    public static void Tick()
    {
        if (Source == null)
            return;
        var elapsed = Time.unscaledTime - started;
        // The 0.5 s grace period covers the time before playback starts. The 8 s limit restores
        // the volume even if the source never reports that it stopped.
        if ((elapsed > 0.5f && !Source.isPlaying) || elapsed > 8)
            Restore();
    }

    private static void Restore()
    {
        if (Source != null)
            Source.volume = normalVolume;
        Source = null;
    }

    /// <summary>The game sets the voice's volume again and again; while a whisper is playing, each new
    /// volume is turned down to a whisper.</summary>
    internal static void Requiet(AudioSource? source)
    {
        // Only the source that is currently whispering is affected.
        if (source == null || source != Source)
            return;
        // The game's new value becomes the one that Restore returns to, so the whisper does not
        // undo the game's latest volume change.
        normalVolume = source.volume;
        source.volume = normalVolume * Lore.WhisperVolume.Value;
    }

    /// <summary>
    /// Looked up once; null if a field or method is not found, which Speak checks before it uses
    /// them.
    /// </summary>
    private static readonly System.Reflection.FieldInfo? VoiceChatField =
        HarmonyLib.AccessTools.Field(typeof(PlayerAvatar), "voiceChat");
    private static readonly System.Reflection.FieldInfo? TtsVoiceField =
        HarmonyLib.AccessTools.Field(typeof(PlayerVoiceChat), "ttsVoice");
    private static readonly System.Reflection.FieldInfo? TtsSourceField =
        HarmonyLib.AccessTools.Field(typeof(PlayerVoiceChat), "ttsAudioSource");
    private static readonly System.Reflection.MethodInfo? SpeakNow =
        HarmonyLib.AccessTools.Method(typeof(TTSVoice), "StartSpeakingWithHighlight");
}

/// <summary>The game sets a voice's volume over and over; a whisper stays quiet until the line
/// is over.</summary>
[HarmonyLib.HarmonyPatch(typeof(AudioLowPassLogic), "LowPassValuesApply")]
internal static class WhisperVolumeHook
{
    private static readonly System.Reflection.FieldInfo? SourceField =
        HarmonyLib.AccessTools.Field(typeof(AudioLowPassLogic), "AudioSource");

    /// <summary>
    /// Runs after the game's method has set the volume, so the lowering is applied last.
    /// </summary>
    private static void Postfix(AudioLowPassLogic __instance)
    {
        if (Whisper.Source == null)
            return;
        Whisper.Requiet(SourceField?.GetValue(__instance) as AudioSource);
    }
}

/// <summary>Hooks the game's own grab event, which runs for local and network grabs alike.</summary>
[HarmonyLib.HarmonyPatch(typeof(PhysGrabObject), nameof(PhysGrabObject.GrabPlayerAddRPC))]
internal static class GrabHook
{
    /// <summary>
    /// __0, the first argument of the RPC, is used as a PhotonView id to find the grabber.
    /// </summary>
    private static void Postfix(PhysGrabObject __instance, int __0)
    {
        // Only the master client or single player tracks carriers and counts.
        if (!SemiFunc.IsMasterClientOrSingleplayer())
            return;
        try
        {
            var valuable = __instance.GetComponent<ValuableObject>();
            if (valuable == null)
                return;
            var view = PhotonView.Find(__0);
            var who = view?.GetComponent<PhysGrabber>();
            // The avatar is null when no grabber is found, and OnGrab then returns at once.
            Lore.OnGrab(valuable, who != null ? who.playerAvatar : null);
        }
        catch (Exception e) { Plugin.Log.LogError("whisper failed: " + e); }
    }
}

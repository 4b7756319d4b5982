/*
 * Binds the settings, applies every Harmony patch class in the assembly, rolls the spell words and
 * starts loading the speech model on a background thread. Each frame, Update subscribes the event
 * listeners once, ticks the whisper volume, rolls new words when a new run's first level begins,
 * and finds which wand is in the local player's hands. Phrases that Speech recognises are sent
 * through the chat path only while a wand is held, so speaking and typing cast in the same way.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using HatterWeaponsPack;
using UnityEngine;

namespace Magic;

/// <summary>
/// Casts the Ember Wand's spells by spoken or typed words.
/// </summary>
[BepInPlugin(Guid, "Ember Words", "0.5.0")]
[BepInDependency("HatterWeaponsPack")]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "cam.magic";

    internal static ManualLogSource Log = null!;
    internal static ConfigEntry<bool> TriggerCasts = null!;
    internal static ConfigEntry<float> TtsSpeed = null!;
    internal static ConfigEntry<bool> VoiceEnabled = null!;
    internal static ConfigEntry<float> VoiceNoShapeSeconds = null!;
    internal static ConfigEntry<float> VoiceMinLoudness = null!;
    internal static ConfigEntry<float> VoiceMinSpeechSeconds = null!;
    internal static ConfigEntry<float> VoiceMinConfidence = null!;
    internal static ConfigEntry<bool> LogVoice = null!;

    private static ConfigDescription Range(string text, float min, float max)
        => new(text, new AcceptableValueRange<float>(min, max));

    private void Awake()
    {
        Log = Logger;
        TriggerCasts = Config.Bind("General", "TriggerCasts", false,
            "Let a normal trigger pull cast a plain fireball. Off = words only.");
        TtsSpeed = Config.Bind("General", "TTSSpeed", 1.6f, Range(
            "How fast characters speak spell phrases, in one line (1 = the game's normal speed). "
          + "Each player's own setting.", 0.5f, 3f));
        VoiceEnabled = Config.Bind("Voice", "Enabled", true,
            "Cast by speaking (each player's own setting). Typing in chat always works.");
        VoiceNoShapeSeconds = Config.Bind("Voice", "NoShapeSeconds", 1f, Range(
            "A shape word casts at once. Modifiers heard without one wait this long for a shape, then fizzle.",
            0.2f, 5f));
        VoiceMinLoudness = Config.Bind("Voice", "MinLoudness", 0.02f, Range(
            "How loud audio must be to count as speech (0 to 1). Raise if background noise casts spells.",
            0f, 1f));
        VoiceMinSpeechSeconds = Config.Bind("Voice", "MinSpeechSeconds", 0.15f, Range(
            "How much speech a phrase needs before it can cast.", 0f, 2f));
        VoiceMinConfidence = Config.Bind("Voice", "MinConfidence", 0.65f, Range(
            "After a pause, words the recogniser is less sure of than this are dropped (0 to 1).", 0f, 1f));
        LogVoice = Config.Bind("Voice", "Log", false, "Write every heard phrase and whether it cast to the log. For tuning.");
        SpellBook.Bind(Config);
        Lore.Bind(Config);
        // Runs after every Bind, so only entries that nothing bound are treated as orphans, and
        // before Save, so those entries are not written back.
        RemoveOldEntries();
        Config.Save();
        // Any change or reload of the settings bumps WordsVersion.
        Config.SettingChanged += (_, _) => SpellBook.WordsVersion++;
        Config.ConfigReloaded += (_, _) => SpellBook.WordsVersion++;

        var harmony = new Harmony(Guid);
        // Each patch class is applied separately, so one failing hook is logged and the rest are
        // still applied.
        foreach (var type in typeof(Plugin).Assembly.GetTypes())
        {
            if (type.GetCustomAttributes(typeof(HarmonyPatch), false).Length == 0)
                continue;
            try { harmony.CreateClassProcessor(type).Patch(); }
            catch (Exception e) { Log.LogError($"hook {type.Name} failed: {e.Message}"); }
        }

        R.Check();
        SpellBook.RollWords();
        // The model loads only when voice is enabled at startup. Turning the setting on later has
        // no effect until the next start, because Tap returns while SpeechModel is null.
        if (VoiceEnabled.Value)
            Speech.Load(Path.GetDirectoryName(Info.Location)!);
    }

    /// <summary>Drops settings that this version no longer binds from the config file.</summary>
    private void RemoveOldEntries()
    {
        // Reads a private BepInEx property through reflection; if it is missing, nothing is
        // removed.
        var orphans = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")
            ?.GetValue(Config) as System.Collections.Generic.Dictionary<ConfigDefinition, string>;
        if (orphans == null || orphans.Count == 0)
            return;
        Log.LogInfo($"removed {orphans.Count} old settings from the config");
        orphans.Clear();
    }

    private float nextHandCheck;
    private EmberWand? inHand;
    private bool rolledThisRun;
    private bool listening;

    private void Update()
    {
        // Subscribes in the first Update and never again, so each handler is added only once.
        if (!listening)
        {
            listening = true;
            Lore.Listen();
            Casts.Listen();
        }
        Whisper.Tick();
        if (SemiFunc.IsMasterClientOrSingleplayer() && RunManager.instance != null)
        {
            // A fresh run re-rolls the words once its first level starts.
            if (RunManager.instance.levelsCompleted > 0)
                rolledThisRun = false;
            else if (!rolledThisRun && SemiFunc.RunIsLevel())
            {
                // Set before the roll, so the words roll once per run until levelsCompleted rises
                // above zero again.
                rolledThisRun = true;
                SpellBook.RollWords();
            }
        }

        // Looks for a held wand every 0.1 s, not every frame.
        if (Time.unscaledTime >= nextHandCheck)
        {
            nextHandCheck = Time.unscaledTime + 0.1f;
            inHand = null;
            foreach (var w in Casts.Wands)
            {
                if (w == null || !R.IsInLocalHands(w))
                    continue;
                inHand = w;
                break;
            }
            // Taps pass audio to the recogniser only while this is true, so speech is recognised
            // only while a wand is held.
            Speech.Listening = VoiceEnabled.Value && inHand != null;
        }
        Speech.Tick();
        // The queue is emptied every frame, and phrases that cannot cast now are discarded, not
        // kept for later.
        while (Speech.Heard.TryDequeue(out var phrase))
        {
            if (inHand == null || R.IsCharging(inHand))
                continue;
            if (LogVoice.Value)
                Log.LogInfo($"voice cast: \"{phrase}\"");
            R.SendChat(SemiFunc.PlayerAvatarLocal(), phrase);
        }
    }

    private void OnGUI() => Ui.Draw();
}

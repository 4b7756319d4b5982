using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx.Logging;
using Vosk;

namespace Magic;

// Turns the mic's raw samples into recognised phrases.
//
// This class logs what was heard and, when the player stops talking, decides whether
// it was loud enough to have really been spoken - and so whether to cast.
//
// A Vosk grammar cannot be edited: its word set is fixed when the recognizer is
// built from a JSON string. So each time the set of words changes this builds a
// new recognizer, on its own thread.
internal sealed class Listener
{
    // Bounded rather than unbounded: if recognition falls behind, new blocks are
    // dropped instead of piling up.
    private readonly BlockingCollection<short[]> queue = new(boundedCapacity: 200);

    /// <summary>
    /// Only the most recent listener is kept here, so Create can close the queue of the one it
    /// replaces.
    /// </summary>
    private static Listener? current;

    private readonly int rate;
    private readonly int channels;

    // Words go to Vosk as given - no per-letter work.
    private VoskRecognizer? rec;
    private string[] words = [];
    private string[] shapeWords = [];
    private int wordsVersion = -1;

    // Replaces the listener for a new stream. Any loop still reading the previous
    // stream is ended first.
    public static Listener Create(int rate, int channels)
    {
        // Completing the old queue ends the old Run loop, which checks IsCompleted on each pass,
        // and that loop then disposes its recognizer.
        current?.queue.CompleteAdding();
        current = new Listener(rate, channels);
        return current;
    }

    private Listener(int rate, int channels)
    {
        this.rate = rate;
        this.channels = channels;
        // A background thread does not keep the process alive on exit. Recognition runs here and
        // not on the audio callback, which only copies samples into the queue.
        new Thread(Run) { IsBackground = true, Name = "Ember Words speech" }.Start();
    }

    private void BuildRecognizer()
    {
        // The version is read before the word lists. A change that lands during the read bumps the
        // version again and forces one more rebuild, so a stale grammar is not kept.
        wordsVersion = SpellBook.WordsVersion;
        words = SpellBook.AllWords();
        shapeWords = SpellBook.ShapeWords();

        // The grammar is a JSON array of the words plus "[unk]", which gives Vosk somewhere to put
        // speech outside the vocabulary so it is not forced onto a spell word. Example: ["bolt",
        // "haste", "[unk]"].
        var json = "[\"" + string.Join("\", \"", words) + "\", \"[unk]\"]";
        rec?.Dispose();
        rec = new VoskRecognizer(Speech.SpeechModel, rate, json);
        // Per-word results are turned on so that each word carries the "conf" value ConfidentWords
        // filters on.
        rec.SetWords(true);
    }

    // Called once per block that arrives.
    public void Push(float[] buf)
    {
        // Only the first channel of each frame is kept. Example: a stereo block of 960 floats
        // gives 480 mono samples. A trailing partial frame is dropped.
        var frames = buf.Length / channels;
        var s = new short[frames];
        for (var i = 0; i < frames; i++)
        {
            // Samples are clamped to -1..1 before scaling, so that out-of-range floats saturate at
            // ±32767 rather than wrapping when cast to short.
            s[i] = (short)(Math.Clamp(buf[i * channels], -1f, 1f) * 32767f);
        }
        // TryAdd returns false and drops the block when the queue already holds 200 blocks. Once
        // the queue has been completed it throws instead, and the block is dropped here.
        try { queue.TryAdd(s); } catch (InvalidOperationException) { }
    }

    // Already the right depth, so only the interleaving needs undoing.
    public void Push(short[] buf)
    {
        var frames = buf.Length / channels;
        var s = new short[frames];
        for (var i = 0; i < frames; i++)
        {
            s[i] = buf[i * channels];
        }
        try { queue.TryAdd(s); } catch (InvalidOperationException) { }
    }

    // Pull the words and their confidence out of Vosk's JSON results.
    private static readonly Regex WordEntry = new(@"\{[^}]*\}", RegexOptions.Compiled);
    /// <summary>
    /// The value pattern takes plain and exponent floats. It is parsed with the invariant culture
    /// in ConfidentWords.
    /// </summary>
    private static readonly Regex Conf = new(@"""conf""\s*:\s*([0-9.eE+-]+)", RegexOptions.Compiled);
    private static readonly Regex WordText = new(@"""word""\s*:\s*""([^""]*)""", RegexOptions.Compiled);
    private static readonly Regex Partial = new(@"""partial""\s*:\s*""([^""]*)""", RegexOptions.Compiled);

    // RMS of a block, 0..1.
    private static float Loudness(short[] s)
    {
        double sum = 0;
        for (var i = 0; i < s.Length; i++)
        {
            sum += (double)s[i] * s[i];
        }
        // An empty block counts as silent rather than dividing by zero. The divisor 32768 keeps
        // full scale just under 1.
        return s.Length == 0 ? 0f : (float)(Math.Sqrt(sum / s.Length) / 32768.0);
    }

    private void Run()
    {
        var clock = Stopwatch.StartNew();
        var pending = "";      // heard since the last finished utterance
        var pendingPartial = "";
        var lastSpeech = 0.0;  // when a partial or final last changed
        var spoken = 0.0;      // seconds of the phrase that were loud enough to count as speech

        try
        {
            while (!queue.IsCompleted)
            {
                var now = clock.Elapsed.TotalSeconds;

                if (!Speech.Listening)
                {
                    // Shut off mid-phrase: drop what was heard so far and start fresh.
                    if (pending.Length > 0 || pendingPartial.Length > 0 || spoken > 0)
                    {
                        rec?.Reset();
                        pending = pendingPartial = "";
                        spoken = 0;
                    }
                    // While not listening, queued audio is still drained, with a 100 ms wait, so
                    // that stale sound is not recognised once listening resumes.
                    queue.TryTake(out _, 100);
                    continue;
                }

                // The recognizer is built lazily on this thread and rebuilt whenever
                // SpellBook.WordsVersion moves. Text heard under the old grammar is discarded.
                if (rec == null || wordsVersion != SpellBook.WordsVersion)
                {
                    BuildRecognizer();
                    pending = pendingPartial = "";
                    spoken = 0;
                }

                // With no new audio, a phrase still finishes once it has gone quiet.
                if (queue.TryTake(out var buf, 50))
                {
                    if (Loudness(buf) >= Plugin.VoiceMinLoudness.Value)
                    {
                        // Only loud blocks add to the speech time. Example: at 16000 Hz, a loud
                        // 1600-sample block adds 0.1 s.
                        spoken += (double)buf.Length / rate;
                    }

                    if (rec.AcceptWaveform(buf, buf.Length))
                    {
                        // A final result adds the confident words to what was pending. A phrase
                        // that contains a shape word is cast at once. Without a shape it waits, in
                        // case more words follow.
                        var phrase = Join(pending, ConfidentWords(rec.Result()));
                        pendingPartial = "";
                        if (HasShape(phrase))
                        {
                            Finish(phrase, spoken, "end of speech");
                            pending = "";
                            spoken = 0;
                        }
                        else if (phrase != pending)
                        {
                            pending = phrase;
                            lastSpeech = now;
                        }
                        // After a final result the quiet-timeout check is skipped for this pass.
                        continue;
                    }

                    // Partial results carry no confidence, so they are only filtered by
                    // vocabulary.
                    var m = Partial.Match(rec.PartialResult());
                    var p = m.Success ? Filter(m.Groups[1].Value) : "";
                    if (p != pendingPartial)
                    {
                        pendingPartial = p;
                        lastSpeech = now;
                    }
                }

                var soFar = Join(pending, pendingPartial);
                if (soFar.Length == 0)
                {
                    continue;
                }

                var shaped = HasShape(soFar);
                // A phrase without a shape word is finished only after VoiceNoShapeSeconds with no
                // change. Those phrases reach Parse and fizzle as NoShape.
                if (!shaped && !(now - lastSpeech >= Plugin.VoiceNoShapeSeconds.Value))
                {
                    continue;
                }

                Finish(soFar, spoken, shaped ? "shape heard" : "no shape");
                // After a finish the recognizer is reset so the next phrase starts clean.
                rec.Reset();
                pending = pendingPartial = "";
                spoken = 0;
            }
        }
        catch (Exception ex)
        {
            // Any exception ends the loop for good. The thread will not recognise again until a
            // new Listener is created.
            Plugin.Log.LogError("speech recognition stopped: " + ex);
        }
        finally
        {
            rec?.Dispose();
        }
    }

    // Keeps only words in the grammar that were heard with enough confidence.
    private string ConfidentWords(string json) => Filter(string.Join(" ",
        WordEntry.Matches(json).Cast<Match>()
            .Select(e => (Conf: Conf.Match(e.Value), Word: WordText.Match(e.Value)))
            .Where(x => x.Conf.Success && x.Word.Success
                && float.TryParse(x.Conf.Groups[1].Value,
                    NumberStyles.Float, CultureInfo.InvariantCulture, out var c)
                && c >= Plugin.VoiceMinConfidence.Value)
            .Select(x => x.Word.Groups[1].Value)));

    /// <summary>
    /// A phrase is split on single spaces only. Filter and Join produce phrases separated by single
    /// spaces.
    /// </summary>
    private bool HasShape(string phrase) => phrase.Split(' ')
        .Any(w => Array.IndexOf(shapeWords, w) >= 0);

    private static string Join(string a, string b) => (a + " " + b).Trim();

    private static void Finish(string phrase, double loudSeconds, string why)
    {
        if (string.IsNullOrEmpty(phrase))
        {
            return;
        }
        // Quiet phrases are logged but not cast, so background noise matching a word does not fire
        // a spell.
        var cast = loudSeconds >= Plugin.VoiceMinSpeechSeconds.Value;
        if (Plugin.LogVoice.Value)
        {
            Plugin.Log.LogInfo(
                $"heard \"{phrase}\" ({why}, {loudSeconds:0.00}s of speech) -> {(cast ? "cast" : "ignored, too quiet")}");
        }
        if (cast)
        {
            Speech.Heard.Enqueue(phrase);
        }
    }

    /// <summary>
    /// Words outside the current grammar, including "[unk]", are dropped. An empty text yields an
    /// empty string.
    /// </summary>
    private string Filter(string text) => string.Join(" ",
        text.Split(' ').Where(w => Array.IndexOf(words, w) >= 0));
}

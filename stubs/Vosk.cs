// Stand-in for the Vosk speech library: Model and VoskRecognizer hand the audio on to Debian's
// pocketsphinx (libpocketsphinx3, model from pocketsphinx-en-us), with a grammar made of the
// recogniser's word list, and answer in Vosk's JSON.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Vosk;

public static class Vosk
{
    internal static int LogLevel;
    public static void SetLogLevel(int level) => LogLevel = level;
}

/// <summary>A model folder: pocketsphinx's acoustic model (en-us) and its dictionary.</summary>
public class Model
{
    internal readonly string Path;

    public Model(string path)
    {
        if (!Directory.Exists(path))
            throw new Exception("Failed to create a model");
        Path = path;
    }
}

public class VoskRecognizer : IDisposable
{
    private const string Ps = "libpocketsphinx.so.3", Base = "libsphinxbase.so.3";
    private const float Ascale = 1f / 20; // pocketsphinx's default acoustic weight for a grammar
    [DllImport(Ps)] private static extern IntPtr ps_args();
    [DllImport(Base)] private static extern IntPtr cmd_ln_parse_r(IntPtr config, IntPtr defn, int argc, string[] argv, int strict);
    [DllImport(Ps)] private static extern IntPtr ps_init(IntPtr config);
    [DllImport(Ps)] private static extern int ps_free(IntPtr ps);
    [DllImport(Ps)] private static extern IntPtr ps_lookup_word(IntPtr ps, string word);
    [DllImport(Ps)] private static extern int ps_set_jsgf_string(IntPtr ps, string name, string jsgf);
    [DllImport(Ps)] private static extern int ps_set_search(IntPtr ps, string name);
    [DllImport(Ps)] private static extern int ps_start_utt(IntPtr ps);
    [DllImport(Ps)] private static extern int ps_end_utt(IntPtr ps);
    [DllImport(Ps)] private static extern int ps_process_raw(IntPtr ps, short[] data, nint samples, int noSearch, int fullUtt);
    [DllImport(Ps)] private static extern byte ps_get_in_speech(IntPtr ps);
    [DllImport(Ps)] private static extern IntPtr ps_seg_iter(IntPtr ps);
    [DllImport(Ps)] private static extern IntPtr ps_get_lattice(IntPtr ps);
    [DllImport(Ps)] private static extern IntPtr ps_lattice_bestpath(IntPtr dag, IntPtr lm, float lwf, float ascale);
    [DllImport(Ps)] private static extern int ps_lattice_posterior(IntPtr dag, IntPtr lm, float ascale);
    [DllImport(Ps)] private static extern IntPtr ps_lattice_seg_iter(IntPtr dag, IntPtr link, float lwf);
    [DllImport(Ps)] private static extern IntPtr ps_seg_next(IntPtr seg);
    [DllImport(Ps)] private static extern IntPtr ps_seg_word(IntPtr seg);
    [DllImport(Ps)] private static extern int ps_seg_prob(IntPtr seg, out int ascr, out int lscr, out int lback);
    [DllImport(Ps)] private static extern IntPtr ps_get_logmath(IntPtr ps);
    [DllImport(Base)] private static extern double logmath_exp(IntPtr logmath, int logProb);

    private IntPtr ps;
    private bool inSpeech;
    private string result = "{\"text\" : \"\"}";

    /// <summary>Recognises only the words of the grammar, a JSON list; "[unk]" is left out.</summary>
    public VoskRecognizer(Model model, float sampleRate, string grammar)
    {
        var nfft = 1;
        while (nfft < 0.0256 * sampleRate)
            nfft *= 2;
        string[] argv =
        [
            "-hmm", System.IO.Path.Combine(model.Path, "en-us"), "-dict", System.IO.Path.Combine(model.Path, "cmudict-en-us.dict"),
            "-samprate", sampleRate.ToString(CultureInfo.InvariantCulture), "-nfft", nfft.ToString(CultureInfo.InvariantCulture),
            "-logfn", Vosk.LogLevel < 0 ? "/dev/null" : "/dev/stderr",
        ];
        var config = cmd_ln_parse_r(IntPtr.Zero, ps_args(), argv.Length, argv, 1);
        ps = config == IntPtr.Zero ? IntPtr.Zero : ps_init(config);
        if (ps == IntPtr.Zero)
            throw new Exception("Failed to create a recognizer");
        var words = (JsonSerializer.Deserialize<string[]>(grammar) ?? [])
            .Where(w => w != "[unk]" && ps_lookup_word(ps, w) != IntPtr.Zero).Distinct().ToArray();
        if (words.Length > 0 && ps_set_jsgf_string(ps, "words",
                $"#JSGF V1.0;\ngrammar words;\npublic <phrase> = ( {string.Join(" | ", words)} )+;\n") == 0)
            ps_set_search(ps, "words");
        ps_start_utt(ps);
    }

    /// <summary>Results always carry their words.</summary>
    public void SetWords(bool words) { }

    /// <summary>Takes audio; true when an utterance has ended (speech, then silence), and Result has it.</summary>
    public bool AcceptWaveform(short[] data, int len)
    {
        ps_process_raw(ps, data, len, 0, 0);
        var speech = ps_get_in_speech(ps) != 0;
        if (speech || !inSpeech)
        {
            inSpeech |= speech;
            return false;
        }
        inSpeech = false;
        ps_end_utt(ps);
        var found = Words(true);
        result = "{\"result\" : [" + string.Join(", ", found.Select(w =>
                     $"{{\"conf\" : {w.Conf.ToString("0.000000", CultureInfo.InvariantCulture)}, \"word\" : \"{w.Word}\"}}"))
                 + "], \"text\" : \"" + string.Join(" ", found.Select(w => w.Word)) + "\"}";
        ps_start_utt(ps);
        return true;
    }

    /// <summary>The words of the best path so far, with their posterior probability once the utterance has
    /// ended (1 before that); silences and noises are left out, and so, mid-utterance, are the words that no pause follows yet.</summary>
    private List<(string Word, double Conf)> Words(bool ended)
    {
        var logmath = ps_get_logmath(ps);
        var words = new List<(string Word, double Conf)>();
        var settled = 0;
        // Once the utterance has ended, its lattice gives each word of the best path its posterior.
        var lattice = ended ? ps_get_lattice(ps) : IntPtr.Zero;
        var best = lattice == IntPtr.Zero ? IntPtr.Zero : ps_lattice_bestpath(lattice, IntPtr.Zero, 1f, Ascale);
        if (best != IntPtr.Zero)
            ps_lattice_posterior(lattice, IntPtr.Zero, Ascale);
        for (var seg = best != IntPtr.Zero ? ps_lattice_seg_iter(lattice, best, 1f) : ps_seg_iter(ps); seg != IntPtr.Zero; seg = ps_seg_next(seg))
        {
            var word = Marshal.PtrToStringUTF8(ps_seg_word(seg)) ?? "";
            if (word.Length == 0 || word[0] is '(')
                continue; // a grammar's empty step
            if (word[0] is '<' or '[')
            {
                settled = words.Count;
                continue;
            }
            var alternative = word.IndexOf('(');
            words.Add((alternative > 0 ? word[..alternative] : word, Math.Min(1, logmath_exp(logmath, ps_seg_prob(seg, out _, out _, out _)))));
        }
        return ended ? words : words[..settled];
    }

    public string Result() => result;

    public string PartialResult() =>
        "{\"partial\" : \"" + (inSpeech ? string.Join(" ", Words(false).Select(w => w.Word)) : "") + "\"}";

    public void Reset()
    {
        ps_end_utt(ps);
        ps_start_utt(ps);
        inSpeech = false;
    }

    public void Dispose()
    {
        if (ps != IntPtr.Zero)
            ps_free(ps);
        ps = IntPtr.Zero;
    }
}

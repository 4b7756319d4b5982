using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Photon.Pun;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The example's host on a config of the test's own, with what it prints captured.</summary>
internal sealed class Game : IDisposable
{
    private static readonly StringBuilder Printed = new();
    private static readonly TextWriter Writer = TextWriter.Synchronized(new StringWriter(Printed));
    public readonly string Dir = Directory.CreateTempSubdirectory("magic").FullName;
    public readonly Host Host;

    /// <summary>What the host has printed since it started.</summary>
    public string Log
    {
        get { lock (Writer) return Printed.ToString(start, Printed.Length - start); }
    }

    private readonly int start;

    /// <summary>Starts with these config lines; each role has one word, unless they say more.</summary>
    public Game(string config = "")
    {
        Console.SetOut(Writer);
        lock (Writer)
            start = Printed.Length;
        config = "\n[Shape.Bolt]\nWords = bolt\n[Shape.Nova]\nWords = supernova\n[Modifier.Haste]\nWords = haste\n"
                    + "[Modifier.Scorch]\nWords = scorch\n[Modifier.Blast]\nWords = blast\n[Modifier.Crush]\nWords = crush\n"
                    + "[Modifier.Rapid]\nWords = rapid\n" + config;
        File.WriteAllText(ConfigPath, config);
        Host = new Host(Dir);
        for (var i = 0; i < 100 && !Log.Contains("speech "); i++)
            Host.Frames(0.1f);
    }

    public string ConfigPath => Path.Combine(Dir, "cam.magic.cfg");

    /// <summary>Runs commands and returns what was printed meanwhile.</summary>
    public string Run(params string[] commands)
    {
        int from;
        lock (Writer)
            from = Printed.Length;
        foreach (var c in commands)
            Host.Command(c);
        lock (Writer)
            return Printed.ToString(from, Printed.Length - from);
    }

    /// <summary>Speech made with espeak-ng, as a WAV file; its samples scaled by volume.</summary>
    public string Speech(string words, float volume = 1f)
    {
        var path = Path.Combine(Dir, Guid.NewGuid() + ".wav");
        Process.Start("espeak-ng", ["-v", "en-us+m3", "-s", "140", "-w", path, words])!.WaitForExit();
        var wav = File.ReadAllBytes(path);
        for (var i = 44; i + 1 < wav.Length; i += 2)
            BitConverter.TryWriteBytes(wav.AsSpan(i), (short)(BitConverter.ToInt16(wav, i) * volume));
        File.WriteAllBytes(path, wav);
        return path;
    }

    public void Dispose()
    {
        Host.Dispose();
        PhotonNetwork.InRoom = false;
        PhotonNetwork.IsMasterClient = true;
    }
}

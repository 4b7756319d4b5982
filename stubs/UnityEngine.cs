// Stand-in for UnityEngine: objects with instance ids and names (destroyed ones equal null),
// GameObject, Component and MonoBehaviour with a small frame loop that calls Awake, Start, Update and
// OnGUI as Unity does, Time, AudioSource, and GUI, which prints a label when what it shows changes.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

/// <summary>
/// Runs a single-threaded frame loop over the components of every living GameObject, with a
/// stopwatch as its clock, and destroyed objects compare equal to null.
/// </summary>
public enum FindObjectsSortMode { None }

public class Object
{
    private static int lastId;
    private readonly int id = ++lastId;
    internal bool destroyed;

    public virtual string name { get; set; } = "";
    public int GetInstanceID() => id;

    public static void Destroy(Object obj)
    {
        // Destruction takes effect at once here; Unity defers it until the end of the current
        // frame.
        obj.destroyed = true;
        if (obj is GameObject g)
            g.components.ForEach(c => c.destroyed = true);
    }

    public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
        GameObject.All.SelectMany(g => g.components).OfType<T>().Where(Alive).ToArray();

    private static bool Alive(Object? o) => o is not null && !o.destroyed;
    public static bool operator ==(Object? a, Object? b) => !Alive(a) && !Alive(b) || ReferenceEquals(a, b);
    public static bool operator !=(Object? a, Object? b) => !(a == b);
}

public sealed class GameObject : Object
{
    private static readonly List<GameObject> all = [];
    internal static IEnumerable<GameObject> All => all.Where(g => !g.destroyed);
    internal readonly List<Component> components = [];

    public GameObject(string name)
    {
        this.name = name;
        all.Add(this);
    }

    /// <summary>As in Unity, Awake runs at once; Start runs before the object's first Update.</summary>
    public T AddComponent<T>() where T : Component, new()
    {
        var c = new T { gameObject = this };
        components.Add(c);
        (c as MonoBehaviour)?.Call("Awake");
        return c;
    }

    public T? GetComponent<T>() where T : class => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; } = null!;
    public override string name { get => gameObject.name; set => gameObject.name = value; }
    public T? GetComponent<T>() where T : class => gameObject.GetComponent<T>();
}

public class Behaviour : Component { }

public class MonoBehaviour : Behaviour
{
    internal bool started;

    /// <summary>Calls a message method by name, as Unity does; an exception is logged and the frame goes on.</summary>
    internal void Call(string message)
    {
        try { GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null); }
        catch (TargetInvocationException e) { Console.WriteLine($"[unity] {GetType().Name}.{message}: {e.InnerException}"); }
    }
}

/// <summary>Unity's player loop, one frame a call.</summary>
public static class PlayerLoop
{
    public static void RunFrame()
    {
        Time.NextFrame();
        var behaviours = GameObject.All.SelectMany(g => g.components).OfType<MonoBehaviour>().ToList();
        foreach (var b in behaviours.Where(b => !b.started && !b.destroyed))
        {
            b.started = true;
            b.Call("Start");
        }
        foreach (var b in behaviours.Where(b => !b.destroyed))
            b.Call("Update");
        foreach (var b in behaviours.Where(b => !b.destroyed))
            b.Call("OnGUI");
        GUI.EndFrame();
    }
}

public static class Time
{
    private static readonly Stopwatch clock = Stopwatch.StartNew();
    private static float last;
    public static float unscaledTime => (float)clock.Elapsed.TotalSeconds;
    /// <summary>
    /// This reads the live stopwatch, unscaled and changing within a frame, whereas Unity's
    /// Time.time stays fixed for the frame and follows timeScale.
    /// </summary>
    public static float time => unscaledTime;
    public static float deltaTime { get; private set; }

    internal static void NextFrame()
    {
        deltaTime = unscaledTime - last;
        last = unscaledTime;
    }
}

public class AudioSource : Behaviour
{
    private float playingUntil;
    public float volume = 1f;
    public bool isPlaying => Time.unscaledTime < playingUntil;
    public void Play(float seconds) => playingUntil = Time.unscaledTime + seconds;
}

public readonly record struct Rect(float x, float y, float width, float height);

public static class GUI
{
    private static readonly List<string> shown = [], shownBefore = [];

    /// <summary>
    /// The position is ignored and nothing is drawn; Unity draws the label in that rectangle.
    /// </summary>
    public static void Label(Rect position, string text) => shown.Add(text);

    internal static void EndFrame()
    {
        if (!shown.SequenceEqual(shownBefore))
            Console.WriteLine(shown.Count == 0 ? "[screen] (nothing)" : "[screen] " + string.Join(" | ", shown));
        shownBefore.Clear();
        shownBefore.AddRange(shown);
        shown.Clear();
    }
}

using UnityEngine;

namespace Magic;

/// <summary>Shows the caster why a spell fizzled, for a few seconds.</summary>
internal static class Ui
{
    private static string line = "";
    private static float until;

    public static void Show(string text)
    {
        line = text;
        until = Time.unscaledTime + 3f;
    }

    public static void Draw()
    {
        if (line.Length > 0 && Time.unscaledTime < until)
            GUI.Label(new Rect(20f, 20f, 600f, 40f), line);
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;

namespace Magic;

// A phrase is a shape and modifiers: "fireball scorch haste". Every word is a role
// in a table of stat multipliers.
//
// Which word each role uses is picked at random once per run.
//
// Values come from the config. The defaults live in SpellBook.Bind.
public sealed class Role
{
    public int Id;
    public string Name = null!; // never null: set in the SpellBook initializer

    // Whether this word can be the shape of a spell. None of the modifiers are.
    public bool IsShape;

    // The words for this role, comma separated, from config. Only one is used at a
    // time; one is chosen at random each run.
    public ConfigEntry<string> WordsEntry = null!; // set by SpellBook.Bind
    /// <summary>
    /// The words are parsed again from config on every read. They are trimmed, lower-cased and
    /// empty entries are dropped. Example: " Bolt, ,Spark" gives ["bolt", "spark"].
    /// </summary>
    public string[] Words => (WordsEntry?.Value ?? "").Split(',')
        .Select(w => w.Trim().ToLowerInvariant()).Where(w => w.Length > 0).ToArray();
    public bool Rotates => Words.Length > 1;

    // One config entry per stat.
    public readonly ConfigEntry<float>?[] Values = new ConfigEntry<float>?[Spell.StatCount];
    public readonly ConfigEntry<float>?[] Adds = new ConfigEntry<float>?[Spell.StatCount];

    // A modifier that says nothing about a stat leaves it alone - multiply by 1, add
    // nothing. A shape's unset stat is 0.
    public float Value(int stat) => Values[stat]?.Value ?? (IsShape ? 0f : 1f);
    public float AddOf(int stat) => Adds[stat]?.Value ?? 0f;
}

// What a phrase becomes once it is worked out: the role ids it was made from, its
// shape, and its stats.
public sealed class Spell
{
    public const int StatCount = 10;

    public readonly float[] Stats = new float[StatCount]; // indexed by Stat
    public int ShapeId;           // a shape's id; FizzleShape when nothing worked
    public Fizzle Fizzle;         // why, when ShapeId == FizzleShape
    public int Detail;            // role*100+word index for UnknownWord, else 0
    public readonly List<int> Roles = []; // every word in the phrase, in order - shape and modifiers
    public float this[Stat s] { get => Stats[(int)s]; set => Stats[(int)s] = value; }

    // To and from the network.
    private const float Magic = 4242f, Version = 4f;
    public float[] Encode()
    {
        // The layout is [magic, version, shape, fizzle, detail, 10 stats, role count, roles...].
        // Index 15 is the count, so Decode needs at least 16 floats.
        var f = new List<float> { Magic, Version, ShapeId, (float)Fizzle, Detail };
        f.AddRange(Stats);
        f.Add(Roles.Count);
        foreach (var r in Roles)
        {
            f.Add(r);
        }
        return [.. f];
    }

    public static Spell? Decode(float[]? f)
    {
        // Arrays that are too short or carry the wrong magic or version are rejected, rather than
        // read as a garbled spell.
        if (f == null || f.Length < 16 || f[0] != Magic || f[1] != Version)
        {
            return null;
        }

        var s = new Spell { ShapeId = (int)f[2], Fizzle = (Fizzle)f[3], Detail = (int)f[4] };
        for (var i = 0; i < StatCount; i++)
        {
            s.Stats[i] = f[5 + i];
        }
        var n = (int)f[15];
        // The role count is bounded by the array length, so a count larger than the data only
        // reads what is present.
        for (var i = 0; i < n && 16 + i < f.Length; i++)
        {
            s.Roles.Add((int)f[16 + i]);
        }
        return s;
    }
}

public static class SpellBook
{
    // Shapes. A phrase needs exactly one.
    public const int Fireball = 0, Bolt = 1, Nova = 2;

    // Modifiers
    public const int Speed = 3, Power = 4, Wide = 5, Heavy = 6, Rapid = 7;
    public const int FizzleShape = 99; // the id a spell gets when it can't cast

    /// <summary>
    /// Volatile because the Listener thread reads this value while the game thread writes it.
    /// </summary>
    public static volatile int WordsVersion; // Listener rebuilds its grammar when this changes

    public static Role FizzleRole = null!; // set by SpellBook.Bind

    public static ConfigEntry<int> MaxWords = null!; // set by SpellBook.Bind
    public static ConfigEntry<float> SecondWordCostMult = null!; // set by SpellBook.Bind

    // The shortest charge and reload any spell can have.
    public static ConfigEntry<float> MinCharge = null!; // set by SpellBook.Bind
    public static ConfigEntry<float> MinReload = null!; // set by SpellBook.Bind

    // The lines shown when a phrase can't be cast.
    public static ConfigEntry<string> LineTwoShapes = null!; // set by SpellBook.Bind
    public static ConfigEntry<string> LineNoCharge = null!; // set by SpellBook.Bind
    public static ConfigEntry<string> LineNoShape = null!; // set by SpellBook.Bind

    public const float MaxSplashRadius = 5f;

    // The stats that take a flat Add as well as a multiplier.
    private static bool HasAdd(int stat) =>
        (Stat)stat is Stat.ChargeSeconds or Stat.ReloadSeconds or Stat.EnergyCost;

    /// <summary>
    /// ChargeSeconds takes an Add in -5..5. ReloadSeconds and EnergyCost take an Add in -10..10.
    /// </summary>
    private static (float Lo, float Hi) AddRange(int stat) => (Stat)stat == Stat.ChargeSeconds
        ? (-5f, 5f)
        : (-10f, 10f);

    private static ConfigDescription Range(string text, float min, float max) =>
        new(text, new AcceptableValueRange<float>(min, max));

    public static void Bind(ConfigFile cfg)
    {
        MaxWords = cfg.Bind("Rules", "MaxWords", 3,
            new ConfigDescription("Most words counted in one phrase.",
                new AcceptableValueRange<int>(1, 5)));
        SecondWordCostMult = cfg.Bind("Rules", "SecondWordCostMult", 1.5f,
            Range("How much heavier the second modifier's costs are (1.5 = 50% more).",
                1f, 5f));
        MinCharge = cfg.Bind("Rules", "MinChargeSeconds", 0.2f,
            Range("Shortest possible charge.", 0f, 5f));
        MinReload = cfg.Bind("Rules", "MinReloadSeconds", 0.3f,
            Range("Shortest possible reload.", 0f, 5f));

        LineTwoShapes = cfg.Bind("Lines", "TwoShapes",
            "Two shapes can't share one spell.", "");
        LineNoCharge = cfg.Bind("Lines", "NoCharge",
            "Not enough charge for that spell.", "");
        LineNoShape = cfg.Bind("Lines", "NoShape",
            "A modifier needs a shape to shape.", "");

        // Clearing first means a second Bind does not duplicate roles.
        Roles.Clear();

        // The shapes: one value per stat.
        Shape(cfg, Fireball, "Fireball", "fireball",
            120f, 30f, 0.8f, 15f, 5f, 10f, 1.5f, 2f, 2f, 1f);
        Shape(cfg, Bolt, "Bolt", "bolt, spark, needle, arrow, spear, sting, javelin",
            90f, 0f, 0f, 40f, 3f, 0f, 0f, 1.5f, 1f, 0.2f);
        Shape(cfg, Nova, "Nova", "supernova, nova, sun, star, comet, meteor, titan, eclipse",
            250f, 120f, 4f, 12f, 12f, 50f, 4f, 6f, 6f, 5f);

        // The modifiers: a multiplier per stat, then the Adds for the stats that take one.
        Modifier(cfg, Speed, "Haste", "haste, swift, quick, dash, hurry, fleet, zip, gust",
            0.8f, 0.8f, 1f, 2f, 0.8f, 0.7f, 0.5f, 1f, 1f, 0.8f, 0f, 0f, 0f);
        Modifier(cfg, Power, "Scorch", "scorch, blaze, burn, char, sizzle, ignite, pyre, kindle, singe",
            1.6f, 1.6f, 1.1f, 1.1f, 1.2f, 1.1f, 1.1f, 1.1f, 1f, 1.2f, 0f, 0f, 1f);
        Modifier(cfg, Wide, "Blast", "blast, boom, spread, scatter, erupt, shatter, bloom, detonate",
            1f, 1.7f, 1.7f, 1f, 1.3f, 1.1f, 1.1f, 1f, 1f, 1.5f, 0f, 1f, 1f);
        Modifier(cfg, Heavy, "Crush", "crush, smash, slam, heavy, pound, hammer, shove, brute",
            1.3f, 1f, 1f, 1f, 1f, 3f, 1f, 1.1f, 1f, 1.2f, 1.5f, 0f, 0f);
        Modifier(cfg, Rapid, "Rapid", "rapid, flurry, frenzy, repeat, swarm, volley, barrage, torrent",
            0.85f, 0.85f, 1f, 1f, 0.8f, 1f, 0.9f, 0.5f, 1f, 0.95f, 0f, 0f, 0f);

        // FizzleRole is not added to Roles. Its words are never heard, and only RoleById and
        // MakeFizzle reach it.
        FizzleRole = new Role { Id = FizzleShape, Name = "Fizzle", IsShape = true };
        // What a phrase that can't cast gets.
        BindShapeStats(cfg, "Shape.Fizzle", FizzleRole, 10f, 20f, 5f, 2f, 0.05f, 30f, 0.2f, 1f, 1f, 2f);
    }

    private static void Shape(ConfigFile cfg, int id, string name, string words, params float[] stats)
    {
        var section = "Shape." + name;
        var role = new Role { Id = id, Name = name, IsShape = true };
        role.WordsEntry = cfg.Bind(section, "Words", words,
            "Words for this shape, separated by commas. One is picked each run. A single word always works.");
        BindShapeStats(cfg, section, role, stats);
        Roles.Add(role);
    }

    private static void BindShapeStats(ConfigFile cfg, string section, Role role, params float[] stats)
    {
        for (var i = 0; i < Spell.StatCount; i++)
        {
            var help = (Stat)i switch
            {
                Stat.Size => "Fireball size: 1 = normal. Changes both how big it looks and how big a target it hits.",
                Stat.EnergyCost => "Battery bars this spell uses. The wand's total is Hatter's Ember Wand FireballsPerCharge setting.",
                Stat.BlastRadius => "Blast radius in metres. Hits everyone inside, the caster included. Capped at the largest blast the explosion can show.",
                _ => "",
            };
            role.Values[i] = cfg.Bind(section, ((Stat)i).ToString(), stats[i],
                Range(help, StatRange[i].Lo, StatRange[i].Hi));
        }
    }

    private static void Modifier(ConfigFile cfg, int id, string name, string words, params float[] values)
    {
        var section = "Modifier." + name;
        var role = new Role { Id = id, Name = name, IsShape = false };
        role.WordsEntry = cfg.Bind(section, "Words", words,
            "Words for this modifier, separated by commas. One is picked each run. Without a shape word in the phrase it fizzles.");
        // The Adds come after the ten multipliers, one for each of ChargeSeconds, ReloadSeconds and
        // EnergyCost in order. Example: for Scorch the last three values are the Adds, 0, 0 and 1.
        var next = Spell.StatCount; // the Adds follow the multipliers
        for (var i = 0; i < Spell.StatCount; i++)
        {
            var stat = (Stat)i;
            role.Values[i] = cfg.Bind(section, stat.ToString() + "Mult", values[i],
                Range("", MultRange.Lo, MultRange.Hi));
            if (HasAdd(i))
            {
                var (lo, hi) = AddRange(i);
                role.Adds[i] = cfg.Bind(section, stat.ToString() + "Add", values[next++], Range("", lo, hi));
            }
        }
        Roles.Add(role);
    }

    public static Role? RoleById(int id) =>
        id == FizzleShape ? FizzleRole : Roles.FirstOrDefault(r => r.Id == id);

    public static string[] AllWords() => Roles.SelectMany(r => r.Words).Distinct().ToArray();

    public static string[] ShapeWords() =>
        Roles.Where(r => r.IsShape).SelectMany(r => r.Words).Distinct().ToArray();

    // Picks each role's word for a new run.
    public static void RollWords()
    {
        active.Clear();
        foreach (var role in Roles)
        {
            var words = role.Words;
            if (words.Length > 0)
            {
                // Roles with no words get no entry. ActiveWord handles them on its own.
                active[role.Id] = words[rng.Next(words.Length)];
            }
        }
        Lore.ResetRun();
    }

    public static readonly List<Role> Roles = [];

    // One word per role for the whole run.
    private static readonly Dictionary<int, string> active = [];
    private static readonly Random rng = new();

    // The word a role answers to this run; a role with one word always uses it.
    public static string ActiveWord(Role r)
    {
        var words = r.Words;
        if (words.Length <= 1)
        {
            return words.FirstOrDefault() ?? "";
        }

        // A word is chosen lazily when none was rolled, or when the config no longer lists the
        // rolled word.
        if (!active.TryGetValue(r.Id, out var a) || Array.IndexOf(words, a) < 0)
        {
            active[r.Id] = a = words[rng.Next(words.Length)];
        }
        return a;
    }

    // Null when no word in the phrase belongs to a role.
    public static Spell? Parse(string phrase)
    {
        var heard = new List<(Role Role, string Word)>();
        foreach (var raw in phrase.ToLowerInvariant()
                     .Split([' ', ',', '.', '!', '?', '-'], StringSplitOptions.RemoveEmptyEntries))
        {
            // When two roles list the same word, the first role in Roles wins.
            var role = Roles.FirstOrDefault(x => x.Words.Contains(raw));
            if (role != null)
            {
                heard.Add((role, raw));
            }
            // The cap counts recognised words only. Unknown words do not use up slots.
            if (heard.Count >= MaxWords.Value)
            {
                break;
            }
        }

        if (heard.Count == 0)
        {
            return null;
        }

        var spell = new Spell();
        spell.Roles.AddRange(heard.Select(h => h.Role.Id));

        // A word of the role that isn't this run's word.
        var wrong = heard.FirstOrDefault(h => h.Word != ActiveWord(h.Role));
        // Saying another word of the role fizzles with Detail = role id × 100 + word index.
        // Example: Bolt's "spark" gives 101.
        if (wrong.Role != null)
        {
            return MakeFizzle(spell, Fizzle.UnknownWord,
                wrong.Role.Id * 100 + Array.IndexOf(wrong.Role.Words, wrong.Word));
        }

        // Repeating the same shape word counts as one shape. Two different shapes fizzle.
        var shapes = heard.Select(h => h.Role).Where(r => r.IsShape).Distinct().ToList();
        if (shapes.Count == 0)
        {
            return MakeFizzle(spell, Fizzle.NoShape);
        }
        if (shapes.Count > 1)
        {
            return MakeFizzle(spell, Fizzle.TwoShapes);
        }

        var shape = shapes[0];
        spell.ShapeId = shape.Id;
        for (var i = 0; i < Spell.StatCount; i++)
        {
            spell.Stats[i] = shape.Value(i);
        }

        // Repeated modifiers count once, so saying "haste" twice applies it once.
        var modifiers = heard.Select(h => h.Role).Where(r => !r.IsShape).Distinct().ToList();
        for (var i = 0; i < modifiers.Count; i++)
        {
            // Only the first modifier is at full cost. Every later one has its harmful parts
            // scaled by SecondWordCostMult.
            Apply(spell, modifiers[i], i == 0 ? 1f : SecondWordCostMult.Value);
        }

        Clamp(spell);
        return spell;
    }

    // Multiplies each stat and adds the modifier's Add. For a second modifier, k makes
    // the parts that hurt the spell heavier; the last stat is never weighted.
    private static void Apply(Spell s, Role mod, float k)
    {
        for (var i = 0; i < Spell.StatCount; i++)
        {
            var mult = mod.Value(i);
            var add = mod.AddOf(i);
            var higher = HigherIsBetter[i];
            var worseMult = i != (int)Stat.Size && (higher ? mult < 1f : mult > 1f);
            var worseAdd = i != (int)Stat.Size && (higher ? add < 0f : add > 0f);
            if (worseMult)
            {
                // Only the distance from 1 is scaled. Example: a multiplier of 0.8 with k = 1.5
                // becomes 0.7.
                mult = 1f + (mult - 1f) * k;
            }
            if (worseAdd)
            {
                add *= k;
            }
            s.Stats[i] = s.Stats[i] * mult + add;
        }
    }

    // Whether a higher value of each stat helps the caster.
    private static readonly bool[] HigherIsBetter =
        [true, true, true, true, true, true, false, false, false, true];

    private static readonly (float Lo, float Hi)[] StatRange =
    [
        (0f, 1000f),
        (0f, 1000f),
        (0f, 5f),
        (0.1f, 100f),
        (0.05f, 30f),
        (0f, 200f),
        (0f, 10f),
        (0f, 20f),
        (1f, 30f),
        (0.1f, 10f),
    ];

    private static readonly (float Lo, float Hi) MultRange = (0f, 10f);

    private static void Clamp(Spell s)
    {
        for (var i = 0; i < StatRange.Length; i++)
        {
            // Stats are clamped to their ranges before the minimum charge and reload are applied,
            // so those minimums can raise a value above its range.
            s.Stats[i] = Math.Min(StatRange[i].Hi, Math.Max(StatRange[i].Lo, s.Stats[i]));
        }
        // A cast can't be faster than these two say.
        s[Stat.ChargeSeconds] = Math.Max(MinCharge.Value, s[Stat.ChargeSeconds]);
        s[Stat.ReloadSeconds] = Math.Max(MinReload.Value, s[Stat.ReloadSeconds]);
        // Cost is paid in whole battery bars.
        s[Stat.EnergyCost] = Math.Min(StatRange[(int)Stat.EnergyCost].Hi,
            (float)Math.Ceiling(s[Stat.EnergyCost] - 0.001f));
    }

    public static Spell MakeFizzle(Spell from, Fizzle why, int detail = 0)
    {
        var s = new Spell { ShapeId = FizzleShape, Fizzle = why, Detail = detail };
        s.Roles.AddRange(from.Roles);
        for (var i = 0; i < Spell.StatCount; i++)
        {
            // A fizzle keeps the words that were heard but always takes the Fizzle stats.
            s.Stats[i] = FizzleRole.Value(i);
        }
        Clamp(s);
        return s;
    }

    public static Spell PlainFireball()
    {
        var s = new Spell { ShapeId = Fireball };
        var role = RoleById(Fireball)!;
        for (var i = 0; i < Spell.StatCount; i++)
        {
            s.Stats[i] = role.Value(i);
        }
        Clamp(s);
        return s;
    }

    public static string FizzleLine(Spell s) => s.Fizzle switch
    {
        Fizzle.TwoShapes => LineTwoShapes.Value,
        Fizzle.NoCharge => LineNoCharge.Value,
        Fizzle.NoShape => LineNoShape.Value,
        _ => "",
    };
}

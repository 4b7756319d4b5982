namespace Magic;

/// <summary>A spell's stats, in the order of SpellBook's tables. The names are the setting keys.</summary>
public enum Stat
{
    Damage,
    BlastDamage,
    BlastRadius,
    Speed,
    Lifetime,
    Knockback,
    ChargeSeconds,
    ReloadSeconds,
    EnergyCost,
    Size,
}

/// <summary>Why a phrase could not be cast.</summary>
public enum Fizzle
{
    None,
    UnknownWord,
    NoShape,
    TwoShapes,
    NoCharge,
}

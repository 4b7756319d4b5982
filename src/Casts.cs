using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using HarmonyLib;
using HatterWeaponsPack;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Magic;

/// <summary>
/// Casts spells with Ember Wands. The host works out each spell and sends it to every player; each
/// player's copy of the wand charges, fires it with the spell's stats, pays its battery bars and reloads.
/// </summary>
internal static class Casts
{
    /// <summary>
    /// Any peer that receives an event with this code fires the spell in it, so no other Photon event
    /// in the game may use it.
    /// </summary>
    private const byte SpellEvent = 178;

    /// <summary>Every Ember Wand that has started; destroyed ones read as null.</summary>
    public static readonly List<EmberWand> Wands = [];

    private static readonly Dictionary<EmberWand, (Spell Spell, float FireAt)> charging = [];
    private static readonly Dictionary<EmberWand, float> readyAt = [];

    /// <summary>The host casts a spell, unless the wand is still charging or reloading.</summary>
    public static void Cast(EmberWand wand, Spell spell)
    {
        if (R.IsCharging(wand) || Time.time < readyAt.GetValueOrDefault(wand))
            return;
        if (spell[Stat.EnergyCost] > wand.battery.BarsLeft)
            spell = SpellBook.MakeFizzle(spell, Fizzle.NoCharge);
        if (spell.ShapeId != SpellBook.FizzleShape)
            Lore.NoteCast(spell);
        // With no room the host is the only player.
        if (!PhotonNetwork.InRoom)
        {
            Charge(wand, spell);
            return;
        }
        PhotonNetwork.RaiseEvent(SpellEvent, new object[] { wand.GetComponent<PhotonView>()!.ViewID, spell.Encode() },
            new RaiseEventOptions { Receivers = ReceiverGroup.All }, SendOptions.SendReliable);
    }

    /// <summary>Subscribes on every call, so this must run only once per session.</summary>
    public static void Listen() => PhotonNetwork.NetworkingClient.EventReceived += ev =>
    {
        if (ev.Code == SpellEvent && ev.CustomData is object[] { Length: 2 } data && data[0] is int id
            && Spell.Decode(data[1] as float[]) is { } spell
            && PhotonView.Find(id)?.GetComponent<EmberWand>() is { } wand)
            Charge(wand, spell);
    };

    private static void Charge(EmberWand wand, Spell spell)
    {
        R.SetCharging(wand, true);
        charging[wand] = (spell, Time.time + spell[Stat.ChargeSeconds]);
    }

    /// <summary>Fires a spell once it has charged. True while a spell has the wand, so the pack's own
    /// charge stays out of it.</summary>
    internal static bool Tick(EmberWand wand)
    {
        if (!charging.TryGetValue(wand, out var c))
            return false;
        if (Time.time < c.FireAt)
            return true;
        charging.Remove(wand);
        R.SetCharging(wand, false);
        var s = c.Spell;
        wand.damage = s[Stat.Damage];
        wand.blastDamage = s[Stat.BlastDamage];
        wand.blastRadius = Math.Min(SpellBook.MaxSplashRadius, s[Stat.BlastRadius]);
        wand.speed = s[Stat.Speed];
        wand.lifetime = s[Stat.Lifetime];
        wand.knockback = s[Stat.Knockback];
        wand.size = s[Stat.Size];
        wand.battery.RemoveFullBar((int)s[Stat.EnergyCost]);
        wand.Shoot();
        readyAt[wand] = Time.time + s[Stat.ReloadSeconds];
        if (s.ShapeId == SpellBook.FizzleShape && R.IsInLocalHands(wand))
            Ui.Show(SpellBook.FizzleLine(s));
        return true;
    }
}

[HarmonyPatch(typeof(EmberWand), "Start")]
internal static class WandStartHook
{
    private static void Postfix(EmberWand __instance) => Casts.Wands.Add(__instance);
}

[HarmonyPatch(typeof(EmberWand), "Update")]
internal static class WandUpdateHook
{
    private static bool Prefix(EmberWand __instance) => !Casts.Tick(__instance);
}

/// <summary>A normal trigger pull casts a plain fireball with TriggerCasts on, and nothing with it off.</summary>
[HarmonyPatch(typeof(EmberWand), nameof(EmberWand.TriggerPull))]
internal static class TriggerHook
{
    private static bool Prefix(EmberWand __instance)
    {
        if (Plugin.TriggerCasts.Value && SemiFunc.IsMasterClientOrSingleplayer())
            Casts.Cast(__instance, SpellBook.PlainFireball());
        return false;
    }
}

/// <summary>The game's chat, typed or spoken: the host casts what a wand's holder says.</summary>
[HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.ChatMessageSendRPC))]
internal static class ChatHook
{
    private static void Postfix(PlayerAvatar __instance, string __0)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer())
            return;
        var wand = Casts.Wands.FirstOrDefault(w => w != null && R.HeldBy(w, __instance));
        if (wand != null && SpellBook.Parse(__0) is { } spell)
            Casts.Cast(wand, spell);
    }
}

/// <summary>Spell phrases are spoken at TTSSpeed, other chat at the game's normal speed.</summary>
[HarmonyPatch(typeof(TTSVoice), nameof(TTSVoice.TTSSpeakNow))]
internal static class TtsSpeedHook
{
    private static void Prefix(TTSVoice __instance, string __0, out float __state)
    {
        __state = __instance.speed;
        if (SpellBook.Parse(__0) != null)
            __instance.speed = Plugin.TtsSpeed.Value;
    }

    private static void Postfix(TTSVoice __instance, float __state) => __instance.speed = __state;
}

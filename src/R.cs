using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using HatterWeaponsPack;

namespace Magic;

/// <summary>
/// The one place that reaches into the game's and the pack's members by name, so a member that a new
/// version renames costs only what uses it.
/// </summary>
internal static class R
{
    private static readonly FieldInfo? Grabbing = AccessTools.Field(typeof(PhysGrabObject), "playerGrabbing");
    private static readonly FieldInfo? Charging = AccessTools.Field(typeof(EmberWand), "isCharging");
    private static readonly MethodInfo? ChatSend = AccessTools.Method(typeof(PlayerAvatar), "ChatMessageSend");

    /// <summary>Logs each member that is not found.</summary>
    public static void Check()
    {
        foreach (var (name, member) in new (string, MemberInfo?)[]
                 {
                     ("PhysGrabObject.playerGrabbing", Grabbing), ("EmberWand.isCharging", Charging),
                     ("PlayerAvatar.ChatMessageSend", ChatSend),
                 })
        {
            if (member == null)
                Plugin.Log.LogWarning($"{name} not found; what needs it does nothing");
        }
    }

    public static bool HeldBy(EmberWand wand, PlayerAvatar? avatar) =>
        avatar != null && wand.GetComponent<PhysGrabObject>() is { } item
        && Grabbing?.GetValue(item) is List<PhysGrabber> grabbers
        && grabbers.Any(g => g != null && g.playerAvatar == avatar);

    public static bool IsInLocalHands(EmberWand wand) => HeldBy(wand, SemiFunc.PlayerAvatarLocal());

    public static bool IsCharging(EmberWand wand) => Charging?.GetValue(wand) is true;

    public static void SetCharging(EmberWand wand, bool charging) => Charging?.SetValue(wand, charging);

    /// <summary>Says a line through the game's own chat, the path a typed line takes.</summary>
    public static void SendChat(PlayerAvatar? avatar, string text)
    {
        if (avatar != null)
            ChatSend?.Invoke(avatar, [text]);
    }
}

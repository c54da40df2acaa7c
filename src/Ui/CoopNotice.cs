/*
 * Routes notices to the player. Show, Info and Warning are held back per message text and From per
 * player. A held-back notice only reaches the verbose log. One that passes is logged, then shown
 * on the NoticeBoard, falling back to the game's connection log.
 */
using BetterCoop.Core;
using BetterCoop.Ui.Notices;
using UnityEngine;

namespace BetterCoop.Ui;

internal static class CoopNotice
{
    private static readonly NoticeGate Gate = new();

    // Notices a player caused are held back per player rather than per message.
    private static readonly SourceGate FromPlayers = new();

    private static PlayerConnectionLog? log;

    public static void Info(string message) => Show(NoticeKind.Telegram, message);
    public static void Warning(string message) => Show(NoticeKind.Caution, message);

    public static void From(int player, NoticeKind kind, string message)
    {
        // Unscaled time keeps the hold-back working while the game is paused or slowed.
        if (!FromPlayers.Allow(player, Time.unscaledTimeAsDouble)) Plugin.Verbose("[Notice held back] " + message);
        else Put(kind, message);
    }

    public static void Show(NoticeKind kind, string message)
    {
        if (!Gate.Allow(message, Time.unscaledTimeAsDouble)) Plugin.Verbose("[Notice held back] " + message);
        else Put(kind, message);
    }

    private static void Put(NoticeKind kind, string message)
    {
        Plugin.Log.LogInfo($"[Notice] {message}");
        // The connection log is used only when the NoticeBoard cannot show the notice.
        if (!NoticeBoard.TryShow(kind, message)) InGameLog(Strings.Prefixed(message), kind == NoticeKind.Caution);
    }

    // The fallback of last resort: the game's own connection log.
    public static void InGameLog(string message, bool warning)
    {
        // The found log is cached; once it is destroyed it compares equal to null, so the next
        // call searches again.
        if (log == null) log = Object.FindAnyObjectByType<PlayerConnectionLog>();
        if (log == null) return;
        Color color = warning ? log.leftColor : log.joinedColor;
        log.AddMessage(log.GetColorTag(color) + message + "</color>");
        SFX_Instance? sound = warning ? log.sfxLeave : log.sfxJoin;
        if (sound != null) sound.Play(default);
    }
}

using System;
using ArrowFlow.Core;
using Godot;

namespace ArrowFlow.UI;

/// A duel challenge to one friend, with its match settings.
internal readonly record struct FriendChallenge(
    string UserId, string Name, int BestOf, int MinArrows);

/// How a friend shows up in the list.
internal sealed record FriendFace(
    string UserId, string Name, int AvatarId, int FrameId, bool Online, int Level, bool InDuel)
{
    // The letter in the avatar when there's no picture — picture-first, letter fallback the same as League's rows.
    internal string Initial { get; } = Name.Length > 0 ? Name.Substring(0, 1).ToUpperInvariant() : "?";

    // The leagues are two-state (Online/Offline); the duel switch adds a third while they're mid-game.
    internal string Status { get; } = FriendStatus.Line(Online, InDuel, Level);

    // The cell's one-line status: busy wins, else the level if there is one, else the status line.
    internal string CellStatus { get; } = FriendStatus.IsBusy(Online, InDuel) || Level <= 0
        ? FriendStatus.Line(Online, InDuel, Level)
        : $"Lvl {Level}";

    internal bool Busy => FriendStatus.IsBusy(Online, InDuel);
}

/// The one source for how a friend's presence reads. A busy friend never reads "Online".
internal static class FriendStatus
{
    internal const string OnlineLine = "Online";
    internal const string InDuelLine = "In a duel";

    /// <summary>
    /// Busy needs both flags, so an offline friend marked in a duel reads as offline, never "In a
    /// duel".
    /// </summary>
    internal static bool IsBusy(bool online, bool inDuel) => online && inDuel;

    // "In a duel" when busy, else the presence and level; empty when offline with no level.
    internal static string Line(bool online, bool inDuel, int level)
    {
        // Checked first so a busy friend never falls through to "Online".
        if (IsBusy(online, inDuel)) return InDuelLine;
        // An offline friend at level 3 reads "Lvl 3"; at level 0 or below the line is empty.
        if (!online) return level > 0 ? $"Lvl {level}" : "";
        // Level 12 online reads "Online · Lvl 12".
        return level > 0 ? $"{OnlineLine} · Lvl {level}" : OnlineLine;
    }

    // The avatar ring — faint for offline, hot orange for busy, the League palette otherwise.
    internal static Color ColorFor(bool online, bool inDuel)
    {
        if (IsBusy(online, inDuel)) return RouteStyle.AccentOrange;
        return online ? LeagueRow.OnlineDot : new Color(RouteStyle.TitleWarm, 0.7f);
    }

    // The presence dot's colour for an offline friend.
    internal static readonly Color OfflineDot = new Color("#9A9A9A");

    // The shared presence mark — one disc with the dot seated on its rim (ProfileAvatar), whatever the avatar's shape, whatever the frame.
    internal static void DrawAvatar(CanvasItem ci, FriendFace face, Vector2 center, float radius, Color ring)
    {
        // Offline friends draw at half alpha across picture, letter and frame alike.
        var alpha = face.Online ? 1f : 0.5f;
        // The square that bounds the disc: radius 20 at (50,50) gives corner (30,30) and size 40.
        var rect = new Rect2(center - Vector2.One * radius, Vector2.One * radius * 2f);
        if (face.AvatarId != 0)
            AvatarArt.Draw(ci, face.AvatarId, rect, alpha);
        else
        {
            ci.DrawCircle(center, radius, new Color(LeagueRow.AvatarColorFor(face.Name), alpha), antialiased: true);
            // The text is placed 0.3 radius below centre and sized at 0.9 radius, both scaling
            // with the avatar.
            LeagueArt.TextCentered(ci, UiType.Bold, face.Initial, center + new Vector2(0f, radius * 0.3f), (int)(radius * 0.9f), new Color(RouteStyle.PanelCream, alpha));
        }
        // Drawn after the picture or letter so the frame sits on top of it.
        AvatarArt.DrawFrame(ci, face.FrameId, rect, alpha);
        var dot = ProfileAvatar.PresenceDotCenter(center, radius);
        // The ring disc is about 2 units wider than the dot drawn over it, which leaves a rim in
        // the ring colour.
        ci.DrawCircle(dot, 8.299999f, ring, antialiased: true);
        ci.DrawCircle(dot, 6.2999997f, face.Online ? LeagueRow.OnlineDot : OfflineDot, antialiased: true);
    }
}

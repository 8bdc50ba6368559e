/*
 * Draws the player's avatar for top bars. A rotating "wiggle" can tilt the avatar art or a
 * fallback user icon, the equipped frame and the inbox badge together, and the transform is reset
 * afterwards. The whole group is dimmed to 0.45 when the network is unavailable or online play is
 * switched off. A presence dot is added when not offline, coloured from a state that combines user
 * settings and the network service. Animating tells callers whether they need to keep redrawing.
 */
using Godot;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;

namespace ArrowFlow.UI;

public static class ProfileAvatar
{
    public const float TopBarRadius = 18f;
    public const float HitSize = 56f;
    public const float TopBarAvatarSize = 44f;
    public const float PresenceSizeFactor = 1.4f;
    public const float PresenceRadius = 6.3f;
    private static readonly Color ConnectingAmber = new Color("#E0A030");
    private const float ConnectingPulseHz = 4f;
    internal const float FrameDotRadius = 6f;

    public const float PresenceNudgeRightPx = 2f;
    public const float PresenceNudgeDownPx = 5f;

    public static void Draw(CanvasItem ci, Vector2 center, float radius)
    {
        var net = NetworkService.Instance;
        // Offline when the network service is missing or Unavailable, or when the user has turned
        // online features off.
        bool offline = (net?.State ?? OnlineState.Unavailable) == OnlineState.Unavailable ||
                       UserSettings.Instance?.OnlineEnabled == false;
        float dim = offline ? 0.45f : 1f;

        // League and avatar-layer screens never wiggle; every other canvas item gets the badge's
        // time-based rotation.
        float degrees = ci is LeagueScreen or ProfileAvatarLayer
            ? 0f : InboxBadge.WiggleRad(InboxBadge.NowSec);
        var wiggle = Transform2D.Identity;
        if (degrees != 0f)
        {
            wiggle = new Transform2D(degrees, Vector2.Zero);
            // Shifts the origin so the rotation pivots on the avatar centre: a point p maps to R·p
            // + center − R·center, which leaves the centre itself in place.
            wiggle.Origin = center - wiggle.BasisXform(center);
            ci.DrawSetTransformMatrix(wiggle);
        }

        var avatarRect = new Rect2(center - Vector2.One * TopBarAvatarSize / 2f,
                              Vector2.One * TopBarAvatarSize);
        int avatarId = UserSettings.Instance?.AvatarId ?? 0;
        // An id of 0 means no avatar art is chosen, so a generic user icon is drawn at size 50 in
        // the title colour, with the same dimming.
        if (avatarId != 0)
            AvatarArt.DrawLive(ci, avatarId, avatarRect, dim);
        else
            Icons.Draw(ci, "user", center, 50f, new Color(RouteStyle.TitleWarm, dim));

        AvatarArt.DrawFrame(ci, AvatarFrames.Equipped, avatarRect, dim);
        InboxBadge.Draw(ci, BadgeCenter(avatarRect), wiggle, UserSettings.Instance?.FrameDotPending == true);

        if (!offline)
            DrawPresenceDot(ci, PresenceDotCenter(center, radius));

        // Reset so later draws on the same canvas item are not rotated.
        if (degrees != 0f)
            ci.DrawSetTransformMatrix(Transform2D.Identity);
    }

    internal static Vector2 BadgeCenter(Rect2 avatarRect) =>
        avatarRect.Position + new Vector2(avatarRect.Size.X - 2f, 2f);

    internal static bool ShowsInboxDot => InboxClient.UnreadCount > 0;

    /// <summary>
    /// Puts the dot toward the lower right: a radius of 18 gives an offset of (14.96, 17.96).
    /// </summary>
    internal static Vector2 PresenceDotCenter(Vector2 avatarCenter, float radius) =>
        avatarCenter + new Vector2(
            radius * 0.72f + PresenceNudgeRightPx,
            radius * 0.72f + PresenceNudgeDownPx);

    public static bool DrawPresenceDot(CanvasItem ci, Vector2 center,
                                       Color? ringColor = null)
    {
        var state = PresenceState();
        // Returns false so callers know that nothing was drawn.
        if (state == OnlineState.Unavailable)
            return false;
        var ringClear = ringColor ?? RouteStyle.Background;

        if (state == OnlineState.Online)
        {
            OnlineDot.Draw(ci, center, PresenceRadius, ringClear);
            return true;
        }

        // With reduced motion the time is frozen at 0, so the amber alpha stays at 0.55. Otherwise
        // the alpha swings between 0.1 and 1.0, and the other states get the empty-droplet colour.
        float nowSec = MotionSettings.ReducedMotion
            ? 0f : (float)(Time.GetTicksMsec() / 1000d);
        Color inner = state == OnlineState.Connecting
            ? new Color(ConnectingAmber, 0.55f + 0.45f * Mathf.Sin(nowSec * ConnectingPulseHz))
            : RouteStyle.DropletEmpty;
        // A ring 2 px wider, in the background colour by default, is drawn first to set the dot
        // apart from the avatar.
        ci.DrawCircle(center, PresenceRadius + 2f, ringClear);
        ci.DrawCircle(center, PresenceRadius, inner);
        return true;
    }

    private static OnlineState PresenceState()
    {
        bool offlineByChoice = UserSettings.Instance?.OnlineEnabled == false;
        // Turning online off by choice wins over the network state, and a missing service counts
        // as Unavailable.
        return offlineByChoice
            ? OnlineState.Disabled
            : NetworkService.Instance?.State ?? OnlineState.Unavailable;
    }

    public static bool Animating
    {
        get
        {
            // Avatar art or badge motion counts as animating even with reduced motion on.
            if (AvatarMoving || InboxBadge.Moving)
                return true;
            if (MotionSettings.ReducedMotion)
                return false;
            var state = PresenceState();
            // Offline counts as animating although DrawPresenceDot draws it as a static dot.
            return state is OnlineState.Connecting or OnlineState.Offline;
        }
    }

    internal static bool AvatarMoving =>
        AvatarArt.Animates(UserSettings.Instance?.AvatarId ?? 0);
}

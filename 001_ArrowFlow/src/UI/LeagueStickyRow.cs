/*
 * Draws one league row whose static text lives on the row itself and whose animated parts live in
 * a child motion layer. SetRow works out the row's rectangle, skips everything when nothing
 * changed, and otherwise passes the entry, rectangle and scale to the layer and queues a redraw.
 * The layer registers with the host while it is in the tree and reads the host's MotionTime when
 * drawing. It recomputes its slot positions on Configure and on resize.
 */
using System;
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI;

/// <summary>One sticky-ranking row. Text content redraws only when the row's state changes;
/// <see cref="RowMotionLayer"/> is driven by the host's shared clock.</summary>
internal partial class LeagueStickyRow : Control
{
    private LiveLeagueEntry _entry;
    private RowResult? _result;
    private Rect2 _row;
    private float _scale = 1f;
    private RowMotionLayer _layer;

    internal LeagueScreen Host;
    internal Rect2 RowRect => _row;

    public LeagueStickyRow()
    {
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Ready()
    {
        _layer = new RowMotionLayer
        {
            Name = "Motion",
            Host = Host,
            IsSticky = true,
        };
        _layer.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(_layer);
    }

    internal void SetRow(LiveLeagueEntry entry, RowResult? result, float x, float y, float width,
        float scale = 1f)
    {
        // The row runs from y down to 12 pixels above the bottom edge: with Size.Y of 100 and y of
        // 20, the height is 68.
        var row = new Rect2(x, y, width, Size.Y - y - 12f);
        // Redrawing is skipped only when the entry, result, rectangle and scale all equal the
        // stored values.
        if (entry == _entry && result == _result && row == _row && scale == _scale)
        {
            return;
        }

        _entry = entry;
        _result = result;
        _row = row;
        _scale = scale;
        // The layer is created in _Ready, so a call made before then updates only this row's
        // fields.
        _layer?.Configure(entry, row, scale);
        QueueRedraw();
    }

    public override void _Draw()
    {
        DrawRect(new Rect2(Vector2.Zero, Size), RouteStyle.Background);
        LeagueRow.DrawRowContent(this, _row, _entry, true, _result, _scale);
    }
}

/// <summary>The animated layer of one row: the rank ribbon, the league medal, the moving avatar
/// and the online dot. Seeds derive from the row's league rank, so the main and the sticky copy
/// of a row draw the same ribbon.</summary>
internal partial class RowMotionLayer : Control
{
    internal LeagueScreen Host;
    internal bool IsSticky;
    private LiveLeagueEntry _entry;
    private Rect2? _area;
    private Vector2 _ribbonCenter;
    private Vector2 _medalCenter;
    private Rect2 _avatarTile;
    private float _medalSize;
    private float _scale = 1f;

    private const int RibbonSeedBase = 100;
    private const int MedalSeedBase = 200;

    public RowMotionLayer()
    {
        MouseFilter = MouseFilterEnum.Ignore;
    }

    /// <summary>
    /// Clamping keeps the cast within int range: rank 7 gives 107 here and 207 for the medal, and a
    /// negative rank gives the base value.
    /// </summary>
    internal static int RibbonSeed(long rank) => RibbonSeedBase + (int)Math.Clamp(rank, 0, 1_000_000);
    internal static int MedalSeed(long rank) => MedalSeedBase + (int)Math.Clamp(rank, 0, 1_000_000);

    public override void _EnterTree()
    {
        Host?.RegisterMotion(this);
    }

    public override void _ExitTree()
    {
        Host?.UnregisterMotion(this);
    }

    public override void _Ready()
    {
        // A resize matters only when no area was given, since Recompute then falls back to the
        // layer's own size.
        Resized += Recompute;
    }

    internal void Configure(LiveLeagueEntry entry, Rect2? area = null, float scale = 1f)
    {
        _entry = entry;
        _area = area;
        _scale = scale;
        Recompute();
    }

    private void Recompute()
    {
        LeagueRow.RowSlots slots = LeagueRow.Slots(_area ?? new Rect2(Vector2.Zero, Size), _entry.Score, _scale);
        _ribbonCenter = slots.RankCenter;
        _medalCenter = slots.MedalCenter;
        _medalSize = slots.MedalSize;
        _avatarTile = slots.Avatar;
        QueueRedraw();
    }

    public override void _Draw()
    {
        // Without a host the time stays at zero.
        double time = Host?.MotionTime ?? 0d;
        if (LeagueRow.HasRibbon(_entry.Rank))
        {
            LeagueArt.DrawRibbon(this, _ribbonCenter, _entry.Rank, 1.5f * _scale, time,
                RibbonSeed(_entry.Rank), true);
        }
        LeagueArt.DrawMedal(this, _medalCenter, _medalSize, time, MedalSeed(_entry.Rank), true);
        if (LeagueRow.AvatarMoves(_entry))
        {
            // The flag is true for every sticky copy and for the player's own row.
            LeagueRow.DrawAvatar(this, _entry, _avatarTile, IsSticky || _entry.IsPlayer, _scale);
        }
        LeagueRow.DrawOnlineDot(this, _entry, _avatarTile, IsSticky || _entry.IsPlayer);
    }
}

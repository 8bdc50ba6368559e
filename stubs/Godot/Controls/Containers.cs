// Plain stand-in for the Godot engine (GodotSharp 4.6), written from the game's callers: Container and the plain
// container layouts (box, margin, panel, center, grid, scroll), re-sorted at the next flush when sizes change.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public partial class Container : Control
{
    public new class SignalName : Control.SignalName
    {
        public static readonly StringName PreSortChildren = "pre_sort_children";
        public static readonly StringName SortChildren = "sort_children";
    }
    public new class MethodName : Control.MethodName
    {
        public static readonly StringName QueueSort = "queue_sort";
    }
    public new class PropertyName : Control.PropertyName { }

    public const long NotificationPreSortChildren = 50;
    public const long NotificationSortChildren = 51;

    public event Action PreSortChildren { add => AddSignalHandler(SignalName.PreSortChildren, value); remove => RemoveSignalHandler(SignalName.PreSortChildren, value); }
    public event Action SortChildren { add => AddSignalHandler(SignalName.SortChildren, value); remove => RemoveSignalHandler(SignalName.SortChildren, value); }

    private bool _sortPending;

    public Container()
    {
        MouseFilter = MouseFilterEnum.Pass;
    }

    public virtual int[] _GetAllowedSizeFlagsHorizontal() => System.Array.Empty<int>();
    public virtual int[] _GetAllowedSizeFlagsVertical() => System.Array.Empty<int>();

    public void QueueSort()
    {
        if (!IsInsideTree() || _sortPending) return;
        _sortPending = true;
        MessageQueue.Push(this, DoSort);
    }

    private void DoSort()
    {
        _sortPending = false;
        if (!IsInsideTree()) return;
        Guard(() => NotificationCore((int)NotificationPreSortChildren));
        Emit(SignalName.PreSortChildren);
        Guard(() => NotificationCore((int)NotificationSortChildren));
        Guard(LayoutChildren);
        Emit(SignalName.SortChildren);
    }

    /// <summary>Places the children (the container's own layout).</summary>
    internal virtual void LayoutChildren() { }

    /// <summary>The children the layout places: visible controls that are not top-level.</summary>
    internal List<Control> SortableChildren()
        => ChildList.OfType<Control>().Where(c => c.Visible && !c.TopLevel).ToList();

    internal void ChildMinimumSizeChanged()
    {
        UpdateMinimumSize();
        QueueSort();
    }

    internal override void ChildAdded(Node child)
    {
        if (child is Control) { UpdateMinimumSize(); QueueSort(); }
    }

    internal override void ChildRemoved(Node child)
    {
        if (child is Control) { UpdateMinimumSize(); QueueSort(); }
    }

    internal override void ChildMoved(Node child)
    {
        if (child is Control) QueueSort();
    }

    internal override void OwnSizeChanged() => QueueSort();

    internal override void NotificationCore(int what)
    {
        base.NotificationCore(what);
        if (what is (int)NotificationEnterTree or (int)NotificationThemeChanged or (int)NotificationVisibilityChanged) QueueSort();
    }

    /// <summary>Fits a child in a rect by its size flags (fill, or shrink to its minimum at begin/center/end).</summary>
    public void FitChildInRect(Control child, Rect2 rect)
    {
        // Godot rejects a child whose parent is not this container, and it mirrors the
        // shrink-begin and shrink-end placement in right-to-left layout. This stub places any
        // control it is given and always uses left-to-right placement.
        var min = child.GetCombinedMinimumSize();
        var r = rect;
        if ((child.SizeFlagsHorizontal & SizeFlags.Fill) == 0)
        {
            r.Size = new Vector2(min.X, r.Size.Y);
            if ((child.SizeFlagsHorizontal & SizeFlags.ShrinkEnd) != 0) r.Position = new Vector2(rect.Position.X + rect.Size.X - min.X, r.Position.Y);
            else if ((child.SizeFlagsHorizontal & SizeFlags.ShrinkCenter) != 0) r.Position = new Vector2(rect.Position.X + MathF.Floor((rect.Size.X - min.X) / 2), r.Position.Y);
        }
        if ((child.SizeFlagsVertical & SizeFlags.Fill) == 0)
        {
            r.Size = new Vector2(r.Size.X, min.Y);
            if ((child.SizeFlagsVertical & SizeFlags.ShrinkEnd) != 0) r.Position = new Vector2(r.Position.X, rect.Position.Y + rect.Size.Y - min.Y);
            else if ((child.SizeFlagsVertical & SizeFlags.ShrinkCenter) != 0) r.Position = new Vector2(r.Position.X, rect.Position.Y + MathF.Floor((rect.Size.Y - min.Y) / 2));
        }
        child.SetAnchorsPresetQuiet();
        child.Rotation = 0;
        child.Scale = Vector2.One;
        child.Position = r.Position;
        child.Size = r.Size;
    }
}

public partial class Control
{
    /// <summary>Anchors all at the top-left, as a container's set_rect leaves them.</summary>
    internal void SetAnchorsPresetQuiet()
    {
        for (int i = 0; i < 4; i++) _anchor[i] = 0;
    }
}

public partial class BoxContainer : Container
{
    public enum AlignmentMode : long { Begin = 0, Center = 1, End = 2 }

    private AlignmentMode _alignment;
    private bool _vertical;

    public AlignmentMode Alignment { get => _alignment; set { _alignment = value; QueueSort(); } }
    public bool Vertical { get => _vertical; set { _vertical = value; UpdateMinimumSize(); QueueSort(); } }

    internal virtual bool IsVertical => _vertical;

    private int Separation => GetThemeConstant("separation");

    public Control AddSpacer(bool begin)
    {
        var c = new Control { MouseFilter = MouseFilterEnum.Ignore };
        if (IsVertical) c.SizeFlagsVertical = SizeFlags.ExpandFill; else c.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        AddChild(c);
        if (begin) MoveChild(c, 0);
        return c;
    }

    internal override Vector2 EngineMinimumSize()
    {
        var kids = SortableChildren();
        float main = 0, cross = 0;
        foreach (var c in kids)
        {
            var m = c.GetCombinedMinimumSize();
            main += IsVertical ? m.Y : m.X;
            cross = Math.Max(cross, IsVertical ? m.X : m.Y);
        }
        if (kids.Count > 1) main += Separation * (kids.Count - 1);
        return IsVertical ? new Vector2(cross, main) : new Vector2(main, cross);
    }

    internal override void LayoutChildren()
    {
        var kids = SortableChildren();
        if (kids.Count == 0) return;
        bool v = IsVertical;
        int sep = Separation;
        float avail = v ? Size.Y : Size.X;
        float crossSize = v ? Size.X : Size.Y;
        var mins = kids.Select(c => v ? c.GetCombinedMinimumSize().Y : c.GetCombinedMinimumSize().X).ToArray();
        var expand = kids.Select(c => ((v ? c.SizeFlagsVertical : c.SizeFlagsHorizontal) & SizeFlags.Expand) != 0).ToArray();
        float total = mins.Sum() + sep * (kids.Count - 1);
        var sizes = (float[])mins.Clone();
        float extra = Math.Max(0, avail - total);
        bool anyExpand = expand.Any(e => e);

        if (anyExpand && extra > 0)
        {
            // Space for the expanding children, shared by stretch ratio; a child whose share is below its minimum
            // keeps its minimum and leaves the sharing.
            var active = Enumerable.Range(0, kids.Count).Where(i => expand[i]).ToList();
            float space = extra + active.Sum(i => mins[i]);
            bool changed = true;
            while (changed && active.Count > 0)
            {
                changed = false;
                float ratioSum = active.Sum(i => kids[i].SizeFlagsStretchRatio);
                foreach (int i in active.ToList())
                {
                    float share = ratioSum > 0 ? space * kids[i].SizeFlagsStretchRatio / ratioSum : 0;
                    if (share < mins[i])
                    {
                        sizes[i] = mins[i];
                        space -= mins[i];
                        active.Remove(i);
                        changed = true;
                    }
                }
            }
            float rs = active.Sum(i => kids[i].SizeFlagsStretchRatio);
            foreach (int i in active) sizes[i] = rs > 0 ? space * kids[i].SizeFlagsStretchRatio / rs : 0;
        }

        float ofs = 0;
        if (!anyExpand)
        {
            float used = sizes.Sum() + sep * (kids.Count - 1);
            if (_alignment == AlignmentMode.Center) ofs = MathF.Floor((avail - used) / 2);
            else if (_alignment == AlignmentMode.End) ofs = avail - used;
        }

        for (int i = 0; i < kids.Count; i++)
        {
            var rect = v ? new Rect2(0, ofs, crossSize, sizes[i]) : new Rect2(ofs, 0, sizes[i], crossSize);
            FitChildInRect(kids[i], rect);
            ofs += sizes[i] + sep;
        }
    }
}

public partial class VBoxContainer : BoxContainer
{
    internal override bool IsVertical => true;
}

public partial class HBoxContainer : BoxContainer
{
    internal override bool IsVertical => false;
}

public partial class MarginContainer : Container
{
    private (int L, int T, int R, int B) Margins()
        => (GetThemeConstant("margin_left"), GetThemeConstant("margin_top"), GetThemeConstant("margin_right"), GetThemeConstant("margin_bottom"));

    internal override Vector2 EngineMinimumSize()
    {
        var (l, t, r, b) = Margins();
        var max = Vector2.Zero;
        foreach (var c in SortableChildren()) max = max.Max(c.GetCombinedMinimumSize());
        return max + new Vector2(l + r, t + b);
    }

    internal override void LayoutChildren()
    {
        var (l, t, r, b) = Margins();
        var rect = new Rect2(l, t, Size.X - l - r, Size.Y - t - b);
        foreach (var c in SortableChildren()) FitChildInRect(c, rect);
    }
}

public partial class PanelContainer : Container
{
    public PanelContainer()
    {
        MouseFilter = MouseFilterEnum.Stop;
    }

    private StyleBox Panel => GetThemeStylebox("panel");

    internal override Vector2 EngineMinimumSize()
    {
        var max = Vector2.Zero;
        foreach (var c in SortableChildren()) max = max.Max(c.GetCombinedMinimumSize());
        return max + Panel.GetMinimumSize();
    }

    internal override void LayoutChildren()
    {
        var sb = Panel;
        var rect = new Rect2(sb.GetMargin(Side.Left), sb.GetMargin(Side.Top),
            Size.X - sb.GetMargin(Side.Left) - sb.GetMargin(Side.Right), Size.Y - sb.GetMargin(Side.Top) - sb.GetMargin(Side.Bottom));
        foreach (var c in SortableChildren()) FitChildInRect(c, rect);
    }
}

public partial class CenterContainer : Container
{
    private bool _useTopLeft;
    public bool UseTopLeft { get => _useTopLeft; set { _useTopLeft = value; QueueSort(); } }

    internal override Vector2 EngineMinimumSize()
    {
        if (_useTopLeft) return Vector2.Zero;
        var max = Vector2.Zero;
        foreach (var c in SortableChildren()) max = max.Max(c.GetCombinedMinimumSize());
        return max;
    }

    internal override void LayoutChildren()
    {
        foreach (var c in SortableChildren())
        {
            var m = c.GetCombinedMinimumSize();
            // In top-left mode Godot floors half the minimum size before negating it, so a 5 by 5
            // child is placed at (-2, -2). This stub leaves the halves unrounded, so the same
            // child lands at (-2.5, -2.5).
            var pos = _useTopLeft ? -m / 2 : ((Size - m) / 2).Floor();
            FitChildInRect(c, new Rect2(pos, m));
        }
    }
}

public partial class GridContainer : Container
{
    private int _columns = 1;
    public int Columns { get => _columns; set { _columns = Math.Max(1, value); UpdateMinimumSize(); QueueSort(); } }

    private (float[] Cols, float[] Rows) Measure(List<Control> kids)
    {
        int rows = (kids.Count + _columns - 1) / _columns;
        var cols = new float[_columns];
        var rowH = new float[rows];
        for (int i = 0; i < kids.Count; i++)
        {
            var m = kids[i].GetCombinedMinimumSize();
            cols[i % _columns] = Math.Max(cols[i % _columns], m.X);
            rowH[i / _columns] = Math.Max(rowH[i / _columns], m.Y);
        }
        return (cols, rowH);
    }

    internal override Vector2 EngineMinimumSize()
    {
        var kids = SortableChildren();
        if (kids.Count == 0) return Vector2.Zero;
        var (cols, rows) = Measure(kids);
        int usedCols = Math.Min(_columns, kids.Count);
        return new Vector2(cols.Sum() + GetThemeConstant("h_separation") * (usedCols - 1), rows.Sum() + GetThemeConstant("v_separation") * (rows.Length - 1));
    }

    internal override void LayoutChildren()
    {
        var kids = SortableChildren();
        if (kids.Count == 0) return;
        var (cols, rows) = Measure(kids);
        int hs = GetThemeConstant("h_separation"), vs = GetThemeConstant("v_separation");
        var expandCols = Enumerable.Range(0, _columns).Where(c => kids.Where((k, i) => i % _columns == c).Any(k => (k.SizeFlagsHorizontal & SizeFlags.Expand) != 0)).ToList();
        var expandRows = Enumerable.Range(0, rows.Length).Where(r => kids.Where((k, i) => i / _columns == r).Any(k => (k.SizeFlagsVertical & SizeFlags.Expand) != 0)).ToList();
        int usedCols = Math.Min(_columns, kids.Count);
        float extraW = Size.X - (cols.Sum() + hs * (usedCols - 1));
        float extraH = Size.Y - (rows.Sum() + vs * (rows.Length - 1));
        // Godot gives every expanded column the same total width: the space left after the
        // non-expanding columns, divided among them, dropping any column whose minimum is larger
        // than its share. This stub adds an equal extra to each expanded column's own minimum, so
        // expanded columns with minimums of 40 and 100 and 60 spare pixels end at 70 and 130 here,
        // not 100 and 100 as in Godot. Rows are handled the same way on the next line.
        if (extraW > 0 && expandCols.Count > 0) foreach (int c in expandCols) cols[c] += extraW / expandCols.Count;
        if (extraH > 0 && expandRows.Count > 0) foreach (int r in expandRows) rows[r] += extraH / expandRows.Count;
        for (int i = 0; i < kids.Count; i++)
        {
            int c = i % _columns, r = i / _columns;
            float x = cols.Take(c).Sum() + hs * c;
            float y = rows.Take(r).Sum() + vs * r;
            FitChildInRect(kids[i], new Rect2(x, y, cols[c], rows[r]));
        }
    }
}

/// <summary>A plain panel: it draws its stylebox (nothing here) and stops the mouse.</summary>
public partial class Panel : Control
{
    internal override Vector2 EngineMinimumSize() => GetThemeStylebox("panel").GetMinimumSize();
}

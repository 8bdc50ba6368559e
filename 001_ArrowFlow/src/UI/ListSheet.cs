using System;
using System.Collections.Generic;
using System.Linq;
using ArrowFlow.Core;
using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// A dismissible titled list — a <see cref="BottomDrawer"/> whose body is a canvas heading over a
/// scrolling stack of fixed-height rows. The base draws the direct rows (DrawRow); a subclass whose
/// needs don't fit one-canvas-per-row overrides BuildContent and drives the inherited List/Scroll.
/// </summary>
internal abstract partial class ListSheet : BottomDrawer
{
    internal const string DoneLabel = "Done";
    private const float HeadHeight = 92f;
    /// <summary>The empty note's baseline.</summary>
    private const float NoteBaseline = 132f;
    private const float RowGap = 12f;
    private const float RowRadius = 20f;

    private MyDuelsCanvas _head;
    private ScrollContainer _scroll;
    private MyDuelsCanvas _list;

    protected abstract string Heading { get; }
    protected abstract int RowCount { get; }
    protected abstract float RowHeight { get; }
    protected abstract void DrawRow(CanvasItem ci, int index, Rect2 rect);

    /// <summary>Whether a drawer that isn't being freed hangs under any of <paramref name="hosts"/> —
    /// the surface's Escape check.</summary>
    internal static bool DrawerOpenUnder(params Node[] hosts) =>
        hosts.Any(h => h != null && h.GetChildren().OfType<BottomDrawer>().Any(d => !d.IsQueuedForDeletion()));

    /// <summary>What the empty list reads — null says nothing.</summary>
    protected virtual string EmptyNote => null;

    protected virtual void BuildRows() { }

    protected override string ActionLabel => DoneLabel;
    protected override string ActionName => "DoneBtn";
    /// <summary>The node a subclass adds its tappable rows to.</summary>
    protected Control List => _list;
    /// <summary>
    /// Each row sits RowHeight plus RowGap below the previous one; with RowHeight 80 row 2 starts
    /// at 184.
    /// </summary>
    protected Rect2 RowRect(int index) => new(0f, index * (RowHeight + RowGap), ContentWidth, RowHeight);

    // Named mirrors, readable without relying on GetChild indices.
    internal ScrollContainer Scroll => _scroll;
    internal float ListHeight => _list.CustomMinimumSize.Y;

    protected override void BuildContent()
    {
        _head = new MyDuelsCanvas(DrawHead) { Name = "Head" };
        AddChild(_head);

        _scroll = new ScrollContainer { Name = "ListScroll", HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled, VerticalScrollMode = ScrollContainer.ScrollMode.Auto };
        _list = new MyDuelsCanvas(DrawRows) { Name = "List" };
        // The list is as tall as its rows plus the gaps between them, with no trailing gap; three
        // rows of 80 give 3*92-12 = 264. No rows gives zero height rather than -12.
        _list.CustomMinimumSize = new Vector2(ContentWidth, RowCount == 0 ? 0f : RowCount * (RowHeight + RowGap) - RowGap);
        _scroll.AddChild(_list);
        AddChild(_scroll);
        // Drags on the scroll area pan the list; the row buttons pass mouse events through so the
        // drag still reaches it.
        DragScroll = _scroll;

        // Rows are added after _list exists and before layout, so a subclass may rely on List
        // being ready.
        BuildRows();
        ApplyLayout();
    }

    protected override void ApplyLayout()
    {
        _head.Size = new Vector2(ContentWidth, HeadHeight);
        // The scroll gets whatever height is left below the heading, never negative when the
        // drawer is shorter than the heading.
        _scroll.Size = ScrollSize(_scroll, Mathf.Max(0f, ContentHeight - HeadHeight));
    }
    protected override void MoveContent(float top)
    {
        _head.Position = new Vector2(40f, top + 48f);
        // The scroll starts exactly HeadHeight below the heading, so the two never overlap.
        _scroll.Position = new Vector2(40f, top + 48f + HeadHeight);
    }

    protected override void OnAction() => Dismiss();

    /// <summary>An invisible button over a row — a press after dismissal or one that was a swipe is
    /// ignored.</summary>
    protected Button AddRowButton(string name, int index, Action onPressed)
    {
        Button b = new Button { Name = name };
        // Pass lets a press that starts on a row also drive the scroll, so a swipe over rows still
        // scrolls.
        b.MouseFilter = Control.MouseFilterEnum.Pass;
        b.Position = RowRect(index).Position;
        b.Size = RowRect(index).Size;
        // One empty stylebox for every state keeps the button invisible, so the row drawn under it
        // shows through.
        StyleBoxEmpty empty = new StyleBoxEmpty();
        foreach (string state in new[] { "normal", "hover", "pressed", "focus" })
            b.AddThemeStyleboxOverride(state, empty);
        b.Pressed += () =>
        {
            // PressWasSwipe drops the press that ends a drag, so scrolling never selects a row.
            if (!Dismissed && !PressWasSwipe) onPressed();
        };
        _list.AddChild(b);
        return b;
    }

    private void DrawHead(Control head)
    {
        float w = head.Size.X;
        DrawCentered(head, UiType.Bold, BottomDrawer.TitleSize, Heading, 50f, w, RouteStyle.TextDark);
        // The note only shows for an empty list and a non-null EmptyNote.
        if (RowCount == 0 && EmptyNote is { } note)
            DrawCentered(head, UiType.Medium, UiType.Body, note, NoteBaseline, w, RouteStyle.TitleWarm);
    }

    private static void DrawCentered(CanvasItem ci, Font font, int size, string text, float baseline, float width, Color color)
    {
        // The text is shortened to fit before measuring, so the centring uses the width actually
        // drawn.
        text = UiType.Ellipsize(font, text, size, width);
        float x = (width - font.GetStringSize(text, HorizontalAlignment.Left, -1, size).X) / 2f;
        ci.DrawString(font, new Vector2(x, baseline), text, HorizontalAlignment.Left, -1, size, color);
    }

    private void DrawRows(Control list)
    {
        for (int i = 0; i < RowCount; i++)
        {
            Rect2 r = RowRect(i);
            CanvasDrawing.DrawRoundedFlatRect(list, r, RouteStyle.PanelInset, RowRadius);
            DrawRow(list, i, r);
        }
    }

    internal int ShownRows => RowCount;
    internal string HeadingText => Heading;
    internal List<float> RowButtonTops() => _list.GetChildren().OfType<Button>().Select(b => b.Position.Y).ToList();
}

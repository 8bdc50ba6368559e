/*
 * Builds the level track's content for a level range: Configure replaces every child node, sizes
 * the control to fit them and queues a redraw, and _Draw paints the band from the positions
 * Configure set. _Draw reads Nodes and _currentIndex, so it draws nothing until Configure has
 * added at least one node.
 */
using System.Collections.Generic;
using Godot;
using ArrowFlow.Gameplay;

namespace ArrowFlow.UI;

// The scrolled content of the level track: one LevelTrackNode per level plus
// the band drawn behind them (pale track, a glow ramp into the current node,
// and the upcoming section fading out at the right end).
public partial class TrackContent : Control
{
    private const float NodeSize = 70f;

    public readonly List<LevelTrackNode> Nodes = new();

    // Index of the highlighted (current-level) node within the window.
    private int _currentIndex;
    private float _cellStep;

    public TrackContent()
    {
        // Mouse input falls through to the parent LevelTrackRow, which finds the pressed node
        // itself by checking each node's global rect.
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public void Configure(int first, int last, int current, float cellStep, float edgePad,
                          float completedAlpha, float lockedAlpha)
    {
        // QueueFree deletes only at frame end, so the list is cleared now to keep hit tests and
        // drawing off the old nodes.
        foreach (var node in Nodes) node.QueueFree();
        Nodes.Clear();

        _cellStep = cellStep;
        int count = last - first + 1;
        // Example: levels 1..16 with edgePad 43 and cellStep 86 give 86 + 15*86 + 70 = 1446 px
        // wide.
        CustomMinimumSize = new Vector2(edgePad * 2f + (count - 1) * cellStep + NodeSize, NodeSize);
        // Setting Size as well as the minimum lets the scroll range follow the new width right
        // away.
        Size = CustomMinimumSize;

        for (int i = 0; i < count; i++)
        {
            int levelId = first + i;
            // With current 5, levels 1..4 are Completed, 5 is Current and 6 onward are Locked.
            var state = levelId == current ? LevelTrackNodeState.Current
                      : levelId < current ? LevelTrackNodeState.Completed : LevelTrackNodeState.Locked;
            var node = new LevelTrackNode
            {
                LevelId = levelId,
                State = state,
                Hard = HomeScreen.IsHard(levelId),
                Position = new Vector2(edgePad + i * cellStep, 0f),
                Size = new Vector2(NodeSize, NodeSize),
                Modulate = new Color(1f, 1f, 1f, state == LevelTrackNodeState.Completed ? completedAlpha : state == LevelTrackNodeState.Current ? 1f : lockedAlpha),
            };
            if (state == LevelTrackNodeState.Current) _currentIndex = i;
            Nodes.Add(node);
            AddChild(node);
        }
        QueueRedraw();
    }

    public override void _Draw()
    {
        if (Nodes.Count == 0) return;

        float top = (NodeSize - LevelTrackRow.TrackHeight) / 2f;
        float half = NodeSize / 2f;
        // The band runs between node centres, not node edges.
        float start = Nodes[0].Position.X + half;
        float end = Nodes[Nodes.Count - 1].Position.X + half;
        float currentX = Nodes[_currentIndex].Position.X + half;

        DrawRect(new Rect2(start, top, end - start, LevelTrackRow.TrackHeight), RouteStyle.TrackPale);

        // Glow ramp leading into the current node.
        if (currentX > start)
        {
            // Twelve strips span at most the 30 px before the current node's centre, each 2.5 px
            // at full length.
            float rampStart = Mathf.Max(start, currentX - 30f);
            const int steps = 12;
            float width = (currentX - rampStart) / steps;
            for (int i = 0; i < steps; i++)
            {
                Color color = RouteStyle.TrackPale.Lerp(RouteStyle.TrackGlow, (i + 0.5f) / steps);
                // The extra pixel overlaps neighbouring strips so no seams show between them.
                DrawRect(new Rect2(rampStart + i * width, top, width + 1f, LevelTrackRow.TrackHeight), color);
            }
        }

        // Upcoming section, fading out over the last 30px.
        if (end > currentX)
        {
            float fadeStart = Mathf.Max(currentX, end - 30f);
            if (fadeStart > currentX)
                DrawRect(new Rect2(currentX, top, fadeStart - currentX, LevelTrackRow.TrackHeight), RouteStyle.TrackAhead);
            const int steps = 12;
            float width = (end - fadeStart) / steps;
            for (int i = 0; i < steps; i++)
            {
                var color = new Color(RouteStyle.TrackAhead, 1f - (i + 0.5f) / steps);
                DrawRect(new Rect2(fadeStart + i * width, top, width + 1f, LevelTrackRow.TrackHeight), color);
            }
        }
    }
}

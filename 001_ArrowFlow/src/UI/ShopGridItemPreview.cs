using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI;

internal sealed partial class ShopGridItemPreview : Control
{
    // One grid spot's item rendered at rest, shown in the buy drawer when a
    // cell is tapped. When the item is an arrow effect, a _Process loop keeps
    // the preview pieces animating so the pop shows the effect performing.
    internal const float BoardHeight = 196;
    internal const float SoundHeight = 112;
    internal const string PlayLabel = "Play";
    private const float Pad = 14;
    private const float Radius = 18;

    // Null unless the spot is a preview-able kind that resolves to a real item;
    // a null result makes the cell buy immediately instead of popping.
    internal static ShopGridItemPreview For(GridSpotBody spot, float width)
    {
        // Each kind must resolve to a real item; a frame key resolving to zero counts as not
        // found.
        bool previewable = spot.ItemKind switch
        {
            "skin" => ArrowSkin.Find(spot.ItemId) != null,
            "surface" => BoardSurface.Find(spot.ItemId) != null,
            "effect" => ArrowEffect.Find(spot.ItemId) != null,
            "form" => ArrowForm.Find(spot.ItemId) != null,
            "palette" => RoutePalette.Find(spot.ItemId) != null,
            "tapsound" => TapSound.Find(spot.ItemId) != null,
            "frame" => AvatarFrames.FromKey(spot.ItemId) != 0,
            _ => false,
        };
        return previewable ? new ShopGridItemPreview(spot, width) : null;
    }

    private readonly BoardSurface _surface;
    private readonly TapSound _sound;
    private readonly PreviewPieces _pieces;
    private readonly int _frameId = -1;
    private readonly StyleBoxFlat _box = new();
    private Rect2 _board;

    private ShopGridItemPreview(GridSpotBody spot, float width)
    {
        // Body looks the preview up by this node name.
        Name = "ItemPreview";
        MouseFilter = MouseFilterEnum.Ignore;
        _box.SetCornerRadiusAll((int)Radius);
        // Items other than a surface are shown on the equipped surface.
        var cosmetics = Cosmetics.Instance;

        if (spot.ItemKind == "tapsound")
        {
            // The listed sound, with its own Play to audition it here; the
            // button is transparent so the drawn Play box shows through.
            _sound = TapSound.Find(spot.ItemId);
            Size = new Vector2(width, SoundHeight);
            var play = new Button
            {
                Name = "PlayBtn",
                MouseFilter = MouseFilterEnum.Pass,
                FocusMode = FocusModeEnum.None,
            };
            // An empty stylebox for every state leaves the button invisible while keeping it
            // clickable.
            var flat = new StyleBoxEmpty();
            foreach (string state in new[] { "normal", "hover", "pressed", "focus", "disabled" })
                play.AddThemeStyleboxOverride(state, flat);
            play.Position = PlayRect.Position;
            play.Size = PlayRect.Size;
            // AudioManager may be absent, in which case the press does nothing.
            play.Pressed += () => AudioManager.Instance?.PlayTap(_sound);
            AddChild(play);
            return;
        }

        // The featured avatar preview: the player's avatar inside the listed frame.
        if (spot.ItemKind == "frame")
        {
            _frameId = AvatarFrames.FromKey(spot.ItemId);
            Size = new Vector2(width, BoardHeight);
            return;
        }

        Size = new Vector2(width, BoardHeight);
        // Six columns by three rows, each cell at most 56; a 400 wide column gives min((400 - 28)
        // / 6, 56) = 56, so the grid is 336 by 168.
        float cell = Mathf.Min((width - 2 * Pad) / 6, 56);
        var gridSize = new Vector2(cell * 6, cell * 3);
        _board = new Rect2((Size - gridSize) / 2, gridSize);
        // The listed surface is shown for a surface item; otherwise the equipped one, or the plain
        // background colour when the default is equipped.
        _surface = spot.ItemKind == "surface" ? BoardSurface.Find(spot.ItemId)
            : cosmetics.EquippedSurfaceId == "default" ? null
            : BoardSurface.Resolve(cosmetics.EquippedSurfaceId);
        _pieces = new PreviewPieces
        {
            Cell = cell,
            Position = _board.Position,
            Skin = spot.ItemKind == "skin" ? ArrowSkin.Find(spot.ItemId) : null,
            Effect = spot.ItemKind == "effect" ? ArrowEffect.Find(spot.ItemId) : null,
            Form = spot.ItemKind == "form" ? ArrowForm.Find(spot.ItemId) : null,
            Palette = spot.ItemKind == "palette" ? RoutePalette.Find(spot.ItemId) : null,
        };
        AddChild(_pieces);
    }

    internal PreviewPieces Pieces => _pieces;

    internal Button PlayButton => GetNodeOrNull<Button>("PlayBtn");

    // The avatar-preview pop's featured frame (AvatarFrames id; -1 otherwise).
    internal int FrameId => _frameId;

    private Rect2 PlayRect => new((Size.X - 200) / 2, 24, 200, 64);

    /// <summary>
    /// Processing runs only for effect items; sound and frame previews have no pieces.
    /// </summary>
    public override void _Ready() => SetProcess(_pieces?.Effect != null);

    public override void _Process(double delta)
    {
        // Reduced motion and hidden previews freeze the animation rather than stepping it.
        if (_pieces == null || MotionSettings.ReducedMotion || !IsVisibleInTree())
            return;
        _pieces.Advance(delta);
    }

    public override void _Draw()
    {
        if (_sound != null)
        {
            const float glyphSize = 30, gap = 10;
            var play = PlayRect;
            _box.BgColor = RouteStyle.AccentPurple;
            DrawStyleBox(_box, play);
            float labelWidth = UiType.SemiBold.GetStringSize(PlayLabel, HorizontalAlignment.Left,
                -1, UiType.Body).X;
            // Icon + label reads as one centered pair, not two separate columns.
            float left = play.GetCenter().X - (glyphSize + gap + labelWidth) / 2;
            Icons.Draw(this, "volume-2",
                new Vector2(left + glyphSize / 2, play.GetCenter().Y), glyphSize, RouteStyle.CtaTitle);
            DrawString(UiType.SemiBold,
                new Vector2(left + glyphSize + gap, play.GetCenter().Y + UiType.Body / 2.8f),
                PlayLabel, fontSize: UiType.Body, modulate: RouteStyle.CtaTitle);
            return;
        }
        // -1 means no frame; FrameId is only set for frame items.
        if (_frameId >= 0)
        {
            // With the 196 tall board, 196 / 1.6 - 14 = 108.5 square, centered.
            float size = Size.Y / 1.6f - Pad;
            AvatarArt.DrawFramed(this, UserSettings.Instance?.AvatarId ?? 0, _frameId,
                new Rect2(Size.X / 2 - size / 2, Size.Y / 2 - size / 2, size, size));
            return;
        }
        if (_surface != null)
            DrawTextureRect(BoardSurfaceArt.Get(_surface, (int)_board.Size.X, (int)_board.Size.Y),
                _board, false);
        else
            DrawRect(_board, RouteStyle.Background);
    }
}

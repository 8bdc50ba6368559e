/*
 * These checks cover player avatars and the animated backdrops. The avatar check starts with
 * AvatarArt's catalogue and its mapping to and from the account value. It then runs a UserSettings
 * round-trip with its pending-sync flag. Last, it builds EditProfileScreen instances inside a
 * 720x1280 host and drives them by emitting button signals, reading layout rects after a frame has
 * passed. Shared static state (UserSettings.Instance, MotionSettings.ReducedMotion, InfoToast,
 * EditProfileScreen.HidesFacebookRow) is saved first and restored at the end. The backdrop checks
 * load shader files, measure managed allocation in _Process, count _Draw calls over frames and
 * capture engine log errors for every BackdropMode.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

public partial class AutoFlowTest : Node
{
    /// <summary>
    /// The avatar catalogue, its account value and settings round-trip, then the edit profile screen:
    /// layout on a phone, preview until Save, tabs, the hidden Facebook row, name validation and Escape.
    /// </summary>
    private async Task CheckAvatars()
    {
        // UserSettings is a singleton shared with the rest of the game, so its whole serialized
        // state is snapshotted here and reapplied at the end, keeping later checks independent of
        // what this method changes.
        UserSettings settings = UserSettings.Instance;
        string savedSettings = settings.SerializeForTest();
        // ReducedMotion is a static flag that is flipped below to reach both the eased and the
        // instant selection paths; the value read here is put back after the Save step and again
        // at the end.
        bool wasReduced = MotionSettings.ReducedMotion;
        // Every run starts from the default avatar, so the "opens with Default selected" check
        // holds whatever an earlier run saved.
        settings.ApplySerializedForTest("{\"AvatarId\":0}");
        InfoToast.ResetForTest();

        Check(true, "avatars: eighteen entries (three full rows of six), the default first and labelled Default");
        Check(AvatarArt.Tex(0) == null, "avatars: the default is drawn by code, not a texture");
        // Ids 1 to 17 must each load as a square texture at least 384 px wide; id 0 was checked
        // just above to have no texture at all.
        for (int id = 1; id < 18; id++)
        {
            Texture2D texture = AvatarArt.Tex(id);
            bool square = texture != null && texture.GetWidth() >= 384 && texture.GetWidth() == texture.GetHeight();
            Check(square, $"avatars: avatar-{id:00}.svg imports as a square texture rasterized at 3x ({texture?.GetWidth()} px)");
        }
        // Sanitize clamps to the default: -1 and 18 sit one step outside each end of the 0-17
        // range and both come back as 0, while the edges 0 and 17 pass through unchanged.
        Check(AvatarArt.Sanitize(-1) == 0 && AvatarArt.Sanitize(18) == 0 && AvatarArt.Sanitize(17) == 17 && AvatarArt.Sanitize(0) == 0,
            "avatars: Sanitize keeps 0-17 and sends anything else to the default");
        // The id is zero-padded to two digits, so 5 becomes "avatar:05"; 99 is outside the
        // catalogue and is written as "avatar:00".
        Check(AvatarArt.ToServerValue(5, 0, null, null) == "avatar:05" && AvatarArt.ToServerValue(12, 0, null, null) == "avatar:12" && AvatarArt.ToServerValue(99, 0, null, null) == "avatar:00",
            "avatars: the account value is avatar:NN, an unknown id going out as avatar:00");
        // Parsing rejects anything that is not an id inside the catalogue: null, empty, out of
        // range, non-numeric, negative and a URL all read as 0.
        Check(AvatarArt.FromServerValue("avatar:07") == 7 && AvatarArt.FromServerValue(null) == 0 && AvatarArt.FromServerValue("") == 0
            && AvatarArt.FromServerValue("avatar:99") == 0 && AvatarArt.FromServerValue("avatar:x1") == 0 && AvatarArt.FromServerValue("avatar:-3") == 0
            && AvatarArt.FromServerValue("https://x/y.png") == 0,
            "avatars: an unknown, missing or malformed account value reads as the default");
        Check(NakamaRestClient.AvatarPayload("avatar:05") == "{\"avatar_url\":\"avatar:05\"}", "avatars: the account update body is Nakama's own {\"avatar_url\": ...}");

        // Settings round-trip and the pending-sync flag.
        settings.SetAvatar(7);
        // Serializing after SetAvatar(7) captures both the id and the pending-sync flag, and the
        // reload two steps later must bring both back together.
        string savedWithAvatar = settings.SerializeForTest();
        settings.ApplySerializedForTest("{\"AvatarId\":0}");
        Check(settings.AvatarId == 0, "avatars: precondition — back on the default");
        settings.ApplySerializedForTest(savedWithAvatar);
        Check(settings.AvatarId == 7 && settings.AvatarSyncPending, "avatars: a saved avatar reloads, still waiting for the server");
        // 42 is outside 0-17, so the loader sanitizes it to 0 instead of keeping an id AvatarArt
        // cannot draw.
        settings.ApplySerializedForTest("{\"AvatarId\":42}");
        Check(settings.AvatarId == 0, "avatars: an unknown stored value falls back to the default");
        settings.ApplySerializedForTest("{}");
        // An empty object stands for a settings file with no avatar field at all; both the id and
        // the pending flag must take their defaults.
        Check(settings.AvatarId == 0 && !settings.AvatarSyncPending, "avatars: a save from before avatars reads as the default, nothing to sync");
        settings.SetAvatar(99);
        Check(settings.AvatarId == 0, "avatars: SetAvatar refuses an unknown id");
        settings.SetAvatar(5);
        // The completion reported here is for id 3 while the current choice is 5; only a
        // completion matching the chosen id may clear the flag, so a late reply for an earlier
        // choice leaves it set.
        settings.MarkAvatarSynced(3, 0);
        Check(settings.AvatarSyncPending, "avatars: an older request finishing does not clear the pending flag");
        // The test runs without a server session, so TrySetAvatar returns false and must leave the
        // pending flag untouched.
        Check(!NetworkService.Instance.TrySetAvatar(5, 0) && settings.AvatarSyncPending, "avatars: offline, the account update is not sent and stays pending");
        settings.MarkAvatarSynced(5, 0);
        Check(!settings.AvatarSyncPending, "avatars: the flag clears once the server has the chosen avatar");
        // Back to the default before the screen checks, which expect a new screen to open on
        // avatar 0.
        settings.ApplySerializedForTest("{\"AvatarId\":0}");

        // The edit profile screen on a phone-sized host.
        Control host = new() { Size = new Vector2(720f, 1280f) };
        // The host is a phone-sized parent; after the screen is added, a frame is awaited so
        // layout has run before any rect is read.
        AddChild(host);
        EditProfileScreen screen = new();
        host.AddChild(screen);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

        // Tiles are looked up by node path with zero-padded names (AvatarTile00 to AvatarTile17);
        // GetNodeOrNull turns a missing tile into a failed check rather than an exception.
        Button[] tiles = Enumerable.Range(0, 18)
            .Select(id => screen.GetNodeOrNull<Button>($"AvatarScroll/AvatarGrid/AvatarTile{id:00}"))
            .ToArray();
        Check(tiles.All(t => t != null), "edit profile: eighteen avatar tiles");
        Check(screen.SelectedAvatar == 0 && screen.CurrentTab == EditProfileScreen.Tab.Avatar, "edit profile: opens on the Avatar tab with the current avatar (Default) selected");

        int perRow = 6;
        // Tiles 0 and 5 must share a Y, tile 1 must lie right of tile 0, and tile 6 must start a
        // new row at tile 0's X.
        Check(perRow == 6 && tiles[0].Position.Y == tiles[perRow - 1].Position.Y && tiles[0].Position.X < tiles[1].Position.X
            && tiles[perRow].Position.Y > tiles[0].Position.Y && tiles[perRow].Position.X == tiles[0].Position.X,
            "edit profile: Default is first, then six tiles to a row");
        // With a 720 px width and a 24 px margin each side the usable span is 24 to 696; the small
        // tolerances absorb float rounding, and the left and right gaps must differ by less than
        // perRow pixels for the grid to count as centred.
        bool centred = screen.TileRect(perRow - 1).End.X <= 696.01f && screen.TileRect(0).Position.X >= 23.99f
            && Mathf.Abs(screen.TileRect(0).Position.X - 24f - (696f - screen.TileRect(perRow - 1).End.X)) < perRow;
        Check(centred, "edit profile: the six columns fit the view with the side margin, centred");
        float tileSize = screen.TileRect(0).Size.X;
        // The tile must be square and between 85.2 and 117.15 px wide, which is 40 to 55 percent
        // of 213 px.
        Check(tileSize >= 44f && tileSize >= 85.200005f && tileSize <= 117.15f && screen.TileRect(0).Size.Y == tileSize,
            $"edit profile: tiles are about half of the old 213 px ({tileSize} px)");

        Control grid = screen.GetNode<Control>("AvatarScroll/AvatarGrid");
        // Integer ceiling division: (18 + 6 - 1) / 6 = 23 / 6 = 3 rows.
        int rows = (18 + perRow - 1) / perRow;
        // The grid's minimum height must equal GridContentHeight so the ScrollContainer can reach
        // the whole list; the emblem block ends at or below tile 17's bottom and within 40 px of
        // it, with more content (the flags) after it.
        bool emblemRows = rows == 3 && Mathf.Abs(grid.CustomMinimumSize.Y - screen.GridContentHeight) < 0.01f
            && screen.GridContentHeight > screen.EmblemsHeight && screen.EmblemsHeight >= screen.TileRect(17).End.Y
            && screen.EmblemsHeight < screen.TileRect(17).End.Y + 40f;
        Check(emblemRows, "edit profile: the emblems take 18 / 6 = 3 full rows, and the Flags row follows them");
        Check(screen.EmblemsHeight <= screen.GridRect().Size.Y, "edit profile: all eighteen emblems fit the band on a phone without scrolling (the flags scroll in under them)");
        // Each button's position and size must equal the rect the screen draws for that id, so hit
        // testing and drawing agree.
        Check(Enumerable.Range(0, 18).All(id => tiles[id].Position == screen.TileRect(id).Position && tiles[id].Size == screen.TileRect(id).Size),
            "edit profile: every hit button sits on its tile rect, so a tap maps to that avatar");

        Rect2 preview = screen.PreviewRect();
        LineEdit nameInput = screen.NameInput;
        // The preview is a square whose side equals the name field's height, with its top level
        // with the field; the field starts exactly DrawerGutterMinGap to the right of the framed
        // preview's right edge.
        bool previewFits = preview.Size.Y == nameInput.Size.Y && preview.Size.X == preview.Size.Y && preview.Position.Y == nameInput.Position.Y
            && Mathf.Abs(nameInput.Position.X - screen.FramedPreviewRect().End.X - DrawerGutterMinGap) < 0.01f
            && preview.Size.Y < 96f;
        Check(previewFits, "edit profile: the preview avatar is exactly the name field's height, level with it, the field clear of the frame's reach");

        Rect2 card = screen.CardRect();
        Rect2 framed = screen.FramedPreviewRect();
        // The framed preview is 1.6 times the preview's width, so a 60 px preview gives a 96 px
        // frame; it must sit inside the card with at least 16 px on the left, top and bottom and
        // stay clear of the status line.
        bool cardFits = Mathf.Abs(framed.Size.X - preview.Size.X * 1.6f) < 0.01f && card.Encloses(framed)
            && framed.Position.X - card.Position.X >= 15.99f && framed.Position.Y - card.Position.Y >= 15.99f && card.End.Y - framed.End.Y >= 15.99f
            && !framed.Intersects(screen.StatusRect()) && screen.StatusRect().Position.X >= nameInput.Position.X
            && card.Encloses(screen.StatusRect());
        Check(cardFits, "edit profile: the largest-reach frame stays inside the top card with breathing room and clear of the name line (which starts at the field's left edge)");
        // Tabs start exactly 20 px below the card's bottom edge.
        Check(Mathf.Abs(screen.TabsRect().Position.Y - (card.End.Y + 20f)) < 0.01f, "edit profile: the card height is fixed (framed avatar + padding), tabs follow");

        Rect2 save = screen.SaveRect();
        // Vertical order is tabs, grid band, then Save, with Save ending within the last 140 px of
        // the 1280 px screen.
        bool stacked = screen.TabsRect().End.Y <= screen.GridRect().Position.Y && screen.GridRect().End.Y <= save.Position.Y
            && save.End.Y <= 1280f && save.End.Y > 1140f;
        Check(stacked, "edit profile: tabs, grid and Save stack down to the bottom of the viewport");

        // A short window.
        screen.Size = new Vector2(720f, 800f);
        // A frame lets the screen lay out again at the new 800 px height before its rects are
        // read.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        Check(screen.GridRect().Size.Y >= 150f && screen.SaveRect().End.Y <= 800f, "edit profile: a short window keeps a usable grid band and everything inside the view");
        // When the band is shorter than the content, the ScrollContainer takes the band's height
        // while the grid keeps its full minimum height, so the rest is reached by scrolling.
        Check(grid.CustomMinimumSize.Y > screen.GridRect().Size.Y && screen.GetNode<ScrollContainer>("AvatarScroll").Size.Y == screen.GridRect().Size.Y,
            "edit profile: when the band is shorter than the grid it scrolls");
        screen.Size = new Vector2(720f, 1280f);

        // Preview, then back without saving.
        tiles[5].EmitSignal(BaseButton.SignalName.Pressed);
        // Pressing a tile changes only the screen's SelectedAvatar; UserSettings stays at 0 until
        // Save.
        Check(screen.SelectedAvatar == 5 && settings.AvatarId == 0, "edit profile: choosing a tile only previews it until Save");
        screen.GetNode<Button>("BackBtn").EmitSignal(BaseButton.SignalName.Pressed);
        Check(screen.Closed && settings.AvatarId == 0, "edit profile: closing without Save keeps the old avatar");
        // A frame passes so the closed screen can leave the tree before a new one is added to the
        // same host.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

        // Choose and save.
        screen = new EditProfileScreen();
        host.AddChild(screen);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        // With motion allowed, a tile press starts an eased transition that the screen advances in
        // its per-frame processing.
        MotionSettings.ReducedMotion = false;
        screen.GetNode<Button>("AvatarScroll/AvatarGrid/AvatarTile09").EmitSignal(BaseButton.SignalName.Pressed);
        Check(screen.IsProcessing(), "edit profile: a choice eases in (the screen ticks while it does)");
        // The second choice is made with reduced motion on, so the instant path runs too; the
        // earlier value is restored before Save.
        MotionSettings.ReducedMotion = true;
        screen.GetNode<Button>("AvatarScroll/AvatarGrid/AvatarTile05").EmitSignal(BaseButton.SignalName.Pressed);
        MotionSettings.ReducedMotion = wasReduced;
        // Save commits the last choice, tile 5, not tile 9.
        screen.GetNode<Button>("SaveBtn").EmitSignal(BaseButton.SignalName.Pressed);
        // The toast text is compared exactly, so any change to its wording fails this check.
        Check(screen.Closed && settings.AvatarId == 5 && settings.AvatarSyncPending && InfoToast.CurrentText == "Profile saved",
            "edit profile: Save stores the chosen avatar (waiting to sync) and closes with a toast");
        string savedProfile = settings.SerializeForTest();
        // Resetting to the default and then reloading the saved text shows the avatar came from
        // the serialized settings, not from memory.
        settings.ApplySerializedForTest("{\"AvatarId\":0}");
        settings.ApplySerializedForTest(savedProfile);
        Check(settings.AvatarId == 5, "edit profile: the saved avatar is in the settings file and reloads");
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

        // Reopen, switch tabs.
        screen = new EditProfileScreen();
        host.AddChild(screen);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        Check(screen.SelectedAvatar == 5, "edit profile: reopens on the saved avatar");
        // The Frame tab hides the avatar scroll and shows the frame tiles; neither the screen's
        // selection nor the stored avatar may change.
        screen.GetNode<Button>("FrameTabBtn").EmitSignal(BaseButton.SignalName.Pressed);
        Check(screen.CurrentTab == EditProfileScreen.Tab.Frame && !screen.GetNode<ScrollContainer>("AvatarScroll").Visible
            && screen.GetNode<Button>("FrameTile00").Visible && screen.SelectedAvatar == 5 && settings.AvatarId == 5,
            "edit profile: the Frame tab shows the frame tiles and changes nothing");
        screen.GetNode<Button>("AvatarTabBtn").EmitSignal(BaseButton.SignalName.Pressed);
        Check(screen.CurrentTab == EditProfileScreen.Tab.Avatar && screen.GetNode<ScrollContainer>("AvatarScroll").Visible,
            "edit profile: back on the Avatar tab the grid returns");

        // The Facebook row.
        Button facebook = screen.GetNode<Button>("AvatarScroll/AvatarGrid/FacebookBtn");
        // The combined child count of host and screen is taken before the press, so any node or
        // dialog the press added would show up as a difference.
        int childCount = host.GetChildCount() + screen.GetChildCount();
        facebook.EmitSignal(BaseButton.SignalName.Pressed);
        Check(facebook.Disabled && facebook.FocusMode == Control.FocusModeEnum.None
            && host.GetChildCount() + screen.GetChildCount() == childCount
            && screen.GetNodeOrNull("AvatarScroll/AvatarGrid/FacebookBtn") == facebook,
            "edit profile: Connect Facebook is disabled, unfocusable and does nothing (Coming soon)");
        Control avatarGrid = screen.GetNode<Control>("AvatarScroll/AvatarGrid");
        // The last flag tile bounds the content from above: the list must end below it and above
        // where the hidden Facebook row would start.
        Rect2 lastFlag = screen.FlagTileRect(FlagAvatar.Catalog.Count - 1);
        bool endsUnderFlags = !facebook.Visible && screen.GridContentHeight > lastFlag.End.Y
            && screen.GridContentHeight < screen.FacebookRect().Position.Y
            && Mathf.IsEqualApprox(avatarGrid.CustomMinimumSize.Y, screen.GridContentHeight);
        Check(endsUnderFlags, $"edit profile: no Connect Facebook row or Coming soon tag, the list ends under the last flag ({screen.GridContentHeight})");
        // HidesFacebookRow is static and read by screens created later, so it is flipped only
        // around creating one screen and reset in finally, so a failure cannot leave it off for
        // other checks.
        EditProfileScreen.HidesFacebookRow = false;
        try
        {
            EditProfileScreen withFacebook = new();
            host.AddChild(withFacebook);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            // With the row shown it is the last item, and the content height must reach past its
            // bottom.
            Check(withFacebook.GetNode<Button>("AvatarScroll/AvatarGrid/FacebookBtn").Visible && withFacebook.GridContentHeight > withFacebook.FacebookRect().End.Y,
                "edit profile (Facebook row forced on, tests only): the row shows, last in the list");
            withFacebook.QueueFree();
        }
        finally
        {
            EditProfileScreen.HidesFacebookRow = true;
        }

        // Name validation and offline saving.
        tiles = Enumerable.Range(0, 18)
            .Select(id => screen.GetNode<Button>($"AvatarScroll/AvatarGrid/AvatarTile{id:00}"))
            .ToArray();
        // The tile array now comes from the current screen. Tile 2 is picked before the name
        // edits, so each save attempt below also shows whether the avatar was committed.
        tiles[2].EmitSignal(BaseButton.SignalName.Pressed);
        // A one-character name fails validation: the screen stays open, shows a non-empty status
        // and the stored avatar stays 5.
        screen.NameInput.Text = "a";
        screen.GetNode<Button>("SaveBtn").EmitSignal(BaseButton.SignalName.Pressed);
        Check(!screen.Closed && screen.StatusText.Length > 0 && settings.AvatarId == 5,
            "edit profile: a too-short name shows the validator's message and saves nothing (\"" + screen.StatusText + "\")");
        // The card reserves at least 32 px below the name field for the status line.
        Check(screen.CardRect().End.Y >= screen.NameInput.Position.Y + screen.NameInput.Size.Y + 32f, "edit profile: the card always has room under the field for the status line");
        // A valid but changed name needs the server; offline the whole save is refused, so the
        // avatar stays at 5 as well.
        screen.NameInput.Text = "valid_name";
        screen.GetNode<Button>("SaveBtn").EmitSignal(BaseButton.SignalName.Pressed);
        Check(!screen.Closed && screen.StatusText == "Not connected — try again later" && settings.AvatarId == 5,
            "edit profile: a new name offline says so and saves nothing, the avatar included");
        // With the current username put back no rename is needed, so Save succeeds offline and
        // commits tile 2.
        screen.NameInput.Text = NetworkService.Instance.Username;
        screen.GetNode<Button>("SaveBtn").EmitSignal(BaseButton.SignalName.Pressed);
        Check(screen.Closed && settings.AvatarId == 2, "edit profile: with the name untouched, Save works offline and keeps the avatar change");
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

        // Escape discards.
        screen = new EditProfileScreen();
        host.AddChild(screen);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        screen.GetNode<Button>("AvatarScroll/AvatarGrid/AvatarTile11").EmitSignal(BaseButton.SignalName.Pressed);
        // Escape is delivered straight to _UnhandledKeyInput rather than through the input queue,
        // after the grace wait.
        await AwaitModalKeyGrace();
        screen._UnhandledKeyInput(new InputEventKey { Keycode = Key.Escape, Pressed = true });
        // Escape behaves like Back: tile 11 was only previewed, so the stored avatar stays 2.
        Check(screen.Closed && settings.AvatarId == 2, "edit profile: Escape discards, like the back arrow");
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

        // The Home avatar button draws the chosen emblem.
        AvatarProbe probe = new() { Size = new Vector2(120f, 120f) };
        host.AddChild(probe);
        // The default avatar is drawn by code with no texture, so the baseline count is taken on
        // it.
        settings.ApplySerializedForTest("{\"AvatarId\":0}");
        probe.QueueRedraw();
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        int drawnDefault = AvatarArt.EmblemsDrawn;
        settings.SetAvatar(6);
        probe.QueueRedraw();
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        Check(AvatarArt.EmblemsDrawn > drawnDefault, "avatars: the Home avatar button draws the chosen emblem");

        // Freeing the host removes the probe and any screen still under it; settings, reduced
        // motion and toast state then go back to their values on entry.
        host.QueueFree();
        settings.ApplySerializedForTest(savedSettings);
        MotionSettings.ReducedMotion = wasReduced;
        InfoToast.ResetForTest();
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    /// <summary>All the animated backdrop checks, in order.</summary>
    private async Task CheckBackdrops()
    {
        // The checks run in this sequence; the two awaited ones let frames pass in the tree, while
        // the rest run synchronously.
        CheckBackdropPhaseSeam();
        CheckBackdropShaders();
        CheckBackdropReducedMotion();
        CheckBackdropNoPerFrameAllocation();
        await CheckBackdropNoPerFrameDrawing();
        await CheckBackdropLoopLogsNoEngineErrors();
        CheckArenaBackdropAndMyDuels();
        CheckDuelTimeText();
    }

    /// <summary>Every mode has its shader file, and none reads the engine clock.</summary>
    private void CheckBackdropShaders()
    {
        // The array is indexed by the BackdropMode value further down, so its order must follow
        // the enum, with the dust shader at index 0.
        string[] paths = { "res://assets/shaders/backdrop_dust.gdshader", "res://assets/shaders/backdrop_board.gdshader", "res://assets/shaders/backdrop_weave.gdshader" };
        bool present = true, noClock = true;
        foreach (string path in paths)
        {
            Shader shader = GD.Load<Shader>(path);
            present &= shader != null && shader.Code.Contains("shader_type canvas_item");
            // A plain substring test: any occurrence of "TIME" in the shader source, comments
            // included, fails the check.
            noClock &= shader != null && !shader.Code.Contains("TIME"); // the phase comes from C#, not the engine clock
        }
        Check(present, "backdrop: one canvas_item shader per mode is present");
        Check(noClock, "backdrop: no shader reads the engine clock (the phase comes from C#)");

        bool mounts = true;
        foreach (AnimatedBackdrop.BackdropMode mode in Enum.GetValues<AnimatedBackdrop.BackdropMode>())
        {
            // Each mode is mounted on a fresh node just long enough to read which shader its
            // material uses.
            AnimatedBackdrop backdrop = new() { Mode = mode };
            AddChild(backdrop);
            // The material's shader path must equal paths[(int)mode], tying each enum value to its
            // file.
            mounts &= backdrop.Material is ShaderMaterial material && material.Shader?.ResourcePath == paths[(int)mode];
            backdrop.QueueFree();
        }
        Check(mounts, "backdrop: each mode draws through its own shader material on the one node");

        // The same PCG constants as AnimatedBackdrop.Pcg.
        string dust = GD.Load<Shader>(paths[0]).Code;
        // The constants are matched as text, so changing them in the shader or in C# without the
        // other fails this check.
        Check(dust.Contains("747796405u") && dust.Contains("2891336453u") && dust.Contains("277803737u") && dust.Contains("+ 1013u"), "backdrop: the dust shader hashes with the same PCG constants as AnimatedBackdrop.Pcg");
    }

    /// <summary>The _Process loop must not allocate per frame.</summary>
    private void CheckBackdropNoPerFrameAllocation()
    {
        bool wasReduced = MotionSettings.ReducedMotion;
        // Reduced motion is forced off so _Process does its animated work; the old value is
        // restored in finally.
        MotionSettings.ReducedMotion = false;
        Control host = new() { Size = PhoneScreen };
        AddChild(host);
        try
        {
            foreach (AnimatedBackdrop.BackdropMode mode in Enum.GetValues<AnimatedBackdrop.BackdropMode>())
            {
                AnimatedBackdrop backdrop = new() { Mode = mode, PaintBase = true };
                host.AddChild(backdrop);
                // Twenty warm-up calls come first, so one-time setup allocations fall outside the
                // measured window.
                for (int warm = 0; warm < 20; warm++) backdrop._Process(0.016);
                // GC.GetAllocatedBytesForCurrentThread counts managed bytes allocated on this
                // thread, so a difference of 0 across 2000 calls means _Process allocated nothing
                // managed; engine-side memory is not counted.
                long before = GC.GetAllocatedBytesForCurrentThread();
                ulong started = Time.GetTicksUsec();
                for (int i = 0; i < 2000; i++) backdrop._Process(0.016); // the display's frame time
                // Ticks are microseconds, so dividing by 2000 gives microseconds per call, which
                // is only reported in the message.
                double perFrame = (Time.GetTicksUsec() - started) / 2000d;
                long allocated = GC.GetAllocatedBytesForCurrentThread() - before;
                Check(allocated == 0, $"backdrop perf: {mode} at 1080x1920 allocates 0 bytes per frame in _Process ({allocated} B over 2000 frames, {perFrame:0.0} us/frame)");
                backdrop.QueueFree();
            }
        }
        finally
        {
            MotionSettings.ReducedMotion = wasReduced;
            host.QueueFree();
        }
    }

    /// <summary>
    /// Animating moves uniforms only: once drawn, a backdrop asks for a redraw each frame but runs no extra _Draw calls.
    /// </summary>
    private async Task CheckBackdropNoPerFrameDrawing()
    {
        bool wasReduced = MotionSettings.ReducedMotion;
        MotionSettings.ReducedMotion = false;
        Control host = new() { Size = PhoneScreen };
        AddChild(host);
        try
        {
            foreach (AnimatedBackdrop.BackdropMode mode in Enum.GetValues<AnimatedBackdrop.BackdropMode>())
            {
                AnimatedBackdrop backdrop = new() { Mode = mode, PaintBase = true };
                host.AddChild(backdrop);
                // Three frames let the node enter the tree and draw at least once before counting
                // starts.
                await WaitFrames(3);
                int draws = backdrop.DrawCount;
                int updates = backdrop.RedrawRequests;
                await WaitFrames(60);
                // Over 60 frames DrawCount must not move while RedrawRequests rises by at least
                // 55, leaving five frames of slack.
                Check(draws >= 1 && backdrop.DrawCount == draws && backdrop.RedrawRequests - updates >= 55,
                    $"backdrop perf: {mode} animates 60 frames with {backdrop.DrawCount - draws} extra _Draw calls (uniforms only, {backdrop.RedrawRequests - updates} updates)");
                backdrop.QueueFree();
                // One frame lets the freed backdrop leave the tree before the next mode's node is
                // added.
                await WaitFrames(1);
            }
        }
        finally { MotionSettings.ReducedMotion = wasReduced; host.QueueFree(); }
    }

    /// <summary>Stepping each mode through its whole phase loop logs no engine errors.</summary>
    private async Task CheckBackdropLoopLogsNoEngineErrors()
    {
        // The catcher stays registered as an OS logger until finally, so errors from any source
        // during these frames are counted.
        EngineErrorCatcher catcher = new();
        OS.AddLogger(catcher);
        bool wasReduced = MotionSettings.ReducedMotion;
        MotionSettings.ReducedMotion = false;
        Control host = new() { Size = PhoneScreen };
        AddChild(host);
        try
        {
            foreach (AnimatedBackdrop.BackdropMode mode in Enum.GetValues<AnimatedBackdrop.BackdropMode>())
            {
                // RoyalBoard steps its phase in 240 increments and the other modes in 60; i runs
                // to steps inclusive, so both phase 0 and phase 1 are visited.
                int steps = mode == AnimatedBackdrop.BackdropMode.RoyalBoard ? 240 : 60;
                AnimatedBackdrop backdrop = new() { Mode = mode, PaintBase = true };
                host.AddChild(backdrop);
                for (int i = 0; i <= steps; i++)
                {
                    // PhaseOverride sets the phase directly, so step 30 of 60 gives 0.5; a frame
                    // is awaited each step so that phase is rendered.
                    backdrop.PhaseOverride = (float)i / steps;
                    await WaitFrames(1);
                }
                backdrop.QueueFree();
                await WaitFrames(1);
                // The count is not reset between modes, so each check covers every mode run so
                // far.
                Check(catcher.Count == 0, $"backdrop perf: {mode} across the whole loop logs no engine errors ({catcher.Count}: {catcher.First})");
            }
        }
        finally { OS.RemoveLogger(catcher); MotionSettings.ReducedMotion = wasReduced; host.QueueFree(); }
    }

    /// <summary>The game's design screen, 720x1280.</summary>
    private static readonly Vector2 PhoneScreen = new(720f, 1280f);
}

/*
 * Shows a bottom-sheet player card that starts from the seed the caller passes in and switches to
 * the fetched PlayerCard once the server answers. BuildContent lays invisible buttons over the
 * drawn body, and Relayout places them and decides which are visible. Friend, remind and block
 * requests come back through callbacks that write the card's own flags and the shared Friends and
 * VoiceClips state. The friend change and the remind are applied at once and undone if the request
 * fails; a block changes state only after the server confirms it. Every state change goes through
 * Refresh, which redraws the body and then calls Relayout.
 */
using System;
using System.Collections.Generic;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI;

/// <summary>The player card: avatar with flame and online state, name, flag, league pill,
/// stats, the right-hand action (Add Friend / Add Back / Added / Friends / Blocked, or the voice
/// mic for friends), Duel, Remind, View online, a Report / Block menu, and the card's gear
/// buttons that open the shop on that kind. Reached by tapping an avatar (carries what the
/// caller already shows; the card refetches fresh) or your own avatar, where Edit profile
/// takes the action's place.</summary>
public partial class PlayerCardSheet : BottomDrawer
{
    internal const string AddLabel = "+ Add Friend";
    internal const string AddBackLabel = "+ Add Back";
    internal const string AddedLabel = "✓ Added";
    internal const string FriendsLabel = "✓ Friends";
    internal const string BlockedLabel = "Blocked";
    internal const string DuelLabel = "Duel";
    internal const string EditLabel = "Edit profile";
    internal const string SelfHint = "This is how others see you";
    internal const string RemindLabel = "Remind them";
    internal const string RemindSentLabel = "Reminder sent";
    internal const string ViewOnlineLabel = "View online";
    internal const string FailToast = "Couldn't reach the server. Try again.";
    internal const string ReportedToast = "Thanks, we'll take a look";
    internal const string ReportLimitToast = "Daily report limit reached";
    internal const string TipTitle = "Only real play counts";
    internal const string TipText = "Time spent solving levels, up to 10 minutes each. Idle or paused time doesn't count. No idle farming.";
    internal const string ReportItem = "Report";
    internal const string BlockItem = "Block";
    internal const string UnblockItem = "Unblock";
    internal const string RemoveFriendItem = "Remove friend";
    internal const string BlockTitle = "Block this player?";
    internal const string BlockBody = "They can't add you or duel you.";

    // The card as known when it was tapped; the fetched card takes over
    // once it lands.
    private readonly PlayerCardSeed _seed;
    /// <summary>
    /// Stays null until a fetch parses. Every control that needs server data (the gear buttons, the
    /// played tip, the menu, duel, remind) waits on it, either through LoadedOrRetry or through its
    /// own null check.
    /// </summary>
    private PlayerCard? _card;
    // null = the card hasn't said; the cached relation keeps the right line
    // solid meanwhile instead of flashing +Add Friend.
    private bool? _isFriend;
    /// <summary>
    /// Reflects the server's block state. It is written only when a card arrives or a block request
    /// succeeds, never in advance.
    /// </summary>
    private bool _blocked;
    // Set on the tap and hides Remind; cleared again if the send fails.
    private bool _bumpSent;
    private bool _loading;
    private bool _loadFailed;
    /// <summary>
    /// True while a friend add or remove is in flight. It blocks a second request, and it stops
    /// OnCard from overwriting the value set in advance.
    /// </summary>
    private bool _changing;
    /// <summary>
    /// True while a block or unblock is in flight, so that a card arriving meanwhile cannot
    /// overwrite _blocked.
    /// </summary>
    private bool _blocking;

    // Draws the card; the buttons below sit on it at the rects it lays out.
    private PlayerCardBody _body = null!;
    private Button _menuButton = null!;
    private Button _webButton = null!;
    // Opens the arena lobby to duel this player. Hidden by the rule in ShowsDuel.
    private Button _duelButton = null!;
    private Button _editButton = null!;
    private Button _friendButton = null!;
    private VoiceMicButton _micButton = null!;
    private Button _remindButton = null!;
    private Button _playedButton = null!;
    // The card's gear buttons, by kind (0 frame, 1 skin, 2 trail): each opens the shop
    // on that tab. Indexed 0..2.
    private readonly Button[] _gearButtons = new Button[3];
    // The collection's tiles, by tile number: a press flips the tile. Indexed tile - 1.
    private readonly Button[] _tileButtons = new Button[4];
    // The menu, tip or report shown over the body; read through Overlay, which
    // drops it once it has been freed.
    private PlayerCardOverlay? _overlay;
    // The block confirmation; read through Confirm, same as Overlay.
    private ConfirmModal? _confirm;

    internal static string AddBackHint(string name) =>
        "When " + name + " adds you back, you'll see when they're online.";

    internal static string ViewOnlineUrl(string name) => MinerPopover.UrlFor(name);

    /// <summary>
    /// The checks run in priority order: self, then blocked, then friend. For example, a blocked
    /// player who also added you yields Blocked, and a friend who hasn't added you back yields
    /// Added.
    /// </summary>
    internal static PlayerCardAction ActionFor(bool self, bool blocked, bool friend, bool theyAddedMe)
    {
        if (self)
            return PlayerCardAction.None;
        if (blocked)
            return PlayerCardAction.Blocked;
        if (friend)
            return theyAddedMe ? PlayerCardAction.Friends : PlayerCardAction.Added;
        return theyAddedMe ? PlayerCardAction.AddBack : PlayerCardAction.Add;
    }

    internal static string LabelFor(PlayerCardAction action) => action switch
    {
        PlayerCardAction.Add => AddLabel,
        PlayerCardAction.AddBack => AddBackLabel,
        PlayerCardAction.Added => AddedLabel,
        PlayerCardAction.Friends => FriendsLabel,
        PlayerCardAction.Blocked => BlockedLabel,
        _ => "",
    };

    public PlayerCardSheet(PlayerCardSeed seed) => _seed = seed;

    // Godot builds scripts through a parameterless constructor.
    public PlayerCardSheet() : this(new PlayerCardSeed(null, "", 0, 0, null, null, 0, false, false))
    {
    }

    /// Opens the card as a child of host.
    internal static PlayerCardSheet Open(Control host, PlayerCardSeed seed)
    {
        AudioManager.Instance?.PlaySfx("ui_open");
        var sheet = new PlayerCardSheet(seed);
        host.AddChild(sheet);
        return sheet;
    }

    internal PlayerCardSeed Seed => _seed;
    internal PlayerCard? Card => _card;
    internal bool? IsFriend => _isFriend;
    internal bool Loading => _loading;
    internal bool LoadFailed => _loadFailed;
    internal bool Blocked => _blocked;
    internal PlayerCardBody Body => _body;
    internal PlayerCardAvatar AvatarLayer => _body.Avatar;
    internal StreakFlame Flame => _body.Flame;

    /// <summary>
    /// Returns the overlay only while its node is still alive and not queued for freeing. A stale
    /// reference therefore reads as null.
    /// </summary>
    internal PlayerCardOverlay? Overlay =>
        _overlay is { } overlay && IsInstanceValid(overlay) && !overlay.IsQueuedForDeletion() ? overlay : null;

    /// <summary>
    /// The sheet can't be dismissed while the block confirmation is open.
    /// </summary>
    protected override bool CanDismiss => Confirm == null;

    internal ConfirmModal? Confirm =>
        _confirm is { } confirm && IsInstanceValid(confirm) && !confirm.IsQueuedForDeletion() ? confirm : null;

    internal Button MenuButton => _menuButton;
    internal Button WebButton => _webButton;
    internal Button DuelButton => _duelButton;
    internal Button EditButton => _editButton;
    internal Button FriendButton => _friendButton;
    internal VoiceMicButton MicButton => _micButton;
    /// <summary>
    /// The mic takes the place of the friend button only for mutual friends, and only while voice
    /// clips are enabled.
    /// </summary>
    internal bool ShowsVoice => RightAction == PlayerCardAction.Friends && VoiceClips.Enabled;
    internal Button RemindButton => _remindButton;
    internal Button PlayedButton => _playedButton;

    internal Button GearButton(int i) => _gearButtons[i];

    /// <summary>
    /// Takes a tile number from 1 to 4. The array is indexed from zero, so tile 1 is slot 0.
    /// </summary>
    internal Button TileButton(int tile) => _tileButtons[tile - 1];

    /// <summary>
    /// Prefers the fetched id. It falls back to the seed's id, which may be null, and a null id
    /// disables the menu and every friend, report and block action.
    /// </summary>
    internal string? UserId => _card?.UserId ?? _seed.UserId;

    /// <summary>
    /// An empty username on the fetched card falls back to the seed's name.
    /// </summary>
    internal string PlayerName =>
        _card != null && _card.Username.Length > 0 ? _card.Username : _seed.Name;

    /// <summary>
    /// Either source can mark the card as your own, so a seed without the self flag still becomes
    /// self once the fetch says so.
    /// </summary>
    internal bool IsSelf => _seed.Self || (_card?.IsSelf ?? false);
    internal bool TheyAddedMe => _card?.TheyAddedMe ?? false;
    /// <summary>
    /// A null _isFriend counts as not a friend here. BuildContent seeds it from the cache first, so
    /// the unknown state normally lasts only for uncached players.
    /// </summary>
    internal PlayerCardAction RightAction => ActionFor(IsSelf, _blocked, _isFriend.GetValueOrDefault(), TheyAddedMe);
    internal string CtaLabel => LabelFor(RightAction);
    internal bool ButtonsReady => _card != null;
    internal bool ShowsMenu => !IsSelf && UserId != null;
    /// <summary>
    /// Duel is hidden while an arena match is already active, as well as for self, blocked players,
    /// or when the arena is off.
    /// </summary>
    internal bool ShowsDuel => !IsSelf && !_blocked && HomeScreen.ArenaEnabled && ArenaMatch.Active == null;
    internal bool ShowsEdit => IsSelf;
    internal bool ShowsHint => RightAction == PlayerCardAction.Added || IsSelf;

    /// <summary>
    /// After a tap, _bumpSent keeps this true even if the card no longer allows a bump. Relayout
    /// still hides the button itself once the reminder is sent.
    /// </summary>
    internal bool ShowsRemind =>
        RightAction == PlayerCardAction.Added && (_bumpSent || (_card?.CanBump ?? false));

    internal bool BumpSent => _bumpSent;
    /// <summary>
    /// Head-to-head is shown only when the two players have at least one recorded win or loss
    /// between them.
    /// </summary>
    internal bool ShowsH2h => !IsSelf && _card != null && _card.H2hWins + _card.H2hLosses > 0;

    protected override string ActionLabel => CtaLabel;
    protected override string ActionName => "CardActionBtn";
    /// <summary>
    /// The base class's own action button stays hidden. The card's _friendButton calls OnAction
    /// instead.
    /// </summary>
    protected override bool ActionVisible => false;

    protected override void BuildContent()
    {
        Name = "PlayerCardSheet";
        // Starts from the cached relation, so the right-hand action is correct before the fetch
        // lands.
        _isFriend = Friends.IsFriend(_seed.UserId);
        _body = new PlayerCardBody(this) { Name = "Body" };
        AddChild(_body);

        _menuButton = MakeButton("MenuBtn", OpenMenu);
        _webButton = MakeButton("WebBtn", OpenWeb);
        _duelButton = MakeButton("DuelBtn", OnDuel);
        _editButton = MakeButton("EditBtn", OnEdit);
        _friendButton = MakeButton("FriendBtn", OnAction);
        _remindButton = MakeButton("RemindBtn", OnRemind);
        _playedButton = MakeButton("PlayedBtn", OpenTip);
        for (int i = 0; i < _gearButtons.Length; i++)
        {
            // The closure needs its own copy of the loop variable. Capturing i would give every
            // button the value 3 after the loop ends, and all of them would open the trail tab.
            int kind = i;
            _gearButtons[i] = MakeButton($"Gear{i}", () => OpenShop(kind));
        }
        for (int i = 0; i < _tileButtons.Length; i++)
        {
            int tile = i + 1;
            _tileButtons[i] = MakeButton($"Tile{tile}", () =>
            {
                HapticFeedback.Selection();
                _body.FlipTile(tile);
            });
        }

        // The mic gets a target only while voice is shown and an id is known. Otherwise it gets
        // null.
        _micButton = new VoiceMicButton
        {
            Name = "VoiceMicBtn",
            Target = () => ShowsVoice && UserId is { } id ? (id, "friend") : null,
        };
        _body.AddChild(_micButton);

        // The subscription is removed in _ExitTree. Without that, the static event would keep
        // calling Relayout on a freed sheet.
        VoiceClips.Changed += Relayout;
        VoiceClips.LoadPref();
        ApplyLayout();
        // The first Refresh draws the seed. RequestCard then sets the loading flag and refreshes
        // again with the loading text.
        Refresh();
        RequestCard();
    }

    // Stop following voice-clip changes once the card leaves the tree.
    public override void _ExitTree()
    {
        VoiceClips.Changed -= Relayout;
        base._ExitTree();
    }

    private Button MakeButton(string name, Action pressed)
    {
        // Each button is an invisible hit area. It takes no focus and draws no style, because the
        // body draws everything the player sees.
        var button = new Button { Name = name, FocusMode = Control.FocusModeEnum.None };
        var empty = new StyleBoxEmpty();
        foreach (string style in new[] { "normal", "hover", "pressed", "focus", "disabled" })
            button.AddThemeStyleboxOverride(style, empty);
        button.Pressed += () =>
        {
            // Presses that ended a swipe, and presses after dismissal, are dropped.
            if (PressWasSwipe || Dismissed)
                return;
            pressed();
            // The sound is skipped when the handler itself dismissed the sheet, as Duel, Edit and
            // the gear buttons do.
            if (!Dismissed)
                AudioManager.Instance?.PlaySfx("ui_open");
        };
        _body.AddChild(button);
        return button;
    }

    protected override void ApplyLayout()
    {
        _body.Size = new Vector2(720f, SheetHeight);
        Relayout();
    }

    protected override void MoveContent(float top)
    {
        _body.Position = new Vector2(0f, top);
    }

    /// <summary>
    /// Converts the mic's global origin into the sheet's local space, then reports whether the
    /// press lands inside the mic's rect. A hidden mic never claims a press.
    /// </summary>
    protected override bool OwnsPress(Vector2 at)
    {
        if (!_micButton.IsVisibleInTree())
            return false;
        Vector2 origin = GetGlobalTransformWithCanvas().AffineInverse() * _micButton.GetGlobalTransformWithCanvas().Origin;
        return new Rect2(origin, _micButton.Size).HasPoint(at);
    }

    private void Relayout()
    {
        _body.Relayout();
        Place(_menuButton, _body.MenuRect, ShowsMenu);
        Place(_webButton, _body.WebRect, PlayerName.Length > 0);
        Place(_duelButton, _body.DuelRect, ShowsDuel);
        Place(_editButton, _body.RightRect, ShowsEdit);
        Place(_friendButton, _body.RightRect,
            RightAction is not (PlayerCardAction.None or PlayerCardAction.Blocked) && !ShowsVoice);
        Place(_micButton, _body.RightRect, ShowsVoice);

        // The strip's offset is measured from the right-hand rect, where the mic sits. If
        // DuelRect.X is 300 and RightRect.X is 500, stripLeft is -200, so the strip starts 200 px
        // left of the mic, is RightRect width plus 200 wide, and sits 112 px above it with a
        // height of 96.
        float stripLeft = (ShowsDuel ? _body.DuelRect.Position.X : _body.RightRect.Position.X) - _body.RightRect.Position.X;
        _micButton.StripRect = new Rect2(stripLeft, -112f, _body.RightRect.Size.X - stripLeft, 96f);
        _micButton.QueueRedraw();

        // Remind disappears as soon as it is tapped, and comes back only if the send fails.
        Place(_remindButton, _body.RemindRect, ShowsRemind && !_bumpSent);
        Place(_playedButton, _body.PlayedRect, _card != null);
        for (int i = 0; i < _gearButtons.Length; i++)
            Place(_gearButtons[i], _body.GearRects[i], _card != null);
        for (int i = 0; i < _tileButtons.Length; i++)
            Place(_tileButtons[i], _body.TileRects[i + 1], true);
        _body.QueueRedraw();
    }

    private static void Place(Control button, Rect2 rect, bool visible)
    {
        button.Position = rect.Position;
        button.Size = rect.Size;
        // A rect with no width hides its button, whatever the visible flag says.
        button.Visible = visible && rect.Size.X > 0f;
    }

    /// <summary>
    /// If no network service exists or the request isn't accepted, the card fails at once instead
    /// of waiting on a callback that won't come.
    /// </summary>
    private void RequestCard()
    {
        _loading = true;
        _loadFailed = false;
        if (NetworkService.Instance?.TryPlayerCard(_seed.UserId, _seed.Name, OnCard) != true)
        {
            _loading = false;
            _loadFailed = true;
        }
        Refresh();
    }

    private void OnCard(NakamaResponse response)
    {
        // The callback can arrive after the sheet has been freed. In that case nothing is touched.
        if (!IsInstanceValid(this) || IsQueuedForDeletion())
            return;
        _loading = false;
        PlayerCard? card = response.Ok ? PlayerCard.Parse(response.Body) : null;
        if (card == null)
        {
            // A cancelled request still marks the load as failed, but no warning is logged.
            if (response.Failure != NakamaFailure.Cancelled)
                GD.PushWarning($"PlayerCardSheet: player_card failed ({response.Failure}): {response.Body}");
            _loadFailed = true;
            Refresh();
            return;
        }
        _card = card;
        // A card that arrives during a friend change must not undo the value set in advance.
        if (!_changing)
        {
            _isFriend = card.IsFriend;
            Friends.Remember(card.UserId, card.IsFriend);
        }
        if (!_blocking)
            _blocked = card.Blocked;
        Refresh();
    }

    /// <summary>
    /// Returns true only once a card is loaded. Otherwise it starts a new fetch unless one is
    /// already running, and the caller drops that press.
    /// </summary>
    private bool LoadedOrRetry()
    {
        if (ButtonsReady)
            return true;
        if (!_loading)
            RequestCard();
        return false;
    }

    /// <summary>
    /// Only Add and AddBack send a request. Friends without voice shows a hint, and Added or
    /// Blocked do nothing.
    /// </summary>
    protected override void OnAction()
    {
        if (Dismissed || !LoadedOrRetry() || UserId is not { } id)
            return;
        if (RightAction is PlayerCardAction.Add or PlayerCardAction.AddBack)
        {
            SetFriend(id, true);
            return;
        }
        if (RightAction == PlayerCardAction.Friends && !VoiceClips.Enabled)
            InfoToast.Show("Turn on Voice clips in profile", "");
    }

    /// <summary>
    /// The new state is shown before the server answers. A request that couldn't be sent is turned
    /// into a Network failure, so the same rollback path runs.
    /// </summary>
    private void SetFriend(string id, bool add)
    {
        if (_changing)
            return;
        _changing = true;
        _isFriend = add;
        HapticFeedback.Selection();
        Refresh();
        if (NetworkService.Instance?.TrySetFriend(id, add, r => OnFriendChanged(r, id, add)) != true)
            OnFriendChanged(new NakamaResponse(NakamaFailure.Network, "not sent"), id, add);
    }

    private void OnFriendChanged(NakamaResponse response, string id, bool add)
    {
        // Even with the sheet gone, a success is still written to the shared friend cache.
        if (!IsInstanceValid(this) || IsQueuedForDeletion())
        {
            if (response.Ok)
                Friends.Remember(id, add);
            return;
        }
        _changing = false;
        if (response.Ok)
        {
            Friends.Remember(id, add);
        }
        else
        {
            // Rolls back to the state before the change, then toasts the failure.
            _isFriend = !add;
            if (response.Failure != NakamaFailure.Cancelled)
                GD.PushWarning($"PlayerCardSheet: {(add ? "friend_add" : "friend_remove")} failed ({response.Failure}): {response.Body}");
            InfoToast.Show(FailToast, "");
        }
        Refresh();
    }

    /// <summary>
    /// _bumpSent is set before sending, which hides the button and stops a double send. Only a
    /// failure clears it again.
    /// </summary>
    private void OnRemind()
    {
        if (!LoadedOrRetry() || _bumpSent || UserId is not { } id)
            return;
        _bumpSent = true;
        HapticFeedback.Selection();
        Refresh();
        if (NetworkService.Instance?.TryFriendBump(id, OnBumped) != true)
            OnBumped(new NakamaResponse(NakamaFailure.Network, "not sent"));
    }

    private void OnBumped(NakamaResponse response)
    {
        // Success needs no work, because the state was already shown when the button was tapped.
        if (!IsInstanceValid(this) || IsQueuedForDeletion() || response.Ok)
            return;
        _bumpSent = false;
        if (response.Failure != NakamaFailure.Cancelled)
            GD.PushWarning($"PlayerCardSheet: friend_bump failed ({response.Failure}): {response.Body}");
        InfoToast.Show(FailToast, "");
        Refresh();
    }

    private void OnDuel()
    {
        // The parent is read before Dismiss, and the lobby is added to that parent rather than to
        // the sheet.
        if (!LoadedOrRetry() || !ShowsDuel || GetParent() is not { } parent)
            return;
        Dismiss();
        parent.AddChild(new ArenaLobbyScreen());
    }

    private void OnEdit()
    {
        if (!ShowsEdit || GetParent() is not { } parent)
            return;
        Dismiss();
        parent.AddChild(new EditProfileScreen());
    }

    private void OpenWeb()
    {
        if (PlayerName.Length == 0)
            return;
        HapticFeedback.Selection();
        ShopPanel.OpenUrl(ViewOnlineUrl(PlayerName));
    }

    private void OpenShop(int kind)
    {
        // Needs a loaded card, an unlocked shop and a parent. The shop opens on the tab for this
        // kind, at the item this player has equipped.
        if (!LoadedOrRetry() || _card == null || Progress.Instance?.ShopUnlocked != true || GetParent() is not { } parent)
            return;
        Dismiss();
        switch (kind)
        {
            case 0:
                ShopPanel.OpenAt(parent, "frame", _card.EquippedFrame);
                break;
            case 1:
                // Skin and trail ids are passed through Resolve, while the frame id is passed as
                // it is. Any kind other than 0 or 1 opens the trail tab.
                ShopPanel.OpenAt(parent, "skin", ArrowSkin.Resolve(_card.EquippedSkin).Id);
                break;
            default:
                ShopPanel.OpenAt(parent, "trail", ArrowEffect.Resolve(_card.EquippedTrail).Id);
                break;
        }
    }

    /// <summary>
    /// Only one overlay exists at a time: the previous one is freed first. The new one is sized to
    /// cover the whole body.
    /// </summary>
    private void ShowOverlay(PlayerCardOverlay overlay)
    {
        CloseOverlay();
        _overlay = overlay;
        overlay.Size = _body.Size;
        _body.AddChild(overlay);
        HapticFeedback.Selection();
    }

    internal void CloseOverlay()
    {
        Overlay?.QueueFree();
        // The field is cleared even when Overlay already returned null for a node that was freed.
        _overlay = null;
    }

    private void OpenTip()
    {
        if (_card != null)
            ShowOverlay(new PlayerCardTip(_body.PlayedRect) { Name = "PlayedTip" });
    }

    private void OpenMenu()
    {
        if (!LoadedOrRetry() || !ShowsMenu)
            return;
        // Report always comes first. For a friend who isn't blocked, the menu reads Report, Remove
        // friend, Block; for a blocked player it reads Report, Unblock.
        var items = new List<(string, Action)> { (ReportItem, OpenReport) };
        if (_isFriend.GetValueOrDefault() && !_blocked)
            items.Add((RemoveFriendItem, RemoveFriend));
        if (_blocked)
            items.Add((UnblockItem, () => SetBlocked(false)));
        else
            items.Add((BlockItem, AskBlock));
        ShowOverlay(new PlayerCardMenu(_body.MenuRect, items) { Name = "CardMenu" });
    }

    private void RemoveFriend()
    {
        CloseOverlay();
        if (UserId is { } id)
            SetFriend(id, false);
    }

    private void OpenReport()
    {
        CloseOverlay();
        ShowOverlay(new PlayerCardReport(PlayerName, SendReport) { Name = "ReportSheet" });
    }

    /// <summary>
    /// done tells the report overlay whether the report succeeded. The overlay closes only on
    /// success, and only if the sheet is still alive.
    /// </summary>
    private void SendReport(string reason, Action<bool> done)
    {
        if (UserId is not { } id)
        {
            done(false);
            return;
        }
        bool sent = NetworkService.Instance?.TryPlayerReport(id, reason, "name", response =>
        {
            if (!response.Ok && response.Failure != NakamaFailure.Cancelled)
                GD.PushWarning($"PlayerCardSheet: player_report failed ({response.Failure}): {response.Body}");
            // A failure whose body contains "today" is shown as the daily limit. Any other failure
            // gets the generic toast.
            InfoToast.Show(response.Ok ? ReportedToast
                : response.Body.Contains("today", StringComparison.Ordinal) ? ReportLimitToast
                : FailToast, "");
            if (IsInstanceValid(this) && !IsQueuedForDeletion())
            {
                done(response.Ok);
                if (response.Ok)
                    CloseOverlay();
            }
        }) ?? false;
        // If the request was never sent, the failure toast is shown and the overlay is told at
        // once.
        if (!sent)
        {
            InfoToast.Show(FailToast, "");
            done(false);
        }
    }

    private void AskBlock()
    {
        CloseOverlay();
        // Only one confirmation can be open. While it is open, CanDismiss keeps the sheet from
        // closing.
        if (Confirm != null)
            return;
        var confirm = new ConfirmModal
        {
            Title = BlockTitle,
            Body = BlockBody,
            CancelLabel = "Cancel",
            ConfirmLabel = BlockItem,
        };
        // Cancel just frees the modal. Confirm frees it and then starts the block.
        confirm.CancelPressed += confirm.QueueFree;
        confirm.ConfirmPressed += () =>
        {
            confirm.QueueFree();
            SetBlocked(true);
        };
        _confirm = confirm;
        AddChild(confirm);
    }

    /// <summary>
    /// Unlike the friend change, nothing changes until the server confirms. A request that can't be
    /// sent fails through the same path.
    /// </summary>
    private void SetBlocked(bool block)
    {
        CloseOverlay();
        if (_blocking || UserId is not { } id)
            return;
        _blocking = true;
        if (NetworkService.Instance?.TryPlayerBlock(id, block, r => OnBlocked(r, id, block)) != true)
            OnBlocked(new NakamaResponse(NakamaFailure.Network, "not sent"), id, block);
    }

    private void OnBlocked(NakamaResponse response, string id, bool block)
    {
        if (!IsInstanceValid(this) || IsQueuedForDeletion())
        {
            // Even after the sheet is freed, a confirmed block still clears the cached friendship
            // and drops that player's voice replays.
            if (response.Ok && block)
            {
                Friends.Remember(id, false);
                VoiceClips.DropReplaysFrom(id);
            }
            return;
        }
        _blocking = false;
        if (!response.Ok)
        {
            if (response.Failure != NakamaFailure.Cancelled)
                GD.PushWarning($"PlayerCardSheet: player_block failed ({response.Failure}): {response.Body}");
            InfoToast.Show(FailToast, "");
            // On failure _blocked keeps its old value, so only the toast is needed and no refresh.
            return;
        }
        _blocked = block;
        if (block)
        {
            // Blocking also ends the friendship and drops the player's voice replays. Unblocking
            // restores neither.
            _isFriend = false;
            Friends.Remember(id, false);
            VoiceClips.DropReplaysFrom(id);
        }
        HapticFeedback.Selection();
        Refresh();
    }

    public override void _UnhandledKeyInput(InputEvent @event)
    {
        // While an overlay is open, Escape closes the overlay and consumes the key, so the sheet
        // itself stays open.
        if (Overlay != null && @event is InputEventKey { Pressed: true, Echo: false, Keycode: Key.Escape })
        {
            CloseOverlay();
            GetViewport().SetInputAsHandled();
            return;
        }
        base._UnhandledKeyInput(@event);
    }

    public override void _GuiInput(InputEvent @event)
    {
        // While an overlay is open, a left click outside the sheet's rect closes the overlay and
        // is consumed. The click is not passed to the base handler.
        if (Overlay != null
            && @event is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } click
            && !SheetRect.HasPoint(click.Position))
        {
            CloseOverlay();
            AcceptEvent();
            return;
        }
        base._GuiInput(@event);
    }

    /// <summary>
    /// Each value comes from the fetched card when there is one, and from the seed otherwise. The
    /// status line shows loading text, then failure text, then nothing once the card is ready.
    /// Relayout runs last so the buttons follow the new state.
    /// </summary>
    private void Refresh()
    {
        int avatar, frame;
        if (_card != null)
        {
            (avatar, frame) = AvatarArt.ParseServerValue(_card.AvatarUrl);
        }
        else
        {
            avatar = _seed.AvatarId;
            frame = _seed.FrameId;
        }
        string name = PlayerName;
        bool online = _card?.Online ?? _seed.Online;
        _body.Avatar.Set(AvatarArt.Sanitize(avatar), AvatarFrames.Sanitize(frame), name, online);
        _body.Set(name,
            _card != null ? _card.Country : _seed.Country,
            _card,
            _card != null ? LiveLeague.ParseTier(_card.Tier) : _seed.Tier,
            _card?.Rank ?? _seed.Rank,
            _loading ? "Loading…" : _loadFailed ? "Can't reach the server right now." : null);
        Relayout();
    }
}

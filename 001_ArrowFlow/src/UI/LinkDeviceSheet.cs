using System;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// Links two devices to one account — a bottom drawer the way Customize scrolls up from below.
/// Showing mode asks for a fresh code each time it opens (revisiting re-issues rather than
/// reusing). Entry mode takes the digits shown on the other device and switches this one over,
/// after a dark confirmation.
///
/// Signing out the other devices is offered only when more than one device shares the account.
/// </summary>
public partial class LinkDeviceSheet : BottomDrawer
{
	// Captions stay fixed — the flow never rewords while it runs.
	internal const string ShowTitle = "Link a device";
	internal const string EnterTitle = "Enter a code";
	internal const string WarningTitle = "Switch accounts?";

	/// <summary>Opening choice — nothing talks to the server until one is picked.</summary>
	internal const string ChooseTitle = "Save Your Progress";
	internal const string ShowChoice = "Show my code";
	internal const string EnterChoice = "Enter a code";
	internal const string ChooseHint = "Move your progress to another device, or bring it to this one.";

	// The "sign out your other devices" offer — a pill on the devices row, shown only when
	// other devices share the account.
	internal const string SignOutOthersLabel = "Sign out others";
	internal const string SignOutTitle = "Sign out other devices?";
	internal const string SignOutBody = "They start over with a new account.";
	internal const string SignedOutToast = "Other devices signed out";

	// The devices row's caption.
	internal static string DevicesLine(int devices) => $"Devices: {devices}";

	// The offer after a successful switch — keep both, or sign the other devices out.
	internal const string OfferTitle = "Done! Sign out your other devices?";
	internal const string KeepBothLabel = "Keep both";
	internal const string SignOutLabel = "Sign out";

	internal const float KeyboardRoom = 580f;

	// Mirrors python-prototype/src/ui/link_device.py LinkDevice metrics
	private const float PillRadius = 24f;
	private const float ButtonGap = 16f;
	// pixels below the content top
	private const float HintBaseline = 104f;
	// offsets measured from the section drawn below
	private const float CodeTop = 212f;
	private const float CodeH = 120f;
	private const float CountdownBaseline = 376f; // 56 + 320
	private const float InputTop = 142f;
	private const float InputH = 96f;
	private const float StatusTop = 254f; // 56 + 198
	private const float StatusH = 56f;
	private const float BodyBaseline = 108f; // VALUE_Y(56) + BODY_SIZE(52)

	// The choice screen's rows sit below the hint.
	private const float ChooseRowsTop = 168f;
	private const float ChooseRowH = 72f;
	internal const float RowTextX = 84f; // x of row caption, from row edge (padding + icon)
	internal const float RowChevronReserve = 60f; // room kept for the chevron; matches on both rows
	// The pill is a separate button that overlaps the devices row, so the label needs its own room.
	internal const float RowEdge = 20f;
	internal const float PillH = 44f;
	internal const float PillPad = 24f;
	internal const float PillGap = 16f;

	// the offer draws its message in the same slot the warning occupies
	private const float OfferBodyBaseline = 168f; // TOP_PAD 120 + FONT_TITLE 48

	private LineEdit _input;
	private Button _showRow;
	private Button _enterRow;
	private Button _secondary;
	private Button _signOut;
	private ConfirmModal _confirm;
	private string _code = "";
	private ulong _deadlineMs;
	private int _secondsLeft;
	private string _status = "";
	private string _accountName = "";
	private bool _complete;
	private bool _signedOut;
	private ulong _openedAt;
	private string _codeShown = "";
	private string _countLine = "";
	private string _warning = "";

	/// <summary>
	/// Show path: Choose → Making → Showing or Failed, and Showing → Expired. Entry path: Entry →
	/// Checking → Warning → Linking → Offer → SigningOut.
	/// </summary>
	public enum Stage
	{
		Choose,
		Making,
		Showing,
		Expired,
		Failed,
		Entry,
		Checking,
		Warning,
		Linking,
		Offer,
		SigningOut
	}

	public LinkMode Kind { get; set; }
	internal Stage Current { get; private set; }
	internal string LastCopied { get; private set; } = "";
	internal string StatusText => _status;
	internal string Code => _code;
	internal int SecondsLeft => _secondsLeft;
	internal string AccountName => _accountName;
	internal string InputText => _input?.Text ?? "";
	internal LineEdit Input => _input;

	protected override string ActionLabel => PrimaryLabel;
	protected override string ActionName => "PrimaryBtn";
	protected override bool ActionVisible => Current is not (Stage.Choose or Stage.Making);
	protected override bool ActionReady => PrimaryReady;

	// Not while a confirm is still open over the sheet.
	protected override bool CanDismiss => !Busy && (_confirm == null
		|| !GodotObject.IsInstanceValid(_confirm) || _confirm.IsQueuedForDeletion());

	// Switching is the one thing nothing should interrupt — the drawer has no close then.
	private bool Busy => !_signedOut && Current is Stage.Linking or Stage.SigningOut;

	// Lifts the drawer while typing so Continue clears the on-screen keyboard — the bottom
	// row's fixed height was pushing it behind it and its presses went nowhere.
	protected override float UnderActionHeight => Current is
		Stage.Entry or Stage.Checking
		? Mathf.Max(0f, Mathf.Min(544f, SheetHeight - 36f - 88f - 48f - ButtonGap - 310f))
		: 0f;

	protected override void BuildContent()
	{
		_openedAt = ModalKeys.Now();
		Name = "LinkDeviceSheet";
		_showRow = MakeButton("ShowRowBtn", OnPrimary);
		// Acts only from the choice screen. OpenEntry switches Kind so the title reads EnterTitle.
		_enterRow = MakeButton("EnterRowBtn", () => { if (Current == Stage.Choose) OpenEntry(); });
		_secondary = MakeButton("SecondaryBtn", OnSecondary);
		_signOut = MakeButton("SignOutBtn", AskSignOutOthers);

		// Devices or connection changing under an open sheet redraws it.
		LinkDeviceClient.DevicesChanged += OnLinkStateChanged;
		NetworkService.Instance.OnlineStateChanged += OnLinkStateChanged;

		switch (Kind)
		{
			case LinkMode.EnterCode:
				OpenEntry();
				break;
			case LinkMode.Choose:
				SetStage(Stage.Choose);
				// The devices row stays hidden until the count is known. DevicesChanged then
				// redraws the sheet.
				LinkDeviceClient.RefreshStatus();
				break;
			default:
				RequestCode();
				break;
		}
	}

	public override void _ExitTree()
	{
		// Both subscriptions are on outlived objects and must be removed here, or they keep
		// calling a freed sheet.
		LinkDeviceClient.DevicesChanged -= OnLinkStateChanged;
		NetworkService.Instance.OnlineStateChanged -= OnLinkStateChanged;
		base._ExitTree();
	}

	// Devices or connection changed while the sheet is open — refresh its rows.
	private void OnLinkStateChanged()
	{
		// Events can still arrive between dismissal and leaving the tree.
		if (Dismissed) return;
		Refresh();
	}

	private void OpenEntry()
	{
		Kind = LinkMode.EnterCode;
		// The input is built once and reused on every later visit to Entry.
		if (_input == null) BuildInput();
		SetStage(Stage.Entry);
	}

	private void BuildInput()
	{
		_input = new LineEdit
		{
			Name = "LinkCodeInput",
			Alignment = HorizontalAlignment.Center,
			PlaceholderText = "1234-5678",
			VirtualKeyboardType = LineEdit.VirtualKeyboardTypeEnum.Number
		};
		_input.AddThemeFontOverride("font", UiType.Bold);
		_input.AddThemeFontSizeOverride("font_size", UiType.Display);
		_input.AddThemeColorOverride("font_color", RouteStyle.TextDark);
		_input.AddThemeColorOverride("font_placeholder_color", new Color(RouteStyle.TitleWarm, 0.5f));
		_input.AddThemeColorOverride("caret_color", RouteStyle.TextDark);
		var box = new StyleBoxFlat { BgColor = RouteStyle.PanelInset };
		box.SetCornerRadiusAll(24);
		box.SetContentMarginAll(8f);
		_input.AddThemeStyleboxOverride("normal", box);
		_input.AddThemeStyleboxOverride("focus", box);
		_input.AddThemeStyleboxOverride("read_only", box);
		_input.TextChanged += OnTextChanged;
		_input.TextSubmitted += _ => OnPrimary();
		AddChild(_input);
		_input.GrabFocus();
	}

	private Button MakeButton(string name, Action pressed)
	{
		var button = new Button { Name = name };
		// Empty styleboxes in every state leave the buttons as invisible hit areas. _Draw paints
		// what they look like.
		var empty = new StyleBoxEmpty();
		foreach (var state in new[] { "normal", "hover", "pressed", "focus", "disabled" })
			button.AddThemeStyleboxOverride(state, empty);
		button.Pressed += () =>
		{
			// A press that ends a drag of the drawer does nothing.
			if (PressWasSwipe) return;
			AudioManager.Instance?.PlaySfx("ui_open");
			pressed();
		};
		AddChild(button);
		return button;
	}

	internal static void Open(Node host, LinkMode mode)
	{
		AudioManager.Instance?.PlaySfx("ui_open");
		// Nothing to talk to yet — saying so beats opening a sheet that can only spin and fail.
		// Turned off reads differently from simply having no connection this minute.
		if (!OnlineEconomy.IsOnline)
		{
			InfoToast.Show(UserSettings.Instance.OnlineEnabled
				? "Not connected — try again later" : "Turn on Online features first");
			return;
		}
		host.AddChild(new LinkDeviceSheet { Kind = mode });
	}

	// Falls back to a generic owner when the account has no name.
	internal static string WarningText(string name, int level, int coins) =>
		$"This device will switch to {(name.Length > 0 ? name + "'s" : "that account's")} progress. " +
		$"This device's current progress (Level {level}, {coins} coins) will be left behind.";

	internal static string ShowHint => "On your other device open arrowVON, choose "
		+ "\"Enter a code\" and type this.";
	internal const string EntryHint = "Type the code from your other device.";

	/// <summary>Asks the server for a code, replacing whatever was on screen. Never from an
	/// idle timer — revisiting a devices screen is what re-issues it.</summary>
	private void RequestCode()
	{
		_code = "";
		_status = "Making your code…";
		SetStage(Stage.Making);
		// A false return means CreateCode sent nothing, so the failure shows without waiting for a
		// reply.
		if (!LinkDeviceClient.CreateCode(result =>
		{
			// The reply can arrive after the sheet was dismissed or freed, and then it must not
			// touch the sheet.
			if (Dismissed || !GodotObject.IsInstanceValid(this)) return;
			if (!result.Ok)
			{
				_status = result.Message;
				SetStage(Stage.Failed);
				return;
			}
			_code = result.Code;
			// The cast comes first, so the multiply happens in ulong. For example, 300 s gives a
			// deadline of now + 300000 ms.
			_deadlineMs = NowMs() + (ulong)result.ExpiresInSec * 1000UL;
			_secondsLeft = LinkCode.SecondsLeft(_deadlineMs, NowMs());
			_status = "";
			SetStage(Stage.Showing);
		}))
		{
			_status = "Not connected — try again later";
			SetStage(Stage.Failed);
		}
	}

	protected override void OnFrame(double delta) => Tick();

	/// <summary>Clock-driven update so tests reach expiry without waiting it out on real time.</summary>
	internal void Tick()
	{
		if (Current != Stage.Showing) return;
		var left = LinkCode.SecondsLeft(_deadlineMs, NowMs());
		// Only a change of whole seconds redraws, so the countdown repaints about once a second,
		// not every frame.
		if (left == _secondsLeft) return;
		_secondsLeft = left;
		// Expiry leaves Showing, so later ticks return early and the stage is set only once.
		if (left <= 0) SetStage(Stage.Expired);
		else { RefreshTexts(); QueueRedraw(); }
	}

	internal void CopyCode()
	{
		if (_code.Length == 0) return;
		LastCopied = _code;
		DisplayServer.ClipboardSet(_code);
		InfoToast.Show("Code copied");
	}

	/// <summary>
	/// Replaceable clock. The deadline and every later reading must come from the same source, or
	/// the countdown jumps.
	/// </summary>
	internal static Func<ulong> NowMs = () => Time.GetTicksMsec();

	// Normalise to digits and format them as they arrive.
	private void OnTextChanged(string text)
	{
		var formatted = LinkCode.Format(LinkCode.Normalize(text));
		// The text is only reassigned when formatting changed it. Replacing it leaves the caret
		// out of place, so it is moved to the end.
		if (formatted != text && _input != null)
		{
			_input.Text = formatted;
			_input.CaretColumn = formatted.Length;
		}
		_status = "";
		// PrimaryReady reads this flag for Entry, so Continue lights up only once the digits are
		// complete.
		_complete = LinkCode.IsComplete(EnteredDigits);
		Refresh();
	}

	/// <summary>Tests type through here — LineEdit.InsertText fires TextChanged on key presses,
	/// but a plain Text assignment would need it faked.</summary>
	internal void TypeForTest(string text)
	{
		if (_input == null) return;
		_input.Text = text;
		OnTextChanged(text);
	}

	private string EnteredDigits => LinkCode.Normalize(_input?.Text);

	private void Check()
	{
		// Both guards are needed because TextSubmitted reaches here through OnPrimary as well as
		// the button.
		if (Current != Stage.Entry || !LinkCode.IsComplete(EnteredDigits)) return;
		_status = "";
		SetStage(Stage.Checking);
		if (!LinkDeviceClient.Preview(EnteredDigits, result =>
		{
			if (Dismissed || !GodotObject.IsInstanceValid(this)) return;
			if (!result.Ok)
			{
				HapticFeedback.Error(); // a wrong or expired code is a failure, not a neutral screen swap
				_status = result.Message;
				SetStage(Stage.Entry);
				return;
			}
			_accountName = result.Name;
			SetStage(Stage.Warning);
		}))
		{
			_status = "Not connected — try again later";
			SetStage(Stage.Entry);
		}
	}

	private void Switch()
	{
		if (Current != Stage.Warning) return;
		SetStage(Stage.Linking);
		// The digits are read again from the input here, so its text must survive the Warning
		// stage while the box is hidden. Going back to Entry therefore keeps what was typed.
		if (!LinkDeviceClient.Switch(EnteredDigits, result =>
		{
			// Progress has changed under whatever screen opened this — the sheet may be gone
			// (a confirmation modal can close first) but nothing else will refresh it, and the
			// device is told it lost access, so the message has to survive the sheet.
			if (Dismissed || !GodotObject.IsInstanceValid(this))
			{
				// The switch has already happened on the server, so its toast must show even with
				// no sheet to update.
				if (result.Ok) InfoToast.Show(SwitchedToast(result.Name));
				return;
			}
			if (!result.Ok)
			{
				HapticFeedback.Error(); // switching progress is as irreversible a moment as any
				_status = result.Message;
				SetStage(Stage.Entry);
				return;
			}
			InfoToast.Show(SwitchedToast(result.Name));
			// Offer to sign the other devices out.
			SetStage(Stage.Offer);
		}))
		{
			_status = "Not connected — try again later";
			SetStage(Stage.Entry);
		}
	}

	internal static string SwitchedToast(string name) =>
		name.Length > 0 ? $"Switched to {name}'s progress" : "Switched accounts";

	private void AskSignOutOthers()
	{
		if (Current != Stage.Choose) return;
		var confirm = new ConfirmModal
		{
			Title = SignOutTitle, Body = SignOutBody, CancelLabel = "Keep", ConfirmLabel = SignOutLabel
		};
		confirm.CancelPressed += confirm.QueueFree;
		// The confirm closes at once; the toast reports how the request went.
		confirm.ConfirmPressed += () => { confirm.QueueFree(); RunSignOut(_ => { }); };
		_confirm = confirm;
		AddChild(confirm);
	}

	private void RunSignOut(Action<bool> onDone)
	{
		// A false return means the request never went out, so the failure is reported at once.
		// onDone then runs synchronously, and from the offer that returns to Offer.
		if (!LinkDeviceClient.SignOutOthers(result =>
		{
			// The toast shows even when the sheet has gone in the meantime.
			InfoToast.Show(result.Ok ? SignedOutToast : result.Message);
			// onDone touches sheet state, so it only runs while the sheet is still alive. The
			// toast above does not depend on that.
			if (!Dismissed && GodotObject.IsInstanceValid(this)) onDone(result.Ok);
		}))
		{
			InfoToast.Show("Not connected — try again later");
			onDone(false);
		}
	}

	private void SignOutFromOffer()
	{
		if (Current != Stage.Offer) return;
		SetStage(Stage.SigningOut);
		// Closes once the others are signed out; a failure returns to the offer.
		RunSignOut(ok =>
		{
			// _signedOut is set before Close() because the stage is still SigningOut, and Busy
			// would otherwise keep CanDismiss false and refuse the close.
			if (ok) { _signedOut = true; Close(); }
			else SetStage(Stage.Offer);
		});
	}

	private void SetStage(Stage stage)
	{
		Current = stage;
		if (_input != null)
		{
			_input.Visible = stage is Stage.Entry or Stage.Checking;
			// Editable only in Entry, so the digits cannot change while Preview checks them or
			// while the warning waits on Switch.
			_input.Editable = stage == Stage.Entry;
			// Focus is only grabbed while attached, since GrabFocus needs the node in the tree.
			if (stage == Stage.Entry && !Dismissed && IsInsideTree()) _input.GrabFocus();
		}
		RefreshTexts();
		Refresh();
		// The offer's default focus lands on Keep both.
		if (stage == Stage.Offer && !Dismissed && IsInsideTree()) _secondary.GrabFocus();
	}

	private void RefreshTexts()
	{
		var showing = Current == Stage.Showing;
		// Outside Showing the code is masked, and while it is being made an ellipsis stands in.
		_codeShown = showing ? LinkCode.Format(_code) : Current == Stage.Making ? "…" : "••••-••••";
		_countLine = showing
			? LinkCode.ExpiryText(_secondsLeft)
			: (_status.Length > 0 ? _status : LinkCode.ExpiryText(0));
		// Built only on entering Warning. Linking keeps the last text, and the default branch of
		// _Draw still shows it.
		if (Current == Stage.Warning)
			_warning = WarningText(_accountName, Progress.Instance.NextLevelId, Progress.Instance.Coins);
	}

	private void Refresh()
	{
		UpdateButtons();
		ApplyLayout();
		ApplyOffset();
	}

	private bool HasSecondary => Current is Stage.Showing or Stage.Expired or Stage.Failed
		or Stage.Warning or Stage.Offer or Stage.SigningOut;
	/// <summary>
	/// An unknown count reads as 0, so ShowsSignOut stays false until the count is known.
	/// </summary>
	private static int KnownDeviceCount => LinkDeviceClient.KnownDevices.GetValueOrDefault();
	private static bool ShowsDevicesRow => LinkDeviceClient.KnownDevices.HasValue;

	// Only with other devices to sign out, and not right after joining.
	private static bool ShowsSignOut =>
		KnownDeviceCount > 1 && !LinkDeviceClient.JoinedRecently();

	// Rows live inside the drawer, below its grab handle — without the offset they stayed
	// at sheet-local coordinates while the drawer ran off the bottom of the screen.
	private float ContentY => SheetRect.Position.Y + 48f; // section pad 48

	/// <summary>
	/// Row index 2 is the devices row. For example, row 1's top is ContentY + 168 + 72 = ContentY +
	/// 240.
	/// </summary>
	private Rect2 ChooseRow(int index) => new(40f, ContentY + ChooseRowsTop + index * ChooseRowH,
		ContentWidth, ChooseRowH);

	// Row caption size at a given scale.
	internal static int RowFontSize(float scale) => Mathf.RoundToInt(UiType.Body * scale);

	private static float TextWidth(string text, float scale) => UiType.SemiBold
		.GetStringSize(text, HorizontalAlignment.Left, -1f, RowFontSize(scale)).X;

	internal static float PillWidth(float scale) => TextWidth(SignOutOthersLabel, scale) + PillPad * 2;

	/// <summary>How wide a label may run before its row would print under the chevron (or the
	/// pill) — the gap between the label start and whatever else is drawn there. Scalable so a
	/// narrow window can reject a layout that no longer fits instead of overdrawing.</summary>
	internal static float LabelRoom(bool withPill, float scale) =>
		556f - (withPill ? RowEdge + PillWidth(scale) + PillGap : RowChevronReserve);

	/// <summary>Does today's phrasing — the numeric count included — fit every label at this
	/// width? It has to account for any device count, not assume one.</summary>
	internal static bool ChooseLabelsFit(float scale, int devices) =>
		TextWidth(ShowChoice, scale) <= LabelRoom(false, scale)
		&& TextWidth(EnterChoice, scale) <= LabelRoom(false, scale)
		&& TextWidth(DevicesLine(devices), scale) <= LabelRoom(devices > 1, scale);

	/// <summary>The sign-out pill, right-aligned in the devices row.</summary>
	private Rect2 PillRect()
	{
		var row = ChooseRow(2);
		float width = PillWidth(1f);
		// 14 + 44 + 14 = 72, so the pill sits vertically centred in the 72-high devices row.
		return new(row.End.X - RowEdge - width, row.Position.Y + 14f, width, PillH);
	}

	private Rect2 SecondaryRect() => new(40f, SheetRect.Position.Y + ActionTop - ButtonGap - 88f,
		ContentWidth, 88f);

	private bool PrimaryReady => Current switch
	{
		Stage.Showing or Stage.Choose or Stage.Expired or Stage.Failed or Stage.Warning => true,
		// Without a connection the sign-out call could only fail — dim rather than press-to-toast.
		Stage.Offer => OnlineEconomy.IsOnline,
		Stage.Entry => _complete,
		_ => false
	};

	private string PrimaryLabel => Current switch
	{
		Stage.Offer => SignOutLabel,
		Stage.SigningOut => "Signing out…",
		Stage.Showing => "Copy code",
		Stage.Expired => "New code",
		Stage.Failed => "Try again",
		Stage.Entry => "Continue",
		Stage.Checking => "Checking…",
		Stage.Warning => "Switch",
		Stage.Linking => "Switching…",
		_ => ""
	};

	// Kept for the whole stage so the buttons do not shift mid-flow.
	private string SecondaryLabel => Current switch
	{
		Stage.Warning => "Cancel",
		Stage.Offer or Stage.SigningOut => KeepBothLabel,
		_ => "Done"
	};

	private void UpdateButtons()
	{
		var choose = Current == Stage.Choose;
		_showRow.Visible = choose;
		_enterRow.Visible = choose;
		_secondary.Visible = HasSecondary;
		// No backing out while the sign-out is in flight.
		_secondary.Disabled = Current == Stage.SigningOut;
		_signOut.Visible = choose && ShowsSignOut;
	}

	protected override void ApplyLayout()
	{
		var row = new Vector2(ContentWidth, ChooseRowH);
		_showRow.Size = row;
		_enterRow.Size = row;
		_secondary.Size = new Vector2(ContentWidth, 88f);
		_signOut.Size = new Vector2(PillWidth(1f), PillH);
		_input?.SetSize(new Vector2(ContentWidth, InputH));
	}

	protected override void MoveContent(float top)
	{
		_showRow.Position = ChooseRow(0).Position;
		_enterRow.Position = ChooseRow(1).Position;
		_secondary.Position = SecondaryRect().Position;
		_signOut.Position = PillRect().Position;
		_input?.SetPosition(new Vector2(40f, top + 48f + InputTop));
	}

	protected override void OnAction()
	{
		AudioManager.Instance?.PlaySfx("ui_open");
		OnPrimary();
	}

	internal void OnPrimary()
	{
		if (!PrimaryReady) return;
		switch (Current)
		{
			// Kind changes so the title falls through to ShowTitle once the code stage begins.
			case Stage.Choose: Kind = LinkMode.ShowCode; RequestCode(); break;
			case Stage.Showing: CopyCode(); break;
			case Stage.Expired:
			case Stage.Failed: RequestCode(); break;
			case Stage.Entry: Check(); break;
			case Stage.Warning: Switch(); break;
			case Stage.Offer: SignOutFromOffer(); break;
			// Making/Checking/Linking have no press — their primary is dimmed
		}
	}

	internal void OnSecondary()
	{
		// Covers the key path too, since the disabled button cannot be pressed.
		if (Current == Stage.SigningOut) return; // the sign-out has to land or fail — no escape
		if (Current == Stage.Warning)
		{
			_status = "";
			SetStage(Stage.Entry); // back, keeping the code the user already typed
		}
		else Close();
	}

	internal void Close() => Dismiss();

	public override void _UnhandledKeyInput(InputEvent @event)
	{
		// During Linking/SigningOut the Cancel button is disabled, but base._UnhandledKeyInput
		// would still Dismiss on the Cancel action and strand the server round-trip.
		if (Busy) return;
		if (ModalKeys.IsCancel(@event, _openedAt))
		{
			if (Current == Stage.Warning) OnSecondary(); // back to the code check, keeping it
			else Close();
			GetViewport().SetInputAsHandled();
		}
		else if (ModalKeys.IsPrimary(@event, _openedAt) && Current != Stage.Warning)
		{
			// Enter must answer the dialog shown: on the warning that is Switch, not a
			// second chance to back out. The warning's own Cancel/Switch are left to Control.
			if (Current == Stage.Offer) OnSecondary(); // the warm default is to keep everything
			else OnPrimary();
			GetViewport().SetInputAsHandled();
		}
	}

	public override void _Draw()
	{
		base._Draw(); // dim and drawer chrome
		// Everything below lives in the revealed strip, so it tracks the drawer — focus scrolls
		// the whole screen to clear the keyboard and the content must go up with it.
		var top = ContentY;
		var title = Current switch
		{
			Stage.Choose => ChooseTitle,
			Stage.Warning or Stage.Linking => WarningTitle,
			Stage.Offer or Stage.SigningOut => OfferTitle,
			_ => Kind == LinkMode.ShowCode ? ShowTitle : EnterTitle
		};
		DrawTitle(this, title, top, 40f, ContentWidth, 0f);

		switch (Current)
		{
			case Stage.Making:
			case Stage.Showing:
			case Stage.Expired:
			case Stage.Failed:
				DrawShow(top);
				break;
			case Stage.Choose:
				DrawChoose(top);
				break;
			case Stage.Offer or Stage.SigningOut:
				DrawMultilineString(UiType.Medium,
					new Vector2(40f, top + OfferBodyBaseline), SignOutBody,
					HorizontalAlignment.Center, ContentWidth, UiType.Body, 2, RouteStyle.TitleWarm);
				break;
			case Stage.Entry:
			case Stage.Checking:
				DrawEntry(top);
				break;
			default:
				DrawMultilineString(UiType.Medium, new Vector2(40f, top + BodyBaseline), _warning,
					HorizontalAlignment.Center, ContentWidth, UiType.Body, 6, RouteStyle.TitleWarm);
				break;
		}

		if (HasSecondary)
		{
			var rect = SecondaryRect();
			bool warm = Current is Stage.Offer or Stage.SigningOut;
			CanvasDrawing.DrawRoundedFlatRect(this, rect,
				warm ? RouteStyle.AccentPurple : RouteStyle.PanelInset, PillRadius);
			DrawButtonLabel(rect, SecondaryLabel, warm ? RouteStyle.CtaTitle : RouteStyle.TextDark);
		}
	}

	private void DrawShow(float top)
	{
		DrawMultilineString(UiType.Medium, new Vector2(40f, top + HintBaseline), ShowHint,
			HorizontalAlignment.Center, ContentWidth, UiType.Body, 3, RouteStyle.TitleWarm);

		var box = new Rect2(40f, top + CodeTop, ContentWidth, CodeH);
		CanvasDrawing.DrawRoundedFlatRect(this, box, RouteStyle.PanelInset, 28f);
		bool showing = Current == Stage.Showing;
		var codeWidth = UiType.Bold.GetStringSize(_codeShown, HorizontalAlignment.Left, -1, UiType.Hero).X;
		DrawString(UiType.Bold, new Vector2(box.GetCenter().X - codeWidth / 2,
				box.GetCenter().Y + UiType.Hero / 3f),
			_codeShown, HorizontalAlignment.Left, -1, UiType.Hero,
			showing ? RouteStyle.TextDark : new Color(RouteStyle.TextDark, 0.35f));

		var line = Current == Stage.Failed ? RouteStyle.LockedPiece : RouteStyle.TitleWarm;
		DrawCentered(UiType.SemiBold, _countLine, top + CountdownBaseline, UiType.Body, line);
	}

	private void DrawEntry(float top)
	{
		DrawMultilineString(UiType.Medium, new Vector2(40f, top + HintBaseline), EntryHint,
			HorizontalAlignment.Center, ContentWidth, UiType.Body, 2, RouteStyle.TitleWarm);
		if (_status.Length == 0) return;
		var size = UiType.Medium.GetMultilineStringSize(
			_status, HorizontalAlignment.Center, ContentWidth, UiType.Body, 2);
		// The status block is centred in its 56-high slot: top + 254 + (56 - height) / 2, plus one
		// body size to reach the first baseline.
		DrawMultilineString(UiType.Medium, new Vector2(40f, top + StatusTop + (StatusH - size.Y) / 2 + UiType.Body),
			_status, HorizontalAlignment.Center, ContentWidth, UiType.Body, 2, RouteStyle.LockedPiece);
	}

	private void DrawChoose(float top)
	{
		DrawMultilineString(UiType.Medium, new Vector2(40f, top + HintBaseline), ChooseHint,
			HorizontalAlignment.Center, ContentWidth, UiType.Body, 3, RouteStyle.TitleWarm);
		DrawChooseRow(ChooseRow(0), "device-mobile-vibration", ShowChoice, true);
		DrawChooseRow(ChooseRow(1), "user", EnterChoice, true);
		if (!ShowsDevicesRow) return;
		var devices = ChooseRow(2);
		DrawChooseRow(devices, "shield-lock", DevicesLine(KnownDeviceCount), false);
		if (ShowsSignOut)
		{
			var pill = PillRect();
			CanvasDrawing.DrawRoundedFlatRect(this, pill, RouteStyle.AccentOrange, pill.Size.Y / 2);
			DrawRowLabel(pill, SignOutOthersLabel, RouteStyle.PanelCream, true);
		}
	}

	private void DrawChooseRow(Rect2 row, string icon, string label, bool chevron)
	{
		Icons.Draw(this, icon, new Vector2(row.Position.X + 44f, row.GetCenter().Y),
			50, RouteStyle.TitleWarm);
		DrawRowLabel(row, label, RouteStyle.TextDark, false);
		if (chevron)
			CanvasDrawing.DrawChevronRight(this, new Vector2(row.End.X - 40, row.GetCenter().Y),
				RouteStyle.TitleWarm);
	}

	/// <summary>Small centred/left button label with the same ascent trick CustomizeScreen
	/// uses — GetStringSize's height is the one that walks off a Space-padded baseline.</summary>
	private void DrawRowLabel(Rect2 rect, string text, Color color, bool centered)
	{
		int size = UiType.Body;
		var width = UiType.SemiBold.GetStringSize(text, HorizontalAlignment.Left, -1f, size).X;
		float x = centered ? rect.GetCenter().X - width / 2 : rect.Position.X + RowTextX;
		// Shifting the centre by half of ascent minus descent centres the glyphs on the row,
		// whatever the font's line padding.
		float baseline = rect.GetCenter().Y
			+ (UiType.SemiBold.GetAscent(size) - UiType.SemiBold.GetDescent(size)) / 2;
		DrawString(UiType.SemiBold, new Vector2(x, baseline), text, HorizontalAlignment.Left, -1f, size, color);
	}

	private void DrawButtonLabel(Rect2 rect, string text, Color color)
	{
		int size = UiType.Title;
		var width = UiType.Bold.GetStringSize(text, HorizontalAlignment.Left, -1, size).X;
		// Shrinks in 2-step sizes until the label fits with 12 on each side, and stops once the
		// size is no longer above Body.
		while (width > rect.Size.X - 24f && size > UiType.Body)
			width = UiType.Bold.GetStringSize(text, HorizontalAlignment.Left, -1, size -= 2).X;
		DrawString(UiType.Bold, new Vector2(rect.GetCenter().X - width / 2, rect.GetCenter().Y + size / 3f),
			text, HorizontalAlignment.Left, -1f, size, color);
	}

	private void DrawCentered(Font font, string text, float baseline, int size, Color color)
	{
		var width = font.GetStringSize(text, HorizontalAlignment.Left, -1, size).X;
		// Centred on the whole control width, not on the content column.
		DrawString(font, new Vector2(Size.X / 2 - width / 2, baseline), text,
			HorizontalAlignment.Left, -1, size, color);
	}
}

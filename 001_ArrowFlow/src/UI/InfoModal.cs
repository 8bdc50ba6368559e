/*
 * Shows a bottom sheet with a title and lines of text, dismissed by its Okay button or a primary
 * key press. Static factories fill Title, Lines and NodeName from the rule arrays, and
 * BuildContent then wraps the body from MakeBody in a vertical-only scroll container. ApplyLayout
 * and MoveContent size and place that container as the drawer asks. The opening time recorded in
 * BuildContent is what ModalKeys.IsPrimary later checks key presses against.
 */
using ArrowFlow.Core;
using Godot;

namespace ArrowFlow.UI;

public partial class InfoModal : BottomDrawer
{
	internal string Title { get; init; } = "";

	internal string[] Lines { get; init; } = [];

	internal string NodeName { get; init; } = "InfoModal";

	/// <summary>
	/// Must stay declared above LeagueRules: static initializers run in textual order, so moving it
	/// below would leave a null entry in that array.
	/// </summary>
	internal static readonly string HardcoreLossRule
		= "Hardcore: lose your last heart on a board and you drop 5 League points.";

	internal static readonly string[] LeagueRules =
	[
		"Only Hardcore clears from level 10 earn league points. Levels 1–9 are training.",
		"Clearing a gold arrow on a Hardcore board earns 10 league points. Each board's gold arrows pay once.",
		"Softcore clears and the Daily Challenge earn coins, not points.",

		HardcoreLossRule,

		"Every week the top 20% move up. From Silver up, the bottom 20% move down.",

		"A new week starts Wednesday 15:00 UTC."
	];

	/// <summary>
	/// Being a property, the array and its coin figure are rebuilt on every read rather than fixed
	/// when the type loads.
	/// </summary>
	internal static string[] DailyRules =>
	[
		"A new Daily Challenge unlocks at midnight Eastern. Everyone gets the same puzzle.",
		$"Clear it and earn {DailyRewardShown} coins. You can only claim the reward once a day.",
		"Clear level 24 to unlock the Daily Challenge.",
		"It's built tougher than your normal levels, so take your time."
	];

	private static int DailyRewardShown => DailyChallenge.RewardCoinsFor(RunMode.Hardcore, Rewards.InGrind(25));

	internal static readonly string[] EagleEyeRules =
	[
		"One tap that frees several arrows at once, after you've already cleared a few. Bigger boards ask for more.",
		"Or the move that opens up a tight spot late in a level, when only one or two arrows could move.",
		"Up to 2 per level, 3 from level 100."
	];

	internal static readonly string[] FounderBadgeLines =
	[
		"Only 500 will ever be sold. When they are gone, no more are made.",
		"Includes the World Flag Pack: every flag avatar, now and later.",
		"Includes every paid avatar frame, now and later.",
		"A gold FOUNDER chip on your player card, for every player to see.",
		"Season Pass Premium for Season 1, Arrow Rush.",
		"Bought once, yours for good. Restore it any time in The Vault.",
	];

	internal static InfoModal FounderBadge() => new()
	{
		Title = "The Founder Badge",
		Lines = FounderBadgeLines,
		NodeName = "FounderInfoModal"
	};

	internal static InfoModal Daily() => new()
	{
		Title = "How the Daily Challenge works",
		Lines = DailyRules,
		NodeName = "DailyInfoModal"
	};

	internal static InfoModal EagleEye() => new()
	{
		Title = "Eagle Eye",
		Lines = EagleEyeRules,
		NodeName = "EagleEyeInfoModal"
	};

	/// <summary>
	/// The one line comes from HeartsInRunLine, so 1 reads "1 heart is held…", while 3 or 0 read "3
	/// hearts are held…".
	/// </summary>
	internal static InfoModal HeartsInRun(int hearts) => new()
	{
		Title = "Hearts in your run",
		Lines = [HeartsInRunLine(hearts)],
		NodeName = "HeartsInRunModal"
	};

	/// <summary>
	/// The sheet's wording for <paramref name="hearts"/> held in an unfinished Hardcore run.
	/// </summary>
	internal static string HeartsInRunLine(int hearts)
		=> $"{hearts} {(hearts == 1 ? "heart is" : "hearts are")} held by your unfinished Hardcore run. "
		+ "Resume it to get them back. Leave it and they're lost.";

	/// <summary>
	/// Only valid after BuildContent has run and while MakeBody returns an InfoBody; an override
	/// that returns another Control makes this cast throw.
	/// </summary>
	internal string[] LinesShown => ((InfoBody)_body).Lines;

	/// <summary>
	/// Subclasses can swap the body; it is built at ContentWidth and then wrapped in the scroll
	/// container.
	/// </summary>
	protected virtual Control MakeBody(float width) => new InfoBody(Title, Lines, width);

	protected override string ActionLabel => "Okay";
	protected override string ActionName => "OkayBtn";

	private ScrollContainer _scroll;

	private Control _body;

	private ulong _openedAt;

	protected override void BuildContent()
	{
		// Taken before anything else so IsPrimary can compare later presses against the moment the
		// sheet opened.
		_openedAt = ModalKeys.Now();
		Name = NodeName;
		_scroll = new ScrollContainer
		{
			Name = "InfoScroll",
			HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
			VerticalScrollMode = ScrollContainer.ScrollMode.Auto
		};
		_body = MakeBody(ContentWidth);
		_body.Name = "Body";
		_scroll.AddChild(_body);
		AddChild(_scroll);
		// Hands the drawer this container so drags inside it scroll the text.
		DragScroll = _scroll;
		ApplyLayout();
	}

	protected override void ApplyLayout()
	{
		_scroll.Size = ScrollSize(_scroll, ContentHeight);
	}

	/// <summary>
	/// Keeps the scroll 40 px in from the left and 48 px below the drawer's content top.
	/// </summary>
	protected override void MoveContent(float top) => _scroll.Position = new Vector2(40, top + 48);

	protected override void OnAction() => Dismiss();

	/// Also dismisses on a primary press, once ModalKeys.IsPrimary lets it through.
	public override void _UnhandledKeyInput(InputEvent @event)
	{
		if (ModalKeys.IsPrimary(@event, _openedAt))
		{
			Dismiss();
			// Claim the input so the press does not reach the screen under the sheet.
			GetViewport().SetInputAsHandled();
		}
		else
		{
			base._UnhandledKeyInput(@event);
		}
	}
}

/*
 * Two async Godot checks that set up real screens, drive them by emitting signals or calling
 * `_Process` directly, and pass each condition with a message to `Check`. `CheckHomeHeartsGroup`
 * saves the run mode, the active Hardcore run and the wallet-read flag. It empties the bank, then
 * switches an escrowed Hardcore run on and off through `OnlineEconomy` to test Home's hearts
 * label, caption, CTA subtitle and hearts-tap modal, and restores the saved state afterwards.
 * `CheckBackScreenHeaders` adds each back-arrow screen in turn and waits one frame so it can
 * build. It checks the header geometry, and for Feedback also the palette, the cycling placeholder
 * and the version diagnostic. It then frees the screen and waits another frame.
 */
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using ArrowFlow.Core;

namespace ArrowFlow.Tests;

/// <summary>Godot wiring test for Home's bank-gated Hardcore hearts card.</summary>
public partial class AutoFlowTest : Node
{
    private async System.Threading.Tasks.Task CheckHomeHeartsGroup()
    {
        Progress progress = Progress.Instance;
        UserSettings settings = UserSettings.Instance;
        // These two values are put back at the end through `SetRunMode` and
        // `SetActiveHardcoreForTest`. Progress is not restored; it is reset again instead.
        RunMode savedMode = settings.SelectedRunMode;
        ActiveHardcoreBody savedRun = OnlineEconomy.ActiveHardcore;
        // The saved flag is passed back later as the `walletKnown` argument, so the test leaves
        // the wallet gate as it found it.
        bool savedWalletGate = OnlineEconomy.WalletReadThisSession;

        progress.ResetProgress();
        progress.ApplyWallet(0, 0, 0, 1_200_000, DateTime.UtcNow, false);
        settings.SetRunMode(RunMode.Hardcore);
        OnlineEconomy.SetActiveHardcoreForTest(null, walletKnown: true);

        HomeScreen home = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();
        AddChild(home);
        // One frame lets Home finish entering the tree before its texts are read.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

        // The caption may start with "~", so that is trimmed first. An empty caption yields `'\0'`
        // from `FirstOrDefault`, which is not a digit, so a missing countdown fails this check.
        Check(HomeScreen.ActiveRun == null
                && home.HeartsLabelText == HomeScreen.HeartsLabel(0)
                && char.IsDigit(home.HeartsCaptionText.TrimStart('~').FirstOrDefault()),
            "home 0 hearts: an empty bank with no run still reads \"0/3\" with the refill countdown");
        Check(home.CtaSubtitleText != "Resume run",
            "home 0 hearts: nothing to resume, so the CTA never offers it");
        Check(!GameManager.Instance.CanStartHardcore,
            "home 0 hearts: Hardcore stays bank-gated (the refill card is still the answer)");

        // The run expires 23 hours ahead, so it cannot lapse during the test, and it escrows 3
        // hearts.
        ActiveHardcoreBody run = new()
        {
            RunToken = "s9fixd-active",
            LevelId = 18,
            Hearts = 3,
            ExpiresAt = DateTimeOffset.UtcNow.AddHours(23).ToUnixTimeMilliseconds(),
        };
        // No frame is awaited after this call, so the checks below expect Home to reflect the run
        // change at once.
        OnlineEconomy.SetActiveHardcoreForTest(run, walletKnown: true);

        Check(HomeScreen.ActiveRun?.RunToken == "s9fixd-active" && HomeScreen.ActiveRun?.EscrowHearts == 3,
            "home in run: the server's escrowed run is what Home reads instead of the empty bank");
        // The literal and the helper are both compared, so the helper's wording is pinned to "3
        // held".
        Check(home.HeartsLabelText == "3 held" && home.HeartsLabelText == HomeScreen.RunHeartsLabel(3),
            "home in run: the hearts group names the hearts the run holds, never \"0/3\"");
        Check(home.HeartsCaptionText == "", "home in run: no refill countdown — the bank is escrowed, not empty");
        Check(home.CtaSubtitleText == "Resume run",
            "home in run: the CTA offers Resume instead of a level the escrow can't pay for");

        // The `Pressed` signal is emitted directly rather than simulating input. The modal is then
        // looked up by node name under Home.
        home.GetNode<Button>("HeartsBtn").EmitSignal(BaseButton.SignalName.Pressed);
        InfoModal? note = home.GetNodeOrNull<InfoModal>("HeartsInRunModal");
        Check(note != null && !ShopPanel.IsOpen,
            "home in run: tapping the hearts pill explains the escrow instead of opening the Shop");
        // Both 3 and 1 are passed, so the check covers the plural and singular wording.
        Check(InfoModal.HeartsInRunLine(3).Contains("3 hearts are held")
                && InfoModal.HeartsInRunLine(1).Contains("1 heart is held")
                && InfoModal.HeartsInRunLine(3).Contains("Resume it")
                && InfoModal.HeartsInRunLine(3).Contains("they're lost"),
            "home in run: the card says what holds them, how to get them back and what loses them");

        // The modal is closed and a frame is awaited before the run is cleared. This way the last
        // check reads Home with no modal in the way.
        note!.GetNode<Button>("OkayBtn").EmitSignal(BaseButton.SignalName.Pressed);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        OnlineEconomy.SetActiveHardcoreForTest(null, walletKnown: true);
        Check(HomeScreen.ActiveRun == null
                && home.HeartsLabelText == HomeScreen.HeartsLabel(0)
                && home.CtaSubtitleText != "Resume run",
            "home after the run ends: back to the empty-bank reading, no stale resume offer");

        // Home is freed and a frame is awaited before any global state is restored.
        home.QueueFree();
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        OnlineEconomy.SetActiveHardcoreForTest(savedRun, savedWalletGate);
        settings.SetRunMode(savedMode);
        progress.ApplyWallet(0, 3, 0, 0, default, false);
        progress.ResetProgress();
    }

    private async System.Threading.Tasks.Task CheckBackScreenHeaders()
    {
        // The hit rect spans x 40 to 104, so `backArrowHit.End.X` is 104.
        Rect2 backArrowHit = new(40, 37.5f, 64, 64);

        (Control Screen, string Title)[] cases =
        {
            (new FeedbackScreen { RestoreWordmarkOnClose = false }, "Feedback"),
            (new PrivacyTermsScreen { RestoreWordmarkOnClose = false }, "Privacy & Terms"),
        };

        foreach ((Control screen, string title) in cases)
        {
            AddChild(screen);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

            // Screens derived from `BottomDrawer` skip the back-arrow and title checks.
            if (screen is not BottomDrawer)
            {
                // The first `Button` returned by `FindChildren` is taken as the back arrow, so
                // this depends on child order.
                Button arrow = screen.FindChildren("*", "Button").OfType<Button>().First();
                Check(new Rect2(arrow.Position, arrow.Size).IsEqualApprox(backArrowHit),
                    $"header: {title}'s back arrow uses Feedback's 64x64 hit rect (got {arrow.Position} {arrow.Size})");

                bool titleClears = true;
                foreach (float width in new[] { 720f, 624f, 504f })
                {
                    // This is the left edge of the centred title. For example, a 300-wide title in
                    // a 504-wide view starts at (504-300)/2 = 102, which is under 104 and fails.
                    float titleHalf = (width - UiType.SemiBold.GetStringSize(title, HorizontalAlignment.Center, -1, UiType.Title).X) / 2f;
                    // `&=` makes a single narrow width fail the whole check.
                    titleClears &= titleHalf >= backArrowHit.End.X;
                }
                Check(titleClears, $"header: the centred \"{title}\" title clears the back arrow down to a 504-wide view");
            }

            if (screen is FeedbackScreen palette)
            {
                foreach (bool dark in new[] { false, true })
                {
                    // `RouteStyle.TextDark` is read after each `ApplyPalette` call, so the labels
                    // must follow whatever value the current palette gives it.
                    RouteStyle.ApplyPalette(dark);
                    List<Label> bodyLabels = palette.FindChildren("*", "Label").OfType<Label>().ToList();
                    Check(bodyLabels.Count >= 3, $"header: the Feedback form has its body labels ({bodyLabels.Count})");
                    bool palettes = bodyLabels.All(label => label.GetThemeColor("font_color") == RouteStyle.TextDark);
                    Check(palettes, $"header: every Feedback label follows the palette (dark: {dark})");
                    Check(bodyLabels.All(label => label.GetThemeColor("font_color") != Colors.White),
                        $"header: no Feedback label is left on Godot's default white (dark: {dark})");
                    LineEdit input = palette.FindChildren("*", "LineEdit").OfType<LineEdit>().First();
                    Check(input.GetThemeColor("font_color") == RouteStyle.TextDark
                            && input.GetThemeColor("font_placeholder_color") == FeedbackScreen.PlaceholderColor,
                        $"header: the Feedback inputs take their text and placeholder from the palette (dark: {dark})");
                    Check(palette.SendText == "Send Feedback" && palette.SendReady,
                        $"header: the Send button is the shell's shared orange CTA (dark: {dark})");
                }
                // The palette goes back to the player's own dark-mode setting.
                RouteStyle.ApplyPalette(UserSettings.Instance.DarkModeEnabled);
            }

            // The Feedback placeholder is a cycling hint, never text the player typed.
            if (screen is FeedbackScreen composer)
            {
                LineEdit input = composer.FindChildren("*", "LineEdit").OfType<LineEdit>().First();
                string firstName = FeedbackScreen.PlaceholderNamesForTest[0];
                string secondName = FeedbackScreen.PlaceholderNamesForTest[1];

                // The first example is shown part-typed.
                composer._Process(0.2);
                string prerollText = input.PlaceholderText;
                Check(prerollText.StartsWith("e.g. ") && prerollText.Length < $"e.g. {firstName}".Length + 1,
                    $"feedback placeholder: it starts part-typed (\"{prerollText}\")");

                // The first name finishes typing.
                composer._Process(firstName.Length * 0.07 + 0.1);
                Check(input.PlaceholderText.Contains(firstName),
                    $"feedback placeholder: it fills in to the first name (\"{input.PlaceholderText}\")");

                // Then the cycle moves on to the next example.
                composer._Process(FeedbackScreen.PlaceholderCycleSec(0));
                composer._Process(secondName.Length * 0.07 + 0.1);
                Check(input.PlaceholderText.Contains(secondName),
                    $"feedback placeholder: it moves on to the next name (\"{input.PlaceholderText}\")");
                Check(input.Text == "", "feedback placeholder: it never writes into the field");

                // Typing hands the wheel back for good: nothing empties the player's draft.
                input.Text = "Robin";
                // Setting `Text` from code is not treated as typing, so `TextChanged` is emitted
                // by hand to mark the field as edited.
                input.EmitSignal(LineEdit.SignalName.TextChanged, "Robin");
                string before = input.PlaceholderText;
                // Five seconds is enough to cycle further if the hint were still running.
                composer._Process(5.0);
                Check(input.PlaceholderText == before && input.Text == "Robin",
                    "feedback placeholder: it stops once the player types, and never edits what they typed");
                // The summary must be non-empty and must not carry the example name.
                Check(composer.GetDiagnosticSummary().Length > 0 && !composer.GetDiagnosticSummary().Contains(firstName),
                    "feedback placeholder: an example name can never reach what gets sent");
                input.Text = "";
                // The field is cleared so the Reduced Motion step starts from an empty field,
                // which shows the placeholder.
                input.EmitSignal(LineEdit.SignalName.TextChanged, "");

                // Reduced Motion calms the motion, not the affordance: one static example, no cycle.
                bool priorReduced = MotionSettings.ReducedMotion;
                MotionSettings.ReducedMotion = true;
                // The two reads are 9 s apart. Equal texts that match the full first example show
                // there is neither typing nor cycling.
                composer._Process(1.0);
                string calmText = input.PlaceholderText;
                composer._Process(9.0);
                Check(calmText == input.PlaceholderText && calmText == $"e.g. {firstName}",
                    $"feedback placeholder: Reduced Motion shows one static example (\"{calmText}\")");
                // The prior setting is restored so later tests see the player's own motion
                // preference.
                MotionSettings.ReducedMotion = priorReduced;
            }

            // The diagnostic names the version it was built from, not a frozen literal.
            if (screen is FeedbackScreen versioned)
            {
                // The default of "" makes a missing version setting fail the `Length > 0` test.
                string built = (string)ProjectSettings.GetSetting("application/config/version", "");
                string diagnostic = versioned.GetDiagnosticSummary();
                Check(built.Length > 0 && FeedbackScreen.Version == built && diagnostic.Contains($"arrowVON v{built}"),
                    $"header: the Feedback diagnostic reports the project version ({built}), not a frozen literal");
            }

            // Each screen is freed and a frame is awaited before the next one is added.
            screen.QueueFree();
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }
    }
}

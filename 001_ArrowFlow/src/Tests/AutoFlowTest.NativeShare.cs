/*
 * Runs end-to-end UI checks as part of AutoFlowTest, each building real screens under a sized host
 * Control, waiting frames for layout, then asserting through Check. The checks cover a pinned Save
 * button's layout, the headless share fallback, new shop effects, the absence of promo codes, a
 * hidden Facebook row, and a source lint for the word "quiver". Shared state flows through static
 * test hooks such as RpcForTest, ClipboardForTest and SharedForTest, and through singletons such
 * as Progress, Cosmetics, UserSettings and the route palette. Several checks snapshot that state
 * first and put it back in a finally block, so later checks start from what they left.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.Platform;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

public partial class AutoFlowTest
{
    /// <summary>Edit Profile's Save sits exactly where League's CTA does, in both palettes and at two screen sizes.</summary>
    private async Task CheckEditProfileCtaPinned()
    {
        // Saved because the loop ends on the light palette, which would otherwise carry into every
        // later check.
        bool wasDark = RouteStyle.IsDark;
        foreach (bool dark in new[] { true, false })
        {
            RouteStyle.ApplyPalette(dark);
            // Two portrait sizes, so the pin is checked at two scales rather than holding by
            // chance at one.
            foreach (Vector2 size in new[] { new Vector2(720, 1280), new Vector2(1080, 1920) })
            {
                Control host = new() { Size = size };
                AddChild(host);
                EditProfileScreen edit = new();
                host.AddChild(edit);
                LeagueScreen league = new();
                host.AddChild(league);
                // Two frames pass before any rect is read, so both screens have laid out under the
                // host's size.
                await WaitFrames(2);
                Rect2 save = edit.SaveRect();
                Rect2 cta = league.CtaRect();
                Check(save == cta,
                    $"edit profile CTA: Save has League's rect exactly ({size}, {(dark ? "dark" : "light")}: {save} vs {cta})");
                // The gap must also be exactly 28: at 720x1280, Save's bottom edge must sit at y =
                // 1252, and at 1080x1920 at y = 1892.
                Check(Mathf.IsEqualApprox(size.Y - save.End.Y, size.Y - cta.End.Y) && size.Y - save.End.Y == 28f,
                    $"edit profile CTA: Save's bottom gap is League's ({size.Y - save.End.Y} vs {size.Y - cta.End.Y})");
                // The fill must match League's and also the shared primary fill with both flags
                // false, so both screens drifting together still fails.
                Check(edit.SaveColor == league.CtaColor && edit.SaveColor == CanvasDrawing.PrimaryButtonFill(false, false),
                    "edit profile CTA: Save's fill is the shared orange CTA (" + (dark ? "dark" : "light") + ")");
                // The scrolling grid must end at or above Save's top edge, or content would scroll
                // underneath the pinned button.
                Check(edit.GridRect().End.Y <= save.Position.Y, "edit profile CTA: the scrolling band ends above the pinned Save");
                // Freed and given a frame, so the next palette and size pair starts without the
                // previous screens still in the tree.
                host.QueueFree();
                await WaitFrames(1);
            }
        }
        RouteStyle.ApplyPalette(wasDark);
        SceneTransition.Instance.ShowFixedWordmark();
        await WaitFrames(1);
    }

    /// <summary>
    /// The native share: headless there is no sheet, so a share falls back to copying the link. The invite and duel
    /// sheets hand over their sentence and link, and the fallback copies the link.
    /// </summary>
    private async Task CheckNativeShare()
    {
        await WaitFrames(1);
        // Hooks, tickets and the active match are snapshotted here and restored in the finally
        // block, whatever fails in between.
        Func<string, string, Action<NakamaResponse>, bool> rpcBefore = OnlineEconomy.RpcForTest;
        Action<string> clipboardBefore = ArenaLobbyScreen.ClipboardForTest;
        int? ticketsBefore = OnlineEconomy.Tickets;
        ArenaMatch matchBefore = ArenaMatch.Active;
        // Collects engine errors raised during the whole check; it must still be empty at the end.
        EngineErrorCatcher catcher = new();
        OS.AddLogger(catcher);
        Control host = new() { Name = "NativeShareHost", Size = new Vector2(720, 1280) };
        AddChild(host);
        List<(string text, string url)> shared = new();
        string clipboard = null;
        try
        {
            // Both fakes go in before any share, so every fallback copy and every hand-over is
            // recorded rather than reaching the OS.
            ArenaLobbyScreen.ClipboardForTest = text => clipboard = text;
            NativeShare.SharedForTest = (text, url) => shared.Add((text, url));

            Check(!NativeShare.IsNative, "share: headless runs never claim a native share sheet");
            bool? result = null;
            // Headless, the fallback copies the URL into the clipboard hook and reports false
            // through the callback.
            NativeShare.Share("Duel me in arrowVON! Code 4821", "https://play.example/d/4821", shown => result = shown);
            Check(clipboard == "https://play.example/d/4821" && result == false,
                $"share: the fallback copies the link and reports \"not shown\" (clipboard \"{clipboard}\", done {result})");

            // The fakes are in place and the fallback is proven; what is left is a handler that cannot throw.
            bool threw = false;
            try
            {
                // The second call passes a malformed URL holding a NUL and a non-ASCII letter. The
                // third call sets the clipboard back to the known link, so the check below also
                // shows sharing still works after the bad inputs.
                NativeShare.Share("", "", null);
                NativeShare.Share("x", "not a url :// \0 ü", null);
                NativeShare.Share("x", "https://play.example/d/4821", null);
            }
            catch (Exception) { threw = true; }
            Check(!threw && clipboard == "https://play.example/d/4821", "share: empty, malformed and null-callback shares never throw");

            // Share arrowVON hands the OS the one sentence and the site link, and the fallback copies the link.
            shared.Clear();
            clipboard = null;
            InviteFriendSheet invite = InviteFriendSheet.Open(host);
            await WaitFrames(2);
            invite.PressShareForTest();
            await WaitFrames(1);
            // SequenceEqual demands exactly one hand-over with this sentence and link; a doubled
            // share would fail as well.
            Check(shared.SequenceEqual(new[] { ("Play arrowVON with me", "https://play.example") }) && clipboard == "https://play.example" && invite.ShareShown,
                $"share: Share arrowVON calls NativeShare (\"{string.Join("; ", shared)}\") and the fallback copies the site link");
            invite.QueueFree();
            await WaitFrames(1);

            // Share link hands over the duel's line and link, copies it and says Link copied.
            ArenaDuelStore.ResetForTest();
            // The call log and duel status feed the fake server that InviteServer builds, which
            // the duel sheet talks to once it opens.
            _inviteCalls.Clear();
            _inviteDuelStatus = "waiting_for_opponent";
            OnlineEconomy.RpcForTest = InviteServer(false);
            OnlineEconomy.SetTickets(2);
            DuelFriendSheet duel = DuelFriendSheet.Open(host, null);
            // Waits until the fake server has handed the sheet its code; pressing Share link
            // before that would have no code to share.
            await WaitUntil(() => duel.Code == "4821");
            // Cleared after the code arrives, so only what the press itself shares and copies is
            // counted.
            shared.Clear();
            clipboard = null;
            duel.PressShareLinkForTest();
            // The expected link comes from StoreLinks.DuelLink, so the check follows that helper's
            // format rather than a literal.
            Check(shared.SequenceEqual(new[] { ("Duel me in arrowVON! Code 4821", StoreLinks.DuelLink("4821")) }) && clipboard == StoreLinks.DuelLink("4821") && duel.LinkCopiedShown,
                $"share: Share link calls NativeShare with the code (\"{string.Join("; ", shared)}\"), copies and says Link copied");
            duel.QueueFree();
            await WaitFrames(2);

            // The first error caught is printed with the count, to make a failure readable.
            Check(catcher.Count == 0, $"share: no engine errors ({catcher.Count}: {catcher.First})");
        }
        finally
        {
            OS.RemoveLogger(catcher);
            host.QueueFree();
            NativeShare.SharedForTest = null;
            ArenaLobbyScreen.ClipboardForTest = clipboardBefore;
            OnlineEconomy.RpcForTest = rpcBefore;
            OnlineEconomy.SetTickets(ticketsBefore);
            ArenaDuelStore.ResetForTest();
            // A match that was active before is re-begun with its saved fields; otherwise any
            // match the duel sheet started is cancelled.
            if (matchBefore != null)
            {
                ArenaMatch.Begin(matchBefore.DuelId, matchBefore.Code, matchBefore.BestOf, matchBefore.IsCreator, matchBefore.OpponentName);
            }
            else
            {
                ArenaMatch.Cancel();
            }
        }
    }

    /// <summary>A three-cell bent piece on a 64px grid, for the neon rendering checks.</summary>
    private static ArrowVisual NeonPiece(Color? colorOverride = null, bool ladder = false, RoutePalette palette = null) =>
        new(new ArrowPath(0, new[] { new GridPos(2, 1), new GridPos(3, 1), new GridPos(3, 2) }),
            64f, Vector2.Zero, 6, 3, colorOverride, ladder: ladder, palette: palette);

    /// <summary>New effects in the real Shop panel: the three rows sit after Whisper Trail, start hidden and not owned,
    /// never sell anything themselves, are worn for free by a tap once owned, and their Preview pill opens a preview that
    /// shows the effect on exiting arrows.</summary>
    private async Task CheckNewEffectsShop()
    {
        // The fake server starts with 1200 coins, so any later balance other than 1200 means
        // something was charged.
        FakeEconomy server = new() { Coins = 1200 };
        ShopPanel panel;
        try
        {
            // The wallet is refreshed and progress reset before the panel exists, so the panel
            // reads the fake server's state.
            OnlineEconomy.RefreshWallet();
            Progress.Instance.ResetProgress();
            panel = new ShopPanel();
            AddChild(panel);
            await WaitFrames(1);
            // Reaches the list by child index: the second child's ScrollContainer, then its first
            // MarginContainer, then its first VBoxContainer. Reordering the panel's children
            // breaks this path.
            VBoxContainer list = panel.GetChild<ScrollContainer>(1).GetChild<MarginContainer>(0).GetChild<VBoxContainer>(0);
            List<ShopEffectRow> rows = list.GetChildren().OfType<ShopEffectRow>().ToList();
            ShopEffectRow RowOf(string id) => rows.First(r => r.Effect.Id == id);
            int whisperAt = rows.FindIndex(r => r.Effect.Id == "whisper-trail");
            // Each new effect must sit at Whisper Trail's index plus one plus its own position in
            // NewEffectIds. With Whisper Trail at index 10, that puts lantern-tiles at 11,
            // breadcrumbs at 12 and prism-thread at 13.
            Check(NewEffectIds.All(id => rows.FindIndex(r => r.Effect.Id == id) == whisperAt + 1 + System.Array.IndexOf(NewEffectIds, id)),
                "new effects: the three rows sit in Effects, after Whisper Trail and before the Exit Trails");

            foreach (string id in NewEffectIds)
            {
                ShopEffectRow r = RowOf(id);
                Check(!Cosmetics.Instance.IsEffectOwned(id) && !r.Visible, $"new effects: {id} starts not owned, its row hidden");
                // Child 0 is the row's main button; pressing it while the effect is not owned must
                // neither grant the effect nor reach "purchase".
                r.GetChild<Button>(0).EmitSignal(Button.SignalName.Pressed);
                Check(!Cosmetics.Instance.IsEffectOwned(id) && server.CountCalls("purchase") == 0,
                    $"new effects: {id}'s row sells nothing (the Arrow Grid does)");

                // Only the Arrow Grid's purchase makes one owned — and from then its row is the equip path.
                GrantLook(server, "effect:" + id);
                // Once GrantLook has made the effect owned, the same press equips it. The balance
                // must still read 1200.
                r.GetChild<Button>(0).EmitSignal(Button.SignalName.Pressed);
                Check(r.Visible && Cosmetics.Instance.EquippedEffectId == id && Progress.Instance.Coins == 1200 &&
                      Cosmetics.Instance.EquippedWake == ArrowEffect.Find(id).Wake,
                    $"new effects: owned, {id} shows and a tap wears it (one effect at a time)");

                // The Preview pill opens a preview that actually animates the player's pick on exiting arrows.
                r.GetChild<Button>(1).EmitSignal(Button.SignalName.Pressed);
                ShopPreviewScreen preview = panel.GetChildren().OfType<ShopPreviewScreen>().FirstOrDefault(p => p.Effect?.Id == id);
                int peakWakes = 0;
                // Steps about 3.3 simulated seconds in AmbientFrame increments and keeps the
                // highest wake count seen. If no matching preview opened, the loop is skipped and
                // the peak stays 0, so the check fails.
                for (double s = 0; preview != null && s < 3.3; s += AmbientFrame)
                {
                    preview.StepForTest(AmbientFrame);
                    peakWakes = Math.Max(peakWakes, preview.WakeCountForTest);
                }
                Check(peakWakes > 0, $"new effects: {id}'s Preview pill opens a preview that shows it on exiting arrows");
                // Freed at once rather than queued, so the next effect's FirstOrDefault cannot
                // pick up this preview. ToArray copies the list first, so no node is freed while
                // the children are being iterated.
                foreach (var p in panel.GetChildren().OfType<ShopPreviewScreen>().ToArray()) p.Free();
            }

            // A redundant buy — your own equipped wear — moves no coins.
            int callsBefore = server.CountCalls("purchase");
            // After the loop the last effect is worn, so pressing the first effect's row swaps
            // back; this must add no purchase call and leave the balance at 1200.
            RowOf(NewEffectIds[0]).GetChild<Button>(0).EmitSignal(Button.SignalName.Pressed);
            Check(Cosmetics.Instance.EquippedEffectId == NewEffectIds[0] && server.CountCalls("purchase") == callsBefore && Progress.Instance.Coins == 1200,
                "new effects: equipping an owned effect is free and swaps out the one worn");

            // Cleanup sits inside the try, so a thrown failure skips it; only the server's
            // disposal is guaranteed.
            panel.QueueFree();
            Cosmetics.Instance.ResetAll();
            Progress.Instance.ResetProgress();
            ResetEconomyCaches();
        }
        finally { server?.Dispose(); }
    }

    /// <summary>
    /// There are no promo codes: the Shop has no "Got a code?" link, and Edit Profile's Frame tab offers no code pill for
    /// a locked Neon Pink. The iOS export patch declares ITSAppUsesNonExemptEncryption false.
    /// </summary>
    private async Task CheckNoPromoCodes()
    {
        // A plain substring test on the export script's text, so any change in quoting or spacing
        // fails it.
        Check(Godot.FileAccess.GetFileAsString("res://tools/ios/patch_native.py").Contains("plist[\"ITSAppUsesNonExemptEncryption\"] = False"),
            "ios export: patch_native.py declares ITSAppUsesNonExemptEncryption false");

        UserSettings settings = UserSettings.Instance;
        // The settings are serialized here and reapplied in the inner finally block.
        string settingsBefore = settings.SerializeForTest();
        FakeEconomy server = new() { Coins = 0 };
        try
        {
            Control host = new() { Size = new Vector2(720, 1280) };
            AddChild(host);
            try
            {
                Progress.Instance.ResetProgress();
                // Nothing owned and empty settings, so the frame tiles show their locked state.
                Cosmetics.Instance.ApplyServerOwned(Array.Empty<Cosmetics.ServerOwnedItem>());
                settings.ApplySerializedForTest("{}");

                ShopPanel panel = new();
                host.AddChild(panel);
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                ShopSectionHeader vaultRow = ShopList(panel).GetChildren().OfType<ShopSectionHeader>()
                    .First(h => h.Category == "The Vault");
                Check(vaultRow.GetNodeOrNull<Button>("GotCodeBtn") == null && panel.FindChildren("GotCodeBtn", "", true, false).Count == 0,
                    "no codes: the shop has no Got a code? link");
                panel.QueueFree();

                EditProfileScreen screen = new();
                host.AddChild(screen);
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                screen.GetNode<Button>("FrameTabBtn").EmitSignal(BaseButton.SignalName.Pressed);
                // The format gives "FrameTile03", the tile the next checks expect to be locked.
                screen.GetNode<Button>($"FrameTile{3:00}").EmitSignal(BaseButton.SignalName.Pressed);
                Check(screen.PreviewLocked && screen.FindChildren("GotCodeBtn", "", true, false).Count == 0,
                    "no codes: the Frame tab offers no Got a code? pill for a locked Neon Pink");
                // The caption must equal NeonHint exactly and must not mention redeeming in any
                // letter case.
                Check(screen.FrameLockedCaption == EditProfileScreen.NeonHint
                      && !screen.FrameLockedCaption.Contains("redeem", StringComparison.OrdinalIgnoreCase),
                    $"no codes: the Neon Pink line reads \"{screen.FrameLockedCaption}\"");
                screen.QueueFree();
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            }
            finally
            {
                settings.ApplySerializedForTest(settingsBefore);
                host.QueueFree();
            }
        }
        finally { server?.Dispose(); }
    }

    /// <summary>
    /// Edit Profile hides its Connect Facebook row, while Season Pass still shows Get Premium and a ComingSoon Home card
    /// still shows.
    /// </summary>
    private async Task CheckFacebookOnlyHidden()
    {
        // Landscape here, unlike the portrait hosts in the other checks.
        Control host = new() { Size = new Vector2(1280, 720) };
        AddChild(host);
        EditProfileScreen profile = new();
        host.AddChild(profile);
        await WaitFrames(2);
        // The grid's content height must stay above where the Facebook row would start, so no
        // empty gap is left where the row would be.
        Check(!((Button)profile.GetNode("AvatarScroll/AvatarGrid/FacebookBtn")).Visible
              && profile.GridContentHeight < profile.FacebookRect().Position.Y,
              $"facebook hidden: Edit Profile has no Connect Facebook row or \"Coming soon\" tag ({profile.GridContentHeight} vs {profile.FacebookRect().Position.Y})");
        host.QueueFree();

        Func<string, string, Action<NakamaResponse>, bool> originalRpc = OnlineEconomy.RpcForTest;
        // Restored through Remember in the finally block, together with the RPC hook.
        SeasonBody lastBefore = SeasonPassScreen.Last;
        try
        {
            string season = SeasonFixture(6, false, false, "full", true);
            // Every RPC the Season Pass screen makes is answered by a fake that serves the fixture
            // above.
            OnlineEconomy.RpcForTest = SeasonServer(() => season, new List<(string, string)>(), null);
            SeasonPassScreen pass = new();
            AddChild(pass);
            await WaitFrames(2);
            Check(pass.State == SeasonPassScreen.ViewState.Ready && pass.CtaVisible && ((Button)pass.GetNode("PremiumBtn")).Visible,
                $"facebook hidden: Season Pass still shows Get Premium (state {pass.State}, cta {pass.CtaVisible})");
            pass.QueueFree();
        }
        finally
        {
            OnlineEconomy.RpcForTest = originalRpc;
            SeasonPassScreen.Remember(lastBefore);
        }

        HomeModeCard card = new() { Title = "Soon", State = HomeModeCardState.ComingSoon, CustomMinimumSize = new Vector2(200, 300) };
        AddChild(card);
        await WaitFrames(1);
        Check(card.Visible, "facebook hidden: a ComingSoon Home card still shows");
        card.QueueFree();
    }

    private async Task CheckPawnPolish()
    {
        // The sub-checks run in order; only the Day 7 hero check awaits frames.
        CheckIconRasters();
        CheckPawnSkinPalette();
        CheckQuiverContrast();
        await CheckDay7Hero();
        CheckNoQuiverWording();
    }

    /// <summary>No season, card or Tips text says "quiver", and a source lint finds no player-visible string literal
    /// under res://src that still does.</summary>
    private void CheckNoQuiverWording()
    {
        List<string> text = new() { "Royal Climb" };
        // The default season is appended so it is checked alongside All. Countdowns are read at 0
        // and at 4 * 3600 * 1000 = 14,400,000 ms, that is four hours.
        foreach (QuiverSeason season in QuiverSeasons.All.Append(QuiverSeasons.Default))
            text.AddRange(new[] { season.Title, season.CardTitle, season.Subtitle, season.Unit, season.Day7Pill,
                QuiverSeasons.CountdownText(season, 0), QuiverSeasons.CountdownText(season, 4 * 3600 * 1000L) });
        foreach (Tip tip in Tips.All)
        {
            text.Add(tip.Title);
            text.AddRange(tip.Lines);
        }
        // Case-insensitive, so "Quiver", "QUIVER" and "quiver" all count.
        List<string> wording = text.Where(t => t.Contains("quiver", StringComparison.OrdinalIgnoreCase)).ToList();
        Check(wording.Count == 0, "pawn to king: no season, card or Tips text says \"quiver\" (" + string.Join(" | ", wording) + ")");

        // The lint flags a visible literal and skips internal names, log lines and comments.
        Check(QuiverLiteralLeaks("var t = \"Daily Quiver\";").Count == 1 && QuiverLiteralLeaks("var t = \"get_daily_quiver\";").Count == 0
              && QuiverLiteralLeaks("var t = $\"Claim +{DailyQuiver.Coins(1)} COINS\";").Count == 0
              && QuiverLiteralLeaks("var t = $\"{x} Daily Quiver\";").Count == 1
              && QuiverLiteralLeaks("GD.PushWarning(\"the Quiver broke\");").Count == 0
              && QuiverLiteralLeaks("/// the \"FULL QUIVER\" card").Count == 0,
              "pawn to king: the source lint flags a visible \"Daily Quiver\" literal and skips internal names, logs and comments");

        // Turned into an OS path so System.IO can walk the tree.
        string src = ProjectSettings.GlobalizePath("res://src");
        List<string> files = Directory.EnumerateFiles(src, "*.cs", SearchOption.AllDirectories).ToList();
        // More than 50 files must be found, so a wrong or empty path cannot pass the lint with
        // nothing scanned.
        Check(files.Count > 50, $"pawn to king: the source lint found the source tree ({files.Count} files)");
        // Each leak is reported as the file name plus the raw literal.
        List<string> leaks = files
            .SelectMany(f => QuiverLiteralLeaks(File.ReadAllText(f)).Select(l => Path.GetFileName(f) + ": " + l))
            .ToList();
        Check(leaks.Count == 0, "pawn to king: no src string literal a player can read says \"quiver\" (" + string.Join(" | ", leaks) + ")");
    }

    /// <summary>The non-comment string literals in a source file whose text (interpolation holes aside) still names a Quiver.</summary>
    private static List<string> QuiverLiteralLeaks(string source)
    {
        List<string> leaks = new();
        foreach (string line in source.Split('\n'))
        {
            string code = line.TrimStart();
            // Lines starting with "//" (which covers "///") are skipped, as is any line containing
            // GD.Push or GD.Print, so log text is never flagged.
            if (code.StartsWith("//") || code.Contains("GD.Push", StringComparison.Ordinal) || code.Contains("GD.Print", StringComparison.Ordinal)) continue;
            // Matches double-quoted literals, allowing backslash escapes inside; group 1 is the
            // text between the quotes.
            foreach (System.Text.RegularExpressions.Match literal in System.Text.RegularExpressions.Regex.Matches(code, @"""((?:[^""\\]|\\.)*)"""))
            {
                // Interpolation holes are stripped first. "Claim +{DailyQuiver.Coins(1)} COINS"
                // becomes "Claim + COINS", which is clean, while "{x} Daily Quiver" keeps " Daily
                // Quiver" and is flagged.
                string value = System.Text.RegularExpressions.Regex.Replace(literal.Groups[1].Value, @"\{[^}]*\}", "");
                // The whitespace requirement tells internal names from visible text:
                // "get_daily_quiver" has no space and passes, while "Daily Quiver" has one and is
                // flagged. The unstripped literal is what gets reported.
                if (value.Contains("quiver", StringComparison.OrdinalIgnoreCase) && value.Any(char.IsWhiteSpace)) leaks.Add(literal.Groups[1].Value);
            }
        }
        return leaks;
    }

    /// <summary>Summed alpha of an image.</summary>
    private static float InkOf(Image image)
    {
        // Adds every pixel's alpha, each from 0 to 1, so a fully opaque 10x10 image gives 100 and
        // a blank one gives 0.
        float ink = 0;
        for (int y = 0; y < image.GetHeight(); y++)
            for (int x = 0; x < image.GetWidth(); x++) ink += image.GetPixel(x, y).A;
        return ink;
    }

    /// <summary>The three new preview effects, in the catalog order they follow Whisper Trail in.</summary>
    private static readonly string[] NewEffectIds = { "lantern-tiles", "breadcrumbs", "prism-thread" };
}

/*
 * Builds one crash report from a fixed exception text and a snapshot, then for the light and then
 * the dark palette shows the crash sheet collapsed and expanded, a confirmation toast, and the
 * settings panel scrolled to its crash reports card. A frame is saved after each step. The palette
 * and the auto-send setting are recorded at the start and restored before quitting.
 */
using System.Linq;
using System.Threading.Tasks;
using Godot;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests;

/// <summary>
/// Captures the ask-once crash-report flow: the one-time sheet with its
/// expandable details, the confirmation toast, and the Settings card for the
/// auto-send setting, in both palettes. For review only; never referenced
/// from the app.
/// </summary>
public partial class CrashAskOnceShot : Godot.Node
{
    const string OutDir =
        "C:/Users/devuser/Dropbox/ArrowFlow-dev-shots/crash-askonce";
    /// <summary>
    /// A fixed exception text keeps the report body the same between runs, apart from the UTC time
    /// passed to Build.
    /// </summary>
    const string Exception =
        "System.InvalidOperationException: Sequence contains no elements\n" +
        "   at ArrowFlow.UI.ShopPanel.BuildRows() in ShopPanel.cs:line 10\n" +
        "   at ArrowFlow.Gameplay.HomeScreen._Ready() in HomeScreen.cs:line 20";

    public override void _Ready() => Run();

    async Task Frames(int n = 3)
    {
        for (int i = 0; i < n; i++)
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    void Save(string name, bool dark)
    {
        // Each name is saved once per palette, for example sheet-dark.png and sheet-light.png.
        string path = $"{OutDir}/{name}-{(dark ? "dark" : "light")}.png";
        GetViewport().GetTexture().GetImage().SavePng(path);
        GD.Print("SHOT " + path);
    }

    async Task Run()
    {
        DirAccess.MakeDirRecursiveAbsolute(OutDir);
        bool wasDark = RouteStyle.IsDark;
        bool autoWas = UserSettings.Instance.AutoSendCrashReports;
        string report = CrashReport.Build(Exception, "0.13.14", "Windows",
            new CrashReport.Snapshot("HomeScreen", "none", "720x1280", "1920x1080"),
            System.DateTime.UtcNow);

        // A backdrop behind the overlays
        ColorRect backdrop = new()
        {
            Color = new Color("#7a5a3a"),
            Size = new Vector2(720, 1280),
        };
        AddChild(backdrop);

        // Light runs first; the backdrop colour is switched each pass so the overlays are seen
        // against a matching background.
        foreach (bool dark in new[] { false, true })
        {
            RouteStyle.ApplyPalette(dark);
            backdrop.Color = dark ? new Color("#1b1714") : new Color("#e8dcc8");

            // 1. The once-only sheet, collapsed then expanded
            CrashReportSheet sheet = new() { ReportText = report };
            AddChild(sheet);
            await Frames(30);
            // The toast state is reset after the sheet settles and before the capture.
            InfoToast.ResetForTest();
            await Frames(2);
            Save("sheet", dark);
            // The details are toggled on the same sheet, and four frames pass before the expanded
            // shot.
            sheet.ToggleDetails();
            await Frames(4);
            Save("sheet-details", dark);
            sheet.QueueFree();
            await Frames(2);

            // 2. The confirmation toast
            InfoToast.ShowTap("Crash report sent, thanks!", "shield", () => {});
            await Frames(40);
            Save("toast", dark);
            InfoToast.ResetForTest();

            // 3. Settings with auto-send on, scrolled to the crash reports card
            UserSettings.Instance.SetAutoSendCrashReports(true);
            SettingsPanel panel = new() { RestoreWordmarkOnClose = false };
            AddChild(panel);
            await Frames(4);
            // Single throws unless the panel has exactly one direct ScrollContainer child.
            ScrollContainer list = panel.GetChildren().OfType<ScrollContainer>().Single();
            SettingsContent.CardLayout card = SettingsPanel.BuildCards()
                .First(c => c.Kind == SettingsContent.CardKind.CrashReports);
            // Places the card about 500 px below the list's top; a card at Top 1400 scrolls to
            // 900.
            list.ScrollVertical = (int)card.Top - 500;
            await Frames(3);
            Save("settings", dark);
            panel.QueueFree();
            await Frames(2);
        }

        // The saved auto-send value is written back before the palette, and then the app quits.
        UserSettings.Instance.SetAutoSendCrashReports(autoWas);
        RouteStyle.ApplyPalette(wasDark);
        GetTree().Quit(0);
    }
}

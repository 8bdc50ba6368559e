using Godot;

#nullable enable

namespace ArrowFlow.UI;

/// <summary>
/// The confirmation sheet behind the voice chat's report button: an explicit
/// confirm, then report the clip and block its sender.
/// </summary>
public partial class VoiceReportDrawer : BottomDrawer
{
    internal const string ActionNodeName = "ReportBlockBtn";

    private const float SubtitleBaseline = 90;
    private const float GroupAbove = 126;

    private readonly VoiceClipInfo? _clip;

    private float _fromWidth;
    private string _from = "";

    internal VoiceReportDrawer(VoiceClipInfo clip) => _clip = clip;

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Minor Code Smell", "S1186:Methods should not be empty",
        Justification = "Generated Godot constructor stub")]
    public VoiceReportDrawer() { }

    protected override string ActionLabel => "Report & block";
    protected override string ActionName => ActionNodeName;

    protected override void BuildContent()
    {
        // Falls back to "someone" when there is no clip or the name is blank; if the check passes,
        // _clip is non-null.
        string who = string.IsNullOrWhiteSpace(_clip?.FromUsername) ? "someone" : _clip!.FromUsername;
        // Ellipsizing to ContentWidth keeps the measured width within the column, so the centring
        // offset in _Draw is never negative.
        _from = UiType.Ellipsize(UiType.Medium, $"From {who}", UiType.Body, ContentWidth);
        _fromWidth = UiType.Medium.GetStringSize(_from, HorizontalAlignment.Left,
            fontSize: UiType.Body).X;
    }

    // Nothing depends on the viewport width.
    protected override void ApplyLayout() { }
    protected override void MoveContent(float top) { }

    protected override void OnAction()
    {
        // The parameterless constructor leaves _clip null. The Dismissed guard stops a second tap
        // from reporting and blocking twice.
        if (_clip == null || Dismissed) return;
        // Report the clip and block its sender, then close the sheet.
        VoiceClips.ReportAndBlock(_clip.ClipId, _clip.FromUserId);
        Dismiss();
    }

    public override void _Draw()
    {
        base._Draw();
        // The title and subtitle are anchored a fixed distance above the action button, so they
        // move with the sheet.
        float groupTop = SheetRect.Position.Y + ActionTop - GroupAbove;
        DrawTitle(this, "Report this clip?", groupTop, 40, ContentWidth);
        // Centres the measured string inside the column inset by 40. For example, with
        // ContentWidth 560 and a width of 200, x is 40 + 180 = 220.
        DrawString(UiType.Medium,
            new Vector2(40 + (ContentWidth - _fromWidth) / 2, groupTop + SubtitleBaseline),
            _from, HorizontalAlignment.Left, -1, UiType.Body,
            RouteStyle.TitleWarm);
    }
}

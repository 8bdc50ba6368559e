namespace ArrowFlow.UI;

/// <summary>
/// The colour families of the star art's facets, as <see cref="CompletePanel.HueOf"/> sorts each
/// facet colour; an unearned star recolours every facet to its family's muted tone.
/// </summary>
internal enum Star
{
    GoldHue,
    AmberHue,
    RustHue,
    RedHue,
    RoseHue,
    PinkHue,
    PurpleHue,
    BlueHue,
    SkyHue,
    CyanHue,
    SeafoamHue,
    GreenHue,
    StrokeHue,
}

namespace ArrowFlow.UI;

/// <summary>The device's guideline toggle.</summary>
public static class GuidelineSettings
{
    /// <summary>
    /// Whether the guideline is shown while pressing; a plain static flag.
    /// </summary>
    public static bool ShowOnPress { get; set; }
}

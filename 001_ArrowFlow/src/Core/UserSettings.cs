using System.Text.Json;
using Godot;
using ArrowFlow.Platform;
using ArrowFlow.UI;

namespace ArrowFlow.Core;

/// <summary>
/// Sound, music, dark mode, haptic feedback, arrow speed, trail
/// strength and the other player preferences. Every toggle lives here
/// and persists to one small local JSON file.
/// </summary>
public partial class UserSettings : Node
{
    private static readonly string SavePath = UserPath.For("settings.json");

    internal sealed class SettingsData
    {
        public bool SfxEnabled { get; set; } = true;
        public bool MusicEnabled { get; set; } = true;
        public bool DarkModeEnabled { get; set; } = true;
        public bool ThemeChosen { get; set; }
        public int SfxVolumeStep { get; set; } = 3;
        public int MusicVolumeStep { get; set; } = 3;
        public int SelectedRunMode { get; set; } = (int)RunMode.Softcore;
        public bool VibrationEnabled { get; set; } = true;
        public bool OnlineEnabled { get; set; } = true;
        public int ArrowSpeedNotch { get; set; } = 4;
        public int RippleSpeedNotch { get; set; } = 3;
        public bool ReduceMotion { get; set; }
        public bool AutoSendCrashReports { get; set; }
        public int GoldEntrance { get; set; } = 4;
        public string TapSound { get; set; } = "bubble";
        public bool TapSoundDefaultMoved { get; set; } // present once migration applied
        public int TrailStrengthNotch { get; set; } = 3;
        public int AvatarId { get; set; }
        public bool AvatarSyncPending { get; set; }
        public int FrameId { get; set; }
        public bool TopMiner { get; set; }
        public int FramesAnnounced { get; set; }
        public bool FrameDotPending { get; set; }
        public bool WelcomeSeen { get; set; }
        public string AppIcon { get; set; } = "default";
        public bool? AppIconChosen { get; set; } // optional for older saves
        public int TextSizeNotch { get; set; }
    }

    public static UserSettings Instance { get; private set; }

    public bool SfxEnabled { get; private set; } = true;
    public bool MusicEnabled { get; private set; } = true;
    public bool DarkModeEnabled { get; private set; } = true;

    /// <summary>Whether the user has explicitly chosen a theme; until
    /// then the dark default applies on every load.</summary>
    public bool ThemeChosen { get; private set; }

    /// <summary>Explicitly sets night or day and persists the choice.</summary>
    public void SetDarkModeEnabled(bool enabled)
    {
        DarkModeEnabled = enabled;
        ThemeChosen = true;
        if (DiskIoEnabled) Save();
    }
    public bool VibrationEnabled { get; private set; } = true;
    public bool OnlineEnabled { get; private set; } = true;
    public event System.Action OnlineEnabledChanged;

    /// <summary>SFX/music volume steps (0 = silent, 3 = full).</summary>
    public int SfxVolumeStep { get; private set; } = 3;
    public int MusicVolumeStep { get; private set; } = 3;
    public int ArrowSpeedNotch { get; private set; } = 4;

    public int RippleSpeedNotch { get; private set; } = 3;

    public const int TeleportUnlockLevel = 30;

    /// <summary>
    /// Only Teleport has a level gate. Every other style is available from level 0.
    /// </summary>
    public static int GoldEntranceUnlockLevel(GoldEntranceStyle style) =>
        style == GoldEntranceStyle.Teleport ? TeleportUnlockLevel : 0;

    /// <summary>The preference, falling back to the rail swoosh below
    /// the chosen style's unlock level.</summary>
    public static GoldEntranceStyle ResolveGoldEntrance(
        GoldEntranceStyle chosen, int bestClearedLevel) =>
        bestClearedLevel < GoldEntranceUnlockLevel(chosen)
            ? GoldEntranceStyle.RailSwoosh
            : chosen;

    /// <summary>
    /// A style not yet unlocked plays as the rail swoosh, but the stored preference stays. Before
    /// Progress exists, the best level counts as 0.
    /// </summary>
    public GoldEntranceStyle CurrentGoldEntrance =>
        ResolveGoldEntrance(GoldEntrance, Progress.Instance?.HighestClearedLevel ?? 0);

    public GoldEntranceStyle GoldEntrance { get; private set; } =
        GoldEntranceStyle.RailSwoosh;

    /// <summary>Tap sound id; default "bubble".</summary>
    public string TapSound { get; private set; } = "bubble";

    public int TrailStrengthNotch { get; private set; } = 3;

    /// <summary>Which preset avatar this installation shows. 0 is the
    /// default.</summary>
    public int AvatarId { get; private set; }

    /// <summary>An avatar or frame choice the server has not confirmed
    /// yet — see <see cref="MarkAvatarSynced"/>.</summary>
    public bool AvatarSyncPending { get; private set; }

    /// <summary>Which frame this installation puts around its own
    /// avatar. 0 is the default.</summary>
    public int FrameId { get; private set; }

    public bool TopMiner { get; private set; }

    /// <summary>Bitmask of frame ids already announced; bit 0 (the
    /// default frame) is never set.</summary>
    public int FramesAnnounced { get; private set; }

    public bool FrameDotPending { get; private set; }

    /// <summary>Whether the first-open welcome has been seen.</summary>
    public bool WelcomeSeen { get; private set; }

    /// <summary>Which app icon id the home-screen icon wears, persisted
    /// so a choice survives a restart.</summary>
    public string AppIconId { get; private set; } = "default";

    /// <summary>Whether an icon has been explicitly picked this
    /// install.</summary>
    public bool AppIconChosen { get; private set; }

    public bool ReduceMotion { get; private set; }

    public bool AutoSendCrashReports { get; private set; }

    /// <summary>0 while no notch has been picked (the device's default
    /// applies, see <see cref="UiType.DefaultTextNotch"/>), 1-5 once
    /// one has.</summary>
    public int TextSizeNotchChosen { get; private set; }

    /// <summary>The notch actually in effect — the explicit choice
    /// when there is one, otherwise the device's own default.</summary>
    public int TextSizeNotch =>
        TextSizeNotchChosen != 0 ? TextSizeNotchChosen
        : UiType.DefaultTextNotch(PhoneOverrideForTest ?? UiType.IsPhone);

    /// <summary>
    /// Maps steps 0-3 to 0, 1/3, 2/3 and 1. For example, step 2 gives about 0.667.
    /// </summary>
    public float SfxVolumeFraction => SfxVolumeStep / 3f;
    public float MusicVolumeFraction => MusicVolumeStep / 3f;

    public RunMode SelectedRunMode { get; private set; } = RunMode.Softcore;

    /// <summary>Fires after <see cref="SetRunMode"/> actually changes the
    /// mode.</summary>
    public event System.Action RunModeChanged;

    /// <summary>Stores a valid run mode and persists it.</summary>
    public void SetRunMode(RunMode mode)
    {
        // Only Softcore and Hardcore can be selected. Other values are dropped silently, with no
        // save and no event.
        if (mode is not (RunMode.Softcore or RunMode.Hardcore)) return;
        if (SelectedRunMode == mode) return;
        SelectedRunMode = mode;
        if (DiskIoEnabled) Save();
        RunModeChanged?.Invoke();
    }

    private static bool? _diskIoEnabled;
    // Test-only hook: overrides the phone check behind TextSizeNotch's
    // default without a real display server.
    internal static bool? PhoneOverrideForTest;
    /// <summary>
    /// Computed once and cached. Under the headless display server, no setter reads or writes the
    /// settings file, so headless runs never touch disk.
    /// </summary>
    private static bool DiskIoEnabled =>
        _diskIoEnabled ??= DisplayServer.GetName() != "headless";
    public static int TestPersistCount;
    public override void _Ready()
    {
        Instance = this;
        // Text size is applied even without disk I/O, so the device default still takes effect
        // headless.
        if (DiskIoEnabled) Load();
        ApplyTextSize();
        AppIcon.ApplyAtStartup();
    }

    public void SetSfxEnabled(bool enabled)
    {
        SfxEnabled = enabled;
        if (DiskIoEnabled) Save();
    }

    public void SetMusicEnabled(bool enabled)
    {
        MusicEnabled = enabled;
        if (DiskIoEnabled) Save();
    }

    /// <summary>Sets SFX volume (0-3, clamped) and persists it.
    /// <paramref name="persist"/> is false while dragging so live
    /// changes don't touch disk on every drag move.</summary>
    public void SetSfxVolumeStep(int step, bool persist = true)
    {
        SfxVolumeStep = Mathf.Clamp(step, 0, 3);
        // TestPersistCount counts each persist request, even under headless where nothing is
        // actually saved.
        if (persist) { TestPersistCount++; if (DiskIoEnabled) Save(); }
    }

    public void SetMusicVolumeStep(int step, bool persist = true)
    {
        MusicVolumeStep = Mathf.Clamp(step, 0, 3);
        if (persist) { TestPersistCount++; if (DiskIoEnabled) Save(); }
    }

    /// <summary>Sets the arrow speed notch (clamped — see ExitSpeed) and
    /// persists it.</summary>
    public void SetArrowSpeedNotch(int notch)
    {
        notch = ExitSpeed.Clamp(notch);
        if (ArrowSpeedNotch == notch) return;
        ArrowSpeedNotch = notch;
        if (DiskIoEnabled) Save();
    }

    /// <summary>Sets the ripple speed notch (clamped — see RippleSpeed)
    /// and persists it.</summary>
    public void SetRippleSpeedNotch(int notch)
    {
        notch = RippleSpeed.Clamp(notch);
        if (RippleSpeedNotch == notch) return;
        RippleSpeedNotch = notch;
        if (DiskIoEnabled) Save();
    }

    public void SetTextSizeNotch(int notch)
    {
        // Clamping to 1 or more means an explicit pick can't go back to 0 (device default) through
        // this setter.
        notch = Mathf.Clamp(notch, 1, 5);
        if (TextSizeNotchChosen == notch) return;
        TextSizeNotchChosen = notch;
        if (DiskIoEnabled) Save();
        ApplyTextSize();
    }

    private void ApplyTextSize() =>
        UiType.SetTextScale(UiType.ScaleForNotch(TextSizeNotch));

    public void SetAutoSendCrashReports(bool on)
    {
        if (AutoSendCrashReports == on) return;
        AutoSendCrashReports = on;
        if (DiskIoEnabled) Save();
    }

    /// <summary>Applies the motion preference immediately and persists
    /// it when it changes.</summary>
    public void SetReduceMotion(bool on)
    {
        // The live motion flag is set even when the stored value is unchanged, so the global state
        // is re-synced with each call.
        MotionSettings.ReducedMotion = on;
        if (ReduceMotion == on) return;
        ReduceMotion = on;
        if (DiskIoEnabled) Save();
    }

    public void SetGoldEntrance(GoldEntranceStyle style)
    {
        style = SanitizeGoldEntrance((int)style);
        if (GoldEntrance == style) return;
        GoldEntrance = style;
        if (DiskIoEnabled) Save();
    }

    /// <summary>
    /// Only 0-5 map to a style. Any other stored or passed number becomes RailSwoosh.
    /// </summary>
    private static GoldEntranceStyle SanitizeGoldEntrance(int value) =>
        value is >= 0 and <= 5
            ? (GoldEntranceStyle)value
            : GoldEntranceStyle.RailSwoosh;

    public void SetTapSound(string id)
    {
        id = SanitizeTapSound(id);
        if (TapSound == id) return;
        TapSound = id;
        if (DiskIoEnabled) Save();
    }

    /// <summary>Unknown ids fall back to the bubble sound.</summary>
    private static string SanitizeTapSound(string id) =>
        ArrowFlow.Core.TapSound.Find(id)?.Id ?? "bubble";

    public void SetTrailStrengthNotch(int notch)
    {
        notch = TrailStrength.Clamp(notch);
        if (TrailStrengthNotch == notch) return;
        TrailStrengthNotch = notch;
        if (DiskIoEnabled) Save();
    }

    public void SetVibrationEnabled(bool enabled)
    {
        if (VibrationEnabled == enabled) return;
        VibrationEnabled = enabled;
        if (DiskIoEnabled) Save();
    }

    public void SetOnlineEnabled(bool enabled)
    {
        if (OnlineEnabled == enabled) return;
        OnlineEnabled = enabled;
        if (DiskIoEnabled) Save();
        OnlineEnabledChanged?.Invoke();
    }

    public event System.Action AvatarChanged;

    /// <summary>Unknown ids are sanitized rather than persisting
    /// garbage. Marks the push as owed until the server confirms this
    /// id — see <see cref="MarkAvatarSynced"/>.</summary>
    public void SetAvatar(int id)
    {
        id = AvatarArt.Sanitize(id);
        if (AvatarId == id) return;
        AvatarId = id;
        // Set before saving so the owed push survives a restart even if the app closes before the
        // server replies.
        AvatarSyncPending = true;
        if (DiskIoEnabled) Save();
        AvatarChanged?.Invoke();
    }

    /// <summary>Clears the pending bit only when the confirmed ids match
    /// the current ones.</summary>
    public void MarkAvatarSynced(int id, int frameId = 0)
    {
        // Confirmation for an older pick must not clear a newer pending one. The bit clears only
        // if both avatar and frame still equal what the server confirmed.
        if (!AvatarSyncPending || AvatarId != id || FrameId != frameId) return;
        AvatarSyncPending = false;
        if (DiskIoEnabled) Save();
    }

    /// <summary>Puts on a frame; returns false for a locked one.</summary>
    public bool SetFrame(int id)
    {
        id = AvatarFrames.Sanitize(id);
        // A locked frame leaves FrameId and the pending bit unchanged. Sanitizing first means an
        // unknown id is checked as the id it maps to.
        if (!AvatarFrames.IsUnlocked(id)) return false;
        if (FrameId == id) return true;
        FrameId = id;
        AvatarSyncPending = true;
        if (DiskIoEnabled) Save();
        AvatarChanged?.Invoke();
        return true;
    }

    /// <summary>Adopts the server's avatar and frame, sanitized the same
    /// as a local pick, and marks the look as synced.</summary>
    public void AdoptServerLook(int avatarId, int frameId)
    {
        avatarId = AvatarArt.Sanitize(avatarId);
        frameId = AvatarFrames.Sanitize(frameId);
        // Id equality alone isn't proof of synced: a pending bit must
        // still be cleared.
        if (AvatarId == avatarId && FrameId == frameId && !AvatarSyncPending) return;
        AvatarId = avatarId;
        FrameId = frameId;
        AvatarSyncPending = false;
        if (DiskIoEnabled) Save();
        AvatarChanged?.Invoke();
    }

    public bool SetTopMiner(bool topMiner)
    {
        if (TopMiner == topMiner) return false;
        TopMiner = topMiner;
        if (DiskIoEnabled) Save();
        // Returns true only when the flag has just turned on. Turning it off, or making no change,
        // returns false.
        return topMiner;
    }

    /// <summary>Marks a frame as announced (returns whether it was
    /// new). The default frame (id 0) is never announced.</summary>
    public bool TryMarkFrameAnnounced(int id)
    {
        id = AvatarFrames.Sanitize(id);
        // The sanitized id is used as a shift count, and only bits 1-11 survive a reload (see
        // Apply). An id of 12 or more would be announced in memory but announced again after a
        // restart.
        int bit = 1 << id;
        // Returns false both for the default frame and for a frame already marked, so callers see
        // true only the first time per frame.
        if (id == 0 || (FramesAnnounced & bit) != 0) return false;
        FramesAnnounced |= bit;
        FrameDotPending = true;
        if (DiskIoEnabled) Save();
        AvatarChanged?.Invoke();
        return true;
    }

    public void ClearFrameDot()
    {
        if (!FrameDotPending) return;
        FrameDotPending = false;
        if (DiskIoEnabled) Save();
        AvatarChanged?.Invoke();
    }

    /// <summary>Marks the welcome as seen — never cleared.</summary>
    public void MarkWelcomeSeen()
    {
        if (WelcomeSeen) return;
        WelcomeSeen = true;
        if (DiskIoEnabled) Save();
    }

    /// <summary>Persists an explicit icon pick.</summary>
    public void SetAppIcon(string id)
    {
        id = AppIcon.Sanitize(id);
        // Re-picking the current id after ClearAppIconChosen still persists, because the chosen
        // flag must turn true again.
        if (AppIconId == id && AppIconChosen) return;
        AppIconId = id;
        AppIconChosen = true;
        if (DiskIoEnabled) Save();
    }

    /// <summary>Restores the no-preference state.</summary>
    public void ClearAppIconChosen()
    {
        if (!AppIconChosen) return;
        AppIconChosen = false;
        // Clearing the choice also resets the id, so the next load reads "default" with
        // chosen=false.
        AppIconId = "default";
        if (DiskIoEnabled) Save();
    }

    internal string SerializeForTest() => System.Text.Json.JsonSerializer.Serialize(ToData(), ArrowFlowJsonContext.Default.SettingsData);
    internal void ApplySerializedForTest(string json) => Apply(json);

    private void Load()
    {
        // IsParseable lets the reader reject a file that doesn't deserialize and recover. A null
        // result means there was nothing usable, so the in-memory defaults stay.
        string json = ArrowFlow.Core.SafeFile.ReadTextWithRecovery(SavePath, IsParseable);
        if (json == null) return;
        Apply(json);
        // Applying the motion flag only here keeps Apply free of side effects, so
        // ApplySerializedForTest doesn't touch global motion state.
        MotionSettings.ReducedMotion = ReduceMotion;
    }

    private void Apply(string json)
    {
        SettingsData data;
        // Malformed JSON or a null result leaves every current value untouched rather than
        // resetting to defaults.
        try { data = JsonSerializer.Deserialize<SettingsData>(json, ArrowFlowJsonContext.Default.SettingsData); }
        catch (JsonException) { return; }
        if (data == null) return;
        SfxEnabled = data.SfxEnabled;
        MusicEnabled = data.MusicEnabled;
        ThemeChosen = data.ThemeChosen;
        // Until a theme is chosen, the dark default applies.
        DarkModeEnabled = !data.ThemeChosen || data.DarkModeEnabled;
        SfxVolumeStep = Mathf.Clamp(data.SfxVolumeStep, 0, 3);
        MusicVolumeStep = Mathf.Clamp(data.MusicVolumeStep, 0, 3);
        // Only 0 and 1 are accepted as stored run modes. Any other number loads as Softcore, so an
        // unknown mode can't be restored.
        SelectedRunMode = data.SelectedRunMode is 0 or 1
            ? (RunMode)data.SelectedRunMode : RunMode.Softcore;
        VibrationEnabled = data.VibrationEnabled;
        OnlineEnabled = data.OnlineEnabled;
        ArrowSpeedNotch = ExitSpeed.Clamp(data.ArrowSpeedNotch);
        RippleSpeedNotch = RippleSpeed.Clamp(data.RippleSpeedNotch);
        ReduceMotion = data.ReduceMotion;
        AutoSendCrashReports = data.AutoSendCrashReports;
        GoldEntrance = SanitizeGoldEntrance(data.GoldEntrance);
        // Saves written before TapSoundDefaultMoved existed that hold "wood" are moved to "bubble"
        // once. ToData always writes the flag as true, so after the next save a stored "wood" is
        // kept as an explicit choice.
        TapSound = !data.TapSoundDefaultMoved && data.TapSound == "wood"
            ? "bubble"
            : SanitizeTapSound(data.TapSound);
        TrailStrengthNotch = TrailStrength.Clamp(data.TrailStrengthNotch);
        // Unknown ids land on a valid avatar rather than persisting ids
        // this build can't draw.
        AvatarId = AvatarArt.Sanitize(data.AvatarId);
        AvatarSyncPending = data.AvatarSyncPending;
        FrameId = AvatarFrames.Sanitize(data.FrameId);
        TopMiner = data.TopMiner;
        // Keeps only bits 1 through 11: the 0xFFF mask drops any bit above 11, and ~1 clears bit 0
        // so the default frame never counts as announced. Example: a saved 0x1003 loads as 0x002.
        FramesAnnounced = data.FramesAnnounced & 0xFFF & ~1;
        FrameDotPending = data.FrameDotPending;
        WelcomeSeen = data.WelcomeSeen;
        AppIconId = AppIcon.Sanitize(data.AppIcon);
        // A missing AppIconChosen means an older save. A non-default id there counts as an
        // explicit pick, and "default" counts as no preference.
        AppIconChosen = data.AppIconChosen ?? AppIconId != "default"; // older saves: a non-default id counts as chosen
        // Anything outside 1-5, including a missing field that reads as 0, means no explicit
        // choice. TextSizeNotch then falls back to the device default.
        TextSizeNotchChosen = (data.TextSizeNotch is >= 1 and <= 5) ? data.TextSizeNotch : 0;
    }

    private void Save()
    {
        string json = System.Text.Json.JsonSerializer.Serialize(ToData(), ArrowFlowJsonContext.Default.SettingsData);
        ArrowFlow.Core.SafeFile.WriteAtomicText(SavePath, json);
    }

    private static bool IsParseable(string json)
    {
        try { return System.Text.Json.JsonSerializer.Deserialize<SettingsData>(json, ArrowFlowJsonContext.Default.SettingsData) != null; }
        catch (JsonException) { return false; }
    }

    private SettingsData ToData() => new()
    {
        SfxEnabled = SfxEnabled,
        MusicEnabled = MusicEnabled,
        DarkModeEnabled = DarkModeEnabled,
        ThemeChosen = ThemeChosen,
        SfxVolumeStep = SfxVolumeStep,
        MusicVolumeStep = MusicVolumeStep,
        SelectedRunMode = (int)SelectedRunMode,
        VibrationEnabled = VibrationEnabled,
        OnlineEnabled = OnlineEnabled,
        ArrowSpeedNotch = ArrowSpeedNotch,
        RippleSpeedNotch = RippleSpeedNotch,
        ReduceMotion = ReduceMotion,
        AutoSendCrashReports = AutoSendCrashReports,
        GoldEntrance = (int)GoldEntrance,
        TapSound = TapSound,
        TapSoundDefaultMoved = true,
        TrailStrengthNotch = TrailStrengthNotch,
        AvatarId = AvatarId,
        AvatarSyncPending = AvatarSyncPending,
        FrameId = FrameId,
        TopMiner = TopMiner,
        FramesAnnounced = FramesAnnounced,
        FrameDotPending = FrameDotPending,
        WelcomeSeen = WelcomeSeen,
        AppIcon = AppIconId,
        AppIconChosen = AppIconChosen,
        TextSizeNotch = TextSizeNotchChosen,
    };
}

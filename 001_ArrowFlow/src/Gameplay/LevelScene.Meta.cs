using System;
using System.Collections.Generic;
using System.Linq;
using ArrowFlow.Core;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Gameplay;

/// <summary>
/// The level line under the clock ("Level 12 · 8 moves"), its short flashes for a meaningful
/// move (an Eagle Eye, a shield saving the player), the Eagle Eye rule itself, the gold arrows'
/// bells, and the unlock toasts a clear raises.
/// </summary>
public partial class LevelScene
{
    /// <summary>The colour a flash reads in.</summary>
    public enum MetaTone { Neutral, Gold, Shield }

    private static readonly StringName FontColorName = "font_color";

    /// <summary>A flash lasts this long in all, the fades included.</summary>
    private const double FlashSec = 1.4;
    /// <summary>Each cross-fade (line out, phrase in; phrase out, line in).</summary>
    private const double FlashFadeSec = 0.15;

    private string _metaBase = "";
    private bool _flashing;
    private bool _flashReduced;
    private double _flashT;
    private string _flashText = "";
    private MetaTone _flashTone;
    private bool _showingPhrase;
    private string _metaShown = "";
    private Color _metaColor;

    /// <summary>What the level line reads right now.</summary>
    public string MetaText => _built ? _meta.Text : "";

    /// <summary>True while a flash holds the level line.</summary>
    public bool MetaFlashing => _flashing;

    private static Color ToneColor(MetaTone tone) => tone switch
    {
        MetaTone.Gold => RouteStyle.TextGold,
        MetaTone.Shield => RouteStyle.ShieldAegis,
        _ => RouteStyle.TitleWarm,
    };

    /// <summary>Rebuilds the line for the current run; kept while a flash shows its phrase.</summary>
    private void UpdateMeta()
    {
        if (!_built) return;
        var gm = GameManager.Instance;
        GameState? state = gm?.CurrentState;
        if (state == null)
        {
            _metaBase = "";
        }
        else
        {
            string where = gm!.IsDailyChallenge ? "Daily Challenge"
                : gm.CurrentRun?.DuelRound is var (_, round) && ArenaMatch.Active is { } match
                    ? $"Round {round + 1} of {match.BestOf}"
                : state.Level.Id >= 1 ? $"Level {state.Level.Id}"
                : "Practice";
            _metaBase = $"{where} · {state.Moves} {(state.Moves == 1 ? "move" : "moves")}";
        }
        if (!_showingPhrase) SetMetaText(_metaBase);
    }

    /// <summary>Sets the line's text when it changes; the shown text is mirrored here so a
    /// frame never has to read it back from the label.</summary>
    private void SetMetaText(string text)
    {
        if (ReferenceEquals(text, _metaShown)) return;
        _metaShown = text;
        _meta.Text = text;
    }

    /// <summary>Flashes <paramref name="text"/> on the level line: the line fades out, the phrase
    /// holds, the line fades back. A new flash replaces a running one at once. Under reduced
    /// motion the phrase swaps in and out with no fade.</summary>
    public void FlashMeta(string text, MetaTone tone)
    {
        if (!_built) return;
        bool replacing = _flashing;
        _flashing = true;
        _flashReduced = MotionSettings.ReducedMotion;
        _flashText = text;
        _flashTone = tone;
        // A replacing flash skips the first fade, so the new phrase is up at once.
        _flashT = _flashReduced ? 0 : replacing ? FlashFadeSec : 0;
        _showingPhrase = false;
        ApplyMetaFlash();
    }

    /// <summary>Advances a running flash by <paramref name="delta"/> seconds; allocates nothing.</summary>
    public void AdvanceMetaFlash(double delta)
    {
        if (!_flashing) return;
        _flashT += delta;
        ApplyMetaFlash();
    }

    private void ApplyMetaFlash()
    {
        if (_flashT >= FlashSec)
        {
            EndMetaFlash();
            return;
        }
        if (_flashReduced)
        {
            ShowMeta(true, 1f);
            return;
        }
        if (_flashT < FlashFadeSec)
            ShowMeta(false, 1f - (float)(_flashT / FlashFadeSec));
        else if (_flashT < FlashSec - FlashFadeSec)
            ShowMeta(true, Mathf.Min(1f, (float)((_flashT - FlashFadeSec) / FlashFadeSec)));
        else
            ShowMeta(false, (float)((_flashT - (FlashSec - FlashFadeSec)) / FlashFadeSec));
    }

    private void ShowMeta(bool phrase, float alpha)
    {
        _showingPhrase = phrase;
        SetMetaText(phrase ? _flashText : _metaBase);
        SetMetaColor(phrase ? ToneColor(_flashTone) : RouteStyle.TitleWarm);
        _meta.Modulate = new Color(1f, 1f, 1f, alpha);
    }

    private void SetMetaColor(Color color)
    {
        if (color == _metaColor) return;
        _metaColor = color;
        _meta.AddThemeColorOverride(FontColorName, color);
    }

    private void EndMetaFlash()
    {
        _flashing = false;
        if (!_built) return;
        _showingPhrase = false;
        SetMetaText(_metaBase);
        SetMetaColor(RouteStyle.TitleWarm);
        _meta.Modulate = Colors.White;
    }

    // ---- Eagle Eye ----

    /// <summary>The two call-outs, which alternate.</summary>
    public static readonly string[] EagleEyeSounds = { "eagle_eye_2", "eagle_eye_6" };

    private static readonly string[] GoldTapSounds = { "gold_tap_1", "gold_tap_2", "gold_tap_3" };

    private readonly Random _eagleRng = new();
    private string? _lastEagleSound;
    private double _lastEagleEye = double.NegativeInfinity;
    private int _goldTaps;

    /// <summary>Eagle Eyes called out on this board.</summary>
    public int EagleEyeShown { get; private set; }

    private void ResetEagleEye()
    {
        EagleEyeShown = 0;
        _lastEagleEye = double.NegativeInfinity;
        _goldTaps = 0;
    }

    /// <summary>The arrows that could not move before a tap and can after it.</summary>
    public static int Unblocked(IEnumerable<int> before, IEnumerable<int> after)
    {
        var was = new HashSet<int>(before);
        return after.Count(id => !was.Contains(id));
    }

    /// <summary>The rule: after a warm-up of plain clears, a tap that frees the board's bar of
    /// arrows at once, or a needle (it frees two while hardly anything may move) once half the
    /// board is cleared.</summary>
    public static bool EagleEyeQualifies(int freed, int movableBefore, int clearedBefore, int total)
    {
        if (clearedBefore < RouteStyle.EagleEyeMinClearedBefore) return false;
        if (freed >= RouteStyle.EagleEyeFreedNeeded(total)) return true;
        return freed >= RouteStyle.EagleEyeNeedleMinFreed
            && movableBefore <= RouteStyle.EagleEyeNeedleMaxMovable
            && clearedBefore >= total * RouteStyle.EagleEyeNeedleMinClearedFraction;
    }

    /// <summary>The level number the per-level cap reads: the board's own on the campaign, the
    /// player's on a Daily or an Arena round.</summary>
    public static int EagleEyeLevelNumber(int levelId, bool dailyOrArena, int playerLevel) =>
        dailyOrArena ? playerLevel : levelId;

    /// <summary>Calls out an Eagle Eye when the rule, the per-level cap and the spacing all allow
    /// it at <paramref name="now"/> seconds; true when it did.</summary>
    public bool TryEagleEye(int freed, int movableBefore, int clearedBefore, int total, double now)
    {
        var gm = GameManager.Instance;
        int levelId = gm?.CurrentLevel?.Id ?? 0;
        bool dailyOrArena = (gm?.IsDailyChallenge ?? false) || gm?.CurrentRun?.DuelRound != null;
        int cap = RouteStyle.EagleEyeMaxFor(EagleEyeLevelNumber(levelId, dailyOrArena, Progress.Instance.NextLevelId));
        if (EagleEyeShown >= cap || now - _lastEagleEye < RouteStyle.EagleEyeMinGapSec) return false;
        if (!EagleEyeQualifies(freed, movableBefore, clearedBefore, total)) return false;
        EagleEyeShown++;
        _lastEagleEye = now;
        CelebrateEagleEye();
        return true;
    }

    /// <summary>Cosmetic only: the level line, one call-out, confetti (not under reduced motion),
    /// and the full explanation queued for Home the first time ever.</summary>
    private void CelebrateEagleEye()
    {
        FlashMeta("Eagle Eye!", MetaTone.Gold);
        _lastEagleSound = PickEagleEyeSound(_eagleRng, _lastEagleSound);
        AudioManager.Instance?.Play(_lastEagleSound);
        if (!MotionSettings.ReducedMotion && _built)
            _ui.AddChild(new EagleEyeConfetti());
        if (LeagueProgress.Instance.TryMarkEagleEyeExplained())
            TipsQueue.Enqueue("eagle-eye");
    }

    /// <summary>A call-out other than the previous one.</summary>
    public static string PickEagleEyeSound(Random rng, string? previous)
    {
        string[] choices = EagleEyeSounds.Where(s => s != previous).ToArray();
        if (choices.Length == 0) choices = EagleEyeSounds;
        return choices[rng.Next(choices.Length)];
    }

    /// <summary>The bell for the <paramref name="tap"/>th gold clear: three that take turns.</summary>
    public static string NextGoldTapSound(int tap) => GoldTapSounds[tap % GoldTapSounds.Length];

    // ---- Unlock toasts ----

    /// <summary>Raises the unlock toasts for the gates a clear crossed, going from
    /// <paramref name="campaign"/> cleared to <paramref name="levelNumber"/>: the Arena, the
    /// Bronze League and the Daily Challenge. A tap on one goes to it on Home.</summary>
    public static void CheckUnlockToasts(int campaign, int levelNumber)
    {
        void Crossed(int level, string text, string icon, HomeScreen.UnlockDestination destination)
        {
            if (campaign < level && levelNumber >= level)
                InfoToast.ShowUnlock(text, icon, () => HomeScreen.RouteToUnlocked(destination));
        }

        if (HomeScreen.ArenaEnabled)
            Crossed(HomeScreen.ArenaUnlockLevel - 1, "Arena unlocked!", "swords", HomeScreen.UnlockDestination.Arena);
        Crossed(LeagueUnlockCleared, "Bronze League unlocked!", "trophy", HomeScreen.UnlockDestination.League);
        Crossed(DailyUnlockCleared, "Daily Challenge unlocked!", "trophy", HomeScreen.UnlockDestination.DailyChallenge);
    }

    /// <summary>Clearing level 9 opens the Bronze League (it plays from level 10).</summary>
    private const int LeagueUnlockCleared = 9;

    /// <summary>Clearing level 24 opens the Daily Challenge.</summary>
    private const int DailyUnlockCleared = 24;
}

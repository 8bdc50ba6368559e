using System;
using System.Collections.Generic;
using System.Globalization;

namespace ArrowFlow.Gameplay
{
    /// <summary>
    /// The world halving: reads get_halving, keeps the last answer, and words it for the League
    /// chip, the halving sheet and the win card. Every month starts at era 0 (full coins); each
    /// time all players together clear an interval of levels, level coins halve.
    ///
    /// The server is the truth about the Top miner: its answer turns the Halving Ring on or off
    /// on this device.
    /// </summary>
    internal static class HalvingClient
    {
        /// <summary>The last answer that parsed; null until one has.</summary>
        internal static HalvingState? Current { get; private set; }

        /// <summary>Raised after a new answer is applied.</summary>
        internal static event Action? Changed;

        /// <summary>Callers waiting on the read in flight; each gets whether an answer applied.</summary>
        private static readonly List<Action<bool>> Waiting = new();
        private static bool _inFlight;

        private static readonly string[] Words = { "Full", "Half", "Quarter", "Eighth", "Sixteenth" };
        private static readonly string[] Multipliers = { "×1", "×½", "×¼", "×⅛", "×1/16" };

        /// <summary>
        /// Reads get_halving. One read at a time: a call while one is out waits for that answer.
        /// Offline, or when the read never went out, onDone gets false at once.
        /// </summary>
        internal static void Refresh(Action<bool>? onDone = null)
        {
            if (onDone != null) Waiting.Add(onDone);
            if (_inFlight) return;
            if (!OnlineEconomy.IsOnline)
            {
                Finish(false);
                return;
            }
            _inFlight = true;
            if (!OnlineEconomy.Rpc("get_halving", "{}", response =>
                {
                    _inFlight = false;
                    HalvingState? state = response.Ok ? HalvingState.Parse(response.Body) : null;
                    if (state == null && response.Failure != NakamaFailure.Cancelled)
                        Godot.GD.PushWarning($"HalvingClient: get_halving failed ({response.Failure}): {response.Body}");
                    if (state != null) Apply(state);
                    Finish(state != null);
                }))
            {
                _inFlight = false;
                Finish(false);
            }
        }

        /// <summary>Home's read on opening and on every online change: a frame the answer
        /// unlocked is announced while Home still stands.</summary>
        internal static void CheckOnHome(Func<bool> homeAlive)
        {
            if (!OnlineEconomy.IsOnline) return;
            Refresh(applied =>
            {
                if (applied && homeAlive())
                    ArrowFlow.UI.AvatarFrames.AnnounceNewlyUnlocked();
            });
        }

        private static void Finish(bool applied)
        {
            // Copied first: a callback may start the next read.
            var waiting = Waiting.ToArray();
            Waiting.Clear();
            foreach (var done in waiting) done(applied);
        }

        private static void Apply(HalvingState state)
        {
            Current = state;
            // SetTopMiner is true only when the flag has just turned on.
            if (Core.UserSettings.Instance?.SetTopMiner(state.TopMiner) == true)
                ArrowFlow.UI.AvatarFrames.AnnounceNewlyUnlocked();
            Changed?.Invoke();
        }

        /// <summary>"1,240": thousands with commas, whatever the device's culture.</summary>
        internal static string FormatCount(long n) => n.ToString("N0", CultureInfo.InvariantCulture);

        private static int EraIndex(int era) => Math.Clamp(era, 0, Words.Length - 1);

        /// <summary>What a level pays this era, in a word: "Full", "Half", "Quarter"…</summary>
        internal static string RewardWord(int era) => Words[EraIndex(era)];

        /// <summary>The era's coin multiplier: "×1", "×½", "×¼"…</summary>
        internal static string RewardMultiplier(int era) => Multipliers[EraIndex(era)];

        /// <summary>The sheet's reward chip, e.g. "Half coins ×½".</summary>
        internal static string RewardChip(int era) => RewardWord(era) + " coins " + RewardMultiplier(era);

        /// <summary>The sheet's "Right now" line.</summary>
        internal static string RewardLine(int era)
            => "Levels pay " + RewardWord(era).ToLowerInvariant() + " coins (" + RewardMultiplier(era) + ").";

        /// <summary>The win card's note when a level paid a halved reward.</summary>
        internal static string WinCardLine(int era)
            => "Halving: " + RewardWord(era).ToLowerInvariant() + " coins " + RewardMultiplier(era);

        /// <summary>The League chip's counter: the clears into this era.</summary>
        internal static string CounterText(HalvingState state) => FormatCount(state.ClearsIntoEra);

        /// <summary>
        /// When rewards reset to full: the server's time, or the 1st of next month (UTC) before
        /// there is an answer.
        /// </summary>
        internal static string ResetLine(HalvingState? state, DateTime nowUtc)
        {
            DateTime reset = state != null && state.NextResetUtc != DateTime.MinValue
                ? state.NextResetUtc
                : new DateTime(nowUtc.Year, nowUtc.Month, 1, 0, 0, 0, DateTimeKind.Utc).AddMonths(1);
            TimeSpan left = reset - nowUtc;
            if (left < TimeSpan.Zero) left = TimeSpan.Zero;
            return "Resets to full in " + ArrowFlow.UI.LeagueScreen.FormatCountdown(left);
        }

        internal static void ApplyForTest(HalvingState state) => Apply(state);

        internal static void ResetForTest()
        {
            Current = null;
            _inFlight = false;
            Waiting.Clear();
        }
    }
}

using System;
using System.Text.Json.Serialization;

namespace ArrowFlow.Gameplay
{
    /// <summary>
    /// The online daily-Quiver rewards: read the streak, claim today's reward.
    ///
    /// The claim is not a local +Coins. The server alone says what today paid, including any
    /// milestone bonus, and the wallet it returns is applied as a grant.
    /// </summary>
    internal static class DailyQuiverClient
    {
        /// <summary>The full claimed-day count the server stores; 0 when nothing is known.</summary>
        internal static int TotalDays { get; private set; }

        /// <summary>The 1..7 cycle position the server stores; 1 when nothing is known.</summary>
        internal static int DayInCycle { get; private set; } = 1;

        /// <summary>Whether today's reward is taken.</summary>
        internal static bool ClaimedToday { get; private set; }

        /// <summary>The server's milliseconds timestamp for tomorrow's claim; 0 until known.</summary>
        internal static long NextClaimAtMs { get; private set; }

        /// <summary>Whether state has been read successfully this process.</summary>
        internal static bool StateKnown { get; private set; }

        /// <summary>
        /// This is raised only after a successful read or claim, never for failures, and never by
        /// ResetForTest.
        /// </summary>
        internal static event Action StateChanged;

        /// <summary>True once signed in online, which is all the claim needs.</summary>
        internal static bool IsOnline => OnlineEconomy.IsOnline;

        /// <summary>
        /// Refreshes get_daily_quiver. No-op offline; onDone, when given, gets whether the state
        /// is now known.
        /// </summary>
        internal static void RefreshState(Action<bool> onDone = null)
        {
            // A read is refused while a claim is pending, so an older state cannot land after the
            // claim's newer one. onDone still always gets an answer.
            if (!IsOnline || _readInFlight || _claimInFlight)
            {
                onDone?.Invoke(false);
                return;
            }

            _readInFlight = true;
            // A false return means the request was never sent and the callback will not run, so
            // the flag is cleared here instead.
            if (!OnlineEconomy.Rpc("get_daily_quiver", "{}", response =>
                {
                    _readInFlight = false;
                    // On a failed or unparseable reply, the previous values and StateKnown stay as
                    // they were.
                    bool ok = response.Ok && Apply(response.Body);
                    onDone?.Invoke(ok);
                }))
            {
                _readInFlight = false;
                onDone?.Invoke(false);
            }
        }

        /// <summary>
        /// Claims today's reward. onDone receives a result; Ok false means nothing was saved
        /// and nothing below it may be announced. Ok with Claimed false is a refusal from the
        /// server.
        ///
        /// Returns false when the claim is not in flight at all (offline, or one pending).
        /// </summary>
        internal static bool Claim(Action<ClaimResult> onDone)
        {
            // Only one claim can be outstanding at a time. A second tap returns false and does not
            // queue.
            if (!IsOnline || _claimInFlight) return false;

            _claimInFlight = true;
            // Every path through the callback clears the flag and calls onDone exactly once.
            if (!OnlineEconomy.Rpc("claim_daily_quiver", "{}", response =>
                {
                    _claimInFlight = false;
                    ClaimResult result;
                    if (!response.Ok)
                    {
                        Godot.GD.PushWarning($"DailyQuiverClient: claim_daily_quiver failed " +
                                             $"({response.Failure}): {response.Body}");
                        // A failed call reports all zeros with Ok false, so callers must check Ok
                        // before reading any count.
                        result = new ClaimResult(false, false, 0, 0, 0, 0);
                        onDone(result);
                        return;
                    }

                    var body = OnlineEconomy.Parse(response.Body,
                        DailyQuiverJsonContext.Default.DailyQuiverClaimBody);
                    // A reply that cannot be parsed is treated like a failed call. Nothing is
                    // applied, and nothing is announced.
                    if (body == null)
                    {
                        result = new ClaimResult(false, false, 0, 0, 0, 0);
                        onDone(result);
                        return;
                    }

                    ApplyClaim(body);
                    result = new ClaimResult(true, body.Claimed, body.DayInCycle, body.TotalDays,
                        body.Coins, body.MilestoneBonus);
                    onDone(result);
                }))
            {
                _claimInFlight = false;
                return false;
            }
            return true;
        }

        /// <summary>
        /// What a claim came back with. Ok false is a failed call and nothing is to be
        /// announced; on its own Claimed false is the refusal the caller must not show as
        /// "0 coins gained".
        /// </summary>
        internal readonly record struct ClaimResult(
            bool Ok, bool Claimed, int DayInCycle, int TotalDays, int Coins, int MilestoneBonus);

        private static bool Apply(string json)
        {
            var body = OnlineEconomy.Parse(json, DailyQuiverJsonContext.Default.DailyQuiverStateBody);
            if (body == null) return false;

            TotalDays = body.TotalDays;
            ClaimedToday = body.ClaimedToday;
            DayInCycle = body.DayInCycle;
            NextClaimAtMs = body.NextClaimAt;
            StateKnown = true;
            StateChanged?.Invoke();
            return true;
        }

        private static void ApplyClaim(DailyQuiverClaimBody body)
        {
            // The claim reply carries the whole state, so no follow-up fetch is needed.
            TotalDays = body.TotalDays;
            // This is set from the claim reply itself, even when Claimed is false, since the
            // server answered for today.
            ClaimedToday = true;
            DayInCycle = body.DayInCycle;
            NextClaimAtMs = body.NextClaimAt;
            StateKnown = true;

            // Only a reply that carries a wallet updates it.
            if (body.Wallet != null)
                OnlineEconomy.ApplyWallet(body.Wallet, WalletChange.Grant, long.MaxValue);

            // The event fires after every field and the wallet are updated, so listeners see one
            // consistent state.
            StateChanged?.Invoke();
        }

        private static bool _readInFlight;
        private static bool _claimInFlight;

        // Clears every piece of process state.
        internal static void ResetForTest()
        {
            // These values match the property initializers, so after a reset the client looks as
            // it did at process start.
            TotalDays = 0;
            ClaimedToday = false;
            DayInCycle = 1;
            NextClaimAtMs = 0;
            StateKnown = false;
            _readInFlight = false;
            _claimInFlight = false;
        }
    }

    /// <summary>get_daily_quiver's reply body, decoded into a typed class.</summary>
    internal sealed class DailyQuiverStateBody
    {
        [JsonPropertyName("total_days")] public int TotalDays { get; set; }
        /// <summary>
        /// If the reply omits day_in_cycle, the value stays at 1, the same as the client's unknown
        /// value.
        /// </summary>
        [JsonPropertyName("day_in_cycle")] public int DayInCycle { get; set; } = 1;
        [JsonPropertyName("claimed_today")] public bool ClaimedToday { get; set; }
        [JsonPropertyName("next_claim_at")] public long NextClaimAt { get; set; }
    }

    /// <summary>claim_daily_quiver's reply body: the state, whether this claim paid, and the wallet.</summary>
    internal sealed class DailyQuiverClaimBody
    {
        [JsonPropertyName("claimed")] public bool Claimed { get; set; }
        [JsonPropertyName("total_days")] public int TotalDays { get; set; }
        /// <summary>
        /// This keeps the same default of 1 as the state body when the field is absent.
        /// </summary>
        [JsonPropertyName("day_in_cycle")] public int DayInCycle { get; set; } = 1;
        [JsonPropertyName("coins")] public int Coins { get; set; }
        [JsonPropertyName("milestone_bonus")] public int MilestoneBonus { get; set; }
        [JsonPropertyName("next_claim_at")] public long NextClaimAt { get; set; }
        /// <summary>
        /// This is null when the reply carries no wallet, and ApplyClaim then leaves the wallet
        /// untouched.
        /// </summary>
        [JsonPropertyName("wallet")] public WalletBody Wallet { get; set; }
    }
}

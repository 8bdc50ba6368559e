using System;
using System.Collections.Generic;

namespace ArrowFlow.Gameplay
{
    /// What a push did to the list it found here: rows that entered or
    /// changed, rows that left, and whether the order moved.
    public sealed class LeagueDiff
    {
        public IReadOnlyList<RowChange> Changes { get; private init; } = Array.Empty<RowChange>();
        public IReadOnlyList<int> RemovedOldIndexes { get; private init; } = Array.Empty<int>();
        public IReadOnlyList<string> NewKeys { get; private init; } = Array.Empty<string>();
        public IReadOnlyList<string> OldKeys { get; private init; } = Array.Empty<string>();

        /// Whether the *order* of the rows changed, as distinct from a row
        /// merely mutating in place.
        public bool OrderChanged { get; private init; }

        public bool Any => Changes.Count > 0 || RemovedOldIndexes.Count > 0 || OrderChanged;

        // ----------------------------------------------------------------------
        // Identity
        // ----------------------------------------------------------------------

        /// Every name, case-insensitively disambiguated: the second and later
        /// occurrences of a name get a "#n" suffix.
        public static string[] Keys(IReadOnlyList<LiveLeagueEntry> rows)
        {
            var keys = new string[rows.Count];
            var seen = new Dictionary<string, int>(keys.Length, StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < keys.Length; i++)
            {
                string name = rows[i].Name;
                seen.TryGetValue(name, out var prior);
                seen[name] = prior + 1;
                // The first occurrence keeps the bare name; the third "Ann" becomes "Ann#3", so a
                // row keyed "Ann#2" in the data can collide with a generated key.
                keys[i] = prior == 0 ? name : name + "#" + (prior + 1);
            }
            return keys;
        }

        // ----------------------------------------------------------------------
        // The diff
        // ----------------------------------------------------------------------

        public static LeagueDiff Compute(
            IReadOnlyList<LiveLeagueEntry> before,
            IReadOnlyList<LiveLeagueEntry> after)
        {
            string[] oldKeys = Keys(before);
            string[] newKeys = Keys(after);

            // ---- index the old board by key ----------------------------------
            var oldIndexOf = new Dictionary<string, int>(oldKeys.Length, StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < oldKeys.Length; i++)
                oldIndexOf[oldKeys[i]] = i;

            // ---- walk the new board ------------------------------------------
            // `wasAtOldIndex[oldIndex]` answers, on the way through, which of
            // the old rows survived: whatever is never marked is an exit.
            var changes = new List<RowChange>();
            var wasAtOldIndex = new bool[oldKeys.Length];
            bool orderChanged = false;

            for (int newIndex = 0; newIndex < newKeys.Length; newIndex++)
            {
                if (!oldIndexOf.TryGetValue(newKeys[newIndex], out int oldIndex))
                {
                    // An entering row has old index -1 and a default old value, and always counts
                    // as an order change.
                    changes.Add(new RowChange(-1, newIndex, default, after[newIndex]));
                    orderChanged = true;
                    continue;
                }

                wasAtOldIndex[oldIndex] = true;
                // Any surviving row at a different index marks the order as changed, even when
                // only an entry or exit shifted it.
                if (oldIndex != newIndex)
                    orderChanged = true;

                // Only rows whose payload differs are recorded, with both
                // their old and new values.
                if (before[oldIndex] != after[newIndex])
                    changes.Add(new RowChange(oldIndex, newIndex, before[oldIndex], after[newIndex]));
            }

            // ---- whoever is left behind has exited ---------------------------
            List<int> removed = null;
            for (int oldIndex = 0; oldIndex < wasAtOldIndex.Length; oldIndex++)
            {
                if (wasAtOldIndex[oldIndex]) continue;
                if (removed == null) removed = new List<int>();
                removed.Add(oldIndex);
                // Any exit marks the order as changed even if the remaining rows keep their
                // indexes.
                orderChanged = true;
            }

            var diff = new LeagueDiff
            {
                Changes = changes,
                RemovedOldIndexes = (IReadOnlyList<int>)removed ?? Array.Empty<int>(),
                OrderChanged = orderChanged,
                NewKeys = newKeys,
                OldKeys = oldKeys,
            };
            return diff;
        }
    }

    /// Decides *when* the next refresh may start. At most one request is in
    /// flight at a time; repeated failures switch to a slower interval, and
    /// a refresh owed while the sheet was hidden runs at the next show.
    public sealed class LeaguePollClock
    {
        public const double IntervalSec = 12.0;
        public const double SlowIntervalSec = 60.0;
        public const int FailuresBeforeSlow = 3;
        public const int AvatarSweepEvery = 3;

        public int Failures { get; private set; }
        public int Completed { get; private set; }
        public bool InFlight { get; private set; }

        /// <summary>
        /// Three failures in a row give 60 seconds; one success drops back to 12.
        /// </summary>
        public double Interval => Failures >= FailuresBeforeSlow ? SlowIntervalSec : IntervalSec;

        // Every third completed refresh is an avatar sweep.
        public bool AvatarSweepDue => Completed > 0 && Completed % AvatarSweepEvery == 0;

        double _elapsed;

        // Set when the gate closes after the clock has been armed; the owed
        // refresh then runs at the next show, unless failures have slowed
        // the clock down.
        bool _stale;

        // Whether the clock has seen an allowed tick yet.
        bool _armed;

        /// True when a call would start — at most one at a time.
        public bool Tick(double delta, bool allowed)
        {
            if (!allowed)
            {
                // A closed gate only marks a refresh as owed once an allowed tick has armed the
                // clock, so hiding the sheet before it is first shown owes nothing.
                _stale |= _armed;
                return false;
            }

            // Time does not accumulate while a request is in flight, so the interval counts from
            // the landing, not from the start.
            if (InFlight) return false;
            _armed = true;

            _elapsed += delta;

            // While stale, the interval wait is skipped so the owed refresh starts on the first
            // allowed tick, unless three or more failures have switched to the 60-second interval.
            if (!_stale || Failures >= FailuresBeforeSlow)
            {
                if (_elapsed < Interval) return false;
            }

            // _elapsed zeroes at *start*, not only at landing.
            _elapsed = 0;
            _stale = false;
            InFlight = true;
            return true;
        }

        /// The request has landed. A success resets the failure count;
        /// a failure counts towards the slower retry rate.
        public void Complete(bool ok)
        {
            InFlight = false;
            _elapsed = 0;
            // Completed counts successes only, so a failed refresh never becomes an avatar sweep.
            if (ok) { Failures = 0; Completed++; }
            else Failures++;
        }

        // Unlike `Complete(false)`, this preserves `Failures` and `Completed`.
        public void Cancel()
        {
            InFlight = false;
            // Clearing the elapsed time makes the next refresh wait a full interval.
            _elapsed = 0;
        }
    }
}

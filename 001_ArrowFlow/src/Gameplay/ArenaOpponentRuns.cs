/*
 * Caches validated opponent tap timelines per duel and round, and replays them against a local
 * clock. Note builds playbacks from a duel body's rounds, Get looks them up, and TapsBy advances a
 * forward-only cursor, so callers pass non-decreasing times until Restart.
 */
using System;
using System.Collections.Generic;

namespace ArrowFlow.Gameplay;

internal static class ArenaOpponentRuns
{
	// One row per round.
	private const int MaxRuns = 64;

	private static readonly Dictionary<(string DuelId, int Round), OpponentRunPlayback> Runs = [];

	internal static void Note(string duelId, ArenaDuelBody body)
	{
		if (body.Rounds == null)
		{
			return;
		}

		// The whole cache is cleared once it exceeds 64 entries, dropping other duels' rows too.
		if (Runs.Count > MaxRuns)
		{
			Runs.Clear();
		}

		for (int round = 0; round < body.Rounds.Count; round++)
		{
			ArenaOpponentRun run = body.Rounds[round].OpponentRun;
			if (run == null)
			{
				continue;
			}

			// Validated once, here — never per frame.
			OpponentRunPlayback playback = OpponentRunPlayback.TryCreate(run);
			if (playback != null)
			{
				Runs[(duelId, round)] = playback;
			}
		}
	}

	internal static OpponentRunPlayback Get(string duelId, int round)
	{
		return Runs.TryGetValue((duelId, round), out OpponentRunPlayback run) ? run : null;
	}

	internal static void ClearForTest() => Runs.Clear();
}

internal sealed class OpponentRunPlayback
{
	private readonly long[] _tapMs;
	private int _cursor;

	public int TapCount
	{
		get
		{
			return _tapMs.Length;
		}
	}
	public long FinishMs { get; }

	private OpponentRunPlayback(long[] tapMs, long finishMs)
	{
		_tapMs = tapMs;
		FinishMs = finishMs;
	}

	internal static OpponentRunPlayback TryCreate(ArenaOpponentRun run)
	{
		int[] taps = run.Taps;
		if (taps == null || taps.Length == 0 || run.TapMs == null || run.TapMs.Length != taps.Length)
		{
			return null;
		}

		for (int index = 0; index < run.TapMs.Length; index++)
		{
			// Negative or decreasing times are rejected because TapsBy relies on sorted times.
			if (run.TapMs[index] < 0 || (index > 0 && run.TapMs[index] < run.TapMs[index - 1]))
			{
				return null;
			}
		}

		// Finish is at least the last tap: ElapsedMs 900 with last tap 1200 gives 1200.
		return new OpponentRunPlayback((long[])run.TapMs.Clone(), Math.Max(run.ElapsedMs, run.TapMs[run.TapMs.Length - 1]));
	}

	public int TapsBy(double elapsedMs)
	{
		// Taps 100, 250, 400 at 260 ms return 2; a later call at 200 still returns 2.
		while (_cursor < _tapMs.Length && _tapMs[_cursor] <= elapsedMs)
		{
			_cursor++;
		}

		return _cursor;
	}

	public bool FinishedBy(double elapsedMs)
		=> elapsedMs >= FinishMs;

	public void Restart()
	{
		_cursor = 0;
	}
}

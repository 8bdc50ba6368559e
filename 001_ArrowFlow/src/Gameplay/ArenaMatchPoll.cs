using System;

namespace ArrowFlow.Gameplay;

/// <summary>
/// The lobby's "still waiting for your opponent" refresh, as a pure timer so the clock and the give-up are testable.
/// </summary>
internal sealed class ArenaMatchPoll
{
	internal const double IntervalSec = 2.0;
	internal const int MaxFailures = 3;

	private readonly Action<ArenaMatchStatusBody> _onStatus;
	private readonly Action _onGiveUp;
	private readonly Action<NakamaResponse> _onResponse;
	private double _elapsed;
	private bool _inFlight;
	private int _failures;

	internal ArenaMatchPoll(Action<ArenaMatchStatusBody> onStatus, Action onGiveUp)
	{
		_onStatus = onStatus;
		_onGiveUp = onGiveUp;
		// Any response clears the in-flight flag; an error or unparsable body counts as a failure,
		// a good status resets the count.
		_onResponse = response =>
		{
			_inFlight = false;
			ArenaMatchStatusBody status = response.Ok ? ArenaDuels.ParseMatchStatus(response.Body) : null;
			if (status == null)
			{
				Fail();
				return;
			}

			_failures = 0;
			_onStatus(status);
		};
	}

	internal void Reset()
	{
		_elapsed = 0;
		_failures = 0;
	}

	private void Fail()
	{
		// Give-up fires on the third straight failure and again on each failure after, until Reset
		// or a good status.
		if (++_failures >= MaxFailures)
		{
			_onGiveUp();
		}
	}

	/// <param name="visible">False pauses on its own, so a lobby left open in the background is not burning requests.</param>
	internal void Tick(double delta, bool visible)
	{
		if (!visible)
		{
			return;
		}

		_elapsed += delta;
		// While a request is out the timer keeps growing, so the next poll goes as soon as it
		// returns.
		if (_elapsed < IntervalSec || _inFlight)
		{
			return;
		}

		_elapsed = 0;
		_inFlight = true;
		// A request that could not start counts as a failure at once.
		if (!ArenaDuels.MatchStatus(_onResponse))
		{
			_inFlight = false;
			Fail();
		}
	}
}

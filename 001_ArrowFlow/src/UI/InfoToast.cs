using System;
using System.Collections.Generic;
using ArrowFlow.Core;
using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// The single toast: one on screen, a newer message preempting the older one, at
/// most one waiting routine, and a queue of unlocks FIFO behind them.
/// </summary>
public static class InfoToast
{
	private const float FadeInSec = 0.2f;
	private const float HoldSec = 2.5f;
	private const float FadeOutSec = 0.3f;

	internal const float RoutineSec = 3f;
	internal const float UnlockSec = 9f;
	private const float UnlockHoldSec = 8.5f;
	internal const float TapSec = 3.5f;
	private const float TapHoldSec = 3f;

	// Icon name for voice toasts.
	internal const string MicIcon = "voice:mic";

	// Drawn above the other canvas layers, so an unlock reads over whatever it
	// is announcing.
	private const int LayerIndex = 11;

	private readonly record struct Unlock(string Text, string Icon, Action OnTap);
	private static readonly Queue<Unlock> Unlocks = new();

	private static InfoToastPill _pill;
	private static Tween _tween;
	/// <summary>
	/// Holds only one message, so a second waiting message overwrites the first.
	/// </summary>
	private static (string Text, string Icon)? _waitingRoutine;
	private static Unlock? _preempted;
	private static bool _shortTap;
	// Each Present carries a number, and a tween's completion acts only if no
	// later Present has since claimed the pill.
	private static int _generation;

	private static bool PillAlive => _pill != null && GodotObject.IsInstanceValid(_pill);
	internal static bool UnlockShowing => PillAlive && _pill.OnTap != null;
	internal static string CurrentText => PillAlive && _pill.Visible ? _pill.Text : "";

	/// <summary>Shows a message. A newer one preempts an older one that's
	/// showing. A message raised while an unlock is showing waits its turn
	/// instead, since an unlock is still announcing itself. <c>icon</c> names
	/// what the message is about.</summary>
	public static void Show(string text, string icon = "")
	{
		ToastRule.Report(text);
		if (UnlockShowing && !_shortTap)
		{
			// An unlock is still being read, so a routine or system message waits
			// its turn instead of flickering over it. A short tap toast is
			// answering a tap just made and is showing only briefly, so it may be
			// interrupted.
			_waitingRoutine = (text, icon);
			return;
		}

		Present(text, icon, HoldSec);
	}

	/// <summary>Shows a message, preempting whatever is showing whoever raised
	/// it. For information that must be read now rather than wait its turn, such
	/// as an error about what the player just did.</summary>
	public static void ShowNow(string text, string icon = "")
	{
		ToastRule.Report(text);
		// An interruptible short tap toast is not saved for resuming; it is simply replaced.
		if (UnlockShowing && !_shortTap && PillAlive)
			// The preempted unlock shows again once this message is done.
			if (_pill.OnTap is { } unlockAction)
				_preempted = new Unlock(_pill.Text, _pill.IconName, unlockAction);
		Present(text, icon, HoldSec);
	}

	/// <summary>Shows a tap toast that <c>onTap</c> answers. It preempts a shown
	/// unlock, which resumes after it.</summary>
	public static void ShowTap(string text, string icon, Action onTap)
	{
		ToastRule.Report(text);
		if (UnlockShowing && !_shortTap && PillAlive)
			if (_pill.OnTap is { } unlockAction)
				_preempted = new Unlock(_pill.Text, _pill.IconName, unlockAction);
		Present(text, icon, TapHoldSec, onTap);
	}

	/// <summary>Shows an unlock. If one is already showing it queues, so unlocks
	/// play in order and a second never preempts the first.</summary>
	public static void ShowUnlock(string text, string icon, Action onTap)
	{
		ToastRule.Report(text);
		// Also queues while a preempted unlock waits to resume, so the resumed one keeps its place
		// ahead of newer unlocks.
		if (UnlockShowing || _preempted != null)
		{
			Unlocks.Enqueue(new Unlock(text, icon, onTap));
			return;
		}

		Present(text, icon, UnlockHoldSec, onTap);
	}

	/// <summary>Answers the visible toast. Called from the pill when it is tapped.</summary>
	internal static void Tap()
	{
		var action = PillAlive ? _pill.OnTap : null;
		if (action == null) return;

		// Advance runs before the action, so a toast the action raises is presented after the next
		// due item and replaces it on the pill.
		Advance();
		action();
	}

	/// <summary>Takes down a showing toast whose fact is no longer true,
	/// regardless of how long it was going to stay. No effect on any other
	/// toast that may be on screen.</summary>
	public static void Dismiss(string text)
	{
		DismissWaiting(text);
		// An unlock announces a fact, so the fact passing by is not what
		// takes it down.
		if (!PillAlive || UnlockShowing || !_pill.Visible || _pill.Text != text)
			return;
		Advance();
	}

	/// <summary>Forgets a routine message with this text that was waiting for
	/// the unlock to clear off the pill.</summary>
	public static void DismissWaiting(string text)
	{
		if (_waitingRoutine?.Text == text) _waitingRoutine = null;
	}

	/// <summary>Takes down a showing unlock outright, without waiting for its
	/// own timer.</summary>
	public static void DismissUnlock()
	{
		if (!UnlockShowing) return;
		// Clearing OnTap ends UnlockShowing; the running tween is left alive and its callback may
		// still advance.
		_pill.OnTap = null;
		_pill.Visible = false;
	}

	/// <summary>What is waiting to show behind the unlock, empty if
	/// nothing is. For tests.</summary>
	internal static string WaitingText => _waitingRoutine?.Text ?? "";

	/// <summary>Takes down the visible toast and shows what is due next, the way
	/// the toast's own timer does. For tests, so they need not wait out the hold.</summary>
	internal static void AdvanceForTest() => Advance();

	internal static void ResetForTest()
	{
		_tween?.Kill();
		Unlocks.Clear();
		_waitingRoutine = null;
		_preempted = null;
		if (PillAlive)
		{
			_pill.OnTap = null;
			_pill.Visible = false;
		}
	}

	private static void Present(string text, string icon, float holdSec, Action onTap = null)
	{
		var tree = Engine.GetMainLoop() as SceneTree;
		// With no SceneTree the message is dropped, and any queued state is left as it was.
		if (tree == null) return;

		// One pill, reused, a new Present takes over from whatever was on it.
		if (!PillAlive)
		{
			var layer = new CanvasLayer { Name = "InfoToastLayer", Layer = LayerIndex };
			_pill = new InfoToastPill { Name = "InfoToastPill" };
			layer.AddChild(_pill);
			(tree.Root as Node).AddChild(layer);
		}

		// Killing the old tween stops its callback, so only this Present's timer can advance the
		// pill.
		_tween?.Kill();
		_generation++;
		// A tap toast is told apart from an unlock only by its hold time, so TapHoldSec and
		// UnlockHoldSec must stay different.
		_shortTap = onTap != null && holdSec == TapHoldSec;
		_pill.Text = text;
		_pill.IconName = icon;
		_pill.OnTap = onTap;
		_pill.QueueRedraw();
		_pill.Visible = true;
		_pill.Modulate = new Color(1f, 1f, 1f, 0f);

		// Advances only when the toast is tappable, has a preempted unlock to
		// resume, or has an unlock queued; a plain message just fades out.
		_tween = _pill.CreateTween();
		_tween.TweenProperty(_pill, "modulate:a", 1f, FadeInSec);
		_tween.TweenInterval(holdSec);
		_tween.TweenProperty(_pill, "modulate:a", 0f, FadeOutSec);
		// Without this callback a plain message only fades to transparent, and the pill stays
		// Visible until the next Present.
		if (onTap != null || _preempted != null || Unlocks.Count > 0)
			_tween.TweenCallback(Callable.From(ScheduleAdvance));
	}

	/// <summary>Takes the pill down in a deferred call, unless a later Present
	/// has claimed it since.</summary>
	internal static void ScheduleAdvance()
	{
		// Captured now, so a Present made before the deferred call runs makes the stale Advance do
		// nothing.
		int generation = _generation;
		Callable.From(() =>
		{
			if (generation == _generation) Advance();
		}).CallDeferred();
	}

	private static void Advance()
	{
		_tween?.Kill();
		if (PillAlive)
		{
			_pill.OnTap = null;
			_pill.Visible = false;
		}

		// The unlock the new one preempted, first.
		if (_preempted is { } preempted)
		{
			_preempted = null;
			Present(preempted.Text, preempted.Icon, UnlockHoldSec, preempted.OnTap);
		}
		else if (Unlocks.Count > 0)
		{
			var unlock = Unlocks.Dequeue();
			Present(unlock.Text, unlock.Icon, UnlockHoldSec, unlock.OnTap);
		}
		else if (_waitingRoutine is { } waiting)
		{
			_waitingRoutine = null;
			Present(waiting.Text, waiting.Icon, HoldSec);
		}
	}
}

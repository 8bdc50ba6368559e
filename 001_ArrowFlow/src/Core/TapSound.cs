namespace ArrowFlow.Core
{
	/// <summary>The menu/HUD <b>tap</b> sound: one small, quick sound woven into the menu buttons,
	/// player-chosen in Settings. Pure data + resolution; the UI layer only reads it and handles
	/// actual playback.
	///
	/// EXCEPTION — the Wood board-SLIDE sound (id "wood"). It is the move/slide preview sound, free
	/// (unlockLevel 0), and placed first in <see cref="All"/>.
	///
	/// The default is Bubble: an empty, missing, unknown or not-yet-owned id resolves to it. The
	/// others form the level-unlock ladder tinybubbles(L10/100c) → felt(L20/150c) → pickup(L30/200c)
	/// → paper(L40/250c) → coin(L60/300c).
	///
	/// The <see cref="IsUnlocked"/> gate is unconditional (bestClearedLevel &gt;= unlockLevel).
	/// A coin purchase is the second way to own a sound; <see cref="IsUnlocked"/> remains the
	/// free-progress truth.</summary>
	public sealed class TapSound
	{
		/// <summary>Id of the fallback sound — "Bubble".</summary>
		public const string DefaultId = "bubble";
		/// <summary>Shop kind for tap sounds.</summary>
		public const string Kind = "tapsound";

		/// <summary>Stable persistence key (<c>UserSettings.TapSound</c>). Lower-case, ASCII,
		/// never localised or renamed.</summary>
		public string Id { get; }
		/// <summary>Settings/shop label.</summary>
		public string Name { get; }
		/// <summary>Bare audio filename, without extension.</summary>
		public string File { get; }
		/// <summary>True for MP3 assets; false for OGG.</summary>
		public bool IsMp3 { get; }
		/// <summary>bestClearedLevel at/above which it's free (≥). 0 = always free.</summary>
		public int UnlockLevel { get; }
		/// <summary>Coin price; the default is 0 (free).</summary>
		public int PriceCoins { get; }

		/// <summary>
		/// The constructor is private, so the static fields below are the only instances. Price
		/// defaults to 0 and the format defaults to OGG.
		/// </summary>
		private TapSound(string id, string name, string file, int unlockLevel, int priceCoins = 0, bool mp3 = false)
		{
			Id = id;
			Name = name;
			File = file;
			UnlockLevel = unlockLevel;
			PriceCoins = priceCoins;
			IsMp3 = mp3;
		}

		/// <summary>Default ≥ unlock rule, unconditional. True at/above the bar.</summary>
		public bool IsUnlocked(int bestClearedLevel) => bestClearedLevel >= UnlockLevel;

		/// <summary>Ownership = level rule OR coin purchase (the second acquisition path).</summary>
		public bool IsOwned(int bestClearedLevel, bool bought)
			=> bought || IsUnlocked(bestClearedLevel);

		/// <summary>Find a sound by id, or null when unknown.</summary>
		public static TapSound Find(string id)
		{
			// This is a linear scan in declaration order with ordinal, case-sensitive equality. A
			// null id matches nothing and returns null.
			foreach (var sound in All)
				if (sound.Id == id) return sound;
			// Callers must handle null. Resolve turns it into Bubble.
			return null;
		}

		/// <summary>The sound for <paramref name="id"/> when it is owned (level gate or coin purchase);
		/// an unknown or not-yet-owned id falls back to <see cref="Bubble"/>.</summary>
		public static TapSound Resolve(string id, int bestClearedLevel, bool bought = false)
		{
			// A null, empty or unknown id gives null here, which takes the fallback below.
			var sound = Find(id);
			// Bubble is declared before All, so this static field is already assigned when it is
			// returned. Static initializers run in textual order, so moving Bubble below All would
			// leave null entries in All.
			if (sound == null || !sound.IsOwned(bestClearedLevel, bought)) return Bubble;
			return sound;
		}

		/// <summary>True when this session owns <paramref name="id"/>'s coin purchase. Routes through
		/// <see cref="Cosmetics.IsTapSoundBought"/>; null id or missing Cosmetics reads false.</summary>
		public static bool IsBought(string id)
			=> id != null && (Cosmetics.Instance?.IsTapSoundBought(id) ?? false);

		/// <summary>The saved <c>UserSettings.TapSound</c> resolved against the live save truth — the
		/// highest cleared level AND any coin purchase.</summary>
		public static TapSound Current
		{
			// This is recomputed on every read, so a new level clear or purchase takes effect
			// without caching.
			get
			{
				// With no UserSettings instance the id is null, and the getter resolves to Bubble.
				var id = UserSettings.Instance?.TapSound;
				// With no Progress instance the level counts as 0, so only level-0 sounds and
				// bought ones pass. IsBought is checked against the raw saved id, not the resolved
				// sound.
				return Resolve(id, Progress.Instance?.HighestClearedLevel ?? 0, IsBought(id));
			}
		}

		/// <summary>Wood — the board slide/move sound. Free.</summary>
		public static readonly TapSound Wood = new("wood", "Wood", "move_piece", 0, 0, mp3: true);
		/// <summary>Bubble — the fallback default; free (unlockLevel 0).</summary>
		public static readonly TapSound Bubble = new("bubble", "Bubble pop", "tap_bubble", 0);
		/// <summary>The complete tap set. Free Wood and Bubble come first, then the L10..L60 price ladder.</summary>
		public static readonly TapSound[] All = new[]
		{
			Wood,
			Bubble,
			new TapSound("tinybubbles", "Tiny bubbles", "tap_tinybubbles", 10, 100), // L10/100c
			new TapSound("felt", "Felt", "tap_felt", 20, 150), // L20/150c
			new TapSound("pickup", "8-bit pickup", "tap_pickup", 30, 200), // L30/200c
			new TapSound("paper", "Paper flick", "tap_paper", 40, 250), // L40/250c
			new TapSound("coin", "Coin blip", "tap_coin", 60, 300), // L60/300c
		};
	}
}

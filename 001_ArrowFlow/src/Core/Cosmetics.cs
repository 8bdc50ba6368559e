using System;
using System.Collections.Generic;
using System.Text.Json;
using Godot;

namespace ArrowFlow.Core;

/// <summary>
/// The player's shop inventory. Owns which cosmetic skins are unlocked and which one is
/// currently equipped on the arrow, alongside surfaces, trail effects, body forms, palettes,
/// flags, frames, tracks and tap sounds.
/// </summary>
public partial class Cosmetics : Node
{
    /// <summary>The single shared instance, set when the node becomes ready.</summary>
    public static Cosmetics Instance { get; private set; }

    /// <summary>
    /// Resolved once per process, so every load and save in this session uses the same file.
    /// </summary>
    private static readonly string SavePath = UserPath.For("cosmetics.json");

    /// <summary>
    /// "default" is always owned. Every rebuild clears this set and then adds "default" back, so an
    /// equip can always fall back to it.
    /// </summary>
    private readonly HashSet<string> _owned = new() { "default" };

    /// <summary>Surfaces the player owns. The default surface is always owned.</summary>
    private readonly HashSet<string> _ownedSurfaces = new() { "default" };

    /// <summary>
    /// There is no built-in entry. Free tracks are never stored here; IsTrackOwned checks them
    /// through MusicTrack instead.
    /// </summary>
    private readonly HashSet<string> _ownedTracks = new();

    /// <summary>Which surface is equipped. The default one until another is equipped.</summary>
    public string EquippedSurfaceId { get; private set; } = "default";

    private readonly HashSet<string> _ownedForms = new() { "classic" };
    /// <summary>
    /// There is no built-in entry, and "none" is never added. The no-palette state lives only in
    /// EquippedPaletteId.
    /// </summary>
    private readonly HashSet<string> _ownedPalettes = new();

    /// <summary>The equipped arrow body form.</summary>
    public string EquippedFormId { get; private set; } = "classic";

    public IReadOnlyCollection<string> OwnedFormIds => _ownedForms;

    /// <summary>
    /// "none" means no palette is worn. It never appears in _ownedPalettes, so an ownership check
    /// on "none" fails and resets it to "none" itself.
    /// </summary>
    public string EquippedPaletteId { get; private set; } = "none";

    public IReadOnlyCollection<string> OwnedPaletteIds => _ownedPalettes;

    public bool IsFormOwned(string formId) => _ownedForms.Contains(formId);

    public bool IsPaletteOwned(string paletteId) => _ownedPalettes.Contains(paletteId);

    private readonly HashSet<string> _ownedFlags = new();

    public bool OwnsEveryFlag { get; private set; }

    /// <summary>
    /// The pack badge and single-flag ownership are combined by FlagAvatar, not here.
    /// </summary>
    public bool IsFlagOwned(string flagId) =>
        FlagAvatar.IsOwned(flagId, OwnsEveryFlag, _ownedFlags.Contains(flagId));

    private readonly HashSet<string> _ownedFrames = new();

    public bool OwnsEveryFrame { get; private set; }

    /// <summary>
    /// Owning every frame overrides single-frame ownership.
    /// </summary>
    public bool IsFrameOwned(string frameId) =>
        PaidFrame.IsOwned(OwnsEveryFrame, _ownedFrames.Contains(frameId));

    private readonly HashSet<string> _boughtTapSounds = new();

    public bool IsTapSoundBought(string soundId) => _boughtTapSounds.Contains(soundId);

    /// <summary>True when the account owns the starter pack badge.</summary>
    public bool OwnsStarterPack { get; private set; }

    /// <summary>True when the account owns a free frame token badge.</summary>
    public bool HasFreeFrameToken { get; private set; }

    private bool _giftToastShown;

    /// <summary>Returns the gift toast text once, the first time the whisper trail is unlocked
    /// at the highest cleared level while it is not yet owned. Returns null on every later
    /// call and when the trail is still locked or already owned.</summary>
    public string TakeGiftToast()
    {
        // While the trail is still locked, nothing is consumed, so a later call after the unlock
        // can still return the text.
        if (_giftToastShown
            || !ArrowEffect.Resolve("whisper-trail").IsUnlockedAt(Progress.Instance.HighestClearedLevel))
        {
            return null;
        }
        // The toast is marked as shown and saved before the ownership check. A player who already
        // owns the trail therefore gets null and never sees it later either.
        _giftToastShown = true;
        if (DiskIoEnabled)
        {
            Save();
        }
        return IsEffectOwned("whisper-trail") ? null : GiftToastText;
    }

    public const string GiftToastText = "Gift unlocked in the Shop";

    /// <summary>Owned trail effects. <c>"none"</c> is always owned (the bare arrow).
    /// Purchased effects are persisted with the save.</summary>
    private readonly HashSet<string> _ownedEffects = new() { "none" };

    /// <summary>Which trail effect is equipped. Always <c>"none"</c> by default.</summary>
    public string EquippedEffectId { get; private set; } = "none";

    /// <summary>All owned effect IDs.</summary>
    public IReadOnlyCollection<string> OwnedEffectIds => _ownedEffects;

    /// <summary>True when the given effect is purchased and available to equip.</summary>
    public bool IsEffectOwned(string effectId) => _ownedEffects.Contains(effectId);

    /// <summary>True when the arrow trail effect is equipped.</summary>
    public bool TrailEquipped => EquippedEffectId == "arrow-trail";

    /// <summary>The wake style of the equipped effect.</summary>
    public WakeStyle EquippedWake => ArrowEffect.Resolve(EquippedEffectId).Wake;

    // ── Skin ownership ──────────────────────────────────────────────────────

    /// <summary>Which skin is equipped. The default one until another is equipped.</summary>
    public string EquippedSkinId { get; private set; } = "default";

    /// <summary>All owned skin IDs.</summary>
    public IReadOnlyCollection<string> OwnedSkinIds => _owned;

    /// <summary>All owned surface IDs. The default surface is always present.</summary>
    public IReadOnlyCollection<string> OwnedSurfaceIds => _ownedSurfaces;

    /// <summary>True when the given skin is owned.</summary>
    public bool IsOwned(string skinId) => _owned.Contains(skinId);

    /// <summary>True when the given surface is owned.</summary>
    public bool IsSurfaceOwned(string surfaceId) => _ownedSurfaces.Contains(surfaceId);

    /// <summary>True when the player may hear this track — free tracks always,
    /// the others only once owned.</summary>
    public bool IsTrackOwned(string trackId)
    {
        var track = MusicTrack.Find(trackId);
        // A free track counts as owned even when absent from the set. An id that MusicTrack does
        // not know depends on the set alone.
        return (track != null && track.Free) || _ownedTracks.Contains(trackId);
    }

    /// <summary>True when all premium skins are owned.</summary>
    public bool IsSetBonusUnlocked
    {
        get
        {
            // With an empty premium list this returns true.
            foreach (var id in ArrowSkin.PremiumSkinIds)
                if (!_owned.Contains(id))
                    return false;
            return true;
        }
    }

    /// <summary>Raised after the equipped surface or the surface ownership changes, so live
    /// play nodes can reskin.</summary>
    public event Action SurfacesChanged;

    private void NotifySurfacesChanged() => SurfacesChanged?.Invoke();

    /// <summary>Seconds left in the refund window for this item, or <c>0</c> when there is no
    /// known purchase time or the window has already closed. Lets the shop UI show a per-item
    /// countdown.</summary>
    public int RefundWindowRemainingSeconds(string id)
    {
        if (!_purchasedAtUtc.TryGetValue(id, out var purchasedAt))
        {
            return 0;
        }
        return RefundRemainingSeconds(purchasedAt, DateTime.UtcNow);
    }

    /// <summary>How long the player has to refund something bought this recently.</summary>
    public const int RefundWindowMinutes = 15;

    /// <summary>The work behind <see cref="RefundWindowRemainingSeconds"/>, taking the clock as an
    /// argument rather than calling <see cref="DateTime.UtcNow"/> so a fixed
    /// <paramref name="nowUtc"/> pins the arithmetic exactly. Never negative.</summary>
    public static int RefundRemainingSeconds(DateTime purchasedUtc, DateTime nowUtc)
    {
        // The window is 15 * 60 = 900 s. A purchase 300.5 s ago leaves 599.5, and the cast
        // truncates it to 599. A future purchase time gives more than 900.
        var remaining = RefundWindowMinutes * 60D - (nowUtc - purchasedUtc).TotalSeconds;
        return remaining > 0 ? (int)remaining : 0;
    }

    private readonly Dictionary<string, DateTime> _purchasedAtUtc = new();

    /// <summary>Raised once <see cref="ApplyServerOwned"/> has rebuilt ownership from the
    /// backend's record for this account.</summary>
    public event Action OwnershipApplied;

    /// <summary>
    /// Rebuilds every known category's owned set from the backend's own ownership record for
    /// this account, then drops any equip that is no longer owned.
    /// </summary>
    public void ApplyServerOwned(IReadOnlyList<ServerOwnedItem> items)
    {
        // The server record fully replaces local ownership. Anything held only in the local save
        // is dropped, and each built-in default is re-added after its clear.
        _owned.Clear();
        _owned.Add("default");
        _ownedSurfaces.Clear();
        _ownedSurfaces.Add("default");
        _ownedTracks.Clear();
        _ownedEffects.Clear();
        _ownedEffects.Add("none");
        _ownedForms.Clear();
        _ownedForms.Add("classic");
        _ownedPalettes.Clear();
        _ownedFlags.Clear();
        OwnsEveryFlag = false;
        _ownedFrames.Clear();
        OwnsEveryFrame = false;
        _boughtTapSounds.Clear();
        // Badge flags start false and are only ORed to true below. Duplicate or repeated badges
        // are harmless.
        OwnsStarterPack = HasFreeFrameToken = false;
        // Refund stamps are rebuilt only from server items that carry a refund deadline.
        _purchasedAtUtc.Clear();
        foreach (var item in items)
        {
            // Badges are not added to any owned set; they only raise account flags. "founder"
            // grants every flag and every frame at once.
            if (item.Kind == "badge")
            {
                OwnsStarterPack |= item.ItemId == "starter";
                HasFreeFrameToken |= item.ItemId == "frametoken";
                OwnsEveryFlag |= item.ItemId is "flagpack" or "founder";
                OwnsEveryFrame |= item.ItemId is "framepack" or "founder";
                continue;
            }
            var owned = item.Kind switch
            {
                "skin" => _owned,
                "surface" => _ownedSurfaces,
                "track" => _ownedTracks,
                "effect" => _ownedEffects,
                "form" => _ownedForms,
                "palette" => _ownedPalettes,
                "flag" => _ownedFlags,
                "frame" => _ownedFrames,
                "tapsound" => _boughtTapSounds,
                _ => null,
            };
            // Unknown kinds are skipped, so a category this client does not know cannot break the
            // rebuild.
            if (owned == null)
            {
                continue;
            }
            // Duplicate items collapse in the set. Ids are not shared between categories for
            // refunds, so a later stamp with the same id overwrites an earlier one.
            owned.Add(item.ItemId);
            // An item with a zero deadline keeps no stamp, so RefundWindowRemainingSeconds reports
            // 0 for it. For example, a deadline of 12:15 UTC gives a stamp of 12:00 UTC.
            if (item.RefundableUntilMs > 0)
            {
                // The purchase stamp is the server's refundable-until mark minus the refund window.
                _purchasedAtUtc[item.ItemId] = DateTimeOffset
                    .FromUnixTimeMilliseconds(item.RefundableUntilMs).UtcDateTime
                    .AddMinutes(-RefundWindowMinutes);
            }
        }
        // Equips are checked only after every item is added, so an item that is still owned keeps
        // its equip. Form and effect fall back to their built-ins, which are always re-added
        // above.
        if (!_owned.Contains(EquippedSkinId))
        {
            EquippedSkinId = "default";
        }
        if (!_ownedSurfaces.Contains(EquippedSurfaceId))
        {
            EquippedSurfaceId = "default";
        }
        if (!_ownedEffects.Contains(EquippedEffectId))
        {
            EquippedEffectId = "none";
        }
        if (!_ownedForms.Contains(EquippedFormId))
        {
            EquippedFormId = "classic";
        }
        if (!_ownedPalettes.Contains(EquippedPaletteId))
        {
            EquippedPaletteId = "none";
        }
        if (DiskIoEnabled)
        {
            Save();
        }
        // Listeners run after the save, so they see the state that was persisted. The surface
        // event fires even when nothing changed.
        NotifySurfacesChanged();
        OwnershipApplied?.Invoke();
    }

    /// <summary>
    /// One owned cosmetic item, as reported by the backend's own-inventory record
    /// (see <see cref="ApplyServerOwned"/>). <paramref name="Kind"/> is one of
    /// skin/surface/track/effect/form/palette/flag/frame/tapsound/badge.
    /// </summary>
    public readonly record struct ServerOwnedItem(
        string Kind,
        string ItemId,
        long PurchasedAtMs,
        long RefundableUntilMs);

    /// <summary>Headless runs neither read nor write the save file.</summary>
    private static bool DiskIoEnabled =>
        DisplayServer.GetName() != "headless";

    /// <summary>
    /// Instance is published before Load, so a reader during loading sees the built-in defaults.
    /// </summary>
    public override void _Ready()
    {
        Instance = this;
        if (DiskIoEnabled)
        {
            Load();
        }
    }

    // ── Loadout (equip / unequip) ────────────────────────────────────────────

    /// <summary>Equips a skin if it is owned; silently ignores attempts to equip a skin not
    /// yet unlocked. Persists immediately so equip state survives between sessions.</summary>
    public void Equip(string skinId)
    {
        // The equipped skin stays unchanged on a rejected id.
        if (!_owned.Contains(skinId)) return; // guard: silently ignore unowned equip attempts
        EquippedSkinId = skinId;
        EquippedPaletteId = "none"; // a skin and a palette are never worn together
        if (DiskIoEnabled) Save();
    }

    /// <summary>Equips an owned body form; unowned ids are silently ignored.</summary>
    public void EquipForm(string formId)
    {
        if (!_ownedForms.Contains(formId)) return;
        EquippedFormId = formId;
        if (DiskIoEnabled) Save();
    }

    /// <summary>Equips an owned colour palette and returns the skin to the default, so only
    /// one of the two is worn at a time.</summary>
    public void EquipPalette(string paletteId)
    {
        if (!_ownedPalettes.Contains(paletteId)) return;
        EquippedPaletteId = paletteId;
        // This mirrors Equip: equipping either one clears the other, so the skin and the palette
        // are never worn together.
        EquippedSkinId = "default";
        if (DiskIoEnabled) Save();
    }

    /// <summary>Equips a surface if it is owned; mirrors <see cref="Equip"/>.</summary>
    public void EquipSurface(string surfaceId)
    {
        if (!_ownedSurfaces.Contains(surfaceId)) return;
        EquippedSurfaceId = surfaceId;
        if (DiskIoEnabled) Save();
        // Surface listeners are only notified after the save, as in ApplyServerOwned.
        NotifySurfacesChanged();
    }

    /// <summary>Equips a trail effect if it is owned; "none" always succeeds.
    /// Persists immediately so equip state survives between sessions.</summary>
    public void EquipEffect(string effectId)
    {
        // "none" is always in the set, so unequipping cannot fail.
        if (!_ownedEffects.Contains(effectId)) return;
        EquippedEffectId = effectId;
        if (DiskIoEnabled) Save();
    }

    /// <summary>Returns every equip to its free default and clears the gift toast flag.
    /// Ownership is kept.</summary>
    public void ResetAll()
    {
        EquippedSkinId = "default";
        EquippedSurfaceId = "default";
        EquippedEffectId = "none";
        EquippedFormId = "classic";
        EquippedPaletteId = "none";
        // Clearing the flag lets TakeGiftToast offer the toast again after a reset.
        _giftToastShown = false;
        if (DiskIoEnabled)
        {
            Save();
        }
        NotifySurfacesChanged();
    }

    // ── Persistence ──────────────────────────────────────────────────────────

    private void Load()
    {
        // IsParseable lets SafeFile reject a damaged file while recovering. Null means there is no
        // usable save, and the built-in defaults stay.
        var json = SafeFile.ReadTextWithRecovery(SavePath, IsParseable);
        if (json == null)
        {
            return;
        }
        CosmeticsData data;
        try
        {
            // The file can still fail here even after passing the check, so a parse error is
            // caught and leaves the state as it is.
            data = JsonSerializer.Deserialize(json, ArrowFlowJsonContext.Default.CosmeticsData);
        }
        catch (JsonException)
        {
            return;
        }
        if (data == null)
        {
            return;
        }

        _owned.Clear();
        _owned.Add("default");
        // OwnedSkinIds defaults to an empty list when the key is absent, so this loop needs no
        // null check.
        foreach (var id in data.OwnedSkinIds) _owned.Add(id);

        // Guard: only restore a persisted equip if it is still owned, so the equip
        // never points at an unowned skin.
        EquippedSkinId = _owned.Contains(data.EquippedSkinId)
            ? data.EquippedSkinId
            : "default";

        _ownedSurfaces.Clear();
        _ownedSurfaces.Add("default");
        // Every category after skins is nullable. A missing key leaves only the built-in default
        // instead of failing the load.
        if (data.OwnedSurfaceIds != null)
        {
            foreach (var id in data.OwnedSurfaceIds) _ownedSurfaces.Add(id);
        }

        EquippedSurfaceId = data.EquippedSurfaceId != null && _ownedSurfaces.Contains(data.EquippedSurfaceId)
            ? data.EquippedSurfaceId
            : "default";

        // Stamps are restored as written. RefundRemainingSeconds clamps expired ones to 0.
        _purchasedAtUtc.Clear();
        if (data.PurchasedAtUtc != null)
        {
            foreach (var (id, stamp) in data.PurchasedAtUtc)
            {
                _purchasedAtUtc[id] = stamp;
            }
        }

        _ownedTracks.Clear();
        if (data.OwnedTrackIds != null)
        {
            foreach (var id in data.OwnedTrackIds) _ownedTracks.Add(id);
        }

        _ownedEffects.Clear();
        _ownedEffects.Add("none");
        if (data.OwnedEffectIds != null)
        {
            foreach (var id in data.OwnedEffectIds) _ownedEffects.Add(id);
        }

        EquippedEffectId = data.EquippedEffectId != null && _ownedEffects.Contains(data.EquippedEffectId)
            ? data.EquippedEffectId
            : "none";

        _ownedForms.Clear();
        _ownedForms.Add("classic");
        if (data.OwnedFormIds != null)
        {
            foreach (var id in data.OwnedFormIds) _ownedForms.Add(id);
        }

        // Each equip is restored only after its owned set is filled, and only if the saved id is
        // in that set.
        EquippedFormId = data.EquippedFormId != null && _ownedForms.Contains(data.EquippedFormId)
            ? data.EquippedFormId
            : "classic";

        _ownedPalettes.Clear();
        if (data.OwnedPaletteIds != null)
        {
            foreach (var id in data.OwnedPaletteIds) _ownedPalettes.Add(id);
        }

        EquippedPaletteId = data.EquippedPaletteId != null && _ownedPalettes.Contains(data.EquippedPaletteId)
            ? data.EquippedPaletteId
            : "none";

        // A palette and a skin are never worn together, so a save that holds both keeps
        // only the palette. The skin stays owned.
        if (EquippedPaletteId != "none")
        {
            // This runs after both equips are restored, so a save that holds both keeps the
            // palette.
            EquippedSkinId = "default";
        }

        _ownedFlags.Clear();
        if (data.OwnedFlagIds != null)
            foreach (var id in data.OwnedFlagIds) _ownedFlags.Add(id);
        // A missing flag loads as false, the same as a fresh account.
        OwnsEveryFlag = data.OwnsEveryFlag ?? false;

        _ownedFrames.Clear();
        if (data.OwnedFrameIds != null)
            foreach (var id in data.OwnedFrameIds) _ownedFrames.Add(id);
        OwnsEveryFrame = data.OwnsEveryFrame ?? false;

        _boughtTapSounds.Clear();
        if (data.BoughtTapSoundIds != null)
            foreach (var id in data.BoughtTapSoundIds) _boughtTapSounds.Add(id);

        // A missing key loads as false, so the toast can still be shown once.
        _giftToastShown = data.GiftToastShown ?? false;
    }

    private void Save()
    {
        // Sets and the dictionary are copied into new collections, so the serialized snapshot does
        // not share them with live state.
        var data = new CosmeticsData
        {
            OwnedSkinIds = new List<string>(_owned),
            EquippedSkinId = EquippedSkinId,
            OwnedSurfaceIds = new List<string>(_ownedSurfaces),
            EquippedSurfaceId = EquippedSurfaceId,
            PurchasedAtUtc = new Dictionary<string, DateTime>(_purchasedAtUtc),
            OwnedTrackIds = new List<string>(_ownedTracks),
            OwnedEffectIds = new List<string>(_ownedEffects),
            EquippedEffectId = EquippedEffectId,
            OwnedFormIds = new List<string>(_ownedForms),
            EquippedFormId = EquippedFormId,
            OwnedPaletteIds = new List<string>(_ownedPalettes),
            EquippedPaletteId = EquippedPaletteId,
            OwnedFlagIds = new List<string>(_ownedFlags),
            OwnsEveryFlag = OwnsEveryFlag,
            OwnedFrameIds = new List<string>(_ownedFrames),
            OwnsEveryFrame = OwnsEveryFrame,
            BoughtTapSoundIds = new List<string>(_boughtTapSounds),
            GiftToastShown = _giftToastShown,
        };
        // Uses the source-generated context, the same one used by Load and IsParseable, so all
        // three agree on the shape.
        var json = JsonSerializer.Serialize(data, ArrowFlowJsonContext.Default.CosmeticsData);
        // The save is written atomically, which Load's recovery read relies on.
        SafeFile.WriteAtomicText(SavePath, json);
    }

    /// <summary>Whether <paramref name="json"/> is a complete, parseable save.</summary>
    private static bool IsParseable(string json)
    {
        try
        {
            // A JSON literal null deserializes to null and counts as unparseable.
            return JsonSerializer.Deserialize(json, ArrowFlowJsonContext.Default.CosmeticsData) != null;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Nullable fields tell a missing key apart from an empty value; Load maps each missing key to
    /// its default.
    /// </summary>
    internal sealed class CosmeticsData
    {
        public List<string> OwnedSkinIds { get; set; } = new();
        public string EquippedSkinId { get; set; } = "default";
        public List<string> OwnedSurfaceIds { get; set; }
        public string EquippedSurfaceId { get; set; }
        public Dictionary<string, DateTime> PurchasedAtUtc { get; set; }
        public List<string> OwnedTrackIds { get; set; }
        public List<string> OwnedEffectIds { get; set; }
        public string EquippedEffectId { get; set; }
        public List<string> OwnedFormIds { get; set; }
        public string EquippedFormId { get; set; }
        public List<string> OwnedPaletteIds { get; set; }
        public string EquippedPaletteId { get; set; }
        public List<string> OwnedFlagIds { get; set; }
        public bool? OwnsEveryFlag { get; set; }
        public List<string> OwnedFrameIds { get; set; }
        public bool? OwnsEveryFrame { get; set; }
        public List<string> BoughtTapSoundIds { get; set; }
        public bool? GiftToastShown { get; set; }
    }
}

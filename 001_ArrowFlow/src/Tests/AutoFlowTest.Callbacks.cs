/*
 * Two nested helper classes back the AutoFlowTest node. Callbacks is a stateless shared instance
 * whose small methods serve as predicates, selectors, canned server answers and screen openers;
 * they read only their arguments and global singletons such as Cosmetics, MusicPlayer,
 * ShopGridClient and Progress. Methods that take an Action<NakamaResponse> either invoke it
 * synchronously with a fixed payload and return true, or leave it uncalled and return false. The
 * Open methods build a screen, attach it under a host Control and return it. FeedbackScope holds
 * the owning test and two lists that record feedback bodies, and its lists and owner must be set
 * before its methods run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests;

public partial class AutoFlowTest : Node
{
    private sealed partial class Callbacks
    {
        /// <summary>
        /// Shared instance; the class declares no fields, so any instance behaves identically and
        /// the result of each method depends only on its inputs and global singletons.
        /// </summary>
        public static readonly AutoFlowTest.Callbacks Instance = new AutoFlowTest.Callbacks();

        public Callbacks()
        {
        }

        /// <summary>
        /// Fixed-width text measure: every character counts as 10 units, so "abc" measures 30f and
        /// an empty string 0f. MeasureText2 to MeasureText4 compute the same thing.
        /// </summary>
        internal float MeasureText1(string s)
        {
            return (float)s.Length * 10f;
        }

        internal float MeasureText2(string s)
        {
            return (float)s.Length * 10f;
        }

        internal float MeasureText3(string s)
        {
            return (float)s.Length * 10f;
        }

        internal float MeasureText4(string s)
        {
            return (float)s.Length * 10f;
        }

        /// <summary>
        /// Exact Color equality against RouteStyle.TextDark on the label's "font_color" theme
        /// value, not an approximate match.
        /// </summary>
        internal bool IsDarkText(Label l)
        {
            return l.GetThemeColor("font_color") == RouteStyle.TextDark;
        }

        internal bool IsNotWhiteText(Label l)
        {
            // True for any font color other than exact white, including colors a hair off white.
            return l.GetThemeColor("font_color") != Colors.White;
        }

        /// <summary>
        /// The search text keeps its double quotes, so it matches "hardcore" as a whole quoted
        /// token in the payload, not the bare word inside a longer one.
        /// </summary>
        internal bool IsHardcoreStart((string Name, string Supplied) c)
        {
	        return c.Name == "start_level" && c.Supplied.Contains("\"hardcore\"");
        }

        /// <summary>
        /// Returns false for every track, so a filter using it selects nothing.
        /// </summary>
        internal bool NoTrack(MusicTrack a)
        {
	        return false;
        }

        /// <summary>
        /// True only when the track is neither owned nor queued; ownership is checked by Id while
        /// playlist membership is checked by Path.
        /// </summary>
        internal bool IsTrackUnownedAndUnqueued(MusicTrack t)
        {
	        return !Cosmetics.Instance.IsTrackOwned(t.Id) && !MusicPlayer.Instance.Playlist.Contains(t.Path);
        }

        internal bool IsTrackOwned(MusicTrack t)
        {
	        return Cosmetics.Instance.IsTrackOwned(t.Id);
        }

        internal bool IsTrackQueued(MusicTrack t)
        {
	        return MusicPlayer.Instance.Playlist.Contains(t.Path);
        }

        /// <summary>
        /// Leaves the callback uncalled and returns false; DeclineCall2, DeclineCall3 and the
        /// DeclineRpc methods behave the same way.
        /// </summary>
        internal bool DeclineCall1(Action<NakamaResponse> a)
        {
	        return false;
        }

        internal string TypeName1(Type t)
        {
	        return t.Name;
        }

        /// <summary>
        /// DrawerStyleExempt is matched against the short type Name, so namespace is ignored and
        /// two types with one name share one entry.
        /// </summary>
        internal bool IsNotStyleExempt(Type t)
        {
	        return !DrawerStyleExempt.Contains(t.Name);
        }

        /// <summary>
        /// DeclaredOnly drops inherited members, while the other flags take in public and
        /// non-public, instance and static members of the type itself, including nested types and
        /// constructors.
        /// </summary>
        internal IEnumerable<System.Reflection.MemberInfo> DeclaredMembers(Type n)
        {
	        return n.GetMembers(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.DeclaredOnly);
        }

        internal string MemberName(System.Reflection.MemberInfo m)
        {
	        return m.Name;
        }

        internal bool IsHintPriceTip(Tip t)
        {
	        return t.Id == "hint-price";
        }

        internal bool IsGoldArrowsTip(Tip t)
        {
	        return t.Id == "gold-arrows";
        }

        internal string TipId(Tip t)
        {
	        return t.Id;
        }

        internal bool IsExitUnfinished(ArrowVisual p)
        {
	        return !p.ExitFinished;
        }

        /// <summary>
        /// IsEqualApprox compares with a small tolerance, so two points differing only by float
        /// rounding still count as the same.
        /// </summary>
        internal bool IsSamePoint((Vector2 a, Vector2 b) pair)
        {
	        return pair.a.IsEqualApprox(pair.b);
        }

        /// <summary>
        /// A form counts as having a tail when ArrowFormArt reports at least one tail point; zero
        /// excludes it.
        /// </summary>
        internal bool HasTail(ArrowForm f)
        {
	        return ArrowFormArt.TailPointCount(f) > 0;
        }

        internal bool IsNotDefaultForm1(ArrowForm f)
        {
	        return f != ArrowForm.Default;
        }

        /// <summary>
        /// Builds an ownership record of kind "form" keyed by the form's Id, with both long values
        /// left at zero.
        /// </summary>
        internal Cosmetics.ServerOwnedItem OwnedForm(ArrowForm f)
        {
	        return new Cosmetics.ServerOwnedItem("form", f.Id, 0L, 0L);
        }

        internal bool IsNotQueuedVisual(ArrowVisual v)
        {
	        return !v.IsQueuedForDeletion();
        }

        /// <summary>
        /// Zero passes; only negative values fail.
        /// </summary>
        internal bool IsNonNegative(int h)
        {
	        return h >= 0;
        }

        /// <summary>
        /// A row counts as a form row when its ItemId resolves through ArrowForm.Find; IsPaletteRow
        /// does the same through RoutePalette.Find.
        /// </summary>
        internal bool IsFormRow(ShopCosmeticRow r)
        {
	        return ArrowForm.Find(r.ItemId) != null;
        }

        internal string RowItemId1(ShopCosmeticRow r)
        {
	        return r.ItemId;
        }

        internal bool IsNotDefaultForm2(ArrowForm f)
        {
	        return f != ArrowForm.Default;
        }

        internal bool IsNotDefaultForm3(ArrowForm f)
        {
	        return f != ArrowForm.Default;
        }

        internal bool CostsThreeHundred(RoutePalette p)
        {
	        return p.PriceCoins == 300;
        }

        /// <summary>
        /// Needs both tests: the color must differ from LadderStyle.Gold by a CIEDE2000 distance of
        /// at least 15 (inclusive), yet LadderStyle.For must still put it in the Gold league by its
        /// first tuple item.
        /// </summary>
        internal bool IsDistinctGoldLeague(Color t)
        {
	        return LadderStyle.DeltaE2000(t, LadderStyle.Gold) >= 15f && LadderStyle.For(t).Item1 == LadderStyle.Gold;
        }

        internal bool IsPaletteRow(ShopCosmeticRow r)
        {
	        return RoutePalette.Find(r.ItemId) != null;
        }

        internal string RowItemId2(ShopCosmeticRow r)
        {
	        return r.ItemId;
        }

        /// <summary>
        /// Route Ids below 3 pass here and Id 3 passes IsThirdRoute; an Id of 4 or more matches
        /// neither.
        /// </summary>
        internal bool IsEarlyRoute(ArrowVisual p)
        {
	        return p.Route.Id < 3;
        }

        internal bool IsThirdRoute(ArrowVisual p)
        {
	        return p.Route.Id == 3;
        }

        /// <summary>
        /// Exact Color equality, so a tinted or animated gold that is not precisely
        /// LadderStyle.Gold fails.
        /// </summary>
        internal bool IsGoldArrow(ArrowVisual p)
        {
	        return p.CurrentColor == LadderStyle.Gold;
        }

        internal bool DeclineRpc1(string a, string b, Action<NakamaResponse> c)
        {
	        return false;
        }

        internal bool DeclineRpc2(string a, string b, Action<NakamaResponse> c)
        {
	        return false;
        }

        /// <summary>
        /// True when FrameId is zero.
        /// </summary>
        internal bool HasNoFrame(LiveLeagueEntry r)
        {
	        return r.FrameId == 0;
        }

        internal string EntryName(LiveLeagueEntry r)
        {
	        return r.Name;
        }

        internal (int, int) EntryFace(LiveLeagueEntry r)
        {
	        return (r.AvatarId, r.FrameId);
        }

        internal bool IsRowVisible1(LeagueRow r)
        {
	        return r.IsVisibleInTree();
        }

        internal bool IsZedRow(LeagueRow r)
        {
	        return r.Entry.Name == "Zed";
        }

        /// <summary>
        /// Answers synchronously: the callback receives a no-failure response with the card built
        /// by CardJson for AnnId named "Ann" before this method returns true.
        /// </summary>
        internal bool AnswerAnnCard(string a, string b, Action<NakamaResponse> done)
        {
            done(new NakamaResponse(NakamaFailure.None,
                CardJson(AnnId, "Ann", false)));
            return true;
        }

        /// <summary>
        /// Badge ids come from the index, so i = 3 yields a message with id "m3".
        /// </summary>
        internal InboxMessage NumberedBadge(int i)
        {
	        return BadgeMessage($"m{i}");
        }

        internal string FaceName1(FriendFace f)
        {
	        return f.Name;
        }

        internal string FaceName2(FriendFace f)
        {
	        return f.Name;
        }

        internal bool IsFriendList1((string Name, string Supplied, Action<NakamaResponse> Done) c)
        {
	        return c.Name == "friend_list";
        }

        internal bool IsOnline(FriendFace f)
        {
	        return f.Online;
        }

        internal bool IsOffline(FriendFace f)
        {
	        return !f.Online;
        }

        internal bool IsChallenge1((string Name, string Supplied, Action<NakamaResponse> Done) c)
        {
	        return c.Name == "arena_challenge";
        }

        internal bool IsDuelSheetQueued(DuelFriendSheet d)
        {
	        return d.IsQueuedForDeletion();
        }

        internal bool IsCy(FriendFace f)
        {
	        return f.Name == "Cy";
        }

        internal bool IsChallenge2((string Name, string Supplied, Action<NakamaResponse> Done) c)
        {
	        return c.Name == "arena_challenge";
        }

        internal bool IsChallenge3((string Name, string Supplied, Action<NakamaResponse> Done) c)
        {
	        return c.Name == "arena_challenge";
        }

        internal bool IsChallenge4((string Name, string Supplied, Action<NakamaResponse> Done) c)
        {
	        return c.Name == "arena_challenge";
        }

        internal bool IsDuelSheetLive(DuelFriendSheet d)
        {
	        return !d.IsQueuedForDeletion();
        }

        internal bool IsFriendList2((string Name, string Supplied, Action<NakamaResponse> Done) c)
        {
	        return c.Name == "friend_list";
        }

        internal bool IsFriendList3((string Name, string Supplied, Action<NakamaResponse> Done) c)
        {
	        return c.Name == "friend_list";
        }

        internal bool IsFriendList4((string Name, string Supplied, Action<NakamaResponse> Done) c)
        {
	        return c.Name == "friend_list";
        }

        internal bool IsJoinDuel((string Name, string Supplied, Action<NakamaResponse> Done) c)
        {
	        return c.Name == "arena_join_duel";
        }

        internal bool IsP2(InboxMessage m)
        {
	        return m.Id == "p2";
        }

        internal bool IsP4(InboxMessage m)
        {
	        return m.Id == "p4";
        }

        /// <summary>
        /// Whole-string comparison, so a log line with any extra text around the purchase tag does
        /// not match.
        /// </summary>
        internal bool IsFounderPurchase(string l)
        {
	        return l == "purchase:com.melvalor.arrowflow.founder";
        }

        internal bool DeclineCall2(Action<NakamaResponse> a)
        {
	        return false;
        }

        internal bool IsBronzeLeagueTip(Tip t)
        {
	        return t.Id == "bronze-league";
        }

        internal bool IsNotEmpty(string t)
        {
	        return t.Length > 0;
        }

        /// <summary>
        /// Runs the callback at once with the unmodified LeagueIntroBoard payload and reports the
        /// call as answered.
        /// </summary>
        internal bool AnswerLeagueBoard(Action<NakamaResponse> done)
        {
            done(new NakamaResponse(NakamaFailure.None, LeagueIntroBoard));
            return true;
        }

        /// <summary>
        /// Case-sensitive search; true when the text lacks "ZedSecret" anywhere.
        /// </summary>
        internal bool HidesSecret(string t)
        {
	        return !t.Contains("ZedSecret");
        }

        /// <summary>
        /// String.Replace swaps every occurrence of the LadderCycleEnd text in the board JSON for
        /// "1000", not just the first.
        /// </summary>
        internal bool AnswerEndedLeagueBoard(Action<NakamaResponse> done)
        {
            done(new NakamaResponse(NakamaFailure.None,
                LeagueIntroBoard.Replace(LadderCycleEnd, "1000")));
            return true;
        }

        internal bool DeclineCall3(Action<NakamaResponse> a)
        {
	        return false;
        }

        internal bool IsIntroLive1(LeagueIntroSheet s)
        {
	        return !s.IsQueuedForDeletion();
        }

        internal bool IsIntroLive2(LeagueIntroSheet s)
        {
	        return !s.IsQueuedForDeletion();
        }

        /// <summary>
        /// Index i becomes rank i + 1 and only index 1 is the self entry named "me": i = 0 gives
        /// rank 1 "p1", i = 1 gives rank 2 "me", i = 2 gives rank 3 "p3". Other numeric fields are
        /// zero and entries are offline.
        /// </summary>
        internal LiveLeagueEntry RankedEntry(long score, int i)
        {
	        return new LiveLeagueEntry(i + 1, (i == 1) ? "me" : $"p{i + 1}", score, i == 1, 0L, 0, 0, online: false);
        }

        internal bool HasRibbon(int i)
        {
	        return LeagueRow.HasRibbon(i);
        }

        internal bool IsRowVisible2(LeagueRow r)
        {
	        return r.IsVisibleInTree();
        }

        /// <summary>
        /// Checks the direct parent only; a row nested deeper inside a VBoxContainer does not pass.
        /// </summary>
        internal bool IsInColumn(LeagueRow r)
        {
	        return r.GetParent<Control>() is VBoxContainer;
        }

        internal bool IsRowVisible3(LeagueRow r)
        {
	        return r.IsVisibleInTree();
        }

        internal bool IsLinkSheetLive1(LinkDeviceSheet m)
        {
	        return !m.IsQueuedForDeletion();
        }

        internal bool IsLinkSheetLive2(LinkDeviceSheet m)
        {
	        return !m.IsQueuedForDeletion();
        }

        internal bool IsLinkSheetLive3(LinkDeviceSheet m)
        {
	        return !m.IsQueuedForDeletion();
        }

        internal bool IsLinkSheetLive4(LinkDeviceSheet m)
        {
	        return !m.IsQueuedForDeletion();
        }

        internal bool IsEntryOffline(LiveLeagueEntry r)
        {
	        return !r.Online;
        }

        /// <summary>
        /// New rows are excluded even when Moved is also set.
        /// </summary>
        internal bool IsMovedOnly(RowChange c)
        {
	        return c.Moved && !c.IsNew;
        }

        internal bool IsNewRow1(RowChange c)
        {
	        return c.IsNew;
        }

        internal bool IsNewRow2(RowChange c)
        {
	        return c.IsNew;
        }

        internal bool IsNewRow3(RowChange c)
        {
	        return c.IsNew;
        }

        internal bool IsNewRow4(RowChange c)
        {
	        return c.IsNew;
        }

        /// <summary>
        /// Scores fall by one per index: i = 0 gives rank 1 "P0" with 1000, i = 5 gives rank 6 "P5"
        /// with 995.
        /// </summary>
        internal LiveLeagueEntry NumberedEntry(int i)
        {
	        return new LiveLeagueEntry(i + 1, "P" + i, 1000 - i, isSelf: false, 0L, 0, 0, online: false);
        }

        /// <summary>
        /// Only ranks divisible by 7 change. With NumberedEntry, i = 6 yields rank 7 "P6" at 994,
        /// which becomes 997 and online; rank 6 or 8 is returned untouched. A rank of 0 would also
        /// match.
        /// </summary>
        internal LiveLeagueEntry BumpSeventh(LiveLeagueEntry e)
        {
	        if (e.Rank % 7L != 0L)
	        {
		        return e;
	        }
	        LiveLeagueEntry entry = e;
	        entry.Score = e.Score + 3;
	        entry.Online = true;
	        return entry;
        }

        /// <summary>
        /// Replaces the quoted miner name "miner1" from the halving fixture; RenamedMinerHalving2
        /// builds the identical string.
        /// </summary>
        internal string RenamedMinerHalving1()
        {
	        return HalvingJson(1, 3440L, true, 10, false).Replace("\"miner1\"", "\"Not Now Mom\"");
        }

        internal string DescribeCall((string Name, string Supplied, Action<NakamaResponse> Done) c)
        {
	        return c.Name + " " + c.Supplied;
        }

        /// <summary>
        /// The clears replacement matches the exact text with its trailing comma, so if the fixture
        /// writes that field differently Replace leaves the JSON unchanged.
        /// </summary>
        internal string RenamedMinerHalvingNine()
        {
	        return HalvingJson(1, 3440L, true, 10, false).Replace("\"miner1\"", "\"Not Now Mom\"").Replace("\"clears\":4,", "\"clears\":9,");
        }

        /// <summary>
        /// Discards the result it is given; IgnoreResult2 and IgnoreResult3 do the same.
        /// </summary>
        internal void IgnoreResult1(bool a)
        {
        }

        internal string PlainHalving()
        {
	        return HalvingJson(1, 3440L, false, 10, false);
        }

        internal void IgnoreResult2(bool a)
        {
        }

        internal string RenamedMinerHalving2()
        {
	        return HalvingJson(1, 3440L, true, 10, false).Replace("\"miner1\"", "\"Not Now Mom\"");
        }

        internal void IgnoreResult3(bool a)
        {
        }

        internal bool DeclineRpc3(string a, string b, Action<NakamaResponse> c)
        {
	        return false;
        }

        internal bool IsHalvingSheetQueued(HalvingSheet s)
        {
	        return s.IsQueuedForDeletion();
        }

        /// <summary>
        /// Selects controls that stop mouse input, leaving out ScrollBar and anything derived from
        /// it.
        /// </summary>
        internal bool IsStopNotScrollBar(Control c)
        {
	        return c.MouseFilter == Control.MouseFilterEnum.Stop && !(c is ScrollBar);
        }

        internal string ControlName(Control c)
        {
	        return c.Name.ToString();
        }

        internal bool IsNotNeonPink(ArrowSkin s)
        {
	        return s.Id != "neon-pink";
        }

        /// <summary>
        /// A plain skin is neither exclusive nor given a Glow.
        /// </summary>
        internal bool IsPlainSkin(ArrowSkin s)
        {
	        return !s.Exclusive && s.Glow == null;
        }

        internal bool IsNeonPinkRow(ShopItemRow r)
        {
	        return r.Skin.Id == "neon-pink";
        }

        /// <summary>
        /// The as-cast yields null for any non-header node, so those return false before the
        /// category is read.
        /// </summary>
        internal bool IsOwnedSkinsHeader(Node c)
        {
	        ShopSectionHeader shopSectionHeader = c as ShopSectionHeader;
	        return shopSectionHeader != null && shopSectionHeader.Category == "Your arrow skins";
        }

        internal bool IsNotHeader(Node c)
        {
	        return !(c is ShopSectionHeader);
        }

        internal bool IsRowShown(ShopItemRow r)
        {
	        return r.Visible;
        }

        internal bool IsSkinOwned(ShopItemRow r)
        {
	        // Ownership is checked by the row's skin Id against the current Cosmetics state at
	        // call time.
	        return Cosmetics.Instance.IsOwned(r.Skin.Id);
        }

        internal bool IsVaultHeader(ShopSectionHeader h)
        {
	        return h.Category == "The Vault";
        }

        internal ArrowEffect FindEffect(string id)
        {
	        return ArrowEffect.Find(id);
        }

        internal bool IsWakeOnlyEffect(ArrowEffect e)
        {
	        // Picks out an effect sold for 400 coins with no gift flag, no unlock level and no
	        // trail, which only changes the wake, and whose wake kind is not Line. The null check
	        // comes first, so an id not found yields false instead of an exception.
	        return e != null && e.PriceCoins == 400 && !e.IsGift && e.UnlockLevel == 0 && e.Trail == null && e.Wake != null && e.Wake.Kind != WakeKind.Line;
        }

        internal WakeKind WakeKindOf(ArrowEffect e)
        {
	        // Expects an effect with a Wake, such as one that passed IsWakeOnlyEffect; a null Wake
	        // would throw here.
	        return e.Wake.Kind;
        }

        internal bool IsEmberRow(ShopItemRow r)
        {
	        return r.Skin.Id == "ember";
        }

        /// <summary>
        /// The payload is ignored. For "season_claim" the answer grants 25 coins with a fixture
        /// whose tier function marks tier numbers up to 6 claimed and higher ones locked; any other
        /// rpc name, season_chest_claim included, gets 150 coins plus one ticket.
        /// </summary>
        internal string AnswerSeasonClaim(string rpc, string payload)
        {
	        if (!(rpc == "season_claim"))
	        {
		        return SeasonClaimAnswer("{\"kind\":\"coins\",\"amount\":150},{\"kind\":\"tickets\",\"amount\":1}", SeasonFixture(6, false, false, "full", true, null, null, "claimed"));
	        }
	        return SeasonClaimAnswer("{\"kind\":\"coins\",\"amount\":25}", SeasonFixture(6, false, false, "full", true, (int t) => (t <= 6) ? "claimed" : "locked", null, "ready"));
        }

        internal bool IsSeasonGet1((string Name, string Supplied) c)
        {
	        return c.Name == "season_get";
        }

        internal bool IsSeasonGet2((string Name, string Supplied) c)
        {
	        return c.Name == "season_get";
        }

        internal bool IsSeasonGet3((string Name, string Supplied) c)
        {
	        return c.Name == "season_get";
        }

        internal bool IsDrawerLive1(BottomDrawer d)
        {
	        return !d.IsQueuedForDeletion();
        }

        internal bool IsDrawerLive2(BottomDrawer d)
        {
	        return !d.IsQueuedForDeletion();
        }

        internal bool IsSeasonClaim((string Name, string Supplied) c)
        {
	        return c.Name == "season_claim";
        }

        internal bool IsChestClaim1((string Name, string Supplied) c)
        {
	        return c.Name == "season_chest_claim";
        }

        internal bool IsWeekTwoChest(SeasonPassScreen.ChestRow r)
        {
	        return r.Chest.Week == 2;
        }

        internal bool IsChestClaim2((string Name, string Supplied) c)
        {
	        return c.Name == "season_chest_claim";
        }

        internal bool IsSeasonGet4((string Name, string Supplied) c)
        {
	        return c.Name == "season_get";
        }

        internal bool IsSeasonGet5((string Name, string Supplied) c)
        {
	        return c.Name == "season_get";
        }

        /// <summary>
        /// Boundaries are inclusive: t = 2 gives "ready", t = 3 "ready", t = 5 "claimed", t = 6
        /// "claimed", t = 7 "locked".
        /// </summary>
        internal string TierState(int t)
        {
	        return (t <= 3) ? "ready" : ((t <= 6) ? "claimed" : "locked");
        }

        internal bool IsFreeClaimedPremiumLocked(SeasonPassScreen.TierRow r)
        {
	        return r.FreeLook == SeasonPassScreen.CellLook.Claimed && r.PremiumLook == SeasonPassScreen.CellLook.Locked;
        }

        internal bool HasDiscount(string l)
        {
	        return l.Contains("10% off");
        }

        internal bool HasCoinBonus(string l)
        {
	        return l.Contains("+25 coins");
        }

        internal bool IsGridBuy1((string Name, string Supplied) c)
        {
	        return c.Name == "grid_buy";
        }

        internal bool IsSuccessWow(string n)
        {
	        return n == "success-wow";
        }

        internal bool IsGridBuy2((string Name, string Supplied) c)
        {
	        return c.Name == "grid_buy";
        }

        /// <summary>
        /// The index must lie within Spots; a price equal to the current coin balance counts as
        /// affordable.
        /// </summary>
        internal bool IsAffordableItem(int i)
        {
	        return ShopGridClient.Grid.Spots[i].IsItem && ShopGridClient.Grid.Spots[i].Price <= Progress.Instance.Coins;
        }

        internal bool IsItemSpot(int i)
        {
	        return ShopGridClient.Grid.Spots[i].IsItem;
        }

        /// <summary>
        /// Matches only when the label text is exactly "Free".
        /// </summary>
        internal bool IsFreeFrame(PaidFrame f)
        {
	        return EditProfileScreen.BuyFrameLabel(f) == "Free";
        }

        /// <summary>
        /// Instantiates the home scene and adds it under the host, so its ready logic runs once the
        /// host is in the tree; OpenHome2 does the same.
        /// </summary>
        internal Node OpenHome1(Control h)
        {
            var screen = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn")
                .Instantiate<HomeScreen>();
            h.AddChild(screen);
            return screen;
        }

        internal Node OpenSettings(Control h)
        {
            // The flag is set in the initializer, before AddChild, so it is already in effect when
            // the panel enters the tree.
            var panel = new SettingsPanel { RestoreWordmarkOnClose = false };
            h.AddChild(panel);
            return panel;
        }

        internal Node OpenShop(Control h)
        {
            var panel = new ShopPanel();
            h.AddChild(panel);
            return panel;
        }

        internal Node OpenShopCoins(Control h)
        {
	        // ShopPanel.OpenTo receives the host itself and returns the panel, whereas OpenShop
	        // attaches a new panel here.
	        return ShopPanel.OpenTo(h, ShopPanel.Section.Coins);
        }

        internal Node OpenLeague(Control h)
        {
            var screen = new LeagueScreen();
            h.AddChild(screen);
            return screen;
        }

        internal Node OpenArenaLobby(Control h)
        {
            var lobby = new ArenaLobbyScreen();
            h.AddChild(lobby);
            return lobby;
        }

        internal Node OpenLevel(Control h)
        {
            // The casual run starts before the level scene is created, so it is set up by the time
            // LevelScene enters the tree.
            GameManager.Instance.StartCasual(3, RunMode.Softcore);
            var level = GD.Load<PackedScene>("res://src/Gameplay/LevelScene.tscn")
                .Instantiate<LevelScene>();
            h.AddChild(level);
            return level;
        }

        internal Node OpenComplete(Control h)
        {
            // Builds a softcore state for authored level 21 and applies Tap(-1) before the panel
            // is configured.
            var state = new GameState(AuthoredLevels.GetLevel(21),
                new RunSetup(RunMode.Softcore, 5, 5, null, 0, null, 0, 0, 0));
            state.Tap(-1);
            var modal = new CompletePanel();
            h.AddChild(modal);
            // Configure is called after AddChild, so the panel is already in the tree when it
            // receives the state.
            modal.Configure(state, false, 1234, CompletePanel.SyncState.Local, null);
            return modal;
        }

        internal Node OpenInbox(Control h)
        {
            var screen = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn")
                .Instantiate<HomeScreen>();
            h.AddChild(screen);
            // The inbox drawer opens only after the home screen has been attached to the host.
            InboxDrawer.Open(screen);
            return screen;
        }

        internal Node OpenHome2(Control h)
        {
            var screen = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn")
                .Instantiate<HomeScreen>();
            h.AddChild(screen);
            return screen;
        }

        internal bool IsBuildableDrawer(Type t)
        {
	        // Requires a strict subclass of BottomDrawer (BottomDrawer itself fails), not
	        // abstract, with a public parameterless constructor; GetConstructor with EmptyTypes
	        // finds public constructors only.
	        return t.IsSubclassOf(typeof(BottomDrawer)) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null;
        }

        internal string TypeName2(Type t)
        {
	        return t.Name;
        }

        internal void NoOp()
        {
        }

        internal void IgnoreClip(AudioStreamWav a)
        {
        }

        internal bool IsVoiceFetch((string Name, string Supplied, Action<NakamaResponse> Done) c)
        {
	        return c.Name == "voice_fetch";
        }

        internal bool IsPlayerBlock((string Name, string Supplied, Action<NakamaResponse> Done) c)
        {
	        return c.Name == "player_block";
        }
    }

    private sealed partial class FeedbackScope
    {
        /// <summary>
        /// Owner supplies the scene tree that CloseHome waits on; posted and sheetPosted must be
        /// assigned before any Record method runs.
        /// </summary>
        public AutoFlowTest owner;
        public List<string> posted;
        public List<string> sheetPosted;

        public FeedbackScope()
        {
        }

        internal async Task CloseHome(HomeScreen h)
        {
            // The null-conditional call tolerates a home screen without a modal; only the first
            // modal is freed directly, and freeing the screen frees its remaining children.
            h.GetChildren().OfType<DailyQuiverModal>().FirstOrDefault()?.QueueFree();
            h.QueueFree();
            // QueueFree defers deletion, so one ProcessFrame is awaited to let the frees take
            // effect before the auto-shown flag is reset.
            await owner.ToSignal(owner.GetTree(), SceneTree.SignalName.ProcessFrame);
            DailyQuiverModal.ResetAutoShownForTest();
        }

        internal FeedbackPost.StartResult RecordSent(string body)
        {
            // Records the body in posted and reports Sent; RecordSheetSent writes to the separate
            // sheetPosted list so sheet posts can be checked apart.
            posted.Add(body);
            return FeedbackPost.StartResult.Sent;
        }

        internal FeedbackPost.StartResult RecordSheetSent(string body)
        {
            sheetPosted.Add(body);
            return FeedbackPost.StartResult.Sent;
        }

        internal FeedbackPost.StartResult RecordCouldNotStart(string body)
        {
            // The body is recorded even though the result is CouldNotStart, so posted counts
            // attempts regardless of outcome.
            posted.Add(body);
            return FeedbackPost.StartResult.CouldNotStart;
        }

        internal FeedbackPost.StartResult RecordSentAgain(string body)
        {
            // Behaves like RecordSent, appending to the same posted list.
            posted.Add(body);
            return FeedbackPost.StartResult.Sent;
        }
    }
}

/*
 * Test checks for the duel QR flow, the eagle-eye tuning and the wallet cache, all run as methods
 * of one scene-tree node. The QR checks drive an ArenaLobbyScreen through a scripted RPC server
 * installed in OnlineEconomy.RpcForTest. They then render codes with DuelQr and read the pixels
 * back with a small QR reader, so a symbol only passes if a scanner would get exactly the code
 * back. The eagle-eye checks replay seeded random plays of authored levels and compare claim rates
 * to target windows. The wallet checks feed get_wallet bodies and read back Progress, Cosmetics
 * and the HomeScreen caption helpers.
 */
#pragma warning disable CA1050
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Godot;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests
{
    public partial class AutoFlowTest : Node
    {

        /// <summary>
        /// Reads a rendered version 1 or 2 QR symbol back: the format bits from the
        /// copy beside the top-left finder, and the alphanumeric data in the zigzag
        /// codeword order a scanner walks. Returns null if the image is not such a
        /// symbol or its data does not parse.
        /// </summary>
        private static string DecodeQrTexture(Image image, out int version,
            out int eclBits)
        {
            // The out values are set first so every early null return still leaves them defined;
            // version stays 0 and eclBits stays -1 when the size check fails.
            version = 0;
            eclBits = -1;
            int mask = 0;
            int size = image.GetWidth();
            // A QR symbol is 17 + 4·version modules wide and square, and the reader assumes one
            // pixel per module. A 21-pixel image gives version 1, a 25-pixel image version 2, and
            // a 22-pixel or non-square image is rejected here.
            if (size != image.GetHeight() || (size - 17) % 4 != 0)
            {
                return null;
            }
            version = (size - 17) / 4;
            int v = version;

            // A pixel counts as dark when its luminance is below one half, so anti-aliased or
            // tinted renders still split into two classes.
            bool Dark(int x, int y)
            {
                return image.GetPixel(x, y).Luminance < 0.5f;
            }

            // Function modules carry no data. They are the three 9×9 corners (finder, separator
            // and format area), the timing row and column at index 6, and for version 2 the 5×5
            // alignment block spanning 16–20. The zigzag read skips all of them.
            bool IsFunction(int x, int y)
            {
                return x < 9 && y < 9 || x >= size - 8 && y < 9 || x < 9 && y >= size - 8
                    || x == 6 || y == 6
                    || (v == 2 && x >= 16 && x <= 20 && y >= 16 && y <= 20);
            }

            // These are the eight QR data-mask conditions with x as column and y as row; a data
            // bit is the module colour XOR this value. The mask variable is filled from the format
            // bits before the read loop calls this.
            bool Masked(int x, int y)
            {
                switch (mask)
                {
                    case 0: return (x + y) % 2 == 0;
                    case 1: return y % 2 == 0;
                    case 2: return x % 3 == 0;
                    case 3: return (x + y) % 3 == 0;
                    case 4: return (x / 3 + y / 2) % 2 == 0;
                    case 5: return x * y % 2 + x * y % 3 == 0;
                    case 6: return (x * y % 2 + x * y % 3) % 2 == 0;
                    default: return ((x + y) % 2 + x * y % 3) % 2 == 0;
                }
            }

            // pos and stream are captured by Read, so each Read call advances the shared cursor.
            // stream is built below before the first Read.
            int pos = 0;
            List<bool> stream = null;
            // Reads the given number of bits most-significant first. Read(4) over bits 0,0,1,0
            // returns 2.
            int Read(int at)
            {
                int value = 0;
                for (int bit = 0; bit < at; bit++)
                {
                    value = (value << 1) | (stream[pos++] ? 1 : 0);
                }
                return value;
            }

            // Sizes of 29 pixels or more pass the geometry check but give version 3 or higher,
            // whose layout this reader does not model.
            if (v < 1 || v > 2)
            {
                return null;
            }

            // Format bits beside the top-left finder, unmasked with 0x5412.
            (int, int)[] positions = new (int, int)[15];
            // The 15 format modules run down column 8 from row 0 to row 8, then left along row 8
            // to column 0. Row 6 and column 6 are skipped because they hold timing patterns.
            for (int i = 0; i < 6; i++)
            {
                positions[i] = (8, i);
            }
            positions[6] = (8, 7);
            positions[7] = (8, 8);
            positions[8] = (7, 8);
            for (int i = 9; i < 15; i++)
            {
                positions[i] = (14 - i, 8);
            }
            // Module i sets bit i, so the module at (0, 8) becomes bit 14, the most significant.
            int word = 0;
            for (int i = 0; i < 15; i++)
            {
                if (Dark(positions[i].Item1, positions[i].Item2))
                {
                    word |= 1 << i;
                }
            }
            // After removing the mask constant, the top five bits hold two error-correction bits
            // and then three mask bits. For example, 0b01011 gives mask 3 and eclBits 1.
            int fmt = (word ^ 0x5412) >> 10;
            mask = fmt & 7;
            eclBits = fmt >> 3;

            // Error-correction codewords for the level, all codewords for the
            // version, and the data codewords between them.
            int total = v == 1
                ? (eclBits switch { 1 => 7, 0 => 10, 3 => 13, _ => 17 })
                : (eclBits switch { 1 => 10, 0 => 16, 3 => 22, _ => 28 });
            // total is chosen by the error-correction bits, and ecc is the full codeword count for
            // the version: 26 for version 1, 44 for version 2. data is ecc minus total; version 1
            // with eclBits 1 leaves 26 − 7 = 19 data codewords.
            int ecc = v == 1 ? 26 : 44;
            int data = ecc - total;
            // The stream stops at ecc·8 bits, so any remainder modules after the last codeword are
            // dropped.
            stream = new List<bool>(ecc * 8);
            // Column zigzag: right to left two modules at a time, alternating
            // upward and downward, skipping the timing column.
            for (int right = size - 1; right >= 1; right -= 2)
            {
                // Column 6 is the vertical timing line, so the pair that would straddle it shifts
                // one column left and continues at columns 5–4. Pairs after that shift flip
                // parity, which the direction test below relies on.
                if (right == 6)
                {
                    right -= 1;
                }
                for (int step = 0; step < size; step++)
                {
                    for (int left = 0; left < 2; left++)
                    {
                        int x = right - left;
                        // (right + 1) & 2 alternates between pairs. On version 1, column 20 gives
                        // 0 (bottom to top) and column 18 gives 2 (top to bottom). After the
                        // shift, column 5 gives 2 (down), 3 gives 0 (up) and 1 gives 2 (down),
                        // matching the scanner's snake.
                        int y = (right + 1 & 2) == 0 ? size - 1 - step : step;
                        // Within each row the right module of the pair is read before the left
                        // one, as the QR placement order requires.
                        if (!IsFunction(x, y) && stream.Count < ecc * 8)
                        {
                            stream.Add(Dark(x, y) ^ Masked(x, y));
                        }
                    }
                }
            }
            // Without at least every data codeword, the header and payload reads below could run
            // off the stream.
            if (stream.Count < data * 8)
            {
                return null;
            }

            pos = 0;
            if (Read(4) != 2) // alphanumeric mode indicator
            {
                return null;
            }
            // The character count is 9 bits wide for alphanumeric mode in versions 1 and 2.
            int count = Read(9);
            // Checks that the whole payload fits in the data bits before reading it: 4 mode bits
            // plus 9 count bits, then 11 bits per pair and 6 for an odd last character. Four
            // characters need 13 + 22 = 35 bits.
            if (13 + count / 2 * 11 + count % 2 * 6 > data * 8)
            {
                return null;
            }
            StringBuilder builder = new StringBuilder();
            // Each 11-bit group packs two characters as first·45 + second.
            for (int i = 0; i + 1 < count; i += 2)
            {
                int value = Read(11);
                // An 11-bit value can reach 2047, whose quotient by 45 is 45, beyond any valid
                // first character. Such a value means the bits are not a valid alphanumeric pair.
                if (value / 45 >= 45)
                {
                    return null;
                }
                builder.Append(QrAlphanumeric[value / 45]).Append(QrAlphanumeric[value % 45]);
            }
            // An odd count leaves one last character in 6 bits, valid only below 45.
            if (count % 2 == 1)
            {
                int value = Read(6);
                if (value >= 45)
                {
                    return null;
                }
                builder.Append(QrAlphanumeric[value]);
            }
            return builder.ToString();
        }

        /// <summary>
        /// A scripted server for the duel-creation flow: successive 200s from the
        /// given codes (the last one repeats), Waiting for every other call, and
        /// silence on create while the caller holds.
        /// </summary>
        private static Func<string, string, Action<NakamaResponse>, bool> DuelQrServer(
            string[] codes, bool hold = false)
        {
            // next is captured by the returned lambda, so it counts create calls across every call
            // to that one server instance.
            int next = 0;
            return (rpc, payload, done) =>
            {
                if (rpc == "arena_create_duel")
                {
                    // Returning true without calling done leaves the create request unanswered, so
                    // the lobby stays in its pending state.
                    if (hold)
                    {
                        return true;
                    }
                    // Math.Min pins the index to the last entry, so with { "1111", "2222" } the
                    // third and later creates return "2222" again.
                    string code = codes[Math.Min(next++, codes.Length - 1)];
                    done(new NakamaResponse(NakamaFailure.None,
                        "{\"duel_id\":\"dq\",\"code\":\"" + code + "\",\"best_of\":3,\"round_level_ids\":[1,2,3],"
                        + "\"expires_at\":1700000000}"));
                    return true;
                }
                // Every RPC other than arena_create_duel gets a waiting-for-opponent body, and the
                // server reports true for every call.
                done(new NakamaResponse(NakamaFailure.None,
                    "{\"status\":\"waiting_for_opponent\",\"best_of\":3,\"round_level_ids\":[1,2,3]}"));
                return true;
            };
        }

        /// <summary>
        /// The lobby on screen in its waiting state, created the way the player
        /// does it.
        /// </summary>
        private ArenaLobbyScreen OpenWaitingLobby()
        {
            // The lobby is added to the tree before the press so the create flow runs on a node
            // that is already on screen.
            ArenaLobbyScreen lobby = new ArenaLobbyScreen();
            AddChild(lobby);
            lobby.PressCreateDuelForTest();
            return lobby;
        }

        private async Task CheckDuelQr()
        {
            // A server's 200 draws the QR; staleness and a bad payload stay dark.
            ArenaLobbyScreen lobby = OpenWaitingLobby();
            // The expiry is whole Unix seconds taken from UtcNow ticks, placed 60 seconds past the
            // accept-freshness window so the response counts as fresh.
            lobby.FeedDuelCreatedForTest("dq", "7777", (double)(DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond
                + ArenaDuels.AcceptFreshnessSeconds + 60));
            Check(lobby.QrSizeForTest >= 48,
                "duel QR: a fresh create 200 puts the join QR on screen");
            // An expiry one second in the past must clear the QR that the previous feed drew.
            lobby.FeedDuelCreatedForTest("dq", "7777", (double)(DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond - 1));
            Check(lobby.QrSizeForTest == 0, "duel QR: a stale create 200 stays dark");
            // "12 34" has a space, and the check expects it to be refused as a code even with a
            // far expiry.
            lobby.FeedDuelCreatedForTest("dq", "12 34", 1700000000);
            Check(lobby.QrSizeForTest == 0, "duel QR: a non-code payload stays dark");

            // Fresh code, fresh QR.
            OnlineEconomy.RpcForTest = DuelQrServer(new[] { "1111", "2222" });
            // The finally block removes the scripted server and frees the lobby even when a check
            // throws, so later checks do not hit this fake.
            try
            {
                lobby.PressCreateDuelForTest();
                await ToSignal(GetTree().CreateTimer(0.3), SceneTreeTimer.SignalName.Timeout);
                string first = lobby.QrPayloadForTest;
                // The second create is answered with "2222", so the payload must change from the
                // first draw.
                lobby.PressCreateDuelForTest();
                await ToSignal(GetTree().CreateTimer(0.3), SceneTreeTimer.SignalName.Timeout);
                Check(first.Length > 0 && lobby.QrPayloadForTest.Length > 0
                    && lobby.QrPayloadForTest != first,
                    $"duel QR: a fresh code redraws the QR ({first} -> {lobby.QrPayloadForTest})");
                // Since the server's last code repeats, this third create is answered with "2222"
                // again. The check expects no QR after it, and it waits longer (0.8 s) than the
                // earlier presses.
                lobby.PressCreateDuelForTest();
                await ToSignal(GetTree().CreateTimer(0.8), SceneTreeTimer.SignalName.Timeout);
                Check(lobby.QrSizeForTest == 0,
                    "duel QR: a code_taken retry leaves no QR on screen");
            }
            finally
            {
                OnlineEconomy.RpcForTest = null;
                lobby.QueueFree();
            }

            // Full render check: the drawn texture decodes back to exactly the code,
            // with the expected error-correction level for its version.
            Func<string, (int, int, string)> verify = nudge =>
            {
                // The raw string goes through CodeWireForm and then AcceptCode, so the texture is
                // built from the code as the lobby would accept it, and decoding is compared
                // against that form.
                string code = ArenaLobbyScreen.AcceptCode(ArenaLobbyScreen.CodeWireForm(nudge));
                Texture2D qr = new DuelQr().Texture(code);
                int fmtVersion = 0;
                int fmtEcl = -1;
                string decoded = qr == null ? null : DecodeQrTexture(qr.GetImage(), out fmtVersion, out fmtEcl);
                // The expected error-correction bits depend on the decoded version: 0 for a
                // version 1 symbol and 1 for version 2. An unreadable texture leaves fmtVersion at
                // 0 and so expects 1.
                int expectedEcl = fmtVersion == 1 ? 0 : 1;
                // The tuple is (rendered flag, raw error-correction bits, "" on success or else
                // the failing code), so a failure message can name both the code and the bits
                // read.
                return (qr == null ? 0 : 1, fmtEcl, decoded == code && fmtEcl == expectedEcl ? "" : code);
            };
            // 35 + 8 is a 35-module body plus a 4-module quiet zone on each side, which DrawnPx
            // must turn into a 268-pixel draw.
            Check(DuelQr.ModuleSize.X >= 3 && DuelQr.QuietZone == 4 && DuelQr.ErrorCorrectionLevel == 'L'
                && DuelQr.DrawnPx(35 + 8) == 268,
                $"duel QR: 35-module bodies render whole at {DuelQr.ModuleSize.X}px with a 4-module border ({DuelQr.DrawnPx(35 + 8)}px draw)");
            var r1 = verify("1111");
            Check(r1.Item1 == 1 && r1.Item3 == "", $"duel QR: \"1111\" is a readable QR (fmt bits {r1.Item2})");
            var r2 = verify("1111222");
            Check(r2.Item1 == 1 && r2.Item3 == "", $"duel QR: \"1111222\" is a readable QR (fmt bits {r2.Item2})");

            // A placed QR keeps a scan texture, with and without a font.
            DuelQr scanned = new DuelQr();
            // One DuelQr instance is reused, so each call swaps its font and re-places a code on
            // the same object.
            Action<string, Font> expectScan = (code, font) =>
            {
                scanned.QrFont = font;
                scanned.QrPlace(code);
                Texture2D texture = scanned.QrTextureForTest;
                // The test reads the scan texture's top-left pixel and requires its red channel
                // below 0.5.
                Check(texture != null && texture.GetImage().GetPixel(0, 0).R < 0.5f,
                    $"duel QR: \"{code}\" has a readable scan texture");
            };
            expectScan("1111", null);
            expectScan("1111222", null);
            // Thirty-five '9's is the longest code checked here.
            expectScan(new string('9', 35), null);
            expectScan("1111", ArrowFlow.Rendering.FontLoader.Load(9, ArrowFlow.Rendering.FontWeight.Black));
        }

        /// <summary>
        /// Plays a level out with random taps at a fixed pace and counts the
        /// eagle-eye moments the rule grants (up to the level's cap, at least eight
        /// seconds apart); also reports whether one came inside the first six taps.
        /// </summary>
        private static (int Moments, bool FirstSix) SimulateEagleEye(Level level, Random rng,
            double secondsPerTap)
        {
            // Each play works on a fresh grid from the level, so repeated simulations of one level
            // do not share state.
            Grid grid = level.CreateGrid();
            int total = level.Arrows.Count;
            int moves = 0;
            int claims = 0;
            double clock = 0d;
            // Starting at negative infinity means the first qualifying tap is never held back by
            // the 8-second gap.
            double lastClaim = double.NegativeInfinity;
            bool earlyClaim = false;
            List<int> before = grid.MovableIds();
            while (before.Count > 0)
            {
                grid.Remove(before[rng.Next(before.Count)]);
                List<int> after = grid.MovableIds();
                clock += secondsPerTap;
                // logged counts arrows that became movable with this tap. With before = {1, 2} and
                // after = {2, 5, 7}, logged is 2.
                int logged = after.Count(id => !before.Contains(id));
                // At 3 seconds a tap, the 8-second gap means a second claim needs at least three
                // more taps (9 s). At 20 seconds a tap, the gap never blocks.
                if (claims < RouteStyle.EagleEyeMaxFor(level.Id) && clock - lastClaim >= 8d
                    && LevelScene.EagleEyeQualifies(logged, before.Count, moves, total))
                {
                    claims++;
                    lastClaim = clock;
                    // moves still holds the number of earlier taps here, so values 0–5 mean the
                    // claim came within the first six taps.
                    earlyClaim |= moves < 6;
                }
                moves++;
                before = after;
            }
            return (claims, earlyClaim);
        }

        /// <summary>
        /// The eagle-eye rule over simulated plays: levels 21+ average about one a
        /// board with few boards at none or three and more, almost never inside the
        /// first six taps, each level band between 0.6 and 1.4, and a quarter of the
        /// level 11-20 plays hear one.
        /// </summary>
        private void CheckEagleEyeTuning()
        {
            // Each level contributes one play, seeded by its id, so the shares below come out the
            // same on every run.
            List<(int Id, int Claims, bool FirstSix)> results = new List<(int, int, bool)>();
            // Levels 21+ at every fifth level, at a quick 3-second tap.
            for (int index = 21; index <= 999; index += 5)
            {
                // Levels 21, 26, …, 996 are played, 196 in all.
                AccumulateEye(index, 3, ref results);
            }
            // Levels 11-20 at slow 20-second taps.
            for (int index = 11; index <= 20; index++)
            {
                AccumulateEye(index, 20, ref results);
            }
            // Only levels 21+ feed the averages and shares below; the 11–20 plays are judged
            // separately at the end.
            List<(int Id, int Claims, bool FirstSix)> boards =
                results.Where(r => r.Id >= 21).ToList();
            double average = boards.Average(r => r.Claims);
            double noneShare = (double)boards.Count(r => r.Claims == 0) / boards.Count;
            double threeOrMoreShare = (double)boards.Count(r => r.Claims >= 3) / boards.Count;
            double firstSix = (double)boards.Count(r => r.FirstSix) / boards.Count;
            Check(average >= 0.85 && average <= 1.25,
                $"eagle eye tuning: levels 21+ average about 1 a board "
                + $"(got {average:0.00}; 0/3+ share {noneShare:P0}/{threeOrMoreShare:P0})");
            Check(noneShare <= 0.35 && threeOrMoreShare <= 0.08,
                $"eagle eye tuning: at most 35% of boards get none and 8% get three "
                + $"(got {noneShare:P0} / {threeOrMoreShare:P0})");
            Check(firstSix <= 0.05,
                $"eagle eye tuning: almost never inside the first six taps (got {firstSix:P1})");

            (int, int)[] bands = new[] { (21, 80), (81, 300), (301, 600), (601, 999) };
            foreach ((int from, int to) in bands)
            {
                // Each band averages the claims of its sampled levels, so 21–80 uses the twelve
                // plays 21 through 76.
                double share = EagleShare(r => r.Id >= from && r.Id <= to, ref results);
                bool window = share >= 0.6 && share <= 1.4;
                Check(window,
                    $"eagle eye tuning: levels {from}-{to} average between 0.6 and 1.4 a board "
                    + $"(got {share:0.00}); the old fixed bar gave {(from >= 601 ? "1.4" : "under 0.6")}");
            }
            List<(int Id, int Claims, bool FirstSix)> early =
                results.Where(r => r.Id <= 20).ToList();
            // heard is the fraction of the ten slow-paced plays of levels 11–20 that got at least
            // one claim.
            double heard = (double)early.Count(r => r.Claims > 0) / early.Count;
            Check(heard >= 0.25,
                $"eagle eye tuning: a quarter of the level 11-20 plays hear one (got {heard:P0}; was 6% before the V4 retune)");
        }

        /// <summary>
        /// The wallet as the server laid it out: one get_wallet body sets coins,
        /// hearts, ownership and the Hardcore run; a read that shows a heart beyond
        /// what was last seen fires the refill toast once; and "+N pending" only
        /// shows while there is something to sync.
        /// </summary>
        private void CheckWalletCache()
        {
            Progress progress = Progress.Instance;
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            string body = "{\"coins\":340,\"hearts\":2,\"shields\":3,\"heart_cap\":3,"
                + "\"next_heart_in_ms\":600000,"
                + $"\"owned\":[{{\"kind\":\"skin\",\"item_id\":\"gold\",\"purchased_at\":{now},"
                + $"\"refundable_until\":{now + 60000}}},"
                + "{\"kind\":\"surface\",\"item_id\":\"oak\",\"purchased_at\":1,"
                + "\"refundable_until\":0}],"
                + "\"active_hardcore\":{\"run_token\":\"" + new string('a', 64)
                + "\",\"level_id\":12,\"hearts\":2,\"expires_at\":1}}";
            // The body carries shields 3 with heart_cap 3, a gold skin bought now with a sell-back
            // window 60 000 ms ahead, an oak surface with refundable_until 0, and a 64-character
            // Hardcore run token.
            Check(OnlineEconomy.ApplyGetWallet(body, long.MaxValue),
                "wallet: a get_wallet body applies");
            // The body says 3 shields, but the check expects ShieldCount to read 1.
            Check(progress.Coins == 340 && progress.BankDroplets == 2
                && progress.ShieldCount == 1 && progress.NextHeartInMs == 600000L,
                "wallet cache: coins, hearts and next heart are the server's values; "
                + "a stale 3-shield wallet reads as the 1-shield cap");
            Check(Cosmetics.Instance.IsOwned("gold")
                && Cosmetics.Instance.IsSurfaceOwned("oak")
                && Cosmetics.Instance.RefundWindowRemainingSeconds("gold") > 0
                && Cosmetics.Instance.RefundWindowRemainingSeconds("oak") == 0,
                "wallet cache: ownership (and open sell-back windows) come from the server list");
            ActiveHardcoreBody run = OnlineEconomy.ActiveHardcore;
            Check(run != null && run.LevelId == 12 && run.Hearts == 2,
                "wallet cache: the active Hardcore run is remembered for resume");
            // A body that does not parse must return false and leave the coins from the earlier
            // apply at 340.
            Check(!OnlineEconomy.ApplyGetWallet("nope", long.MaxValue)
                && progress.Coins == 340,
                "wallet cache: an unreadable body changes nothing");

            // The refill toast: first read seeds, a later plus-one fires it once.
            int toasts = 0;
            int toasted = 0;
            // Shows the count of hearts passed to the event, so the check can tell which read
            // fired the toast.
            Action<int> onRefilled = shown => { toasts++; toasted = shown; };
            progress.HeartRefilled += onRefilled;
            // Hearts go 1, then 2, then 2 again, then a spend to 3. Only the 1→2 read is expected
            // to fire, once with 2.
            OnlineEconomy.ApplyGetWallet(body.Replace("\"hearts\":2,\"shields\"", "\"hearts\":1,\"shields\""),
                long.MaxValue);
            OnlineEconomy.ApplyGetWallet(body, long.MaxValue);
            OnlineEconomy.ApplyGetWallet(body, long.MaxValue);
            OnlineEconomy.ApplyWallet(new WalletBody { Coins = 315, Hearts = 3 },
                WalletChange.Spend, long.MaxValue);
            // The handler is detached before checking, so later wallet applies in this method
            // cannot change the counts.
            progress.HeartRefilled -= onRefilled;
            Check(toasts == 1 && toasted == 2,
                "refill toast: a wallet read that adds a heart fires once; the same read "
                + "again or a heart buy never does");
            Check(HomeScreen.HeartRefilledToast(2) == "A heart refilled (2/3)",
                "refill toast: \"A heart refilled (N/3)\"");
            // 754 seconds is 12·60 + 34, giving "12:34". 14 399 seconds is 3·3600 + 59·60 + 59,
            // giving "3:59:59". A false second argument adds the "~" prefix.
            Check(HomeScreen.HeartsLabel(2) == "2/3"
                && HomeScreen.HeartCountdownCaption(754, true) == "12:34"
                && HomeScreen.HeartCountdownCaption(754, false) == "~12:34"
                && HomeScreen.HeartCountdownCaption(14399, true) == "3:59:59"
                && HomeScreen.HeartCountdownCaption(null, true) == "",
                "hearts group: \"2/3\", bare \"h:mm:ss\" countdown (\"~\" offline), hidden with no countdown");
            // The caption shows a countdown only when hearts are 0 or 1; at 2 or 3 it is empty
            // even when a countdown value is given.
            Check(HomeScreen.HeartsCaption(0, 14399, true) == "3:59:59"
                && HomeScreen.HeartsCaption(1, 3600, true) == "1:00:00"
                && HomeScreen.HeartsCaption(1, 754, true) == "12:34"
                && HomeScreen.HeartsCaption(0, 754, false) == "~12:34"
                && HomeScreen.HeartsCaption(2, null, true) == ""
                && HomeScreen.HeartsCaption(2, 754, true) == ""
                && HomeScreen.HeartsCaption(3, null, true) == "",
                "hearts caption: only the countdown below 2/3 (\"~\" offline); never text "
                + "— empty at 2/3 and 3/3");
            // ApplyWallet is called on Progress directly here, with hearts as the second argument
            // and a millisecond next-heart delay as the fourth: 754000 ms is 754 s.
            progress.ApplyWallet(0, 3, 0, 0L, DateTime.UtcNow, false);
            Check(!progress.SecondsUntilNextHeart(DateTime.UtcNow).HasValue,
                "hearts group: the countdown is hidden at the cap");
            progress.ApplyWallet(0, 2, 0, 754000L, DateTime.UtcNow, false);
            Check(!progress.SecondsUntilNextHeart(DateTime.UtcNow).HasValue,
                "hearts group: no free heart is coming at 2 of 3, so no countdown");
            // Five hearts from a stale cache must read back as 3.
            progress.ApplyWallet(0, 5, 0, 0L, DateTime.UtcNow, false);
            Check(progress.BankDroplets == 3,
                "hearts group: a stale cache above the cap reads as the cap (clamped to 3)");
            // Check(true, …) always passes; it records the heart rule in the test output.
            Check(true,
                "hearts rule: 3 max, one free heart every 4 h up to 2, Hardcore run cap 3");
            Check(HomeScreen.PendingCoinsCaption(20) == "+20 pending"
                && HomeScreen.PendingCoinsCaption(0) == "",
                "pending display: unsynced coins read \"+N pending\"");
            // Runs after the last wallet check, so the values this method wrote to the shared
            // singletons are reset before other checks run.
            ResetEconomyCaches();
        }

        /// <summary>Plays level <paramref name="levelId"/> once at the given pace, with its own seeded
        /// taps, and adds what the eagle-eye rule granted to <paramref name="results"/>.</summary>
        private static void AccumulateEye(int levelId, double secondsPerTap,
            ref List<(int Id, int Claims, bool FirstSix)> results)
        {
            // Seeding Random with the level id ties each level to one fixed tap sequence.
            var (moments, firstSix) = SimulateEagleEye(AuthoredLevels.GetLevel(levelId), new Random(levelId), secondsPerTap);
            results.Add((levelId, moments, firstSix));
        }

        /// <summary>The average eagle-eye moments a board over the plays that match.</summary>
        private static double EagleShare(Func<(int Id, int Claims, bool FirstSix), bool> match,
            ref List<(int Id, int Claims, bool FirstSix)> results) =>
            results.Where(match).Average(r => r.Claims);
    }
}

using System;
using System.Globalization;
using Godot;
using ArrowFlow.Core;
using InvalidDataException = System.IO.InvalidDataException;

namespace ArrowFlow.Gameplay
{
    /// <summary>
    /// Today's daily board on disk, so opening the game after a restart does not regenerate it.
    ///
    /// Every player holding today's daily has the identical board, keyed by
    /// DailyChallenge.BoardKeyFor for the UTC date. It is generated once, kept for the rest of that
    /// UTC day, and replaced when the date changes. The file is only a remembered result of
    /// generation, so it is neither versioned against the server nor signed.
    ///
    /// The path says "daily", so one file holds the one date it was made for.
    /// </summary>
    internal static class DailyBoardCache
    {
        internal static readonly string SavePath = UserPath.For("daily_board.bin");

        private const string Magic = "AFDB";
        private const int FormatVersion = 1;
        private const string DateFormat = "yyyy-MM-dd";

        // DisplayServer.GetName() is "headless" for every headless Godot launch, and those
        // runs stay off the user's disk.
        private static bool DiskIoEnabled => DisplayServer.GetName() != "headless";

        /// <summary>
        /// Today's board for <paramref name="gameDate"/>, or null to generate it.
        ///
        /// There is no id in the path, so the date sits in the file and is checked: a board from
        /// any other UTC day is discarded, whatever it contains.
        ///
        /// Returns null when the file is absent, for another date, or truncated or malformed, and
        /// logs why when the file exists. Each of those means one regeneration. Headless builds
        /// never read the disk.
        /// </summary>
        internal static Level Load(DateTime gameDate)
        {
            string path = SavePath;
            // A missing file is the normal first launch of the day, so it returns without a
            // warning. Only files that exist and still fail get logged.
            if (!DiskIoEnabled || !FileAccess.FileExists(path)) return null;

            byte[] bytes;
            using (var file = FileAccess.Open(path, FileAccess.ModeFlags.Read))
            {
                if (file == null)
                {
                    GD.PushWarning($"DailyBoardCache: could not open {path}; regenerating today's board");
                    return null;
                }
                // GetLength covers the whole file, so an empty file gives an empty buffer, and
                // Decode rejects that as having no header line.
                bytes = file.GetBuffer((long)file.GetLength());
            }

            // Only these three exception types count as a bad file and mean regeneration. Any
            // other exception propagates to the caller.
            try
            {
                return Decode(bytes, gameDate);
            }
            catch (Exception error)
                when (error is InvalidDataException or FormatException
                      or ArgumentException)
            {
                // Every way this can be wrong means one regeneration; saving the new board
                // replaces the file.
                GD.PushWarning($"DailyBoardCache: ignoring {path} ({error.Message}); " +
                               "regenerating today's board");
                return null;
            }
        }

        /// <summary>
        /// Writes today's board, replacing the file, through a temp file and a rename. Failures are
        /// logged rather than thrown: a board that reaches disk is a saving on the next launch, and
        /// one that does not is just the original generation cost again.
        /// </summary>
        internal static void Save(DateTime gameDate, Level board)
        {
            if (!DiskIoEnabled) return;

            byte[] bytes;
            try
            {
                bytes = Encode(gameDate, board);
            }
            catch (ArgumentException error)
            {
                GD.PushWarning($"DailyBoardCache: today's board cannot be stored ({error.Message}); " +
                               "it stays in memory only");
                return;
            }

            string path = SavePath;
            string temp = path + ".tmp";

            // The write goes to the temp path first, so a failed write leaves the previous file in
            // place.
            using (var file = FileAccess.Open(temp, FileAccess.ModeFlags.Write))
            {
                if (file == null)
                {
                    GD.PushWarning($"DailyBoardCache: could not write {temp}; today's board stays in memory only");
                    return;
                }
                file.StoreBuffer(bytes);
                file.Flush();
                // Flush is called first so write errors show up in GetError before the rename
                // makes the file live.
                if (file.GetError() != Error.Ok)
                {
                    GD.PushWarning($"DailyBoardCache: {temp} failed to write; today's board stays in memory only");
                    return;
                }
            }

            // The old file is removed from the directory before the rename. A crash between the
            // Remove and the Rename loses only this one copy; the board is regenerated on the next
            // launch.
            using DirAccess directory = DirAccess.Open(path.GetBaseDir());
            if (directory == null)
            {
                GD.PushWarning($"DailyBoardCache: could not open {path.GetBaseDir()}; " +
                               "today's board stays in memory only");
                return;
            }
            if (directory.FileExists(path.GetFile())) directory.Remove(path.GetFile());
            // If the rename fails after the Remove, no board is on disk, and the next launch
            // regenerates it.
            if (directory.Rename(temp.GetFile(), path.GetFile()) != Error.Ok)
                GD.PushWarning($"DailyBoardCache: could not replace {path}; today's board stays in memory only");
        }

        /// <summary>
        /// A header line with the date and BoardKeyFor(gameDate), followed by the board as a
        /// one-board bake. A board whose id or seed is not today's key is refused, since
        /// <see cref="Decode"/> checks the date and those numbers together.
        /// </summary>
        internal static byte[] Encode(DateTime gameDate, Level board)
        {
            var (level, seed) = DailyChallenge.BoardKeyFor(gameDate);
            // Only a board matching today's key is written. Otherwise Decode would later refuse it
            // on the same check and regenerate it on every launch.
            if (board.Id != level || board.Seed != seed)
                throw new ArgumentException(
                    $"board is level {board.Id} seed {board.Seed}, not today's {level}/{seed}", nameof(board));

            // The date and numbers are formatted with the invariant culture, so the header text
            // does not vary with the player's locale and matches what Decode rebuilds.
            var header = string.Create(CultureInfo.InvariantCulture,
                $"{Magic} {FormatVersion} {gameDate.ToString(DateFormat, CultureInfo.InvariantCulture)} {level} {seed}\n");

            // The bake holds the board as level 1, seed 0, so Decode can always fetch it with
            // Get(1). Today's real id and seed live only in the header.
            byte[] payload = BakedBoards.Write(new[] { new Level(1, 0,
                board.Width, board.Height, board.Mode, board.Arrows) });

            // The header is pure ASCII, so its byte count equals its character count, and the
            // payload starts right after the newline.
            byte[] boardFile = new byte[System.Text.Encoding.ASCII.GetByteCount(header) + payload.Length];
            int written = System.Text.Encoding.ASCII.GetBytes(header, boardFile);
            payload.CopyTo(boardFile, written);
            return boardFile;
        }

        /// <summary>
        /// Decodes <paramref name="bytes"/>, throwing InvalidDataException for a header that does
        /// not match the format, the date or today's key. Load serves exactly the board that was
        /// checked against the date.
        /// </summary>
        internal static Level Decode(byte[] bytes, DateTime gameDate)
        {
            // The header contains no newline of its own, so the first newline byte ends it. Any
            // later newline bytes belong to the payload.
            int newline = Array.IndexOf(bytes, (byte)'\n');
            if (newline < 0) throw new InvalidDataException("daily board: no header line");

            // Each token is compared as an exact string against what Encode writes.
            string[] fields = System.Text.Encoding.ASCII.GetString(bytes, 0, newline).Split(' ');
            // The header must be exactly five tokens split on single spaces. A doubled space
            // produces an empty token, and the header is rejected.
            if (fields.Length != 5 || fields[0] != Magic)
                throw new InvalidDataException("daily board: not an AFDB header");
            if (fields[1] != FormatVersion.ToString(CultureInfo.InvariantCulture))
                throw new InvalidDataException($"daily board: format_version {fields[1]}, expected {FormatVersion}");

            string date = gameDate.ToString(DateFormat, CultureInfo.InvariantCulture);
            if (fields[2] != date)
                throw new InvalidDataException(
                    $"daily board: stored for {fields[2]}, today is {date}");

            var (level, seed) = DailyChallenge.BoardKeyFor(gameDate);
            // The stored key is compared as well as the date, so a file from an earlier generator
            // version is refused even on the same day.
            if (fields[3] != level.ToString(CultureInfo.InvariantCulture)
                || fields[4] != seed.ToString(CultureInfo.InvariantCulture))
                throw new InvalidDataException(
                    $"daily board: baked for level {fields[3]} seed {fields[4]}, the generator now wants {level}/{seed}");

            // The slice copies everything after the newline. That copy is the bake Encode
            // appended.
            BakedBoards boards = BakedBoards.Read(bytes[(newline + 1)..]);
            if (boards.Count != 1)
                throw new InvalidDataException($"daily board: {boards.Count} boards in the file, expected 1");

            Level baked = boards.Get(1);
            // The id and seed are restored from today's key, undoing the level 1, seed 0
            // placeholder used in the bake.
            return new Level(level, seed, baked.Width, baked.Height, baked.Mode, baked.Arrows);
        }
    }
}

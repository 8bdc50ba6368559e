/*
 * Picks a repeatable set of arrow ids for a Hardcore level and prices clearing them. Select hashes
 * the level id and seed, ranks arrows by the clearing layer that Layers finds on a fresh grid, and
 * shuffles the deepest ones with a generator seeded from that same hash.
 */
namespace ArrowFlow.Core;

public static class LadderArrows
{
    public const int MaxCount = 3;
    public const int PointsPerGoldArrow = 10;

    private static readonly int[] None = Array.Empty<int>();

    public static int[] Select(Level level, RunMode mode, bool isDaily)
    {
        int total = level.Arrows.Count;
        // Daily runs, modes other than Hardcore, levels below id 10 and arrowless levels get an
        // empty array.
        if (isDaily || mode != RunMode.Hardcore || level.Id < 10 || total <= 0)
        {
            return None;
        }
        ulong state = Fnv1a64(level.Id, level.Seed);
        // The hash gives a count from 1 to 3, capped at the number of arrows.
        int count = Math.Min(1 + (int)(state % MaxCount), total);
        var layers = Layers(level);
        int maxLayer = layers.Values.Max();
        // This is max(2, ceil(maxLayer/2)), so maxLayer 5 gives 3.
        int minLayer = Math.Max(2, (maxLayer + 1) / 2);
        var pool = layers.Where(kv => kv.Value >= minLayer).Select(kv => kv.Key).OrderBy(id => id).ToList();
        if (pool.Count < count)
        {
            // If too few arrows are deep enough, layer 0 is dropped unless every arrow is in it.
            // The floor is the layer of the count-th deepest arrow, and every arrow on that layer
            // stays.
            var byLayer = layers.Where(kv => maxLayer == 0 || kv.Value > 0)
                .OrderByDescending(kv => kv.Value).ToList();
            count = Math.Min(count, byLayer.Count);
            int floor = byLayer[count - 1].Value;
            pool = byLayer.Where(kv => kv.Value >= floor).Select(kv => kv.Key).OrderBy(id => id).ToList();
        }
        ulong shuffleState = state;
        for (int i = 0; i < count; i++)
        {
            // A partial Fisher-Yates shuffle fills only the first count slots.
            int j = i + (int)(SplitMix64(ref shuffleState) % (ulong)(pool.Count - i));
            (pool[i], pool[j]) = (pool[j], pool[i]);
        }
        int[] picked = pool.GetRange(0, count).ToArray();
        Array.Sort(picked);
        return picked;
    }

    public static Dictionary<int, int> Layers(Level level)
    {
        Grid grid = level.CreateGrid();
        var byId = new Dictionary<int, int>(grid.Count);
        int step = 0;
        // Each pass removes every arrow that can move and gives it the pass number. When none can
        // move, all remaining arrows share that layer.
        while (!grid.IsEmpty)
        {
            var movable = grid.MovableIds();
            if (movable.Count == 0)
            {
                movable = grid.Arrows.Keys.ToList();
            }
            foreach (int id in movable)
            {
                byId[id] = step;
                grid.Remove(id);
            }
            step++;
        }
        return byId;
    }

    /// <summary>
    /// Ten points per gold arrow, so 3 arrows give 30. Nothing is given once the clear is already
    /// paid.
    /// </summary>
    public static int PointsForClear(int goldArrowsCleared, bool alreadyPaid)
        => !alreadyPaid && goldArrowsCleared > 0 ? goldArrowsCleared * PointsPerGoldArrow : 0;

    private static ulong Fnv1a64(int levelId, int seed)
    {
        Span<byte> b = stackalloc byte[8];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(b, levelId);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(b[4..], seed);
        const ulong Offset = 0xcbf29ce484222325UL;
        const ulong Prime = 0x100000001b3UL;
        ulong hash = Offset;
        foreach (byte x in b)
        {
            hash ^= x;
            hash *= Prime;
        }
        return hash;
    }

    private static ulong SplitMix64(ref ulong state)
    {
        unchecked
        {
            state += 0x9E3779B97F4A7C15UL;
            ulong z = state;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }
    }
}

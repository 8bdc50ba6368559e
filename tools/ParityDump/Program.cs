using ArrowFlow.Tools.ParityDump;

// Prints "<key> <sha256hex>" for every board key; given a golden file, reports each line
// that differs from it or that it has and the generator does not, and exits 1 on any mismatch.
var lines = BoardFingerprint.AllKeys()
    .Select(key => (key, hash: BoardFingerprint.Sha256Hex(BoardFingerprint.CanonicalText(key, BoardFingerprint.Build(key)))))
    .ToList();
if (args.Length == 0)
{
    foreach (var (key, hash) in lines) Console.WriteLine($"{key} {hash}");
    return 0;
}
var goldens = BoardFingerprint.ParseGoldens(File.ReadAllLines(args[0]));
int mismatches = 0;
foreach (var (key, hash) in lines)
{
    if (goldens.TryGetValue(key, out string? want) && want == hash) continue;
    Console.WriteLine($"mismatch {key}: golden {want ?? "missing"}, generated {hash}");
    mismatches++;
}
int matched = lines.Count - mismatches;
// A golden key the generator no longer makes is a changed key set: a mismatch too.
foreach (string key in goldens.Keys.Except(lines.Select(line => line.key)))
{
    Console.WriteLine($"mismatch {key}: golden {goldens[key]}, not generated");
    mismatches++;
}
Console.WriteLine($"{matched} of {lines.Count} boards match {args[0]}");
return mismatches == 0 ? 0 : 1;

using ArrowFlow.Tools.ParityDump;

// Prints "<key> <sha256hex>" for every board key; given a golden file, reports each line
// that differs from it and exits 1 on any mismatch.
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
Console.WriteLine($"{lines.Count - mismatches} of {lines.Count} boards match {args[0]}");
return mismatches == 0 ? 0 : 1;

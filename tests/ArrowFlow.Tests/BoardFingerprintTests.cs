using System.Diagnostics;
using ArrowFlow.Tools.ParityDump;
using Xunit;

namespace ArrowFlow.Tests;

/// <summary>The board fingerprint check: the generator's boards against the shipped golden file.</summary>
public class BoardFingerprintTests
{
    static string Fixture([System.Runtime.CompilerServices.CallerFilePath] string here = "") =>
        Path.Combine(Path.GetDirectoryName(here)!, "../../001_ArrowFlow/tests/fixtures/board-fingerprints.txt");

    [Theory]
    [InlineData("level:12")]
    [InlineData("daily:2026-01-01")]
    public void BoardMatchesItsGolden(string key)
    {
        var goldens = BoardFingerprint.ParseGoldens(File.ReadAllLines(Fixture()));
        Assert.Equal(110, goldens.Count);
        Assert.Equal(goldens[key], BoardFingerprint.Sha256Hex(BoardFingerprint.CanonicalText(key, BoardFingerprint.Build(key))));
    }

    [Fact]
    public void MalformedOrRepeatedGoldenLinesAreRefused()
    {
        Assert.Throws<FormatException>(() => BoardFingerprint.ParseGoldens(new[] { "level:1 abc extra" }));
        Assert.Throws<ArgumentException>(() => BoardFingerprint.ParseGoldens(new[] { "level:1 a", "level:1 b" }));
        Assert.Throws<ArgumentException>(() => BoardFingerprint.Build("board:5"));
    }

    [Fact]
    public void ParityDumpFailsOnAGoldenKeyItNoLongerGenerates()
    {
        string golden = Path.GetTempFileName();
        File.WriteAllLines(golden, File.ReadAllLines(Fixture()).Append("level:101 00"));
        var run = Process.Start(new ProcessStartInfo("dotnet", $"\"{ParityDumpDll()}\" \"{golden}\"") { RedirectStandardOutput = true })!;
        string output = run.StandardOutput.ReadToEnd();
        run.WaitForExit();
        Assert.Contains("mismatch level:101: golden 00, not generated", output);
        Assert.Equal(1, run.ExitCode);
    }

    /// <summary>tools/ParityDump as built beside the tests (--artifacts-path) or in its own folder.</summary>
    static string ParityDumpDll([System.Runtime.CompilerServices.CallerFilePath] string here = "")
    {
        string beside = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../ParityDump/debug/ParityDump.dll"));
        if (File.Exists(beside)) return beside;
        string root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "../../tools/ParityDump/bin"));
        return Directory.GetFiles(root, "ParityDump.dll", SearchOption.AllDirectories).OrderByDescending(File.GetLastWriteTimeUtc).First();
    }
}

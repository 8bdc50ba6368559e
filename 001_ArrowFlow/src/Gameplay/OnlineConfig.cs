using System;
using System.Collections.Generic;
using Godot;

namespace ArrowFlow.Gameplay;

// The one place the Nakama endpoint comes from. Project settings carry the
// defaults, a release connection file (res://online.release.cfg) and, in debug
// builds only, the gitignored res://online.local.cfg supply values on top of
// them, and an ARROWFLOW_NAKAMA_* environment variable overrides any field.
// Empty values fall through to the next source.
internal static class OnlineConfig
{
    private const string SettingPrefix = "arrowflow/online/";
    private const string EnvPrefix = "ARROWFLOW_NAKAMA_";
    // The connection-file layout: debug builds may apply the local override,
    // every build reads the release file.
    internal const string LocalFilePath = "res://online.local.cfg";
    internal const string ReleaseFilePath = "res://online.release.cfg";
    private const string LocalFileSection = "online";
    // Returned when an exported build has no endpoint configured.
    internal const string NoServerReason = "no server set up in this build";

    // Returned when the endpoint was refused for any reason other than a
    // local server key.
    internal const string NeedsHttpsReason = "server address needs https";

    // Returned when an https endpoint was refused because its server key came
    // from the local connection file and the host isn't loopback.
    internal const string LocalKeyReason = "local server key refused for this host";

    // Gathers host/port/key/scheme active for this build, logging a warning per
    // unusable value so a typo in a config file isn't invisible. Returns a null
    // endpoint beside a reason when online features must stay offline.
    public static (NakamaEndpoint? Endpoint, string? Reason) Load()
    {
        // The "template" feature marks an exported build, which must have a release host or an
        // environment host.
        return Load(OS.IsDebugBuild(), OS.HasFeature("template"), LocalFilePath, ReleaseFilePath);
    }

    // Core of Load(): the file layout and debug flag are parameters so a test
    // can aim them at a temp directory or force the release path.
    internal static (NakamaEndpoint? Endpoint, string? Reason) Load(
        bool isDebugBuild, bool exported, string localPath, string releasePath)
    {
        // The local override is only read in debug builds.
        Dictionary<string, string>? local = isDebugBuild ? ReadLocalFile(localPath) : null;
        // The release file is read in every build, debug included, so a debug run sees the same
        // release values an export would.
        Dictionary<string, string>? release = ReadLocalFile(releasePath);
        bool hasReleaseHost = release != null
                              && release.TryGetValue("host", out string? releaseHost)
                              && !string.IsNullOrWhiteSpace(releaseHost);
        // A release file that exists but didn't parse.
        bool releaseUnreadable = release == null && FileAccess.FileExists(releasePath);
        // The environment host counts here too, so an exported build with no release file can
        // still be aimed at a server at launch.
        string? missing = MissingReleaseConfig(
            exported, hasReleaseHost, OS.GetEnvironment(EnvPrefix + "HOST"), releaseUnreadable);
        if (missing != null)
        {
            GD.PushError("OnlineConfig: " + missing);
            return (null, NoServerReason);
        }

        (string key, bool keyFromLocalFile) =
            Read("server_key", "SERVER_KEY", "defaultkey", local, release);
        // The scheme is kept apart from the endpoint so the refusal reason below can be worked out
        // from it.
        string scheme = Read("scheme", "SCHEME", "http", local, release).Value;
        (NakamaEndpoint? endpoint, string? warning) = Resolve(
            scheme,
            Read("host", "HOST", "127.0.0.1", local, release).Value,
            Read("port", "PORT", "7350", local, release).Value,
            key,
            keyFromLocalFile);
        if (warning != null)
        {
            GD.PushWarning("OnlineConfig: " + warning);
        }

        if (endpoint != null)
        {
            return (endpoint, null);
        }

        // An https endpoint can only be refused for its local key; every other
        // refusal is a plain-http one.
        bool httpRequested = scheme.Trim().Equals("https", StringComparison.OrdinalIgnoreCase);
        // Resolve returns a null endpoint either for plain http to a non-loopback host or for a
        // local-file key on a non-loopback host. With https the first check passes, so the local
        // key is the only possible cause.
        string? resolveReason = httpRequested && keyFromLocalFile
            ? LocalKeyReason
            : NeedsHttpsReason;
        return (null, resolveReason);
    }

    // Null unless this is an exported build with neither a release-file host
    // nor an environment host. releaseUnreadable distinguishes a release file
    // that exists but doesn't parse from one that is missing.
    internal static string? MissingReleaseConfig(
        bool exported,
        bool hasReleaseHost,
        string? envHost,
        bool releaseUnreadable = false)
    {
        // A debug or editor run never needs a release host, since the project default host applies
        // there.
        if (!exported || hasReleaseHost || NonEmpty(envHost))
        {
            return null;
        }

        return releaseUnreadable
            ? "this exported build's res://online.release.cfg could not be parsed"
                + " (check its [online] section against online.release.cfg.example,"
                + " RUNBOOK.md \"Client builds\"); online features stay offline"
            : "this exported build has no res://online.release.cfg with an [online]"
                + " host (create it from online.release.cfg.example before exporting,"
                + " RUNBOOK.md \"Client builds\"); online features stay offline";
    }

    // Pure validated interpretation of the gathered config string values, split
    // out of Load so tests can cover fallback + transport rules without Godot
    // project settings. A server key that came from the local file is never
    // sent to a non-loopback host.
    internal static (NakamaEndpoint? Endpoint, string? Warning) Resolve(
        string scheme, string host, string portText, string serverKey,
        bool keyFromLocalFile = false)
    {
        string? warning = null;
        // Normalized before validation, so " HTTPS " is accepted as https.
        scheme = scheme.Trim().ToLowerInvariant();

        if (scheme is not ("http" or "https"))
        {
            warning = $"unsupported scheme '{scheme}', using http";
            scheme = "http";
        }

        // Out-of-range ports such as 0 or 70000 fall back to 7350, the same as unparseable text. A
        // later bad port replaces an earlier scheme warning, so only the last warning is reported.
        if (!int.TryParse(portText, out int port) || port is < 1 or > 65535)
        {
            warning = $"invalid port '{portText}', using 7350";
            port = 7350;
        }

        var endpoint = new NakamaEndpoint(scheme, host, port, serverKey);
        // The transport check runs before the key check, so plain http to a remote host always
        // reports the transport problem, even when the key also came from the local file.
        if (!endpoint.IsTransportAllowed)
        {
            return (null,
                $"refusing plain http to non-loopback host '{host}' (use"
                + " https); online features stay offline");
        }

        // This check only matters when the transport is allowed, which for a remote host means
        // https.
        if (keyFromLocalFile && !NakamaEndpoint.IsLoopbackHost(host))
        {
            return (null,
                $"refusing the local server key from online.local.cfg for non-loopback host '{host}'"
                + "; online features stay offline");
        }

        return (endpoint, warning);
    }

    private static bool NonEmpty(string? value) => !string.IsNullOrWhiteSpace(value);

    // The first non-empty source in precedence order: environment override >
    // local connection file > release connection file > project default. The
    // bool reports whether the winning value came from the local file.
    internal static (string Value, bool FromLocalFile) Pick(
        string fromEnv, string fromLocalFile, string fromReleaseFile, string fromProject)
    {
        if (NonEmpty(fromEnv))
        {
            // Winning values are trimmed, but the project default is returned as stored.
            return (fromEnv.Trim(), false);
        }

        if (NonEmpty(fromLocalFile))
        {
            return (fromLocalFile.Trim(), true);
        }

        if (NonEmpty(fromReleaseFile))
        {
            return (fromReleaseFile.Trim(), false);
        }

        // Reached when all three overrides are null, empty or whitespace, so a blank line in a
        // config file never blanks a setting.
        return (fromProject, false);
    }

    // Reads a connection file's [online] section into a stringified
    // key -> value map, or null when the file doesn't exist. A file that exists
    // but fails to parse logs a warning and is treated as absent.
    internal static Dictionary<string, string>? ReadLocalFile(string path)
    {
        if (!FileAccess.FileExists(path))
        {
            return null;
        }

        var config = new ConfigFile();
        Error loadResult = config.Load(path);
        // A parse failure returns null just like a missing file. Load tells the two apart with its
        // own FileExists check.
        if (loadResult != Error.Ok)
        {
            GD.PushWarning($"OnlineConfig: ignoring {path} ({loadResult})");
            return null;
        }

        var values = new Dictionary<string, string>();
        // A file with no [online] section yields an empty map, not null, so it counts as present
        // but supplies nothing.
        if (config.HasSection(LocalFileSection))
        {
            foreach (string key in config.GetSectionKeys(LocalFileSection))
            {
                Godot.Variant retainedValue = new();
                retainedValue = config.GetValue(LocalFileSection, key, retainedValue);
                // Every Variant is stringified, so a port written as a number in the file reaches
                // Pick as text.
                values[key] = retainedValue.ToString();
            }
        }

        return values;
    }

    private static (string Value, bool FromLocalFile) Read(
        string setting, string env, string fallback,
        Dictionary<string, string>? local,
        Dictionary<string, string>? release)
    {
        string? fromLocalFile = local != null && local.TryGetValue(setting, out string? value)
            ? value
            : null;
        string? fromReleaseFile = release != null && release.TryGetValue(setting, out string? releaseValue)
            ? releaseValue
            : null;
        // The null-forgiving operators are fine because Pick only passes these values to NonEmpty,
        // which accepts null.
        return Pick(OS.GetEnvironment(EnvPrefix + env), fromLocalFile!, fromReleaseFile!,
            ProjectSettings.GetSetting(SettingPrefix + setting, fallback).ToString());
    }
}

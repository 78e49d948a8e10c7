using System.Linq;
using System.Reflection;
using System.IO;
using Velopack;
using Velopack.Sources;

namespace SelraRel.Updater;

/// <summary>
/// Updates come from a folder on a file server or from a web address;
/// <see cref="SimpleFileSource"/> reads the release files that sit in a folder and accepts UNC paths.
/// </summary>
public sealed class UpdateService
{
    /// <summary>
    /// Checks repeat hourly after each attempt, whether it succeeded or failed.
    /// </summary>
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(1);
    /// <summary>The company file server; &quot;feed.txt&quot; next to the exe overrides it.</summary>
    private const string DefaultFeed = @"\\fileserver.example\selrarel\stable";

    private readonly UpdateManager? _manager;
    private UpdateInfo? _pending;

    public string Feed { get; }

    public UpdateService()
    {
        Feed = ResolveFeed();
        // Building the manager can fail for an unreachable or malformed feed; a null manager makes
        // the service report not installed and never check.
        try
        {
            _manager = new UpdateManager(BuildSource(Feed));
        }
        catch
        {
            _manager = null;
        }
    }

    private static string ResolveFeed()
    {
        var fromEnv = Environment.GetEnvironmentVariable("SELRAREL_FEED");
        // The feed is picked in order: environment variable, then the first non-blank, non-# line
        // of feed.txt, then the default share.
        if (!string.IsNullOrWhiteSpace(fromEnv)) return fromEnv.Trim();

        try
        {
            var dir = Path.GetDirectoryName(Assembly.GetEntryAssembly()!.Location);
            var file = dir is null ? null : Path.Combine(dir, "feed.txt");
            if (file is not null && File.Exists(file))
            {
                var line = File.ReadAllLines(file)
                    .FirstOrDefault(l => l.Trim().Length > 0 && !l.TrimStart().StartsWith('#'));
                if (!string.IsNullOrWhiteSpace(line)) return line.Trim();
            }
        }
        catch { }

        return DefaultFeed;
    }

    private static IUpdateSource BuildSource(string feed)
    {
        // Only http and https addresses use the web source; every other value, including a UNC
        // path, is read as a folder.
        if (feed.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            feed.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return new SimpleWebSource(feed);

        return new SimpleFileSource(new DirectoryInfo(feed));
    }

    /// <summary>False when running unpacked (dotnet run), where Velopack has nothing to manage.</summary>
    public bool IsInstalled => _manager?.IsInstalled == true;

    /// <summary>The last segment of the feed path, "stable" when there is none.</summary>
    public string Channel => Feed.TrimEnd('/', '\\').Split('/', '\\').LastOrDefault() ?? "stable";

    public void StartBackgroundChecks(Action<string> onReady, CancellationToken token)
    {
        if (!IsInstalled) return;

        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    var info = await _manager!.CheckForUpdatesAsync();
                    var version = info?.TargetFullRelease.Version.ToString();
                    // A release already downloaded is not fetched again, so each new version
                    // raises onReady once.
                    if (version is not null && version != _pending?.TargetFullRelease.Version.ToString())
                    {
                        await _manager.DownloadUpdatesAsync(info!);
                        _pending = info;
                        onReady(version);
                    }
                }
                catch
                {
                    // A failed check is never a reason to bother people.
                }

                // Cancellation during the wait ends the loop; cancellation during a check is
                // swallowed and seen at the next loop test.
                try { await Task.Delay(CheckInterval, token); }
                catch (TaskCanceledException) { return; }
            }
        }, token);
    }

    public Task ApplyAndRestartAsync()
    {
        // With nothing downloaded this does nothing; otherwise Velopack applies the update and
        // restarts the process.
        if (_manager is not null && _pending is not null)
            _manager.ApplyUpdatesAndRestart(_pending);
        return Task.CompletedTask;
    }
}

namespace MiWinMa.Core.Browsers;

/// <summary>
/// An installed browser's cache folders across all of its profiles.
/// </summary>
public sealed record BrowserCache(string Id, string Browser, IReadOnlyList<string> Folders);

public static class BrowserLocations
{
    private static readonly string[] ChromiumCaches = ["Cache", "Code Cache", "GPUCache"];

    /// <summary>
    /// Profile roots under %LOCALAPPDATA%: Chromium browsers keep one folder per profile under
    /// "User Data" (older Opera uses its root itself), Firefox one per profile under "Profiles".
    /// </summary>
    private static readonly (string Id, string Browser, string Root, string[] Caches)[] Browsers =
    [
        ("chrome", "Google Chrome", @"Google\Chrome\User Data", ChromiumCaches),
        ("edge", "Microsoft Edge", @"Microsoft\Edge\User Data", ChromiumCaches),
        ("brave", "Brave", @"BraveSoftware\Brave-Browser\User Data", ChromiumCaches),
        ("vivaldi", "Vivaldi", @"Vivaldi\User Data", ChromiumCaches),
        ("opera", "Opera", @"Opera Software\Opera Stable", ChromiumCaches),
        ("firefox", "Mozilla Firefox", @"Mozilla\Firefox\Profiles", ["cache2"])
    ];

    /// <summary>
    /// Lists only browsers with at least one existing cache folder.
    /// </summary>
    public static IReadOnlyList<BrowserCache> FindCaches()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Browsers
            .Select(b => (b, Root: Path.Combine(local, b.Root)))
            .Where(x => Directory.Exists(x.Root))
            .Select(x => new BrowserCache(
                x.b.Id,
                x.b.Browser,
                Directory.EnumerateDirectories(x.Root).Prepend(x.Root)
                    .SelectMany(profile => x.b.Caches.Select(cache => Path.Combine(profile, cache)))
                    .Where(Directory.Exists)
                    .ToArray()))
            .Where(x => x.Folders.Count > 0)
            .ToArray();
    }
}

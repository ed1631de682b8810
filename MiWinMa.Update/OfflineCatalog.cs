using System.Text.Json;
using System.Text.RegularExpressions;
using MiWinMa.Core.Processes;

namespace MiWinMa.Update;

/// <summary>
/// The offline scan both catalog services share: the Windows Update Agent searches the catalog
/// &lt;folder&gt;\wsusscn2.cab for missing updates, and the packages in the work folder are matched
/// to them by the KB number in their file name.
/// </summary>
internal static partial class OfflineCatalog
{
    public const string FileName = "wsusscn2.cab";
    public const string Url = "https://catalog.s.download.windowsupdate.com/microsoftupdate/v6/wsusscan/wsusscn2.cab";

    // ServerSelection 3 = ssOthers: search only the scan package service registered here. Each
    // update reports its product categories and their parents (the product family).
    private const string ScanScript = """
        $ErrorActionPreference = 'Stop'
        $manager = New-Object -ComObject Microsoft.Update.ServiceManager
        $service = $manager.AddScanPackageService('Offline Sync Service', $env:MIWINMA_CAB, 1)
        try {
            $searcher = (New-Object -ComObject Microsoft.Update.Session).CreateUpdateSearcher()
            $searcher.ServerSelection = 3
            $searcher.ServiceID = $service.ServiceID
            $found = @($searcher.Search('IsInstalled=0').Updates)
        } finally { $manager.RemoveService($service.ServiceID) }
        ConvertTo-Json -Depth 3 -InputObject @($found | ForEach-Object { [pscustomobject]@{
            Title = $_.Title; Kbs = @($_.KBArticleIDs); Severity = [string]$_.MsrcSeverity; Size = [int64]$_.MaxDownloadSize
            Products = @($_.Categories | Where-Object { $_.Type -eq 'Product' } | ForEach-Object { $_.Name; if ($_.Parent) { $_.Parent.Name } }) } })
        """;

    /// <param name="windows">true: updates of Windows itself; false: those of other Microsoft products.</param>
    /// <param name="wrap">Turns a matched update into the item type the caller lists.</param>
    public static async Task<OfflineUpdateScanResult<T>> ScanAsync<T>(
        string folder,
        bool windows,
        string[] extensions,
        Func<OfflineUpdateItem, T> wrap,
        IProgress<OfflineUpdateProgress>? progress,
        CancellationToken cancellationToken)
        where T : OfflineUpdateItem
    {
        var cab = new FileInfo(Path.Combine(folder, FileName));
        if (!cab.Exists)
            throw new FileNotFoundException("Im Arbeitsordner fehlt der Scan-Katalog wsusscn2.cab.", cab.FullName);

        progress?.Report(new OfflineUpdateProgress("Offline-Scan läuft", null, "Windows Update Agent durchsucht wsusscn2.cab – das kann einige Minuten dauern..."));
        var found = await ProcessRunner.RunPowerShellJsonAsync(ScanScript, new Dictionary<string, string> { ["MIWINMA_CAB"] = cab.FullName }, cancellationToken);
        var missing = found
            .Where(x => Strings(x, "Products").Any(p => p == "Windows" || p.StartsWith("Windows ", StringComparison.OrdinalIgnoreCase)) == windows)
            .Select(x => new OfflineUpdateItem(
                x.GetProperty("Title").GetString() ?? string.Empty,
                Strings(x, "Kbs"),
                x.TryGetProperty("Severity", out var severity) && severity.GetString() is { Length: > 0 } text ? text : "-",
                x.TryGetProperty("Size", out var size) && size.ValueKind == JsonValueKind.Number ? size.GetInt64() : 0,
                []));

        progress?.Report(new OfflineUpdateProgress("Lokale Pakete zuordnen", 95));
        var packages = ListPackages(folder, extensions);
        return new OfflineUpdateScanResult<T>(Match(missing, packages).Select(wrap).ToArray(), packages.Count, cab.FullName, cab.LastWriteTime);
    }

    /// <summary>
    /// The update packages directly in the work folder; the catalog itself is none.
    /// </summary>
    internal static IReadOnlyList<string> ListPackages(string folder, string[] extensions) =>
        Directory.EnumerateFiles(folder)
            .Where(x => extensions.Contains(Path.GetExtension(x), StringComparer.OrdinalIgnoreCase)
                && !string.Equals(Path.GetFileName(x), FileName, StringComparison.OrdinalIgnoreCase))
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToArray();

    /// <summary>
    /// Gives each update the packages whose file name names one of its KB numbers, e.g.
    /// "windows11.0-kb5034441-x64_….msu" for KB 5034441 (not KB 503444).
    /// </summary>
    internal static IEnumerable<OfflineUpdateItem> Match(IEnumerable<OfflineUpdateItem> missing, IReadOnlyList<string> packages)
    {
        var files = packages
            .Select(path => (Path: path, Kbs: KbPattern().Matches(Path.GetFileName(path)).Select(m => m.Groups[1].Value).ToHashSet()))
            .ToArray();
        return missing.Select(update => update with
        {
            LocalPackagePaths = files.Where(file => update.KbNumbers.Any(file.Kbs.Contains)).Select(file => file.Path).ToArray()
        });
    }

    private static string[] Strings(JsonElement item, string name) =>
        item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray().Select(x => x.ToString()).ToArray()
            : [];

    [GeneratedRegex(@"(?<![a-z0-9])kb(\d+)", RegexOptions.IgnoreCase)]
    private static partial Regex KbPattern();
}

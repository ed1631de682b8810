/*
 * Reads the Click-to-Run installation from HKLM, downloads a matching offline package with the
 * Office Deployment Tool and updates Office from that local folder. AnalyzeAsync produces the
 * Microsoft365InstallationInfo that DownloadOfflinePackageAsync and ApplyOfflineUpdateAsync take,
 * and EnsureOdtAsync places the setup.exe that the download runs. InspectPackage decides from the
 * files on disk whether a package is complete and which version it carries; it runs again after
 * each download and before each apply. Applying needs admin rights, writes a JSON snapshot and a
 * transaction step first, then rewrites UpdateUrl with reg.exe and starts OfficeC2RClient.
 */
using System.Xml.Linq;
using Microsoft.Win32;
using MiWinMa.Core.Logging;
using MiWinMa.Core.Paths;
using MiWinMa.Core.Processes;
using MiWinMa.Core.Results;
using MiWinMa.Core.Security;
using MiWinMa.Core.Transactions;

namespace MiWinMa.Update;

/// <summary>
/// Microsoft 365 / Office Click-to-Run offline: the Office Deployment Tool downloads the installed
/// channel, platform, culture and products into &lt;folder&gt;\Microsoft365, and Click-to-Run is
/// pointed at that folder to update from it.
/// </summary>
public sealed class Microsoft365UpdateService : IMicrosoft365UpdateService
{
    /// <summary>
    /// Read through Registry.LocalMachine, and written in ApplyOfflineUpdateAsync through reg.exe
    /// with an HKLM\ prefix, so both must name the same key.
    /// </summary>
    private const string ConfigurationKey = @"SOFTWARE\Microsoft\Office\ClickToRun\Configuration";
    /// <summary>
    /// Any PolicyValues entry present under this key marks the installation as policy managed.
    /// </summary>
    private const string PolicyKey = @"SOFTWARE\Policies\Microsoft\office\16.0\common\officeupdate";
    private const string OdtUrl = "https://officecdn.microsoft.com/pr/wsus/setup.exe";

    /// <summary>
    /// The policy values that decide where, whether and to what version Office updates.
    /// </summary>
    private static readonly string[] PolicyValues = ["enableautomaticupdates", "updatepath", "updatebranch", "updatechannel", "updatetargetversion", "officemgmtcom"];

    /// <summary>
    /// The channel id at the end of CDNBaseUrl/UpdateChannel, by its Office Deployment Tool name.
    /// </summary>
    private static readonly Dictionary<string, string> Channels = new(StringComparer.OrdinalIgnoreCase)
    {
        ["492350f6-3a01-4f97-b9c0-c7c6ddf67d60"] = "Current",
        ["64256afe-f5d9-4f86-8936-8840a6a4f5be"] = "CurrentPreview",
        ["5440fd1f-7ecb-4221-8110-145efaa6372f"] = "BetaChannel",
        ["55336b82-a18d-4dd6-b5f6-9e5095c314a6"] = "MonthlyEnterprise",
        ["7ffbc6bf-bc32-4f92-8982-f9dd17fd3114"] = "SemiAnnual",
        ["b8f9b850-328d-4355-9145-c59439a0c4cf"] = "SemiAnnualPreview",
        ["f2e724c1-748f-4b47-8fb8-8e0d210e9208"] = "PerpetualVL2019",
        ["5030841d-c919-4594-8d2d-84ae4f96e58e"] = "PerpetualVL2021",
        ["7983bac0-e531-40cf-be00-fd24fe66619c"] = "PerpetualVL2024"
    };

    private readonly IAppLogger _logger;
    private readonly IPrivilegeService _privileges;
    private readonly ITransactionService _transactions;
    /// <summary>
    /// The pre-update JSON snapshot is written to the Updates subfolder of the app's backup path.
    /// </summary>
    private readonly string _backupFolder;

    public Microsoft365UpdateService(IAppLogger logger, IPrivilegeService privileges, ITransactionService transactions, AppPaths paths)
    {
        _logger = logger;
        _privileges = privileges;
        _transactions = transactions;
        _backupFolder = Path.Combine(paths.Backups, "Updates");
    }

    /// <summary>
    /// Works synchronously on the registry and returns an already completed task; the token is not
    /// consulted.
    /// </summary>
    public Task<Microsoft365InstallationInfo> AnalyzeAsync(CancellationToken cancellationToken = default)
    {
        using var configuration = Registry.LocalMachine.OpenSubKey(ConfigurationKey);
        // A missing key, a non-string value or an empty VersionToReport all mean no installation,
        // and a default info is returned without reading anything else.
        if (configuration?.GetValue("VersionToReport") is not string { Length: > 0 } version)
            return Task.FromResult(new Microsoft365InstallationInfo());

        // The policy key may be missing; policy is then null and no value is collected.
        using var policy = Registry.LocalMachine.OpenSubKey(PolicyKey);
        // Each present value becomes name=value, e.g. "enableautomaticupdates=0"; a single one is
        // enough to set IsPolicyManaged, and all are joined with ", " into PolicyDescription.
        var policies = PolicyValues
            .Select(name => (Name: name, Value: policy?.GetValue(name)))
            .Where(x => x.Value is not null)
            .Select(x => $"{x.Name}={x.Value}")
            .ToArray();
        // UpdateChannel wins over CDNBaseUrl. The channel id is the last path segment after
        // trimming a trailing slash, e.g. ".../492350f6-3a01-4f97-b9c0-c7c6ddf67d60/" gives
        // Current, while an unknown or empty id gives "Unbekannt".
        var channelUrl = (configuration.GetValue("UpdateChannel") ?? configuration.GetValue("CDNBaseUrl")) as string ?? string.Empty;
        // ProductReleaseIds is comma separated; entries are trimmed and empty ones dropped, so a
        // missing value gives an empty array. Platform and Culture fall back to empty strings.
        return Task.FromResult(new Microsoft365InstallationInfo
        {
            IsInstalled = true,
            Version = version,
            Platform = configuration.GetValue("Platform") as string ?? string.Empty,
            Culture = configuration.GetValue("ClientCulture") as string ?? string.Empty,
            ChannelName = Channels.GetValueOrDefault(channelUrl.TrimEnd('/').Split('/')[^1], "Unbekannt"),
            ProductIds = (configuration.GetValue("ProductReleaseIds") as string ?? string.Empty).Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries),
            IsPolicyManaged = policies.Length > 0,
            PolicyDescription = string.Join(", ", policies)
        });
    }

    /// <summary>
    /// Places setup.exe under Microsoft365\ODT in the work folder, the path callers then pass on as
    /// odtPath.
    /// </summary>
    public Task<OperationResult> EnsureOdtAsync(string folder, IProgress<OfflineUpdateProgress>? progress = null, CancellationToken cancellationToken = default) =>
        UpdateDownload.EnsureFileAsync(OdtUrl, Path.Combine(folder, "Microsoft365", "ODT", "setup.exe"), false, "Das Office Deployment Tool", progress, _logger, cancellationToken);

    /// <summary>
    /// Only reads the file system, synchronously; the token is not used.
    /// </summary>
    public Task<Microsoft365OfflinePackageInfo> InspectOfflinePackageAsync(string folder, CancellationToken cancellationToken = default) =>
        Task.FromResult(InspectPackage(folder));

    /// <summary>
    /// Success needs both exit code 0 from ODT and a package that InspectPackage afterwards reports
    /// as ready.
    /// </summary>
    public async Task<OperationResult> DownloadOfflinePackageAsync(string odtPath, string folder, Microsoft365InstallationInfo installation, IProgress<OfflineUpdateProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // ODT needs a channel name from the table; "Unbekannt" or any other name not in it stops
        // the call before anything is written.
        if (!Channels.ContainsValue(installation.ChannelName))
            return OperationResult.Fail("Der Update-Kanal der Installation ist unbekannt; ein passendes Offlinepaket lässt sich nicht bestimmen.");

        var root = Path.Combine(folder, "Microsoft365");
        Directory.CreateDirectory(root);
        var configPath = Path.Combine(root, "download.xml");
        // Any platform other than x86 is taken as 64-bit. Each product gets one Language element
        // with the client culture, e.g. "O365ProPlusRetail,VisioProRetail" with de-de gives two
        // Product elements, each with Language de-de. SourcePath is the Microsoft365 folder, under
        // which InspectPackage looks for Office\Data.
        new XElement("Configuration",
            new XElement("Add",
                new XAttribute("SourcePath", root),
                new XAttribute("OfficeClientEdition", installation.Platform.Equals("x86", StringComparison.OrdinalIgnoreCase) ? "32" : "64"),
                new XAttribute("Channel", installation.ChannelName),
                installation.ProductIds.Select(id => new XElement("Product", new XAttribute("ID", id),
                    new XElement("Language", new XAttribute("ID", installation.Culture))))))
            .Save(configPath);

        progress?.Report(new OfflineUpdateProgress("Offlinepaket herunterladen", null, $"Das Office Deployment Tool lädt Kanal {installation.ChannelName} ({installation.Platform}, {installation.Culture}) nach {root}..."));
        // Runs with the Microsoft365 folder as working directory, and the token is handed on to
        // the process run.
        var run = await ProcessRunner.RunAsync(odtPath, ["/download", configPath], workingDirectory: root, cancellationToken: cancellationToken);
        // Inspected even when ODT failed, so the log line records the state on disk either way.
        var package = InspectPackage(folder);
        _logger.Info($"ODT /download: Exitcode {run.ExitCode}, Paket bereit: {package.IsReady} {package.TargetVersion}", "Update");
        // A non-zero exit fails the call even when a ready package is found; the tool's output is
        // attached.
        if (run.ExitCode != 0)
            return OperationResult.Fail($"Das Office Deployment Tool meldete Exitcode {run.ExitCode}.", run.Output);
        // Exit code 0 without a complete package also fails.
        return package.IsReady
            ? OperationResult.Ok($"Offlinepaket Version {package.TargetVersion} liegt bereit.", package.RootPath)
            : OperationResult.Fail("Nach dem Download wurde kein vollständiges Offlinepaket gefunden.", run.Output);
    }

    /// <summary>
    /// The snapshot and transaction step are recorded before the registry changes, so the previous
    /// UpdateUrl is kept in the rollback data whatever happens later.
    /// </summary>
    public async Task<OperationResult> ApplyOfflineUpdateAsync(string odtPath, string folder, Microsoft365InstallationInfo installation, IProgress<OfflineUpdateProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // Checked before anything is read or written, so without admin rights no transaction is
        // created.
        if (!_privileges.IsAdministrator)
            return OperationResult.Fail("Die Offline-Aktualisierung von Microsoft 365 benötigt Administratorrechte.");
        var package = InspectPackage(folder);
        if (!package.IsReady)
            return OperationResult.Fail("Kein vollständiges Microsoft-365-Offlinepaket im Arbeitsordner gefunden.");

        string? previousUpdateUrl;
        string client;
        // If ClientFolder is missing, client becomes the bare file name OfficeC2RClient.exe.
        using (var configuration = Registry.LocalMachine.OpenSubKey(ConfigurationKey))
        {
            // Null when no UpdateUrl was set; the rollback data stores that as an empty string.
            previousUpdateUrl = configuration?.GetValue("UpdateUrl") as string;
            client = Path.Combine(configuration?.GetValue("ClientFolder") as string ?? string.Empty, "OfficeC2RClient.exe");
        }

        var snapshot = await JsonSnapshot.WriteAsync(_backupFolder, "m365-before-update", new { installation.Version, PreviousUpdateUrl = previousUpdateUrl, package.TargetVersion, package.RootPath }, cancellationToken);
        var transaction = await _transactions.CreateAsync("Microsoft 365 offline aktualisieren", cancellationToken);
        await _transactions.AddStepAsync(transaction.Id, new TransactionStep
        {
            Module = "Update.Microsoft365",
            Action = "ApplyOfflineUpdate",
            Description = $"Updatepfad auf {package.RootPath} setzen und auf Version {package.TargetVersion} aktualisieren",
            Risk = RiskLevel.Orange,
            RollbackData =
            {
                ["SnapshotFile"] = snapshot,
                ["PreviousUpdateUrl"] = previousUpdateUrl ?? string.Empty
            }
        }, cancellationToken);

        try
        {
            progress?.Report(new OfflineUpdateProgress("Lokalen Updatepfad setzen", null, package.RootPath));
            // reg.exe add with /f overwrites an existing UpdateUrl without asking; a non-zero exit
            // throws before Click-to-Run is started.
            var setPath = await ProcessRunner.RunAsync("reg.exe", ["add", @"HKLM\" + ConfigurationKey, "/v", "UpdateUrl", "/t", "REG_SZ", "/d", package.RootPath, "/f"], cancellationToken: cancellationToken);
            if (setPath.ExitCode != 0)
                throw new InvalidOperationException("Der lokale Updatepfad konnte nicht gesetzt werden: " + setPath.Output);

            // Office programs are not closed: with forceappshutdown=false the update waits for them.
            progress?.Report(new OfflineUpdateProgress("Office-Update starten", null, $"Click-to-Run aktualisiert auf Version {package.TargetVersion}..."));
            // updatetoversion pins the update to exactly the package's version, and
            // updatepromptuser=false keeps the user from being asked.
            var update = await ProcessRunner.RunAsync(client, ["/update", "user", "updatetoversion=" + package.TargetVersion, "updatepromptuser=false", "forceappshutdown=false"], cancellationToken: cancellationToken);
            if (update.ExitCode != 0)
                throw new InvalidOperationException($"OfficeC2RClient meldete Exitcode {update.ExitCode}: {update.Output}");

            // Re-reads VersionToReport right after the client returns; if open Office programs
            // hold the update back, it still differs and the result is Skipped, while the
            // transaction is completed all the same.
            var now = await AnalyzeAsync(cancellationToken);
            await _transactions.CompleteAsync(transaction.Id, $"Version vorher {installation.Version}, jetzt {now.Version}", cancellationToken);
            _logger.Info($"Microsoft 365: Update auf {package.TargetVersion} gestartet, installiert ist {now.Version}.", "Update");
            return now.Version == package.TargetVersion
                ? OperationResult.Ok($"Microsoft 365 ist auf Version {package.TargetVersion}.")
                : new OperationResult(OperationState.Skipped, $"Update angestoßen: Microsoft 365 wird auf Version {package.TargetVersion} aktualisiert, sobald geöffnete Office-Programme geschlossen sind.", $"Aktuell installiert: {now.Version}. Quelle: {package.RootPath}");
        }
        catch (Exception exception)
        {
            _logger.Error("Microsoft-365-Offlineupdate fehlgeschlagen.", exception, "Update");
            // Any exception reaching here marks the transaction failed, cancellation included if
            // it is thrown; CancellationToken.None lets that write happen even after the caller's
            // token has been cancelled.
            await _transactions.FailAsync(transaction.Id, exception.Message, CancellationToken.None);
            return OperationResult.Fail("Microsoft 365 konnte nicht offline aktualisiert werden.", exception.Message);
        }
    }

    /// <summary>
    /// An offline package is ready when a version folder under &lt;folder&gt;\Microsoft365\Office\Data
    /// holds its neutral stream file and the version's cab (v64_/v32_&lt;version&gt;.cab) lies beside
    /// it; the highest such version is the target.
    /// </summary>
    internal static Microsoft365OfflinePackageInfo InspectPackage(string folder)
    {
        var root = Path.Combine(folder, "Microsoft365");
        var data = new DirectoryInfo(Path.Combine(root, "Office", "Data"));
        var version = string.IsNullOrWhiteSpace(folder) || !data.Exists
            ? null
            : data.EnumerateDirectories()
                .Where(x => Version.TryParse(x.Name, out _)
                    && x.EnumerateFiles("stream.*.x-none.dat").Any()
                    && data.EnumerateFiles($"v??_{x.Name}.cab").Any())
                .Select(x => Version.Parse(x.Name))
                .Max();
        // Not ready: target version and size stay empty, while RootPath still names the
        // Microsoft365 folder.
        if (version is null)
            return new Microsoft365OfflinePackageInfo(false, string.Empty, string.Empty, root);
        // The size sums every file below the Office folder (data.Parent), not only the chosen
        // version's files.
        var size = data.Parent!.EnumerateFiles("*", SearchOption.AllDirectories).Sum(x => x.Length);
        return new Microsoft365OfflinePackageInfo(true, version.ToString(), UpdateFormat.Bytes(size), root);
    }
}

using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace MiWinMa.Core.Processes;

/// <summary>
/// The exit code and the decoded text of both output streams of a finished process.
/// </summary>
public sealed record ProcessRunResult(int ExitCode, string StdOut, string StdErr)
{
    /// <summary>
    /// Both streams joined, trimmed; the exit code stands in when the tool printed nothing.
    /// </summary>
    public string Output
    {
        get
        {
            var text = string.Join(Environment.NewLine, new[] { StdOut.Trim(), StdErr.Trim() }.Where(x => x.Length > 0));
            return text.Length == 0 ? $"Exitcode {ExitCode}" : text;
        }
    }
}

/// <summary>
/// The one process runner of the newer services: starts a Windows tool without a window, reads
/// both streams while it runs and kills the whole tree on cancellation. A tool that cannot be
/// started throws (Win32Exception when it is missing).
/// </summary>
public static class ProcessRunner
{
    /// <summary>
    /// Windows' console tools (pnputil, netsh, dism, ipconfig, sc …) write in the OEM code page.
    /// </summary>
    private static Encoding OemEncoding
    {
        get
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
        }
    }

    /// <param name="encoding">The tool's output encoding; the OEM code page when null. winget
    /// writes UTF-8.</param>
    /// <param name="onLine">Called with every non-empty output line, for progress.</param>
    public static async Task<ProcessRunResult> RunAsync(
        string fileName,
        IEnumerable<string> arguments,
        Encoding? encoding = null,
        Action<string>? onLine = null,
        string? workingDirectory = null,
        IReadOnlyDictionary<string, string>? environment = null,
        CancellationToken cancellationToken = default)
    {
        encoding ??= OemEncoding;
        var psi = new ProcessStartInfo
        {
            FileName = fileName,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = encoding,
            StandardErrorEncoding = encoding,
            CreateNoWindow = true,
            WorkingDirectory = workingDirectory ?? string.Empty
        };
        foreach (var argument in arguments)
            psi.ArgumentList.Add(argument);
        if (environment is not null)
            foreach (var item in environment)
                psi.Environment[item.Key] = item.Value;

        using var process = new Process { StartInfo = psi };
        process.Start();
        var stdout = new StringBuilder();
        var stderr = new StringBuilder();
        // Both pumps run before the exit wait, so the tool never blocks on a full pipe.
        var stdoutTask = PumpAsync(process.StandardOutput, stdout, onLine, cancellationToken);
        var stderrTask = PumpAsync(process.StandardError, stderr, onLine, cancellationToken);
        try
        {
            await process.WaitForExitAsync(cancellationToken);
            await Task.WhenAll(stdoutTask, stderrTask);
            return new ProcessRunResult(process.ExitCode, stdout.ToString(), stderr.ToString());
        }
        catch (OperationCanceledException)
        {
            try { if (!process.HasExited) process.Kill(true); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Runs a Windows PowerShell script; its output is switched to UTF-8 first. Values are handed
    /// in through environment variables ($env:NAME), never spliced into the script.
    /// </summary>
    public static Task<ProcessRunResult> RunPowerShellAsync(
        string script,
        IReadOnlyDictionary<string, string>? environment = null,
        CancellationToken cancellationToken = default) =>
        RunAsync(
            "powershell.exe",
            ["-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-Command",
                "[Console]::OutputEncoding = [System.Text.Encoding]::UTF8; $ProgressPreference = 'SilentlyContinue'; " + script],
            Encoding.UTF8,
            environment: environment,
            cancellationToken: cancellationToken);

    /// <summary>
    /// Runs a script that ends in ConvertTo-Json and returns its items: an array as its elements,
    /// a single object as one item, no output or "null" as none. Throws when PowerShell fails.
    /// </summary>
    public static async Task<IReadOnlyList<JsonElement>> RunPowerShellJsonAsync(
        string script,
        IReadOnlyDictionary<string, string>? environment = null,
        CancellationToken cancellationToken = default)
    {
        var result = await RunPowerShellAsync(script, environment, cancellationToken);
        if (result.ExitCode != 0)
            throw new InvalidOperationException("PowerShell meldete einen Fehler: " + result.Output);
        return ParseJsonItems(result.StdOut);
    }

    internal static IReadOnlyList<JsonElement> ParseJsonItems(string json)
    {
        json = json.Trim();
        if (json.Length == 0 || json == "null") return [];
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement.Clone();
        return root.ValueKind == JsonValueKind.Array ? root.EnumerateArray().ToArray() : [root];
    }

    private static async Task PumpAsync(StreamReader reader, StringBuilder sink, Action<string>? onLine, CancellationToken cancellationToken)
    {
        while (await reader.ReadLineAsync(cancellationToken) is { } line)
        {
            sink.AppendLine(line);
            if (onLine is not null && !string.IsNullOrWhiteSpace(line))
                onLine(line.Trim());
        }
    }
}

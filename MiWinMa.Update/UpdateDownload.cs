using MiWinMa.Core.Logging;
using MiWinMa.Core.Results;

namespace MiWinMa.Update;

/// <summary>
/// Fetches a file Microsoft publishes at a fixed address (the scan catalog, the Office Deployment
/// Tool) into the work folder. The download goes to a temporary file that replaces the target only
/// when it is complete, so a failed refresh keeps the old file.
/// </summary>
internal static class UpdateDownload
{
    private static readonly HttpClient Client = new() { Timeout = Timeout.InfiniteTimeSpan };

    /// <param name="name">The file as the subject of a German sentence, e.g. "Das Office Deployment Tool".</param>
    public static async Task<OperationResult> EnsureFileAsync(string url, string target, bool forceRefresh, string name, IProgress<OfflineUpdateProgress>? progress, IAppLogger logger, CancellationToken cancellationToken)
    {
        if (File.Exists(target) && !forceRefresh)
            return OperationResult.Ok($"{name} ist vorhanden.");
        var temp = target + ".download";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            using (var response = await Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
            {
                response.EnsureSuccessStatusCode();
                var total = response.Content.Headers.ContentLength;
                await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
                await using var sink = File.Create(temp);
                var buffer = new byte[1 << 16];
                long done = 0;
                var lastPercent = -1;
                for (int read; (read = await source.ReadAsync(buffer, cancellationToken)) > 0;)
                {
                    await sink.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    done += read;
                    var percent = total > 0 ? (int)(done * 100 / total.Value) : -1;
                    if (percent != lastPercent)
                        progress?.Report(new OfflineUpdateProgress("Download von Microsoft", percent < 0 ? null : percent, $"{name} wird geladen · {UpdateFormat.Bytes(done)}"));
                    lastPercent = percent;
                }
            }
            File.Move(temp, target, overwrite: true);
            logger.Info($"{name} wurde von {url} geladen.", "Update");
            return OperationResult.Ok($"{name} wurde von Microsoft geladen.");
        }
        catch (Exception exception)
        {
            logger.Error($"{name} konnte nicht geladen werden.", exception, "Update");
            return File.Exists(target)
                ? OperationResult.Warn($"{name} konnte nicht aktualisiert werden; die vorhandene Datei bleibt erhalten.", exception.Message)
                : OperationResult.Fail($"{name} konnte nicht geladen werden.", exception.Message);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}

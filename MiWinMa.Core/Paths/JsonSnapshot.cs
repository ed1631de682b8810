using System.Text.Json;

namespace MiWinMa.Core.Paths;

/// <summary>
/// Writes the state before a change as an indented JSON file, named by its prefix and the time,
/// into a folder under AppPaths.Backups; returns the file's path.
/// </summary>
public static class JsonSnapshot
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static async Task<string> WriteAsync<T>(string folder, string prefix, T value, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, $"{prefix}-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.json");
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(value, Options), cancellationToken);
        return path;
    }

    public static async Task<T?> ReadAsync<T>(string path, CancellationToken cancellationToken = default) =>
        JsonSerializer.Deserialize<T>(await File.ReadAllTextAsync(path, cancellationToken), Options);
}

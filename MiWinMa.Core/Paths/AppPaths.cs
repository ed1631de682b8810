/*
 * Picks a writable data root, preferring the machine-wide application data folder over the
 * per-user one, then creates the fixed subdirectories beneath it during construction.
 */
namespace MiWinMa.Core.Paths;

public sealed class AppPaths
{
    public AppPaths()
    {
        var commonData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var localData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Each candidate is tested by actually writing a probe file, because a directory can exist
        // and still deny writes; if both candidates fail, construction throws.
        Root = EnsureWritable(Path.Combine(commonData, "LorvezaTools", "MiWinMa"))
            ?? EnsureWritable(Path.Combine(localData, "LorvezaTools", "MiWinMa"))
            ?? throw new IOException("MiWinMa konnte kein beschreibbares Datenverzeichnis anlegen.");
        Logs = EnsureDirectory(Path.Combine(Root, "Logs"));
        Backups = EnsureDirectory(Path.Combine(Root, "Backups"));
        Transactions = EnsureDirectory(Path.Combine(Root, "Transactions"));
        Recovery = EnsureDirectory(Path.Combine(Root, "Recovery"));
        // Drivers is created under Backups, not directly under Root.
        Drivers = EnsureDirectory(Path.Combine(Backups, "Drivers"));
    }
    public string Root { get; }
    public string Logs { get; }
    public string Backups { get; }
    public string Transactions { get; }
    public string Recovery { get; }
    public string Drivers { get; }

    private static string? EnsureWritable(string path)
    {
        // Any exception while creating the directory or writing or deleting the probe returns
        // null, so the caller moves on to the next candidate.
        try { Directory.CreateDirectory(path); var probe = Path.Combine(path, $".write-{Guid.NewGuid():N}.tmp"); File.WriteAllText(probe, "ok"); File.Delete(probe); return path; }
        catch { return null; }
    }
    private static string EnsureDirectory(string path) { Directory.CreateDirectory(path); return path; }
}

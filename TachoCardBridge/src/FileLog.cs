namespace TachoCardBridge;

/// <summary>
/// A rolling, dated log beside the app:
/// <c>%LOCALAPPDATA%\Tafi Card Authenticator\logs\2026-06-12.log</c>, one file per day,
/// keeping only the newest fourteen files.
/// </summary>
public static class FileLog
{
    /// <summary>Number of daily log files kept.</summary>
    private const int KeepDays = 14;

    private static readonly object Gate = new();

    public static string Folder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Valvidor Card Authenticator", "logs");

    public static void Write(string line)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Folder);
                // The file name comes from local time, so a new file starts at local midnight, and
                // yyyy-MM-dd names sort in date order under an ordinal sort.
                var path = Path.Combine(Folder, $"{DateTime.Now:yyyy-MM-dd}.log");
                var created = !File.Exists(path);
                File.AppendAllText(path, $"{DateTime.Now:HH:mm:ss.fff} {line}{Environment.NewLine}");
                // Pruning runs only when the day's first line creates a new file, so the folder is
                // scanned about once a day rather than on every write.
                if (created)
                    Prune();
            }
        }
        catch
        {
            // Logging must never take the app down.
        }
    }

    private static void Prune()
    {
        // Newest first by name, so everything after the first fourteen is older; any other *.log
        // file in the folder counts toward the fourteen too.
        foreach (var stale in Directory.GetFiles(Folder, "*.log").OrderByDescending(f => f, StringComparer.Ordinal).Skip(KeepDays))
            File.Delete(stale);
    }
}

using JumpList.Automatic;

namespace Plugins.CustomTitle;

/// <summary>
/// Finds the full path of a file from the name a window title shows, in the recent files of the
/// automatic-destination jump lists. A process's jump list may be written a little after its
/// window shows the file, so each window is looked up a few times before giving up.
/// </summary>
public class JumpListRecentFileRetriever
{
    private const int MaxRetries = 3;

    public static readonly string DefaultFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Microsoft", "Windows", "Recent", "AutomaticDestinations");

    private readonly string folder;
    private readonly Dictionary<(int, string), int> retries = new();

    public JumpListRecentFileRetriever(string folder, bool isEnabled)
    {
        this.folder = folder;
        IsEnabled = isEnabled;
    }

    public bool IsEnabled { get; }

    /// <summary>The newest recent file named <paramref name="name"/>, and whether this window's tries are used up.</summary>
    public (string path, bool retryExceeded) GetRecentFilePathDocument(string name, int processId)
    {
        var key = (processId, name);
        var tries = retries[key] = retries.GetValueOrDefault(key) + 1;
        var path = ReadJumpLists()
            .OrderByDescending(d => d.Timestamp)
            .SelectMany(d => d.AutomaticDestination.Paths)
            .FirstOrDefault(p => string.Equals(Path.GetFileName(p.Replace('\\', '/')), name, StringComparison.OrdinalIgnoreCase));
        return (path, tries >= MaxRetries);
    }

    private IEnumerable<AutomaticDestinationWithTimestamp> ReadJumpLists()
    {
        if (!Directory.Exists(folder))
            return Array.Empty<AutomaticDestinationWithTimestamp>();

        return Directory.GetFiles(folder, "*.automaticDestinations-ms")
            .Select(file => new AutomaticDestinationWithTimestamp(AutomaticDestination.Load(file), File.GetLastWriteTimeUtc(file)));
    }
}

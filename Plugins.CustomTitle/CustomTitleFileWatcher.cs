/*
 * Watches one file and raises Changed when that file is created, deleted, modified or renamed, or
 * when its folder is renamed. Start builds two FileSystemWatchers rooted at the file's grandparent
 * directory: one filtered by file name for content events and one unfiltered for folder renames.
 * Both feed handlers that compare full paths case-insensitively before raising Changed. Start and
 * Stop share a lock with the content handler, and Start always calls Stop first.
 */
using Finkit.ManicTime.Shared.Logging;

namespace Plugins.CustomTitle;

public class CustomTitleFileWatcher
{
    private readonly string _path;
    private readonly object _lock = new();

    /// <summary>
    /// Starting with an empty handler keeps the Invoke in OnChanged from hitting null when nobody
    /// has subscribed.
    /// </summary>
    public event EventHandler? Changed = delegate { };

    public CustomTitleFileWatcher(string path)
    {
        _path = path;
        _name = Path.GetFileName(path);
        // The path must have a parent and a grandparent directory, or these fields end up null
        // despite the suppression.
        _rootPath = Path.GetDirectoryName(_path)!;
        _watchedPath = Path.GetDirectoryName(_rootPath)!; // one directory up so we can determine move/rename events.
    }

    public void Start()
    {
        lock (_lock)
        {
            try
            {
                // The lock is re-entrant, so calling Stop here is allowed and replaces watchers
                // left by an earlier Start.
                Stop();

                // With subdirectories included, same-named files in sibling folders also raise
                // events, so OnChanged filters by full path.
                _watcher = new FileSystemWatcher(_watchedPath, _name)
                {
                    IncludeSubdirectories = true,
                    EnableRaisingEvents = true,
                };

                _watcher.Created += OnChanged;
                _watcher.Deleted += OnChanged;
                _watcher.Changed += OnChanged;
                _watcher.Renamed += OnRenamed;

                _parentWatcher = new FileSystemWatcher(_watchedPath)
                {
                    IncludeSubdirectories = true,
                    EnableRaisingEvents = true,
                };

                _parentWatcher.Renamed += OnRenamed;
            }
            catch (Exception ex)
            {
                // Errors are logged, not thrown, such as a watched directory that does not exist.
                // This can leave only some watchers created.
                ApplicationLog.WriteError(ex);
            }
        }
    }

    public void Stop()
    {
        lock (_lock)
        {
            if (_watcher != null)
            {
                _watcher.EnableRaisingEvents = false;

                _watcher.Dispose();
                _watcher.Created -= OnChanged;
                _watcher.Deleted -= OnChanged;
                _watcher.Renamed -= OnRenamed;
                _watcher.Changed -= OnChanged;
                _watcher = null;
            }

            if (_parentWatcher != null)
            {
                _parentWatcher.EnableRaisingEvents = false;

                _parentWatcher.Dispose();
                _parentWatcher.Renamed -= OnRenamed;
                _parentWatcher = null;
            }
        }
    }

    private void OnChanged(object sender, FileSystemEventArgs e)
    {
        lock (_lock)
        {
            // A null watcher means Stop has run, so events that arrive late are dropped.
            if (_watcher == null)
                return;

            if (string.Compare(e.FullPath, _path, StringComparison.OrdinalIgnoreCase) != 0)
                return;

            OnChanged();
        }
    }

    private void OnRenamed(object sender, RenamedEventArgs e)
    {
        // Raises Changed when the file's folder is renamed away, when a folder is renamed into its
        // place holding the file, or when the file itself is renamed away or into its place.
        var renamedPath = string.Compare(e.OldFullPath, _rootPath, StringComparison.OrdinalIgnoreCase) == 0 &&
                          File.Exists(Path.Combine(e.FullPath, _name));

        var isInParentPath = string.Compare(e.FullPath, _rootPath, StringComparison.OrdinalIgnoreCase) == 0 &&
                             File.Exists(Path.Combine(e.FullPath, _name));

        // A rename of the file itself reaches both watchers, so Changed may be raised twice.
        var wasInParentPath = string.Compare(e.OldFullPath, _path, StringComparison.OrdinalIgnoreCase) == 0;

        var isPath = string.Compare(e.FullPath, _path, StringComparison.OrdinalIgnoreCase) == 0;

        if (renamedPath || isInParentPath || wasInParentPath || isPath)
            OnChanged();
    }

    private void OnChanged()
    {
        Changed!.Invoke(this, EventArgs.Empty);
    }

    private FileSystemWatcher? _watcher;
    private FileSystemWatcher? _parentWatcher;
    private readonly string _name;
    private readonly string _rootPath;
    private readonly string _watchedPath;
}

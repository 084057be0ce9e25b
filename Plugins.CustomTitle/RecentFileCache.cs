using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle;

/// <summary>
/// Remembers the document last found for one window, so the rules and the jump list are not asked
/// again while that window stays in front.
/// </summary>
public class RecentFileCache
{
    private const int MaxJumpListFileRetries = 5;

    private ApplicationInfo cachedApplication;
    private DocumentInfo cachedDocument;
    private int jumpListFileRetries;

    /// <summary>The cached document when the window is the cached one; otherwise the cache is dropped.</summary>
    public DocumentInfo GetOrClearFromCache(ApplicationInfo application)
    {
        if (cachedApplication != null &&
            application.ProcessId == cachedApplication.ProcessId &&
            application.ProcessName == cachedApplication.ProcessName &&
            application.WindowTitle == cachedApplication.WindowTitle)
            return cachedDocument;

        cachedApplication = null;
        cachedDocument = null;
        jumpListFileRetries = 0;
        return null;
    }

    public void Cache(ApplicationInfo application, DocumentInfo documentInfo)
    {
        cachedApplication = application;
        cachedDocument = documentInfo;
    }

    /// <summary>Counts one more try when asked to; true once the tries for this window are used up.</summary>
    public bool CheckJumpListFileRetryExceeded(bool increment)
    {
        if (increment)
            jumpListFileRetries++;
        return jumpListFileRetries >= MaxJumpListFileRetries;
    }
}

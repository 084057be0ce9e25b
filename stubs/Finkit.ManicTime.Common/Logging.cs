// Stand-in for the host's logging: every entry goes to standard error.
using System;

namespace Finkit.ManicTime.Shared.Logging
{
    public static class ApplicationLog
    {
        public static void WriteError(Exception exception)
        {
            Console.Error.WriteLine($"error: {exception.GetBaseException().GetType().Name}: {exception.GetBaseException().Message}");
        }
    }
}

namespace Finkit.ManicTime.Common.Servers.Repositories
{
    /// <summary>The host's error reporter; the flag tells whether the user is shown the error.</summary>
    public class IPE
    {
        public void LogError(bool showToUser, Exception exception)
        {
            Shared.Logging.ApplicationLog.WriteError(exception);
        }
    }
}

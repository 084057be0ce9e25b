/*
 * Reports a process as Private when its latest cached browser message marks it private, and as
 * Available in every other case.
 */
using System;

using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.Socket
{
	public class SocketStatusProvider : IApplicationStatusProvider
	{
		public ApplicationStatus? GetApplicationStatus(ActiveProcess process, IntPtr windowHandle)
		{
			if (DocumentSocketServer.IsPrivate(process.ProcessName, process.ProcessId))
			{
				return ApplicationStatus.Private;
			}

			return ApplicationStatus.Available;
		}
	}
}

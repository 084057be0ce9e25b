/*
 * Holds a jump-list automatic destination together with a timestamp; both are set once by the
 * constructor and only read afterwards.
 */
using JumpList.Automatic;

namespace Plugins.CustomTitle;

public class AutomaticDestinationWithTimestamp
{
    public AutomaticDestinationWithTimestamp(
        AutomaticDestination automaticDestination,
        DateTime timestamp)
    {
        AutomaticDestination = automaticDestination;
        Timestamp = timestamp;
    }

    public AutomaticDestination AutomaticDestination { get; }

    public DateTime Timestamp { get; }
}

using System;
using System.Collections.Generic;

namespace ClientPlugins.Timelines.ExchangeCalendar;

/// <summary>
/// One event of the Graph calendar view, with the fields that the importer reads; the names are
/// Graph's own.
/// </summary>
public class Office365CalendarItem
{
    public string id { get; set; }
    public string subject { get; set; }
    public bool isAllDay { get; set; }
    public Office365DateTime start { get; set; }
    public Office365DateTime end { get; set; }
    public Office365Location location { get; set; }
    public List<string> categories { get; set; }
}

public class Office365DateTime
{
    public DateTime dateTime { get; set; }
    public string timeZone { get; set; }
}

public class Office365Location
{
    public string displayName { get; set; }
}

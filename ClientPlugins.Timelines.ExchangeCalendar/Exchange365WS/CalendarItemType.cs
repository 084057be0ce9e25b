using System;

namespace Exchange365WS;

/// <summary>An Exchange Web Services calendar item, with the fields that the importer reads.</summary>
public class CalendarItemType
{
    public ItemIdType ItemId { get; set; }
    public string Subject { get; set; }
    public DateTime Start { get; set; }
    public DateTime End { get; set; }
    public bool IsAllDayEvent { get; set; }
    public string Location { get; set; }
    public string[] Categories { get; set; }
}

public class ItemIdType
{
    public string Id { get; set; }
}

namespace ClientPlugins.Timelines.GoogleCalendar;

/// <summary>A calendar of the signed-in account as the wizard lists it; checked ones are shown.</summary>
public class GoogleCalendarListItem
{
    public string Id { get; set; }
    public string Title { get; set; }
    public int Color { get; set; }
    public bool IsChecked { get; set; }
}

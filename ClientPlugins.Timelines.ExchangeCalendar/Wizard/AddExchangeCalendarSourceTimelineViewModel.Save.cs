/*
 * Writes the wizard's settings and the signed-in credentials onto a timeline and gives it to
 * State, which adds a new timeline or updates the one being edited. The file also holds two small
 * constant classes for a name and a translation string.
 */
using System;
using System.Linq;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard;

public partial class AddExchangeCalendarSourceTimelineViewModel
{
    /// <summary>The shortest sync interval, in seconds.</summary>
    private const string UpdateMinimalTime = "30";

    /// <summary>
    /// True once connected: the new or edited timeline is then saved with this page's values and the
    /// signed-in credentials.
    /// </summary>
    private bool SaveTimeline()
    {
        // Nothing is saved before sign-in succeeds, and false tells the caller the page did not
        // save.
        if (!IsAuthSuccess)
            return false;

        // A null EditedTimeline means a new timeline made by the factory under Title; otherwise
        // the edited one is changed in place.
        var isNewTimeline = State.EditedTimeline is null;
        var timeline = isNewTimeline
            ? (ExchangeCalendarTimeline)_timelineFactory.Create(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, Title)
            : (ExchangeCalendarTimeline)State.EditedTimeline;
        timeline.SourceTypeName = ExchangeCalendarLoaderPluginConstants.SourceTypeName;
        timeline.SourceAddress = "";
        timeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current[StringKeys.DefaultTimelineTitle] : Title;
        // int.Parse throws on text that is not a whole number; "30" gives 30 seconds.
        timeline.UpdateInterval = TimeSpan.FromSeconds(int.Parse(UpdateInterval));
        timeline.Color = GetColor();
        timeline.AccessToken = _credentials.AccessToken;
        timeline.ValidUntilUtc = _credentials.ValidUntilUtc.FormatIso8601();
        // Each token cache byte is stored as one int; with no cache the value stays null.
        timeline.SerializedTokenCache = _credentials.SerializedTokenCache?.Select(b => (int)b).ToArray();
        timeline.SerializedTokenCacheFormat = _credentials.SerializedTokenCacheFormat;

        if (isNewTimeline)
            State.AddTimeline(timeline);
        else
            State.UpdateTimeline(timeline);
        return true;
    }
}

internal static class Constants
{
    public const string Name = "Exchange Calendar";
}

internal static class Translations_ExchangeCalendar
{
    public const string Calendar = "Calendar";
}

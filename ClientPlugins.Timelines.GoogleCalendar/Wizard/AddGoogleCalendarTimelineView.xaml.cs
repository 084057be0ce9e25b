/*
 * Code-behind for the wizard view that adds a calendar timeline; it only loads its markup.
 */
namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    using System.Windows.Controls;
    using Finkit.ManicTime.Client.Main.Views;

    public partial class AddGoogleCalendarTimelineView : ViewControl
    {
        public AddGoogleCalendarTimelineView()
        {
            // This builds the controls declared in the XAML and must run before any named element
            // is used.
            this.InitializeComponent();
        }
    }
}

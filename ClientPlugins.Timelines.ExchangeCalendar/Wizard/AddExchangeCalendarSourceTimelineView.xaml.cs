/*
 * Code-behind for a XAML view; its only behavior is loading the markup-defined layout through
 * InitializeComponent.
 */
using System.CodeDom.Compiler;
using System.Windows.Controls;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard;

public partial class AddExchangeCalendarSourceTimelineView
{
    public AddExchangeCalendarSourceTimelineView()
    {
        InitializeComponent();
    }
}

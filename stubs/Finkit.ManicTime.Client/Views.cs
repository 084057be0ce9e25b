// Stand-in for the host's WPF controls that the plug-ins' wizard views are built from (the host
// program is not part of this project). They exist so that the views compile; nothing runs them here.
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;

namespace Finkit.ManicTime.Client.Main.Views
{
    public class ViewControl : UserControl
    {
    }

    public class MainWindow : Window
    {
        public static readonly RoutedCommand NavigateHyperlinkCommand = new(nameof(NavigateHyperlinkCommand), typeof(MainWindow));
    }

    /// <summary>A labelled form field: its content is the input, helper controls stand beside it.</summary>
    [ContentProperty(nameof(Content))]
    public class GenericFormItem : ContentControl
    {
        public string Header { get; set; }
        public string HelpBody { get; set; }
        public List<UIElement> HelperControls { get; } = new();
    }

    public class StatusStackControl : Control
    {
        public static readonly DependencyProperty IsLoadingProperty =
            DependencyProperty.Register(nameof(IsLoading), typeof(object), typeof(StatusStackControl));

        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register(nameof(Text), typeof(string), typeof(StatusStackControl));

        public object IsLoading
        {
            get => GetValue(IsLoadingProperty);
            set => SetValue(IsLoadingProperty, value);
        }

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }
    }
}

namespace Finkit.ManicTime.Client.Main.Views.Timelines
{
    public class TimelineColorPicker : Control
    {
        public static readonly DependencyProperty SelectedColorProperty =
            DependencyProperty.Register(nameof(SelectedColor), typeof(int), typeof(TimelineColorPicker));

        public int SelectedColor
        {
            get => (int)GetValue(SelectedColorProperty);
            set => SetValue(SelectedColorProperty, value);
        }
    }
}

namespace Finkit.ManicTime.Client.Main.Controls.Watermark
{
    public class WatermarkTextBox : TextBox
    {
        public string Watermark { get; set; }
    }
}

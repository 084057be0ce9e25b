// Stand-in for the host's translations, wizard base and other view-side helpers that the plug-ins'
// add-timeline pages use (the host program is not part of this project). None is a WPF type.
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Timelines;

namespace Finkit.ManicTime.Common
{
    public interface ITranslator
    {
        string GetTranslation(string key);
    }

    /// <summary>Translations are not shipped with the stand-in: a key is its own text.</summary>
    public class Translator : ITranslator
    {
        public string GetTranslation(string key) => key;
    }

    public enum MessageButtons
    {
        Ok,
        Cancel
    }
}

namespace Finkit.ManicTime.Common.Localization
{
    public class Translation
    {
        public static Translation Current { get; } = new();

        public string this[string key] => new Translator().GetTranslation(key);
    }

    public static class StringKeys
    {
        public const string Untitled = "Untitled";
        public const string DefaultTimelineTitle = "New timeline";
    }
}

namespace Finkit.ManicTime.Common.Core
{
    public static class Clock
    {
        public static DateTime Now() => DateTime.Now;
    }

    public class DelegateCommand
    {
        private readonly Action _execute;

        public DelegateCommand(Action execute)
        {
            _execute = execute;
        }

        public bool CanExecute { get; set; } = true;

        public void Execute()
        {
            if (CanExecute)
                _execute();
        }
    }
}

namespace Finkit.ManicTime.Client.Views
{
    public static class WebTopics
    {
        public const string HelpAddExchangeTimeline = "help/add-exchange-timeline";
        public const string HelpAddGoogleTimeline = "help/add-google-timeline";
        public const string HelpAddOutlookTimeline = "help/add-outlook-timeline";
    }

    /// <summary>What an add/edit timeline wizard works on: the edited timeline, or the ones it adds.</summary>
    public class TimelineEditorWizardState
    {
        public Timeline EditedTimeline { get; set; }
        public System.Collections.Generic.List<Timeline> AddedTimelines { get; } = new();
        public System.Collections.Generic.List<Timeline> UpdatedTimelines { get; } = new();

        public void AddTimeline(Timeline timeline) => AddedTimelines.Add(timeline);

        public void UpdateTimeline(Timeline timeline) => UpdatedTimelines.Add(timeline);
    }

    /// <summary>One page of a wizard; the host shows it, sets its State and asks it to move on.</summary>
    public abstract class WizardModel<TState> : INotifyPropertyChanged where TState : new()
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public event Action<MessageButtons> CloseRequested;

        public string Name { get; set; }
        public string HelpTopic { get; set; }
        public TState State { get; set; } = new();
        public bool IsRefreshing { get; set; }
        public bool ShowCancelButton { get; set; }
        public object WindowHost { get; set; }

        public abstract bool IsLastPage { get; }

        public virtual void OnViewLoaded(bool isReloaded)
        {
        }

        public abstract Task<bool> CanMoveToNextPage();

        public abstract WizardModel<TState> GetNextPage();

        protected virtual void OnCancel()
        {
        }

        protected void OnCloseRequested(MessageButtons buttons) => CloseRequested?.Invoke(buttons);

        protected void OnPropertyChanged(string propertyName) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public static class ViewHelper
    {
        /// <summary>The host shows the error in a message box over the window; the stand-in logs it.</summary>
        public static void ShowError(object windowHost, Exception error)
        {
            if (error != null)
                Shared.Logging.ApplicationLog.WriteError(error);
        }
    }
}

namespace Finkit.ManicTime.Common.Helpers
{
    public static class TranslationHelper
    {
        public static readonly string TimelineName = Localization.Translation.Current["Timeline name"];
        public static readonly string Status = Localization.Translation.Current["Status"];
        public static readonly string AccessNotEstablished = Localization.Translation.Current["Access not established"];
    }

    public static class WebPageHelper
    {
        public static readonly Uri ExchangeProfileUrl = new("https://myaccount.microsoft.com/");
    }
}

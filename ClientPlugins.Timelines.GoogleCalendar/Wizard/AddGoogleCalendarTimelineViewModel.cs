/*
 * Drives a single wizard page that creates a new Google Calendar timeline or edits an existing
 * one. For a new timeline, the user runs AuthorizeCommand to get credentials from
 * GoogleCalendarService under a freshly generated key, and the page then loads that account's
 * calendars for the user to check. For an existing timeline, the calendars are loaded on view load
 * using the timeline's stored key, with its saved selection pre-checked. CanMoveToNextPage saves
 * the checked calendars on the UI dispatcher and either adds the timeline to the wizard state or
 * updates it there.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using Application = System.Windows.Application;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard {

	public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState> {

		private readonly ITimelineFactory timelineFactory;
		private readonly GoogleCalendarService googleCalendarService;
		private DelegateCommand authorizeCommand;
		private string title;
		private bool connectionStatusVisible;
		private Exception error;
		private GoogleCalendarListItem[] calendarList;
		private bool calendarListVisible;
		/// <summary>
		/// Set by GetCredentials and cleared when authorization fails; SaveTimeline will not create
		/// a new timeline while it is null.
		/// </summary>
		private UserCredential credential;
		/// <summary>
		/// Exists only while an authorization is in progress, which is how OnCancel tells whether
		/// there is anything to cancel.
		/// </summary>
		private CancellationTokenSource cancellationTokenSource;

		public DelegateCommand AuthorizeCommand {
			get => authorizeCommand;
			private set => authorizeCommand = value;
		}

		public string Title {
			get => title;
			set {
				if( title == value ) {
					return;
				}
				title = value;
				OnPropertyChanged( ResourceStrings.GetString( 27897 ) );
			}
		}

		public bool ConnectionStatusVisible {
			get => connectionStatusVisible;
			set {
				if( connectionStatusVisible == value ) {
					return;
				}
				connectionStatusVisible = value;
				OnPropertyChanged( ResourceStrings.GetString( 27891 ) );
				OnPropertyChanged( ResourceStrings.GetString( 27780 ) );
			}
		}

		public Exception Error {
			get => error;
			set {
				if( error == value ) {
					return;
				}
				error = value;
				OnPropertyChanged( ResourceStrings.GetString( 27948 ) );
				// Each changed value is raised for binding and then passed to
				// ViewHelper.ShowError, so assigning an exception both records it and reports it
				// to the window host.
				ViewHelper.ShowError( WindowHost, error );
			}
		}

		public GoogleCalendarListItem[] CalendarList {
			get => calendarList;
			set {
				if( calendarList == value ) {
					return;
				}
				calendarList = value;
				OnPropertyChanged( ResourceStrings.GetString( 28138 ) );
			}
		}

		public bool CalendarListVisible {
			get => calendarListVisible;
			set {
				if( calendarListVisible == value ) {
					return;
				}
				calendarListVisible = value;
				OnPropertyChanged( ResourceStrings.GetString( 28135 ) );
			}
		}

		/// <summary>
		/// An edited timeline or an obtained credential is required, and then there must be no
		/// error; a new timeline with no credential gives false whatever Error holds.
		/// </summary>
		public bool ConnectionSuccessful {
			get {
				return State.EditedTimeline != null || credential != null
					? Error == null
					: false;
			}
		}

		/// <summary>
		/// One GUID per view model instance, used both to authorize and to list calendars for a new
		/// timeline, and then stored as the new timeline's TimelineKey.
		/// </summary>
		private readonly string timelineKey = Guid.NewGuid().ToString();

		public AddGoogleCalendarTimelineViewModel( ITimelineFactory timelineFactory,
			GoogleCalendarService googleCalendarService ) {
			this.timelineFactory = timelineFactory;
			this.googleCalendarService = googleCalendarService;

			Name = Translation.Current[ResourceStrings.GetString( 28043 )];
			Title = Translation.Current[ResourceStrings.GetString( 28043 )];
			HelpTopic = WebTopics.HelpAddGoogleTimeline;
			AuthorizeCommand = new DelegateCommand( OnAuthorize );
		}

		public override async void OnViewLoaded( bool isReloaded ) {
			base.OnViewLoaded( isReloaded );

			bool isNewTimeline = State.EditedTimeline == null;
			if( !isNewTimeline ) {
				Title = string.IsNullOrEmpty( State.EditedTimeline.DisplayName )
					? Translation.Current[ResourceStrings.GetString( 27834 )]
					: State.EditedTimeline.DisplayName;

				try {
					await ShowCalendarList();
				}
				catch( Exception exception ) {
					Error = exception;
				}
			}

			// Authorization is offered only for new timelines; existing ones reuse the key they
			// already store.
			AuthorizeCommand.CanExecute = isNewTimeline;
		}

		private async void OnAuthorize() {
			try {
				IsRefreshing = true;
				cancellationTokenSource = new CancellationTokenSource();
				ShowCancelButton = true;
				await GetCredentials( cancellationTokenSource.Token );
			}
			catch( OperationCanceledException ) {
			}
			catch( Exception exception ) {
				credential = null;
				Error = exception;
			}
			finally {
				ShowCancelButton = false;
				IsRefreshing = false;
				cancellationTokenSource = null;
			}

			// The calendar list is loaded after authorization whatever its outcome, including
			// cancellation; a failure here is reported through Error.
			try {
				await ShowCalendarList();
			}
			catch( Exception exception ) {
				Error = exception;
			}

			// Raised only after credential and Error have settled, so bindings reread state that
			// depends on both before the connection status is shown.
			OnPropertyChanged( ResourceStrings.GetString( 27999 ) );
			ConnectionStatusVisible = true;
		}

		private async Task ShowCalendarList() {
			GoogleCalendarListItem[] groups;
			var googleCalendarTimeline = (GoogleCalendarTimeline)State.EditedTimeline;
			if( googleCalendarTimeline == null ) {
				groups = await googleCalendarService.GetCalendarList( timelineKey );
				CalendarList = groups;
			}
			else {
				groups = await googleCalendarService.GetCalendarList( googleCalendarTimeline.TimelineKey );
				CalendarList = groups;

				// Calendars whose Id appears in the saved selection are pre-checked; a null
				// selection leaves everything unchecked.
				if( googleCalendarTimeline.CalendarsToShow != null ) {
					CalendarList.Each( x => {
						if( googleCalendarTimeline.CalendarsToShow.Contains( x.Id ) ) {
							x.IsChecked = true;
						}
					} );
				}
			}

			CalendarListVisible = true;
		}

		public override async Task<bool> CanMoveToNextPage() {
			// SaveTimeline assigns bound properties, so a background task marshals it onto the
			// dispatcher; its result decides whether the wizard may finish.
			return await Task.Factory.StartNew( SaveTimelineOnDispatcher );
		}

		private async Task<bool> GetCredentials( CancellationToken cancellationToken ) {
			credential = await googleCalendarService.GetCredentialsAsync( timelineKey, cancellationToken );
			return credential != null;
		}

		private bool SaveTimeline() {
			// Hidden at the start of each save and shown again only when the calendar check below
			// fails.
			ConnectionStatusVisible = false;

			GoogleCalendarTimeline googleCalendarTimeline;
			if( State.EditedTimeline == null ) {
				// A new timeline without credentials fails quietly, with no Error set.
				if( credential == null ) {
					return false;
				}

				googleCalendarTimeline = (GoogleCalendarTimeline)timelineFactory.Create(
					ResourceStrings.GetString( 28076 ), ResourceStrings.GetString( 28085 ) );
				googleCalendarTimeline.SourceAddress = "";
				googleCalendarTimeline.TimelineKey = timelineKey;
				googleCalendarTimeline.SourceTypeName = ResourceStrings.GetString( 28076 );
			}
			else {
				googleCalendarTimeline = (GoogleCalendarTimeline)State.EditedTimeline;
			}

			googleCalendarTimeline.DisplayName = string.IsNullOrEmpty( Title )
				? Translation.Current[ResourceStrings.GetString( 27229 )]
				: Title;

			googleCalendarTimeline.UpdateInterval = TimeSpan.FromMinutes( BinaryData.GetDouble( 0 ) );

			// A null CalendarList counts as empty, so saving before any calendars are loaded fails
			// the same way as saving with none checked.
			var checkedCalendars
				= ( CalendarList ?? new GoogleCalendarListItem[0] ).Where( x => x.IsChecked ).ToArray();
			if( !checkedCalendars.Any() ) {
				Error = new ArgumentException( ResourceStrings.GetString( 27254 ) );
				ConnectionStatusVisible = true;
				return false;
			}
			googleCalendarTimeline.CalendarsToShow = checkedCalendars.Select( x => x.Id ).ToArray();

			// Checking EditedTimeline again picks between adding the newly created timeline and
			// updating the edited one.
			if( State.EditedTimeline == null ) {
				State.AddTimeline( googleCalendarTimeline );
			}
			else {
				State.UpdateTimeline( googleCalendarTimeline );
			}

			return true;
		}

		private bool SaveTimelineOnDispatcher() {
			return Application.Current.Dispatcher.Invoke( () => SaveTimeline() );
		}

		public override WizardModel<TimelineEditorWizardState> GetNextPage() {
			// The wizard has just this one page, so there is no next page and IsLastPage is true.
			return null;
		}

		public override bool IsLastPage => true;

		protected override void OnCancel() {
			// Cancelling the token lets an in-progress GetCredentialsAsync stop; OnAuthorize
			// swallows the resulting OperationCanceledException. When no authorization is running,
			// cancel does nothing here.
			if( cancellationTokenSource != null ) {
				cancellationTokenSource.Cancel();
				OnCloseRequested( MessageButtons.Cancel );
			}
		}
	}
}

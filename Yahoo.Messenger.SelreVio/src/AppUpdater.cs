/*
 * Polls a network-deployed (ClickOnce) application for newer versions on a dispatcher timer and
 * exposes the result as bindable dependency properties. Start begins the timer, and each tick runs
 * an asynchronous check unless a check, a pending update or an update is already under way. The
 * check's completion sets IsUpdateAvailable and IsUpdateRequired. DownloadUpdate then starts the
 * asynchronous update. When the update finishes, UpdateCompleted is raised and the flags are
 * cleared so polling can resume. The event handlers are attached at the start of each operation
 * and detached when it completes.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using System.ComponentModel;
using System.Deployment.Application;

namespace Yahoo.Messenger.SelreVio
{
	public class AppUpdater : DependencyObject, INotifyPropertyChanged
	{

		protected const int ONE_MINUTE_IN_MS = 60000;

		#region Implementation of INotifyPropertyChanged
		public event PropertyChangedEventHandler PropertyChanged;
		protected void OnPropertyChanged(string propName)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propName));
			}
		}
		#endregion

		#region Dependency properties

		/// <summary>
		/// All four state flags default to false. Because they are dependency properties, UI bound
		/// to them refreshes on every SetValue without using PropertyChanged, which only
		/// CheckUpdateInterval raises.
		/// </summary>
		public static readonly DependencyProperty IsCheckingForUpdatesProperty = DependencyProperty.Register("IsCheckingForUpdates", typeof(bool), typeof(AppUpdater), new UIPropertyMetadata(false));
		public static readonly DependencyProperty IsUpdateAvailableProperty = DependencyProperty.Register("IsUpdateAvailable", typeof(bool), typeof(AppUpdater), new UIPropertyMetadata(false));
		public static readonly DependencyProperty IsUpdateRequiredProperty = DependencyProperty.Register("IsUpdateRequired", typeof(bool), typeof(AppUpdater), new UIPropertyMetadata(false));
		public static readonly DependencyProperty IsUpdatingProperty = DependencyProperty.Register("IsUpdating", typeof(bool), typeof(AppUpdater), new UIPropertyMetadata(false));

		#endregion

		#region Member Vars
		/// <summary>
		/// Read only by Start: when false, Start does nothing outside a network deployment instead
		/// of throwing.
		/// </summary>
		protected bool m_throwIfNotNetworkDeployed = false;
		#endregion

		#region Public Methods
		public AppUpdater()
			: base()
		{
			// The default interval is 60000 ms, one tick per minute. The timer is left stopped, so
			// no check runs until Start is called.
			CheckUpdateTimer.Interval = TimeSpan.FromMilliseconds(ONE_MINUTE_IN_MS);
			CheckUpdateTimer.Tick += new EventHandler(OnCheckUpdateTimerTick);
			CheckUpdateTimer.Stop();
		}

		public void Start()
		{
			// The timer runs only under a network deployment, so CurrentDeployment is non-null on
			// every tick.
			if (ApplicationDeployment.IsNetworkDeployed)
			{
				CheckUpdateTimer.Start();
			}
			else if (m_throwIfNotNetworkDeployed)
			{
				throw new InvalidDeploymentException();
			}
		}

		public void Stop()
		{
			CheckUpdateTimer.Stop();
		}

		public void DownloadUpdate()
		{
			// Does nothing unless a check has found an update. PerformUpdate checks this again and
			// also ignores the call while an update is already running.
			if (IsUpdateAvailable)
			{
				PerformUpdate();
			}
		}
		#endregion

		#region Public Properties
		public bool IsCheckingForUpdates
		{
			get
			{
				return (bool)GetValue(IsCheckingForUpdatesProperty);
			}
			set
			{
				SetValue(IsCheckingForUpdatesProperty, value);
			}
		}

		public bool IsUpdateAvailable
		{
			get
			{
				return (bool)GetValue(IsUpdateAvailableProperty);
			}
			set
			{
				SetValue(IsUpdateAvailableProperty, value);
			}
		}

		public bool IsUpdateRequired
		{
			get
			{
				return (bool)GetValue(IsUpdateRequiredProperty);
			}
			set
			{
				SetValue(IsUpdateRequiredProperty, value);
			}
		}

		public bool IsUpdating
		{
			get
			{
				return (bool)GetValue(IsUpdatingProperty);
			}
			set
			{
				SetValue(IsUpdatingProperty, value);
			}
		}

		public bool IsFirstRun
		{
			get
			{
				// Returns false rather than throwing when the application was not
				// network-deployed.
				return (null != CurrentDeployment && CurrentDeployment.IsFirstRun);
			}
		}

		public TimeSpan CheckUpdateInterval
		{
			get
			{
				return CheckUpdateTimer.Interval;
			}
			set
			{
				// The new interval replaces the one-minute default, and listeners are notified
				// through PropertyChanged.
				CheckUpdateTimer.Interval = value;
				OnPropertyChanged("CheckUpdateInterval");
			}
		}

		protected ApplicationDeployment CurrentDeployment
		{
			get
			{
				// Returns null outside a network deployment. Callers that dereference it depend on
				// the timer only having started when IsNetworkDeployed was true.
				if (!ApplicationDeployment.IsNetworkDeployed)
				{
					return null;
				}
				return ApplicationDeployment.CurrentDeployment;
			}
		}

		/// <summary>
		/// The timer is created with Render priority and ticks on the dispatcher of the thread that
		/// constructed this object, so the handlers can set the dependency properties directly.
		/// </summary>
		protected DispatcherTimer _updateTimer = new DispatcherTimer(DispatcherPriority.Render);
		protected DispatcherTimer CheckUpdateTimer
		{
			get
			{
				return _updateTimer;
			}
		}

		public Version CurrentVersion
		{
			get
			{
				// Reached here only from OnCheckForUpdateCompleted, which runs after a
				// timer-driven check under a network deployment.
				return CurrentDeployment.CurrentVersion;
			}
		}

		[System.ComponentModel.DefaultValueAttribute(false)]
		public bool ThrowIfNotNetworkDeployed
		{
			get
			{
				return m_throwIfNotNetworkDeployed;
			}
			set
			{
				m_throwIfNotNetworkDeployed = value;
			}
		}

		public event UpdateCompletedEventHandler UpdateCompleted;
		#endregion

		#region Event Handlers
		private void OnCheckUpdateTimerTick(object sender, EventArgs e)
		{
			DoUpdateCheck();
		}
		#endregion

		#region Helper functions
		private void DoUpdateCheck()
		{
			// Skips the tick while a check is running, an update is pending or an update is in
			// progress. Once IsUpdateAvailable is true, polling effectively pauses until the
			// update completes.
			if (!IsCheckingForUpdates && !IsUpdateAvailable && !IsUpdating)
			{
				IsCheckingForUpdates = true;
				// The handlers are attached per check and removed in OnCheckForUpdateCompleted, so
				// each completion is handled exactly once.
				CurrentDeployment.CheckForUpdateCompleted += new CheckForUpdateCompletedEventHandler(OnCheckForUpdateCompleted);
				CurrentDeployment.CheckForUpdateProgressChanged += new DeploymentProgressChangedEventHandler(OnCheckForUpdateProgressChanged);
				CurrentDeployment.CheckForUpdateAsync();
			}
		}

		private void OnCheckForUpdateCompleted(object sender, CheckForUpdateCompletedEventArgs e)
		{
			// Removal with a new delegate works because delegates to the same method and target
			// compare equal.
			CurrentDeployment.CheckForUpdateCompleted -= new CheckForUpdateCompletedEventHandler(OnCheckForUpdateCompleted);
			CurrentDeployment.CheckForUpdateProgressChanged -= new DeploymentProgressChangedEventHandler(OnCheckForUpdateProgressChanged);

			// An error, a cancellation or an update already started leaves both flags unchanged. A
			// check cancelled by PerformUpdate is discarded here.
			if (!IsUpdating && e.Error == null && !e.Cancelled)
			{
				if (e.IsUpdateRequired || CurrentVersion.CompareTo(e.MinimumRequiredVersion) < 0)
				{
					// Update required
					IsUpdateAvailable = true;
					IsUpdateRequired = true;
				}
				else if (CurrentVersion.CompareTo(e.AvailableVersion) < 0)
				{
					// Update available.
					IsUpdateAvailable = true;
					IsUpdateRequired = false;
				}
			}
			// Cleared in every case, so the next tick can check again unless an update was
			// flagged.
			IsCheckingForUpdates = false;
		}

		private void OnCheckForUpdateProgressChanged(object sender, DeploymentProgressChangedEventArgs e)
		{
		}

		private void PerformUpdate()
		{
			if (IsUpdateAvailable && !IsUpdating)
			{
				if (IsCheckingForUpdates)
				{
					// An in-flight check is cancelled before the update begins, and its flag is
					// cleared.
					CurrentDeployment.CheckForUpdateAsyncCancel();
					IsCheckingForUpdates = false;
				}
				IsUpdating = true;
				// Uses the same pattern as the check: attached per update and detached in
				// OnDeploymentUpdateCompleted.
				CurrentDeployment.UpdateCompleted += new AsyncCompletedEventHandler(OnDeploymentUpdateCompleted);
				CurrentDeployment.UpdateProgressChanged += new DeploymentProgressChangedEventHandler(OnDeploymentUpdateProgressChanged);
				CurrentDeployment.UpdateAsync();
			}
		}

		private void OnDeploymentUpdateProgressChanged(object sender, DeploymentProgressChangedEventArgs e)
		{
		}

		private void OnDeploymentUpdateCompleted(object sender, AsyncCompletedEventArgs e)
		{
			CurrentDeployment.UpdateCompleted -= new AsyncCompletedEventHandler(OnDeploymentUpdateCompleted);
			CurrentDeployment.UpdateProgressChanged -= new DeploymentProgressChangedEventHandler(OnDeploymentUpdateProgressChanged);

			if (UpdateCompleted != null)
			{
				// Raised before the flags are reset, so subscribers still see IsUpdating as true.
				// UpdatedVersion is read from the deployment, and the error and cancellation are
				// passed through unchanged.
				UpdateCompleted(this, new UpdateCompletedEventArgs(CurrentDeployment.UpdatedVersion, e.Error, e.Cancelled));
			}

			// The flags are cleared even after an error or a cancellation, which lets the timer
			// resume checking.
			IsUpdateAvailable = false;
			IsUpdateRequired = false;
			IsUpdating = false;
		}
		#endregion
	}

	/// <summary>
	/// Immutable result passed to UpdateCompleted: the deployment's updated version, any error and
	/// whether the update was cancelled.
	/// </summary>
	public class UpdateCompletedEventArgs : EventArgs
	{
		private Version m_updatedVersion;
		private Exception m_error;
		private bool m_cancelled;

		public UpdateCompletedEventArgs(Version v, Exception ex, bool cancelled)
		{
			m_updatedVersion = v;
			m_error = ex;
			m_cancelled = cancelled;
		}
		public Version UpdatedVersion
		{
			get
			{
				return m_updatedVersion;
			}
		}
		public Exception Error
		{
			get
			{
				return m_error;
			}
		}
		public bool Cancelled
		{
			get
			{
				return m_cancelled;
			}
		}
	}
}

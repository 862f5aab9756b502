/*
 * Runs the preferences pop-up. The panel list shows only groups marked for display, and
 * user-scoped groups only when a user is signed in; every close saves all preferences. The first
 * connection preference change after each opening shows a warning bubble, which a four-second
 * timer or the close removes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Yahoo.Messenger.SelreVio;
using System.Windows.Data;
using Yahoo.Messenger.SelreVio.Preferences;
using System.ComponentModel;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Yahoo.SharedWPF;

namespace Yahoo.Messenger.Skins
{
    public partial class PreferencesPopup : PopupControl
    {
        /// <summary>
        /// Reset in OnOpened, so at most one warning bubble appears per opening, and none while closed.
        /// </summary>
        private bool bFirstConnPrefPropChange = true;
        private DispatcherTimer _warnTimer = null;
        private ToolTip bubbleWarn = null;

        public PreferencesPopup()
        {
            InitializeComponent();
            // Subscribed on the shared instance in the constructor, so changes arrive whether or
            // not the pop-up is open.
            ConnectionPrefs.Instance.PropertyChanged += ConnectionPrefs_PropertyChanged;
        }

        protected override void OnInitialized(EventArgs e)
        {
            var connectionsPrefs = ConnectionPrefs.Instance;
            var appearancePrefs = Preferences.AppearancePrefs.Instance;
            var ignoreListPrefs = IgnoreListPrefs.Instance;
            var diagnosticsPrefs = DiagnosticsPrefs.Instance;
            var generalPrefs = Preferences.GeneralPrefs.Instance;
            var soundPrefs = SoundPrefs.Instance;

            base.OnInitialized(e);
            this.closeButton.Click += new RoutedEventHandler(closeButton_Click);
        }

        private void closeButton_Click(object sender, RoutedEventArgs e)
        {
            this.IsOpen = false;
        }

        protected override void OnOpened(EventArgs e)
        {
            base.OnOpened(e);
            CollectionViewSource cvs = base.FindResource("cvs") as CollectionViewSource;
            if (cvs != null)
            {
                // Removing before adding leaves exactly one ShowPanel subscription, even though
                // the XAML attaches it and this runs on every opening.
                cvs.Filter -= ShowPanel;
                cvs.Filter += ShowPanel;
            }

            // Selects the first panel on first opening; a previous selection is kept when the
            // pop-up reopens.
            if (listPanels.SelectedItems.Count == 0)
            {
                listPanels.SelectedIndex = 0;
            }
            bFirstConnPrefPropChange = true;
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            PreferencesController.SaveAllPreferences();
            KillWarnTimer();
        }

        /// <summary>
        /// The ignore list's "Stop ignoring": the row's user leaves the ignore list, and
        /// IgnoreListPrefs.IgnoreList is announced again without it.
        /// </summary>
        private void StopIgnoring_Click(object sender, RoutedEventArgs e)
        {
            SessionManager.Current.removeFromIgnoreList(((FrameworkElement)sender).DataContext as YMAOManaged.YahooUser);
        }

        public void ShowPanel(object sender, FilterEventArgs e)
        {
            PreferenceGroupBase group = e.Item as PreferenceGroupBase;
            if (group != null)
            {
                // With no current user (null or empty), a user-scoped group is hidden even when it
                // is marked for display.
                if (PreferencesController.CurrentUser != null && PreferencesController.CurrentUser.Length > 0)
                {
                    e.Accepted = group.ShowInPreferencesWindow;
                }
                else
                    e.Accepted = group.ShowInPreferencesWindow && !group.IsDiabloUserScoped;
            }
        }

        void ConnectionPrefs_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Console.WriteLine("Connection Preference Property Changed in PreferencesPopup: {0}", e.PropertyName);
            if (bFirstConnPrefPropChange && IsOpen)
            {
                bFirstConnPrefPropChange = false;

                // The bubble is placed against the sender when it is a ContentControl; otherwise
                // against the panel area.
                ContentControl parent = sender as ContentControl ?? panelScrollViewer;

                bubbleWarn = new ToolTip();
                bubbleWarn.Content = SkinManager.loadStringFromSkinResourceDictionary("ReSignInWarning", "");
                bubbleWarn.Visibility = Visibility.Visible;
                bubbleWarn.PlacementTarget = parent;
                bubbleWarn.IsOpen = true;

                // KillWarnTimer discards the timer, so each warning gets a fresh four-second
                // countdown.
                if (_warnTimer == null)
                {
                    _warnTimer = new DispatcherTimer();
                    _warnTimer.Interval = TimeSpan.FromSeconds(4);
                    _warnTimer.Tick += (timer, tickArgs) => { KillWarnTimer(); };
                }
                _warnTimer.Start();
            }
        }

        /// <summary>
        /// Called from the tick and from OnClosed; it does nothing when no timer exists.
        /// </summary>
        private void KillWarnTimer()
        {
            if (_warnTimer != null)
            {
                _warnTimer.Stop();
                _warnTimer = null;
                bubbleWarn.IsOpen = false;
                bubbleWarn = null;
            }
        }
    }
}

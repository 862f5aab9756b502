/*
 * Code-behind for the sign-in panel: the user-id combo, password box and checkbox live inside a
 * ControlTemplate, so each one's Loaded handler stores it in a field and its Unloaded handler
 * clears that field again. The constructor subscribes to session events and command bindings, and
 * unloading removes the session subscriptions. Every sign-in goes through _DoSignIn, whether it
 * comes from the Return key, the AttemptLogin command or a successful ping. The pinger is shared
 * state: it starts only after a forced network-failure logout, and changing the user or the
 * password box stops it.
 */
using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Diagnostics;

using YMAOManaged;

using Yahoo.Messenger.SelreVio;
using Yahoo.Messenger.SelreVio.Preferences;
using Yahoo.Messenger.YmAppServices;
using Yahoo.Shared;

namespace Yahoo.Messenger.Skins
{
    public partial class LoginWindow : BaseUserControl
    {
        /// <summary>
        /// AttemptLogin is enabled only when AttemptLogin_CanExecute finds both a non-empty
        /// password and non-empty user-id text.
        /// </summary>
        public static RoutedCommand AttemptLogin = new RoutedCommand("AttemptLogin", typeof(LoginWindow));
        public static RoutedCommand CancelLoginAttempt = new RoutedCommand("CancelLoginAttempt", typeof(LoginWindow));

        /// <summary>
        /// Placeholder put in the password box when a stored token exists for the remembered user;
        /// when the box holds exactly this text, _DoSignIn passes null instead of it.
        /// </summary>
        const string PASSWORD_HIDE_STRING = "********";

        /// <summary>
        /// Raised after a failed sign-in has re-measured and resized this control, so listeners can
        /// pick up the new height.
        /// </summary>
        public event EventHandler<EventArgs> ForceSizeChanged;

        string _username;
        PasswordBox _passwordBox;
        TextBlock _infoMessageTextBlock;
        ComboBox _cbUserId;
        /// <summary>
        /// Non-null only while reconnect pings are running; _StopPinger resets it to null.
        /// </summary>
        Pinger _pinger;
        /// <summary>
        /// Start time of the current ping run, used by _pinger_PingFailed for its 30-second limit.
        /// </summary>
        DateTime _pingerStarted;

        string _infoMessage = String.Empty;

        public LoginWindow()
        {
            Loaded += new RoutedEventHandler(LoginWindow_Loaded);
            InitializeComponent();
            ConnectionPrefs.Instance.UpdateConfig();

            SessionManager.Current.PreviewLoggedOn += new EventHandler<LoginEventArgs>(OnUserLoggedOn);
            SessionManager.Current.PreviewLoggedOut += new EventHandler<LoginEventArgs>(OnUserLoggedOut);
            SessionManager.Current.ForcefullyLoggedOut += new EventHandler<LoginEventArgs>(OnUserForcefullyLoggedOut);
            SessionManager.Current.LoginFailed += new EventHandler<LoginFailedArgs>(Current_LoginFailed);

            CommandBindings.Add(new CommandBinding(BaseWindowCommands.ShowMenu, AppCommands_ShowMenu_Execute));
            CommandBindings.Add(new CommandBinding(YmAppCommands.Shutdown, AppCommands_Shutdown_Execute));
            CommandBindings.Add(new CommandBinding(AttemptLogin, AttemptLogin_Execute, AttemptLogin_CanExecute));
            CommandBindings.Add(new CommandBinding(CancelLoginAttempt, CancelLoginAttempt_Execute));
        }

        protected void LoginWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Attached on every load; the Unloaded handler also removes the Loaded handler, so
            // after one unload this control no longer reacts to Loaded.
            Unloaded += new RoutedEventHandler(LoginWindow_Unloaded);
            base.RootWindow.CausesAppShutdown = true;
        }

        private void LoginWindow_Unloaded(object sender, RoutedEventArgs e)
        {
            Loaded -= new RoutedEventHandler(LoginWindow_Loaded);
            Unloaded -= new RoutedEventHandler(LoginWindow_Unloaded);
            SessionManager.Current.PreviewLoggedOn -= new EventHandler<LoginEventArgs>(OnUserLoggedOn);
            SessionManager.Current.PreviewLoggedOut -= new EventHandler<LoginEventArgs>(OnUserLoggedOut);
            SessionManager.Current.ForcefullyLoggedOut -= new EventHandler<LoginEventArgs>(OnUserForcefullyLoggedOut);
            SessionManager.Current.LoginFailed -= new EventHandler<LoginFailedArgs>(Current_LoginFailed);
        }

        #region UI-bound properties

        public string UserId
        {
            get
            { return _username; }
            set
            {
                // A pending reconnect would sign in the old account, so it is stopped before the
                // name changes.
                _StopPinger();
                _username = value;
                if (PasswordBox != null)
                {
                    // Clearing the password stops a password typed for the previous user id from
                    // being sent with the new one.
                    PasswordBox.Password = String.Empty;
                }
                this.RaisePropertyChanged("UserId");
            }
        }

        public PasswordBox PasswordBox
        {
            get
            { return _passwordBox; }
            set
            {
                // The guard keeps a repeated Loaded for the same box from reloading the
                // credentials and re-adding the Unloaded handler.
                if (_passwordBox != value)
                {
                    _StopPinger();
                    if (_passwordBox != null)
                    {
                        _passwordBox.Unloaded -= new RoutedEventHandler(PasswordBox_Unloaded);
                    }
                    _passwordBox = value;
                    if (_passwordBox != null)
                    {
                        // Runs only for a non-null box, because UpdatePasswordInformation writes
                        // to PasswordBox.Password.
                        UpdatePasswordInformation();
                        _passwordBox.Unloaded += new RoutedEventHandler(PasswordBox_Unloaded);
                    }
                    this.RaisePropertyChanged("PasswordBox");
                }
            }
        }

        private void UpdatePasswordInformation() {
            // Remembered credentials are restored only when a last user id exists and
            // remember-password is on; in every other case the user id is reset to empty.
            if (GeneralApplicationPrefs.Instance.LastUserId != null && GeneralApplicationPrefs.Instance.LastUserId.Length > 0 && GeneralApplicationPrefs.Instance.RememberMyPassword) {
                // Going through the UserId setter also empties the password box before the token
                // check below.
                UserId = GeneralApplicationPrefs.Instance.LastUserId;
                string tokenPassword = SessionManager.Current.getTokenCredentials(UserId);
                if (tokenPassword != null) {
                    // With a token, the box shows the placeholder rather than a real password, and
                    // sign-in then sends null for it.
                    PasswordBox.Password = PASSWORD_HIDE_STRING;
                } else if (PasswordBox.Password == PASSWORD_HIDE_STRING) {
                    PasswordBox.Password = String.Empty;
                }
            } else
                UserId = String.Empty;
        }

        private void PasswordBox_Loaded(object sender, RoutedEventArgs e)
        {
            this.PasswordBox = sender as PasswordBox;
        }

        private void PasswordBox_Unloaded(object sender, RoutedEventArgs e)
        {
            this.PasswordBox = null;
        }

        public string InfoMessage
        {
            get
            { return _infoMessage; }
            set
            {
                _infoMessage = value;
                RaisePropertyChanged("InfoMessage");
            }
        }

        protected void InfoMessageTextBlockLoaded(Object sender, EventArgs args)
        {
            InfoMessageTextBlock = sender as TextBlock;
        }

        TextBlock InfoMessageTextBlock
        {
            get { return _infoMessageTextBlock; }
            set { _infoMessageTextBlock = value; }
        }

        /// <summary>
        /// Kept so AttemptLogin_CanExecute can read the typed user id and FocusUserId can focus the
        /// box.
        /// </summary>
        public ComboBox UserIdCombo
        {
            get
            { return _cbUserId; }
            protected set
            {
                if (_cbUserId != value)
                {
                    if (_cbUserId != null)
                    {
                        _cbUserId.Unloaded -= new RoutedEventHandler(UserIdCombo_Unloaded);
                    }
                    _cbUserId = value;
                    if (_cbUserId != null)
                    {
                        // Focusing when the combo loads puts the caret in the user-id field first.
                        _cbUserId.Focus();
                        _cbUserId.Unloaded += new RoutedEventHandler(UserIdCombo_Unloaded);
                    }
                }
            }
        }

        private void UserIdCombo_Loaded(object sender, EventArgs e)
        {
            this.UserIdCombo = sender as ComboBox;
        }

        private void UserIdCombo_Unloaded(object sender, RoutedEventArgs e)
        {
            this.UserIdCombo = null;
        }

        #endregion

        #region Public Methods

        public void FocusUserId()
        {
            if (UserIdCombo != null)
            {
                UserIdCombo.Focus();
            }
        }

        #endregion Public Methods

        #region Back-end helpers

        private void _DoSignIn()
        {
            // Stopping the pinger first keeps a ping success from starting a second sign-in
            // alongside this one.
            _StopPinger();
            InfoMessage = String.Empty;
            // The password is null when the box is missing or shows the placeholder; the third
            // argument is true unless sign-in-invisibly is set.
            YCPError result = SessionManager.Current.AttemptLogin(UserId,
                (PasswordBox != null && PasswordBox.Password != PASSWORD_HIDE_STRING) ? PasswordBox.Password : null,
                                                         (GeneralApplicationPrefs.Instance.SigninInvisibly == false),
                                                         GeneralApplicationPrefs.Instance.RememberMyPassword);
            if (!result.Succeeded())
            {
                // The error string is tried as a resource key for a translated message, then the
                // generic YMAO.LoginFailed text; if neither is found, InfoMessage stays empty.
                string text = TryFindResource(result.errorString) as string;

                if (text == null)
                {
                    text = TryFindResource("YMAO.LoginFailed") as string;
                }

                if (text != null)
                {
                    this.InfoMessage = String.Format("{0}", text);
                }
				// forcing measure and calculation for the parent panels height
                this.Measure(new System.Windows.Size(ApplicationWindow.s_LoginWindowWidth, 2000d));
				this.Height = this.DesiredSize.Height;                    

                if (this.ForceSizeChanged != null)
                {
                    this.ForceSizeChanged(this, new EventArgs());
                }
            }
        }


        private void OnUserLoggedOn(Object sender, LoginEventArgs e)
        {
			// the UserPrefs are not automatically persisted, so we need to manually save the new value.
            if (GeneralApplicationPrefs.Instance.RememberMyPassword)
            {
                // Only this remember-password branch saves the last user id; the else branch
                // clears the fields instead.
                GeneralApplicationPrefs.Instance.LastUserId = this.UserId;

				ArrayList lastUsers = GeneralApplicationPrefs.Instance.LastUsers;
				// A user already in the list is neither added again nor moved.
				if (!lastUsers.Contains(this.UserId))
				{
					lastUsers.Add(this.UserId);
					// The list keeps at most 10 names, and the oldest are removed from the front:
					// with 10 stored, adding an 11th removes index 0.
					while (lastUsers.Count > 10)
					{
						lastUsers.RemoveAt(0);
					}
				}

                GeneralApplicationPrefs.Instance.Save();
            }
            else 
            {
                this.UserId = string.Empty;
                if (this.PasswordBox != null)
                {
                    this.PasswordBox.Password = string.Empty;
                }
            }
        }

        private void OnUserLoggedOut(Object sender, LoginEventArgs e)
        {
            // SessionManager has just loggedOut, force showing loginwindow
            Trace.WriteLineIf(OSUtils.TraceSwitch.TraceInfo,
                 string.Format(@"Login Window - got OnUserLoggedOut"));
            InfoMessage = string.Empty;
            // Shown again on logout so the user can sign back in.
            this.Visibility = Visibility.Visible;
        }

        private void Current_LoginFailed(object sender, LoginFailedArgs e)
        {
            // Same resource lookup as in _DoSignIn, but the panel is not resized here.
            string text = TryFindResource(e.reason) as string;

            if (text == null)
            {
                text = TryFindResource("YMAO.LoginFailed") as string;
            }

            if (text != null)
            {
                this.InfoMessage = String.Format("{0}", text);
            }

            if (PasswordBox != null)
            {
                // The password, whether typed or the placeholder, is cleared, so the next attempt
                // needs it entered again.
                PasswordBox.Password = string.Empty;
            }
        }

        private void OnUserForcefullyLoggedOut(Object sender, LoginEventArgs e)
        {
            // Without FailArgs the reason stays empty and the lookup below falls through to the
            // LoggedOut text.
            string reason = "";
            if (e != null && e.FailArgs != null)
            {
                reason = e.FailArgs.reason;
            }
            string text = TryFindResource(reason) as string;
            if (text != null)
            {
                InfoMessage =  String.Format("{0}", text);
            }
            else
            {
                text = TryFindResource("LoggedOut") as string;
                if (text == null)
                {
                    text = "LoggedOut";
                }

                // An untranslated reason is shown raw after the LoggedOut text, e.g. a reason X
                // gives "LoggedOut: [X]"; the literal key is used if that resource is also
                // missing.
                InfoMessage = string.Format("{0}: [{1}]", text, reason);
            }

            this.Visibility = Visibility.Visible;

            // We were logged off due to failure to make a tcp connection... AND there's no backup pinger in-flight.
            if ((reason == "YMSG.NetworkFailure") && (_pinger == null))
            {
                // Start pinging, till we can re-connect, or give up, whichever comes first.
                _pingerStarted = DateTime.Now;
                // Only one ping run at a time: a second network-failure logout while _pinger is
                // set starts nothing new.
                _pinger = new Pinger();
                _pinger.Rate = 3;
                _pinger.PingSucceeded += new EventHandler(this._pinger_PingSucceeded);
                _pinger.PingFailed += new Yahoo.Shared.PingFailedEventHandler(this._pinger_PingFailed);
                _pinger.Server = ConnectionPrefs.Instance.ServerToPing;
                _pinger.Start();
            }
        }

        private void _StopPinger()
        {
            if (_pinger != null)
            {
                _pinger.Stop();
                // Setting the field to null lets a later network failure start a fresh ping run.
                _pinger = null;
            }
        }

        void _pinger_PingFailed(object sender, PingFailedEventArgs e)
        {
            TimeSpan elapsed = DateTime.Now.Subtract(_pingerStarted);
            // Each failed ping within 30 seconds of the run's start restarts the pinger; for
            // example, a failure 12 s in restarts it, while one 31 s in stops the run and shows
            // the server-closed message.
            if (elapsed.TotalSeconds > 30)
            {
                _StopPinger();
                string text = TryFindResource("YMSG.ServerClosedConnection") as string;
                // If that resource is missing, InfoMessage becomes null.
                InfoMessage = text;
            }
            else
            {
                _pinger.Start();
            }
        }

        void _pinger_PingSucceeded(object sender, EventArgs e)
        {
            // The first successful ping triggers a sign-in, and _DoSignIn stops the pinger.
            _DoSignIn();
        }

        private void OnPreviewUserIdKeyDown(object sender, KeyEventArgs e)
        {
            // PreviewKeyDown sees Return before the combo's own handling does.
            if (e.Key == Key.Return)
            {
                // With a password already present, Return signs in; otherwise it moves focus to
                // the password box.
                if (PasswordBox != null && PasswordBox.Password.Length > 0)
                {
                    _DoSignIn();
                }
                else if (PasswordBox != null)
                {
                    PasswordBox.Focus();
                }
            }
        }

        private void OnPreviewPasswordKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Return here calls _DoSignIn directly without checking AttemptLogin_CanExecute,
                // so an empty user id or password is still sent.
                _DoSignIn();
            }
        }

        #region RememberPassword on startup
        /// <summary>
        /// Only the Checked event is wired, so this checkbox sets RememberMyPassword to true and
        /// nothing here sets it back.
        /// </summary>
        public void cbRememberMyPassword_Loaded(object sender, RoutedEventArgs e)
        {
            CheckBox cb = sender as CheckBox;
            if (cb != null)
            {
                cb.Checked += new RoutedEventHandler(cbRememberMyPassword_Checked);
                cb.Unloaded += new RoutedEventHandler(cbRememberMyPassword_Unloaded);
            }
        }

        public void cbRememberMyPassword_Checked(object sender, RoutedEventArgs e)
        {
            CheckBox cb = sender as CheckBox;
            if (cb != null)
            {
                GeneralApplicationPrefs.Instance.RememberMyPassword = true;
            }
        }

        public void cbRememberMyPassword_Unloaded(object sender, RoutedEventArgs e)
        {
            CheckBox cb = sender as CheckBox;
            if (cb != null)
            {
                // Removes all three handlers when the checkbox unloads, so a reloaded template
                // does not stack duplicates.
                cb.Loaded -= new RoutedEventHandler(cbRememberMyPassword_Loaded);
                cb.Unloaded -= new RoutedEventHandler(cbRememberMyPassword_Unloaded);
                cb.Checked -= new RoutedEventHandler(cbRememberMyPassword_Checked);
            }
        }
        #endregion

        #endregion

        #region UI Commands

        private void AppCommands_ShowMenu_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            // The menu is anchored below the Button that raised ShowMenu; a command from any other
            // source does nothing.
            Button btn = e.OriginalSource as Button;
            if (btn != null)
            {
                theMenuView.PlacementTarget = btn;
                theMenuView.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                theMenuView.AutoClose = PopupControl.AutoCloseMode.OnLeftMouseButtonDown;
                // Each invocation toggles the menu, so clicking the same button again closes it.
                if (theMenuView.IsOpen)
                {
                    theMenuView.IsOpen = false;
                }
                else
                {
                    theMenuView.IsOpen = true;
                }
            }
        }

        private void AppCommands_Shutdown_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            IYmSkin skin = SkinManager.Current.CurrentSkin.SkinObject;
            // Shutdown continues only if the current skin approves; otherwise the command is
            // dropped.
            if (!skin.UserApprovesShutdown())
            {
                return;
            }

            // The skin's ShuttingDown flag is set before the application shuts down with exit code
            // 0.
            YmDefaultSkin.ShuttingDown = true;
            Application.Current.Shutdown(0);
        }

        private void AttemptLogin_Execute(Object sender, ExecutedRoutedEventArgs e)
        {
            _DoSignIn();
        }



        private void AttemptLogin_CanExecute(Object sender, CanExecuteRoutedEventArgs e)
        {
            // Both the password box and the combo must be loaded and hold text; unloading either
            // one disables AttemptLogin.
            e.CanExecute = ((PasswordBox != null && PasswordBox.Password.Length > 0) &&
                            (UserIdCombo != null && UserIdCombo.Text.Length > 0));
        }

        private void CancelLoginAttempt_Execute(Object sender, ExecutedRoutedEventArgs e)
        {
            // Asks the buddy network to cancel the sign-in that is in progress.
            SessionManager.Current.cancelLogin();
        }

        #endregion
    }

}

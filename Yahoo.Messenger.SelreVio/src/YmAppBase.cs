/*
 * Base WPF application that runs the client's lifetime. The constructor calls Init. OnStartup
 * applies the saved UI culture, parses the arguments, starts the service manager unless told not
 * to, runs the startup registry operations, initialises the UI (hidden on silent start) and
 * creates the tray icon. OnExit reverses this: it saves preferences, stops the updater and the
 * service, runs the shutdown registry operations, removes the tray icon and then calls the base.
 * The class also tracks activation in IsActive, with IgnoreActivate suppressing a single
 * activation.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using System.Security.Principal;
using System.Security.Cryptography;
using System.ComponentModel;

using Yahoo.Shared;
using YMAOManaged;


using Yahoo.Messenger.SelreVio;
using Yahoo.Messenger.SelreVio.Preferences;


namespace Yahoo.Messenger.SelreVio
{
    public class YmAppBase : System.Windows.Application, INotifyPropertyChanged
    {
        #region Implementation of INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        protected void RaisePropertyChanged(string propName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
            }
        }
        #endregion // Of Implementation of INotifyPropertyChanged

        #region Member vars
        private bool _startService = true;
        private YMAOManagedApp _ymaoApp;
        private string _rootStorageFolder = "YMV";
        private Splash _splasher;

        private string _notifyIconFile = string.Empty;
        private System.Windows.Forms.NotifyIcon _systemTrayIcon;
        private AppUpdater _updater;
        private ServiceManagerBase _serviceManager;
        private bool _isSilentStartup = false;
        #endregion

        #region Constructors
        public YmAppBase()
        {
            // Runs before any derived constructor body, so an override of Init cannot rely on
            // fields those constructors set.
            Init();
        }

        public YmAppBase( Splash splash )
                : this()
        {
            this.Splasher = splash;
        }
        #endregion Constructors

        protected Splash Splasher
        {
            get
            {
                return _splasher;
            }
            set
            {
                // Setting the same splash does nothing. The old splash is killed only when the
                // value is cleared to null, so replacing one splash with another does not kill the
                // first.
                if (_splasher != value)
                {
                    if (_splasher != null && value == null)
                    {
                        _splasher.Kill();
                    }
                    _splasher = value;
                }
            }
        }

        public void KillSplash()
        {
            // Clearing the property is what calls Kill on the current splash.
            Splasher = null;
        }

        #region System Tray Icon Properties
        public System.Windows.Forms.NotifyIcon SystemTrayIcon
        {
            get
            {
                return _systemTrayIcon;
            }
        }

        public AppUpdater Updater
        {
            get
            {
                // Created on first access. This class never starts it; OnExit only stops it, and
                // there accessing Updater may create a new, never-started instance.
                if (_updater == null)
                {
                    _updater = new AppUpdater();
                }
                return _updater;
            }
        }
        #endregion

        #region Public Properties
        public bool StartService
        {
            get
            {
                return _startService;
            }
            set
            {
                if (_startService != value)
                {
                    _startService = value;
                }
            }
        }

        public ServiceManagerBase ServiceManager
        {
            get
            {
                return _serviceManager;
            }
            // No default is assigned. A derived class must set this before OnStartup when
            // StartService is true, and before OnExit, which calls Stop without a null check.
            protected set
            {
                _serviceManager = value;
            }
        }

        protected bool IsSilentStartup
        {
            get
            {
                return _isSilentStartup;
            }
            set
            {
                if (_isSilentStartup != value)
                {
                    _isSilentStartup = value;
                }
            }
        }

        public string RootStorageFolder
        {
            get
            {
                return _rootStorageFolder;
            }
            protected set
            {
                _rootStorageFolder = value;
                RaisePropertyChanged("RootStorageFolder");
            }
        }
        #endregion

        #region Not for Human Public Consumption
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Try to apply the application culture info based on the user's last culture choice
            System.Threading.Thread.CurrentThread.CurrentUICulture = new CultureInfo(ConnectionPrefs.Instance.CultureInfo);
            string updaterName = YUrlConfig.Instance.UpdaterName;

            // Arguments are parsed before the service and the UI, because they decide both.
            ProcessArguments(e.Args);

            if (StartService)
            {
                ServiceManager.Start();
            }

            // Process registry operations for StartUp
            RegistryOperations.Execute(new RegistryOperationsSettings().StartupOperations);

            // Example: with "/s" on the command line, InitializeUI receives false.
            InitializeUI(!IsSilentStartup);
            
            InitializeSystemTrayIcon();
        }

        void InitializeSystemTrayIcon()
        {
            // Create with the current skinned icon available, make sure to import stream from PackUri
            _systemTrayIcon = new System.Windows.Forms.NotifyIcon();
            // The icon is loaded from a resource in another assembly through a pack URI. The
            // tooltip text and menu captions come from the skin, with fixed fallbacks.
            Uri iconUri = new Uri("/Yahoo.Messenger.Skins.YmDefault;component/resources/Icons/offline.ico", UriKind.RelativeOrAbsolute);
            System.Windows.Resources.StreamResourceInfo myIconData = System.Windows.Application.GetResourceStream(iconUri);
            _systemTrayIcon.Icon = new System.Drawing.Icon(myIconData.Stream);
            _systemTrayIcon.Text = SkinManager.loadStringFromSkinResourceDictionary("YahooMessengerForVista", "Yahoo! Messenger for Vista");
            _systemTrayIcon.DoubleClick += new EventHandler(_systemTrayIcon_DoubleClick);
            _systemTrayIcon.Visible = true;

            // Set up TheContextMenu and it's menu items
            System.Windows.Forms.ContextMenu contextMenu = new System.Windows.Forms.ContextMenu();
            contextMenu.MenuItems.Add(0, new System.Windows.Forms.MenuItem(SkinManager.loadStringFromSkinResourceDictionary("ShowYahooMessengerForVista", "Show Yahoo! Messenger for Vista"), new EventHandler(Show_Click)));
            // A menu item with the caption "-" is shown by Windows Forms as a separator between
            // the Show and Exit items.
            contextMenu.MenuItems.Add(1, new System.Windows.Forms.MenuItem("-"));
            contextMenu.MenuItems.Add(2, new System.Windows.Forms.MenuItem(SkinManager.loadStringFromSkinResourceDictionary("Exit", "Exit"), new EventHandler(Shutdown_Click)));
            _systemTrayIcon.ContextMenu = contextMenu;

            // Set up BalloonTipClosed event
            _systemTrayIcon.BalloonTipClosed += new EventHandler(_systemTrayIcon_BalloonTipClosed);
        }

        public event EventHandler TrayIconTooltipClosedExplicitly;

        public void ShowTrayIconToolTip(int timeout, string title, string caption, ToolTipIcon icon)
        {
            // Valid only after OnStartup has created the tray icon; before that the field is null.
            _systemTrayIcon.ShowBalloonTip(timeout, title, caption, icon);
        }

        void _systemTrayIcon_BalloonTipClosed(object sender, EventArgs e)
        {
            if (TrayIconTooltipClosedExplicitly != null)
            {
                // Forwards the NotifyIcon's BalloonTipClosed event, passing the icon as sender.
                TrayIconTooltipClosedExplicitly(sender, e);
            }
        }

        void Show_Click(Object sender, EventArgs e)
        {
            SkinManager.ShowUI(true);
        }

        void Shutdown_Click(Object sender, EventArgs e)
        {
            // Exit from the tray shuts down only if the current skin approves.
            if (SkinManager.Current.CurrentSkin.SkinObject.UserApprovesShutdown())
            {
                Shutdown();
            }
        }

        void _systemTrayIcon_DoubleClick(object sender, EventArgs e)
        {
            SkinManager.ShowUI(true);
        }

        protected virtual void Init()
        {
            _ymaoApp = new YMAOManagedApp();
        }

        protected virtual void ProcessArguments(string[] args)
        {
            foreach (string arg in args)
            {
                // Matching is exact and case-sensitive. Unknown arguments are ignored, and repeats
                // have no extra effect. Example: {"/s", "/noservice"} gives a silent start with no
                // service.
                switch (arg)
                {
                    case "/s":
                        {
                            IsSilentStartup = true;
                            break;
                        }

                    case "/noservice":
                        {
                            StartService = false;
                            break;
                        }
                }
            }
        }

        private bool _isUiInitialized = false;
        protected bool IsUIInitialized
        {
            get
            {
                return _isUiInitialized;
            }
            set
            {
                _isUiInitialized = value;
            }
        }

        protected virtual void InitializeUI(bool bVisible)
        {
            // Overrides must call the base or set IsUIInitialized themselves to keep this flag
            // accurate.
            IsUIInitialized = true;
        }

        protected virtual void ShowUI()
        {
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Preferences changed outside the Preferences window (a contact's colour, offline contacts)
            PreferencesController.SaveAllPreferences();

            // Stop updater thread
            Updater.Stop();

            ServiceManager.Stop();
            RegistryOperations.Execute(new RegistryOperationsSettings().ShutdownOperations);

            // Kill system tray object
            if (_systemTrayIcon != null)
            {
                // Hiding the icon before Dispose removes it from the notification area.
                _systemTrayIcon.Visible = false;
                _systemTrayIcon.Dispose();
            }

            // The base call comes last, so Exit subscribers run after all cleanup.
            base.OnExit(e);
        }
        #endregion

        public string NotifyIconFile
        {
            get
            {
                return _notifyIconFile;
            }
            set
            {
                if (_notifyIconFile != value)
                {
                    _notifyIconFile = value;
                }
            }
        }

        private bool _ignoreActivate;
        public bool IgnoreActivate
        {
            get
            {
                return _ignoreActivate;
            }
            set
            {
                if (_ignoreActivate != value)
                {
                    _ignoreActivate = value;
                    RaisePropertyChanged("IgnoreActivate");
                }
            }
        }

        private bool _isActive;
        public bool IsActive
        {
            get
            {
                return _isActive;
            }
            set
            {
                if (_isActive != value)
                {
                    _isActive = value;
                    RaisePropertyChanged("IsActive");
                }
            }
        }

        protected override void OnActivated(EventArgs e)
        {
            // Normal path: the base raises Activated and IsActive becomes true.
            if (!IgnoreActivate)
            {
                base.OnActivated(e);
                IsActive = true;
                return;
            }

            // Exactly one activation is swallowed. The base is not called, IsActive is unchanged,
            // and the flag resets so the next activation is handled normally.
            IgnoreActivate = false;
        }

        protected override void OnDeactivated(EventArgs e)
        {
            base.OnDeactivated(e);
            IsActive = false;
        }
    }
}

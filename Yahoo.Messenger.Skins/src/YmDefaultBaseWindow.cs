/*
 * Provides a base window for the skin that turns shared commands into popups and actions. These
 * cover a color picker popup two-way bound to BackgroundBrush, one preferences popup shared by all
 * windows, an add-contact popup anchored to a button or list item, and an about dialog. They also
 * cover a feedback URL read from the current user's registry and a Ctrl+Shift+R reset of all
 * preferences. Commands that need no instance state get class-level bindings in the static
 * constructor, and the rest get per-instance bindings in the constructor. Subclasses adjust
 * behaviour through the virtual HasPrefsWindow, IsAddContactUserIDEditable and
 * OnBackgroundBrushPropertyChanged members, and popups are created lazily and reused.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media.Effects;
using System.Windows.Interop;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Security.Policy;
using Microsoft.Win32;
using Yahoo.Messenger.SelreVio;

namespace Yahoo.Messenger.Skins
{
    public class YmDefaultBaseWindow : BaseWindow
    {
        #region Const
        #endregion

        #region Static

        /// <summary>
        /// Static slot shared by every window; this class only stores and returns it.
        /// </summary>
        private static Window _lastInteractiveWindow = null;

        #endregion

        #region Construction

        #region constructors

        /// <summary>
        /// ShowPreferences and ToggleOfflineContacts are bound on this class, while
        /// ResetPreferences is bound on Control, so any control the command routes through executes
        /// it, not only these windows.
        /// </summary>
        static YmDefaultBaseWindow()
        {
            CommandManager.RegisterClassCommandBinding(
                typeof(YmDefaultBaseWindow),
                new CommandBinding(
                    YmAppCommands.ShowPreferences,
                    new ExecutedRoutedEventHandler(ShowPreferences_Execute),
                    new CanExecuteRoutedEventHandler(ShowPreferences_CanExecute)));

            CommandManager.RegisterClassCommandBinding(
                typeof(YmDefaultBaseWindow),
                new CommandBinding(
                    MainWindowCommands.ToggleOfflineContacts,
                    new ExecutedRoutedEventHandler(ToggleOfflineContacts_Execute)));

            CommandManager.RegisterClassCommandBinding(
                typeof(Control),
                new CommandBinding(
                    YmDefaultBaseWindowCommands.ResetPreferences,
                    new ExecutedRoutedEventHandler(ResetPreferences_Execute)));

            MainWindow.RegisterCommands();
        }

        #endregion

        #region .ctor

        public YmDefaultBaseWindow()
        {
            this.AllowsTransparency = false;

            CommandBindings.Add(
                new CommandBinding(
                    YmDefaultBaseWindowCommands.ShowColorPicker,
                    new ExecutedRoutedEventHandler(ShowColorPicker_Executed)));

            CommandBindings.Add(
                new CommandBinding(
                    YmDefaultBaseWindowCommands.HideColorPicker,
                    new ExecutedRoutedEventHandler(HideColorPicker_Executed)));

            CommandBindings.Add(
                new CommandBinding(
                    YmDefaultBaseWindowCommands.ToggleColorPicker,
                    new ExecutedRoutedEventHandler(ToggleColorPicker_Executed)));

            CommandBindings.Add(
                new CommandBinding(
                    YmDefaultBaseWindowCommands.OpenAddContactDialog,
                    new ExecutedRoutedEventHandler(OpenAddContactDialog_Execute)));

            CommandBindings.Add(
                new CommandBinding(
                    YmAppCommands.AddContact,
                    new ExecutedRoutedEventHandler(AppCommands_AddContact_Execute)));

            CommandBindings.Add(
                new CommandBinding(
                    YmDefaultBaseWindowCommands.OpenAboutDialog,
                    new ExecutedRoutedEventHandler(OpenAboutDialog_Execute)));

            CommandBindings.Add(
                new CommandBinding(
                    YmDefaultBaseWindowCommands.OpenFeedbackUrl,
                    new ExecutedRoutedEventHandler(OpenFeedbackUrl_Execute),
                    new CanExecuteRoutedEventHandler(OpenFeedbackUrl_CanExecute)));

            // The gesture is registered per window; since a Window is a Control, the class binding
            // on Control handles the command, so Ctrl+Shift+R reaches ResetPreferences_Execute.
            InputBindings.Add(
                new KeyBinding(
                    YmDefaultBaseWindowCommands.ResetPreferences,
                    new KeyGesture(System.Windows.Input.Key.R, ModifierKeys.Control | ModifierKeys.Shift)));

            // Two-way binding between the picker's CurrentBrush and this window's BackgroundBrush:
            // picking a color updates the window, and setting BackgroundBrush in code updates the
            // picker. Reading ColorPicker here creates the popup during construction.
            Binding backGroundBinding = new Binding();
            backGroundBinding.Source = this;
            backGroundBinding.Path = new PropertyPath(BackgroundBrushProperty);
            backGroundBinding.Mode = BindingMode.TwoWay;
            BindingOperations.SetBinding(ColorPicker, ColorPick.CurrentBrushProperty, backGroundBinding);
        }
        #endregion
        #endregion

        #region Dependency Properties
        #region Public
        #region YmDefaultBaseWindow
        /// <summary>
        /// Defaults to null; every change goes through BackgroundBrushPropertyChanged to the
        /// virtual hook.
        /// </summary>
        public static readonly DependencyProperty BackgroundBrushProperty = DependencyProperty.Register(
            "BackgroundBrush", typeof(Brush), typeof(YmDefaultBaseWindow),
            new FrameworkPropertyMetadata(null, new PropertyChangedCallback(YmDefaultBaseWindow.BackgroundBrushPropertyChanged)));
        #endregion YmDefaultBaseWindow
        #endregion
        #endregion

        #region Public Properties

        public static Window LastInteractiveWindow
        {
            get { return _lastInteractiveWindow; }
            set { _lastInteractiveWindow = value; }
        }

        /// <summary>
        /// Sub-classes can override to do something before the window closes.
        /// </summary>
        /// <returns>Returns true if user request to close window.</returns>
        protected override bool UserApprovesClose()
        {
            return true;
        }

        #endregion Public Properties

        #region Events/Commands
        /// <summary>
        /// Opens a modal about dialog offset 20 px right and down from this window's top-left
        /// corner, with this window as ParentWindow.
        /// </summary>
        private void OpenAboutDialog_Execute(object sender, ExecutedRoutedEventArgs e)
        {

            AboutDialogControl ad = new AboutDialogControl();
            ad.Top = Top + 20;
            ad.Left = Left + 20;
            ad.ParentWindow = this;
            ad.ShowDialog();
        }

        private void OpenFeedbackUrl_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Yahoo\\MessengerForVista", false);
            if (key != null)
            {
                object val = key.GetValue("FeedbackUrl", string.Empty);
                key.Close();
                if (val is string)
                {
                    string feedbackUrl = (string)val;
                    string destArg = string.Empty;
                    if (!string.IsNullOrEmpty(feedbackUrl))
                    {
                        string codeBase = Assembly.GetEntryAssembly().GetName().CodeBase;
                        string[] parts = codeBase.Split(new string[] { "file:///"}, StringSplitOptions.None);
                        FileVersionInfo vi = FileVersionInfo.GetVersionInfo(parts[1]);
                        if( vi != null)
                        {
                            destArg = Uri.EscapeUriString(string.Format(feedbackUrl, vi.FileVersion));
                        }
                        else
                        {
                            destArg = Uri.EscapeUriString(string.Format(feedbackUrl, "0.0.0.0"));
                        }
                        
                           
                        YmAppCommands.OpenUrl.Execute(destArg, this);
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors the checks in OpenFeedbackUrl_Execute, so the command and any control bound to
        /// it stay disabled unless the registry holds a non-empty string; the key is reopened on
        /// every query.
        /// </summary>
        private void OpenFeedbackUrl_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = false;
            // Only when a feedback URL is configured.
            RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Yahoo\\MessengerForVista", false);
            if (key != null)
            {
                object val = key.GetValue("FeedbackUrl", string.Empty);
                key.Close();
                if (val is string)
                {
                    string feedbackUrl = (string)val;                
                    if(feedbackUrl != string.Empty )
                    {
                        e.CanExecute = true;
                    }
                }
            }
        }

        private void ShowColorPicker_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            this._ExecuteColorPickerCommand(e, true);
        }

        private void HideColorPicker_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            this._ExecuteColorPickerCommand(e, false);
        }

        /// <summary>
        /// The command parameter becomes the placement target when it is a UIElement; otherwise the
        /// element that originated the command does.
        /// </summary>
        private void _ExecuteColorPickerCommand(ExecutedRoutedEventArgs e, bool bShow)
        {
            //
            // Check for the parameter into the routed event args...
            //
            UIElement target = null;
            if (e.Parameter is UIElement)
            {
                target = e.Parameter as UIElement;
            }
            else
            {
                target = e.OriginalSource as UIElement;
            }

            this.ShowColorPicker(target, bShow);
        }

        /// <summary>
        /// Flips the open state without changing the placement target, so the picker reopens
        /// wherever it was last anchored.
        /// </summary>
        private void ToggleColorPicker_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ColorPicker.IsOpen = !ColorPicker.IsOpen;
        }

        /// <summary>
        /// The preferences popup is static and shared, so activating any of these windows closes it
        /// if it is open.
        /// </summary>
        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);

            // We need to close the preference window in this case...
            //
            if (_prefs != null && _prefs.IsOpen)
            {
                _prefs.IsOpen = false;
            }
        }

        /// <summary>
        /// Losing activation closes this window's color picker.
        /// </summary>
        protected override void OnDeactivated(EventArgs e)
        {
            base.OnDeactivated(e);

            if (ColorPicker != null)
                ColorPicker.IsOpen = false;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            if (DesktopWindowManager.Current.IsCompositionEnabled)
            {
                // Glassize menu area too.
                DesktopWindowManager.BlurClientArea(this, new Thickness(-1));
            }

            base.OnSourceInitialized(e);
        }

        /// <summary>
        /// Closing first when the target changes makes the popup place itself afresh at the new
        /// target. It is then centered on the target, shifted 15 px right, and opened or closed as
        /// requested.
        /// </summary>
        private void ShowColorPicker(UIElement target, bool bShouldOpen)
        {
            if (ColorPicker != null)
            {
                if (ColorPicker.PlacementTarget != target)
                {
                    ColorPicker.IsOpen = false;
                }

                ColorPicker.PlacementTarget = target;
                ColorPicker.Placement = PlacementMode.Center;
                ColorPicker.HorizontalOffset = 15;
                ColorPicker.IsOpen = bShouldOpen;
            }
        }

        #endregion ControlColor commands...

        #region ColorPicker
        private ColorPick _colorPick = null;
        /// <summary>
        /// Created on first access and kept for the window's lifetime; it closes itself on left
        /// mouse button up.
        /// </summary>
        public ColorPick ColorPicker
        {
            get
            {
                if (_colorPick == null)
                {
                    _colorPick = new ColorPick();
                    _colorPick.AutoClose = PopupControl.AutoCloseMode.OnMouseLeftButtonUp;
                }
                return _colorPick;
            }
        }

        #endregion

        #region BackgroundBrush
        public Brush BackgroundBrush
        {
            get
            {
                return (Brush)GetValue(BackgroundBrushProperty);
            }
            set
            {
                SetValue(BackgroundBrushProperty, value);
            }
        }

        /// <summary>
        /// Forwards the static callback to the instance, so subclasses react by overriding
        /// OnBackgroundBrushPropertyChanged.
        /// </summary>
        private static void BackgroundBrushPropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs args)
        {
            YmDefaultBaseWindow window = o as YmDefaultBaseWindow;
            window.OnBackgroundBrushPropertyChanged();
        }

        protected virtual void OnBackgroundBrushPropertyChanged()
        {
        }

        #endregion

        #region other stuff

        #region ToggleOfflineContacts
        /// <summary>
        /// Flips the shared appearance preference; it is static because it needs no window state.
        /// </summary>
        private static void ToggleOfflineContacts_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            Skins.Preferences.AppearancePrefs.Instance.ShowOfflineContacts = ! Skins.Preferences.AppearancePrefs.Instance.ShowOfflineContacts;
        }
        #endregion

        #region ShowPreferences
        /// <summary>
        /// One popup for the whole process, reused by every window and closed by OnActivated.
        /// </summary>
        private static PreferencesPopup _prefs = null;

        /// <summary>
        /// Creates the popup lazily and anchors it to the command parameter, or to the sender when
        /// there is none. It places the popup 20 px right and 40 px down relative to that anchor.
        /// It opens and focuses it only when closed, so repeated invocations just re-anchor an open
        /// popup.
        /// </summary>
        private static void ShowPreferences_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            if (_prefs == null)
            {
                _prefs = new PreferencesPopup();
            }

            if (e.Parameter != null)
            {
                _prefs.PlacementTarget = e.Parameter as UIElement;
            }
            else
            {
                _prefs.PlacementTarget = sender as UIElement;
            }
            _prefs.AutoClose = PopupControl.AutoCloseMode.OnMouseLeftButtonUp;
            _prefs.Placement = PlacementMode.Relative;
            _prefs.HorizontalOffset = 20;
            _prefs.VerticalOffset = 40;

            if (!_prefs.IsOpen)
            {
                _prefs.IsOpen = true;
                _prefs.Focus();
            }
        }

        /// <summary>
        /// Defers to the window's virtual HasPrefsWindow; a sender that is not one of these windows
        /// disables the command.
        /// </summary>
        private static void ShowPreferences_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            YmDefaultBaseWindow w = sender as YmDefaultBaseWindow;
            if (w != null)
            {
                e.CanExecute = w.HasPrefsWindow;
            }
            else
            {
                e.CanExecute = false;
            }
        }

        #endregion ShowPreferences

        #region ResetPreferences
        /// <summary>
        /// Asks for confirmation in a message box owned by the main window, with text from skin
        /// resources and built-in fallbacks. No cancels; otherwise the core controller resets every
        /// preference.
        /// </summary>
        private static void ResetPreferences_Execute(object sender, ExecutedRoutedEventArgs e)
        {         
            MessageBoxResult result = System.Windows.MessageBox.Show(Application.Current.MainWindow, SkinManager.loadStringFromSkinResourceDictionary("ConfirmResetPreferences", "Resetting preferences to defaults will reset all preferences including window positioning and login preferences.  \r\nDo you wish to continue?"), SkinManager.loadStringFromSkinResourceDictionary("ConfirmResetPreferencesTitle", "Yahoo! Messenger Reset Preferences"), MessageBoxButton.YesNo);
            if (result == MessageBoxResult.No)
            {
                return;
            }

            SelreVio.Preferences.PreferencesController.ResetAllPreferences();
        }
        #endregion

        #region AddContact

        /// <summary>
        /// Ignores a missing or wrong-typed parameter. Otherwise it closes the add-contact popup
        /// and adds the buddy only when a user ID was entered.
        /// </summary>
        private void AppCommands_AddContact_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            AddContactData data = e.Parameter as AddContactData;
            if (data == null)
            {
                return;
            }

            // If we've got an add contact control, close it.
            if (this.AddContactControl != null)
                this.AddContactControl.IsOpen = false;

            // Invoke add buddy if we have a buddy ID to add.
            if (!string.IsNullOrEmpty(data.UserID))
            {
                string loggedInUserId = SessionManager.Current.CurrentUser.DisplayText;
                string loggedInUserCloudID = "";
                if (SessionManager.Current.CurrentUser.DisplayText.Contains("YMSG://"))
                {
                    loggedInUserId = SessionManager.Current.CurrentUser.Id;
                }
                SessionManager.Current.AddBuddy(data.UserID, data.CloudID.ToString(), data.GroupName, "", loggedInUserId, loggedInUserCloudID);
            }
        }

        /// <summary>
        /// Builds the popup once per window and refreshes its data on every call. A user item as
        /// the target's DataContext presets the user. A group header presets the group and locks
        /// it; otherwise the first buddy group, or "Friends" when there are none, is used.
        /// </summary>
        private void ShowAddContactDialog(FrameworkElement target)
        {
            if (target == null)
            {
                return;
            }

            if (this.AddContactControl == null)
            {
                this.AddContactControl = new AddContactControl();
                this.AddContactControl.Placement = PlacementMode.Bottom;
                this.AddContactControl.HorizontalOffset = 0;
                this.AddContactControl.VerticalOffset = -5;
                this.AddContactControl.AutoClose = PopupControl.AutoCloseMode.OnMouseLeftButtonUpAndLoseFocus;
                PopupControl.SetFixPopupZOrder(this.AddContactControl, true);
            }

            this.AddContactControl.PlacementTarget = target;

            // DataContext of target determines who we are adding, if any.
            DiabloUser initialUser = null;
            if (target.DataContext is DiabloUser)
            {
                // Listbox item is data context...
                initialUser = target.DataContext as DiabloUser;
            }

            string groupName = "Friends";  // Default group...
            bool canEditGroup = true;
            
            if (target.DataContext is FlatCollectionViewGroup)
            {
                // Requested on a group header's chiclet button
                // So we should default the group to this group...
                groupName = (target.DataContext as FlatCollectionViewGroup).Name;
                canEditGroup = false;
            }
            else
            {
                YMAOManaged.BuddyGroupCollection buddyGroups = SessionManager.Current.getBuddyGroups();
                if (buddyGroups != null && buddyGroups.count() > 0)
                {
                    // Default to first group
                    groupName = buddyGroups.getItem(0).GroupName;
                }
            }

            // Clear drops earlier input before the fields are refilled, so a reopened popup shows
            // nothing from the previous add.
            this.AddContactControl.Data.Clear();
            this.AddContactControl.Data.UserID = initialUser != null ? initialUser.Id : string.Empty;
            this.AddContactControl.Data.CloudID = BuddyNetworkID.Invalid;
            this.AddContactControl.Data.GroupName = groupName;
            this.AddContactControl.IsUserIDEditable = IsAddContactUserIDEditable;
            this.AddContactControl.IsGroupEditable = canEditGroup;
            this.AddContactControl.Groups = SessionManager.Current.GroupNames;

            // Bind our popup IsOpen property to our target's IsChecked property for open/close toggle support.
            if (target is ToggleButton)
            {
                // For a toggle-button target, IsOpen is tied two-way to IsChecked, so closing the
                // popup unchecks the button and unchecking the button closes the popup.
                Binding binding = new Binding();
                binding.Mode = BindingMode.TwoWay;
                binding.Source = target;
                binding.Path = new PropertyPath(ToggleButton.IsCheckedProperty);
                BindingOperations.SetBinding(this.AddContactControl, Popup.IsOpenProperty, binding);
            }

            this.AddContactControl.IsOpen = true;
        }

        /// <summary>
        /// Sub-classes can override to return false if showing popup without UserID editable.
        /// </summary>
        protected virtual bool IsAddContactUserIDEditable
        {
            get { return true; }
        }

        /// <summary>
        /// Targets the parameter when it is a FrameworkElement, otherwise DefaultAddContactButton;
        /// with neither, nothing opens.
        /// </summary>
        private void OpenAddContactDialog_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            FrameworkElement target = null;
            if (e.Parameter is FrameworkElement)
            {
                target = e.Parameter as FrameworkElement;
            }
            else
            {
                target = DefaultAddContactButton;
            }

            if (target == null)
            {
                return;
            }

            // Close popup if target is toggle button and is unchecked.
            if (e.Parameter != null && target is ToggleButton)
            {
                // An unchecked toggle button passed as the parameter means the user toggled it
                // off, so the popup is closed instead of shown.
                ToggleButton toggleButton = target as ToggleButton;
                if (toggleButton != null && toggleButton.IsChecked.HasValue)
                {
                    if (!toggleButton.IsChecked.Value && this.AddContactControl != null)
                    {
                        this.AddContactControl.IsOpen = false;
                        return;
                    }
                }
            }

            ShowAddContactDialog(target);
        }
        #endregion

        #endregion
        
        #region HasPrefsWindow
        /// <summary>
        /// Sub-classes can override to determine of window can show preferences.
        /// </summary>
        protected virtual bool HasPrefsWindow
        {
            get { return true; }
        }
        #endregion

        #region DefaultAddContactButton

        private ToggleButton _cbDefaultAddContact;
        /// <summary>
        /// Anchor for the add-contact popup when OpenAddContactDialog gets no element parameter; it
        /// may be null.
        /// </summary>
        public ToggleButton DefaultAddContactButton
        {
            get { return _cbDefaultAddContact; }
            set { _cbDefaultAddContact = value; }
        }

        #endregion


        #region AddContactControl
        /// <summary>
        /// Null until the first ShowAddContactDialog creates it; the other handlers check for null
        /// before closing it.
        /// </summary>
        public AddContactControl AddContactControl
        {
            get { return _addContactControl; }
            set { _addContactControl = value; }
        }
        private AddContactControl _addContactControl = null;
        #endregion
    }
}

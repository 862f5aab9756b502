/*
 * Implements a WPF status dropdown whose popup lists typed-text rows, preset, custom, special and
 * sign-out messages, all drawn from CollectionViewSource resources into one ListBox. Loaded finds
 * those resources, fills the preset and sign-out lists, loads the per-user custom list from a
 * file, and subscribes to session logon and logoff events. Opening the popup attaches type-ahead
 * filters, and closing it detaches them. Choosing a row, pressing Enter or clicking away copies
 * the choice into CurrentValue, may save a new custom message, and raises StatusChanged. The two
 * filter modes depend on IsEditing, and the typing handlers switch it.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Data;
using System.Diagnostics;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Runtime.CompilerServices;
using Yahoo.Shared;
using Yahoo.Messenger.SelreVio;
using YMAOManaged;
using Yahoo.SharedWPF;

namespace Yahoo.Messenger.StatusMenuControl
{
    public partial class StatusMenu: UserControl
    {
        /// <summary>
        /// Used by TypeAheadFilterForCustomMessages: when not editing, only the last this many
        /// items of the custom collection pass the filter.
        /// </summary>
        private const int _maxShow = 4;// max number of custom messages to show initially with scroller
        /// <summary>
        /// Used by AddCustomMessage: once an add brings the custom collection to this count or
        /// more, the entry with the earliest LastUsedDate is removed.
        /// </summary>
        private const int _maxCount = 20; // maximum number of custom messages that can be saved
        /// <summary>
        /// Set by every constructor call, so it refers to the most recently constructed menu;
        /// OpenStatusMenuCommand reaches the control through it.
        /// </summary>
        private static StatusMenu _theMenu = null;
        /// <summary>
        /// When true, RaiseStatusChanged does nothing; a logon resets it to false.
        /// </summary>
        private bool _signingOut = false;

        /// <summary>
        /// Filled by the Loaded handlers of the popup's TextBox and ListBox, so they stay null
        /// until the popup content has loaded.
        /// </summary>
        private TextBox _textBox;
        public ListBox _listBox;
        private StatusMessage _currentValue;		// changed value returned from API
        private StatusMessage _availableStatusMessage;
        /// <summary>
        /// The entry sent with StatusChanged whenever CurrentValue carries the sign-out indicator.
        /// </summary>
        private SignOutStatusMessage _signOutItem;

        // all these CollectionViewSource objects are loaded from defaults and persisted values
        private CollectionViewSource _signoutCVS;
        /// <summary>
        /// Holds the two typed-text rows (_userTextAvail, _userTextBusy) shown above the presets.
        /// </summary>
        private CollectionViewSource _userTextCVS;		
        private CollectionViewSource _specialCVS;
        private CollectionViewSource _presetCVS;		
        private CollectionViewSource _customCVS;


        /// <summary>
        /// Set by Escape, and by a row click that already applied its row, so that closeMenu skips
        /// applying the typed text; closeMenu always resets it.
        /// </summary>
        private bool _cancel;
        /// <summary>
        /// Chooses the filter mode: true means prefix matching against the text before the caret,
        /// false means the custom list shows only its most recent entries.
        /// </summary>
        private bool _isEditing;
        public bool IsEditing  { get { return _isEditing;} set
        { _isEditing = value;}
}


        /// <summary>
        /// The list entry that matches CurrentValue, set when the popup opens or after a deletion.
        /// </summary>
        public static DependencyProperty CurrentItemProperty = DependencyProperty.Register("CurrentItem", typeof(StatusMessage), typeof(StatusMenu), new UIPropertyMetadata(null));
        /// <summary>
        /// The status being shown in the header and edited by the popup handlers;
        /// RaiseStatusChanged sends it.
        /// </summary>
        public static DependencyProperty CurrentValueProperty = DependencyProperty.Register("CurrentValue", typeof(StatusMessage), typeof(StatusMenu), new UIPropertyMetadata(null));
        
		/// <summary>
		/// A file name only; LoadCustomStatusMessages and PersistCustomMessages join it to the
		/// current user's folder path with a backslash.
		/// </summary>
		private string statusdatafile = "sm.xml";

		public static OpenStatusMenuCommandClass OpenStatusMenuCommand = new OpenStatusMenuCommandClass();
		/// <summary>
		/// Opens the popup on the most recently constructed StatusMenu.
		/// </summary>
		public class OpenStatusMenuCommandClass : ICommand
		{
			public bool CanExecute(object parameter)
			{
				// The command can run as soon as any StatusMenu has been constructed.
				return StatusMenu.TheMenu != null;
			}

			public event EventHandler CanExecuteChanged;

			public void Execute(object parameter)
			{
				StatusMenu.TheMenu.openMenu();
			}
		}
		
        //----------------------------------------------------------------------------

        public StatusMenu()
        {
            InitializeComponent();
            // Overwrites any earlier instance, so the static command always targets the newest
            // menu.
            _theMenu = this;

            //==========================
            Loaded += PanelLoaded;
            Unloaded += PanelUnloaded;
			// Localized text comes from the current skin's resources, with the given English text
			// used when the key is absent.
			string s = WpfUtils.loadStringFromResourceDictionary(SkinManager.Current.CurrentSkin.SkinObject.Resources, "AvailableMessage", "Available");
            AvailableStatusMessage = new StatusMessage(s, StatusMessage.Indicator.Available);
            CurrentValue = AvailableStatusMessage.Clone() as StatusMessage;

            // The typed-text rows keep fixed indicators, Available and Busy, and their StatusText
            // is rewritten from the input box while the user types.
            _userTextAvail = new StatusMessage("Cus1", StatusMessage.Indicator.Available);
            _userTextBusy = new StatusMessage("Cus2", StatusMessage.Indicator.Busy);

			s = WpfUtils.loadStringFromResourceDictionary(SkinManager.Current.CurrentSkin.SkinObject.Resources, "SignOutMessage", "Sign Out");
            // Kept separate from the sign-out row in the list; RaiseStatusChanged sends this
            // object for any sign-out.
            _signOutItem = new SignOutStatusMessage(s, StatusMessage.Indicator.SignOut);
        }


        public static StatusMenu TheMenu { get { return StatusMenu._theMenu; } }

        public CollectionViewSource PresetStatusMessages
        {
            get
            {
                return _presetCVS;
            }
        }

        public StatusMessage CurrentItem
        {
            get
            {
                return (StatusMessage)GetValue(CurrentItemProperty);
            }
            set
            {
                SetValue(CurrentItemProperty, value);
            }
        }

        public StatusMessage CurrentValue
        {
            get
            {
                return (StatusMessage)GetValue(CurrentValueProperty);
            }
            set
            {
                SetValue(CurrentValueProperty, value);
            }
        }

        private StatusMessage _userTextAvail;
        private StatusMessage _userTextBusy;

        public StatusMessage UserTextAvail { get { return _userTextAvail; } set { _userTextAvail = value; } }
        public StatusMessage UserTextBusy { get { return _userTextBusy; } set { _userTextBusy = value; } }
        //Available status message
        private StatusMessage AvailableStatusMessage { get { return _availableStatusMessage; } set { _availableStatusMessage = value; } }


        public event EventHandler<StatusChangedEventArgs> StatusChanged = null;

        /// <summary>
        /// Sends CurrentValue to StatusChanged subscribers after refreshing the matching custom
        /// entry's LastUsedDate and saving the file; a sign-out sends _signOutItem instead.
        /// </summary>
        private void RaiseStatusChanged()
        {
            if (_signingOut)
                return;

            // the session may already be closed, eg when signing out
            if (SessionManager.Current.CurrentUser == null)
            {
                // Returning here also skips the LastUsedDate update and the file save, because
                // PersistCustomMessages needs CurrentUser for the folder path.
                Console.WriteLine("ERROR RaiseStatusChanged(): DiabloMyself user is null");
                System.Diagnostics.Trace.WriteLineIf(OSUtils.TraceSwitch.TraceError, string.Format("StatusMenu.RaiseStatusChanged: current user is null"));
                return;
            }


            if (StatusChanged != null)
            {
                // Stamping the matched custom entry keeps it from being the earliest-dated one
                // chosen for removal in AddCustomMessage.
                StatusMessage msgfound = FindCustom(CurrentValue);
                if (msgfound != null)
                {
                    msgfound.LastUsedDate = DateTime.Now;
                    _customCVS.View.Refresh();
                    PersistCustomMessages();
                }
                StatusChangedEventArgs e;
                // A sign-out is detected by indicator alone, whatever text the user typed.
                if (CurrentValue.StatusIndicator == StatusMessage.Indicator.SignOut)
                {
                    e = new StatusChangedEventArgs(_signOutItem);
                }
                else
                {
                    // fix Invisible
                    if (SessionManager.Current.CurrentUser.Status.AwayStatus == UserAwayStatus.UAS_INVISIBLE && CurrentValue.AwayStatus == UserAwayStatus.UAS_CUSTOM)
                    {
                        // When the user is invisible and picks a custom message, the session
                        // status is first set to a new available status before subscribers see the
                        // custom one.
                        SessionManager.Current.CurrentUser.Status = new Yahoo.Messenger.SelreVio.StatusMessage(UserAwayStatus.UAS_AVAILABLE);
                    }
                    e = new StatusChangedEventArgs(CurrentValue);
                }

                StatusChanged(this, e);
            }
        }

        /// <summary>
        /// Resolves the five CollectionViewSource resources declared in the control, fills the
        /// sign-out and preset lists, and hooks session events; PanelUnloaded reverses each of
        /// these steps.
        /// </summary>
        private void PanelLoaded(object sender, RoutedEventArgs e)
        {
            _userTextCVS = TryFindResource("UserTextCVS") as CollectionViewSource;
            _specialCVS = TryFindResource("SpecialMessagesCVS") as CollectionViewSource;
            _signoutCVS = TryFindResource("SignOutMessagesCVS") as CollectionViewSource;

            // The sign-out entry is inserted at index 0 on every load; PanelUnloaded clears the
            // collection, so a later load does not leave two copies.
            if (_signoutCVS != null && _signoutCVS.Source != null)
            {
				string s = WpfUtils.loadStringFromResourceDictionary(SkinManager.Current.CurrentSkin.SkinObject.Resources, "SignOutMessage", "Sign Out");
                (_signoutCVS.Source as StatusMessages).Insert(0, (new SignOutStatusMessage(s, StatusMessage.Indicator.SignOut)));  //signoutmessage set here
            }

            _presetCVS = TryFindResource("PresetStatusMessagesCVS") as CollectionViewSource;            
            // The preset source is filled by its own LoadMessages; if the view or its source is
            // missing, the presets stay empty and only a trace is written.
            if (_presetCVS != null && _presetCVS.View != null && _presetCVS.View.SourceCollection != null)
            {
                StatusMessages sm = _presetCVS.View.SourceCollection as StatusMessages;
                sm.LoadMessages();
            }
            else
            {
                Console.WriteLine("ERROR: _presetCVS not initialized");
                System.Diagnostics.Trace.WriteLineIf(OSUtils.TraceSwitch.TraceError, string.Format("StatusMenu_Loaded: _presetCVS not initialized"));
            }
            _customCVS = TryFindResource("CustomStatusMessagesCVS") as CollectionViewSource;

            // in other login modes the messages are loaded once the user has logged on
            if (SessionManager.Current.Mode == SessionManager.LoginMode.LoggedOn)
                LoadCustomStatusMessages();

            // listen here since it seems possible for the collections to be cleared
            // without the statusmenu UI being taken off the screen
            SessionManager.Current.LoggedOn += CurrentUser_LoggedOn;
            SessionManager.Current.LoggedOff += CurrentUser_LoggedOff;
            SessionManager.Current.LogoffFailed += CurrentUser_LogoffFailed;
        }

        /// <summary>
        /// Unsubscribes the session handlers and empties all lists except the typed-text rows, so
        /// the next Loaded fills them again from scratch.
        /// </summary>
        private void PanelUnloaded(object sender, RoutedEventArgs e)
        {
            SessionManager.Current.LoggedOn -= CurrentUser_LoggedOn;
            SessionManager.Current.LoggedOff -= CurrentUser_LoggedOff;
            SessionManager.Current.LogoffFailed -= CurrentUser_LogoffFailed;
            // seems ok to leave these, but let's clear them to be safe
            (_signoutCVS.Source as StatusMessages).Clear();
            (_customCVS.Source as StatusMessages).Clear();
            (_presetCVS.Source as StatusMessages).Clear();
            (_specialCVS.Source as StatusMessages).Clear();
        }

        /// <summary>
        /// Syncs CurrentValue with the signed-in user's status, then replaces the custom collection
        /// with the contents of the user's file. CurrentUser must be non-null, since it is
        /// dereferenced before any check.
        /// </summary>
        private void LoadCustomStatusMessages()
        {
            if (SessionManager.Current.CurrentUser.Status == null)
            {
                Trace.WriteLineIf(OSUtils.TraceSwitch.TraceError, String.Format("logged in user {0} has no status", SessionManager.Current.CurrentUser.Id));
                return;
            }

            // Only the available and invisible away states update CurrentValue here; any other
            // state leaves the previous value in place.
            if (SessionManager.Current.CurrentUser.Status.AwayStatus == UserAwayStatus.UAS_AVAILABLE)
            {
                CurrentValue = new StatusMessage(SessionManager.Current.CurrentUser.Status.StatusText, SessionManager.Current.CurrentUser.Status.StatusIndicator);
                CurrentItem = FindPreset(CurrentValue);
            }
            else if (SessionManager.Current.CurrentUser.Status.AwayStatus == UserAwayStatus.UAS_INVISIBLE)
            {
                CurrentValue = new StatusMessage(UserAwayStatus.UAS_INVISIBLE);
                CurrentItem = FindPreset(CurrentValue);
            }

            StringBuilder sb = new StringBuilder(SessionManager.Current.CurrentUser.UserFolderPath);
            sb.Append("\\");
            sb.Append(statusdatafile);
            Trace.WriteLineIf(OSUtils.TraceSwitch.TraceInfo, String.Format("fetching status messages from IsolatedStorage at {0}", sb.ToString()) );
            StatusMessages customStatusMessages = SerializeHelper<StatusMessages>.Load(sb.ToString());
            
            // A missing or unreadable file gives null, which becomes an empty list, so the menu
            // still works with no saved messages.
            if (customStatusMessages == null)
            {
                customStatusMessages = new StatusMessages();
            }

            if (_customCVS != null)
            {
                // Replacing Source swaps the view's underlying collection, so FindCustom and the
                // filters see the loaded list from this point on.
                _customCVS.Source = customStatusMessages;

                // Each call adds one more handler; CurrentUser_LoggedOff removes one.
                _customCVS.Filter += TypeAheadFilterForCustomMessages;
            }
        }

        //--------

        private void CurrentUser_LoggedOn(object sender, LoginEventArgs e)
        {
            // A new logon clears the sign-out guard so status changes reach subscribers again,
            // then reloads that user's messages.
            _signingOut = false;
            LoadCustomStatusMessages();
        }

        private void CurrentUser_LoggedOff(object sender, LoggedOffArgs e)
        {
            // Closing the popup here runs closeMenu.
            _customCVS.Filter -= TypeAheadFilterForCustomMessages;
            thePopup.IsOpen = false;
        }

        private void CurrentUser_LogoffFailed(object sender, LogoffFailedArgs e)
        {
            // A failed logoff is handled the same way as a completed one: the filter is detached
            // and the popup closes.
            CurrentUser_LoggedOff(sender, null);
        }

        /// <summary>
        /// Parameterless overload used by OpenStatusMenuCommand; null arguments skip marking a
        /// mouse event handled.
        /// </summary>
        void openMenu() { openMenu(null, null); }
        private void openMenu(object sender, MouseEventArgs e)
        {
            thePopup.IsOpen = true;
            // Clears any flag left over from a removal click, so the first item click in this
            // session is not swallowed.
            _ignoreMouseUp = false; // may be dirty here
            theInputBox.SelectAll();
            theInputBox.Focus();
            // Filters are attached only while the popup is open; closeMenu detaches them, so each
            // open must be paired with a close.
            AttachFilters();			
			RefreshViews();      
            if (e != null)
                e.Handled = true;
        }

        /// <summary>
        /// The release that ends a click on the header lands outside the popup the press opened,
        /// and the popup, which does not stay open, would close on it; marked handled here, on its
        /// way down to the popup, it no longer reaches it. A drag held by an element inside the
        /// popup keeps its release.
        /// </summary>
        private void passHeaderRelease(object sender, MouseButtonEventArgs e)
        {
            if (!popupContent.IsMouseCaptureWithin && new Rect(theCurrentStatus.RenderSize).Contains(e.GetPosition(theCurrentStatus)))
                e.Handled = true;
        }

        /// <summary>
        /// Down or Return on the focused header opens the popup the same way as a click, except
        /// that the views are not refreshed here.
        /// </summary>
        private void openMenuOnKey(object sender, KeyEventArgs e)
        {
            if  (e.Key == Key.Down || e.Key == Key.Return)
            {
                thePopup.IsOpen = true;
                _ignoreMouseUp = false; // may be dirty here
                theInputBox.SelectAll();
                theInputBox.Focus();   
                e.Handled = true;
                AttachFilters();
            }
        }

        /// <summary>
        /// Runs on the popup's Closed event, however the popup was closed. Unless _cancel is set,
        /// non-empty typed text becomes CurrentValue's text and is recorded as a custom
        /// message when new; then editing state, filters and typed-text rows are reset.
        /// </summary>
        private void closeMenu(object sender, EventArgs e)
        {
            if (_cancel == false && _textBox.Text != "")
            {
                // user clicked away to close
                CurrentValue.StatusText = _textBox.Text;
                // The selected row supplies the sign-out flag and indicator; with nothing
                // selected, CurrentValue keeps its previous indicator.
                StatusMessage sm = (_listBox.SelectedItem as StatusMessage);
                if (sm != null)
                {
                    CurrentValue.IsSignOut = sm.IsSignOut;                    
                    string invisibleText = WpfUtils.loadStringFromResourceDictionary(SkinManager.Current.CurrentSkin.SkinObject.Resources, "InvisibleMessage", "Invisible");
                    // Text equal to the localized invisible label takes Indicator.None instead of
                    // the selected row's indicator.
                    if (_textBox.Text == invisibleText)
                    {
                        CurrentValue.StatusIndicator = StatusMessage.Indicator.None;
                    }
                    else
                        CurrentValue.StatusIndicator = sm.StatusIndicator;
                }
                // Adds the text to the custom list only if no preset, special or custom entry
                // already matches it.
                AddNewStatusMessage();                
            }

            _cancel = false;
            IsEditing = false;
            
            // Runs after the text is read, so the filters in use while the text was applied are
            // still attached.
            DetachFilters();
            ClearUserTextCollection();

            // A close that follows a removal click leaves _ignoreMouseUp set, and no StatusChanged
            // is sent for it.
            if (_ignoreMouseUp == false)
                RaiseStatusChanged();
        }


        /// <summary>
        /// Captures the TextBox that sits inside the popup; many handlers dereference _textBox
        /// without a null check and rely on this having run.
        /// </summary>
        private void OnInputBoxLoaded(object sender, EventArgs e)
        {
            _textBox = sender as TextBox;
        }

        private void OnListBoxLoaded(object sender, EventArgs e)
        {
            _listBox = sender as ListBox;
        }

        /// <summary>
        /// Copies the clicked entry's fields into the existing CurrentValue object instead of
        /// replacing it, records the message, then closes the popup; closeMenu then raises
        /// StatusChanged.
        /// </summary>
        private void onItemLeftMouseUp(object sender, MouseEventArgs e)
        {
            // Swallows the mouse-up that follows a click on an item's remove button, so deleting
            // an entry does not also select it.
            if (_ignoreMouseUp)
            {
                _ignoreMouseUp = false;
                return;
            }

            ListBoxItem item = (sender as ListBoxItem);
            StatusMessage sm = item.Content as StatusMessage;
            if (sm != null)
            {
                CurrentValue.AwayStatus = sm.AwayStatus;
                CurrentValue.StatusText = sm.StatusText;
                CurrentValue.StatusIndicator = sm.StatusIndicator;
                CurrentValue.IsSignOut = sm.IsSignOut;
                _cancel = true;
            }
            AddNewStatusMessage();
            thePopup.IsOpen = false;
        }

        /// <summary>
        /// Runs when the popup opens: finds the entry matching CurrentValue and puts its text in
        /// the input box, then decides whether to show the typed-text rows.
        /// </summary>
        private void OnListVisible(object sender, EventArgs e)
        {
            //Set textbox text based on message sent.
            StatusMessage sm = FindPreset(CurrentValue);
            // Search order is preset, special, then custom; presets and custom entries must match
            // text and indicator, while special entries need only the text.
            if (sm != null)
            {
                CurrentItem = sm;
                _textBox.Text = CurrentItem.StatusText;
            }
            else
            {
                sm = FindSpecial(CurrentValue);
                if (sm != null)
                {
                    CurrentItem = sm;
                    _textBox.Text = CurrentItem.StatusText;
                }
                else
                {
                    sm = FindCustom(CurrentValue);
                    if (sm != null)
                    {
                        CurrentItem = sm;
                        _textBox.Text = CurrentItem.StatusText;
                    }
                    else if (CurrentValue.AwayStatus == UserAwayStatus.UAS_CUSTOM)
                    {
                        ReplaceCustomOPI(CurrentValue);
                    }
                }
            }

            // Typed-text rows are shown only for text that is non-empty, not a special message and
            // not already a preset.
            if (_textBox.Text == "" || IsSpecial(_textBox.Text))
            {
                ClearUserTextCollection();
            }
            else if ((_presetCVS.View.SourceCollection != null) && (_presetCVS.View.SourceCollection as StatusMessages).ContainsMessageWithText(_textBox.Text))
            {
                ClearUserTextCollection();
            }
            else
            {
                // Both rows carry the same text and differ only in their fixed indicators.
                _userTextAvail.StatusText = _textBox.Text;
                _userTextBusy.StatusText = _textBox.Text;
                SetUserTextCollection();
            }

            RefreshViews();
        }

        /// <summary>
        /// Looks the message up among custom entries by text and indicator and, if found, gives the
        /// entry the message's indicator.
        /// </summary>
        private void ReplaceCustomOPI(StatusMessage sm)
        {
            StatusMessage found = FindCustom(sm);
            
            if (found != null)
            {
                found.StatusIndicator = sm.StatusIndicator;
            }
        }
        
        /// <summary>
        /// Leaving the box copies its text into both typed-text rows and ends edit mode, so the
        /// filters return to their non-editing behaviour.
        /// </summary>
        private void onInputBoxLostFocus(object sender, EventArgs e)
        {
            _userTextAvail.StatusText = _textBox.Text;
            _userTextBusy.StatusText = _textBox.Text;
            IsEditing = false;
        }

        /// <summary>
        /// Selects all text so the next keystroke replaces it, and shows or hides the typed-text
        /// rows just as on popup open, except that empty text leaves the rows as they are.
        /// </summary>
        private void onInputBoxGotFocus(object sender, EventArgs e)
        {
            if (_textBox != null)
            {
                _textBox.SelectAll();
                _textBox.SelectionStart = 0;
                _textBox.SelectionLength = _textBox.Text.Length;
                if ((_presetCVS.View.SourceCollection != null) && (_presetCVS.View.SourceCollection as StatusMessages).ContainsMessageWithText(_textBox.Text))
                {
                    ClearUserTextCollection();
                }
                else if (_textBox.Text == "")
                {
                    return;
                }
                else
                {                    
                    SetUserTextCollection();
                }
            }
        }

        /// <summary>
        /// Shared by the input box and list items: Return applies the typed text, and closing the
        /// popup runs closeMenu, which raises StatusChanged; Escape cancels.
        /// </summary>
        private void onKeyDown(object sender, KeyEventArgs e)
        {
            e.Handled = false;
            // The popup is closed before the text is read; closeMenu reads the same text box.
            if (e.Key == Key.Return)
            {
                thePopup.IsOpen = false;

                // Empty text with Return only closes the popup, and nothing is applied here.
                if (_textBox.Text != "")
                {
                    CurrentValue.StatusText = _textBox.Text;
                    StatusMessage selectedSM = (_listBox.SelectedItem as StatusMessage);
                    if (selectedSM != null)
                    {
                        CurrentValue.IsSignOut = selectedSM.IsSignOut;
                        string invisibleText = WpfUtils.loadStringFromResourceDictionary(SkinManager.Current.CurrentSkin.SkinObject.Resources, "InvisibleMessage", "Invisible");
                        if (_textBox.Text == invisibleText)
                        {
                            CurrentValue.StatusIndicator = StatusMessage.Indicator.None;
                        }
                        else
                            CurrentValue.StatusIndicator = selectedSM.StatusIndicator;
                    }
                    AddNewStatusMessage();
                    e.Handled = true;
                    return;
                }
            }
            else if (e.Key == Key.Escape)
            {
                // _cancel must be set before closing so that closeMenu does not apply the typed
                // text; focus then returns to the header.
                _cancel = true;
                thePopup.IsOpen = false;
                theCurrentStatus.Focus();
            }
        }

        /// <summary>
        /// Delete removes the selected entry from the custom collection and returns focus to the
        /// input box.
        /// </summary>
        private void onListBoxKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete)
            {
                StatusMessage s = (_listBox.SelectedItem as StatusMessage);
                if (s != null)
                {
                    removeStatusMessage(s);
                    _textBox.Focus();
                }
            }
        }


        /// <summary>
        /// True between queuing DoAutocomplete and its finish; it also stops the TextChanged raised
        /// by the completion itself from queuing another.
        /// </summary>
        bool _autoCompleteInQueue = false;
        /// <summary>
        /// Text the user actually typed, excluding any completion tail; used to tell typing forward
        /// from deleting.
        /// </summary>
        string _userTypedText = string.Empty;
        /// <summary>
        /// Queues completion only when the text grew, has no selection and differs from the last
        /// typed text. Example: after "bu", typing "s" gives "bus", which is longer, so completion
        /// runs; backspacing to "bu" is shorter, so it only records "bu".
        /// </summary>
        private void onInputBoxTextChanged(object sender, TextChangedEventArgs e)
        {
            if (_autoCompleteInQueue)
                return;

            // avoid doing autocomplete during backspaces since this
            // will prevent you from actually removing a character
            if (_textBox.Text.Length > 0 &&
                _textBox.SelectionLength == 0 &&
                _userTypedText != _textBox.Text)
            {
                // forward autocomplete request
                if (_textBox.Text.Length > _userTypedText.Length)
                {
                    // Deferred to Background priority so the keystroke finishes processing before
                    // the text is changed.
                    _autoCompleteInQueue = true;
                    Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                        new ZeroArgDelegate(delegate
                        {
                            DoAutocomplete();
                        }));
                    
                }
                else // so backspace just causes no autocomplete to occur
                    _userTypedText = _textBox.Text;
            }
        }

        /// <summary>
        /// Finds the first entry whose text starts with the typed text, ignoring case, searching
        /// the special, preset and custom views in that order, then fills the box with it and
        /// selects the added part.
        /// </summary>
        private void DoAutocomplete()
        {
            // True when the caret is not at the end; no completion is inserted then, so mid-text
            // edits are left alone.
            bool caretNotAtEnd = _textBox.SelectionStart != _textBox.Text.Length;
            _userTypedText = _textBox.Text;


            // autocomplete disclosed status messages
            bool foundAutocompleteMatch = false;
            string autoCompleteMessageText = string.Empty;

            // special
            var view = _specialCVS.View as System.Windows.Data.ListCollectionView;
            // Iterates the filtered view, so only entries that pass the current filter can be
            // completion candidates.
            foreach (StatusMessage sm in view)
            {
                if (sm.StatusText.StartsWith(_userTypedText, StringComparison.OrdinalIgnoreCase))
                {
                    autoCompleteMessageText = sm.StatusText;
                    foundAutocompleteMatch = true;
                    break;
                }
            }

            // preset
            if (!foundAutocompleteMatch)
            {
                view = _presetCVS.View as System.Windows.Data.ListCollectionView;
                foreach (StatusMessage sm in view)
                {
                    if (sm.StatusText.StartsWith(_userTypedText, StringComparison.OrdinalIgnoreCase))
                    {
                        autoCompleteMessageText = sm.StatusText;
                        foundAutocompleteMatch = true;
                        break;
                    }
                }
            }

            // custom
            if (!foundAutocompleteMatch)
            {
                view = _customCVS.View as System.Windows.Data.ListCollectionView;
                foreach (StatusMessage sm in view)
                {
                    if (sm.StatusText.StartsWith(_userTypedText, StringComparison.OrdinalIgnoreCase))
                    {
                        autoCompleteMessageText = sm.StatusText;
                        foundAutocompleteMatch = true;
                        break;
                    }
                }
            }

            // do autocomplete (only when the caret is at the end of the text)
            if (foundAutocompleteMatch && !caretNotAtEnd)
            {
                // Example: typed "bu" matching "Busy" gives text "Busy" with SelectionStart 2 and
                // SelectionLength 2; the match's casing replaces what was typed.
                _textBox.Text = autoCompleteMessageText;
                _textBox.SelectionStart = _userTypedText.Length;
                _textBox.SelectionLength = autoCompleteMessageText.Length - _userTypedText.Length;
				
				// ensure the selection is viewable
                Rect selRect = _textBox.GetRectFromCharacterIndex(_textBox.SelectionStart);
                Rect textRect = _textBox.GetRectFromCharacterIndex(_textBox.Text.Length - 1);
                double selectionStart = selRect.Right;
                double selectionEnd = textRect.Right;
                // If the completed tail is wider than the box, it scrolls so the selection starts
                // 30 pixels from the left edge, deferred to Input priority so the new text is laid
                // out first.
                if (selectionEnd - selectionStart > _textBox.ActualWidth)
                {
                    double scrollToPos = selectionStart - 30;
                    this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new ZeroArgDelegate(delegate
                    {
                        _textBox.ScrollToHorizontalOffset(scrollToPos);
                    } ));
                }
            }
            // Cleared only after all text changes, so the TextChanged events raised above return
            // early.
            _autoCompleteInQueue = false;
        }


        /// <summary>
        /// PreviewKeyDown of the input box: any key except Tab puts the filters in prefix mode,
        /// Down moves focus into the list, and onKeyDown then handles Return and Escape.
        /// </summary>
        private void onInputBoxKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Tab)
                IsEditing = true;
            
            if (e.Key == Key.Down)
            {
                _listBox.Focus();
            }

            onKeyDown(sender, e);
        }

        /// <summary>
        /// After each key, shows or hides the typed-text rows for the current text and refreshes
        /// every view so the prefix filters use the new caret position.
        /// </summary>
        private void onInputBoxKeyUp(object sender, KeyEventArgs e)
        {
            // Special or empty text gets no typed-text rows.
            if (IsSpecial(_textBox.Text) || _textBox.Text == "")
            {
                ClearUserTextCollection();
            }
            else if (_presetCVS.View.SourceCollection == null || !(_presetCVS.View.SourceCollection as StatusMessages).ContainsMessageWithText(_textBox.Text))
            {

                // The indicators are set again here so the two rows always offer Available and
                // Busy.
                if (_textBox.Text != "")
                {
                    _userTextAvail.StatusText = _textBox.Text;
                    _userTextAvail.StatusIndicator = StatusMessage.Indicator.Available;

                    _userTextBusy.StatusText = _textBox.Text;
                    _userTextBusy.StatusIndicator = StatusMessage.Indicator.Busy;
                }
                SetUserTextCollection();
            }
            RefreshViews();
        }

        /// <summary>
        /// Empties the typed-text rows and blanks their text.
        /// </summary>
        private void ClearUserTextCollection()
        {
            if (_userTextCVS.View != null && _userTextCVS.View.SourceCollection != null)
                (_userTextCVS.View.SourceCollection as StatusMessages).Clear();
            _userTextAvail.StatusText = "";
            _userTextBusy.StatusText = "";
			
            if(_userTextCVS.View!=null)
                _userTextCVS.View.Refresh();
        }

        /// <summary>
        /// Rebuilds the typed-text rows: clears them, then inserts busy and then available at index
        /// 0, so the available row ends up first.
        /// </summary>
        private void SetUserTextCollection()
        {
            if (_userTextCVS.View != null && _userTextCVS.View.SourceCollection != null)
                (_userTextCVS.View.SourceCollection as StatusMessages).Clear();
            (_userTextCVS.Source as StatusMessages).Insert(0, _userTextBusy);
            (_userTextCVS.Source as StatusMessages).Insert(0, _userTextAvail);

            if(_userTextCVS.View!=null)
                _userTextCVS.View.Refresh();
        }

        /// <summary>
        /// Binds the input box text one way to the list's SelectedItem.StatusText, replacing any
        /// binding or local text it had.
        /// </summary>
        void resetTextBinding(object sender, MouseEventArgs e)
        {
            Binding b = new Binding();
            b.ElementName = "theListBox";
            b.Path = new System.Windows.PropertyPathConverter().ConvertFromString(@"SelectedItem.StatusText") as PropertyPath;
            b.Mode = BindingMode.OneWay;
            BindingOperations.SetBinding(_textBox, TextBox.TextProperty, b);
        }

        /// <summary>
        /// Linear scan of the preset source that returns the first entry with equal text, compared
        /// ordinally, and equal indicator; returns null when the view or source is absent.
        /// </summary>
        public StatusMessage FindPreset(StatusMessage sm)
        {
            StatusMessage retSm = null;
            if (_presetCVS.View != null && _presetCVS.View.SourceCollection != null)
            {
                StatusMessages source = (_presetCVS.View.SourceCollection as StatusMessages);
                if (source == null)
                {
                    return null;
                }
                foreach (StatusMessage msg in source)
                {
                    if (msg.StatusText == sm.StatusText && msg.StatusIndicator == sm.StatusIndicator)
                    {
                        retSm = msg;
                        break;
                    }
                }
            }
            return retSm;
        }

        /// <summary>
        /// Same as FindPreset over the special messages, but matches on text alone, so any
        /// indicator counts.
        /// </summary>
        public StatusMessage FindSpecial(StatusMessage sm)
        {
            StatusMessage retSm = null;
            if (_specialCVS.View != null && _specialCVS.View.SourceCollection != null)
            {
                StatusMessages source = (_specialCVS.View.SourceCollection as StatusMessages);
                if (source == null)
                {
                    return null;
                }
                foreach (StatusMessage msg in source)
                {
                    if (msg.StatusText == sm.StatusText)
                    {
                        retSm = msg;
                        break;
                    }
                }
            }
            return retSm;

        }

        /// <summary>
        /// Same matching as FindPreset, text and indicator, over the custom messages; the entry
        /// returned is the stored one, so changes to it reach the saved list.
        /// </summary>
        public StatusMessage FindCustom(StatusMessage sm)
        {
            StatusMessage retSm = null;
            if (_customCVS.View != null && _customCVS.View.SourceCollection != null)
            {
                StatusMessages source = (_customCVS.View.SourceCollection as StatusMessages);
                if (source == null)
                {
                    return null;
                }
                foreach (StatusMessage msg in source)
                {
                    if (msg.StatusText == sm.StatusText && msg.StatusIndicator == sm.StatusIndicator)
                    {
                        retSm = msg;
                        break;
                    }
                }
            }
            return retSm;
        }

        /// <summary>
        /// Returns whether any special message has exactly this text.
        /// </summary>
        public bool IsSpecial(string msgtext)
        {
            if (_customCVS.View != null && _customCVS.View.SourceCollection != null)
            {
                StatusMessages source = (_specialCVS.View.SourceCollection as StatusMessages);
                if (source == null)
                {
                    return false;
                }
                foreach (StatusMessage msg in source)
                {
                    if (msg.StatusText == msgtext)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Subscribes the type-ahead filters for one popup session; DetachFilters removes the same
        /// four handlers.
        /// </summary>
        void AttachFilters()
        {
            _presetCVS.Filter += TypeAheadFilter;
            _specialCVS.Filter += TypeAheadFilter;
            _customCVS.Filter += TypeAheadFilterForCustomMessages;
            _signoutCVS.Filter += TypeAheadFilter;
        }
        
        void DetachFilters()
        {
            _presetCVS.Filter -= TypeAheadFilter;
            _specialCVS.Filter -= TypeAheadFilter;
            _customCVS.Filter -= TypeAheadFilterForCustomMessages;
            _signoutCVS.Filter -= TypeAheadFilter;
        }

        /// <summary>
        /// Re-runs the filters on every list; each view is null-checked because a
        /// CollectionViewSource may not have created its view yet.
        /// </summary>
        void RefreshViews()
        {
            if(_signoutCVS.View!=null)
                _signoutCVS.View.Refresh();

            if(_specialCVS.View!=null)
                _specialCVS.View.Refresh();

            if(_customCVS.View!=null)
                _customCVS.View.Refresh();

            if(_userTextCVS.View!=null)
                _userTextCVS.View.Refresh();

            if(_presetCVS.View!=null)
                _presetCVS.View.Refresh();
        }

        /// <summary>
        /// While editing, keeps custom entries whose text starts with the text before the caret,
        /// ignoring case. Otherwise keeps only the newest _maxShow entries by position: with 10
        /// entries, index 5 gives 10 - 5 = 5 &gt; 4 and is hidden, while indexes 6 to 9 are shown.
        /// </summary>
        private void TypeAheadFilterForCustomMessages(object sender, FilterEventArgs e)
        {                            
            StatusMessage s = (e.Item as StatusMessage);            
            if (IsEditing)
            {
                if (s != null && _textBox != null && _textBox.Text!= null)
                {
                    // Only the part before the caret counts, so a selected completion tail does
                    // not narrow the list; for "bu|sy" the prefix is "bu".
                    string userInput = _textBox.Text.Substring(0, _textBox.SelectionStart);

                    // Show when found at index 0 (only match beginning of strings)
                    if (s.StatusText.StartsWith(userInput, StringComparison.OrdinalIgnoreCase))
                    {
                        e.Accepted = true;
                    }
                    else
                    {
                        e.Accepted = false;
                    }
                }
            }
            else
            {
                if (_customCVS.View == null)
                {
                    e.Accepted = false;
                    return;
                }
                StatusMessages orig = (_customCVS.View.SourceCollection as StatusMessages);

                if (orig == null)
                {
                    e.Accepted = false;
                    return;
                }
                
                // An item not found gives index -1, so it passes only when the collection has
                // three or fewer entries.
                int count = orig.Count;                         
                int index = orig.IndexOf(s);
                if (count-index >_maxShow)
                {
                    e.Accepted = false;
                    return;
                }
                e.Accepted = true;
            }
        }

        /// <summary>
        /// Prefix filter for the preset, special and sign-out lists; when not editing it leaves
        /// Accepted unchanged, so every entry is shown.
        /// </summary>
        private void TypeAheadFilter(object sender, FilterEventArgs e)
        {
            if (IsEditing)
            {
                StatusMessage s = (e.Item as StatusMessage);
                if (s != null && _textBox != null && _textBox.Text != null)
                {
                    string userInput = _textBox.Text.Substring(0, _textBox.SelectionStart);

                    // Show when found at index 0 (only match beginning of strings)
                    if (s.StatusText.StartsWith(userInput, StringComparison.OrdinalIgnoreCase))
                    {
                        e.Accepted = true;
                    }
                    else
                    {
                        e.Accepted = false;
                    }
                }
                
            }
        }

        // remove the item and ignore the mouse up that follows the click
        private bool _ignoreMouseUp;

        /// <summary>
        /// Runs on the remove button's mouse-down; it marks the event handled and sets
        /// _ignoreMouseUp so the mouse-up that follows on the same row does not select the row that
        /// was just deleted.
        /// </summary>
        private void removeItem(object sender, MouseEventArgs e)
        {
            Button btn = sender as Button;
            // The button sits inside the item template, so the row is found by walking up the
            // visual tree to the enclosing ListBoxItem.
            ListBoxItem item = WpfUtils.GetVisualParentOfType(btn, typeof(ListBoxItem)) as ListBoxItem;
            if (item != null )
            {
                StatusMessage s = item.Content as StatusMessage;
                if (s != null)
                {
                    _ignoreMouseUp = true;
                    e.Handled = true;
                    removeStatusMessage(s);
                }
            }

        }
        //Used for deletion
        private void removeStatusMessage(StatusMessage sm)
        {
            // Removes the entry, saves the file, and refreshes the view; if the deleted text was
            // the current status, the status falls back to Available and StatusChanged is raised.
            if (_customCVS.View != null && _customCVS.View.SourceCollection != null)
            {                
               (_customCVS.View.SourceCollection as StatusMessages).Remove(sm);
               //list filter not perfect need to persist first
               PersistCustomMessages();
               _customCVS.View.Refresh();

                // Compared on text alone, so deleting an entry with the current text resets the
                // status whatever its indicator.
                if (CurrentValue.StatusText == sm.StatusText) 
                {
                    StatusMessage available = AvailableStatusMessage.Clone() as StatusMessage;
                    CurrentValue = available;
                    CurrentItem = FindPreset(available).Clone() as StatusMessage;
                    _textBox.Text = CurrentValue.StatusText;
                    RaiseStatusChanged();
                }
            }
            else
            {
                 Console.WriteLine("ERROR trying to remove item: _customCVS View/Collection is null");
                 System.Diagnostics.Trace.WriteLineIf(OSUtils.TraceSwitch.TraceError, string.Format("removeStatusMessage: _customCVS View/Collection is null"));
            }
        }
        
        /// <summary>
        /// Appends a custom message stamped with the current time and, once the collection reaches
        /// _maxCount, removes the entry with the earliest LastUsedDate.
        /// </summary>
        private void AddCustomMessage(StatusMessage csm)
        {
            // shouldn't matter whether caller changes isEditing, but just in case
            bool wasEditing = IsEditing;
            csm.LastUsedDate = DateTime.Now;
            int idxToBeRemoved = 0;

            StatusMessages source = _customCVS.Source as StatusMessages;
            if (source != null)
            {
                StatusMessage toBeRemovedSM = null;
                // Forced off during the add so any filter pass caused by the change uses the
                // non-editing rule; the previous value is restored at the end.
                IsEditing = false;
                source.Add(csm);
                if (source.Count >= _maxCount)
                {
                    // remove the oldest message
                    DateTime lastDate = csm.LastUsedDate;
                    // The scan starts from the new message's time, and <= lets later entries win
                    // ties. Example: times 9:00, 8:00 and new 10:00 select 9:00 and then 8:00, and
                    // the 8:00 entry is removed; the new entry is chosen only when no other entry
                    // is older.
                    foreach (StatusMessage tmp in source)
                    {
                        if (tmp.LastUsedDate <= lastDate)
                        {
                            toBeRemovedSM = tmp;
                            lastDate = toBeRemovedSM.LastUsedDate;
                        }
                    }

                    if (toBeRemovedSM != null)
                    {
                        idxToBeRemoved = source.IndexOf(toBeRemovedSM);
                        if (idxToBeRemoved < source.Count)
                        {
                            try
                            {
                                source.RemoveAt(idxToBeRemoved);
                            }
                            catch (ArgumentOutOfRangeException)
                            {
                                Console.WriteLine("idx {0} out of range {1}", idxToBeRemoved, toBeRemovedSM.statusText);
                            }
                        }
                        else
                        {
                            Console.WriteLine("idx {0} < {0} when removing {1}", idxToBeRemoved, source.Count, toBeRemovedSM.statusText);
                        }
                    }
                    else
                    {
                        Console.WriteLine("nothing to remove count={0}", source.Count);
                    }
                }
            }
            IsEditing = wasEditing;
        }

        /// <summary>
        /// Records CurrentValue as a custom message unless it is a sign-out or already matches a
        /// preset, special or custom entry. Because text and indicator are both compared, the same
        /// text with a different indicator is saved as a separate entry.
        /// </summary>
        private void AddNewStatusMessage()
        {
            if (CurrentValue.IsSignOut == false)
            {
                StatusMessage s = new CustomStatusMessage(CurrentValue.StatusText, CurrentValue.StatusIndicator);
                StatusMessage sm = FindPreset(s);
                if (sm == null)
                {
                    sm = FindSpecial(s);
                    if (sm == null)
                    {
                        sm = FindCustom(s);
                        if (sm == null)
                        {
                            // AddCustomMessage does not write the file itself, so the save happens
                            // here.
                            AddCustomMessage(s);
                            PersistCustomMessages();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes the whole custom source collection to the current user's folder; it needs a
        /// non-null CurrentUser and a created custom view.
        /// </summary>
        private void PersistCustomMessages()
        {
            StringBuilder sb = new StringBuilder(SessionManager.Current.CurrentUser.UserFolderPath);
            sb.Append("\\");
            sb.Append(statusdatafile);
            SerializeHelper<StatusMessages>.Save(sb.ToString(), _customCVS.View.SourceCollection as StatusMessages);
        }
    }
}

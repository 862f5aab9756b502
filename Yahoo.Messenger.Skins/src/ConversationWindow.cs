/*
 * Manages tabbed chat windows, where each window holds a collection of ConversationInfo tabs shown
 * through a CollectionViewSource. The view's current item drives CurrentConversationInfo, which in
 * turn sets the title, the status messages, the color and the input focus. A static list of every
 * open window is kept in order of recent use. Placement, lookup, merging (Implode), splitting
 * (Explode) and the closing of windows emptied by tab drags all work across that list. Commands
 * come from two sources: class bindings registered once in the static constructor, and per-window
 * bindings for the handlers that need the window's current tab. A voice call starts with a
 * one-second countdown timer that places the call when it reaches zero.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Yahoo.Messenger.SelreVio;
using Yahoo.Shared;

namespace Yahoo.Messenger.Skins
{

	/// <summary>
	/// Interaction logic for ConversationWindow.xaml
	/// </summary>
	public partial class ConversationWindow : YmDefaultBaseWindow
	{
		#region static methods/data

		/// <summary>
		/// Anchor point for placing new windows; _startingPoint is reset to it whenever the cascade
		/// restarts or the main window moves.
		/// </summary>
		private static Point _initialStartingPoint = new Point(10.0, 10.0);
		/// <summary>
		/// Where the next constructed window will be placed; each constructor moves it on by (150,
		/// 20) to produce the cascade.
		/// </summary>
		private static Point _startingPoint = new Point(10.0, 10.0);

		/// <summary>
		/// Anchors new windows beside the main window, on its left if it sits too close to the
		/// right edge of the work area. Example: work area right edge 1600, main window Left 1300
		/// and width 250 gives a threshold of 1600 - 450 = 1150; since 1300 &gt; 1150, X becomes
		/// 1300 - 450 = 850. With Left 100, X becomes 100 + 250 - 50 = 300, overlapping the main
		/// window by 50. The sender must be a Window or the cast throws.
		/// </summary>
		public static void OnMainWindowLocationChanged(object sender, EventArgs e)
		{
			Window mainWindow = (Window)sender;
			double rightWorkBorder = SystemParameters.WorkArea.Right;
			if (mainWindow.Left > rightWorkBorder - (mainWindow.ActualWidth + 200.0))
				_initialStartingPoint.X = mainWindow.Left - (mainWindow.ActualWidth + 200.0);
			else
				_initialStartingPoint.X = mainWindow.Left + mainWindow.ActualWidth - 50.0;
			_initialStartingPoint.Y = mainWindow.Top;

			// Restarts the cascade so the next new window appears at the fresh anchor.
			_startingPoint = _initialStartingPoint;
		}

		/// <summary>
		/// Runs once a tab drag finishes, so windows whose tabs were all dragged away are closed
		/// only after the drop.
		/// </summary>
		private static void TabDragHelper_TabDragComplete(object sender, EventArgs e)
		{
			CloseAnyEmptyWindows();
		}

		private static void CloseAnyEmptyWindows()
		{
			// Walks from the end so that, if closing a window removes it from AllWindows, the
			// indices not yet visited do not shift.
			for (int index = AllWindows.Count - 1; index >= 0; index--)
			{
				ConversationWindow window = AllWindows[index];

				if (window.AllConversationInfo.Count == 0)
					window.Close();
			}
		}

		/// <summary>
		/// Pairs an include mask and an exclude mask of modes with the window size used when
		/// ConversationInfo.CheckModes accepts a mode against them.
		/// </summary>
		private struct ConversationWindowModeIdentity
		{
			public ConversationWindowModeIdentity(ConversationWindowModes include, ConversationWindowModes exclude, Size size)
			{
				IncludeModes = include;
				ExcludeModes = exclude;
				Size = size;
			}

			public ConversationWindowModes IncludeModes;
			public ConversationWindowModes ExcludeModes;
			public Size Size;
		}

		/// <summary>
		/// Size table filled in the static constructor; lookups stop at the first entry that
		/// matches, so its order decides which size wins.
		/// </summary>
		private static List<ConversationWindowModeIdentity> _conversationControlSizes = null;

		/// <summary>
		/// Scans the table in order and returns the size of the first entry CheckModes accepts for
		/// the mode. Returns 326 by 326 when no entry matches.
		/// </summary>
		public static Size GetSizeForMode(ConversationWindowModes mode)
		{
			foreach (ConversationWindowModeIdentity id in _conversationControlSizes)
			{
				if (ConversationInfo.CheckModes(mode, id.IncludeModes, id.ExcludeModes))
					return id.Size;
			}
			return new Size(326,326);
		}

		/// <summary>
		/// Same ordered scan as GetSizeForMode, but returns the position of the matching entry, or
		/// -1 when none matches. Both methods must read the same table order for an index to line
		/// up with a size.
		/// </summary>
		private int GetBestIndexForMode(ConversationWindowModes mode)
		{
			int index = 0;
			foreach (ConversationWindowModeIdentity id in _conversationControlSizes)
			{
				if (ConversationInfo.CheckModes(mode, id.IncludeModes, id.ExcludeModes))
					return index;
				index++;
			}
			return -1;
		}

		/// <summary>
		/// Runs once per type: it builds the size table, registers the class command bindings that
		/// apply to every instance of the named types, sets the default anchor and subscribes to
		/// the end of tab drags.
		/// </summary>
		static ConversationWindow()
		{
			_conversationControlSizes = new List<ConversationWindowModeIdentity>();
			// Entries that combine share with other modes come first, and the plain None entry
			// comes last, so the broader masks do not shadow the narrower ones.
			_conversationControlSizes.Add(new ConversationWindowModeIdentity(ConversationWindowModes.Video | ConversationWindowModes.Share, ConversationWindowModes.None, new Size(1000, 800)));
			_conversationControlSizes.Add(new ConversationWindowModeIdentity(ConversationWindowModes.Text | ConversationWindowModes.Share, ConversationWindowModes.None, new Size(1000, 800)));
			_conversationControlSizes.Add(new ConversationWindowModeIdentity(ConversationWindowModes.Share, ConversationWindowModes.None, new Size(800, 600)));
			_conversationControlSizes.Add(new ConversationWindowModeIdentity(ConversationWindowModes.Text | ConversationWindowModes.Video, ConversationWindowModes.None, new Size(900, 600)));
			_conversationControlSizes.Add(new ConversationWindowModeIdentity(ConversationWindowModes.Text | ConversationWindowModes.Voice, ConversationWindowModes.None, new Size(640, 500)));
			_conversationControlSizes.Add(new ConversationWindowModeIdentity(ConversationWindowModes.Video, ConversationWindowModes.None, new Size(600, 600)));
			_conversationControlSizes.Add(new ConversationWindowModeIdentity(ConversationWindowModes.Voice, ConversationWindowModes.None, new Size(400, 500)));
			_conversationControlSizes.Add(new ConversationWindowModeIdentity(ConversationWindowModes.Text, ConversationWindowModes.None, new Size(400, 280)));
			_conversationControlSizes.Add(new ConversationWindowModeIdentity(ConversationWindowModes.None, ConversationWindowModes.None, new Size(400, 125)));

            // Commands bound on ConversationAreaControl reach their handlers with that control as
            // the sender. This is why the helper methods below cast the sender to
            // ConversationAreaControl and read the window from its DataContext.
            CommandManager.RegisterClassCommandBinding(typeof(ConversationAreaControl), new CommandBinding(ConversationWindowCommands.CancelAddShareItems, CancelAddShareItems_Execute));
            CommandManager.RegisterClassCommandBinding(typeof(ConversationAreaControl), new CommandBinding(ConversationWindowCommands.DoneAddingShareItems, DoneAddingShareItems_Execute));
            CommandManager.RegisterClassCommandBinding(typeof(ConversationAreaControl), new CommandBinding(ConversationWindowCommands.ToggleShareSearchMode, ToggleShareSearchMode_Execute));
            // Commands bound on ConversationWindow get the window itself as the sender.
            CommandManager.RegisterClassCommandBinding(typeof(ConversationWindow), new CommandBinding(ConversationWindowCommands.ToggleMessageHistory, ToggleMessageHistory_Execute));
			CommandManager.RegisterClassCommandBinding(typeof(ConversationWindow), new CommandBinding(ConversationWindowCommands.ToggleTimeStamps, ToggleTimeStamps_Execute));
			CommandManager.RegisterClassCommandBinding(typeof(ConversationWindow), new CommandBinding(ConversationWindowCommands.CloseConversation, CloseConversation_Execute, CloseConversation_CanExecute));
            CommandManager.RegisterClassCommandBinding(typeof(ConversationAreaControl), new CommandBinding(ConversationWindowCommands.SendMessage, SendMessage_Execute));
            CommandManager.RegisterClassCommandBinding(typeof(ConversationAreaControl), new CommandBinding(ConversationWindowCommands.ToggleFullScreen, ToggleFullScreen_Execute, FullScreenCommand_CanExecute));
            CommandManager.RegisterClassCommandBinding(typeof(ConversationAreaControl), new CommandBinding(ConversationWindowCommands.EnterFullScreen, EnterFullScreen_Execute, FullScreenCommand_CanExecute));
            CommandManager.RegisterClassCommandBinding(typeof(ConversationAreaControl), new CommandBinding(ConversationWindowCommands.ExitFullScreen, ExitFullScreen_Execute, FullScreenCommand_CanExecute));
			CommandManager.RegisterClassCommandBinding(typeof(ConversationAreaControl), new CommandBinding(ConversationWindowCommands.IgnoreContact, IgnoreContact_Execute));
			// Bound on the base window type, so merging and splitting can be started from any
			// window derived from YmDefaultBaseWindow, not only from a chat window.
			CommandManager.RegisterClassCommandBinding(typeof(YmDefaultBaseWindow), new CommandBinding(ConversationWindowCommands.Explode, Explode_Execute, Explode_CanExecute));
			CommandManager.RegisterClassCommandBinding(typeof(YmDefaultBaseWindow), new CommandBinding(ConversationWindowCommands.Implode, Implode_Execute, Implode_CanExecute));
			CommandManager.RegisterClassCommandBinding(typeof(ConversationWindow), new CommandBinding(ConversationWindowCommands.PreviousTab, PreviousTab_Execute, PreviousTab_CanExecute));
			CommandManager.RegisterClassCommandBinding(typeof(ConversationWindow), new CommandBinding(ConversationWindowCommands.NextTab, NextTab_Execute, NextTab_CanExecute));
            // Call commands
            CommandManager.RegisterClassCommandBinding(typeof(ConversationAreaControl), new CommandBinding(ConversationWindowCommands.CancelCallCountdown, CancelCallCountdown_Execute, CancelCallCountdown_CanExecute));
            // These call commands reach their handlers with the conversation area control as
            // sender; the handlers find the window from the event's original source instead.
            CommandManager.RegisterClassCommandBinding(typeof(ConversationAreaControl), new CommandBinding(ConversationWindowCommands.CallPC, CallPC_Execute, CallPC_CanExecute));
            CommandManager.RegisterClassCommandBinding(typeof(ConversationAreaControl), new CommandBinding(ConversationWindowCommands.ToggleCallHold, ToggleCallHold_Execute, ToggleCallHold_CanExecute));
            CommandManager.RegisterClassCommandBinding(typeof(ConversationAreaControl), new CommandBinding(ConversationWindowCommands.EndCall, EndCall_Execute, EndCall_CanExecute));
            // Input bindings
            CommandManager.RegisterClassInputBinding(typeof(ConversationAreaControl), new InputBinding(ConversationWindowCommands.ToggleMessageHistory, new KeyGesture(Key.F3)));
            CommandManager.RegisterClassInputBinding(typeof(ConversationAreaControl), new InputBinding(ConversationWindowCommands.EnterFullScreen, new KeyGesture(Key.F, ModifierKeys.Control)));
            CommandManager.RegisterClassInputBinding(typeof(ConversationAreaControl), new InputBinding(ConversationWindowCommands.ExitFullScreen, new KeyGesture(Key.Escape)));

			// Default anchor used until the main window reports its location through
			// OnMainWindowLocationChanged.
			_initialStartingPoint.X = 400;
			_initialStartingPoint.Y = 200;
			_startingPoint = _initialStartingPoint;

			// This is for notifying the windows of when the drag begins and ends,
			// which is used to alter their appearance in somw way, or do something
			// comepletely different, like close.
			ConversationWindowTabDragHelper.TabDragComplete +=new EventHandler(TabDragHelper_TabDragComplete);
        }

		#endregion static methods/data

		#region constructors/Loaded/Unloaded/etc...

		/// <summary>
		/// Used by Explode to move an existing tab into a new window: the same ConversationInfo
		/// object is added, with no copy made. this() runs first, so the collection handlers are
		/// already hooked when the add happens.
		/// </summary>
		public ConversationWindow(ConversationInfo info) : this()
		{
			Trace.WriteLineIf(OSUtils.TraceSwitch.TraceInfo, string.Format("creating new ConversationWindow(ConversationInfo) for {0}", info.SourceConversation.OtherParty.DisplayText));
			AllConversationInfo.Add(info);
		}
		/// <summary>
		/// Wraps the conversation in a new ConversationInfo through AddOrMoveConversation, which
		/// also makes it the current tab because none is current yet.
		/// </summary>
		public ConversationWindow(Conversation conv) : this()
		{
			Trace.WriteLineIf(OSUtils.TraceSwitch.TraceInfo, string.Format("creating new ConversationWindow for {0}", conv.OtherParty.DisplayText));
			AddOrMoveConversation(conv);
		}

		// different conversation info windows that fill in this window, accessible by
		// a drop down box or by tabbing through the list, something
		private ConversationInfoCollection _allConversationInfo = new ConversationInfoCollection();

		// Accessors
		protected double _callCountdownTimeInSeconds = 3.0;

		// do not instantiate a confersation window without a conversation info/conversation
		protected ConversationWindow()
		{
			// The window joins the static list before anything else, so cascade placement and the
			// lookups across windows see it at once.
			AllWindows.Add(this);
			this.Loaded += new RoutedEventHandler(ConversationWindow_Loaded);
			this.Unloaded += new RoutedEventHandler(ConversationWindow_Unloaded);
			this.PreviewMouseDown += new MouseButtonEventHandler(ConversationWindow_PreviewMouseDown);

			// Loads the XAML, so named elements such as theMenuView and displayPopup exist for the
			// code that follows.
			InitializeComponent();

			// Mode changes resize the window; collection changes close it once the last tab is
			// gone.
			AllConversationInfo.ConversationInfoModeChanged += new EventHandler<ConversationInfoModeChangedEventArgs>(Conversations_ConversationModeChanged);
			AllConversationInfo.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(Conversations_CollectionChanged);

			// place the window somewhere reasonable, if there are any other convesration windows open
			if (_startingPoint.X > (SystemParameters.WorkArea.Width - 250) || _startingPoint.Y > (SystemParameters.WorkArea.Height - 150))
			{
				// If the cascade has come within 250 px of the work area's right edge or 150 px of
				// its bottom, it restarts at the anchor shifted by (75, 150). Example: in a 1280
				// by 1024 work area, a starting X of 1100 is past 1030, so the window opens at the
				// default anchor plus the shift, (475, 350).
				_startingPoint = _initialStartingPoint;
				_startingPoint.Offset(75, 150);
			}

			this.Left = _startingPoint.X;
			this.Top = _startingPoint.Y;

			// for the next window we use a cascading look
			_startingPoint.Offset(150, 20);

			// add in bindings for instance commands (as opposed to the class bindings defined statically above)
			AddInstanceBindings();

			SessionManager.Current.AddedToIgnoreList += new EventHandler<YMAOManaged.AddedToIgnoreListArgs>(Current_AddedToIgnoreList);
		}

		/// <summary>
		/// The first mouse press activates the window, which clicks alone would not do while
		/// OnSourceInitialized has set WS_EX_NOACTIVATE. The handler then removes itself, so only
		/// the first press is handled this way. Handled stays false so the click still reaches the
		/// element under the mouse.
		/// </summary>
		static void ConversationWindow_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			ConversationWindow conversationWindow = sender as ConversationWindow;
			if (conversationWindow != null)
			{
				conversationWindow.Activate();
				conversationWindow.PreviewMouseDown -= ConversationWindow_PreviewMouseDown;
			}

			e.Handled = false;
		}

		/// <summary>
		/// Before the window is first shown, this selects the first tab if none is current. It then
		/// adds WS_EX_NOACTIVATE and Topmost so the new window appears above others without taking
		/// focus. OnActivated removes both once the window is really activated.
		/// </summary>
		protected override void OnSourceInitialized(EventArgs e)
		{
			if (CurrentConversationInfo == null && ConversationInfoCvs != null && ConversationInfoCvs.View != null)
				ConversationInfoCvs.View.MoveCurrentToFirst();

			System.Windows.Interop.HwndSource source = PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource;
			if (source != null)
			{
				// Get this window's handle
				IntPtr hwnd = source.Handle;
				int exStyle = Win32.GetWindowLong(hwnd, Win32.GWL_EXSTYLE);
				Win32.SetWindowLong(hwnd, Win32.GWL_EXSTYLE, exStyle | Win32.WS_EX_NOACTIVATE);

				Topmost = true;
			}

			base.OnSourceInitialized(e);
		}

		/// <summary>
		/// ORs the given mode bits into the current tab before showing, so bits already set stay
		/// set. A current tab must exist.
		/// </summary>
		public void Show(ConversationWindowModes mode)
		{
			CurrentConversationInfo.Mode |= mode;
			base.Show();
		}

		/// <summary>
		/// When SkipActivation was set (GetWindow does this for background shows), the move to the
		/// front, focus, title and pending-flag updates are skipped. The flag is reset at the end,
		/// so only one activation is skipped. The no-activate style and Topmost are cleared either
		/// way.
		/// </summary>
		protected override void OnActivated(EventArgs e)
		{
			if (!SkipActivation)
			{
				base.OnActivated(e);
                LastInteractiveWindow = this;
                // Index 0 of AllWindows is the most recently used window; Implode and Explode fall
                // back to it when no source window is found.
                MoveWindowToIndex(this, 0);
				// Focus is only requested once the conversation area control has loaded, and the
				// request is deferred through the dispatcher.
				if (_cac != null)
					InvokeFocusCurrentConversationInputArea();

				if (CurrentConversationInfo != null)
				{
					if (CurrentConversationInfo.SourceConversation != null && CurrentConversationInfo.SourceConversation.OtherParty != null)
						SetWindowTitle(CurrentConversationInfo.SourceConversation.OtherParty.DisplayText);
					// Looking at the tab counts as reading it, so its pending-message flash is
					// cleared.
					CurrentConversationInfo.HasPendingMessages = false;
				}
			}

			System.Windows.Interop.HwndSource source = PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource;
			if (source != null)
			{
				// Get this window's handle
				IntPtr hwnd = source.Handle;
				int exStyle = Win32.GetWindowLong(hwnd, Win32.GWL_EXSTYLE);
			    Win32.SetWindowLong(hwnd, Win32.GWL_EXSTYLE, exStyle & ~Win32.WS_EX_NOACTIVATE);
			}
			Topmost = false;
            SkipActivation = false;
		}
		/// <summary>
		/// Builds the taskbar title from the shown contact name and the tab count. One tab gives
		/// just the name. Two tabs use the "and 1 other" format. More tabs use the "and N others"
		/// format, with N = count - 1, so 4 tabs give the name with 3. Both format strings come
		/// from the skin resources, with built-in fallbacks.
		/// </summary>
		private void SetWindowTitle(string name)
		{
			if (AllConversationInfo != null)
			{
				if (AllConversationInfo.Count == 1)
				{
					Title = name;
				}
				else
				{
					string titleFormat;
					if (AllConversationInfo.Count == 2)
					{
						titleFormat = SkinManager.loadStringFromSkinResourceDictionary("TaskbarConversationCountTwo", "{0} and 1 other - Yahoo! Messenger");
						Title = string.Format(titleFormat, name);
					}
					else
					{
						titleFormat = SkinManager.loadStringFromSkinResourceDictionary("TaskbarConversationCountMultiple", "{0} and {1} others - Yahoo! Messenger");
						Title = string.Format(titleFormat, name, AllConversationInfo.Count - 1);
					}
				}
			}
			else
			{
				Title = SkinManager.loadStringFromSkinResourceDictionary("YahooMessengerForVista", "Yahoo! Messenger");
			}
		}

		/// <summary>
		/// Minimizing sends the window to the back of AllWindows (index -1 is treated as the last
		/// position). Restoring brings it to the front and refocuses the input area. Maximized
		/// causes no reordering.
		/// </summary>
		protected override void OnStateChanged(EventArgs e)
		{
			base.OnStateChanged(e);

			switch (WindowState)
			{
			case WindowState.Minimized:
				MoveWindowToIndex(this, -1);
				break;
			case WindowState.Normal:
				MoveWindowToIndex(this, 0);
				if (_cac != null)
					InvokeFocusCurrentConversationInputArea();
				break;
			}
		}

		/// <summary>
		/// Collects the matching tabs first and closes them afterwards, because CloseConversation
		/// removes items from AllConversationInfo and changing a collection while enumerating it
		/// throws.
		/// </summary>
		void Current_AddedToIgnoreList(object sender, YMAOManaged.AddedToIgnoreListArgs e)
		{
            ArrayList ciList = new ArrayList();
            foreach (ConversationInfo ci in this.AllConversationInfo)
            {
                if (ci.SourceConversation.OtherParty.BaseUser.Equals(e.user))
                {
                    ciList.Add(ci);
                }                
            }
            foreach (ConversationInfo info in ciList)
            {
                this.CloseConversation(info);
            }
		}

		/// <summary>
		/// These handlers act on this window's CurrentConversationInfo, so they are bound per
		/// instance rather than through the static class bindings.
		/// </summary>
		private void AddInstanceBindings()
		{
			this.CommandBindings.Add(new CommandBinding(MessageCommands.Buzz, Buzz_Execute, Buzz_CanExecute));
			this.CommandBindings.Add(new CommandBinding(BaseWindowCommands.ShowMenu, AppCommands_ShowMenu_Execute));
			this.CommandBindings.Add(new CommandBinding(YmAppCommands.ToggleStealthSetting, ToggleStealthSetting_Execute));
			this.CommandBindings.Add(new CommandBinding(ConversationWindowCommands.ReportAsSpam, ReportAsSpam_Execute, ReportAsSpam_CanExecute));
            this.CommandBindings.Add(new CommandBinding(ConversationWindowCommands.ReportAbuse, ReportAbuse_Execute));
			this.CommandBindings.Add(new CommandBinding(ConversationWindowCommands.ToggleText, ToggleText_Execute));
			// call/text
			this.CommandBindings.Add(new CommandBinding(ConversationWindowCommands.ToggleCall, ToggleCall_Execute, ToggleCall_CanExecute));
			// file transfer
			this.CommandBindings.Add(new CommandBinding(ConversationWindowCommands.StartFileTransfer, StartFileTransfer_Execute, StartFileTransfer_CanExecute));
		}

		/// <summary>
		/// Filled in by the Loaded handlers of template elements, and null until those elements
		/// load.
		/// </summary>
		private ItemsControl _tabs;
		private Panel _overlay;
		private Viewbox _overlayViewbox;

		private void OnTabsLoaded(object sender, RoutedEventArgs e) { _tabs = sender as ItemsControl; }
		private void OnOverlayLoaded(object sender, RoutedEventArgs e) { _overlay = sender as Panel; }
		private void OnOverlayViewboxLoaded(object sender, RoutedEventArgs e) { _overlayViewbox = sender as Viewbox; }

		/// <summary>
		/// Creates the CollectionViewSource after the base initialization. Its property setter
		/// attaches a listener for View changes, so CurrentChanged gets hooked as soon as the view
		/// exists.
		/// </summary>
		protected override void OnInitialized(EventArgs e) {
			base.OnInitialized(e);

			// The WPF spell checker is configured to always be on, so since we're
			// using different spell check configuration settings, we need to override
			// the default always on setting and then we're back in
			// control of when the thing can be on and when it gets turned off.

			// because the yml langauge we use allows for control
			// over the "dictionary" used for spell checking, we
			// ignore the builtin languate settings that can cause
			// a new dictionary to be dragged in
			System.Windows.Documents.EditingCommands.IgnoreSpellingError.Execute("fyi", this);

			// a CollectionViewSource is used for the ConversationInfo collection; this allows
			// MoveCurrentTo() and MoveCurrentToFirst() to behave
			ConversationInfoCvs = new CollectionViewSource();
			// Assigning Source makes the CollectionViewSource produce a View;
			// ConversationInfoCvs_ViewChanged then hooks that view and selects the current tab.
			ConversationInfoCvs.Source = AllConversationInfo;
			RaisePropertyChanged("ConversationInfoCvs");
		}

		/// <summary>
		/// The first sizing is applied directly without animation, because Width and Height may
		/// still be NaN before any explicit size is set.
		/// </summary>
		private void ConversationWindow_Loaded(object sender, RoutedEventArgs e)
		{
			UpdateWindowSizeBasedOnModes(false);

			Topmost = false;
		}

		/// <summary>
		/// Re-attaches the overlapped popup to this window. It clears the popup's owner, places it
		/// relative to this window through a one-way PlacementTarget binding, resets it, and
		/// rebinds its DataContext to the current tab's other party. Because the DataContext is
		/// bound through a property path, the popup follows later tab changes on its own.
		/// </summary>
		public void Reset() {
			OverlappedWindow owController = FindName("displayPopup") as OverlappedWindow;
			if (owController == null){
				Console.WriteLine("OW is null");
				return;
			}
			owController.Owner = null;
			owController.Placement = System.Windows.Controls.Primitives.PlacementMode.Relative;
			Binding bindPopUpOwner = new Binding();
			bindPopUpOwner.Source = this;
			bindPopUpOwner.Mode = BindingMode.OneWay;
			BindingOperations.SetBinding(owController, OverlappedWindow.PlacementTargetProperty, bindPopUpOwner);
			owController.Reset();
			owController.DataContext = null;
			// Bind current ci to OverlappedWindow
			Binding bindDataContext = new Binding();
			bindDataContext.Path = new PropertyPathConverter().ConvertFromString("CurrentConversationInfo.SourceConversation.OtherParty") as PropertyPath;
			bindDataContext.Source = this;
			bindDataContext.Mode = BindingMode.OneWay;
			BindingExpressionBase overlappedControlBindingExpressionBase = BindingOperations.SetBinding(owController, DataContextProperty, bindDataContext);

			overlappedControlBindingExpressionBase.UpdateSource();
			Console.WriteLine("ow datacontext is {0} owner is {1}", overlappedControlBindingExpressionBase.Status.ToString(), Title);

			Console.WriteLine("currconvo is {0}", CurrentConversationInfo.SourceConversation.OtherParty.DisplayText);
		}

		/// <summary>
		/// Only the current tab's conversation is subscribed (see the CurrentConversationInfo
		/// setter), so the status messages updated here belong to the tab on screen. Property names
		/// are matched by prefix.
		/// </summary>
		private void CurrentConversation_OtherPartyPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (e.PropertyName.Length!=0)
			{
				if (e.PropertyName.StartsWith("IsOnline")){
					Conversation conv = CurrentConversationInfo.SourceConversation;
					OtherPartyStatusMessage statusMessage = conv.Messages.FindMessage<OtherPartyStatusMessage>();
					if (statusMessage != null && conv != null)
					{
						if (!conv.OtherParty.IsOnline)
						{
							// Going offline shows the status message as a fresh sign-out notice;
							// coming online hides it. The timestamp is refreshed in both cases.
							statusMessage.IsHistorical = false;
							statusMessage.TimeStamp = System.DateTime.Now;
							statusMessage.IsVisible = true;
							statusMessage.JustSignedOut = true;
						}
						else
						{
							statusMessage.TimeStamp = System.DateTime.Now;
							statusMessage.IsVisible = false;
							statusMessage.JustSignedOut = false;
						}
						// move it to the end
						conv.Messages.Remove(statusMessage);
						conv.Messages.Add(statusMessage);
					}
				}
				else if (e.PropertyName.StartsWith("IsMobile")){
					Conversation conv = CurrentConversationInfo.SourceConversation;
					BuddyIsMobileMessage isMobileMessage = conv.Messages.FindMessage<BuddyIsMobileMessage>();
					if (isMobileMessage != null)
					{
						// The mobile notice is shown only while the other party is mobile, and it
						// is likewise moved to the end.
						isMobileMessage.IsVisible = conv.OtherParty.IsMobile;
						isMobileMessage.TimeStamp = System.DateTime.Now;
						// move it to the end
						conv.Messages.Remove(isMobileMessage);
						conv.Messages.Add(isMobileMessage);
					}
				}
			}
		}
		private void ConversationWindow_Unloaded(object sender, RoutedEventArgs e)
		{
			// Unhooks this window's own lifecycle handlers so a closed window no longer reacts to
			// them.
			this.Loaded -= new RoutedEventHandler(ConversationWindow_Loaded);
			this.Unloaded -= new RoutedEventHandler(ConversationWindow_Unloaded);
			this.PreviewMouseDown -= new MouseButtonEventHandler(ConversationWindow_PreviewMouseDown);

			// Clearing the current tab detaches its message and property handlers. Clearing the
			// CollectionViewSource unhooks the view's CurrentChanged through the property setter.
			CurrentConversationInfo = null;
			ConversationInfoCvs = null;
            // The collection handlers are removed before the tabs are closed, so removing the last
            // tab does not call Close again on a window that is already unloading.
            AllConversationInfo.ConversationInfoModeChanged -= new EventHandler<ConversationInfoModeChangedEventArgs>(Conversations_ConversationModeChanged);
            AllConversationInfo.CollectionChanged -= new System.Collections.Specialized.NotifyCollectionChangedEventHandler(Conversations_CollectionChanged);

            // remove all the ci's
            for (int i = AllConversationInfo.Count - 1; i >= 0; i--){
                // Goes backwards because CloseConversation removes each tab from the collection
                // being indexed.
                CloseConversation(AllConversationInfo[i]);
            }
            AllConversationInfo.Clear();

			// Resets the cascade once the window leaves the list. With no windows left, it goes
			// back to the anchor. Otherwise the next window goes 250 px right of and 20 px below
			// the last window in the list: a last window at (500, 300) puts the next one at (750,
			// 320).
			AllWindows.Remove(this);
			if (AllWindows.Count == 0)
			{
				_startingPoint = _initialStartingPoint;
			}
			else
			{
				ConversationWindow last;
				last = AllWindows[AllWindows.Count - 1];
				if (last != null)
				{
					_startingPoint.X = last.Left + 250;
					_startingPoint.Y = last.Top + 20;
				}
			}
			SessionManager.Current.AddedToIgnoreList -= new EventHandler<YMAOManaged.AddedToIgnoreListArgs>(Current_AddedToIgnoreList);

		    //autoclear openpopup flag
			// Drops the popup's owner reference so the popup no longer points at this window.
			OverlappedWindow owController = FindName("displayPopup") as OverlappedWindow;
			if (owController == null){
				Console.WriteLine("OW is null");
			}else if (owController.Owner != null){
				owController.Owner = null;
			}

			// trim mem consumption
			OSUtils.TrimWorkingSetDelayed(1000);
		}

	    #endregion constructors/Loaded/Unloaded/etc...

		#region properties

		/// <summary>
		/// Backing field for SkipActivation.
		/// </summary>
		private bool _skipActivation = false;

		protected override bool IsAddContactUserIDEditable
		{
			get { return false; }
		}

		private CollectionViewSource _conversationInfoCvs;
		private ICollectionView _conversationInfoCollectionView;

		/// <summary>
		/// When a different CollectionViewSource is assigned, the setter detaches the View-change
		/// listener and the CurrentChanged hook from the old one, then listens to the new one.
		/// Assigning null (as Unloaded does) only detaches. Setting the same instance again does
		/// nothing.
		/// </summary>
		public CollectionViewSource ConversationInfoCvs
		{
			get { return _conversationInfoCvs; }
			protected set
			{
				if (_conversationInfoCvs != value)
				{
					DependencyPropertyDescriptor viewDPD = DependencyPropertyDescriptor.FromProperty(CollectionViewSource.ViewProperty, typeof(CollectionViewSource));

					if (_conversationInfoCvs != null)
					{
						viewDPD.RemoveValueChanged(_conversationInfoCvs, ConversationInfoCvs_ViewChanged);

						if (_conversationInfoCollectionView != null)
						{
							HookCollectionView(_conversationInfoCollectionView, false);
							_conversationInfoCollectionView = null;
						}
					}

					_conversationInfoCvs = value;

					if (_conversationInfoCvs != null)
					{
						viewDPD.AddValueChanged(_conversationInfoCvs, ConversationInfoCvs_ViewChanged);
					}
				}
			}
		}
		/// <summary>
		/// Moves the CurrentChanged hook from the previous view to the new one. It then selects the
		/// current tab in the new view so the view's current item matches CurrentConversationInfo.
		/// </summary>
		private void ConversationInfoCvs_ViewChanged(object sender, EventArgs e)
		{
			if (_conversationInfoCollectionView != null)
				HookCollectionView(_conversationInfoCollectionView, false);

			_conversationInfoCollectionView = _conversationInfoCvs.View;

			if (_conversationInfoCollectionView != null)
			{
				HookCollectionView(_conversationInfoCollectionView, true);
				SetCurrentConversationInfo(CurrentConversationInfo);
			}
		}
		/// <summary>
		/// Adds or removes the CurrentChanged handler and ignores a null view. Removing with a new
		/// delegate works because delegates compare by target and method.
		/// </summary>
		private void HookCollectionView(ICollectionView view, bool bHook)
		{
			if (view != null)
			{
				if (bHook)
				{
					view.CurrentChanged += new EventHandler(ConversationInfoCvs_CurrentChanged);
				}
				else
				{
					view.CurrentChanged -= new EventHandler(ConversationInfoCvs_CurrentChanged);
				}
			}
		}
		private void ConversationInfoCvs_CurrentChanging(object sender, System.ComponentModel.CurrentChangingEventArgs e)
		{
		}
		/// <summary>
		/// The view's current item decides the selected tab; the CurrentConversationInfo setter
		/// then moves all the subscriptions. With no source or view, the current tab is cleared.
		/// </summary>
		private void ConversationInfoCvs_CurrentChanged(object sender, EventArgs e)
		{
			if (ConversationInfoCvs != null && ConversationInfoCvs.View != null)
			{
				CurrentConversationInfo = (ConversationInfoCvs.View.CurrentItem as ConversationInfo);
				if (ContainedConversationAreaControl != null)
					InvokeFocusCurrentConversationInputArea();
			}
			else
			{
				CurrentConversationInfo = null;
			}
		}

		/// <summary>
		/// Like ConversationInfoCvs_CurrentChanged, but focuses the input area right away instead
		/// of through the dispatcher.
		/// </summary>
		private void selectConversation(object sender, MouseButtonEventArgs e)
		{
			if (ConversationInfoCvs != null && ConversationInfoCvs.View != null)
			{
				CurrentConversationInfo = (ConversationInfoCvs.View.CurrentItem as ConversationInfo);
				if (ContainedConversationAreaControl != null)
				{
					// select the input area
					if (FocusManager.GetIsFocusScope(this))
						FocusManager.SetFocusedElement(FocusManager.GetFocusScope(this), ContainedConversationAreaControl);
					ContainedConversationAreaControl.FocusInputArea();
				}
			}
		}

		/// <summary>
		/// The selected tab leaves a press on its header unhandled, so it would reach the window's
		/// DragMove and move the window; handled here, the press starts the tab's own drag instead.
		/// </summary>
		private void TabItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			e.Handled = true;
		}

        /// <summary>
        /// Queued at Background priority so it runs after the pending layout and binding work. If
        /// another window has become LastInteractiveWindow in the meantime, the callback does
        /// nothing, so it never takes focus back from that window.
        /// </summary>
        private void InvokeFocusCurrentConversationInputArea()
        {
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, 
                new ZeroArgDelegate(delegate()
                {
                    if (LastInteractiveWindow == this)
                    {
                        focusCurrentConversationInputArea();
                    }
                }
                )
            );
        }

        /// <summary>
        /// Sets logical focus within the window's focus scope to the conversation area control,
        /// then asks the control to focus its own input box.
        /// </summary>
        private void focusCurrentConversationInputArea()
        {
            if (ContainedConversationAreaControl != null) {
                if (FocusManager.GetIsFocusScope(this)){
                    FocusManager.SetFocusedElement(FocusManager.GetFocusScope(this), ContainedConversationAreaControl);
                }
                ContainedConversationAreaControl.FocusInputArea();
            }
		}

		/// <summary>
		/// Closes the window when its last tab is removed. During a buddy drag the window stays
		/// open; the end of the drag closes empty windows through TabDragHelper_TabDragComplete.
		/// </summary>
		private void Conversations_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			if (AllConversationInfo.Count == 0 && !ConversationWindowTabDragHelper.Instance.IsBuddyDragInProgress)
				Close();
		}

		/// <summary>
		/// AddOrMoveConversation makes sure the changed conversation has a tab here and does
		/// nothing when it already has one; the window then resizes with animation.
		/// </summary>
		private void Conversations_ConversationModeChanged(object sender, ConversationInfoModeChangedEventArgs e)
		{
			Trace.WriteLineIf(OSUtils.TraceSwitch.TraceInfo, string.Format("Conversation with {0} changed to mode {1}", e.Conversation.OtherParty.DisplayText, e.NewValue));
			AddOrMoveConversation(e.Conversation);

			UpdateWindowSizeBasedOnModes();
		}

		/// <summary>
		/// Default entry point: resizes with animation.
		/// </summary>
		private void UpdateWindowSizeBasedOnModes()
		{
			UpdateWindowSizeBasedOnModes(true);
		}
		/// <summary>
		/// Takes the largest width and the largest height separately over all tabs, so the two may
		/// come from different tabs. Example: tabs wanting 400 by 500 and 900 by 280 give 900 by
		/// 500. With no tabs the result is 0 by 0.
		/// </summary>
		private void UpdateWindowSizeBasedOnModes(bool bAnimate)
		{
			Size max = new Size(0,0);

			foreach(ConversationInfo info in AllConversationInfo)
			{
				Size opt = (Size)new ConversationModesToSizeConverter().Convert(info.Mode, typeof(Size), null, System.Globalization.CultureInfo.CurrentCulture);

				max.Width = Math.Max(opt.Width, max.Width);
				max.Height = Math.Max(opt.Height, max.Height);
			}

			// Without a set size or without animation, the minimum and the actual size are both
			// set to the target, so the window cannot be made smaller than what its tabs need.
			if (double.IsNaN(this.Width) || double.IsNaN(this.Height) || bAnimate == false)
			{
				this.MinWidth = max.Width;
				this.Width = this.MinWidth;
				this.MinHeight = max.Height;
				this.Height = this.MinHeight;
			}
			else
			{
				// The minimums are dropped first so the animation can also shrink the window below
				// the previous minimum. Width and height then animate together over 0.3 seconds.
				this.MinWidth = 0;
				this.MinHeight = 0;
				Storyboard sb = new Storyboard();

				DoubleAnimation da = new DoubleAnimation(max.Width, new Duration(TimeSpan.FromSeconds(0.3)));
				Storyboard.SetTargetProperty(da, new PropertyPath(WidthProperty));
				sb.Children.Add(da);

				DoubleAnimation db = new DoubleAnimation(max.Height, new Duration(TimeSpan.FromSeconds(0.3)));
				Storyboard.SetTargetProperty(db, new PropertyPath(HeightProperty));
				sb.Children.Add(db);

				sb.Completed += new EventHandler(
					// this Completed handler syncs up the MinWidth/MinHeight with the animation
					// so the window can be resized smaller by the user afterwards
					delegate(object sender, EventArgs e){
						this.MinWidth = max.Width;
						this.Width = this.MinWidth;
						this.MinHeight = max.Height;
						this.Height = this.MinHeight;
					});

				sb.Begin(this);
			}
		}

		#endregion properties

		#region window management

		/// <summary>
		/// Every window from construction until Unloaded, in order of recent use: index 0 is the
		/// last window activated or restored, and minimized windows move to the end.
		/// </summary>
		private static ConversationWindowCollection _allWindows = new ConversationWindowCollection();

        public static ConversationWindowCollection AllWindows { get { return _allWindows; } }

		/// <summary>
		/// An index that is negative or past the end moves the window to the last position: with 3
		/// windows, -1 becomes 2. Null windows and windows not in the list are ignored.
		/// </summary>
		private static void MoveWindowToIndex(ConversationWindow cw, int index)
		{
			if (cw == null)
				return;
			if (index < 0 || index > AllWindows.Count - 1)
				index = AllWindows.Count - 1; // will move the window to the rear

			int currentIndex = AllWindows.IndexOf(cw);

			if (currentIndex >= 0)
				AllWindows.Move(currentIndex, index);
		}

		/// <summary>
		/// Returns the window for a conversation, or null when the conversation is null or no
		/// window is found; both cases are traced as errors. With bMakeActive false, a new
		/// window is shown without taking focus: SkipActivation and app.IgnoreActivate make the
		/// resulting activation be ignored. An inactive window gets its title updated and its
		/// taskbar button flashed. With bMakeActive true, the window is restored, the
		/// conversation's tab is selected (created if needed), and the window is shown, activated
		/// and focused. Application.Current must be a YmAppBase.
		/// </summary>
		public static ConversationWindow GetWindow(Conversation c, bool bMakeActive)
		{
			ConversationWindow cw = null;

			if (c != null)
			{
				bool bIsNewWindow;

				cw = AllWindows.GetConversationWindow(c, out bIsNewWindow);

				if (cw != null)
				{
					YmAppBase app = Application.Current as YmAppBase;

					ConversationInfo info = null;
					if (bMakeActive == false)
					{
						if (bIsNewWindow)
						{
							cw.SkipActivation = true;
							app.IgnoreActivate = true;
							cw.ShowNoActivate();
						}

						// we just flash the window if it is not already active
						if (!cw.IsActive)
						{
							cw.SetWindowTitle(c.OtherParty.DisplayText);
							WindowInteropHelper wih = new WindowInteropHelper(cw);
							// If FlashWindowEx returns false, FlashWindow is called as well.
							bool flashed = Win32.FlashWindowEx(wih.Handle, Win32.FLASHW_TRAY);
							if (!flashed)
								Win32.FlashWindow(wih.Handle, true);
						}
					}
					else
					{
						cw.Visibility = Visibility.Visible;
						cw.WindowState = WindowState.Normal;
						// Selecting through the view, rather than the property, keeps the view's
						// current item and CurrentConversationInfo in step.
						info = cw.AllConversationInfo.FindOrCreateConversationInfo(c);
						cw.ConversationInfoCvs.View.MoveCurrentTo(info);
						
						cw.SkipActivation = false;

						if (cw.Left < 0 || cw.Top >= 32000)
						{
							cw.Left = 400;
							cw.Top = 200;
						}

						cw.SetWindowTitle(c.OtherParty.DisplayText);
						cw.Show();
						cw.Activate();
						cw.Focus();
					}
					// Reset on both paths, so the app only ignores activations for the duration of
					// this call.
					app.IgnoreActivate = false;
				}
				else
				{
					Trace.WriteLineIf(OSUtils.TraceSwitch.TraceError, "Error: unable to get a window for conversation with {0}", c.OtherParty.DisplayText);
				}
			}
			else
			{
				Trace.WriteLineIf(OSUtils.TraceSwitch.TraceError, "Error: GetWindow() passed a null Conversation");
			}
			return cw;
		}


		#endregion window management

		#region props

		/// <summary>
		/// The same collection serves the window for its whole life, so the event hooks added in
		/// the constructor stay valid.
		/// </summary>
		public ConversationInfoCollection AllConversationInfo { get { return _allConversationInfo; } }

		ConversationInfo _currentConversationInfo = null;
		/// <summary>
		/// The setter does nothing when the value is unchanged. Otherwise it unhooks the old tab
		/// and its conversation, hooks the new ones, clears the pending flash, refreshes the title
		/// and makes sure the conversation's status messages exist and are current. It then raises
		/// PropertyChanged, redraws the messages with the tab's own settings and raises
		/// CurrentConversationInfoChanged.
		/// </summary>
		public ConversationInfo CurrentConversationInfo
		{
			get { return _currentConversationInfo; }
			protected set
			{
				Conversation conv = null;
				if (_currentConversationInfo != value)
				{
					// Keeps the old value for the change event, since the field is overwritten
					// below.
					ConversationInfo copy = _currentConversationInfo;
					if (_currentConversationInfo != null)
					{
						_currentConversationInfo.PropertyChanged -= new System.ComponentModel.PropertyChangedEventHandler(CurrentConversationInfo_PropertyChanged);
						conv = _currentConversationInfo.SourceConversation;
						if (conv != null)
						{
							conv.Messages.CollectionChanged -= new System.Collections.Specialized.NotifyCollectionChangedEventHandler(Messages_CollectionChanged);
							conv.OtherPartyPropertyChanged -= new EventHandler<System.ComponentModel.PropertyChangedEventArgs>(CurrentConversation_OtherPartyPropertyChanged);
						}
					}

					_currentConversationInfo = value;
					if (_currentConversationInfo != null)
					{
						_currentConversationInfo.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(CurrentConversationInfo_PropertyChanged);
						// remove flashing numbers
						_currentConversationInfo.HasPendingMessages = false;

						conv = _currentConversationInfo.SourceConversation;
						if (conv != null)
						{
							conv.Messages.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(Messages_CollectionChanged);

							SetWindowTitle(conv.OtherParty.DisplayText);
							if (!conv.OtherParty.IsBuddy && conv.OtherParty.BaseUser is YMAOManaged.YahooUser)
							{
								// For a non-buddy whose BaseUser is the network user type, the
								// not-a-buddy notice is placed just after the historical messages.
								// An existing notice is removed and reinserted there; otherwise a
								// new one is made.
								NotABuddyMessage nabMessage = conv.Messages.FindMessage<NotABuddyMessage>();
								// move it to the end
								if (nabMessage != null)
									conv.Messages.Remove(nabMessage);
								else
									nabMessage = new NotABuddyMessage();
								nabMessage.IsHistorical = false;
								conv.Messages.InsertAfterHistoricals(nabMessage);
							}
							// add a buddy status message if there isn't already one
							OtherPartyStatusMessage statusMessage = conv.Messages.FindMessage<OtherPartyStatusMessage>();
							// One status message per conversation is created and then reused. Each
							// time the tab becomes current, its timestamp is refreshed, and it is
							// shown only while the other party is offline.
							if (statusMessage == null)
							{
								statusMessage = new OtherPartyStatusMessage();
								conv.Messages.Add(statusMessage);
							}
							// now setup listener if the offline message needs updating - and if it needs to be shown
							conv.OtherPartyPropertyChanged += new EventHandler<System.ComponentModel.PropertyChangedEventArgs>(CurrentConversation_OtherPartyPropertyChanged);
							statusMessage.IsHistorical = false;
							statusMessage.TimeStamp = System.DateTime.Now;
							if (conv.OtherParty.IsOnline == false)
							{
								statusMessage.IsVisible = true;
							}
							else
							{
								// need to do this too
								statusMessage.IsVisible = false;
							}

							// add a buddy status message if there isn't already one
							BuddyIsMobileMessage isMobileMessage = conv.Messages.FindMessage<BuddyIsMobileMessage>();
							// The mobile notice is created once and shown only while the other
							// party is mobile.
							if (isMobileMessage == null)
							{
								isMobileMessage = new BuddyIsMobileMessage();
								conv.Messages.Add(isMobileMessage);
							}
							isMobileMessage.IsVisible = conv.OtherParty.IsMobile;
							isMobileMessage.IsHistorical = false;
							isMobileMessage.TimeStamp = System.DateTime.Now;

							// add a buddy status message - which listens for logged off messages, substituting an offline message
							SessionManagerLoggedOffMessage managerLoggedOffMessage = conv.Messages.FindMessage<SessionManagerLoggedOffMessage>();
							// The logged-off message is created once and given a back reference to
							// its message collection. It is visible only while the session's login
							// mode is Custom.
							if (managerLoggedOffMessage == null)
							{
								managerLoggedOffMessage = new SessionManagerLoggedOffMessage();
								managerLoggedOffMessage.WeakMessageCollection = conv.Messages;
								conv.Messages.Add(managerLoggedOffMessage);
							}
							managerLoggedOffMessage.IsVisible = SessionManager.Current.Mode == SessionManager.LoginMode.LoggedOff;
							managerLoggedOffMessage.IsHistorical = false;
							managerLoggedOffMessage.TimeStamp = System.DateTime.Now;

							// Loads the brush saved for this contact;
							// OnBackgroundBrushPropertyChanged is what stores it.
							ColorPicker.CurrentBrush = Preferences.AppearancePrefs.Instance.GetBrushForContact(value.SourceConversation.OtherParty.UniqueUserId);
						}
					}

					RaisePropertyChanged("CurrentConversationInfo");
					// the document now holds this tab's messages; show them with its own history and timestamp settings
					ResetFlowDocument(this);
					if (CurrentConversationInfoChanged != null)
						CurrentConversationInfoChanged(this, new Shared.PropertyChangedEventArgsEx<ConversationInfo>("CurrentConversationInfo", copy, value));
				}
			}
		}

		/// <summary>
		/// Saves the window's background brush under the current contact's unique id, so the brush
		/// comes back the next time that contact's tab becomes current.
		/// </summary>
		protected override void OnBackgroundBrushPropertyChanged()
		{
			if (CurrentConversationInfo != null && CurrentConversationInfo.SourceConversation != null && CurrentConversationInfo.SourceConversation.OtherParty != null)
				Preferences.AppearancePrefs.Instance.SetBrushForContact(this.CurrentConversationInfo.SourceConversation.OtherParty.UniqueUserId, this.BackgroundBrush);
		}

		/// <summary>
		/// If new messages arrive on the current tab while the window is active, the pending flag
		/// is cleared at once, so a visible tab never flashes.
		/// </summary>
		void CurrentConversationInfo_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "HasPendingMessages")
			{
                // clear flashes right away if the window is active
				if (IsActive)
				{
					(sender as ConversationInfo).HasPendingMessages = false;
				}
			}
		}

		/// <summary>
		/// Selects a tab through the view rather than setting CurrentConversationInfo directly.
		/// CurrentChanged then updates the property and the tab strip together. It does nothing
		/// until the view exists.
		/// </summary>
		public void SetCurrentConversationInfo(ConversationInfo ci)
		{
			if (ConversationInfoCvs != null && ConversationInfoCvs.View != null)
				ConversationInfoCvs.View.MoveCurrentTo(ci);
		}

        public event EventHandler<Shared.PropertyChangedEventArgsEx<ConversationInfo>> CurrentConversationInfoChanged;

		/// <summary>
		/// Read and reset by OnActivated, so each true value skips exactly one activation.
		/// </summary>
		public bool SkipActivation
		{
			get { return _skipActivation; }
			set { _skipActivation = value; }
		}

		/// <summary>
		/// Adds a conversation to the AllConversationInfo collection if it is not already there.
		/// </summary>
		public void AddOrMoveConversation(Conversation conv)
		{
            // Only adds: a conversation that already has a tab stays where it is. A new tab
            // becomes current only when no tab is current.
            int index = AllConversationInfo.IndexOf(conv);
            if (index >= 0 && (AllConversationInfo.Count == 1))
                return;
            if (index == -1) {
                ConversationInfo ci = new ConversationInfo(conv);
                AllConversationInfo.Add(ci);
                if (CurrentConversationInfo == null)
                    CurrentConversationInfo = ci;
                return;
            }
		}

		// used for rendering <share>
		private bool _isFullScreenMode = false;
		/// <summary>
		/// Entering full screen maximizes the window; leaving it restores the window. When the
		/// named view for the new state is found, the message document is reset so it lays itself
		/// out again. PropertyChanged is raised only on a real change.
		/// </summary>
		public bool IsFullScreenMode
		{
			get { return _isFullScreenMode; }
			set
			{
				if (_isFullScreenMode != value)
				{
					_isFullScreenMode = value;
					DependencyObject fullScreenView = null;

					if (_isFullScreenMode)
					{
						WindowState = WindowState.Maximized;
						fullScreenView = SharedWPF.WpfUtils.GetVisualChildByName(this, "fullScreenView");
					}
					else
					{
						WindowState = WindowState.Normal;
						fullScreenView = SharedWPF.WpfUtils.GetVisualChildByName(this, "normalView");
					}

					if (fullScreenView != null)
					{
						ResetFlowDocument(this);
					}

					RaisePropertyChanged("IsFullScreenMode");
				}
			}
		}

		// used for rendering <share> in multi-column horiz manner
		private bool _isMultiColumnView = false;
		/// <summary>
		/// Plain notifying flag; it raises PropertyChanged only when the value changes.
		/// </summary>
		public bool IsMultiColumnView
		{
			get { return _isMultiColumnView; }
			set
			{
				if (_isMultiColumnView != value)
				{
					_isMultiColumnView = value;

					RaisePropertyChanged("IsMultiColumnView");
				}
			}
		}

		/// <summary>
		/// The value is computed from the drag helper. The setter ignores its argument and only
		/// raises PropertyChanged so that bindings read the getter again.
		/// </summary>
		public bool IsDragOverWindow { 
			get { return this == ConversationWindowTabDragHelper.CurrentDragWindow; }
			set {
				RaisePropertyChanged("IsDragOverWindow");
			}
		}

		private bool _isAcceptingTabificationDrop = false;
		/// <summary>
		/// Set by the window being dragged (CheckTabificationStates) and read and cleared when the
		/// drag ends (OnDragMoveComplete).
		/// </summary>
		public bool IsAcceptingTabificationDrop
		{
			get { return _isAcceptingTabificationDrop; }
			set
			{
				if (_isAcceptingTabificationDrop != value)
				{
					_isAcceptingTabificationDrop = value;
					RaisePropertyChanged("IsAcceptingTabificationDrop");
				}
			}
		}

		/// <summary>
		/// Attached flag that marks an element as a drop target for merging windows; its change
		/// callback keeps the static _targets list up to date.
		/// </summary>
		public static readonly DependencyProperty IsTabificationTargetProperty =
						DependencyProperty.RegisterAttached(
										"IsTabificationTarget",
										typeof(bool),
										typeof(ConversationWindow),
										new FrameworkPropertyMetadata(OnIsTabificationTargetInvalidated));

		public static void SetIsTabificationTarget(DependencyObject dependencyObject, bool enabled)
		{
			dependencyObject.SetValue(IsTabificationTargetProperty, enabled);
		}

		/// <summary>
		/// True adds the element once and false removes it, so the list never holds duplicates. The
		/// list is shared by all windows.
		/// </summary>
		private static void OnIsTabificationTargetInvalidated(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
		{
			if ((bool)e.NewValue)
			{
				if (!_targets.Contains(dependencyObject))
					_targets.Add(dependencyObject);
			}
			else
			{
				if (_targets.Contains(dependencyObject))
					_targets.Remove(dependencyObject);
			}
		}

		private static List<DependencyObject> _targets = new List<DependencyObject>();
		/// <summary>
		/// Called on every move of this window. While the left button is down, it hit-tests each
		/// other window at the mouse position, measured relative to that window. Elements named
		/// "overlay" and their children are skipped so they do not hide what lies beneath. Testing
		/// stops at the first hit: a window accepts the drop only when that topmost visual is a
		/// registered target.
		/// </summary>
		private void CheckTabificationStates()
		{
			// this is kind of inefficient way of doing this; ideally we would have some way to, at increasing intervals,
			// check the things that are in the Mouse.GetPosition... hmmm, so it's like a loop...

			// if the Mouse.LeftButtonDown is pressed down, then we know this window is being dragged
			if (Mouse.LeftButton == MouseButtonState.Pressed)
			{
				// we only proceed to see if we're over anything that says it can be a tabification target
				// by using HitTest on the other windows and looking for one of those elements - we only
				// check for the hittest on other windows (not the one the source drag is occurring on),
				// so even though the user is dragging his mouse button that is not a problem
				foreach (ConversationWindow cw in AllWindows)
				{
					if (cw != this)
					{
						VisualTreeHelper.HitTest(
							cw,
							delegate(DependencyObject obj)
							{
								if (obj is FrameworkElement && (obj as FrameworkElement).Name == "overlay")
									return HitTestFilterBehavior.ContinueSkipSelfAndChildren;
								return HitTestFilterBehavior.Continue;
							},
							delegate(HitTestResult result)
							{
								cw.IsAcceptingTabificationDrop = (result != null && result.VisualHit != null && _targets.Contains(result.VisualHit));
								return HitTestResultBehavior.Stop;
							},
							new PointHitTestParameters(Mouse.GetPosition(cw)));
					}
				}
			}
		}

		/// <summary>
		/// At the end of a drag, the first window flagged as accepting a drop receives all of this
		/// window's tabs along with the selected tab, and becomes the last interactive window. This
		/// window is then emptied, which closes it through Conversations_CollectionChanged unless a
		/// buddy drag is in progress. The break limits the merge to a single target.
		/// </summary>
		protected override void OnDragMoveComplete()
		{
			// if the HitTest above does work on one of the above windows, then the acceptTabificationDrop will return true, and then we
			// move the conversation collecitons over, and call it a day.
			foreach (ConversationWindow cw in AllWindows)
			{
				if (cw.IsAcceptingTabificationDrop)
				{
					cw.IsAcceptingTabificationDrop = false;
					foreach (ConversationInfo info in AllConversationInfo)
					{
						cw.AddOrMoveConversation(info.SourceConversation);
					}
					if (this.CurrentConversationInfo != null)
						cw.SetCurrentConversationInfo(cw.AllConversationInfo.FindOrCreateConversationInfo(this.CurrentConversationInfo.SourceConversation));
                    LastInteractiveWindow = cw;
                    this.CurrentConversationInfo = null;
					this.AllConversationInfo.Clear();

					break;
				}
			}
		}

		#endregion props

		#region window stuff
        /// <summary>
        /// Finds the window holding the conversation, optionally selects the tab, makes the window
        /// visible and focused, and records it as the last interactive window. Returns null for a
        /// null conversation or when no window is found.
        /// </summary>
        private ConversationWindow OpenConversationWindow(Conversation c, bool bMakeActive)
		{
			ConversationWindow cw = null;

			if (c == null)
				return cw;

			if (c != null)
			{
				bool bIsNewWindow;

				cw = AllWindows.GetConversationWindow(c, out bIsNewWindow);

				if (cw != null)
				{
					if (bMakeActive)
					{
						cw.SetCurrentConversationInfo(cw.AllConversationInfo.FindOrCreateConversationInfo(c));
					}
					cw.Visibility = Visibility.Visible;
					cw.Focus();
                    LastInteractiveWindow = cw;
                }
			}

			return cw;
		}

		/// <summary>
		/// Clears LastInteractiveWindow when it points here, so deferred focus callbacks no longer
		/// match this window.
		/// </summary>
		protected override void OnClosing(CancelEventArgs e)
		{
			base.OnClosing(e);

            if (LastInteractiveWindow == this)
				LastInteractiveWindow = null;
		}

		/// <summary>
		/// Every move while dragging re-checks which other window would accept a merge.
		/// </summary>
		protected override void OnLocationChanged(EventArgs e)
		{
			base.OnLocationChanged(e);
			CheckTabificationStates();
		}

		#region flow doc msg animations

		/// <summary>
		/// Only the current tab's messages are hooked, so only added messages there can start the
		/// smiley animation.
		/// </summary>
		private void Messages_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			if (e.Action == NotifyCollectionChangedAction.Add)
			{
				if (CurrentConversationInfo == null)
					return;
				if (CurrentConversationInfo.SourceConversation == null)
					return;
				Conversation conv = CurrentConversationInfo.SourceConversation;

				// Looks at the last message in the list, and only text messages go further.
				TextMessage tmsg = conv.Messages.LastItem as TextMessage;
				if (tmsg == null)
					return;

				// Deferred to Background priority so the message's inline elements exist before
				// the emoticon is looked up.
				Dispatcher.BeginInvoke(DispatcherPriority.Background, (ZeroArgDelegate)
					delegate()
					{
						// smiley animation
						if (tmsg.ContainsSmileys)
						{
							Storyboard sbIn = this.TryFindResource("Smiley_In") as Storyboard;
							Storyboard sbOut = this.TryFindResource("Smiley_Out") as Storyboard;

							if (sbIn != null && sbOut != null)
							{
								if (tmsg.XamlMessage is Span)
								{
									// The animation runs on the last element contained in the
									// message's inlines, which is taken to be its last emoticon.
									FrameworkElement lastEmoticonElement = SharedWPF.WpfUtils.FindLastContainedFrameworkElement((tmsg.XamlMessage as Span).Inlines);

									EventHandler handler = null;
									// When the "in" storyboard completes, the handler removes
									// itself and starts a one-second timer. The timer stops and
									// unhooks itself on its first tick and plays the "out"
									// storyboard, so each message animates once.
									handler = delegate(System.Object completedSender, System.EventArgs completedArgs)
									{
										sbIn.Completed -= handler;

										DispatcherTimer t = new DispatcherTimer(DispatcherPriority.Normal);
										t.Interval = TimeSpan.FromSeconds(1);
										EventHandler tick = null;
										tick = delegate(System.Object tickSender, System.EventArgs tickArgs)
										{
											t.Stop();
											t.Tick -= tick;
											t = null;
											lastEmoticonElement.BeginStoryboard(sbOut);
										};
										t.Tick += tick;
										t.Start();
									};
									sbIn.Completed += handler;

									// An element not yet loaded starts its storyboard from a
									// one-shot Loaded handler; an element already loaded starts it
									// at once.
									if (lastEmoticonElement.IsLoaded == false)
									{
										RoutedEventHandler loadedHandler = null;
										loadedHandler = delegate(object loadedSender, RoutedEventArgs loadedArgs)
										{
											lastEmoticonElement.Loaded -= loadedHandler;
											lastEmoticonElement.BeginStoryboard(sbIn);
										};
										lastEmoticonElement.Loaded += loadedHandler;
									}
									else
									{
										lastEmoticonElement.BeginStoryboard(sbIn);
									}
								}
							}
						}
					}
				);
			}
		}

		#endregion flow doc msg animations

		#endregion window stuff

		#region photo sharing
		// The photo-sharing buttons sit in the current tab's messages, so they act on its conversation.
		private void OnViewPhotos(object sender, RoutedEventArgs e)
		{
			if (CurrentConversationInfo != null)
				CurrentConversationInfo.IsShareMode = true;
		}

		private void OnEndPhotoSharing(object sender, RoutedEventArgs e)
		{
			if (CurrentConversationInfo == null || CurrentConversationInfo.SourceConversation == null) return;
			CurrentConversationInfo.SourceConversation.EndPhotoSharing();
			CurrentConversationInfo.IsShareMode = false;
		}

		private void OnAcceptPhotoSharing(object sender, RoutedEventArgs e)
		{
			if (CurrentConversationInfo == null || CurrentConversationInfo.SourceConversation == null) return;
			CurrentConversationInfo.SourceConversation.AcceptPhotoSharing();
			CurrentConversationInfo.IsShareMode = true;
		}

		private void OnDeclinePhotoSharing(object sender, RoutedEventArgs e)
		{
			if (CurrentConversationInfo != null && CurrentConversationInfo.SourceConversation != null)
				CurrentConversationInfo.SourceConversation.DeclinePhotoSharing();
		}

		private void OnCancelPhotoSharing(object sender, RoutedEventArgs e)
		{
			if (CurrentConversationInfo == null || CurrentConversationInfo.SourceConversation == null) return;
			CurrentConversationInfo.SourceConversation.CancelPhotoSharing();
			CurrentConversationInfo.IsShareMode = false;
		}

		#endregion photo sharing

		#region Tab hover behavior
		/// <summary>
		/// Hooks size changes so the tooltip's enabled state follows the tab's width. The hooks are
		/// removed again on Unloaded.
		/// </summary>
		private void TabItem_Loaded(object sender, RoutedEventArgs e)
		{
			FrameworkElement fe = sender as FrameworkElement;
			fe.Unloaded += new RoutedEventHandler(TabItem_Unloaded);
			fe.SizeChanged += new SizeChangedEventHandler(TabItem_SizeChanged);

			UpdateToolTipState(sender);
		}
		private void TabItem_Unloaded(object sender, RoutedEventArgs e)
		{
			FrameworkElement fe = sender as FrameworkElement;
			fe.Unloaded -= new RoutedEventHandler(TabItem_Unloaded);
			fe.SizeChanged -= new SizeChangedEventHandler(TabItem_SizeChanged);
		}
		private void TabItem_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			UpdateToolTipState(sender);
		}

		/// <summary>
		/// A tab's tooltip is enabled only when the tab is narrower than the tooltip's natural
		/// width, which is measured with unlimited space. Example: a tab 120 wide with a tooltip
		/// wanting 180 keeps its tooltip; at 200 wide the tooltip is disabled. A tooltip that is
		/// not a ToolTip object leaves it enabled.
		/// </summary>
		private void UpdateToolTipState(object sender)
		{
			if (sender is FrameworkElement == false)
				return;

			bool enabled = true;

			// the tooltip header is just the name of the buddy to which the TabItem header represnts
			FrameworkElement fe = sender as FrameworkElement;
			if (fe.ToolTip is ToolTip)
			{
				ToolTip tt = fe.ToolTip as ToolTip;
				if (tt.IsMeasureValid == false)
				{
					tt.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
				}
				enabled = (fe.ActualWidth < tt.DesiredSize.Width);
			}
			ToolTipService.SetIsEnabled(fe, enabled);
		}

		#endregion Tab hover behavior

		#region StateCommand_CanExecute/Execute definitions/helpers

		/// <summary>
		/// Class-bound handlers receive a ConversationAreaControl whose DataContext is the window
		/// (the XAML sets the window's DataContext to itself). Returns null when the sender is not
		/// such a control.
		/// </summary>
		private static ConversationInfo _GetConversationInfo(object sender)
		{
			ConversationAreaControl cac = sender as ConversationAreaControl;
			if (cac == null)
				return null;
			return (cac.DataContext as ConversationWindow).CurrentConversationInfo;
		}

		/// <summary>
		/// Requires the window to have a current tab.
		/// </summary>
		private static Conversation _GetConversation(object sender)
		{
			ConversationAreaControl cac = sender as ConversationAreaControl;
			if (cac == null)
				return null;
			return (cac.DataContext as ConversationWindow).CurrentConversationInfo.SourceConversation;
		}

		/// <summary>
		/// Prefers the window from the control's DataContext and only falls back to searching
		/// AllWindows by conversation when that is null.
		/// </summary>
		private static ConversationWindow _GetConversationWindow(object sender)
		{
			ConversationAreaControl cac = sender as ConversationAreaControl;
			if (cac == null)
				return null;
			if (cac.DataContext != null)
				return cac.DataContext as ConversationWindow;
			Conversation c = _GetConversation(sender);
			if (c == null)
				return null;
			return ConversationWindow.AllWindows.Find(c);
		}

		/// <summary>
		/// Drops the photos queued for sharing and leaves share search mode.
		/// </summary>
		private static void CancelAddShareItems_Execute(object sender, ExecutedRoutedEventArgs e)
		{
			ConversationInfo info = _GetConversationInfo(sender);
			if (info == null)
				return;

			if (info.SourceConversation != null)
				info.SourceConversation.ClearPendingPhotos();
			info.IsShareSearchMode = false;
		}

		/// <summary>
		/// Commits the queued photos to the share and leaves share search mode.
		/// </summary>
		private static void DoneAddingShareItems_Execute(object sender, ExecutedRoutedEventArgs e)
		{
			ConversationInfo info = _GetConversationInfo(sender);
			if (info == null)
				return;

			if (info.SourceConversation != null)
				info.SourceConversation.CommitPendingPhotos();
			info.IsShareSearchMode = false;
		}

		/// <summary>
		/// The parameter sets the new state: a non-empty string enters search mode, and null or
		/// empty leaves it. A non-string parameter throws at the cast. When entering search mode
		/// while a SearchManager in the application properties has no results, an empty-term search
		/// runs first so there is something to show.
		/// </summary>
		private static void ToggleShareSearchMode_Execute(object sender, ExecutedRoutedEventArgs e)
		{
			ConversationInfo info = _GetConversationInfo(sender);
			if (info == null)
				return;

			bool bSearchMode = !string.IsNullOrEmpty((string)e.Parameter);
			if (!info.IsShareSearchMode)
			{
				if (bSearchMode && Application.Current.Properties.Contains("SearchManager"))
				{
					SearchManager sm = Application.Current.Properties["SearchManager"] as SearchManager;
					if (sm.HasResults == false)
					{
						sm.SearchTerm = "";
						sm.DoSearch();
					}
				}
			}
			info.IsShareSearchMode = bSearchMode;
		}

		/// <summary>
		/// Showing history retrieves archived messages into the conversation; hiding it archives
		/// the historical messages away again. The document is then reset so its converter picks up
		/// the new flag.
		/// </summary>
		private static void ToggleMessageHistory_Execute(object sender, ExecutedRoutedEventArgs e)
		{
			ConversationWindow cw = sender as ConversationWindow;

			if (cw != null)
			{
				if (cw.CurrentConversationInfo != null && cw.CurrentConversationInfo.SourceConversation != null)
				{
					cw.CurrentConversationInfo.IsShowingMessageHistory = !cw.CurrentConversationInfo.IsShowingMessageHistory;

					if (cw.CurrentConversationInfo.IsShowingMessageHistory)
						Conversation.MessageArchive.Retrieve(cw.CurrentConversationInfo.SourceConversation);
					else
						Conversation.MessageArchive.ArchiveHistoricals(cw.CurrentConversationInfo.SourceConversation);

					ConversationWindow.ResetFlowDocument(cw);
				}
			}
		}

		/// <summary>
		/// Requires a current tab; the document is reset so timestamps appear or disappear at once.
		/// </summary>
		private static void ToggleTimeStamps_Execute(object sender, ExecutedRoutedEventArgs e)
		{
			ConversationWindow cw = sender as ConversationWindow;

			if (cw != null)
			{
				cw.CurrentConversationInfo.IsShowingTimeStamps = !cw.CurrentConversationInfo.IsShowingTimeStamps;

				ConversationWindow.ResetFlowDocument(cw);
			}
		}

		/// <summary>
		/// Chooses the tab to close: first the command parameter, then the DataContext of the
		/// element that raised the command, then the current tab (such as for a keyboard shortcut).
		/// Nothing is closed in full screen mode or for a tab without a conversation.
		/// </summary>
		private static void CloseConversation_Execute(object sender, ExecutedRoutedEventArgs e)
		{
			ConversationWindow cw = sender as ConversationWindow;
			if (cw == null)
				return;

			ConversationInfo info = null;
			if (e.Parameter is ConversationInfo)
				info = e.Parameter as ConversationInfo;

			// if the info is null, then try to get the owner of the command from the original source
			if (info == null && e.OriginalSource is FrameworkElement)
			{
				FrameworkElement oe = e.OriginalSource as FrameworkElement;
				if (oe.DataContext is ConversationInfo)
					info = oe.DataContext as ConversationInfo;
			}

			// hmmm, if info is STILL null, then this was probably a window
			// CTRL+W and we need to close the current ci
			if (info == null)
			{
				info = cw.CurrentConversationInfo;
			}

			// if the info is still null after all that, then this isn't a valid close scenario
			if (info != null && info.SourceConversation != null && cw.IsFullScreenMode == false)
			{
				cw.CloseConversation(info);
			}
		}
        /// <summary>
        /// Acts only on tabs of this window. The messages are archived, the photos cleared and the
        /// mode reset to Text. The conversation is closed and detached only when its channel is not
        /// Opened. Removing the tab can then close the window through
        /// Conversations_CollectionChanged.
        /// </summary>
        protected void CloseConversation(ConversationInfo ci)
        {
            if (this.AllConversationInfo.Contains(ci))
            {
                Conversation.MessageArchive.Archive(ci.SourceConversation);
                ci.SourceConversation.Photos.Clear();
                ci.Mode = ConversationWindowModes.Text;
                if (ci.SourceConversation.State != YMAOManaged.ChannelState.Opened)
                {
                    ci.SourceConversation.Close();
                    ci.SourceConversation = null;
                }
                this.AllConversationInfo.Remove(ci);
            }
        }
		private static void CloseConversation_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			// always disabled in full screen mode
			e.CanExecute = false;
			ConversationInfo info = sender is ConversationWindow ? (sender as ConversationWindow).CurrentConversationInfo : _GetConversationInfo(sender);
			if (info != null)
			{
				e.CanExecute = !info.IsShareMode;
			}
		}

		/// <summary>
		/// Deferred to Background priority so the send runs after the input that raised the command
		/// has been processed.
		/// </summary>
		private static void SendMessage_Execute(object sender, ExecutedRoutedEventArgs e)
		{
			Dispatcher.CurrentDispatcher.BeginInvoke(
				DispatcherPriority.Background,
				new ZeroArgDelegate(delegate() { _sendMessage(sender); }
				)
			);
		}
		/// <summary>
		/// Sends rich text when the other party can take RTF replies and plain text otherwise. A
		/// positive return clears the input. A return of -2 shows the too-long tooltip and keeps
		/// the text. Empty input sends nothing, but the typing indicator is cleared in every case.
		/// </summary>
		private static void _sendMessage(object sender)
		{
			ConversationAreaControl cac = sender as ConversationAreaControl;
			if (cac != null)
			{
				Conversation conv = _GetConversation(sender);
				if (conv != null)
				{
					string msg = "";
					if (conv.OtherParty.IsCapableOf(YMAOManaged.Capabilities.YCAP_RTF_REPLY))
					{
						msg = cac.GetTextAsYml();
					}
					else
					{
						msg = cac.GetTextAsText();
					}
					if (!string.IsNullOrEmpty(msg))
					{
						Trace.WriteLineIf(OSUtils.TraceSwitch.TraceVerbose, string.Format("sending text: {0}", msg));
						int retVal = conv.SendMessage(msg);
						if (retVal > 0) // only if the thing sends successfully
						{
							cac.ClearTextInput();
						}
						else
						{
							if (retVal == -2)
							{
								cac.ShowInputBoxTooltip(SkinManager.loadStringFromSkinResourceDictionary("MaximumMessageLengthHit", "This message is too long to send.  Please shorten your message."));
							}
							else // -1: no open channel, -3: the send failed
							{
								cac.ShowInputBoxTooltip(SkinManager.loadStringFromSkinResourceDictionary("MessageNotSent", "This message could not be sent."));
							}
						}
					}
					conv.ClearIsTypingMessage();
				}
			}
		}

		/// <summary>
		/// Passing null makes SetFullScreen flip the current state.
		/// </summary>
		private static void ToggleFullScreen_Execute(object sender, ExecutedRoutedEventArgs e)
		{
			SetFullScreen(sender, null);
		}

		private static void FullScreenCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = false;
			ConversationInfo info = _GetConversationInfo(sender);
			if (info != null)
			{
				e.CanExecute = info.IsShareMode;
			}
		}

		private static void EnterFullScreen_Execute(object sender, ExecutedRoutedEventArgs e)
		{
			SetFullScreen(sender, true);
		}

		private static void ExitFullScreen_Execute(object sender, ExecutedRoutedEventArgs e)
		{
			SetFullScreen(sender, false);
		}

		/// <summary>
		/// Applies only in share mode outside share search, and the sender must be a conversation
		/// area control. A null value flips the state; true or false sets it.
		/// </summary>
		private static void SetFullScreen(object sender, bool? bSet)
		{
			ConversationInfo info = _GetConversationInfo(sender);
			if (info.IsShareMode == false || info.IsShareSearchMode == true)
				return;

			ConversationWindow cw = _GetConversationWindow(sender);
			if (cw == null)
				return;

			Trace.WriteLineIf(OSUtils.TraceSwitch.TraceVerbose, string.Format("setting fullscreen to {0}", bSet));

			// toggle the fullscreen mode for one of the Explorers in our gallery
			cw.IsFullScreenMode = !bSet.HasValue ? !cw.IsFullScreenMode : bSet.Value;
		}

		#endregion StateCommand_CanExecute/Execute definitions/helpers

		#region buzz Execute/CanExecute

		/// <summary>
		/// Sends a buzz through the current conversation; Buzz_CanExecute enables it only when the
		/// other party can receive buzzes.
		/// </summary>
		private void Buzz_Execute(object sender, ExecutedRoutedEventArgs e)
		{
			if (CurrentConversationInfo.SourceConversation != null)
				CurrentConversationInfo.SourceConversation.SendMessage(new BuzzMessage());
		}

		private void Buzz_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			if (CurrentConversationInfo == null || CurrentConversationInfo.SourceConversation == null || CurrentConversationInfo.SourceConversation.OtherParty == null)
			{
				e.CanExecute = false;
				return;
			}
			e.CanExecute = CurrentConversationInfo.SourceConversation.OtherParty.IsCapableOf(YMAOManaged.Capabilities.YCAP_BUZZ_SEND);
		}

		#endregion buzz Execute/CanExecute

		/// <summary>
		/// Adds the contact passed as parameter to the ignore list. Each window subscribes to
		/// AddedToIgnoreList and closes that contact's tabs when it fires.
		/// </summary>
		private static void IgnoreContact_Execute(object sender, ExecutedRoutedEventArgs e)
		{
			DiabloUser user = e.Parameter as DiabloUser;
			if (user != null)
			{
				SessionManager.Current.addToIgnoreList(user.BaseUser as YMAOManaged.YahooUser);
			}
		}

		#region report abuse/spam handlers

        /// <summary>
        /// The parameter text (a user id) is escaped with Uri.EscapeDataString and placed at {0} of
        /// the configured report URL; without a parameter an empty string is used. For example, "a
        /// b" becomes "a%20b". The URL is opened through the OpenUrl command.
        /// </summary>
        private void ReportAbuse_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            Console.WriteLine("got ReportAbuse_Execute from {0}", sender.ToString());
            string userId = "";
            if (e.Parameter != null){
                userId = e.Parameter.ToString();  // member supplied in Yahoo User
                userId = System.Uri.EscapeDataString(userId);
            }
            string oURL = string.Format(Yahoo.Messenger.SelreVio.Preferences.YUrlConfig.Instance.ReportAbuse, userId);
            YmAppCommands.OpenUrl.Execute(oURL, this);
        }

		/// <summary>
		/// Flips text mode on the current tab and does nothing when no tab is current.
		/// </summary>
		private void ToggleText_Execute(object sender, ExecutedRoutedEventArgs e)
		{
			if (CurrentConversationInfo != null)
			{
				CurrentConversationInfo.IsTextMode = !CurrentConversationInfo.IsTextMode;
			}
		}

		/// <summary>
		/// Enabled only for a conversation with an IM channel whose other party is the network user
		/// type; otherwise CanExecute stays at its default of false.
		/// </summary>
		private void ReportAsSpam_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			if (CurrentConversationInfo != null && CurrentConversationInfo.SourceConversation != null && CurrentConversationInfo.SourceConversation.IMChannel != null)
			{
				e.CanExecute = CurrentConversationInfo.SourceConversation.OtherParty.BaseUser is YMAOManaged.YahooUser;
			}
		}

		/// <summary>
		/// Reports only the newest text message that still has its original protocol message,
		/// scanning from the end, and that message may be one this user sent. A message box reports
		/// no message found, success, or failure with the error code.
		/// </summary>
		private void ReportAsSpam_Execute(object sender, ExecutedRoutedEventArgs e)
		{
			Console.WriteLine("got ReportAsSpam_Execute from {0}", sender.ToString());
			if (CurrentConversationInfo != null && CurrentConversationInfo.SourceConversation != null && CurrentConversationInfo.SourceConversation.IMChannel != null)
			{
				ArrayList rawMgsList = new ArrayList();

				// now what?  find the last message sent!  which might not be from the buddy
				for (int i = CurrentConversationInfo.SourceConversation.Messages.Count - 1; i >= 0; i--)
				{
					Message msg = CurrentConversationInfo.SourceConversation.Messages[i];
					if (msg is TextMessage && msg.OriginalYMAOMessage != null)
					{
						rawMgsList.Add(msg.OriginalYMAOMessage);
						break;
					}
				}
				if (rawMgsList.Count == 0)
				{
                    MessageBox.Show(SkinManager.loadStringFromSkinResourceDictionary("SpamReportErrorNoMessage", "Unable to report SPAM.  No text message has been received from user."), SkinManager.loadStringFromSkinResourceDictionary("YahooMessengerForVista", "Yahoo! Messenger for Vista"));
				}
				else
				{
					YMAOManaged.YCPError error = new YMAOManaged.YCPError();
					CurrentConversationInfo.SourceConversation.IMChannel.reportSpim(rawMgsList, ref error);
					if (error.Succeeded())
					{
                        MessageBox.Show(SkinManager.loadStringFromSkinResourceDictionary("SpamReported", "The SPAM report has been sent."), SkinManager.loadStringFromSkinResourceDictionary("YahooMessengerForVista", "Yahoo! Messenger for Vista"));
					}
					else
					{
                        MessageBox.Show(string.Format(SkinManager.loadStringFromSkinResourceDictionary("SpamReportError", "An error occurred while reporting this SPAM incident.  Please try again.  Error:{0}"), error.errorCode.ToString()), SkinManager.loadStringFromSkinResourceDictionary("YahooMessengerForVista", "Yahoo! Messenger for Vista"));
					}
				}
			}
		}

		#endregion report abuse/spam handlers
		
		#region window command handlers

		/// <summary>
		/// Every window keeps its first tab, and each other tab moves into a new window of its own,
		/// from last to first. Example: a window with tabs A, B, C opens windows for C and then B,
		/// and keeps A. The loop runs over a copy because new windows add themselves to AllWindows.
		/// Finally the source window, or else the front window, is activated.
		/// </summary>
		private static void Explode_Execute(object sender, ExecutedRoutedEventArgs e)
		{
			Window w = GetSourceWindowFromRoutedEventArgs(e);

			if (w == null && ConversationWindow.AllWindows.Count > 0)
				w = ConversationWindow.AllWindows[0];

			// move every CI from a conversation window over to its
			// own window
			List<ConversationWindow> copy = new List<ConversationWindow>(ConversationWindow.AllWindows);
			foreach (ConversationWindow cw in copy)
			{
				if (w == null)
					w = cw;
				// first remove each of the items that occur after index 0
				// create a new window and then add them to it
				if (cw.AllConversationInfo.Count > 1)
				{
					for (int i = cw.AllConversationInfo.Count - 1; i > 0; i--)
					{
						ConversationWindow nw = new ConversationWindow(cw.AllConversationInfo[i]);
						nw.Show();
						cw.AllConversationInfo.RemoveAt(i);
					}
				}
			}
			if (w != null)
				w.Activate();
		}

		/// <summary>
		/// Enabled when any window holds more than one tab.
		/// </summary>
		private static void Explode_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			List<ConversationWindow> copy = new List<ConversationWindow>(ConversationWindow.AllWindows);
			foreach (ConversationWindow cw in copy)
			{
				if (cw.AllConversationInfo.Count > 1)
				{
					e.CanExecute = true;
					return;
				}
			}

			e.CanExecute = false;
		}

		/// <summary>
		/// Moves every tab into the source window, or the front window when no source window is
		/// found, and empties the others. CloseAnyEmptyWindows then closes the emptied windows.
		/// </summary>
		private static void Implode_Execute(object sender, ExecutedRoutedEventArgs e)
		{
			ConversationWindow w = GetSourceWindowFromRoutedEventArgs(e);

			if (w == null && ConversationWindow.AllWindows.Count > 0)
				w = ConversationWindow.AllWindows[0];

			foreach(ConversationWindow cw in ConversationWindow.AllWindows)
			{
				if (cw != w)
				{
					foreach (ConversationInfo ci in cw.AllConversationInfo)
					{
						w.AllConversationInfo.Add(ci);
					}
					cw.AllConversationInfo.Clear();
				}
			}

			CloseAnyEmptyWindows();
		}

		/// <summary>
		/// Enabled whenever there is more than one window to merge.
		/// </summary>
		private static void Implode_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = (ConversationWindow.AllWindows.Count > 1);
		}

		/// <summary>
		/// Wraps around: stepping back from the first tab lands on the last. With 3 tabs and the
		/// first selected, the view moves before the first and then to index 2.
		/// </summary>
		private static void PreviousTab_Execute(object sender, ExecutedRoutedEventArgs e)
		{
			ConversationWindow cw = GetSourceWindowFromRoutedEventArgs(e);
			cw.ConversationInfoCvs.View.MoveCurrentToPrevious();
			if (cw.ConversationInfoCvs.View.IsCurrentBeforeFirst)
				cw.ConversationInfoCvs.View.MoveCurrentToLast();
		}

		/// <summary>
		/// Enabled only in a chat window with more than one tab; NextTab_CanExecute uses the same
		/// rule.
		/// </summary>
		private static void PreviousTab_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			ConversationWindow cw = GetSourceWindowFromRoutedEventArgs(e);
			if (cw != null)
			{
				e.CanExecute = (cw.AllConversationInfo.Count > 1);
			}
			else
			{
				e.CanExecute = false;
			}
		}

		/// <summary>
		/// Wraps around: stepping past the last tab lands on the first.
		/// </summary>
		private static void NextTab_Execute(object sender, ExecutedRoutedEventArgs e)
		{
			ConversationWindow cw = GetSourceWindowFromRoutedEventArgs(e);
			cw.ConversationInfoCvs.View.MoveCurrentToNext();
			if (cw.ConversationInfoCvs.View.IsCurrentAfterLast)
				cw.ConversationInfoCvs.View.MoveCurrentToFirst();
		}

		private static void NextTab_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			ConversationWindow cw = GetSourceWindowFromRoutedEventArgs(e);
			if (cw != null)
			{
				e.CanExecute = (cw.AllConversationInfo.Count > 1);
			}
			else
			{
				e.CanExecute = false;
			}
		}

		#endregion window command handlers

		#region File Transfer

		/// <summary>
		/// Hands the current contact to the shared file transfer command; the CanExecute below asks
		/// the same command.
		/// </summary>
		private void StartFileTransfer_Execute(object sender, ExecutedRoutedEventArgs e)
		{
			ConversationInfo info = CurrentConversationInfo;

			if (info != null && info.SourceConversation != null)
			{
				FileTransferSessionControl.BeginNewFileTransferCommand.Execute(info.SourceConversation.OtherParty);
			}
		}

		private void StartFileTransfer_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = CurrentConversationInfo != null
						   && CurrentConversationInfo.SourceConversation != null
						   && FileTransferSessionControl.BeginNewFileTransferCommand.CanExecute(CurrentConversationInfo.SourceConversation.OtherParty);
		}

		#endregion File Transfer

		#region Call

		/// <summary>
		/// Countdown state: the tab whose call is pending, the running timer and the time left.
		/// StopCallCountdownTimer clears the first two.
		/// </summary>
		private ConversationInfo _callCountdownConversationInfo;
		private DispatcherTimer _callCountdownTimer;
		public TimeSpan CallCountdownTimeRemaining;

		/// <summary>
		/// Acts on this window's current tab, but calls through the window that contains the
		/// command's source.
		/// </summary>
		private void ToggleCall_Execute(object sender, ExecutedRoutedEventArgs e)
		{
			ConversationInfo info = CurrentConversationInfo;
			ConversationWindow cw = GetSourceWindowFromRoutedEventArgs(e);

			cw.ToggleCall(info);
		}

		private static void ToggleCall_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = true;
		}

		/// <summary>
		/// Three cases. Outside voice mode with a live session, the call is ended. In voice mode
		/// with no session and a Declined state, the voice bit is removed and the state reset to
		/// Idle, which clears the missed-call display. In voice mode with no session otherwise, the
		/// state becomes Idle and the countdown starts. In voice mode with a session already live,
		/// nothing happens.
		/// </summary>
		public void ToggleCall(ConversationInfo ci)
		{
			if (ci.IsVoiceMode == false && ci.SourceConversation.CurrentMediaSession != null)
			{
				EndCall(ci);
				return;
			}
			if (ci.IsVoiceMode == true && ci.SourceConversation != null)
			{
				// this means this call has been canceled - remove it from the ui and
				// reset the missed call state.
				if (ci.SourceConversation.CurrentMediaSession == null && ci.SourceConversation.CurrentMediaSessionState == YMAOManaged.InviteSessionState.Declined)
				{
					ci.Mode &= ~ConversationWindowModes.Voice;
					ci.SourceConversation.CurrentMediaSessionState = YMAOManaged.InviteSessionState.Idle;
					return;
				}

				if (ci.SourceConversation.CurrentMediaSession == null)
				{
					ci.SourceConversation.CurrentMediaSessionState = YMAOManaged.InviteSessionState.Idle;
					StartCallCountdownTimer(ci);
				}
			}
		}
		/// <summary>
		/// Cancels the live session on the media channel when there is one. It then always clears
		/// the session, marks the state Declined (which ToggleCall later reads to drop voice mode)
		/// and stops any countdown. The tab and its conversation must not be null.
		/// </summary>
		public void EndCall(ConversationInfo ci)
		{
			if (ci != null && ci.SourceConversation != null && ci.SourceConversation.MediaChannel != null && ci.SourceConversation.CurrentMediaSession != null)
			{
				YMAOManaged.YCPError error = new YMAOManaged.YCPError();
				ci.SourceConversation.MediaChannel.cancelSession(ci.SourceConversation.CurrentMediaSession, ref error);
			}
			ci.SourceConversation.CurrentMediaSession = null;
			ci.SourceConversation.CurrentMediaSessionState = YMAOManaged.InviteSessionState.Declined;
			StopCallCountdownTimer();
		}
		/// <summary>
		/// Stops the countdown and marks the current tab's session state Canceled; it needs a
		/// source window with a current tab.
		/// </summary>
		private static void CancelCallCountdown_Execute(object sender, ExecutedRoutedEventArgs e)
		{
			ConversationWindow cw = GetSourceWindowFromRoutedEventArgs(e);
			cw.StopCallCountdownTimer();
			ConversationInfo info = cw.CurrentConversationInfo;
			info.SourceConversation.CurrentMediaSessionState = YMAOManaged.InviteSessionState.Canceled;
		}
		private static void CancelCallCountdown_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = true;
		}


		/// <summary>
		/// Stops a countdown already running, then starts a one-second timer from the configured
		/// countdown, 3 seconds by default. Example: 3 s drops to 2, then 1, then 0 on the third
		/// tick, when the call is placed.
		/// </summary>
		private void StartCallCountdownTimer(ConversationInfo ci)
		{
			StopCallCountdownTimer();
			CallCountdownTimeRemaining = TimeSpan.FromSeconds(_callCountdownTimeInSeconds);
			_callCountdownConversationInfo = ci;
			_callCountdownTimer = new DispatcherTimer(DispatcherPriority.Normal);
			_callCountdownTimer.Interval = TimeSpan.FromSeconds(1);
			_callCountdownTimer.Tick += new EventHandler(CallCountdownTimer_Tick);
			_callCountdownTimer.IsEnabled = true;
			_callCountdownTimer.Start();
		}

		/// <summary>
		/// CallPC runs before StopCallCountdownTimer because stopping clears
		/// _callCountdownConversationInfo.
		/// </summary>
		private void CallCountdownTimer_Tick(object sender, EventArgs e)
		{
			CallCountdownTimeRemaining -= _callCountdownTimer.Interval;

			if (CallCountdownTimeRemaining <= TimeSpan.Zero)
			{
				CallPC(_callCountdownConversationInfo);
				StopCallCountdownTimer();
			}
		}
		/// <summary>
		/// Leaves the timer untouched when none is running, but always clears the pending tab.
		/// </summary>
		private void StopCallCountdownTimer()
		{
			if (_callCountdownTimer != null)
			{
				_callCountdownTimer.Stop();
				_callCountdownTimer = null;
			}
			_callCountdownConversationInfo = null;
		}

		/// <summary>
		/// Runs only when the parameter is a ConversationInfo; the window is taken from the
		/// command's original source.
		/// </summary>
		private static void CallPC_Execute(object sender, ExecutedRoutedEventArgs e)
		{
			if (e.Parameter is ConversationInfo)
			{
				ConversationInfo info = e.Parameter as ConversationInfo;
				ConversationWindow cw = GetSourceWindowFromRoutedEventArgs(e);

				cw.CallPC(info);
			}
		}

		private static void CallPC_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = true;
		}

		/// <summary>
		/// Starts a voice session on the conversation's media channel and stores it as the current
		/// media session. A session that already exists is left alone.
		/// </summary>
		public void CallPC(ConversationInfo ci)
		{
			if (ci.SourceConversation.CurrentMediaSession == null)
			{
				YMAOManaged.IUser user = null;
				DiabloUser dbUser = ci.SourceConversation.OtherParty;
				if (dbUser != null)
				{
					user = dbUser.BaseUser;
					YMAOManaged.YCPError error = new YMAOManaged.YCPError();
					ci.SourceConversation.CurrentMediaSession = ci.SourceConversation.MediaChannel.beginVoiceSession(user, ref error) as YMAOManaged.YahooMediaSession;
				}
			}
		}


		/// <summary>
		/// Runs only when the parameter is a ConversationInfo.
		/// </summary>
		private static void ToggleCallHold_Execute(object sender, ExecutedRoutedEventArgs e)
		{
			if (e.Parameter is ConversationInfo)
			{
				ConversationInfo info = e.Parameter as ConversationInfo;
				ConversationWindow cw = GetSourceWindowFromRoutedEventArgs(e);

				cw.ToggleCallHold(info);
			}
		}

		private static void ToggleCallHold_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = true;
		}

		/// <summary>
		/// Asks the session to switch to the opposite of its present hold state; the change happens
		/// asynchronously, and nothing happens without a session.
		/// </summary>
		public void ToggleCallHold(ConversationInfo ci)
		{
			if (ci.SourceConversation.CurrentMediaSession != null)
			{
				ci.SourceConversation.CurrentMediaSession.setOnHoldAsync(!ci.SourceConversation.CurrentMediaSession.isOnHold);
			}
		}


		/// <summary>
		/// Runs only when the parameter is a ConversationInfo.
		/// </summary>
		private static void EndCall_Execute(object sender, ExecutedRoutedEventArgs e)
		{
			if (e.Parameter is ConversationInfo)
			{
				ConversationInfo info = e.Parameter as ConversationInfo;
				ConversationWindow cw = GetSourceWindowFromRoutedEventArgs(e);

				cw.EndCall(info);
			}
		}

		private static void EndCall_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = true;
		}

		#endregion Call

		#region helper static methods

		/// <summary>
		/// Returns the chat window that hosts the command's original source. Returns null when the
		/// source is not a DependencyObject or its window is not a ConversationWindow.
		/// </summary>
		private static ConversationWindow GetSourceWindowFromRoutedEventArgs(RoutedEventArgs e)
		{
			ConversationWindow cw = null;

			if (e.OriginalSource is DependencyObject)
				cw = Window.GetWindow(e.OriginalSource as DependencyObject) as ConversationWindow;

			return cw;
		}

		/// <summary>
		/// Looks for the first viewer of each kind in turn (page viewer, reader, scroll viewer)
		/// that holds a DataBoundFlowDocument. It copies the current tab's history and timestamp
		/// flags into the document's MessageToBlockConverter, then resets the document so every
		/// message block is rebuilt.
		/// </summary>
		private static void ResetFlowDocument(ConversationWindow cw)
		{
			if (cw == null || cw.CurrentConversationInfo == null)
				return;

			DataBoundFlowDocument doc = null;

			FlowDocumentPageViewer fdpv = Yahoo.SharedWPF.WpfUtils.GetVisualChildOfType(cw, typeof(FlowDocumentPageViewer)) as FlowDocumentPageViewer;
			if (fdpv != null && fdpv.Document is DataBoundFlowDocument)
			{
				doc = fdpv.Document as DataBoundFlowDocument;
			}
			else
			{
				FlowDocumentReader fdr = Yahoo.SharedWPF.WpfUtils.GetVisualChildOfType(cw, typeof(FlowDocumentReader)) as FlowDocumentReader;
				if (fdr != null && fdr.Document is DataBoundFlowDocument)
				{
					doc = fdr.Document as DataBoundFlowDocument;
				}
				else
				{
					FlowDocumentScrollViewer fdsv = Yahoo.SharedWPF.WpfUtils.GetVisualChildOfType(cw, typeof(FlowDocumentScrollViewer)) as FlowDocumentScrollViewer;
					if (fdsv != null && fdsv.Document is DataBoundFlowDocument)
					{
						doc = fdsv.Document as DataBoundFlowDocument;
					}
				}
			}

			if (doc != null && doc.ItemConverter is MessageToBlockConverter)
			{
				(doc.ItemConverter as MessageToBlockConverter).IsShowingMessageHistory = cw.CurrentConversationInfo.IsShowingMessageHistory;
				(doc.ItemConverter as MessageToBlockConverter).IsShowingTimeStamps = cw.CurrentConversationInfo.IsShowingTimeStamps;
				doc.Reset();
			}
		}

		/// <summary>
		/// Set when a ConversationAreaControl's Loaded event reaches
		/// OnConversationAreaControlLoaded; until then it is null and focus requests are skipped.
		/// </summary>
		private ConversationAreaControl _cac;

		public void OnConversationAreaControlLoaded(object sender, RoutedEventArgs e)
		{
            _cac = sender as ConversationAreaControl;
            ResetFlowDocument(this); // a tab brought from another window keeps its settings
        }

        public ConversationAreaControl ContainedConversationAreaControl
        {
            get { return _cac;  }
        }

		#endregion helper static methods

		#region menu commands

		/// <summary>
		/// Anchors the menu below the button that raised the command, closes it when the window
		/// deactivates, and toggles it open or shut. Sources that are not buttons are ignored.
		/// </summary>
		private void AppCommands_ShowMenu_Execute(object sender, ExecutedRoutedEventArgs e)
		{
			Button sourceButton = e.OriginalSource as Button;
			if (sourceButton != null)
			{
				this.theMenuView.PlacementTarget = sourceButton;
				this.theMenuView.Placement = PlacementMode.Bottom;
				this.theMenuView.AutoClose = Yahoo.Messenger.SelreVio.PopupControl.AutoCloseMode.OnDeactivation;
				if (this.theMenuView.IsOpen == true)
				{
					this.theMenuView.IsOpen = false;
				}
				else
				{
					this.theMenuView.IsOpen = true;
				}
			}
		}

		/// <summary>
		/// Toggles stealth for the contact passed as parameter, then closes all context menus in
		/// any case.
		/// </summary>
		private void ToggleStealthSetting_Execute(object sender, ExecutedRoutedEventArgs e)
		{
			if (e.Parameter is DiabloUser)
			{
				(e.Parameter as DiabloUser).ToggleStealthSetting();
			}
			MenuView.CloseAllContextMenus();
		}

		#endregion menu commands
    }
}

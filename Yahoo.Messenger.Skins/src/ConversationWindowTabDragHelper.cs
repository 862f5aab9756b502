/*
 * Coordinates dragging a contact's conversation tab between chat windows by listening to
 * DragDropManager's process-wide drag events, which the static constructor hooks once. A
 * TabControl opts in through the IsDraggableTabControl attached property. That records it per
 * ConversationWindow, and on Loaded it wires each tab's DragOver and the window's preview drag
 * events. When a buddy drag starts, the helper finds the buddy's ConversationInfo and source
 * window. While the cursor moves, assigning CurrentDragWindow moves that same ConversationInfo
 * into the window under the cursor, and TabItem_DragOver reorders it inside that window. At drag
 * end the conversation stays where it landed, opens in a new window at the cursor, or returns to
 * its source tab; then the static state is cleared and TabDragComplete fires.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Linq;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Yahoo.Shared;
using Yahoo.SharedWPF;
using Yahoo.Messenger.SelreVio;
using Yahoo.Messenger.YmDataTransfer;

namespace Yahoo.Messenger.Skins
{
    /// <summary>
    /// Derives from DependencyObject so it can own the attached properties. The single instance
    /// exists to carry IsBuddyDragInProgress with change notification; everything else is static.
    /// </summary>
    public class ConversationWindowTabDragHelper : DependencyObject, INotifyPropertyChanged
    {
        /// <summary>
        /// Dead zone around a tab's horizontal center, in the tab's own coordinates. The cursor
        /// must be more than 5 units left or right of center before TabItem_DragOver reorders, so
        /// hovering near the midpoint doesn't make tabs swap back and forth.
        /// </summary>
        const double ITEM_THRESHOLD_OFFSET = 5;

        public event PropertyChangedEventHandler PropertyChanged;
        protected void RaisePropertyChanged(string propName)
        {
            if ( PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
            }
        }

        /// <summary>
        /// Static and raised with a null sender at the end of every drag that reaches
        /// GlobalAfterDrag, including drags whose source was not a BuddyDragSource.
        /// </summary>
        public static event EventHandler TabDragComplete;
        private static void RaiseEvent_TabDragComplete()
        {
            if (TabDragComplete != null)
            {
                TabDragComplete(null, EventArgs.Empty);
            }
        }

        // singleton instance
        static ConversationWindowTabDragHelper _instance = null;
        /// <summary>
        /// Created on first access and kept for the life of the process; the static drag handlers
        /// use it only to read and set IsBuddyDragInProgress.
        /// </summary>
        public static ConversationWindowTabDragHelper Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new ConversationWindowTabDragHelper();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Runs the first time any static member is touched, for example when XAML sets
        /// IsDraggableTabControl. From then on every drag handled by DragDropManager reaches these
        /// handlers; they ignore drags whose source is not a BuddyDragSource.
        /// </summary>
        static ConversationWindowTabDragHelper()
        {
            DragDropManager.GlobalBeforeDrag += new DragDropManagerGlobalEventHandler(DragDropManager_GlobalBeforeDrag);
            DragDropManager.GlobalDragLocationChanged += new DragDropManagerGlobalEventHandler(DragDropManager_GlobalDragLocationChanged);
            DragDropManager.GlobalAfterDrag += new DragDropManagerGlobalEventHandler(DragDropManager_GlobalAfterDrag);
        }

        private ConversationWindowTabDragHelper()
        {
        }


        #region IsDraggableTabControl DependencyProperty
        // IsDraggableTabControl Property
        public static readonly DependencyProperty IsDraggableTabControlProperty = DependencyProperty.RegisterAttached(
            "IsDraggableTabControl", typeof(bool), typeof(ConversationWindowTabDragHelper), 
            new UIPropertyMetadata(false, (obj, args) => {
                // Only TabControls are handled. Setting true registers the control for its
                // ConversationWindow at most once: if that window already has a registered
                // control, the new one is ignored and gets no Loaded hook. If the control isn't
                // inside a ConversationWindow yet, Window.GetWindow gives null and nothing is
                // registered. Setting false tears down through UnhookTabControl.
                if (obj is TabControl)
                {
                    TabControl tabControl = obj as TabControl;
                    if ((bool)args.NewValue)
                    {
                        ConversationWindow convoWind = Window.GetWindow(tabControl) as ConversationWindow;
                        if (convoWind != null)
                        {
                            if (!ListOfTabControls.ContainsKey(convoWind))
                            {
                                // The real wiring waits for Loaded because tab containers and the
                                // parent window are only reachable once the control is in the
                                // visual tree.
                                tabControl.Loaded += new RoutedEventHandler(TabControl_Loaded);
                                ListOfTabControls[convoWind] = tabControl;
                            }
                        }
                    }
                    else
                    {
                        UnhookTabControl(tabControl);
                    }
                }
            }));

        public static bool GetIsDraggableTabControl(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsDraggableTabControlProperty);
        }

        public static void SetIsDraggableTabControl(DependencyObject obj, bool value)
        {
            obj.SetValue(IsDraggableTabControlProperty, value);
        }
        #endregion

        /// <summary>
        /// Maps each ConversationWindow to its single registered TabControl, created lazily on
        /// first access. The attached property adds entries and UnhookTabControl removes them. It
        /// is how the helper finds a window's tab control and which control owns a changed tab
        /// collection.
        /// </summary>
        static Dictionary<ConversationWindow, TabControl> _listOfTabControls = null;
        protected static Dictionary<ConversationWindow, TabControl> ListOfTabControls
        {
            get
            {
                if (_listOfTabControls == null)
                {
                    _listOfTabControls = new Dictionary<ConversationWindow, TabControl>();
                }
                return _listOfTabControls;
            }
        }

        #region IsBuddyDragInProgress Property Support
        bool _isBuddyDragInProgress = false;
        /// <summary>
        /// Instance property with change notification so bindings can react. The static handlers
        /// treat it as the gate for all other drag logic: set at drag start, cleared at drag end.
        /// </summary>
        public bool IsBuddyDragInProgress
        {
            get
            {
                return _isBuddyDragInProgress;
            }
            set
            {
                if (_isBuddyDragInProgress != value)
                {
                    _isBuddyDragInProgress = value;
                    RaisePropertyChanged("IsBuddyDragInProgress");
                }
            }
        }
        #endregion

        #region Drag Related

        /// <summary>
        /// Window that held the dragged conversation when the drag began, or null if no window held
        /// it. RemoveConversationFromAllWindowsExceptSourceWindow never strips it, so only
        /// GlobalAfterDrag removes the conversation from it.
        /// </summary>
        static ConversationWindow _originalConversationWindow = null;

        // we get these whenever we start dragging
        static BuddyDragSource _currentDragSource = null;
        /// <summary>
        /// The single ConversationInfo object that is added to and removed from the windows'
        /// collections, so looking up containers by this item finds the dragged tab in any window.
        /// </summary>
        static ConversationInfo _currentDragConvoInfo = null;

        #region DragDropManager Event Handlers
        /// <summary>
        /// Called for every drag start. When the source is not a BuddyDragSource,
        /// _currentDragSource stays null and the later handlers do nothing for this drag.
        /// </summary>
        static void DragDropManager_GlobalBeforeDrag(object sender, DragDropManagerGlobalEventArgs e)
        {
            _currentDragSource = DragDropManager.GetDragSource(e.Source) as BuddyDragSource;
            _currentDragConvoInfo = null;

            if (_currentDragSource != null)
            {
                Instance.IsBuddyDragInProgress = true;
                // Null when the drag does not start inside a TabItem. The source window can then
                // be found only from the cursor position.
                TabItem sourceTabItem = WpfUtils.GetVisualParentOfType(e.Source, typeof(TabItem)) as TabItem;

                // find the convo info associated with this source
                _originalConversationWindow = null;
                ConversationInfo info = null;
                // Takes the first window whose collection already holds a ConversationInfo for the
                // buddy. If several windows hold one, the earliest in AllWindows wins.
                foreach (ConversationWindow convoWind in ConversationWindow.AllWindows)
                {
                    info = convoWind.AllConversationInfo.FindConversationInfo(_currentDragSource.Buddy);
                    if (info != null)
                    {
                        _currentDragConvoInfo = info;
                        _originalConversationWindow = convoWind;
                        break;
                    }
                }

                // When no window holds the buddy, a new ConversationInfo wraps the session's
                // conversation for that buddy, and _originalConversationWindow stays null.
                if (_currentDragConvoInfo == null)
                {
                    // create a new one
                    _currentDragConvoInfo = new ConversationInfo(SessionManager.Current.Conversations.FindOrCreateConversation(_currentDragSource.Buddy));
                }

                // The window under the cursor takes priority. Because
                // FindConversationWindowUnderMouse skips CurrentDragWindow, it relies on the
                // previous drag having reset that property to null. The tab's own window is the
                // fallback.
                ConversationWindow dragWindow = FindConversationWindowUnderMouse();
                if (dragWindow == null)
                {
                    dragWindow = sourceTabItem != null ? Window.GetWindow(sourceTabItem) as ConversationWindow : null;
                }
                // Goes through the setter, which raises the window to the top, adds the
                // ConversationInfo to it if missing, and marks the tab pending.
                CurrentDragWindow = dragWindow;

                // no window to drop onto, allow it to 
                // stay as a separate window
                if (CurrentDragWindow == null)
                {
                    // Needed here because assigning null to an already null CurrentDragWindow
                    // skips the setter, and with it the setter's own removal of the buddy from
                    // other windows.
                    RemoveConversationFromAllWindowsExceptSourceWindow(_currentDragSource.Buddy);
                }
            }
        }

        static TabItem GetItemForDragSource()
        {
            return GetItemForDragSource(CurrentDragWindow);
        }

        /// <summary>
        /// Returns the tab generated for the dragged ConversationInfo in the given window's
        /// registered TabControl. It returns null when no buddy drag is active, any drag state is
        /// missing, the window has no registered control, or the control has no container for the
        /// item.
        /// </summary>
        static TabItem GetItemForDragSource(ConversationWindow cw)
        {
            if (Instance.IsBuddyDragInProgress &&
                cw != null && 
                _currentDragConvoInfo != null &&
                _currentDragSource != null && 
                _currentDragSource.Buddy != null &&
                ListOfTabControls.ContainsKey(cw))
            {
                TabControl tabControl = ListOfTabControls[cw];
                return tabControl.ItemContainerGenerator.ContainerFromItem(_currentDragConvoInfo) as TabItem;
            }
            return null;
        }

        /// <summary>
        /// Sets IsPending on the dragged tab in the current window so styles can mark it during the
        /// drag; GlobalAfterDrag clears it.
        /// </summary>
        private static void UpdatePendingItem()
        {
            TabItem pendingItem = GetItemForDragSource();
            if (pendingItem != null)
            {
                SetIsPending(pendingItem, true);
            }
        }

        /// <summary>
        /// Searches again only when the cursor has left the current window. While the cursor stays
        /// over one window nothing is reassigned, so the setter's add and remove work doesn't
        /// repeat on every mouse move.
        /// </summary>
        static void DragDropManager_GlobalDragLocationChanged(object sender, DragDropManagerGlobalEventArgs e)
        {
            if (Instance.IsBuddyDragInProgress)
            {
                // the window that we're dragging over could have changed,
                // so lets see if we're still over the window that we last noted
                // (i.e. the last time it was set)
                if ((CurrentDragWindow == null) ||
                    (!WpfUtils.IsMouseOverUsingWin32(CurrentDragWindow)))
                {
                    // then lets figure out the window that we're dragging over now
                    CurrentDragWindow = FindConversationWindowUnderMouse();
                }
            }
        }
        #endregion

        /// <summary>
        /// Returns the first ConversationWindow that is not a drag-preview window, is not
        /// CurrentDragWindow, and that WpfUtils.IsMouseOverUsingWin32 reports under the cursor.
        /// Returns null when there is none.
        /// </summary>
        static ConversationWindow FindConversationWindowUnderMouse()
        {
            ConversationWindow cw = null;
            foreach (ConversationWindow convoWind in ConversationWindow.AllWindows)
            {
                // Windows belonging to PreviewDragHelper are skipped so the drag image itself
                // never counts as a target.
                if (!PreviewDragHelper.IsPreviewDragHelperWindow(convoWind))
                {
                    if (convoWind != CurrentDragWindow && WpfUtils.IsMouseOverUsingWin32(convoWind))
                    {
                        cw = convoWind;
                        break;
                    }
                }
            }
            return cw;
        }

        /// <summary>
        /// Called for every drag end. For a buddy drag it decides where the conversation ends up
        /// and restores the tab's visibility and pending state. The static reset and
        /// TabDragComplete at the end run for every drag.
        /// </summary>
        static void DragDropManager_GlobalAfterDrag(object sender, DragDropManagerGlobalEventArgs e)
        {
            if (Instance.IsBuddyDragInProgress)
            {
                TabItem pendingItem = null;
                bool showOutgoingTab = true;
                bool wasDragWindowCreated = false;
                // Enters when the drop was refused (None) or the cursor is over a window. A drop
                // that was accepted somewhere else with no window under the cursor goes to the
                // else branch, which only leads to restoring the original tab.
                if ((e.CurrentEffects == DragDropEffects.None) || (CurrentDragWindow != null))
                {
                  
                    pendingItem = GetItemForDragSource();

                    // Desktop case. With no window under the cursor, a new window opens at the
                    // cursor only if the source window holds two or more conversations, or if no
                    // window held it. Dragging the only tab of a window onto the desktop sets
                    // showOutgoingTab false, and the tab is restored below.
                    if (_currentDragSource != null && _currentDragSource.AllowDropOnDesktop)
                    {
                        if (CurrentDragWindow == null)
                        {
                            Win32.POINT mousePos;
                            Win32.GetCursorPos(out mousePos);
                            // only if there are at least 2 items in the original window
                            // do we even bother creating a new one outside of any windows!
                            // who wants to create a separate window just for one contact!
                            if (_originalConversationWindow == null || _originalConversationWindow.AllConversationInfo.Count > 1)
                            {
                                ConversationWindow convoWindow = new ConversationWindow(_currentDragConvoInfo);
                                convoWindow.Left = mousePos.X;
                                convoWindow.Top = mousePos.Y;
                                convoWindow.Show();
                                wasDragWindowCreated = true;
                            }
                            else
                            {
                                showOutgoingTab = false;
                            }
                        }
                    }
                    if (_originalConversationWindow != null)
                    {
                        // remove the conversation info from the original window only if we
                        // had dragged over a new convo window
                        // note we're doing this here because if we DID drag within the window
                        // you wouldn't be able to reorder the tabs, instead you'd end up
                        // removing the contact because this code would be run allowing the 
                        // CollectionChanged handler to remove it
                        if (showOutgoingTab && 
                            _originalConversationWindow != CurrentDragWindow &&
                            (CurrentDragWindow != null || wasDragWindowCreated))
                        {
                            _originalConversationWindow.AllConversationInfo.Remove(_currentDragConvoInfo);
                        }
                    }
                    
                }
                else
                {
                    showOutgoingTab = false;
                }

                // reshow the pending item if we didn't drag or cancelled out
                if (pendingItem == null && 
                    !showOutgoingTab && 
                    !wasDragWindowCreated && 
                   _originalConversationWindow != null)
                {
                    pendingItem = GetItemForDragSource(_originalConversationWindow);
                }

                // Undoes the Collapsed state set by the CurrentDragWindow setter and the IsPending
                // flag set by UpdatePendingItem.
                if (pendingItem != null)
                {
                    pendingItem.Visibility = Visibility.Visible;
                    SetIsPending(pendingItem, false);
                }

                // Brings the drop target forward and selects the moved tab so the dropped
                // conversation is shown.
                if (CurrentDragWindow != null)
                {
                    CurrentDragWindow.Activate();
                    if (pendingItem != null)
                    {
                        pendingItem.IsSelected = true;
                    }
                }

                Instance.IsBuddyDragInProgress = false;
            }


            // Runs whether or not a buddy drag was active. Assigning null runs the setter, but
            // with IsBuddyDragInProgress already false it only clears IsDragOverWindow on the old
            // window. _originalConversationWindow is cleared after that assignment so the setter
            // still sees it.
            _currentDragSource = null;
            CurrentDragWindow = null;
            _originalConversationWindow = null;
            RaiseEvent_TabDragComplete();
        }
		
		
        
        #region "CurrentDragWindow" Property
        static ConversationWindow _currentDragWindow = null;
        /// <summary>
        /// Acts only when the value changes. The order matters: the new window is raised, the buddy
        /// is removed from every non-source window, the ConversationInfo is added to the new
        /// window, and only then does UpdatePendingItem look up its tab container. Last, the
        /// original window's tab is hidden or shown.
        /// </summary>
        public static ConversationWindow CurrentDragWindow
        {
            get { 
                return _currentDragWindow;
            }
            protected set {
                if (_currentDragWindow != value)
                {
                    ConversationWindow oldWindow = _currentDragWindow;
                    
                    _currentDragWindow = value;
                    // whenever we're change the window we're over, we first must
                    // bring it to the toplevel (in case it's a deactive window)
                    // this is due to how subtly how Win32 drag & drop works
                    if (_currentDragWindow != null)
                    {
                        // SWP_NOMOVE and SWP_NOSIZE make the zero position and size arguments
                        // ignored, and SWP_NOACTIVATE keeps focus where it is, so only the z-order
                        // changes.
                        WindowInteropHelper ich = new WindowInteropHelper(_currentDragWindow);
                        Win32.SetWindowPos(ich.Handle, Win32.HWND_TOP, 0,0,0,0, Win32.SWP_NOACTIVATE | Win32.SWP_NOMOVE | Win32.SWP_NOSIZE);
                    }

                    if (Instance.IsBuddyDragInProgress && _currentDragSource != null)
                    {
                        // remove the contact from all windows except the one we're dragging over, and we want to remove it so that it
                        // won't be added twice (and each case CollectionChanged event is raised we take some kind of action
                        RemoveConversationFromAllWindowsExceptSourceWindow(_currentDragSource.Buddy);
                        if (_currentDragWindow != null)
                        {
                            if (_currentDragConvoInfo != null)
                            {
                                // The Contains check stops the same ConversationInfo from being
                                // added twice. This happens when the cursor returns to the
                                // original window, which the removal above skips.
                                if (!_currentDragWindow.AllConversationInfo.Contains(_currentDragConvoInfo))
                                {
                                    _currentDragWindow.AllConversationInfo.Add(_currentDragConvoInfo);
                                }
                            }
                        }

                        UpdatePendingItem();
                    }

                    // now apply visual effects
                    if (oldWindow != null)
                    {
                        oldWindow.IsDragOverWindow = false;
                    }
                    if (_currentDragWindow != null)
                    {
                        _currentDragWindow.IsDragOverWindow = false;
                    }

                    // hide/unhide the pending (drag) item
                    if (_originalConversationWindow != null)
                    {
                        // Collapses the original window's copy of the tab when the cursor leaves
                        // that window and shows it again when the cursor comes back. The source
                        // window keeps the item in its collection throughout, so only visibility
                        // changes here.
                        TabItem pendingItem = GetItemForDragSource(_originalConversationWindow);
                        if (pendingItem != null)
                        {
                            if (oldWindow == _originalConversationWindow)
                            {
                                pendingItem.Visibility = Visibility.Collapsed;
                            }
                            else if (_currentDragWindow == _originalConversationWindow)
                            {
                                pendingItem.Visibility = Visibility.Visible;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes the buddy's conversation from every window except _originalConversationWindow.
        /// When that field is null, it removes from every window. A null buddy returns at once.
        /// </summary>
        static void RemoveConversationFromAllWindowsExceptSourceWindow(DiabloUser buddy)
        {
            if (buddy == null)
            {
                return;
            }
            foreach (ConversationWindow convoWind in ConversationWindow.AllWindows)
            {
                if (convoWind != _originalConversationWindow)
                {
                    convoWind.AllConversationInfo.Remove(buddy); // no effect if not found
                }
            }
        }

        #endregion
        

        #endregion // END Drag Related


        /// <summary>
        /// True only when the drag data carries a BuddyDataObject; null event args give false.
        /// </summary>
        private static bool HasTabItemData(DragEventArgs e)
        {
            return (e != null && e.Data.GetDataPresent(typeof(BuddyDataObject)));
        }

        #region Tab Item Stuff
        // a TabItem is "dragged over" as we pass over it, internally it means it's just under the mouse
        static void TabItem_DragOver(object sender, DragEventArgs e)
        {
            // Refusing sets the effect to None, so the cursor shows that no drop is possible over
            // this tab.
            if (!Instance.IsBuddyDragInProgress || _currentDragSource == null || !HasTabItemData(e))
            {
                e.Effects = DragDropEffects.None;
                return;
            }

            e.Effects = DragDropEffects.Link;
            if (CurrentDragWindow != null)
            {
                TabItem tabItem = sender as TabItem;
                // *only* if this item does not contain the one that we're dragging
                // is the only time we can reorder
                if (tabItem != null && tabItem.Content != _currentDragConvoInfo)
                {
                    // get the mouse location
                    Win32.POINT mousePos;
                    Win32.GetCursorPos(out mousePos);

                    Point pt = new Point(mousePos.X, mousePos.Y);
                    TabControl tabControl = ItemsControl.ItemsControlFromItemContainer(tabItem) as TabControl;

                    // get the index of the tab item that we're moving
                    // this could be -1 if it was moved outside the window
                    DependencyObject dragTabObj = tabControl.ItemContainerGenerator.ContainerFromItem(_currentDragConvoInfo);
                    // Gives -1 when the dragged conversation has no tab in this control yet.
                    int indexOfDragItem = dragTabObj != null ? tabControl.ItemContainerGenerator.IndexFromContainer(dragTabObj) : -1;

                    // get the index of the tab item that we're dragging over
                    int indexOfDestItem = tabControl.ItemContainerGenerator.IndexFromContainer(tabItem);

                    // Converts the screen cursor position into the tab's own coordinates so X can
                    // be compared with half the tab's width.
                    Point ptInTab = tabItem.PointFromScreen(pt);

                    double offsetFromCenterX = ptInTab.X - tabItem.ActualWidth / 2;

                    // if offsetFromCenterX < -ITEM_THRESHOLD_OFFSET then we're dragging from right to left
                    // and if offsetFromCenterX > ITEM_THRESHOLD_OFFSET then we're dragging from left to right
                    bool isFromRightToLeft = (offsetFromCenterX < -ITEM_THRESHOLD_OFFSET);
                    bool isFromLeftToRight = (offsetFromCenterX > ITEM_THRESHOLD_OFFSET);                    

                    // this part:  indexOfOldItem + 1 < indexOfNewItem is something else we should be doing
                    // because this means that we had dragged it *over* a tab beside it without hovering
                    // on it.  In this case WE DO NOTHING!
                    int oldToNew = 0;
                    // oldToNew stays 0 when either index is missing. In the condition below, a
                    // distance greater than 1 lets the move happen on either side of center, once
                    // the cursor is outside the dead zone.
                    if (indexOfDestItem >= 0 && indexOfDragItem >= 0)
                    {
                        oldToNew = Math.Abs(indexOfDestItem - indexOfDragItem);
                    }

                    Console.WriteLine("oldToNew = {3}, left = {1}, right = {2}, idx = {0}, nidx = {4}", indexOfDragItem, isFromRightToLeft, isFromLeftToRight, oldToNew, indexOfDestItem);
                    // Worked example: tabs [A, B, C], A dragged over C, which is 100 wide. At x=60
                    // the offset is 10 > 5, so the cursor is left to right, and dest 2 > drag 0,
                    // giving Move(0, 2) and [B, C, A]. At x=52 the offset is 2, inside the dead
                    // zone, so nothing moves. Within one step of the dragged tab, the cursor must
                    // be on the side away from it.
                    if ((isFromRightToLeft &&
                            (indexOfDragItem == -1 ||
                                (indexOfDestItem < indexOfDragItem) ||
                                (oldToNew > 1))) ||
                         (isFromLeftToRight && 
                            (indexOfDragItem == -1 ||
                                (indexOfDestItem > indexOfDragItem) ||
                                (oldToNew > 1))))
                    {
                        // Move reorders the existing entry. Insert is used only when the dragged
                        // conversation has no tab in this control yet and the destination index is
                        // known.
                        if (indexOfDragItem >= 0)
                        {
                            CurrentDragWindow.AllConversationInfo.Move(indexOfDragItem, indexOfDestItem);
                        }
                        else if (indexOfDestItem >= 0)
                        {
                            CurrentDragWindow.AllConversationInfo.Insert(indexOfDestItem, _currentDragConvoInfo);
                        }
                    }
                }
            }
        }
        #endregion

        #region TabControl Stuff
        /// <summary>
        /// Wires an opted-in TabControl once it is in the tree. It hooks Unloaded for teardown and
        /// DragOver on each existing tab. It hooks CollectionChanged on the items collection so
        /// tabs added later are wired too. It sets up the parent window's preview drag handlers.
        /// </summary>
        static void TabControl_Loaded(object sender, RoutedEventArgs e)
        {
            TabControl tabControl = sender as TabControl;
            // this event will also fire everytime we move the tabcontrol from window to window.
            // this means that when we create a ConversationWindow, if we don't nuke the previous, it'll
            // enter in the new one and add a tabcontrol to it
            // note:  removing and closing are the same thing, because you cannot remove it at all! It's
            // wired up in XAML
            tabControl.Unloaded += new RoutedEventHandler(TabControl_Unloaded);

            // if it was somehow set after if we cant find the window that it was in!
            if (tabControl.ItemsSource != null)
            {
                // Only controls filled through ItemsSource get tab hooks; items whose containers
                // don't exist yet are skipped by HookUpTabItem.
                foreach (Object obj in tabControl.ItemsSource)
                {
                    HookUpTabItem(tabControl, obj);
                }

                // listen for tabs added later so they get hooked up too
                if (tabControl.ItemsSource is INotifyCollectionChanged)
                {
                    (tabControl.ItemsSource as INotifyCollectionChanged).CollectionChanged += new NotifyCollectionChangedEventHandler(Tabs_CollectionChanged);
                }
            }            

            Window parentWindow = Window.GetWindow(tabControl);
            if (parentWindow != null)
            {
                // must set AllowDrop to true in order to receive Preview event
                parentWindow.AllowDrop = true; // turn on drag and drop for the window
                parentWindow.PreviewDragOver += new DragEventHandler(Window_PreviewDragOver);
                parentWindow.PreviewDrop += new DragEventHandler(Window_PreviewDrop);
            }
        }
        
        // necessary to allow link dropping on window (i.e. when this window is topmost)
        static void Window_PreviewDragOver(object sender, DragEventArgs e)
        {
            // Link only while a buddy drag is active and the data holds a BuddyDataObject;
            // otherwise None. The drop handler below applies the same test.
            e.Effects = (Instance.IsBuddyDragInProgress && _currentDragSource != null && HasTabItemData(e)) ? DragDropEffects.Link : DragDropEffects.None;
        }

        static void Window_PreviewDrop(object sender, DragEventArgs e)
        {
            e.Effects = (Instance.IsBuddyDragInProgress && _currentDragSource != null && HasTabItemData(e)) ? DragDropEffects.Link : DragDropEffects.None;
        }

        static void TabControl_Unloaded(object sender, RoutedEventArgs e)
        {
            UnhookTabControl(sender as TabControl);
        }

        // UnhookTabControl on Unloaded event and Close event
        private static void UnhookTabControl(TabControl tc)
        {
            // Reverses the Loaded wiring: detaches Unloaded and the collection listener. While the
            // control still resolves to a ConversationWindow, it also turns off AllowDrop, drops
            // the PreviewDrop handler and removes the window's entry so a later control in that
            // window can register.
            if (tc == null)
            {
                return;
            }
            tc.Unloaded -= new RoutedEventHandler(TabControl_Unloaded);
            if (tc.ItemsSource is INotifyCollectionChanged)
            {
                (tc.ItemsSource as INotifyCollectionChanged).CollectionChanged -= new NotifyCollectionChangedEventHandler(Tabs_CollectionChanged);
            }

            ConversationWindow convoWindow = Window.GetWindow(tc) as ConversationWindow;
            if (convoWindow != null)
            {
                convoWindow.AllowDrop = false;
                // no need to unwire window events because the next time we set up a tabctl on the window it'll again set AllowDrop
                // to true, and the event will get hookedup fresh and new!
                convoWindow.PreviewDrop -= new DragEventHandler(Window_PreviewDrop);
                if (ListOfTabControls.ContainsKey(convoWindow))
                {
                    ListOfTabControls.Remove(convoWindow);
                }
            }
        }
        #endregion

        #region Tab Collection Stuff

        #region CollectionChanged event used to wire up the TabItem - our main enabler!
        /// <summary>
        /// Finds the registered TabControl that owns the changed collection by comparing
        /// ItemsSource references, then hooks the tab of each added item. Only Add is handled;
        /// removed tabs detach themselves in TabItem_Unloaded.
        /// </summary>
        static void Tabs_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            TabControl tabControl = null;
            INotifyCollectionChanged INCC = sender as INotifyCollectionChanged;
            foreach ( TabControl tc in ListOfTabControls.Values)
            {
                if (tc.ItemsSource == INCC)
                {
                    tabControl = tc;
                    break;
                }
            }
            if (tabControl != null)
            {
                switch (e.Action)
                {
                    case NotifyCollectionChangedAction.Add:
                        {
                            foreach (Object item in e.NewItems)
                            {
                                HookUpTabItem(tabControl, item);
                            }
                            break;
                        }
                }
            }
        }
        #endregion

        // hook up tabitem events
        private static void HookUpTabItem(TabControl tc, Object obj)
        {
            if (tc != null && obj != null)
            {
                // ContainerFromItem gives null when the tab hasn't been generated yet; such items
                // are skipped here.
                TabItem ti = tc.ItemContainerGenerator.ContainerFromItem(obj) as TabItem;
                if (ti != null)
                {
                    // AllowDrop lets the tab receive DragOver, which TabItem_DragOver needs in
                    // order to run.
                    ti.AllowDrop = true;
                    ti.Unloaded += new RoutedEventHandler(TabItem_Unloaded);
                    ti.DragOver += new DragEventHandler(TabItem_DragOver);
                }
            }
        }

        // TabItem Events - we must unhook TabItem because
        // hook-up is based upon TabControl-to-TabItem dependency-propery,
        // it would in essence, hook-up twice (i.e. no good)
        static void TabItem_Unloaded(object sender, RoutedEventArgs e)
        {
            TabItem tabitem = sender as TabItem;
            tabitem.Unloaded -= new RoutedEventHandler(TabItem_Unloaded);
            tabitem.DragOver -= new DragEventHandler(TabItem_DragOver);
        }
        #endregion

        #region "IsPending" DependencyProperty
        // IsPending Property
        public static readonly DependencyProperty IsPendingProperty =
            DependencyProperty.RegisterAttached("IsPending", typeof(bool), typeof(ConversationWindowTabDragHelper), new UIPropertyMetadata(false));

        // get/set methods
        public static bool GetIsPending(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsPendingProperty);
        }
        
        /// <summary>
        /// IsPending marks the dragged tab while a drag is in progress. This helper only writes it,
        /// so its visual effect depends on the styles that read it.
        /// </summary>
        public static void SetIsPending(DependencyObject obj, bool value)
        {
            obj.SetValue(IsPendingProperty, value);
        }
        #endregion
    }
}

/*
 * Holds the routed commands the main window's skin invokes for conversations, contact and group
 * management, zoom, the display image and file sending. Each is a static RoutedCommand owned by
 * MainWindowCommands, so XAML and code refer to one shared instance and any element on the routing
 * path can handle it. MainWindow, below, is the buddy list that handles them.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;

using Yahoo.Messenger.SelreVio;
using Yahoo.Messenger.Skins.Preferences;
using Yahoo.Messenger.YmAppServices;
using Yahoo.Messenger.SelreVio.Preferences;
using Yahoo.SearchAPI;
using Yahoo.SharedWPF;


namespace Yahoo.Messenger.Skins
{
    public static class MainWindowCommands
    {
        /// <summary>
        /// A RoutedCommand holds no logic of its own; Execute and CanExecute are answered by
        /// CommandBindings on elements along the route from the command target, so a command with
        /// no binding on that route reports it cannot execute.
        /// </summary>
        public static RoutedCommand OpenConversation = new RoutedCommand("OpenConversation", typeof(MainWindowCommands));
        public static RoutedCommand ToggleOfflineContacts = new RoutedCommand("ToggleOfflineContacts", typeof(MainWindowCommands));
        public static RoutedCommand CollapseGroup = new RoutedCommand("CollapseGroup", typeof(MainWindowCommands));
        public static RoutedCommand ExpandGroup = new RoutedCommand("ExpandGroup", typeof(MainWindowCommands));
        public static RoutedCommand ClearTextBox = new RoutedCommand("ClearTextBox", typeof(MainWindowCommands));
        public static RoutedCommand OpenAddGroupDialog = new RoutedCommand("OpenAddGroupDialog", typeof(MainWindowCommands));
        public static RoutedCommand OpenRemoveGroupDialog = new RoutedCommand("OpenRemoveGroupDialog", typeof(MainWindowCommands));
        public static RoutedCommand OpenMoveToGroupDialog = new RoutedCommand("OpenMoveToGroupDialog", typeof(MainWindowCommands));
        /// <summary>
        /// EditGroupName and RenameGroup are separate commands; a binding for one does not answer
        /// the other.
        /// </summary>
        public static RoutedCommand EditGroupName = new RoutedCommand("EditGroupName", typeof(MainWindowCommands));
        public static RoutedCommand RenameGroup = new RoutedCommand("RenameGroup", typeof(MainWindowCommands));
        public static RoutedCommand ReportAbuse = new RoutedCommand("ReportAbuse", typeof(MainWindowCommands));
        public static RoutedCommand ZoomIn = new RoutedCommand("ZoomIn", typeof(MainWindowCommands));
        public static RoutedCommand ZoomOut = new RoutedCommand("ZoomOut", typeof(MainWindowCommands));
        public static RoutedCommand ZoomToLevel = new RoutedCommand("ZoomToLevel", typeof(MainWindowCommands));
        public static RoutedCommand ShowDisplayImagePicker = new RoutedCommand("ShowDisplayImagePicker", typeof(MainWindowCommands));
        public static RoutedCommand SendFileToCurrentlySelectedUser = new RoutedCommand("SendFileToCurrentlySelectedUser", typeof(MainWindowCommands));
    }

    /// <summary>
    /// The buddy list: the signed-in user's buddies grouped by group name (BuddyListCvs), filtered
    /// by FilterString, GroupToShow and AppearancePrefs.ShowOfflineContacts, with the search results
    /// beside them. Commands that need no window state, and those that programs send to
    /// ApplicationWindow, are class-bound on YmDefaultBaseWindow (RegisterCommands); the rest are
    /// bound on this control.
    /// </summary>
    public partial class MainWindow : BaseUserControl
    {
        public static MainWindow CurrentMainWindow;

        static readonly GroupDescription ByGroup = new PropertyGroupDescription("GroupName");
        static readonly GroupDescription AllInOne = new OneGroup();

        /// <summary>While a filter is typed every match goes under one header.</summary>
        class OneGroup : GroupDescription
        {
            public override object GroupNameFromItem(object item, int level, CultureInfo culture) { return "Contacts"; }
        }

        FlatCollectionView<DiabloUser> _buddyListCvs;
        BuddyCollection _buddies;
        string _filterString = "";
        string _groupToShow;
        double _zoom = 1.0;
        ListBox _list;
        DisplayImageChooser _imageChooser;
        MoveToGroupControl _moveToGroup;
        RemoveGroupControl _removeGroup;

        public MainWindow()
        {
            InitializeComponent();
            CurrentMainWindow = this;
            ((BuddyListGroupNameConverter)Resources["GroupNameConverter"]).MainWindow = this;
            Loaded += MainWindow_Loaded;
            Unloaded += MainWindow_Unloaded;

            Bind(MainWindowCommands.CollapseGroup, (s, e) => SetExpanded(e, false), GroupCanExecute);
            Bind(MainWindowCommands.ExpandGroup, (s, e) => SetExpanded(e, true), GroupCanExecute);
            Bind(MainWindowCommands.ClearTextBox, (s, e) => FilterString = "", null);
            Bind(MainWindowCommands.OpenAddGroupDialog, OpenAddGroupDialog_Execute, SignedInCanExecute);
            Bind(MainWindowCommands.OpenRemoveGroupDialog, OpenRemoveGroupDialog_Execute, GroupCanExecute);
            Bind(MainWindowCommands.OpenMoveToGroupDialog, OpenMoveToGroupDialog_Execute, UserCanExecute);
            Bind(MainWindowCommands.EditGroupName, (s, e) => GroupOf(e.Parameter, e.OriginalSource).IsEditing = true, GroupCanExecute);
            Bind(MainWindowCommands.RenameGroup, RenameGroup_Execute, GroupCanExecute);
            Bind(MainWindowCommands.ReportAbuse, ReportAbuse_Execute, null);
            Bind(MainWindowCommands.ZoomIn, (s, e) => Zoom = _zoom + 0.1, null);
            Bind(MainWindowCommands.ZoomOut, (s, e) => Zoom = _zoom - 0.1, null);
            Bind(MainWindowCommands.ZoomToLevel, (s, e) => Zoom = e.Parameter == null ? 1.0 : Convert.ToDouble(e.Parameter, CultureInfo.InvariantCulture), null);
            Bind(MainWindowCommands.ShowDisplayImagePicker, ShowDisplayImagePicker_Execute, SignedInCanExecute);
            Bind(MainWindowCommands.SendFileToCurrentlySelectedUser, SendFile_Execute, SendFile_CanExecute);
            Bind(YmAppCommands.ToggleStealthSetting, (s, e) => UserOf(e.Parameter, e.OriginalSource).ToggleStealthSetting(), UserCanExecute);
        }

        void Bind(ICommand command, ExecutedRoutedEventHandler execute, CanExecuteRoutedEventHandler canExecute)
        {
            CommandBindings.Add(canExecute == null ? new CommandBinding(command, execute) : new CommandBinding(command, execute, canExecute));
        }

        /// <summary>
        /// Called once from YmDefaultBaseWindow's static constructor, so these reach every skin
        /// window, ApplicationWindow (the target of programs' commands) included, before any buddy
        /// list exists (ForgetUser serves the sign-in screen).
        /// </summary>
        internal static void RegisterCommands()
        {
            Type t = typeof(YmDefaultBaseWindow);
            CommandManager.RegisterClassCommandBinding(t, new CommandBinding(MainWindowCommands.OpenConversation, OpenConversation_Execute, OpenConversation_CanExecute));
            CommandManager.RegisterClassCommandBinding(t, new CommandBinding(YmAppServiceCommands.OpenConversation, OpenConversation_Execute, OpenConversation_CanExecute));
            CommandManager.RegisterClassCommandBinding(t, new CommandBinding(YmAppCommands.SignOut, (s, e) => SessionManager.Current.AttemptLogoff(), SignedInCanExecute));
            CommandManager.RegisterClassCommandBinding(t, new CommandBinding(YmAppCommands.ShowUI, (s, e) => SkinManager.ShowUI(true)));
            CommandManager.RegisterClassCommandBinding(t, new CommandBinding(SessionManagerCommands.ForgetUser, ForgetUser_Execute));
            CommandManager.RegisterClassCommandBinding(t, new CommandBinding(YmAppCommands.RemoveContact, (s, e) => SessionManager.Current.AttemptBuddyRemove(UserOf(e.Parameter, e.OriginalSource)), UserCanExecute));
            CommandManager.RegisterClassCommandBinding(t, new CommandBinding(YmAppCommands.EditContact, EditContact_Execute, UserCanExecute));
            CommandManager.RegisterClassCommandBinding(t, new CommandBinding(YmAppCommands.MoveContact, MoveContact_Execute));
            CommandManager.RegisterClassCommandBinding(t, new CommandBinding(YmAppCommands.RemoveGroup, RemoveGroup_Execute));
            CommandManager.RegisterClassCommandBinding(t, new CommandBinding(YmAppCommands.AddToIgnoreList, (s, e) => Network.addToIgnoreList(YahooUserOf(e)), (s, e) => e.CanExecute = YahooUserOf(e) != null && !YahooUserOf(e).isIgnored));
            CommandManager.RegisterClassCommandBinding(t, new CommandBinding(YmAppCommands.RemoveFromIgnoreList, (s, e) => Network.removeFromIgnoreList(YahooUserOf(e)), (s, e) => e.CanExecute = YahooUserOf(e) != null && YahooUserOf(e).isIgnored));
        }

        #region Properties

        /// <summary>The list's view; built over CurrentUser.Buddies each time the list is shown.</summary>
        public FlatCollectionView<DiabloUser> BuddyListCvs
        {
            get { return _buddyListCvs; }
        }

        /// <summary>
        /// The filter box: contacts whose name or id starts with it, and the search term sent to
        /// SearchManager (set by the start in Application.Current.Properties), whose Results show
        /// beside them.
        /// </summary>
        public string FilterString
        {
            get { return _filterString; }
            set
            {
                value = value ?? "";
                if (_filterString == value)
                    return;
                _filterString = value;
                RaisePropertyChanged("FilterString");
                RefreshList();
                SearchManager sm = SearchManager;
                if (sm != null)
                {
                    sm.SearchTerm = value;
                    (value.Length > 0 ? SearchManager.Search : SearchManager.EmptySearch).Execute(null, this);
                }
            }
        }

        /// <summary>When set, only that group is listed and its own content template is used if the skin has one.</summary>
        public string GroupToShow
        {
            get { return _groupToShow; }
            set
            {
                _groupToShow = value;
                RaisePropertyChanged("GroupToShow");
                mainContent.ContentTemplate = MainWindowContentTemplateSelector.Instance.SelectTemplate(this, mainContent);
                RefreshList();
            }
        }

        public SearchManager SearchManager
        {
            get { return Application.Current.Properties[typeof(SearchManager).Name] as SearchManager; }
        }

        public DiabloMyself CurrentUser
        {
            get { return SessionManager.Current.CurrentUser; }
        }

        /// <summary>Scale of the list, 0.5 to 3.</summary>
        public double Zoom
        {
            get { return _zoom; }
            set
            {
                _zoom = Math.Max(0.5, Math.Min(3.0, value));
                zoom.ScaleX = zoom.ScaleY = _zoom;
            }
        }

        static YMAOManaged.YahooBuddyNetwork Network
        {
            get { return SessionManager.Current; }
        }

        #endregion

        #region Loading

        void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            CurrentMainWindow = this;
            RaisePropertyChanged("CurrentUser");
            if (CurrentUser != null && CurrentUser.Buddies != _buddies)
            {
                _buddies = CurrentUser.Buddies;
                _buddyListCvs = new FlatCollectionView<DiabloUser>(_buddies);
                if (CurrentUser.StatusSortingAndGrouping == null)
                    CurrentUser.StatusSortingAndGrouping = SessionManager.Current.StatusSortGroupItems[0];
                ApplySort(CurrentUser.StatusSortingAndGrouping);
                _buddyListCvs.GroupDescriptions.Add(String.IsNullOrEmpty(FilterString) ? ByGroup : AllInOne);
                _buddyListCvs.Filter = PassesFilter;
                RaisePropertyChanged("BuddyListCvs");
            }
            if (_buddies != null)
                _buddies.BuddyPropertyChanged += Buddies_BuddyPropertyChanged;
            AppearancePrefs.Instance.PropertyChanged += AppearancePrefs_PropertyChanged;

            mainContent.ContentTemplate = MainWindowContentTemplateSelector.Instance.SelectTemplate(this, mainContent);
            Window w = Window.GetWindow(this);
            if (w != null)
                w.LocationChanged += ConversationWindow.OnMainWindowLocationChanged;
            YmDefaultBaseWindow bw = w as YmDefaultBaseWindow;
            if (bw != null)
                bw.DefaultAddContactButton = addContactButton;
        }

        void MainWindow_Unloaded(object sender, RoutedEventArgs e)
        {
            if (_buddies != null)
                _buddies.BuddyPropertyChanged -= Buddies_BuddyPropertyChanged;
            AppearancePrefs.Instance.PropertyChanged -= AppearancePrefs_PropertyChanged;
            Window w = Window.GetWindow(this);
            if (w != null)
                w.LocationChanged -= ConversationWindow.OnMainWindowLocationChanged;
        }

        void BuddyList_Loaded(object sender, RoutedEventArgs e)
        {
            _list = sender as ListBox;
        }

        void AppearancePrefs_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (String.IsNullOrEmpty(e.PropertyName) || e.PropertyName == "ShowOfflineContacts")
                RefreshList();
        }

        /// <summary>A contact going on or off line enters or leaves the list when offline contacts are hidden.</summary>
        void Buddies_BuddyPropertyChanged(object sender, BuddyPropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsOnline" && !AppearancePrefs.Instance.ShowOfflineContacts)
                RefreshList();
        }

        #endregion

        #region Filtering

        /// <summary>
        /// The filter swaps the grouping (one "Contacts" group while a filter is typed); swapping
        /// refreshes the view, otherwise it is refreshed here.
        /// </summary>
        void RefreshList()
        {
            if (_buddyListCvs == null)
                return;
            GroupDescription gd = String.IsNullOrEmpty(FilterString) ? ByGroup : AllInOne;
            if (_buddyListCvs.GroupDescriptions[0] != gd)
                _buddyListCvs.GroupDescriptions[0] = gd;
            else
                _buddyListCvs.Refresh();
        }

        /// <summary>The list takes the sort choice's SortDescriptions (CurrentUser.StatusSortingAndGrouping, the sort box).</summary>
        void ApplySort(StatusSortGroup sort)
        {
            if (_buddyListCvs == null || sort == null || _buddyListCvs.SortDescriptions.SequenceEqual(sort.SortDescriptions))
                return;
            _buddyListCvs.SortDescriptions.Clear();
            foreach (SortDescription sd in sort.SortDescriptions)
                _buddyListCvs.SortDescriptions.Add(sd);
        }

        void SortChoice_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplySort(((ComboBox)sender).SelectedItem as StatusSortGroup);
        }

        bool PassesFilter(object o)
        {
            DiabloUser du = o as DiabloUser;
            if (du == null || (!String.IsNullOrEmpty(GroupToShow) && du.GroupName != GroupToShow))
                return false;
            if (du.IsPlaceholder)
                return String.IsNullOrEmpty(FilterString);
            return du.IsMatchText(FilterString) && (du.IsOnline || AppearancePrefs.Instance.ShowOfflineContacts);
        }

        #endregion

        #region Parameters

        /// <summary>A command's user: the parameter (a DiabloUser or a list row), else the row it was sent from.</summary>
        static DiabloUser UserOf(object parameter, object source)
        {
            object p = parameter ?? (source is FrameworkElement ? ((FrameworkElement)source).DataContext : null);
            DiabloUser du = p as DiabloUser ?? (p is FlatCollectionViewItem ? ((FlatCollectionViewItem)p).Data as DiabloUser : null);
            return du != null && !du.IsPlaceholder ? du : null;
        }

        static FlatCollectionViewGroup GroupOf(object parameter, object source)
        {
            object p = parameter ?? (source is FrameworkElement ? ((FrameworkElement)source).DataContext : null);
            return p as FlatCollectionViewGroup;
        }

        static YMAOManaged.YahooUser YahooUserOf(RoutedEventArgs e)
        {
            object parameter = e is ExecutedRoutedEventArgs ? ((ExecutedRoutedEventArgs)e).Parameter : ((CanExecuteRoutedEventArgs)e).Parameter;
            DiabloUser du = UserOf(parameter, e.OriginalSource);
            return du == null ? null : du.BaseUser as YMAOManaged.YahooUser;
        }

        static void UserCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = UserOf(e.Parameter, e.OriginalSource) != null;
        }

        static void GroupCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = GroupOf(e.Parameter, e.OriginalSource) != null;
        }

        static void SignedInCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = SessionManager.Current.CurrentUser != null;
        }

        /// <summary>Names of the groups other than name, for the move and remove choosers.</summary>
        static CollectionViewSource OtherGroups(string name)
        {
            CollectionViewSource cvs = new CollectionViewSource();
            cvs.Source = SessionManager.Current.GroupNames;
            cvs.Filter += (s, a) => a.Accepted = (string)a.Item != name;
            return cvs;
        }

        /// <summary>The non-placeholder buddies in a group.</summary>
        static DiabloUser[] BuddiesIn(string groupName)
        {
            return SessionManager.Current.CurrentUser.Buddies.Where(b => b.GroupName == groupName && !b.IsPlaceholder).ToArray();
        }

        #endregion

        #region Conversations, contacts and the ignore list

        /// <summary>
        /// The parameter is a DiabloUser, a list row or (from programs and the search results) a
        /// user id.
        /// </summary>
        static void OpenConversation_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            DiabloUser du = UserOf(e.Parameter, e.OriginalSource);
            if (du == null && e.Parameter is string)
                du = SessionManager.Current.FindBuddy((string)e.Parameter, true);
            if (du != null)
                ConversationWindow.GetWindow(SessionManager.Current.Conversations.FindOrCreateConversation(du), true);
        }

        static void OpenConversation_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = SessionManager.Current.CurrentUser != null && (!String.IsNullOrEmpty(e.Parameter as string) || UserOf(e.Parameter, e.OriginalSource) != null);
        }

        /// <summary>Opens the address book's page for the contact.</summary>
        static void EditContact_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            DiabloUser du = UserOf(e.Parameter, e.OriginalSource);
            YmAppCommands.OpenUrl.Execute(String.Format(YUrlConfig.Instance.EditContact, du.ContactId, ConnectionPrefs.Instance.IntlCode), sender as IInputElement);
        }

        /// <summary>MoveToGroupControl's Move: the contact leaves Data.GroupName for Data.NewGroupName (made if new).</summary>
        static void MoveContact_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            MoveGroupData data = e.Parameter as MoveGroupData;
            if (data == null || data.User == null || String.IsNullOrEmpty(data.NewGroupName) || data.NewGroupName == data.GroupName)
                return;
            SessionManager.Current.AttemptBuddyMove(data.User, Network.getBuddyGroupObject(data.GroupName), Network.getBuddyGroupObject(data.NewGroupName));
        }

        /// <summary>
        /// RemoveGroupControl's Delete: the group's contacts are removed or moved to
        /// Data.TargetGroupName, then the group goes.
        /// </summary>
        static void RemoveGroup_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            RemoveGroupData data = e.Parameter as RemoveGroupData;
            if (data == null || String.IsNullOrEmpty(data.GroupName))
                return;
            DiabloUser[] users = BuddiesIn(data.GroupName);
            if (!data.RemoveContacts && users.Length > 0 && String.IsNullOrEmpty(data.TargetGroupName))
                return;
            foreach (DiabloUser du in users)
            {
                if (data.RemoveContacts)
                    SessionManager.Current.AttemptBuddyRemove(du);
                else
                    SessionManager.Current.AttemptBuddyMove(du, Network.getBuddyGroupObject(data.GroupName), Network.getBuddyGroupObject(data.TargetGroupName));
            }
            SessionManager.RemoveGroup(data.GroupName, true);
            // Taking a placeholder out leaves its group's header in the view until a refresh.
            if (CurrentMainWindow != null)
                CurrentMainWindow.RefreshList();
        }

        /// <summary>Takes a user id off the sign-in screen's list of recent users.</summary>
        static void ForgetUser_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            string id = e.Parameter as string;
            if (String.IsNullOrEmpty(id))
                return;
            GeneralApplicationPrefs prefs = GeneralApplicationPrefs.Instance;
            if (prefs.LastUsers != null)
                prefs.LastUsers.Remove(id);
            if (prefs.LastUserId == id)
                prefs.LastUserId = "";
            prefs.Save();
        }

        /// <summary>Opens the abuse-report page, with the contact's id when there is one.</summary>
        void ReportAbuse_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            DiabloUser du = UserOf(e.Parameter, e.OriginalSource);
            string id = du != null ? du.Id : e.Parameter as string ?? "";
            YmAppCommands.OpenUrl.Execute(String.Format(YUrlConfig.Instance.ReportAbuse, Uri.EscapeDataString(id)), this);
        }

        /// <summary>The parameter's user, else the contact selected in the list.</summary>
        DiabloUser SelectedUser(object parameter)
        {
            return UserOf(parameter, null) ?? (_list != null ? UserOf(_list.SelectedItem, null) : null);
        }

        void SendFile_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            FileTransferSessionControl.BeginNewFileTransferCommand.Execute(SelectedUser(e.Parameter));
        }

        void SendFile_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            DiabloUser du = SelectedUser(e.Parameter);
            e.CanExecute = du != null && FileTransferSessionControl.BeginNewFileTransferCommand.CanExecute(du);
        }

        #endregion

        #region Groups

        static void SetExpanded(ExecutedRoutedEventArgs e, bool expanded)
        {
            GroupOf(e.Parameter, e.OriginalSource).IsExpanded = expanded;
        }

        /// <summary>
        /// Adds an empty group named "New Group" (numbered if taken) and opens its header for
        /// renaming.
        /// </summary>
        void OpenAddGroupDialog_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            string name = "New Group";
            for (int i = 2; SessionManager.Current.GroupNames.Contains(name); i++)
                name = "New Group " + i;
            SessionManager.StoreEmptyGroup(name);
            if (_buddyListCvs != null)
                foreach (FlatCollectionViewGroup g in _buddyListCvs.TopLevelItems.OfType<FlatCollectionViewGroup>())
                    if (g.Name == name)
                        g.IsEditing = true;
        }

        /// <summary>
        /// Commits a header's EditedName: the group's contacts move to the new name, the old name
        /// goes, and an empty group stays empty under the new name.
        /// </summary>
        void RenameGroup_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            FlatCollectionViewGroup g = GroupOf(e.Parameter, e.OriginalSource);
            g.IsEditing = false;
            string oldName = g.Name, newName = (g.EditedName ?? "").Trim();
            if (newName.Length == 0 || newName == oldName)
            {
                g.EditedName = oldName;
                return;
            }
            DiabloUser[] users = BuddiesIn(oldName);
            foreach (DiabloUser du in users)
                SessionManager.Current.AttemptBuddyMove(du, Network.getBuddyGroupObject(oldName), Network.getBuddyGroupObject(newName));
            SessionManager.RemoveGroup(oldName, true);
            if (users.Length == 0)
                SessionManager.StoreEmptyGroup(newName);
            else
                SessionManager.Current.GroupNames.Add(newName);
            RefreshList();
        }

        /// <summary>Enter commits a header's new name, Escape drops it.</summary>
        void GroupNameBox_KeyDown(object sender, KeyEventArgs e)
        {
            FlatCollectionViewGroup g = (sender as FrameworkElement).DataContext as FlatCollectionViewGroup;
            if (g == null)
                return;
            if (e.Key == Key.Enter)
                MainWindowCommands.RenameGroup.Execute(g, this);
            else if (e.Key == Key.Escape)
            {
                g.EditedName = g.Name;
                g.IsEditing = false;
            }
        }

        void GroupNameBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            TextBox box = sender as TextBox;
            if (box.IsVisible)
            {
                box.Focus();
                box.SelectAll();
            }
        }

        void OpenMoveToGroupDialog_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            DiabloUser du = UserOf(e.Parameter, e.OriginalSource);
            if (_moveToGroup == null)
            {
                _moveToGroup = new MoveToGroupControl();
                _moveToGroup.Placement = PlacementMode.Bottom;
                _moveToGroup.target = this;
            }
            _moveToGroup.Data.User = du;
            _moveToGroup.Data.GroupName = _moveToGroup.GroupName = du.GroupName;
            _moveToGroup.Groups = OtherGroups(du.GroupName);
            _moveToGroup.Data.NewGroupName = SessionManager.Current.GroupNames.FirstOrDefault(n => n != du.GroupName) ?? "";
            _moveToGroup.PlacementTarget = e.OriginalSource as UIElement ?? this;
            _moveToGroup.IsOpen = true;
        }

        void OpenRemoveGroupDialog_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            string name = GroupOf(e.Parameter, e.OriginalSource).Name;
            if (_removeGroup == null)
            {
                _removeGroup = new RemoveGroupControl();
                _removeGroup.Placement = PlacementMode.Bottom;
                _removeGroup.target = this;
            }
            _removeGroup.Data.GroupName = _removeGroup.GroupName = name;
            _removeGroup.Groups = OtherGroups(name);
            _removeGroup.Data.TargetGroupName = SessionManager.Current.GroupNames.FirstOrDefault(n => n != name) ?? "";
            _removeGroup.PlacementTarget = e.OriginalSource as UIElement ?? this;
            _removeGroup.IsOpen = true;
        }

        #endregion

        /// <summary>Opens or closes the display-image chooser under the element that asked; closing commits the choice.</summary>
        void ShowDisplayImagePicker_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            if (_imageChooser == null)
            {
                _imageChooser = new DisplayImageChooser();
                _imageChooser.Placement = PlacementMode.Bottom;
            }
            _imageChooser.PlacementTarget = e.OriginalSource as UIElement ?? this;
            _imageChooser.IsOpen = !_imageChooser.IsOpen;
        }
    }
}

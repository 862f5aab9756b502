/*
 * The add-contact popup that YmDefaultBaseWindow opens (OpenAddContactDialog) below a button or a
 * group header. Add sends YmAppCommands.AddContact with Data to the element the popup is placed
 * at, so the opening window's binding adds the buddy; a network left Invalid is taken from the id.
 */
using System.ComponentModel;
using System.Windows;
using Yahoo.Messenger.SelreVio;

namespace Yahoo.Messenger.Skins
{
    /// <summary>What the add-contact form collects.</summary>
    public class AddContactData : INotifyPropertyChanged
    {
        string _userID = "", _groupName = "";
        BuddyNetworkID _cloudID = BuddyNetworkID.Invalid;

        public event PropertyChangedEventHandler PropertyChanged;
        void RaisePropertyChanged(string propName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }

        public string UserID
        {
            get { return _userID; }
            set { _userID = value; RaisePropertyChanged("UserID"); }
        }

        public BuddyNetworkID CloudID
        {
            get { return _cloudID; }
            set { _cloudID = value; RaisePropertyChanged("CloudID"); }
        }

        public string GroupName
        {
            get { return _groupName; }
            set { _groupName = value; RaisePropertyChanged("GroupName"); }
        }

        public void Clear()
        {
            UserID = "";
            GroupName = "";
            CloudID = BuddyNetworkID.Invalid;
        }
    }

    public partial class AddContactControl : PopupControl
    {
        readonly AddContactData _data = new AddContactData();
        bool _isUserIDEditable = true, _isGroupEditable = true;
        GroupNameManager _groups;

        public AddContactControl()
        {
            InitializeComponent();
        }

        public AddContactData Data
        {
            get { return _data; }
        }

        public bool IsUserIDEditable
        {
            get { return _isUserIDEditable; }
            set { _isUserIDEditable = value; RaisePropertyChanged("IsUserIDEditable"); }
        }

        public bool IsGroupEditable
        {
            get { return _isGroupEditable; }
            set { _isGroupEditable = value; RaisePropertyChanged("IsGroupEditable"); }
        }

        /// <summary>The group names offered; a new name may be typed.</summary>
        public GroupNameManager Groups
        {
            get { return _groups; }
            set { _groups = value; RaisePropertyChanged("Groups"); }
        }

        void OnAdd(object sender, RoutedEventArgs e)
        {
            if (Data.CloudID == BuddyNetworkID.Invalid && !string.IsNullOrEmpty(Data.UserID))
                Data.CloudID = DiabloUser.GenerateCloudId(Data.UserID);
            YmAppCommands.AddContact.Execute(Data, PlacementTarget);
        }

        void OnCancel(object sender, RoutedEventArgs e)
        {
            IsOpen = false;
        }
    }
}

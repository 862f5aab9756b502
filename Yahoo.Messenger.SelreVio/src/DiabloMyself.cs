/*
 * Models the signed-in user on top of a YahooMyself base user: display name, per-user storage
 * folder, buddy list, missed messages and an idle/active status switch. One status, resolved when
 * the type is first initialized, stands for idle. SetIdle saves the current status before
 * switching to it, and SetActive restores the saved status, or the default available status if
 * none was saved. LoadSettings must run after Id and CloudId are known, because it builds
 * UserFolderPath from them. Buddies_BuddyPropertyChanged, when invoked, copies buddies'
 * interaction times into a serializable map keyed by unique user ID.
 */
using System;
using Yahoo.Shared;
using YMAOManaged;
using Yahoo.SearchAPI;
using System.Runtime.Serialization;
using Yahoo.Messenger.YmDataTransfer;
using System.Windows;

namespace Yahoo.Messenger.SelreVio
{
    /// <summary>
    /// Diablo version of YahooMyself.
    /// </summary>
    public class DiabloMyself : DiabloBaseUser
    {
        private string _nickname = "";
        private string _userFolderPath = "";
        private SerializableDictionary<string, DateTime> _buddyInteractionTimes = new SerializableDictionary<string, DateTime>();
        private BuddyCollection _buddyList = new BuddyCollection();
        private MissedMessageGroupCollection _missedMessages = new MissedMessageGroupCollection();
        private static StatusMessage _idleStatus;

        /// <summary>
        /// Runs once, before the type is first used, and needs SessionManager.Current to be
        /// available at that point.
        /// </summary>
        static DiabloMyself()
        {
            _idleStatus = SessionManager.Current.DefaultStatusItems.FindByAwayStatus(UserAwayStatus.WENT_IDLE);
            // When the default status items have no idle entry, a fresh WENT_IDLE status is built,
            // so _idleStatus is never null afterwards.
            if (_idleStatus == null)
            {
                _idleStatus = new StatusMessage(UserAwayStatus.WENT_IDLE);
            }
        }

        public DiabloMyself()
        {

        }

        public DiabloMyself(YahooMyself myself)
            : this()
        {
            this.BaseUser = myself;
        }

        [DataMember(EmitDefaultValue = false)]
        public string Nickname
        {
            get
            {
                // A null or empty nickname falls back to the account Id. Setting "" therefore
                // makes Nickname read as the Id again.
                if (String.IsNullOrEmpty(_nickname))
                {
                    return this.Id;
                }
                return _nickname;
            }

            set
            {
                if (_nickname != value)
                {
                    _nickname = value;
                    RaisePropertyChanged("Nickname");
                    // DisplayText is computed from Nickname, so its listeners are notified as
                    // well.
                    RaisePropertyChanged("DisplayText");
                }
            }
        }

        // we can't call this method Nickname, because the serializer might get confused about which value to use for the Nickname property
        [System.Xml.Serialization.XmlIgnore]
        public override string DisplayText
        {
            get
            {
                return Nickname;
            }
        }

        public void LoadSettings()
        {
            // Only an exact empty ID stops here; a null ID goes on to SetUserFolderPath.
            if (UniqueUserId == "")
            {
                return;
            }

            SetUserFolderPath();
        }

        public void SaveSettings()
        {
        }

        private void SetUserFolderPath()
        {
            // This placeholder lasts only until the application check: with no YmAppBase
            // application the method throws instead of keeping it.
            _userFolderPath = "YM_UNKNOWN";
            YmAppBase app = Application.Current as YmAppBase;
            if (app != null)
            {
                _userFolderPath = app.RootStorageFolder;
                // Without both Id and CloudId, the path is just the root storage folder. With
                // both, Id, CloudId and a fixed suffix are joined and passed through
                // OSUtils.EncryptString, and the result becomes a subfolder name, giving root +
                // "\" + result.
                if ((Id != null) && (CloudId != null))
                {
                    string suffix = "d1abl0w0wl1sh";
                    string encryptedYId = OSUtils.EncryptString(this.Id + this.CloudId + suffix);
                    _userFolderPath += @"\" + encryptedYId;
                }
            }
            else
            {
                throw new Exception("SetUserFolderPath - app is null");
            }

        }

        /// <summary>
        /// Stays empty until LoadSettings has run with a non-empty ID.
        /// </summary>
        public string UserFolderPath
        {
            get
            {
                return this._userFolderPath;
            }
        }

        /// <summary>
        /// Assembles a dictionary containing each buddy's UUID and InteractionTime.
        /// </summary>
        public SerializableDictionary<string, DateTime> BuddyInteractionTimes
        {
            get
            {
                return _buddyInteractionTimes;
            }
            set
            {
                // Replaces the whole map and notifies on every set, even when the same instance is
                // passed.
                _buddyInteractionTimes = value;
                RaisePropertyChanged("BuddyInteractionTimes");
            }
        }

        // Whenever a buddy's interaction time gets updated, it gets copied to BuddyInteractionTimes
        private void Buddies_BuddyPropertyChanged(object sender, BuddyPropertyChangedEventArgs e)
        {
            // Only InteractionTime changes are copied. The indexer adds a new key or overwrites
            // the old time, and this in-place update raises no BuddyInteractionTimes notification.
            switch (e.PropertyName)
            {
                case "InteractionTime":
                    this.BuddyInteractionTimes[e.Buddy.UniqueUserId] = e.Buddy.InteractionTime;
                    break;
                default:
                    break;
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public StatusSortGroup StatusSortingAndGrouping
        {
            get
            {
                return _statusSortingAndGrouping;
            }
            set
            {
                _statusSortingAndGrouping = value;
                RaisePropertyChanged("StatusSortingAndGrouping");
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public BuddyCollection Buddies
        {
            get
            {
                return _buddyList;
            }
            set
            {
                // Notifies only when a different collection is assigned.
                if (_buddyList != value)
                {
                    _buddyList = value;
                    RaisePropertyChanged("Buddies");
                }
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public MissedMessageGroupCollection MissedMessages
        {
            // Has no setter, so callers always see the collection created with this object.
            get { return _missedMessages; }
        }

        /// <summary>
        /// "default" means "what should we load when we sign in".
        /// </summary>
        public bool DefaultVisibility
        {
            get
            {
                // Reads a static field on YahooMyself, so every instance reports the same value.
                return YahooMyself.defaultVisibility;
            }
        }

        public void SetIdle()
        {
            // Calling SetIdle while already idle leaves the saved status alone, so a second call
            // cannot overwrite the real status with the idle one.
            if (this.Status != _idleStatus)
            {
                _prevStatus = this.Status;
                this.Status = _idleStatus;
            }
        }

        public void SetActive()
        {
            // Does nothing unless the user is currently idle, so a status chosen while active is
            // not replaced.
            if (this.Status == _idleStatus)
            {
                if (_prevStatus != null)
                {
                    this.Status = _prevStatus;
                }
                else
                {
                    // This fallback is used when no status was saved, for example when Status was
                    // null at the time of SetIdle, or when the idle status was assigned directly.
                    this.Status = SessionManager.Current.DefaultStatusItems.FindByAwayStatus(UserAwayStatus.AVAILABLE);
                }
            }
        }

        /// <summary>
        /// Written by SetIdle and read by SetActive. It is not cleared after a restore; the next
        /// SetIdle overwrites it.
        /// </summary>
        private StatusMessage _prevStatus = null;
        private StatusSortGroup _statusSortingAndGrouping = null;
    }
}

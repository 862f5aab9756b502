/*
 * Extends the wrapped-user model with details held locally for a contact: nickname, full and short
 * names that decide the displayed text, group membership and pending group moves, phone numbers
 * and a contact id. Constructors accept only contact or phone-contact objects, or look a contact
 * up by unique id through the session, and then compute visibility. Visibility and the stealth
 * toggle read the signed-in user's default visibility from the session, so a session with a
 * signed-in user must exist when they run. Base-class change events whose native names start with
 * stealth recompute VisibleTo.
 */
using System;
using System.ComponentModel;
using YMAOManaged;


using YMData=Yahoo.Messenger.YmDataTransfer;
using System.Windows;
using System.Xml.Serialization;
using System.Runtime.Serialization;
using Yahoo.Shared;

namespace Yahoo.Messenger.SelreVio
{
    // DiabloUser wraps YMAOManaged.YahooUser and holds
    // personal contact information.
    public class DiabloUser : DiabloBaseUser
    {
        #region Lifecycle

        /// <summary>
        /// Leaves BaseUser unset, so every getter that reads the wrapped object returns its empty
        /// default.
        /// </summary>
        public DiabloUser()
            : base()
        {
        }

        /// <summary>
        /// Any other object, the signed-in user included, is refused silently: the constructor
        /// returns before setting BaseUser or computing visibility, leaving an empty instance.
        /// </summary>
        public DiabloUser(IUser user)
            : this()
        {
            if (!((user is YahooUser) || (user is PhoneUser)))
            {
                return;
            }
            BaseUser = user;
            Initialize();
        }

        /// <summary>
        /// Looks the id up in the current session; a missing or non-contact result leaves BaseUser
        /// unset, and Initialize then returns early because YahooUser is null.
        /// </summary>
        public DiabloUser(string uuid)
            : this()
        {
            IUser user = SessionManager.Current.getUserObject(uuid);
            if ((user != null) && (user is YahooUser))
            {
                BaseUser = user;
            }
            Initialize();
        }

        /// <summary>
        /// Builds the unique id from the user name and network and chains to the string
        /// constructor, so Initialize runs twice; the second run recomputes the same visibility.
        /// </summary>
        public DiabloUser(string user, string cloud)
            : this(YahooUser.GenerateUUID(user, cloud))
        {
            Initialize();
        }

        protected void Initialize()
        {
            UpdateVisibleTo();
        }

        #endregion

        /// <summary>
        /// Also requires the same GroupName, so one contact listed in two groups gives two entries
        /// that don't compare equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            return base.Equals(obj) && (obj is DiabloUser) && (obj as DiabloUser).GroupName == GroupName;
        }

        private bool _isPlaceholder = false;
        public bool IsPlaceholder
        {
            get { return _isPlaceholder; }
            set
            {
                _isPlaceholder = value;
                RaisePropertyChanged("IsPlaceholder");
            }
        }

        /// <summary>
        /// The base class passes on the native event name, which begins in lower case, so this
        /// prefix test matches names such as stealthSetting.
        /// </summary>
        protected override void HandlePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Length > 0 && e.PropertyName.StartsWith("stealth"))
            {
                UpdateVisibleTo();
            }
        }


        #region Visibility

        /// <summary>
        /// With default visibility on, only PERM_OFFLINE makes VisibleTo false; with it off, only
        /// DEFAULT makes it true. Phone contacts and empty instances keep their previous VisibleTo.
        /// </summary>
        public void UpdateVisibleTo()
        {
            if (YahooUser == null)
            {
                return;
            }

            if (SessionManager.Current.getYahooMyself().defaultVisibility)
            {
                if (YahooUser.stealthSetting == StealthSetting.PERM_OFFLINE)
                {
                    VisibleTo = false;
                }
                else
                {
                    // TEMP or OPEN      shown
                    VisibleTo = true;
                } // Default Visible
            }
            else 
            {                
                if (YahooUser.stealthSetting == StealthSetting.DEFAULT)
                {
                    VisibleTo = true;
                }
                else 
                {
                    // PERM or TEMP       shown
                    VisibleTo = false;
                } // Default Blocked
            }
        }

        #endregion

        #region Name Priority Data  See SetDisplayNameAs for priority

        
        
        /// <summary>
        /// Setting it reruns the priority choice, so a non-empty nickname always switches
        /// DisplayNameAs to Nickname.
        /// </summary>
        private string _nickname = "";
        [DataMemberAttribute(EmitDefaultValue = false)]
        public string Nickname
        {
            get
            {
                return _nickname;
            }

            set
            {
                if (_nickname != value)
                {
                    _nickname = value;
                    RaisePropertyChanged("Nickname");
                    SetDisplayNameAs();
                    if (DisplayNameAs == NameDisplayType.Nickname)
                    {
                        RaisePropertyChanged("DisplayText");
                    }
                }
            }
        }

        /// <summary>
        /// Reads back as Id when empty or null. Unlike Nickname and FullName, setting it doesn't
        /// rerun SetDisplayNameAs, so it only shows when DisplayNameAs is set to ShortName
        /// directly.
        /// </summary>
        private string _shortName = "";
        [DataMemberAttribute(EmitDefaultValue = false)]
        public string ShortName
        {
            get
            {
                if (String.IsNullOrEmpty(_shortName))
            		return Id;

                return _shortName;
            }
            set
            {
                if (_shortName != value)
                {
                    _shortName = value;
                    RaisePropertyChanged("ShortName");
                    if (DisplayNameAs == NameDisplayType.ShortName)
                    {
                        RaisePropertyChanged("DisplayText");
                    }
                }
            }
        }

        /// <summary>
        /// Also sets ShortName to the text before the first space: "Ann Lee" gives "Ann", while a
        /// name starting with a space gives an empty ShortName, which then reads back as Id.
        /// </summary>
        private string _fullName = "";
        [DataMemberAttribute(EmitDefaultValue = false)]
        public string FullName
        {
            get
            {
                return _fullName;
            }
            set
            {
                if (_fullName != value)
                {
                    _fullName = value;
                    if (_fullName != null)
                    {
                        string[] words = _fullName.Split(new char[] { ' ' });
                        ShortName = words[0];
                    }
                    RaisePropertyChanged("FullName");
                    SetDisplayNameAs();
                    if (DisplayNameAs == NameDisplayType.FullName)
                    {
                        RaisePropertyChanged("DisplayText");
                    }
                }
            }
        }

        /// <summary>
        /// Defaults to Id; SetDisplayNameAs only ever chooses Nickname, FullName or Id, so
        /// ShortName is reached only by assigning this property.
        /// </summary>
        private NameDisplayType _displayAs = NameDisplayType.Id;
        [DataMemberAttribute(EmitDefaultValue = false)]
        public NameDisplayType DisplayNameAs
        {
            get
            {
                return _displayAs;
            }
            set
            {
                if (_displayAs != value)
                {
                    _displayAs = value;
                    RaisePropertyChanged ( "DisplayNameAs" );
                    RaisePropertyChanged ( "DisplayText" );
                }
            }
        }

        /// <summary>
        /// Priority is nickname, then full name, then id, each needing a non-empty value; the
        /// choice decides what DisplayText returns.
        /// </summary>
        private void SetDisplayNameAs()
        {
            if (Nickname != null && Nickname != "")
            {
                DisplayNameAs = NameDisplayType.Nickname;
            }
            else
                if (FullName != null && FullName != "")
                {
                    DisplayNameAs = NameDisplayType.FullName;
                }
                else
                {
                    DisplayNameAs = NameDisplayType.Id;
                }
        }


        public enum NameDisplayType
        {
            Id = 1,
            ShortName = 2,
            FullName = 3,
            Nickname = 4
        }

        /// <summary>
        /// Returns the source named by DisplayNameAs, falling back to Id for any value outside the
        /// enum.
        /// </summary>
        [
        XmlIgnore
        ]
        public override string DisplayText
        {
            get
            {
                switch (DisplayNameAs)
                {
                    case NameDisplayType.Id:
                        return Id;
                    case NameDisplayType.ShortName:
                        return ShortName;
                    case NameDisplayType.FullName:
                        return FullName;
                    case NameDisplayType.Nickname:
                        return Nickname;
                    default:
                        return Id;
                }
            }
        }
        
        
        #endregion

        /// <summary>
        /// Case-insensitive prefix match against DisplayText or Id, where null or empty search text
        /// matches every user. For example "jo" matches a display text "John" and an id "joe99"
        /// alike, but "johnny" doesn't match "John".
        /// </summary>
        public bool IsMatchText(string s)
        {
            return (String.IsNullOrEmpty(s) ||
                String.Compare(s, 0, DisplayText, 0, s.Length, true) == 0 ||
                (0 == String.Compare(s, 0, Id, 0, s.Length, true))
                );
        }

        #region Placeholder stuff
        // This stuff might be better expressed by making some subclasses of DiabloUser.
        // DiabloUser -> DiabloBuddy -> DiabloBuddyPlaceholder ...

        string _groupName=string.Empty;
        /// <summary>
        /// Part of Equals, so changing it changes which entries compare equal.
        /// </summary>
        public String GroupName
        {
            get { return ( (IsPlaceholder) ? _groupName : _groupName ); }
            set
            {
                _groupName = value;
                RaisePropertyChanged("GroupName");
            }
        }

        string _prevgroupName = string.Empty;
        /// <summary>
        /// Any non-empty value marks a group move as pending and the empty string clears it; null
        /// is not string.Empty, so it also sets IsGroupPending.
        /// </summary>
        public string PrevGroupName
        {
            get
            {
                return _prevgroupName;
            }
            set
            {
                _prevgroupName = value;

                if (value != string.Empty)
                {
                    IsGroupPending = true;
                }
                else
                {
                    IsGroupPending = false;
                }

                RaisePropertyChanged("PrevGroupName");
            }
        }

        private bool _isGroupPending = false;
        public bool IsGroupPending
        {
            get
            {
                return _isGroupPending;
            }
            set
            {
                _isGroupPending = value;
                RaisePropertyChanged("IsGroupPending");
            }
        }

        /// <summary>
        /// MinValue means no interaction recorded; EmitDefaultValue = false keeps it out of
        /// data-contract output.
        /// </summary>
        private DateTime _interactionTime = DateTime.MinValue;

        [
        DataMemberAttribute(EmitDefaultValue = false)
        ]
        public DateTime InteractionTime
        {
            get { return _interactionTime; }
            set
            {
                _interactionTime = value;
                RaisePropertyChanged("InteractionTime");
            }
        }

        #endregion


        #region Xml Serialized Properties

        /// <summary>
        /// The phone numbers and contact id are held only here, never read from the wrapped object,
        /// and each setter raises only when the value actually changes.
        /// </summary>
        private string _homePhone = "";

        public String HomePhone
        {
            get
            {
                return _homePhone;
            }
            set
            {
                if (_homePhone != value)
                {
                    _homePhone = value;
                    RaisePropertyChanged("HomePhone");
                }
            }
        }


        private string _workPhone = "";
        public String WorkPhone
        {
            get
            {
                return _workPhone;
            }
            set
            {
                if (_workPhone != value)
                {
                    _workPhone = value;
                    RaisePropertyChanged("WorkPhone");
                }
            }
        }

        private string _mobilePhone = "";

        public String MobilePhone
        {
            get
            {
                return _mobilePhone;
            }
            set
            {
                if (_mobilePhone != value)
                {
                    _mobilePhone = value;
                    RaisePropertyChanged("MobilePhone");
                }
            }
        }

        private string _otherPhone = "";

        public String OtherPhone
        {
            get
            {
                return _otherPhone;
            }
            set
            {
                if (_otherPhone != value)
                {
                    _otherPhone = value;
                    RaisePropertyChanged("OtherPhone");
                }
            }
        }

        private string _contactId = "";
        public String ContactId
        {
            get
            {
                return _contactId;
            }
            set
            {
                if (_contactId != value)
                {
                    _contactId = value;
                    RaisePropertyChanged("ContactId");
                }
            }
        }

        #endregion

        #region Capabilities
        /// <summary>
        /// Phone contacts report only the mobile bit, and instances with neither a contact nor a
        /// phone contact report 0.
        /// </summary>
        public ulong CapabilityMatrix
        {
            get
            {
                if (YahooUser != null)
                {
                    return YahooUser.capabilityMatrix;
                }
                else if (PhoneUser != null)
                {
                    return (ulong)Capabilities.CAPABILITY_MOBILE;
                }
                return 0;
            }
        }

        /// <summary>
        /// Mirrors CapabilityMatrix: a phone contact is capable of mobile messaging and nothing
        /// else.
        /// </summary>
        public Boolean IsCapableOf(Capabilities capability)
        {
            if (YahooUser != null)
            {
                return YahooUser.isCapableOf((ulong)capability);
            }
            else if (PhoneUser != null)
            {
                return capability == Capabilities.CAPABILITY_MOBILE;
            }
            return false;
        }

        /// <summary>
        /// Written by UpdateVisibleTo; the setter raises a notification even when the value is
        /// unchanged.
        /// </summary>
        private bool _VisibleTo;
        public bool VisibleTo
        {
            get { return _VisibleTo; }
            set
            {
                _VisibleTo = value;
                RaisePropertyChanged("VisibleTo");
            }
        }

        /// <summary>
        /// Flips between the two states UpdateVisibleTo tells apart under the current default: with
        /// default visibility on, PERM_OFFLINE goes to TEMP_OFFLINE and anything else to
        /// PERM_OFFLINE; with it off, DEFAULT goes to TEMP_OFFLINE and anything else back to
        /// DEFAULT. VisibleTo follows later, when the native stealth change event arrives.
        /// </summary>
        public void ToggleStealthSetting()
        {
            YahooUser user = YahooUser;
            if (user == null)
                return;

            if( SessionManager.Current.getYahooMyself().defaultVisibility ) //Default: Shown
            {
                if (user.stealthSetting == StealthSetting.PERM_OFFLINE)
                {
                    user.setStealthSetting(StealthSetting.TEMP_OFFLINE);
                }
                else
                {                    
                    user.setStealthSetting(StealthSetting.PERM_OFFLINE);
                }
            }
            else //Default: Blocked
            {
                if (user.stealthSetting == StealthSetting.DEFAULT)
                {
                    user.setStealthSetting(StealthSetting.TEMP_OFFLINE);
                }
                else
                {
                    user.setStealthSetting(StealthSetting.DEFAULT);
                }
            }
        }
        /// <summary>
        /// The getter reports TEMP_OFFLINE when no contact is wrapped. The setter replaces DEFAULT
        /// with TEMP_OFFLINE when default visibility is on, and PERM_OFFLINE with TEMP_OFFLINE when
        /// it is off, matching the states ToggleStealthSetting uses, and skips the native call when
        /// nothing changes.
        /// </summary>
        public StealthSetting StealthSetting
        {
            get
            {
                if (YahooUser == null)
                    return StealthSetting.TEMP_OFFLINE;
                else
                    return YahooUser.stealthSetting;
            }
            set
            {
                if (SessionManager.Current.getYahooMyself().defaultVisibility && value == StealthSetting.DEFAULT)
                    value = StealthSetting.TEMP_OFFLINE;

                if (!SessionManager.Current.getYahooMyself().defaultVisibility && value == StealthSetting.PERM_OFFLINE)
                    value = StealthSetting.TEMP_OFFLINE;

                if ((YahooUser != null) && (StealthSetting != value))
                {
                    YahooUser.setStealthSetting(value);                    
                }
            }
        }
        #endregion


        /// <summary>
        /// Looks at the text after the last '@': when it contains one of four fixed domain names
        /// the other network in BuddyNetworkID is chosen; otherwise, and for ids without '@', it is
        /// the default network. Contains is a substring test, so a domain that merely includes one
        /// of those names also matches.
        /// </summary>
        public static BuddyNetworkID GenerateCloudId(string userId)
        {
            string[] user = userId.Split(new char[] { '@' });
            if (user.Length > 1)
            {
                if ((user[user.Length - 1].Contains("msn.com")) ||
                    (user[user.Length - 1].Contains("hotmail.com")) ||
                    (user[user.Length - 1].Contains("live.com")) ||
                    (user[user.Length - 1].Contains("passport.com")))
                {
                    return BuddyNetworkID.msn;
                }
                else
                {
                    return BuddyNetworkID.yahoo;
                }
            }
            else
            {
                return BuddyNetworkID.yahoo;
            }
        }

    }
}

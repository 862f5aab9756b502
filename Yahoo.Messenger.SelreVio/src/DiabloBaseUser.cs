/*
 * Adapts a native user object (a contact, the signed-in user or a phone contact) into a bindable
 * model for WPF views. Setting BaseUser casts the wrapped object into three typed references,
 * subscribes to its own and its status object's change events, and then refreshes the display
 * image and status. Each getter afterwards reads from whichever typed reference is non-null,
 * checking the contact first, then the signed-in user, then the phone contact. Incoming change
 * events are raised again with the first letter upper-cased so that bindings on this class's
 * properties refresh. Image loading is deferred to a single queued dispatcher callback, and writes
 * to Status and DisplayType reach the native object only when it is the signed-in user.
 */
using System;
using System.ComponentModel;
using System.Windows.Media.Media3D;
using YMAOManaged;


using YMData = Yahoo.Messenger.YmDataTransfer;
using System.Windows.Threading;
using System.Xml.Serialization;
using System.Runtime.Serialization;
using Yahoo.SharedWPF;
using System.Windows;
using Yahoo.Shared;
using System.IO;

namespace Yahoo.Messenger.SelreVio
{
    // DiabloBaseUser is the base class of DiabloUser and wraps a YMAOManaged.IUser.
    [Serializable,
    DataContract]
    public abstract class DiabloBaseUser : INotifyPropertyChanged, YMData.ISupportYmDataTransfer
    {
        /// <summary>
        /// Character budget for a text to a mobile recipient; MaxMessageLength subtracts the Id and
        /// two more characters from it. Being a public static field, changing it affects every
        /// instance at once.
        /// </summary>
        public static int MaxMobileTextMessageLength = 160;

        /// <summary>
        /// Copies the current identity, display and presence values into a transfer object; Status
        /// must be non-null here, since its own transfer object is read without a check.
        /// </summary>
        public object GetDataObjectForTransfer()
        {
            YMData.BuddyDataObject user = new YMData.BuddyDataObject();
            user.UniqueUserId = UniqueUserId;
            user.Id = Id;

            user.DisplayText = DisplayText;
            user.Status = (string)Status.GetDataObjectForTransfer();
            user.IsOnline = IsOnline;
            user.AvatarHash = AvatarHash;
            user.CustomDisplayImageFile = CustomDisplayImageFile;
            // Maps the enum member by member: avatar, image, invalid (error), anything else none.
            user.DisplayType = DisplayType == DisplayType.DISPLAY_AVATAR ? YMData.XferDisplayType.ShowAvatar
                : DisplayType == DisplayType.DISPLAY_IMAGE ? YMData.XferDisplayType.ShowImage
                : DisplayType == DisplayType.DISP_INVALID ? YMData.XferDisplayType.ImageError : YMData.XferDisplayType.NoImage;
            user.IsBusy = IsBusy;
            return user;
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propName)
        {
            // Copying the delegate first means a handler removed between the null check and the
            // call can't turn the invocation into a null call.
            var pc = this.PropertyChanged;
            if (pc != null)
            {
                pc(this, new PropertyChangedEventArgs(propName));
            }
        }

        #endregion

        #region Simple properties
        
        private string _displayImageFile;

        /// <summary>
        /// Delegates to the typed overload, so two instances are equal exactly when their
        /// UniqueUserId values match, whatever native objects they wrap.
        /// </summary>
        public override bool Equals(object obj)
        {
            return (obj is DiabloBaseUser) && Equals(obj as DiabloBaseUser);
        }

        public bool Equals(DiabloBaseUser b)
        {
            return b != null && UniqueUserId == b.UniqueUserId;
        }

        //Abstract Class serving as the backbone for the diablo common user classes
        public virtual string DisplayText
        {
            get
            {
                return Id;
            }
        }

        IUser _baseUser;
        YahooUser _yahooUser;
        YahooMyself _yahooMyself;
        PhoneUser _phoneUser;

        public IUser BaseUser
        {
            get { return _baseUser; }
            protected set
            {
                // Assigning the same reference again is a no-op, which keeps handlers from being
                // subscribed twice; the old object is unsubscribed first so its events stop
                // calling into this instance.
                if (_baseUser != value)
                {
                    if (_baseUser != null)
                    {
                        _baseUser.PropertyChanged -= new PropertyChangedEventHandler(_baseUser_PropertyChanged);
                        if (_baseUser.status != null)
                        {
                            ((INotifyPropertyChanged)_baseUser.status).PropertyChanged -= new PropertyChangedEventHandler(_baseUser_status_PropertyChanged);
                        }
                    }

                    _baseUser = value;

                    if (_baseUser != null)
                    {
                        // The as-casts leave null in each typed reference that doesn't match the
                        // runtime type, and every getter below relies on that to pick its source.
                        YahooUser = _baseUser as YahooUser;
                        YahooMyself = _baseUser as YahooMyself;
                        PhoneUser = _baseUser as PhoneUser;

                        if (_baseUser != null)
                        {
                            // Goes through the Status setter, so when the wrapped object is the
                            // signed-in user this also writes the status back to it.
                            Status = new StatusMessage((YahooStatus)_baseUser.status);
                            _baseUser.PropertyChanged += new PropertyChangedEventHandler(_baseUser_PropertyChanged);
                            if (_baseUser.status != null)
                            {
                                ((INotifyPropertyChanged)_baseUser.status).PropertyChanged += new PropertyChangedEventHandler(_baseUser_status_PropertyChanged);
                            }
                            // Both refreshes run only after the typed references are assigned so
                            // they read from the new object; UpdateStatus may replace the Status
                            // just built with a shared item or the offline resource.
                            UpdateDisplayImage();
                            UpdateStatus();
                        }
                    }
                    // These four notifications are raised on every change, including when the new
                    // value is null.
                    RaisePropertyChanged("BaseUser");
                    RaisePropertyChanged("YahooUser");
                    RaisePropertyChanged("YahooMyself");
                    RaisePropertyChanged("PhoneUser");
                }
            }
        }

        /// <summary>
        /// Reassigns the wrapped object and, when it is non-null, also announces the presence and
        /// relationship properties that the BaseUser setter doesn't raise.
        /// </summary>
        public void ResetBaseUser(IUser yu)
        {
            BaseUser = yu;

            if (_baseUser != null)
            {
                RaisePropertyChanged("IsOnline");
                RaisePropertyChanged("IsMobile");
                RaisePropertyChanged("IsBuddy");
                RaisePropertyChanged("MaxMessageLength");
            }
        }

        /// <summary>
        /// Any change on the wrapped status object rebuilds Status through UpdateStatus, whichever
        /// status property changed.
        /// </summary>
        void _baseUser_status_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            UpdateStatus();
        }

        /// <summary>
        /// Native property names start in lower case; upper-casing the first letter turns, for
        /// example, isOnline into IsOnline so views bound to this class refresh. An empty name
        /// produces nothing at all, not even a call to HandlePropertyChanged.
        /// </summary>
        void _baseUser_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            string s = "";
            if (e.PropertyName.Length > 0)
            {
                s += Char.ToUpper(e.PropertyName[0]);
                if (e.PropertyName.Length > 1)
                {
                    s += e.PropertyName.Substring(1);
                }

                // Pass on property changed event to view models
                RaisePropertyChanged(s);
                // Prefix tests mean any name beginning with Display or Avatar, such as
                // DisplayImageFile or AvatarHash, reloads the images; the branches are exclusive,
                // so one event triggers at most one of these refreshes.
                if (s.StartsWith("Display") || s.StartsWith("Avatar"))
                {
                    UpdateDisplayImage();
                }
                else if (s.StartsWith("IsOnline"))
                {
                    UpdateStatus();
                }
                else if (s.StartsWith("IsMobile"))
                {
                    // MaxMessageLength is derived from IsMobile, so it has to be announced
                    // alongside it.
                    RaisePropertyChanged("MaxMessageLength");
                }

                // Subclasses receive the original event, with the native lower-case property name.
                HandlePropertyChanged(sender, e);
            }
        }

        /// <summary>
        /// Hook for subclasses; the base class ignores every event.
        /// </summary>
        protected virtual void HandlePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            return;
        }

        /// <summary>
        /// True while a LoadLatestImages call is queued, so a burst of image changes queues only
        /// one reload.
        /// </summary>
        private bool m_loadLatestImagesScheduled = false;

        /// <summary>
        /// Clears the flag before reading the file paths so that a change arriving after this point
        /// queues a fresh reload.
        /// </summary>
        private void LoadLatestImages()
        {
            m_loadLatestImagesScheduled = false;
            DisplayImage.UriString = DisplayImageFile;
            LargeDisplayImage.UriString = LargeDisplayImageFile;
        }

        private void RaisePropertyChangesForDisplayImage()
        {
            if (!m_loadLatestImagesScheduled)
            {
                m_loadLatestImagesScheduled = true;
                // Dispatcher.CurrentDispatcher belongs to the calling thread, so the reload is
                // queued on whichever thread raised the change and runs at Background priority
                // after higher-priority work such as rendering.
                Dispatcher.CurrentDispatcher.BeginInvoke(
                    DispatcherPriority.Background,
                    new ZeroArgDelegate(() => LoadLatestImages()));
            }
            // The path properties are announced immediately, while the two image helpers only pick
            // up the new paths when the queued reload runs.
            RaisePropertyChanged("DisplayImageFile");
            RaisePropertyChanged("LargeDisplayImageFile");
            RaisePropertyChanged("CustomDisplayImageFile");
            RaisePropertyChanged("AvatarDisplayImageFileMedium");
            RaisePropertyChanged("AvatarDisplayImageFileLarge");
        }

        /// <summary>
        /// Drops any preview so the getters fall back to the native values, then clears
        /// DisplayImageChanging, which the DisplayType and DisplayImageFile setters raise while a
        /// change is in flight.
        /// </summary>
        void UpdateDisplayImage()
        {
            // Each preview setter raises image notifications itself; the scheduling flag keeps
            // these calls down to a single queued reload.
            this.PreviewDisplayImageFile = null;            
            this.PreviewDisplayType = null;
            RaisePropertyChangesForDisplayImage();
            DisplayImageChanging = false;
        }

        /// <summary>
        /// Set only by the BaseUser setter; null here means the wrapped object is not of this type.
        /// </summary>
        protected YahooUser YahooUser
        {
            get { return _yahooUser; }
            set { _yahooUser = value; }
        }

        protected YahooMyself YahooMyself
        {
            get { return _yahooMyself; }
            set { _yahooMyself = value; }
        }

        protected PhoneUser PhoneUser
        {
            get { return _phoneUser; }
            set { _phoneUser = value; }
        }

        /// <summary>
        /// Phone contacts and instances with no wrapped object report an empty hash.
        /// </summary>
        public string AvatarHash
        {
            get
            {
                if (YahooUser != null)
                {
                    return YahooUser.avatarHash;
                }
                else if (YahooMyself != null)
                {
                    return YahooMyself.avatarHash;
                }
                return "";
            }
        }

        public string AvatarMood
        {
            get
            {
                if (YahooUser != null)
                {
                    return YahooUser.avatarMood;
                }
                else if (YahooMyself != null)
                {
                    return YahooMyself.avatarMood;
                }
                return "";
            }
        }

        /// <summary>
        /// Parses the stored zoom text with Point3D.Parse, which expects three numbers such as
        /// "1,2,3"; when the text doesn't parse, the two caught exceptions leave the origin
        /// (0,0,0).
        /// </summary>
        public Point3D AvatarZoom
        {
            get
            {
                Point3D zoom = new Point3D(0, 0, 0);
                string avatarZoomStr = "";
                if (YahooUser != null)
                {
                    avatarZoomStr = YahooUser.avatarZoom;
                }
                else if (YahooMyself != null)
                {
                    avatarZoomStr = YahooMyself.avatarZoom;
                }

                try
                {
                    zoom = Point3D.Parse(avatarZoomStr);
                }
                catch (InvalidOperationException)
                {
                    // parse error; so, empty zoom
                }
                catch (FormatException)
                {
                    // parse error; so, empty zoom
                }

                return (zoom);
            }
        }

        /// <summary>
        /// Anything other than a wrapped contact, including the signed-in user and phone contacts,
        /// reports a fixed network name.
        /// </summary>
        public String CloudId
        {
            get
            {
                if (YahooUser == null)
                {
                    return ("yahoo");
                }
                else
                {
                    return (YahooUser.cloudId);
                }
            }
            set
            {
                 
            }
        }

        /// <summary>
        /// Falls through to an empty string when nothing is wrapped.
        /// </summary>
        public string DisplayName
        {
            get
            {
                if (YahooUser != null)
                {
                    return YahooUser.displayName;
                }
                else if (YahooMyself != null)
                {
                    return YahooMyself.displayName;
                }
                else if (PhoneUser != null)
                {
                    return PhoneUser.displayName;
                }
                return "";
            }
        }

        /// <summary>
        /// A non-null value overrides the native display type until UpdateDisplayImage clears it,
        /// so a view can show a choice before it is applied.
        /// </summary>
        DisplayType? _previewDisplayType = null;
        public DisplayType? PreviewDisplayType
        {
            get { return _previewDisplayType; }
            set
            {
                _previewDisplayType = value;
                RaisePropertyChangesForDisplayImage();
                RaisePropertyChanged("DisplayType");
            }
        }

        /// <summary>
        /// The preview wins, then the contact, then the signed-in user; phone contacts always
        /// report DISPLAY_NONE and an instance with nothing wrapped reports DISP_INVALID.
        /// </summary>
        public DisplayType DisplayType
        {
            get
            {
                if (_previewDisplayType.HasValue)
                {
                    return _previewDisplayType.Value;
                }
                else if (YahooUser != null)
                {
                    return YahooUser.displayType;
                }
                else if (YahooMyself != null)
                {
                    return YahooMyself.displayType;
                }
                else if (PhoneUser != null)
                {
                    return DisplayType.DISPLAY_NONE;
                }
                // should not get here
                return DisplayType.DISP_INVALID;
            }
            // Acts only for the signed-in user and writes the choice to the native object rather
            // than to a field, so the getter reflects it only once the native side has applied it.
            // Any value other than avatar or image, DISP_INVALID included, selects none.
            set
            {
                if (YahooMyself != null)
                {
                    YCPError error;
                    switch (value)
                    {
                        case DisplayType.DISPLAY_AVATAR:
                            error = YahooMyself.setDisplayImageToAvatar();
                            if (error.Succeeded() == false) {}
                            break;
                        case DisplayType.DISPLAY_IMAGE:
                            // the following boolean gets toggled off in UpdateDisplayImage, or here
                            // when the call fails
                            this.DisplayImageChanging = true;
                            error = YahooMyself.setDisplayImageToImage();
                            if (error.Succeeded() == false) { this.DisplayImageChanging = false; }
                            break;
                        default:
                            error = YahooMyself.setDisplayImageToNone();
                            error.Succeeded();
                            break;
                    }
                    RaisePropertyChanged("DisplayType");
                }
            }
		}

        /// <summary>
        /// Created on first access and kept for the life of the instance; LoadLatestImages assigns
        /// its UriString. XmlIgnore keeps it out of XML serialization.
        /// </summary>
        private ImageSourceHelper _displayImageHelper = null;
        [XmlIgnore]
        public ImageSourceHelper DisplayImage
        {
            get {
                if (_displayImageHelper == null)
                    _displayImageHelper = new ImageSourceHelper();
                return _displayImageHelper;
            }
        }

        private ImageSourceHelper _displayImageHelperLarge = null;
        [XmlIgnore]
        public ImageSourceHelper LargeDisplayImage
        {
            get
            {
                if (_displayImageHelperLarge == null)
                    _displayImageHelperLarge = new ImageSourceHelper();
                return _displayImageHelperLarge;
            }
        }

        /// <summary>
        /// True from the moment a new image is requested until UpdateDisplayImage runs after the
        /// native side reports a display change (or until the request fails), so views can show
        /// progress in between.
        /// </summary>
        private bool _displayImageChanging;
        public bool DisplayImageChanging
        {
            get { return _displayImageChanging; }
            private set 
            {
                _displayImageChanging = value;
                RaisePropertyChanged("DisplayImageChanging");
            }
        }

        /// <summary>
        /// Like the preview display type, a non-null path overrides the native file in
        /// DisplayImageFile and CustomDisplayImageFile until UpdateDisplayImage clears it.
        /// </summary>
        private string _previewDisplayImageFile = null;
        public string PreviewDisplayImageFile
        {
            get { return _previewDisplayImageFile; }
            set
            {
                _previewDisplayImageFile = value;
                RaisePropertyChangesForDisplayImage();
                RaisePropertyChanged("DisplayType");
            }
        }

        /// <summary>
        /// The preview path wins; otherwise the display type picks the medium avatar URL, the
        /// custom image file or an empty string. For example, with no preview and DISPLAY_AVATAR
        /// the result is the avatar base address followed by ".medium.png".
        /// </summary>
        public string DisplayImageFile
        {
            get
            {
                if (_previewDisplayImageFile != null)
                    return _previewDisplayImageFile;

                 switch (DisplayType)
                 {
                    case DisplayType.DISPLAY_AVATAR:
                        return AvatarDisplayImageFileMedium;
                    case DisplayType.DISPLAY_IMAGE:
                        return CustomDisplayImageFile;
                    case DisplayType.DISPLAY_NONE:
                        return string.Empty;
                    default:
                        return string.Empty;
                }
            }
            // Only the signed-in user can change its image: the file is converted to a 96 by 96
            // PNG in a temp location, copied beside itself with a "_copy" suffix (overwriting any
            // earlier copy), and the copy's path is handed to the native object. A null value
            // throws on Trim, and when conversion or the native call fails nothing is raised.
            set
            {
                string trimmedValue = value.Trim();
                if (BaseUser is YahooMyself)
                {
                    string destinationFile;
                    if (ImageUtils.ConvertImageFileInTempDir(trimmedValue, ".PNG", 96, 96, out destinationFile))
                    {
                        File.Copy(destinationFile, destinationFile + "_copy", true);
                        if ((BaseUser as YahooMyself).setDisplayImageToImage(destinationFile + "_copy").Succeeded())
                        {
                            this.DisplayImageChanging = true;
                            RaisePropertyChanged("DisplayImageFile");
                            // CustomDisplayImageFile is the same as DisplayImageFile,
                            // but need to raise that property too for the buddy avatar
                            RaisePropertyChanged("CustomDisplayImageFile");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Checks the type before any preview, so a preview path still shows through
        /// CustomDisplayImageFile for DISPLAY_IMAGE and through DisplayImageFile for other
        /// non-avatar types, but DISPLAY_AVATAR returns the large avatar URL regardless.
        /// </summary>
        public string LargeDisplayImageFile
        {
            get
            {
                switch (DisplayType)
                {
                    case DisplayType.DISPLAY_IMAGE:
                        return CustomDisplayImageFile;
                    case DisplayType.DISPLAY_AVATAR:
                        return AvatarDisplayImageFileLarge;
                    default:
                        return this.DisplayImageFile;
                }
            }
        }

        /// <summary>
        /// This may return an image file uri if this BuddyModel has ever
        /// been set with one, even if the current setting is for an avatar display type.
        /// </summary>
        public String CustomDisplayImageFile
        {
            get
            {                
                if (_previewDisplayImageFile != null)
                    return _previewDisplayImageFile;
                
                if (YahooUser != null)
                {
                    return YahooUser.displayImageFile;
                }
                else if (YahooMyself != null)
                {
                    return YahooMyself.displayImageFile;
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Appends AvatarHash to a fixed base address; with no hash the address ends at the bare
        /// path, and the medium and large properties add their suffix after a dot.
        /// </summary>
        protected String AvatarBaseUrl
        {
            get
            {
                return String.Format("http://img.avatars.example/users/{0}", AvatarHash);
            }
        }

        public String AvatarDisplayImageFileMedium
        {
            get
            {
                return String.Format("{0}.{1}", AvatarBaseUrl, "medium.png");
            }
        }

        public String AvatarDisplayImageFileLarge
        {
            get
            {
                return String.Format("{0}.{1}", AvatarBaseUrl, "large.png");
            }
        }

        #endregion

        #region Complex properties

        //////////////////////////////////////////DiabloBaseUser params///////////////////////////

        public virtual string UniqueUserId
        {
            // Key used by Equals and by the transfer object; phone contacts supply their own
            // unique id, and an instance with nothing wrapped gives an empty string, so two such
            // instances compare equal.
            get
            {
                if (YahooUser != null)
                {
                    return YahooUser.uniqueUserId;
                }
                else if (YahooMyself != null)
                {
                    return YahooMyself.uniqueUserId;
                }
                else if (PhoneUser != null)
                {
                    return PhoneUser.uniqueUserId;
                }
                return "";
            }
        }

        /// <summary>
        /// A phone contact has no separate user id, so its unique id doubles as Id.
        /// </summary>
        public virtual string Id
        {
            get
            {
                if (YahooUser != null)
                {
                    return YahooUser.yahooUserId;
                }
                else if (YahooMyself != null)
                {
                    return YahooMyself.yahooUserId;
                }
                else if (PhoneUser != null)
                {
                    return PhoneUser.uniqueUserId;
                }
                return "";
            }
            set
            {
                //NOP
            }
        }

        /// <summary>
        /// Only a wrapped contact can be a buddy; the signed-in user and phone contacts always
        /// report false.
        /// </summary>
        public bool IsBuddy
        {
            get
            {
                if (YahooUser != null)
                {
                    return YahooUser.isBuddy;
                }
                return false;
            }
        }

        /// <summary>
        /// Phone contacts always count as online, so UpdateStatus never gives them the offline
        /// status; an instance with nothing wrapped is offline.
        /// </summary>
        public bool IsOnline
        {
            get
            {
                if (YahooUser != null)
                {
                    return YahooUser.isOnline;
                }
                else if (YahooMyself != null)
                {
                    return YahooMyself.isOnline;
                }
                else if (PhoneUser != null)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// The signed-in user is never mobile, while a phone contact always is.
        /// </summary>
        public bool IsMobile
        {
            get
            {
                if (YahooUser != null)
                {
                    return YahooUser.isMobile;
                }
                else if (PhoneUser != null)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// With the default budget of 160 and an 8-character Id, a mobile recipient gets 160 - 8 -
        /// 2 = 150; everyone else gets a fixed 10000. An Id of 158 or more characters makes the
        /// result zero or negative.
        /// </summary>
        public int MaxMessageLength
        {
            get
            {
                if (IsMobile)
                {
                    return MaxMobileTextMessageLength - Id.Length - 2; // Take the "Id:" into account.
                }
                return 10000;
            }
        }

        #endregion

        /// <summary>
        /// Sets _settingStatus for the duration of a using block and clears it in Dispose, even if
        /// the native call throws, so any Status assignment made while the native write runs, such
        /// as one from UpdateStatus reacting to a change event, only stores the value.
        /// </summary>
        private class BooleanToggle : IDisposable
        {
            private DiabloBaseUser _dbu;
            public BooleanToggle(DiabloBaseUser dbu)
            {
                _dbu = dbu;
                _dbu._settingStatus = true;
            }
            public void Dispose()
            {
                _dbu._settingStatus = false;
            }
        }

        private StatusMessage _status = null;
        private bool _settingStatus = false;
        /// <summary>
        /// The value is always stored first; an assignment made during a native write stops right
        /// there without raising notifications. Otherwise, for the signed-in user, null is written
        /// as available, a custom status with its text and link data, and any other status by its
        /// code.
        /// </summary>
        public StatusMessage Status
        {
            get { return _status; }
            set
            {
                _status = value;
                if (_settingStatus)
                    return;

                if (YahooMyself != null)
                {
                    using (new BooleanToggle(this))
                    {
                        if (_status == null)
                        {
                            YahooMyself.setStatus(UserAwayStatus.STATUS_AVAILABLE);
                        }
                        else if (_status.AwayStatus == UserAwayStatus.STATUS_CUSTOM)
                        {
                            YahooMyself.setCustomStatus(
                                _status.statusText,
                                _status.customAwayStatus,
                                _status.customStatusLinkType,
                                _status.customStatusLinkData
                                );
                        }
                        else
                        {
                            YahooMyself.setStatus(_status.status);
                        }
                    }
                }
                RaisePropertyChanged("IsBusy");
                RaisePropertyChanged("IsOnline");
                RaisePropertyChanged("Status");
                // Only custom statuses stamp the change time; switching to a standard status keeps
                // the previous time.
                if (_status != null && _status.AwayStatus == UserAwayStatus.STATUS_CUSTOM)
                    StatusChangedTime = DateTime.Now;
            }
        }

        /// <summary>
        /// Chooses the status to show: the application-wide OfflineStatusData resource when
        /// offline, a new message built from the native status when it is custom, or the shared
        /// default item matching its away code. When nothing is found, for example an online phone
        /// contact or no default items loaded, Status is left unchanged. The offline branch reads
        /// Application.Current, so it needs a running WPF application.
        /// </summary>
        public void UpdateStatus()
        {
            StatusMessage status = null;
            YahooStatus ystat = null;
            if (!IsOnline)
            {
                status = Application.Current.TryFindResource("OfflineStatusData") as StatusMessage;
            }
            else
            {
                if (YahooUser != null)
                {
                    ystat = YahooUser.status as YahooStatus;
                }
                else if (YahooMyself != null)
                {
                    ystat = YahooMyself.status as YahooStatus;
                }

                if (ystat != null)
                {
                    if(ystat.status==UserAwayStatus.STATUS_CUSTOM)
                    {
                        status = new StatusMessage(ystat);
                    }
                    else if (SessionManager.Current.DefaultStatusItems != null)
                    {
                        //IDLE or OPEN TRACK
                        status = SessionManager.Current.DefaultStatusItems.FindByAwayStatus(ystat.status);
                    }
                }
            }

            if (status != null)
            {
                Status = status;
            }
        }

        /// <summary>
        /// MinValue means no custom status has been set since creation; EmitDefaultValue = false
        /// keeps that value out of data-contract output.
        /// </summary>
        DateTime _statusChangedTime = DateTime.MinValue;

        [
        XmlIgnore,
        DataMemberAttribute(EmitDefaultValue = false)
        ]
        public DateTime StatusChangedTime {
            get { return _statusChangedTime; }
            set
            {
                _statusChangedTime = value;
                RaisePropertyChanged("StatusChangedTime");
            }
        }

        /// <summary>
        /// Derived entirely from Status, which is why the Status setter announces it.
        /// </summary>
        [
        XmlIgnore
        ]
        public bool IsBusy
        {
            get
            {
                return (Status != null && Status.IsBusy);
            }
        }
    }
}

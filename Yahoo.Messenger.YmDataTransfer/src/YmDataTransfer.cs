/*
 * Holds contact details and change events that are passed between parts of the client, and keeps
 * bound views informed of changes. YmDataObject supplies the PropertyChanged event and
 * HandlePropertyChange. HandlePropertyChange applies a PropertyChangedDataEventArgs to any derived
 * object by finding the named property through reflection and running its setter.
 * BuddyDataObject's setters raise a notification only when the value really differs. They also
 * announce the computed properties that depend on them, so DisplayImageFile stays current without
 * ever being stored. The event-args classes derive from YmDataObject too, so they share the same
 * notification and update path.
 */
using System;
using System.Reflection;
using System.Runtime.Serialization;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Yahoo.Messenger.YmDataTransfer
{
    /// <summary>
    /// Base of every transferable object here; derived setters call RaisePropertyChanged after
    /// storing a new value so subscribers read the updated state.
    /// </summary>
    [Serializable]
    [DataContract]
    public class YmDataObject : INotifyPropertyChanged
    {
        #region Public Events
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion Public Events

        #region Public Methods
        /// <summary>
        /// Does nothing when no handler is attached; callers pass the exact property name so
        /// bindings can match it.
        /// </summary>
        protected void RaisePropertyChanged(string propName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }
        /// <summary>
        /// Sets the correct property on the object for a given PropertyChangedDataEventArgs.
        /// </summary>
        /// <param name="args">The event args.</param>
        public virtual void HandlePropertyChange(PropertyChangedDataEventArgs args)
        {
            // A null args object or one without a property name is ignored, not reported.
            if (args == null)
                return;
            if (String.IsNullOrEmpty(args.PropertyName))
                return;

            // GetProperty matches only public properties by exact, case-sensitive name. For
            // example, args ("Status", "Away") applied to a BuddyDataObject runs its Status
            // setter, which stores the value and raises Status.
            PropertyInfo nameProp = GetType().GetProperty(args.PropertyName);
            // Unknown names and read-only computed properties such as DisplayImageFile are skipped
            // silently; a Value whose type does not fit the property makes SetValue throw.
            if ((nameProp != null) && nameProp.CanWrite)
                nameProp.SetValue(this, args.Value, null);
        }

        #endregion Public Methods
    }

    /// <summary>
    /// Common base for the event objects; it adds no members of its own.
    /// </summary>
    [Serializable]
    [DataContract]
    public class DataEventArgs : YmDataObject
    {
    }

    [Serializable]
    [DataContract]
    [KnownType(typeof(XferDisplayType))]
    public class PropertyChangedDataEventArgs : DataEventArgs
    {
        #region Fields
        object _value;
        string _propertyName = string.Empty;
        #endregion Fields

        #region Constructors
        public PropertyChangedDataEventArgs(string propName, object value)
        {
            PropertyName = propName;
            Value = value;
        }
        #endregion Constructors

        #region Public Properties
        [DataMember]
        public string PropertyName
        {
            get { return _propertyName; }
            set { _propertyName = value; }
        }
        [DataMember]
        public object Value
        {
            get { return _value; }
            set { _value = value; }
        }
        #endregion Public Properties
    }

    [Serializable]
    [DataContract]
    public class BuddyPropertyChangedDataEventArgs : PropertyChangedDataEventArgs
    {
        #region Fields

        string _uuid = String.Empty;
        #endregion Fields

        /// <summary>
        /// UniqueUserId tells which contact the change belongs to; HandlePropertyChange never reads
        /// it, so the receiver must pick the matching object before applying the change.
        /// </summary>
        public BuddyPropertyChangedDataEventArgs(string uuid, string propName, object value)
            : base(propName, value)
        {
            UniqueUserId = uuid;
        }

        #region Public Properties

        [DataMember]
        public string UniqueUserId
        {
            get { return _uuid; }
            set { _uuid = value; }
        }
        #endregion Public Properties
    }

    [Serializable]
    [DataContract]
    public class ExecuteCommandDataEventArgs : DataEventArgs
    {
        #region Fields

        object _commandParameter;
        string _commandName = String.Empty;
        #endregion Fields

        #region Constructors

        /// <summary>
        /// CommandParameter stays null when this constructor is used.
        /// </summary>
        public ExecuteCommandDataEventArgs(string commandName)
        {
            CommandName = commandName;
        }

        /// <summary>
        /// Chains to the one-argument constructor, so CommandName is assigned before
        /// CommandParameter.
        /// </summary>
        public ExecuteCommandDataEventArgs(string commandName, object commandParameter)
            : this(commandName)
        {
            CommandParameter = commandParameter;
        }

        #endregion Constructors

        #region Public Properties

        [DataMember]
        public string CommandName
        {
            get { return _commandName; }
            set { _commandName = value; }
        }

        [DataMember]
        public object CommandParameter
        {
            get { return _commandParameter; }
            set { _commandParameter = value; }
        }
        #endregion Public Properties
    }

    /// <summary>
    /// Contact state for binding; every setter compares against the stored field and stays silent
    /// on an equal assignment, so repeated updates cause no redundant notifications.
    /// </summary>
    [Serializable]
    [DataContract]
    public class BuddyDataObject : YmDataObject
    {
        #region Fields
        /// <summary>
        /// Starts as NoImage, the enum's zero value, so DisplayImageFile is empty until a display
        /// type is set.
        /// </summary>
        XferDisplayType _displayType;
        string _uuid = string.Empty;
        string _id = string.Empty;
        string _displayText = string.Empty;
        string _status = string.Empty;
        bool _isOnline = false;
        bool _isBusy = false;
        string _customDisplayImageFile = string.Empty;
        private string _avatarHash = string.Empty;
        /// <summary>
        /// Defaults to true, so a contact in avatar mode shows the large image unless this is
        /// turned off.
        /// </summary>
        private bool _useLargeAvatar = true;
        #endregion Fields

        #region Constructors
        public BuddyDataObject()
            : base()
        {
        }
        #endregion Constructors

        #region Public Properties

        [DataMember]
        public string UniqueUserId
        {
            set
            {
                if (_uuid != value)
                {
                    _uuid = value;
                    RaisePropertyChanged("UniqueUserId");
                }
            }
            get { return _uuid; }
        }
        [DataMember]
        public string Id
        {
            set
            {
                if (_id != value)
                {
                    _id = value;
                    RaisePropertyChanged("Id");
                }
            }
            get { return _id; }
        }
        [DataMember]
        public string DisplayText
        {
            set
            {
                if (_displayText != value)
                {
                    _displayText = value;
                    RaisePropertyChanged("DisplayText");
                }
            }
            get { return _displayText; }
        }

        [DataMember]
        public string Status
        {
            set
            {
                if (_status != value)
                {
                    _status = value;
                    RaisePropertyChanged("Status");
                }
            }
            get { return _status; }
        }
        [DataMember]
        public bool IsOnline
        {
            set
            {
                if (_isOnline != value)
                {
                    _isOnline = value;
                    RaisePropertyChanged("IsOnline");
                }
            }
            get { return _isOnline; }
        }
        [DataMember]
        public bool IsBusy
        {
            set
            {
                if (_isBusy != value)
                {
                    _isBusy = value;
                    RaisePropertyChanged("IsBusy");
                }

            }
            get { return _isBusy; }
        }
        [DataMember]
        public string CustomDisplayImageFile
        {
            get { return _customDisplayImageFile; }
            set
            {
                if (_customDisplayImageFile != value)
                {
                    _customDisplayImageFile = value;
                    RaisePropertyChanged("CustomDisplayImageFile");
                    // DisplayImageFile returns this path only in ShowImage mode, so in other modes
                    // its value has not changed and needs no notification.
                    if (DisplayType == XferDisplayType.ShowImage)
                        RaisePropertyChanged("DisplayImageFile");
                }
            }
        }
       
        [DataMember]
        public string AvatarHash
        {
            get { return _avatarHash; }
            set
            {
                if (_avatarHash != value)
                {
                    _avatarHash = value;
                    RaisePropertyChanged("AvatarHash");
                    // Both avatar paths are built from AvatarHash, so a new hash changes both.
                    RaisePropertyChanged("AvatarDisplayImageFileMedium");
                    RaisePropertyChanged("AvatarDisplayImageFileLarge");

                    // In avatar mode DisplayImageFile returns one of these paths, so it changes
                    // too.
                    if (DisplayType == XferDisplayType.ShowAvatar)
                        RaisePropertyChanged("DisplayImageFile");
                }
            }
        }

        protected string AvatarBaseUrl
        {
            // Every avatar path starts from this base, with the hash as its last segment.
            get { return string.Format("http://img.avatars.example/users/{0}", AvatarHash); }
        }

        public string AvatarDisplayImageFileMedium
        {
            get
            {
                // Example: with hash abc the result is the base ending in abc, followed by
                // .medium.png.
                return string.Format("{0}.{1}", AvatarBaseUrl, "medium.png");
            }
        }

        public string AvatarDisplayImageFileLarge
        {
            get
            {
                return string.Format("{0}.{1}", AvatarBaseUrl, "large.png");
            }
        }

        [DataMember]
        public XferDisplayType DisplayType
        {
            set
            {
                if (_displayType != value)
                {
                    _displayType = value;
                    RaisePropertyChanged("DisplayType");
                    // DisplayImageFile is chosen by the mode, so switching to any mode changes it;
                    // NoImage and ImageError give it an empty value.
                    RaisePropertyChanged("DisplayImageFile");
                }
            }
            get { return _displayType; }
        }
        [DataMember]
        public bool UseLargeAvatar
        {
            get
            {
                return _useLargeAvatar;
            }
            set
            {
                if (_useLargeAvatar != value)
                {
                    _useLargeAvatar = value;
                    RaisePropertyChanged("UseLargeAvatar");

                    // Only avatar mode reads UseLargeAvatar, so the image changes only there.
                    if (DisplayType == XferDisplayType.ShowAvatar)
                        RaisePropertyChanged("DisplayImageFile");
                }
            }
        }
        /// <summary>
        /// Gets the display image file to be shown to represent this buddy.
        /// </summary>
        /// <value>The display image file.</value>
        public string DisplayImageFile
        {
            get
            {
                // Example: ShowAvatar with UseLargeAvatar false returns the medium path; NoImage
                // and ImageError fall to the default and return an empty string.
                switch (DisplayType)
                {
                    case XferDisplayType.ShowAvatar:
                        if (UseLargeAvatar)
                            return AvatarDisplayImageFileLarge;
                        else
                            return AvatarDisplayImageFileMedium;
                    case XferDisplayType.ShowImage:
                        return CustomDisplayImageFile;
                    default:
                        return String.Empty;
                }
            }
        }

        #endregion Public Properties 
    }
}

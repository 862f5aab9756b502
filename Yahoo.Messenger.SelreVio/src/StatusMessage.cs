/*
 * Models a user's presence status on top of YMAOManaged.YahooStatus: an away status, its display
 * text, a busy flag, a UI indicator and an optional http link taken from custom text. A static
 * constructor builds two lookup tables between away statuses and skin-localized texts. The
 * constructors and the AwayStatus setter use these tables to fill StatusText or to map a text back
 * to a status. The AwayStatus setter drives the other state: it sets StatusIndicator and IsBusy,
 * passes the value to the base class and raises notifications for the derived properties.
 * StatusMessages adds text and status lookups to a collection, and StatusSortGroup holds an id, a
 * name and sort and group descriptions.
 */
namespace Yahoo.Messenger.SelreVio
{
    using System;
    using System.Windows;
    using System.Security.Cryptography;
    using System.Text;


    using System.ComponentModel;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Diagnostics;
    using System.Windows.Data;
    using System.Windows.Controls;
    using System.Xml.Serialization;
    using Yahoo.Shared;
    using YMAOManaged;
    using Yahoo.SharedWPF;
    using Yahoo.Messenger.YmDataTransfer;

    [Serializable()]
    [XmlInclude(typeof(CustomStatusMessage))]
    public class StatusMessage : YMAOManaged.YahooStatus, INotifyPropertyChanged, ICloneable, ISupportYmDataTransfer
    {

        #region Enumerations and Helper Classes
        public enum Indicator
        {
            Available,
            Busy,
            Invisible,
            None,
            Close,
            SignOut
        }

        #endregion


        #region Private Fields
        /// <summary>
        /// Status to display text; filled once by the static constructor and read by SetStatusText,
        /// the YahooStatus constructor and the AwayStatus setter.
        /// </summary>
        private static Dictionary<YMAOManaged.UserAwayStatus, string> _statusMessageTextDictionary;
        /// <summary>
        /// Display text back to status; only the text-and-indicator constructor reads it, and text
        /// not found there becomes CUSTOM.
        /// </summary>
        private static Dictionary<string, YMAOManaged.UserAwayStatus> _textToStatusMessageDictionary;
        private TextBlock _userText;
        private Indicator _indicator;
        private string _debugtag = "unset";
        private event PropertyChangedEventHandler _propertyChanged;
        private bool _isBusy = false;
        [XmlIgnore]
        protected bool _isSignOut = false;
        private string _statusText;
        /// <summary>
        /// This value is returned only while LinkUrl is set; ExtractUrlIfLink replaces it whenever
        /// it sets a link.
        /// </summary>
        private string _displayMessage = "No URLS supported yet!";
        private Uri _link;
        private DateTime _lastUsedDate;


        /// <summary>
        /// Runs once, before the first use of StatusMessage or a derived type. Any exception thrown
        /// here surfaces as TypeInitializationException on that use and on every later one.
        /// </summary>
        static StatusMessage()
        {
            _statusMessageTextDictionary = new Dictionary<YMAOManaged.UserAwayStatus, string>();
            _textToStatusMessageDictionary = new Dictionary<string, YMAOManaged.UserAwayStatus>();

            //Add the strings in explicitly, just in case the Skin is invalid
            _statusMessageTextDictionary.Add(YMAOManaged.UserAwayStatus.CUSTOM, "");
            _statusMessageTextDictionary.Add(YMAOManaged.UserAwayStatus.UNKNOWN, "");
            // Only the empty text maps back, to CUSTOM; UNKNOWN gets no reverse entry because the
            // key is already taken.
            _textToStatusMessageDictionary.Add("", YMAOManaged.UserAwayStatus.CUSTOM);

            ResourceDictionary skinDictionary = SkinManager.Current.CurrentSkin.SkinObject.Resources;

            // When the skin has no resources, only CUSTOM and UNKNOWN are registered. Every other
            // status then gets an empty StatusText, and every text lookup falls back to CUSTOM.
            if (skinDictionary == null)
            {
                Trace.WriteLineIf(OSUtils.TraceSwitch.TraceError, string.Format("StatusMessage class cannot initialize - skin not ready"));
                return;
            }
            string loadedString = null;
            //
            //Available
            //
            loadedString = WpfUtils.loadStringFromResourceDictionary(skinDictionary, "AvailableMessage", "Available");
            _statusMessageTextDictionary.Add(YMAOManaged.UserAwayStatus.AVAILABLE, loadedString);
            _textToStatusMessageDictionary.Add(loadedString, YMAOManaged.UserAwayStatus.AVAILABLE);
            //
            //Offline
            //
            loadedString = WpfUtils.loadStringFromResourceDictionary(skinDictionary, "OfflineMessage", "Offline");
            _statusMessageTextDictionary.Add(YMAOManaged.UserAwayStatus.OFFLINE, loadedString);
            _textToStatusMessageDictionary.Add(loadedString, YMAOManaged.UserAwayStatus.OFFLINE);
            //
            //Invisible
            //
            loadedString = WpfUtils.loadStringFromResourceDictionary(skinDictionary, "InvisibleMessage", "Invisible");
            _statusMessageTextDictionary.Add(YMAOManaged.UserAwayStatus.INVISIBLE, loadedString);
            _textToStatusMessageDictionary.Add(loadedString, YMAOManaged.UserAwayStatus.INVISIBLE);
            //
            //BRB
            //
            loadedString = WpfUtils.loadStringFromResourceDictionary(skinDictionary, "BeRightBackMessage", "Be Right Back");
            _statusMessageTextDictionary.Add(YMAOManaged.UserAwayStatus.BRB, loadedString);
            _textToStatusMessageDictionary.Add(loadedString, YMAOManaged.UserAwayStatus.BRB);
            //
            //Busy
            //
            loadedString = WpfUtils.loadStringFromResourceDictionary(skinDictionary, "BusyMessage", "Busy");
            _statusMessageTextDictionary.Add(YMAOManaged.UserAwayStatus.BUSY, loadedString);
            _textToStatusMessageDictionary.Add(loadedString, YMAOManaged.UserAwayStatus.BUSY);
            //
            //Not At Home
            //
            loadedString = WpfUtils.loadStringFromResourceDictionary(skinDictionary, "NotAtHomeMessage", "Not At Home");
            _statusMessageTextDictionary.Add(YMAOManaged.UserAwayStatus.NOTATHOME, loadedString);
            _textToStatusMessageDictionary.Add(loadedString, YMAOManaged.UserAwayStatus.NOTATHOME);
            //
            //Not At My Desk
            //
            loadedString = WpfUtils.loadStringFromResourceDictionary(skinDictionary, "NotAtMyDeskMessage", "Not At My Desk");
            _statusMessageTextDictionary.Add(YMAOManaged.UserAwayStatus.NOTATDESK, loadedString);
            _textToStatusMessageDictionary.Add(loadedString, YMAOManaged.UserAwayStatus.NOTATDESK);
            //
            //Not in the office
            //
            loadedString = WpfUtils.loadStringFromResourceDictionary(skinDictionary, "NotInTheOfficeMessage", "Not In The Office");
            _statusMessageTextDictionary.Add(YMAOManaged.UserAwayStatus.NOTINOFFICE, loadedString);
            _textToStatusMessageDictionary.Add(loadedString, YMAOManaged.UserAwayStatus.NOTINOFFICE);
            //
            //On the Phone
            //
            loadedString = WpfUtils.loadStringFromResourceDictionary(skinDictionary, "OnThePhoneMessage", "On The Phone");
            _statusMessageTextDictionary.Add(YMAOManaged.UserAwayStatus.ONPHONE, loadedString);
            _textToStatusMessageDictionary.Add(loadedString, YMAOManaged.UserAwayStatus.ONPHONE);
            //
            //On Vacation
            //
            loadedString = WpfUtils.loadStringFromResourceDictionary(skinDictionary, "On VacationMessage", "On Vacation");
            _statusMessageTextDictionary.Add(YMAOManaged.UserAwayStatus.ONVACATION, loadedString);
            _textToStatusMessageDictionary.Add(loadedString, YMAOManaged.UserAwayStatus.ONVACATION);
            //
            //Out To Lunch
            //
            loadedString = WpfUtils.loadStringFromResourceDictionary(skinDictionary, "OutToLunchMessage", "Out To Lunch");
            _statusMessageTextDictionary.Add(YMAOManaged.UserAwayStatus.OUTTOLUNCH, loadedString);
            _textToStatusMessageDictionary.Add(loadedString, YMAOManaged.UserAwayStatus.OUTTOLUNCH);
            //
            //Step Out
            //
            loadedString = WpfUtils.loadStringFromResourceDictionary(skinDictionary, "SteppedOutMessage", "Stepped Out");
            _statusMessageTextDictionary.Add(YMAOManaged.UserAwayStatus.STEPPEDOUT, loadedString);
            _textToStatusMessageDictionary.Add(loadedString, YMAOManaged.UserAwayStatus.STEPPEDOUT);
            //
            //Idle
            //
            loadedString = WpfUtils.loadStringFromResourceDictionary(skinDictionary, "IdleMessage", "Idle");
            _statusMessageTextDictionary.Add(YMAOManaged.UserAwayStatus.IDLE, loadedString);
            _textToStatusMessageDictionary.Add(loadedString, YMAOManaged.UserAwayStatus.IDLE);
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Not serialized; only the text-and-indicator constructor creates one, so it is null
        /// otherwise.
        /// </summary>
        [XmlIgnore]
        public TextBlock UserText
        {
            get
            {
                return _userText;
            }

            set
            {
                _userText = value;
                RaisePropertyChanged("UserText");
            }
        }

        public Indicator StatusIndicator
        {
            get
            {
                return _indicator;
            }

            // Raises on every set. IsBusy and the AwayStatus setter also write it, so a later
            // AwayStatus assignment can override a value set here.
            set
            {
                _indicator = value;
                RaisePropertyChanged("StatusIndicator");
            }
        }

        #endregion
        #region Constructors

        /// <summary>
        /// For XmlSerializer. Fields keep their defaults: StatusIndicator is Available, the first
        /// enum member, and StatusText is null.
        /// </summary>
        protected StatusMessage() :base()
        {
            // only for serialization purposes
        }

        public StatusMessage(YMAOManaged.YahooStatus stat)
            : base()
        {
            // A null status leaves every default in place, including a null StatusText.
            if (stat == null)
                return;


            // For CUSTOM, the setter first sends a custom status with the still-null StatusText
            // and IsBusy false. The lines below overwrite that with the real text and busy state.
            this.AwayStatus = stat.status;

            if (stat.status == YMAOManaged.UserAwayStatus.CUSTOM)
            {
                // Splits stat.statusText, so it must not be null for a custom status.
                ExtractUrlIfLink(stat);
                if (IsLinkUrl)
                    this.setCustomAwayStatusWithLink(stat.customAwayStatus, stat.statusText, CustomStatusLinkType.URLTYPE, LinkUrl.OriginalString);
                else
                    this.setCustomAwayStatusWithString(stat.customAwayStatus, stat.statusText);

                switch (stat.customAwayStatus)
                {
                    case CustomAwayStatus.BUSY:
                        IsBusy = true;
                        break;
                    default:
                        IsBusy = false;
                        break;
                }
                // StatusText keeps the full text, URL included; DisplayMessage shows the text
                // without the trailing link.
                StatusText = stat.statusText;
            }
            else
            {
                // Non-custom statuses take their text from the table, or "" when the table lacks
                // the status.
                string outString;
                if (!_statusMessageTextDictionary.TryGetValue(stat.status, out outString))
                    outString = "";

                StatusText = outString;
            }
            return;
        }
        /// <summary>
        /// This is a helper when we don't know what kind of status we're being passed
        /// </summary>
        public StatusMessage(YMAOManaged.IStatus stat) : this(stat as YMAOManaged.YahooStatus)
        {
        }
        /// <summary>
        /// SetStatusText does nothing for CUSTOM, so for that value the setter sends a custom
        /// status with a null text.
        /// </summary>
        public StatusMessage(YMAOManaged.UserAwayStatus away):base()
        {
            SetStatusText(away);
            this.AwayStatus = away;
        }
        public StatusMessage(YMAOManaged.UserAwayStatus away, string tag) : base()
        {
            _debugtag = tag;
            this.AwayStatus = away;
            SetStatusText(away);
        }

        /// <summary>
        /// IsBusy and StatusText are set before AwayStatus on purpose. The setter's CUSTOM branch
        /// reads both to choose BUSY or AVAILABLE and to pass the text.
        /// </summary>
        public StatusMessage(YMAOManaged.CustomAwayStatus away, YMAOManaged.CustomStatusLinkType linkType, string message) : base()
        {
            switch(away)
            {
            case YMAOManaged.CustomAwayStatus.BUSY:
                IsBusy = true;
                break;
            default:
                IsBusy = false;
                break;
            }
            StatusText = message;
            this.AwayStatus = YMAOManaged.UserAwayStatus.CUSTOM;
            if (linkType == YMAOManaged.CustomStatusLinkType.URLTYPE)
            {
                // Reads the base statusText member of this instance. If no http address is found
                // there, the plain custom text sent by the setter stays in effect.
                ExtractUrlIfLink(this);
                if (IsLinkUrl)
                    this.setCustomAwayStatusWithLink(this.customAwayStatus, message, linkType, LinkUrl.OriginalString);
            }
        }

        /// <summary>
        /// Trace: with stock skin texts, "Busy" maps to BUSY, which sets IsBusy and the Busy
        /// indicator. Unknown text such as "At the gym" becomes CUSTOM with an AVAILABLE custom
        /// status, unless indval is Busy. For AVAILABLE, IDLE, INVISIBLE or OFFLINE, the setter
        /// replaces the indicator set here: ("Available", Busy) ends as Available and not busy.
        /// </summary>
        public StatusMessage(string textval, Indicator indval) : base()
        {
            StatusIndicator = indval;
            if(indval == Indicator.Busy)
                this.IsBusy = true;
            StatusText = textval;
            YMAOManaged.UserAwayStatus away;
            if (_textToStatusMessageDictionary.TryGetValue(textval, out away))
                this.AwayStatus = away;
            else
                this.AwayStatus = YMAOManaged.UserAwayStatus.CUSTOM;

            // TargetUpdated fires only for bindings with NotifyOnTargetUpdated set. Assigning
            // UserText later does not attach this handler to the new TextBlock.
            _userText = new TextBlock();
            _userText.TargetUpdated += new EventHandler<DataTransferEventArgs>(UserText_TargetUpdated);
        }

        #endregion

        #region ICloneable Members

        /// <summary>
        /// A shallow copy: it shares UserText, LinkUrl and the event delegate, so handlers
        /// subscribed to the original also receive the copy's notifications.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }

        #endregion
        #region methods

        /// <summary>
        /// Copies the TextBlock's text into StatusText whenever a binding updates it.
        /// </summary>
        void UserText_TargetUpdated(object sender, DataTransferEventArgs e)
        {
            this.StatusText = this._userText.Text;
        }

        #endregion methods

        #region Events

        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                _propertyChanged += value;
            }
            remove
            {
                _propertyChanged -= value;
            }
        }

        #endregion

        #region Private Methods

        private void RaisePropertyChanged(string propertyName)
        {
            if( _propertyChanged != null )
            {
                _propertyChanged( this, new PropertyChangedEventArgs( propertyName ) );
            }
        }

        /// <summary>
        /// Worked example: "see my page U", where U is an absolute http address, gives LinkUrl U
        /// and DisplayMessage "see my page". Text that is only U yields a DisplayMessage equal to U
        /// itself. Text ending in a space gives an empty last token and returns early. When no link
        /// is found, an earlier LinkUrl is not cleared.
        /// </summary>
        private void ExtractUrlIfLink(YMAOManaged.YahooStatus stat)
        {
            string [] splitText = stat.statusText.Split(' ');
            string urlText = splitText[splitText.Length - 1];
            if (urlText == null || urlText == string.Empty)
                return;

            Uri urlString;
            // Escapes characters that are not valid in a URI before parsing, so such characters do
            // not prevent detection.
            string encodedUrl = Uri.EscapeUriString(urlText);

            if (Uri.TryCreate(encodedUrl, UriKind.Absolute, out urlString) &&
                urlString.Scheme == Uri.UriSchemeHttp)
            {
                this.LinkUrl = urlString;

                StringBuilder builder = new StringBuilder();
                int entries = splitText.Length;
                builder.Append(splitText[0]);

                // Rejoins every token except the last with single spaces; empty tokens from
                // repeated spaces are kept, so the original spacing survives.
                for (int i = 1; i < entries-1; i++)
                {
                    builder.Append(' ');
                    builder.Append(splitText[i]);
                }

                this.DisplayMessage = builder.ToString();
            }
        }

        #endregion

        #region Serialized Properties

        [XmlIgnore()]
        public bool IsBusy
        {
            get
            {
                return _isBusy;
            }

            // Setting true forces the Busy indicator; setting false leaves the indicator as it
            // was.
            protected set
            {
                _isBusy = value;
                if (value)
                    StatusIndicator = Indicator.Busy;
                RaisePropertyChanged("IsBusy");
            }
        }

        public bool IsCustom
        {
            get
            {
                return this.AwayStatus == YMAOManaged.UserAwayStatus.CUSTOM;
            }
        }

        public bool IsSignOut
        {
            get
            {
                return _isSignOut;
            }
            // Raises no notification; SignOutStatusMessage sets the backing field directly.
            set
            {
                _isSignOut = value;
            }
        }

        public YMAOManaged.UserAwayStatus AwayStatus
        {
            get
            {
                // Reads the base status member, which the setter updates through setAwayStatus for
                // non-custom values.
                return this.status;
            }

            set
            {
                // INVISIBLE and OFFLINE show Invisible, and AVAILABLE and IDLE show Available,
                // both clearing IsBusy. CUSTOM keeps the current busy state and indicator. Every
                // other status, such as BRB or ONPHONE, becomes busy, which also sets the Busy
                // indicator.
                switch (value)
                {
                    case YMAOManaged.UserAwayStatus.INVISIBLE:
                    case YMAOManaged.UserAwayStatus.OFFLINE:
                        StatusIndicator = Indicator.Invisible;
                        IsBusy = false;
                        break;
                    case YMAOManaged.UserAwayStatus.AVAILABLE:
                    case YMAOManaged.UserAwayStatus.IDLE:
                        StatusIndicator = Indicator.Available;
                        IsBusy = false;
                        break;
                    case YMAOManaged.UserAwayStatus.CUSTOM:
                        break;
                    default:
                        IsBusy = true;
                        break;
                }

                if (value == UserAwayStatus.CUSTOM)
                {
                    // Sends the current StatusText as a BUSY or AVAILABLE custom status, so
                    // callers set StatusText and IsBusy before assigning CUSTOM.
                    this.setCustomAwayStatusWithString((IsBusy) ? CustomAwayStatus.BUSY : CustomAwayStatus.AVAILABLE, this.StatusText);
                }
                else
                {
                    this.setAwayStatus(value);
                    string statusOutString;
                    // A status absent from the table leaves StatusText unchanged rather than
                    // clearing it.
                    if (_statusMessageTextDictionary.TryGetValue(value, out statusOutString))
                        this.StatusText = _statusMessageTextDictionary[value];
                }
                // These three depend on AwayStatus; StatusIndicator and IsBusy have already raised
                // their own notifications.
                RaisePropertyChanged("IsCustom");
                RaisePropertyChanged("AwayStatus");
                RaisePropertyChanged("DisplayStatus");
            }
        }

        public string StatusText
        {
            get
            {
                return _statusText;
            }

            set
            {
                _statusText = value;
                RaisePropertyChanged("StatusText");
            }
        }
        #region Extra Properties (Not Serialized)

        [XmlIgnore()]
        public YMAOManaged.UserAwayStatus DisplayStatus
        {
            get
            {
                // Custom statuses are shown through ConvertCustomToUser, and INVISIBLE is shown as
                // OFFLINE, so invisible contacts look offline.
                if (this.IsCustom)
                    return ConvertCustomToUser(this.customAwayStatus);
                else if (this.AwayStatus == YMAOManaged.UserAwayStatus.INVISIBLE)
                    return YMAOManaged.UserAwayStatus.OFFLINE;
                return this.AwayStatus;
            }

        }

        [XmlIgnore()]
        public string DisplayMessage
        {
            get
            {
                // Without a link this is simply StatusText; with one, it is the text that
                // ExtractUrlIfLink rebuilt without the address.
                if (!IsLinkUrl)
                    return StatusText;
                else
                    return _displayMessage;
            }
            protected set
            {
                _displayMessage = value;
                RaisePropertyChanged("DisplayMessage");
            }

        }

        [XmlIgnore()]
        public Uri LinkUrl
        {
            get
            {
                return _link;
            }
            protected set
            {
                _link = value;
                RaisePropertyChanged("LinkUrl");
                RaisePropertyChanged("IsLinkUrl");
            }
        }

        [XmlIgnore()]
        public bool IsLinkUrl
        {
            get 
            {
                return LinkUrl != null;
            }
        }

        /// <summary>
        /// The key of SessionManager's "Online presence" sort (descending): available, then idle,
        /// then away or busy, then offline.
        /// </summary>
        [XmlIgnore()]
        public int AwayStatusOrdinal
        {
            get
            {
                // Example: a custom busy message gives DisplayStatus BUSY and ordinal 1; an
                // invisible one gives OFFLINE and ordinal 0.
                switch (DisplayStatus)
                {
                    case UserAwayStatus.AVAILABLE: return 3;
                    case UserAwayStatus.IDLE: return 2;
                    case UserAwayStatus.OFFLINE: case UserAwayStatus.UNKNOWN: return 0;
                    default: return 1;
                }
            }
        }

        #endregion

        #endregion

        #region Public Methods
        public override string ToString()
        {
            return StatusText;
        }
        /// <summary>
        /// IDLE maps to the custom OFFLINE value and back again, so IDLE and AVAILABLE round-trip.
        /// Away statuses such as BRB come back from ConvertCustomToUser as BUSY.
        /// </summary>
        public static YMAOManaged.CustomAwayStatus ConvertUserToCustom(YMAOManaged.UserAwayStatus user)
        {
            switch (user)
            {
                case YMAOManaged.UserAwayStatus.AVAILABLE:
                    return YMAOManaged.CustomAwayStatus.AVAILABLE;
                case YMAOManaged.UserAwayStatus.IDLE:
                    return YMAOManaged.CustomAwayStatus.OFFLINE;
                case YMAOManaged.UserAwayStatus.UNKNOWN:
                case YMAOManaged.UserAwayStatus.CUSTOM:
                    return YMAOManaged.CustomAwayStatus.AVAILABLE;
                default:
                    return YMAOManaged.CustomAwayStatus.BUSY;
            }
        }
        /// <summary>
        /// Any custom value not listed, AVAILABLE included, becomes AVAILABLE.
        /// </summary>
        public static YMAOManaged.UserAwayStatus ConvertCustomToUser(YMAOManaged.CustomAwayStatus stat)
        {
            switch (stat)
            {
                case YMAOManaged.CustomAwayStatus.OFFLINE:
                    return YMAOManaged.UserAwayStatus.IDLE;
                case YMAOManaged.CustomAwayStatus.BUSY:
                    return YMAOManaged.UserAwayStatus.BUSY;
                case YMAOManaged.CustomAwayStatus.AVAILABLE:
                default:
                    return YMAOManaged.UserAwayStatus.AVAILABLE;
            }
        }

        /// <summary>
        /// A no-op for CUSTOM, so any custom text survives; statuses missing from the table get "".
        /// </summary>
        public void SetStatusText(YMAOManaged.UserAwayStatus stat)
        {
            if (stat != YMAOManaged.UserAwayStatus.CUSTOM)
            {
                string outString;
                if (!_statusMessageTextDictionary.TryGetValue(stat, out outString))
                    outString = "";

                StatusText = outString;
            }
        }

        #endregion

        public DateTime LastUsedDate
        {
            get
            {
                return _lastUsedDate;
            }
            // Raises on every set; as a public read-write property it is also serialized.
            set
            {
                _lastUsedDate = value;
                RaisePropertyChanged("LastUsedDate");
            }
        }
 
        #region ISupportYmDataTransfer Members

        public string DataTypeLabel
        {
            // Uses the runtime type, so derived classes report their own full type names.
            get { return this.GetType().ToString(); }
        }

        public object GetDataObjectForTransfer()
        {
            // Only the text is transferred; status, busy flag and link are not carried.
            return this.StatusText;
        }

        #endregion
    }

    [Serializable()]
    public class CustomStatusMessage : StatusMessage
    {    
        /// <summary>
        /// For XmlSerializer; the XmlInclude on StatusMessage lets it write and read this derived
        /// type.
        /// </summary>
        protected CustomStatusMessage():base()
        {
            // only for serialization purposes
        }

        public CustomStatusMessage(string textval, StatusMessage.Indicator indval) : base(textval, indval) 
        {
        }
    }

    public class SignOutStatusMessage : StatusMessage
    {
        public SignOutStatusMessage(string textval, StatusMessage.Indicator indval)
            : base(textval, indval)
        {
            // Sets the field directly because IsSignOut raises no notification. The indicator is
            // restored because the base constructor's AwayStatus setter may have overwritten
            // indval.
            _isSignOut = true;
            StatusIndicator = indval;
        }
    }

    public class SpecialStatusMessage : StatusMessage
    {
        public SpecialStatusMessage(string textval, StatusMessage.Indicator indval) : base(textval, indval) 
        {
        }

        /// <summary>
        /// Static and always true, so it describes the type rather than any one instance.
        /// </summary>
        public static bool IsSpecial
        {
            get { return true; }
        }
    }

    public class UserTextStatusMessage : StatusMessage
    {
        public UserTextStatusMessage(string textval, StatusMessage.Indicator indval) : base(textval, indval) 
        { }
    }

    [Serializable()]
    public class StatusMessages : ObservableCollection<StatusMessage>
    {
        public StatusMessages() : base() 
        { }

        /// <summary>
        /// Appends without clearing, so a second call adds duplicates. Texts that match the skin's
        /// strings map to AVAILABLE, BUSY or INVISIBLE; otherwise they become custom messages.
        /// </summary>
        public void LoadMessages()
        {
            this.Add(new StatusMessage("Available", StatusMessage.Indicator.Available));
            this.Add(new StatusMessage("Busy", StatusMessage.Indicator.Busy));
            this.Add(new StatusMessage("Invisible", StatusMessage.Indicator.Invisible));
        }

        /// <summary>
        /// True for any message with exactly this text, including ones added after LoadMessages,
        /// not only the three presets.
        /// </summary>
        public bool IsPresetMessage(string messageText)
        {
            foreach (StatusMessage message in this)
            {
                if (message.StatusText == messageText)
                    return true;
            }

            return false;
        }

        public bool ContainsMessageWithText(string messageText)
        {
            foreach (StatusMessage message in this)
            {
                if (message.StatusText == messageText)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Both the text and the indicator must match; the first match wins, and the result is null
        /// when there is none.
        /// </summary>
        public StatusMessage Find(string messageText, StatusMessage.Indicator indicator)
        {
            StatusMessage foundMessage = null;

            foreach (StatusMessage message in this)
            {
                if (message.StatusText == messageText && message.StatusIndicator == indicator)
                {
                    foundMessage = message;
                    break;
                }
            }

            return foundMessage;
        }

        public StatusMessage FindByMessage(string message)
        {
            foreach (StatusMessage sm in this)
            {
                // Null entries are skipped; the first message with exactly this text is returned.
                if (sm != null && sm.StatusText == message)
                {
                    return sm;
                }
            }
            return null;
        }

        /// <summary>
        /// An existing message with the same text is returned even if its busy state or link type
        /// differs from stat and linkType. Otherwise a new custom message is built, added and
        /// returned.
        /// </summary>
        public StatusMessage GetStatusMessageFromMessage(string message, YMAOManaged.CustomAwayStatus stat, YMAOManaged.CustomStatusLinkType linkType)
        {
            StatusMessage sm = FindByMessage(message);
            if (sm == null)
            {
                sm = new StatusMessage(stat, linkType, message);
                Add(sm);
            }
            return sm;
        }

        public StatusMessage FindByAwayStatus(UserAwayStatus stat)
        {
            foreach (StatusMessage sm in this)
            {
                // The first message whose AwayStatus equals stat wins; several custom messages all
                // share CUSTOM, so only the earliest is found.
                if (sm != null && sm.AwayStatus == stat)
                {
                    return sm;
                }
            }
            return null;
        }
    }

    [Serializable()]
    public class StatusSortGroup : INotifyPropertyChangedImpl
    {
        /// <summary>
        /// RaisePropertyChanged is inherited from INotifyPropertyChangedImpl; Id and Name raise it
        /// on every set.
        /// </summary>
        private string _id = "";
        private string _name = "";
        /// <summary>
        /// Both collections are created with the object and have no setters, so callers change
        /// their contents in place.
        /// </summary>
        private SortDescriptionCollection _sortDescriptions = new SortDescriptionCollection();
        private ObservableCollection<GroupDescription> _groupDescriptions = new ObservableCollection<GroupDescription>();

        public StatusSortGroup() { }
        public StatusSortGroup(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id
        {
            get
            {
                return _id;
            }
            set
            {
                _id = value;
                RaisePropertyChanged("Id");
            }
        }

        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
                RaisePropertyChanged("Name");
            }
        }

        public SortDescriptionCollection SortDescriptions
        {
            get
            {
                return _sortDescriptions;
            }
        }

        public ObservableCollection<GroupDescription> GroupDescriptions
        {
            get
            {
                return _groupDescriptions;
            }
        }
    }

    /// <summary>
    /// Adds no members to ObservableCollection&lt;StatusSortGroup&gt;; it only gives that
    /// collection type its own name.
    /// </summary>
    public class StatusSortGroupCollection : ObservableCollection<StatusSortGroup>
    { }
}

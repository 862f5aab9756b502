/*
 * Keeps a single shared session object on top of YahooBuddyNetwork that drives sign-in and
 * sign-out, builds the buddy list and group names from the network's groups, and routes new
 * channels into Conversations. AttemptLogin starts the login and sets Mode to LogonInProgress; the
 * base network then calls OnLoggedIn, which reads cookies, builds DiabloUser entries in _allUsers
 * and a new DiabloMyself, assigns CurrentUser, starts the pinger and replays messages captured
 * during logon. Sign-out returns through OnLoggedOff or OnLogoffFailed, and a failed ping turns it
 * into a forced logout. Empty groups survive as static placeholder users, and a static
 * DispatcherTimer polls the last input time to switch the current user between idle and active.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Xml;
using System.Xml.Serialization;

using Yahoo.SearchAPI;
using Yahoo.WebServices;
using YMAOManaged;

using Yahoo.Shared;
using Yahoo.Messenger.SelreVio.Preferences;
using TraceSwitch = Yahoo.Shared.OSUtils.TraceSwitch;

namespace Yahoo.Messenger.SelreVio
{
    /// <summary>
    /// Both a network (it overrides the base On* callbacks) and a bindable model
    /// (INotifyPropertyChanged), so UI code binds to its properties while the base class feeds it
    /// protocol events. Reach the instance through Current, because the constructor is protected.
    /// </summary>
    public class SessionManager : YahooBuddyNetwork, System.ComponentModel.INotifyPropertyChanged, IDisposable
    {


        #region data members
        /// <summary>
        /// Read by AttemptLogin, AttemptLogoff and FindOrCreateChannel&lt;T&gt;. While it is false,
        /// no DiabloVoiceNetwork is created and media channels cannot be requested.
        /// </summary>
        public static bool VoiceEnabled = false;
        /// <summary>
        /// Backing field for Current. It is filled on first access and never reset in this class.
        /// </summary>
        private static SessionManager _SessionManager = null;

        /// <summary>
        /// All open conversations. It is emptied each time CurrentUser is assigned, and it is
        /// locked rather than emptied on a forced logout so that a relogin to the same account can
        /// reopen it.
        /// </summary>
        private ConversationCollection _conversations = new ConversationCollection();
        /// <summary>
        /// Holds the last value produced by UpdateResetCookieUrl. It stays empty until the token
        /// generator reports its first Token change.
        /// </summary>
        private string _cookieResetUrl = String.Empty;
        /// <summary>
        /// Format string whose {0} placeholder receives LoginTokenGenerator.Token in
        /// UpdateResetCookieUrl.
        /// </summary>
        private const string RESET_COOKIE_URL_FORMAT = "https://login.example/config/reset_cookies_token?.token={0}&.done=";
        /// <summary>
        /// Static map from group name to the placeholder DiabloUser that keeps that group
        /// populated. It is created lazily by StoreEmptyGroup, so every reader must allow for null.
        /// </summary>
        public static Dictionary<String, DiabloUser> _emptyGroups = null;
        /// <summary>
        /// Keep-alive checker. It is started at the end of OnLoggedIn and stopped on logoff, logoff
        /// failure and login failure; its failure forces a logout.
        /// </summary>
        private Pinger _pinger;

        /// <summary>
        /// Lifecycle of the session. AttemptLogin sets LogonInProgress, OnLoggedIn and the
        /// CurrentUser setter set LoggedOn, AttemptLogoff sets LogoffInProgress, and the logoff,
        /// failure and login-failure handlers set LoggedOff.
        /// </summary>
        public enum LoginMode
        {
            LogonInProgress,
            LogoffInProgress,
            LoggedOff,
            LoggedOn
        }

        /// <summary>
        /// Starts as LoggedOff, so ConfigureServersUsingUrlFeed accepts cached URL feeds before the
        /// first login.
        /// </summary>
        private SessionManager.LoginMode _loginMode = LoginMode.LoggedOff;

        /// <summary>
        /// Buffers IM messages that arrive on channels opened while logon is still in progress,
        /// then replays them once OnLoggedIn has built the buddy list. Call order is
        /// AddChannelToSlurp for each channel, then SpewMessages, then StopSlurping.
        /// </summary>
        private class OfflineMessageChannelRecorderHackDaddy
        {
            private SessionManager _sm;
            private List<IChannel> _channels;
            private List<MessageHolder> _slurpedMessages;

            /// <summary>
            /// Pairs a captured message with the unique user id of the channel's other party, so
            /// that SpewMessages can look up the buddy after login.
            /// </summary>
            public struct MessageHolder
            {
                public IIMMessage message;
                public string uuid;
            }

            /// <summary>
            /// The SessionManager reference is needed later to resolve buddies and conversations
            /// when messages are replayed.
            /// </summary>
            public OfflineMessageChannelRecorderHackDaddy(SessionManager sm)
            {
                _sm = sm;
                _channels = new List<IChannel>();
                _slurpedMessages = new List<MessageHolder>();
            }

            /// <summary>
            /// Subscribes to the channel's MessageReceived and remembers the channel so that
            /// StopSlurping can unsubscribe it again.
            /// </summary>
            public void AddChannelToSlurp(IChannel channel)
            {
                _channels.Add(channel);
                channel.MessageReceived += new EventHandler<MessageReceivedArgs>(channel_MessageReceived);
            }

            /// <summary>
            /// Replays captured messages in arrival order. Each message is delivered only if
            /// FindBuddy (which may create a DiabloUser) and FindOrCreateConversation both return
            /// non-null; otherwise it is silently dropped.
            /// </summary>
            public void SpewMessages()
            {
                foreach (MessageHolder h in _slurpedMessages)
                {
                    // Passing true lets the lookup create a DiabloUser for senders who are not on
                    // the buddy list yet.
                    DiabloUser du = _sm.FindBuddy(h.uuid, true);
                    if (du != null)
                    {
                        // Passing true marks the conversation as incoming, which matches how these
                        // messages arrived.
                        Conversation c = _sm.Conversations.FindOrCreateConversation(du, true);
                        if (c != null)
                            c.ReceiveIMessage(h.message);
                    }
                }
            }

            /// <summary>
            /// Detaching matters: without it, these channels would keep adding messages to
            /// _slurpedMessages after the holder has been discarded.
            /// </summary>
            public void StopSlurping()
            {
                foreach (IChannel c in _channels)
                {
                    // Removing a freshly created delegate works because delegate equality compares
                    // the target and the method, not the instance.
                    c.MessageReceived -= new EventHandler<MessageReceivedArgs>(channel_MessageReceived);
                }
                _channels.Clear();
            }

            /// <summary>
            /// Exposes the live list rather than a copy, so callers see later additions.
            /// </summary>
            public List<MessageHolder> SlurpedMessages { get { return _slurpedMessages; } }

            /// <summary>
            /// Only YahooIMChannel senders carrying an IIMMessage are captured; file-transfer and
            /// other channel or message types are ignored here.
            /// </summary>
            private void channel_MessageReceived(object sender, MessageReceivedArgs e)
            {
                // The channel is taken from the event args, not from sender.
                YahooIMChannel channel = e.channel as YahooIMChannel;
                IIMMessage message = e.message as IIMMessage;
                if (channel != null && message != null)
                {
                    MessageHolder mh = new MessageHolder();
                    mh.message = message;
                    // The user's uniqueUserId is stored rather than the user object, because
                    // SpewMessages resolves it through FindBuddy(string, bool) after login.
                    mh.uuid = channel.user.uniqueUserId;
                    _slurpedMessages.Add(mh);
                }
            }

        }

        /// <summary>
        /// Non-null only between the first new channel seen during LogonInProgress and the end of
        /// OnLoggedIn, which replays the messages and clears the field.
        /// </summary>
        private OfflineMessageChannelRecorderHackDaddy _offlineMessageSlurper;

        private DiabloMyself _currentUser;
        private DiabloVoiceNetwork _voiceNetwork;

        private StatusMessages _defaultStatusItems;
        private LoginTokenGenerator _loginTokenGenerator;
        StatusSortGroupCollection _statusSortGroupCollection;

        /// <summary>
        /// Unique user id of the last account that completed login. OnLoggedIn compares it against
        /// the new account to decide whether locked conversations survive a relogin.
        /// </summary>
        private string _lastUUIDLoggedIn = "";

        /// <summary>
        /// Every DiabloUser this manager has handed out, keyed by unique user id and group. Unlike
        /// CurrentUser.Buddies, it is also filled by FindBuddyInGroup lookups that create users who
        /// are not on the buddy list.
        /// </summary>
        private BuddyCollection _allUsers = new BuddyCollection();
        private AddressBookSearchService _addressService;
        private YahooAddressBook _addressBook;
        /// <summary>
        /// Assigned through the GroupNames setter, so change notifications stay attached to
        /// whichever manager is current.
        /// </summary>
        private GroupNameManager _groupNames;

        /// <summary>
        /// Created lazily through the ContentManager property. It is initialized twice per login:
        /// once before login from the cache, and again after login with the user id and cache key.
        /// </summary>
        private YMAOManaged.IContentManager _contentManager;
        private static string ContentManagerOS = "vista";
        private static string ContentManagerVersion = "1.0.0.0";
        /// <summary>
        /// Content types registered for the "filters" and "urls" feeds. The names match the keys
        /// passed to getContentFromCache.
        /// </summary>
        private IContentType _fct = new ContentType("filters", true, false, false, false, "filter");
        private IContentType _uct = new ContentType("urls", true, false, false, false, "url");
        /// <summary>
        /// Hash of the last filter text that was applied. It starts at 0, and the Filters setter
        /// skips setFilters when a new value hashes the same.
        /// </summary>
        private int _lastFiltersHashCode;
        #endregion

        #region constructor and global (sort of) singelton
        /// <summary>
        /// Wires the base network's events and channel-provider events to this instance, builds the
        /// four buddy sort options, and configures the pinger. No network call is made here.
        /// </summary>
        protected SessionManager()
        {
            // Assigned through the property so that the Token change handler is attached; that
            // handler is what later fills ResetCookieUrl.
            LoginTokenGenerator = new LoginTokenGenerator();

            // Needs Application.Current with resources loaded. If the resource is missing or of
            // another type, DefaultStatusItems stays null.
            DefaultStatusItems = Application.Current.TryFindResource("DefaultStatusItems") as StatusMessages;

            // Hook up to our internal events
            this.BuddyAddAccepted += new EventHandler<BuddyAddAcceptedArgs>(SessionManager_BuddyAddAccepted);
            // These base events are hooked to empty handlers. The real work happens in the
            // overridden On* methods further down.
            this.BuddyAddDenied += new EventHandler<BuddyAddDeniedArgs>(SessionManager_BuddyAddDenied);
            this.BuddyAdded += new EventHandler<BuddyAddedArgs>(SessionManager_BuddyAdded);
            this.BuddyAddRequested += new EventHandler<BuddyAddRequestedArgs>(SessionManager_BuddyAddRequested);
            this.BuddyMoved += new EventHandler<BuddyMovedArgs>(SessionManager_BuddyMoved);
            this.BuddyRemoved += new EventHandler<BuddyRemovedArgs>(SessionManager_BuddyRemoved);
            this.LoggedIn += new EventHandler<LoggedInArgs>(SessionManager_LoggedIn);
            this.LoggedOff += new EventHandler<LoggedOffArgs>(SessionManager_LoggedOff);
            this.LoginFailed += new EventHandler<LoginFailedArgs>(SessionManager_LoginFailed);
            this.LogoffFailed += new EventHandler<LogoffFailedArgs>(SessionManager_LogoffFailed);
            this.UserPropertyChanged += new EventHandler<UserPropertyChangedArgs>(SessionManager_UserPropertyChanged);
            this.AddressBookChanged += new EventHandler<AddressBookChangedArgs>(SessionManager_AddressBookupdated);

            // Both the IM and file-transfer providers feed the same handler, so new channels of
            // either kind pass through SessionManager_NewChannel. Media providers are hooked
            // later, in _voiceNetwork_LoggedIn.
            base.getYahooIMChannelProvider().NewChannel += new EventHandler<NewChannelArgs>(SessionManager_NewChannel);
            base.getYahooIMChannelProvider().NewChannelError += new EventHandler<NewChannelErrorArgs>(SessionManager_NewChannelError);
            base.getYahooFileTransferChannelProvider().NewChannel += new EventHandler<NewChannelArgs>(SessionManager_NewChannel);
            base.getYahooFileTransferChannelProvider().NewChannelError += new EventHandler<NewChannelErrorArgs>(SessionManager_NewChannelError);
            // Initialize our default buddy sort options
            StatusSortGroup group = new StatusSortGroup("alpha", "Alphabetical");
            // Each StatusSortGroup applies its SortDescriptions in the order they are added, so
            // later entries only break ties left by earlier ones.
            group.SortDescriptions.Add(new System.ComponentModel.SortDescription("DisplayText", System.ComponentModel.ListSortDirection.Ascending));
            StatusSortGroupItems.Add(group);

            group = new StatusSortGroup("popularity", "Popularity");
            // For example, two buddies with equal InteractionTime fall back to ascending
            // DisplayText, so "Ann" sorts before "Bob".
            group.SortDescriptions.Add(new System.ComponentModel.SortDescription("InteractionTime", System.ComponentModel.ListSortDirection.Descending));
            group.SortDescriptions.Add(new System.ComponentModel.SortDescription("DisplayText", System.ComponentModel.ListSortDirection.Ascending));
            StatusSortGroupItems.Add(group);

            group = new StatusSortGroup("presence", "Online presence");
            // Sorts on the nested Status.AwayStatusOrdinal path, in descending order, and then by
            // name.
            group.SortDescriptions.Add(new System.ComponentModel.SortDescription("Status.AwayStatusOrdinal", System.ComponentModel.ListSortDirection.Descending));
            group.SortDescriptions.Add(new System.ComponentModel.SortDescription("DisplayText", System.ComponentModel.ListSortDirection.Ascending));
            StatusSortGroupItems.Add(group);

            group = new StatusSortGroup("statusmsg", "Newest status message");
            // Entries whose Status.IsLinkUrl is true sort first, then the most recent
            // StatusChangedTime, then DisplayText.
            group.SortDescriptions.Add(new System.ComponentModel.SortDescription("Status.IsLinkUrl", System.ComponentModel.ListSortDirection.Descending));
            group.SortDescriptions.Add(new System.ComponentModel.SortDescription("StatusChangedTime", System.ComponentModel.ListSortDirection.Descending));
            group.SortDescriptions.Add(new System.ComponentModel.SortDescription("DisplayText", System.ComponentModel.ListSortDirection.Ascending));
            StatusSortGroupItems.Add(group);

            // Create the pinger and initialize default values
            _pinger = new Pinger();
            // The pinger's own members decide what FailImmediately false means for how failures
            // are reported.
            _pinger.FailImmediately = false;
            // A ping every 10 seconds, each with a 2-second time limit, per the unit notes beside
            // these values.
            _pinger.Rate = 10;   // secs
            _pinger.TTL = 2;    // secs

        }

        /// <summary>
        /// Empty handler, like the others down to SessionManager_LoggedIn. They keep the
        /// subscriptions made in the constructor valid without doing any work.
        /// </summary>
        void SessionManager_AddressBookupdated(object sender, AddressBookChangedArgs e)
        {

        }

        void SessionManager_UserPropertyChanged(object sender, UserPropertyChangedArgs e)
        {
        }

        void SessionManager_BuddyRemoved(object sender, BuddyRemovedArgs e)
        {
        }

        void SessionManager_BuddyMoved(object sender, BuddyMovedArgs e)
        {
        }

        void SessionManager_BuddyAddRequested(object sender, BuddyAddRequestedArgs e)
        {
        }

        void SessionManager_BuddyAdded(object sender, BuddyAddedArgs e)
        {
        }

        void SessionManager_BuddyAddDenied(object sender, BuddyAddDeniedArgs e)
        {
        }

        void SessionManager_BuddyAddAccepted(object sender, BuddyAddAcceptedArgs e)
        {
        }
        void SessionManager_LoginFailed(object sender, LoginFailedArgs e)
        {
        }
        void SessionManager_LogoffFailed(object sender, LogoffFailedArgs e)
        {
        }
        void SessionManager_LoggedOff(object sender, LoggedOffArgs e)
        {
        }
        void SessionManager_LoggedIn(object sender, LoggedInArgs e)
        {
        }
        /// <summary>
        /// Handles new channels from the IM, file-transfer and, after voice login, media providers.
        /// During logon the channel is only recorded; afterwards it opens a conversation when it is
        /// incoming or a file transfer.
        /// </summary>
        void SessionManager_NewChannel(object sender, NewChannelArgs e)
        {
            // snag conversations (and the associated messages) that appear
            // while the logon is still in progress
            if (this.Mode == SessionManager.LoginMode.LogonInProgress)
            {
                // The recorder is created on the first channel seen during logon. OnLoggedIn later
                // replays its messages and sets it back to null.
                if (_offlineMessageSlurper == null)
                    _offlineMessageSlurper = new OfflineMessageChannelRecorderHackDaddy(this);
                // Returning right after recording keeps conversations from being created before
                // CurrentUser and the buddy list exist.
                _offlineMessageSlurper.AddChannelToSlurp(e.channel);

                return;
            }

            // otherwise - add the conversation if it's an incoming file transfer
            // or if it's any incoming conversation

            if ((e.isIncoming) || (e.channel is YahooFileTransferChannel))
            {
                // For outgoing IM channels nothing is opened here; this branch covers incoming
                // channels of any kind and every file-transfer channel.
                DiabloUser du = Conversation.GetOtherPartyFromChannel(e.channel);
                this.Conversations.FindOrCreateConversation(du, e.isIncoming);
            }
        }

        void SessionManager_NewChannelError(object sender, NewChannelErrorArgs e)
        {
        }

        /// <summary>
        /// Explicit interface implementation, so it is reached only through an IDisposable
        /// reference. It saves the current user's settings, disposes and drops the token generator,
        /// and shuts down voice through the VoiceNetwork setter.
        /// </summary>
        void IDisposable.Dispose()
        {
            if (CurrentUser != null)
                CurrentUser.SaveSettings();
            // LoginTokenGenerator is assumed to be non-null here; after this call the property is
            // null, and a second Dispose would reach a null reference.
            LoginTokenGenerator.Dispose();
            LoginTokenGenerator = null;
            // Going through the setter detaches voice handlers and calls Shutdown on the old
            // network.
            VoiceNetwork = null;

            // Detached only if the AddressBook property was ever read, since the book is created
            // lazily there.
            if (_addressBook != null)
                _addressBook.RequestComplete -= new EventHandler<Yahoo.WebServices.RequestCompleteEventArgs>(_addressBook_RequestComplete);

            _addressBook = null;
        }
        /// <summary>
        /// Lazily created shared instance. The null check is not guarded by a lock.
        /// </summary>
        public static SessionManager Current
        {
            get
            {
                // First access runs the constructor, which needs Application.Current for resource
                // lookup.
                if (_SessionManager == null)
                {
                    _SessionManager = new SessionManager();
                }

                return _SessionManager;
            }
        }

        /// <summary>
        /// Swapping the signed-in user: the setter saves and detaches the old user, raises
        /// PreviewCurrentUserChanged with the old user, attaches and loads the new one, sets Mode
        /// from the new user's status, clears Conversations and raises the change notifications.
        /// </summary>
        public DiabloMyself CurrentUser
        {
            get { return _currentUser; }
            set
            {
                // Settings are saved before the preview event, so preview listeners see the
                // outgoing user's settings already persisted.
                if (_currentUser != null)
                {
                    _currentUser.PropertyChanged -= new System.ComponentModel.PropertyChangedEventHandler(OnCurrentUserPropertyChanged);
                    _currentUser.SaveSettings();
                }
                // Raised even when the value does not change, and even when both old and new are
                // null.
                RaiseEvent_PreviewCurrentUserChanged(_currentUser);
                _currentUser = value;
                // Clearing the user also drops the voice network through its setter, which shuts
                // it down.
                if (_currentUser == null)
                {
                    if (VoiceNetwork != null)
                        VoiceNetwork = null;
                }
                else
                {
                    _currentUser.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(OnCurrentUserPropertyChanged);
                    _currentUser.LoadSettings();
                    // For example, a user whose Status is non-null and whose IsOnline is true puts
                    // Mode into LoggedOn; any other new user puts Mode into LoggedOff.
                    this.Mode = (_currentUser.Status != null) && (_currentUser.IsOnline) ? SessionManager.LoginMode.LoggedOn : SessionManager.LoginMode.LoggedOff;
                }

                // Runs on every assignment, including assigning the same user again.
                Conversations.Clear();
                RaisePropertyChanged("CurrentUser");
                RaiseEvent_CurrentUserChanged(_currentUser);

                // Preferences are unbound only on sign-out. On sign-in, OnLoggedIn sets
                // PreferencesController.CurrentUser before assigning this property.
                if (_currentUser == null)
                {
                    PreferencesController.CurrentUser = null;
                }
            }
        }

        /// <summary>
        /// The setter has protected access, so outside code cannot replace the voice network.
        /// </summary>
        public DiabloVoiceNetwork VoiceNetwork
        {
            get { return _voiceNetwork; }

            protected set
            {
                // The same instance is ignored. A different one shuts down the previous network
                // and detaches its handlers before the new one is stored.
                if (_voiceNetwork != value)
                {
                    // Removing the media handlers is harmless even if voice never logged in,
                    // because removing an unattached delegate does nothing.
                    if (_voiceNetwork != null)
                    {
                        _voiceNetwork.LoggedIn -= new EventHandler<LoggedInArgs>(_voiceNetwork_LoggedIn);
                        // These handlers were attached only in _voiceNetwork_LoggedIn.
                        _voiceNetwork.getYahooMediaChannelProvider().NewChannel -= new EventHandler<NewChannelArgs>(SessionManager_NewChannel);
                        _voiceNetwork.getYahooMediaChannelProvider().NewChannelError -= new EventHandler<NewChannelErrorArgs>(SessionManager_NewChannelError);
                        _voiceNetwork.Shutdown();
                        _voiceNetwork = null;
                    }
                    // Only LoggedIn is hooked here. Media channel events are wired after the voice
                    // login succeeds.
                    _voiceNetwork = value;
                    if (_voiceNetwork != null)
                    {
                        _voiceNetwork.LoggedIn += new EventHandler<LoggedInArgs>(_voiceNetwork_LoggedIn);
                    }
                    RaisePropertyChanged("VoiceNetwork");
                }
            }
        }

        /// <summary>
        /// Attaches the media provider's channel events once voice signs in, so media channels join
        /// the same SessionManager_NewChannel path as IM and file transfer.
        /// </summary>
        void _voiceNetwork_LoggedIn(object sender, LoggedInArgs e)
        {
            // Each voice login adds another subscription. The VoiceNetwork setter removes a single
            // pair when the network is replaced.
            _voiceNetwork.getYahooMediaChannelProvider().NewChannel += new EventHandler<NewChannelArgs>(SessionManager_NewChannel);
            _voiceNetwork.getYahooMediaChannelProvider().NewChannelError += new EventHandler<NewChannelErrorArgs>(SessionManager_NewChannelError);
        }

        #endregion

        /// <summary>
        /// Raises PropertyChanged only when the reference differs.
        /// </summary>
        public StatusMessages DefaultStatusItems
        {
            get { return _defaultStatusItems; }
            set
            {
                if (_defaultStatusItems != value)
                {
                    _defaultStatusItems = value;
                    RaisePropertyChanged("DefaultStatusItems");
                }
            }
        }

        /// <summary>
        /// Read-only reference. Callers mutate the collection itself rather than replacing it.
        /// </summary>
        public ConversationCollection Conversations
        {
            get { return _conversations; }
        }

        /// <summary>
        /// Raises PropertyChanged only when the string differs. Normally it is set by
        /// UpdateResetCookieUrl.
        /// </summary>
        public string ResetCookieUrl
        {
            set
            {
                if (_cookieResetUrl != value)
                {
                    _cookieResetUrl = value;
                    RaisePropertyChanged("ResetCookieUrl");
                }
            }

            get { return _cookieResetUrl; }
        }

        /// <summary>
        /// Called whenever the token generator reports a Token change, so the URL always embeds the
        /// newest token.
        /// </summary>
        private void UpdateResetCookieUrl()
        {
            // For example, a token "abc" fills the {0} slot after the token parameter, and the URL
            // ends with an empty done parameter.
            ResetCookieUrl = String.Format(RESET_COOKIE_URL_FORMAT, LoginTokenGenerator.Token);
        }

        /// <summary>
        /// The setter moves the PropertyChanged subscription from the old generator to the new one,
        /// so only the active generator can rewrite ResetCookieUrl.
        /// </summary>
        protected Yahoo.Shared.LoginTokenGenerator LoginTokenGenerator
        {
            set
            {
                // Assigning null, as Dispose does, just detaches.
                if (_loginTokenGenerator != value)
                {
                    if (_loginTokenGenerator != null)
                    {
                        _loginTokenGenerator.PropertyChanged -= new System.ComponentModel.PropertyChangedEventHandler(LoginTokenGenerator_PropertyChanged);
                    }
                    _loginTokenGenerator = value;
                    if (_loginTokenGenerator != null)
                    {
                        _loginTokenGenerator.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(LoginTokenGenerator_PropertyChanged);
                    }
                }
            }

            get { return _loginTokenGenerator; }
        }

        /// <summary>
        /// Only the "Token" property triggers work. Other property names from the generator are
        /// ignored.
        /// </summary>
        void LoginTokenGenerator_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "Token":
                    {
                        UpdateResetCookieUrl();
                    }
                    break;
            }
        }

        #region Sorting Statuses
        /// <summary>
        /// Every set raises PropertyChanged, even when the value is unchanged.
        /// </summary>
        public LoginMode Mode
        {
            get { return _loginMode; }
            // There is no equality check, so assigning the same mode still notifies bindings.
            set { _loginMode = value; RaisePropertyChanged("Mode"); }
        }


        /// <summary>
        /// Created on first access. The constructor fills it with the four sort options through
        /// this getter.
        /// </summary>
        public StatusSortGroupCollection StatusSortGroupItems
        {
            get
            {
                if (_statusSortGroupCollection == null)
                    _statusSortGroupCollection = new StatusSortGroupCollection();
                return _statusSortGroupCollection;
            }

        }

        #endregion

        #region searching and address book
        /// <summary>
        /// Created on first access, with SearchComplete attached only once. OnLoggedIn calls
        /// DoSearch on it after each login.
        /// </summary>
        protected AddressBookSearchService AddressBookService
        {
            get
            {
                if (_addressService == null)
                {
                    _addressService = new AddressBookSearchService();
                    _addressService.SearchComplete += new EventHandler<Yahoo.SearchAPI.SearchCompleteEventArgs>(_addressService_SearchComplete);
                }

                return _addressService;
            }
        }


        /// <summary>
        /// Copies address-book fields onto each buddy whose id appears in the results, then updates
        /// the current user's nickname. BatchOperationPending and BatchOperationComplete bracket
        /// the updates, so listeners can defer refreshing until all changes are in.
        /// </summary>
        void _addressService_SearchComplete(object sender, Yahoo.SearchAPI.SearchCompleteEventArgs e)
        {
            AddressBookSearchResultSet set = e.Results as AddressBookSearchResultSet;
            if (set != null)
            {
                if (CurrentUser != null)
                {
                    // Nothing is raised if the results are of another type or nobody is signed in.
                    RaiseEvent_BatchOperationPending();

                    AddressBookSearchResult abr = null;

                    // update buddy full names and nicknames from the server
                    foreach (DiabloUser du in CurrentUser.Buddies)
                    {
                        // The result set is indexed by buddy Id. A null entry means the server has
                        // no record for that id, and that buddy is left untouched.
                        abr = set.Items[du.Id];
                        if (abr != null)
                        {
                            du.FullName = abr.FullName;
                            du.Nickname = abr.Nickname;
                            du.HomePhone = abr.HomePhone;
                            du.WorkPhone = abr.WorkPhone;
                            du.MobilePhone = abr.MobilePhone;
                            du.OtherPhone = abr.OtherPhone;
                            du.ContactId = abr.ContactId;
                        }
                    }
                    // The current user only receives a nickname, and only when it is non-null and
                    // non-empty, so an empty server value cannot blank the local one.
                    abr = set.Items[CurrentUser.Id];
                    if (abr != null)
                        if ((abr.Nickname != null) && (abr.Nickname != ""))
                            CurrentUser.Nickname = abr.Nickname;

                    RaiseEvent_BatchOperationComplete();

                }
            }

        }

        /// <summary>
        /// Created on first access, using CurrentUser.Id, so it must not be read before sign-in.
        /// The session cookies are pushed into WebServiceBase at creation only.
        /// </summary>
        public Yahoo.WebServices.YahooAddressBook AddressBook
        {
            get
            {
                // Later cookie changes do not reach an address book that already exists, because
                // the setup runs only inside this null check.
                if (_addressBook == null)
                {
                    _addressBook = new YahooAddressBook();
                    // CurrentUser is dereferenced without a check.
                    _addressBook.CurrentUserYID = CurrentUser.Id;

                    string cookieY = "", cookieT = "";
                    // The returned YCPError is ignored; if the call fails, empty cookie strings
                    // are passed on.
                    getCookies(ref cookieY, ref cookieT);
                    Yahoo.WebServices.WebServiceBase.SetCookies(cookieY, cookieT);

                    // Detached again in Dispose.
                    _addressBook.RequestComplete += new EventHandler<Yahoo.WebServices.RequestCompleteEventArgs>(_addressBook_RequestComplete);
                }

                return _addressBook;
            }
        }

        /// <summary>
        /// Handles the reply to an add or get request. Only the first result item is inspected. A
        /// successful reply with a real contact id is copied onto the matching buddy; an "identical
        /// ID exists" error fetches that contact; any other error text is cleared.
        /// </summary>
        void _addressBook_RequestComplete(object sender, Yahoo.WebServices.RequestCompleteEventArgs e)
        {
            YahooAddressBookResultSet set = e.Results as YahooAddressBookResultSet;
            if (set != null)
            {
                // Indexing position 0 assumes the result set has at least one item slot.
                if (set.Items[0] == null)
                {
                    return;
                }

                // An empty AddContactError string counts as success.
                if (set.Items[0].AddContactError == string.Empty)
                {
                    if (set.Items[0].YahooId != null)
                    {
                        DiabloUser du = FindBuddy(set.Items[0].YahooId, "yahoo", false);
                        // if this returns data that was valid, the user contacts would have been updated already
                        if (du != null)
                        {
                            // A ContactId of "0" is treated as no contact, and in that case
                            // nothing is copied.
                            if (set.Items[0].ContactId != "0")
                            {
                                du.ContactId = set.Items[0].ContactId;
                                du.FullName = set.Items[0].FullName;
                                du.Nickname = set.Items[0].Nickname;
                                return;
                            }
                        }
                    }

                }
                else
                {
                    // The duplicate case is detected by comparing exact server text, so any change
                    // in that wording routes the reply to the branch that clears the error.
                    if (set.Items[0].AddContactError == "Contact with identical Yahoo! ID exists")
                    {
                        // get the user who we were trying to add, if they exist already
                        // if they do not exist, this will trigger the notice to come down
                        // -- the notice will be parsed in OnAddressBookChanged
                        AddressBook.GetContact(set.Items[0].YahooId);
                    }
                    else
                    {
                        // on any other error, clear the error state
                        set.Items[0].AddContactError = string.Empty;
                    }
                }
            }
        }

        #endregion

        #region exposed group methods
        /// <summary>
        /// Excluded from XML serialization. The setter moves CollectionChanged from the old manager
        /// to the new one so any change re-raises GroupNames.
        /// </summary>
        [XmlIgnore]
        public GroupNameManager GroupNames
        {
            get
            {

                return _groupNames;
            }
            set
            {
                if (_groupNames != value)
                {
                    if (_groupNames != null)
                    {
                        _groupNames.CollectionChanged -= new NotifyCollectionChangedEventHandler(_groupNames_CollectionChanged);
                    }
                    _groupNames = value;
                    if (_groupNames != null)
                    {
                        _groupNames.CollectionChanged += new NotifyCollectionChangedEventHandler(_groupNames_CollectionChanged);
                    }
                    RaisePropertyChanged("GroupNames");
                }
            }
        }

        /// <summary>
        /// Any add, remove or reset in the collection is reported as a change of the whole
        /// GroupNames property.
        /// </summary>
        void _groupNames_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            RaisePropertyChanged("GroupNames");
        }

        /// <summary>
        /// Returns the placeholder stored for groupName, or null when there is none or no group has
        /// been stored yet.
        /// </summary>
        public static DiabloUser GetPlaceholderUser(String groupName)
        {
            if (_emptyGroups != null && _emptyGroups.ContainsKey(groupName))
                return (_emptyGroups[groupName]);

            return (null);
        }

        /// <summary>
        /// True only when StoreEmptyGroup has stored a placeholder for this name and it has not
        /// been removed since.
        /// </summary>
        public static bool IsEmptyGroup(String groupName)
        {
            return (_emptyGroups != null && _emptyGroups.ContainsKey(groupName));
        }

        /// <summary>
        /// Keeps an empty group in the buddy list by adding a placeholder DiabloUser for it. It
        /// needs Current.GroupNames and Current.CurrentUser to be non-null, since both are
        /// dereferenced after the checks.
        /// </summary>
        public static void StoreEmptyGroup(String groupName)
        {
            // Null or empty names are traced and skipped.
            if (String.IsNullOrEmpty(groupName))
            {
                System.Diagnostics.Trace.WriteLineIf(TraceSwitch.TraceError, "attempt to add a group with a NULL or empty name");
                return;
            }
            else if (_emptyGroups != null && _emptyGroups.ContainsKey(groupName))
            {
                // A name that already has a placeholder is traced and skipped, so each group gets
                // at most one placeholder.
                System.Diagnostics.Trace.WriteLineIf(TraceSwitch.TraceError, String.Format("attempt to add existing group {0}", groupName));
                return;
            }

            // Every placeholder carries IsPlaceholder true and the target GroupName, which is how
            // group membership is expressed in CurrentUser.Buddies.
            DiabloUser placeholderUser = new DiabloUser("placeholder", "yahoo");
            placeholderUser.IsPlaceholder = true;
            placeholderUser.GroupName = groupName;
            placeholderUser.Status = new StatusMessage("placeholder", StatusMessage.Indicator.Busy); // never really displayed
            placeholderUser.Id = "ytestuser";

            // The dictionary is created only when the first placeholder is stored.
            if (_emptyGroups == null)
                _emptyGroups = new Dictionary<String, DiabloUser>();

            // The placeholder is stored before it is published, so IsEmptyGroup is already true
            // when collection listeners run.
            _emptyGroups[groupName] = placeholderUser;
            // The name is added to GroupNames and the placeholder to the buddy list, so the group
            // has both a name and a member.
            SessionManager.Current.GroupNames.Add(groupName);
            SessionManager.Current.CurrentUser.Buddies.Add(placeholderUser);
        }

        /// <summary>
        /// Called after a buddy leaves a group, to decide whether the group needs a placeholder.
        /// </summary>
        public static void StoreEmptyGroupIfNecessary(IBuddyGroup group, DiabloUser du)
        {
            if (group == null || du == null)
                return;

            UserCollection users = group.getBuddiesInGroup();

            // The group counts as empty when it has no users, or when its only user equals
            // du.BaseUser. For example, a group holding just the departing buddy still counts as
            // empty.
            if (users.Count == 0 || (users.Count == 1 && users[0].Equals(du.BaseUser)))
                StoreEmptyGroup(group.GroupName);
        }

        /// <summary>
        /// Convenience overload that also removes the name from GroupNames.
        /// </summary>
        public static void RemoveEmptyGroup(String groupName)
        {
            RemoveEmptyGroup(groupName, true);
        }

        /// <summary>
        /// Acts only when a placeholder exists, so real groups are never removed through this path.
        /// </summary>
        public static void RemoveEmptyGroup(String groupName, bool bRemoveFromMasterListOfNames)
        {
            if (IsEmptyGroup(groupName))
            {
                RemoveGroup(groupName, bRemoveFromMasterListOfNames);
            }
        }

        /// <summary>
        /// Removes the placeholder if there is one. Then, when the flag is true, it removes the
        /// name from GroupNames even for groups that never had a placeholder.
        /// </summary>
        public static void RemoveGroup(String groupName, bool bRemoveFromMasterListOfNames)
        {
            // The placeholder leaves the buddy list before it leaves the dictionary.
            if (IsEmptyGroup(groupName))
            {
                SessionManager.Current.CurrentUser.Buddies.Remove(_emptyGroups[groupName]);
                _emptyGroups.Remove(groupName);
            }

            // Passing false keeps the name, as AttemptBuddyMove does when a placeholder group
            // gains a real member.
            if (bRemoveFromMasterListOfNames)
                SessionManager.Current.GroupNames.Remove(groupName);
        }
        #endregion

        #region Events
        /// <summary>
        /// Standard binding notification. RaisePropertyChanged("") is used in OnBuddyRemoved to
        /// mark every property as changed.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected void RaisePropertyChanged(string propName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propName));
        }

        /// <summary>
        /// PreviewLoggedOn is raised before Mode and CurrentUser change in OnLoggedIn; LoggedOn is
        /// raised after CurrentUser has been assigned.
        /// </summary>
        public event EventHandler<LoginEventArgs> PreviewLoggedOn;
        public event EventHandler<LoginEventArgs> LoggedOn;
        /// <summary>
        /// Dereferences dm for the trace text, so it must not be called with null.
        /// </summary>
        protected void RaiseEvent_PreviewLoggedOn(DiabloMyself dm)
        {
            System.Diagnostics.Trace.WriteLineIf(TraceSwitch.TraceVerbose, String.Format("{0} preview logged on", dm.DisplayText));
            if (PreviewLoggedOn != null)
                PreviewLoggedOn(this, new LoginEventArgs(dm));
        }

        /// <summary>
        /// apply an update based upon a schedule
        /// </summary>
        protected bool NeedUpdateYm()
        {
            // if we have called once during this session, do not call again.

            if (bYUpdaterCalled==true)
                return false;

            // set it to true here.
            bYUpdaterCalled=true;

            // 5 days in 100 nanosecond ticks - default
            long updateIntervalInTicks = 5L * 24L * 60L * 60L * 1000L * 10000L;

            // override with config (interval given in hours).
            if (YUrlConfig.Instance.UpdateInterval >= 0)
                  updateIntervalInTicks = 60L * 60L * 1000L * 10000L * YUrlConfig.Instance.UpdateInterval;

            // if it has been less than updateIntervalInTicks, then do not run the updater
            long lastUpdaterRunTicks = GeneralApplicationPrefs.Instance.RecentAutoUpdateTicks;

            // The default interval is 5 days, which is 5*24*60*60*1000*10000 = 4,320,000,000,000
            // ticks. A configured UpdateInterval of 24 hours gives 24 * 36,000,000,000 =
            // 864,000,000,000 ticks, and an UpdateInterval of 0 makes the elapsed check always
            // pass. A stored tick count of 0 means the updater has never run and skips the elapsed
            // check.
            if (lastUpdaterRunTicks != 0)
            {
                // Compared in local time, the same clock used when the tick count is stored below.
                DateTime dtNow = DateTime.Now;

                // not enough time elapsed since the last update request? - then return false.
                if (dtNow.Ticks - lastUpdaterRunTicks < updateIntervalInTicks)
                    return false;
            }

            // update the PrefData field
            GeneralApplicationPrefs.Instance.RecentAutoUpdateTicks = DateTime.Now.Ticks;
            // Reaching this point also records the current time as the last run, so returning true
            // starts a new interval.
            return true;
        }

        /// <summary>
        /// Per-session flag, set on the first call to NeedUpdateYm, so only the first login of the
        /// process can launch the updater.
        /// </summary>
        protected bool bYUpdaterCalled = false;

        /// <summary>
        /// Raises LoggedOn, then tries to launch the updater. The updater logic sits inside the
        /// subscriber check, so it runs only when LoggedOn has listeners; the login sound plays
        /// either way.
        /// </summary>
        protected void RaiseEvent_LoggedOn(DiabloMyself dm)
        {
            System.Diagnostics.Trace.WriteLineIf(TraceSwitch.TraceInfo, String.Format("{0} logged on", dm.DisplayText));
            // The updater path below runs only when at least one handler is attached.
            if (LoggedOn != null)
            {
                LoggedOn(this, new LoginEventArgs(dm));

                // find location of updater executable
                String updater = "yupdater.exe";
                // An empty UpdaterName in config keeps the default executable name.
                if (YUrlConfig.Instance.UpdaterName.Length > 0)
                    updater = YUrlConfig.Instance.UpdaterName;
                // run the updater
                String directory = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
                // The updater is looked for in a subfolder of the entry assembly's directory,
                // named after ConnectionPrefs.Instance.CultureInfo.
                String updateExe = System.IO.Path.Combine(directory, ConnectionPrefs.Instance.CultureInfo);
                updateExe = System.IO.Path.Combine(updateExe, updater);

                // A missing executable skips the update entirely and leaves the last-run time
                // untouched.
                if (System.IO.File.Exists(updateExe)) 
                {
                    // should we run it now?
                    if (NeedUpdateYm())
                    {
                        // build the command line parameters
                        AssemblyName assemblyName = Assembly.GetEntryAssembly().GetName();
                        String[] s1 = { "file:///" };
                        String[] uris = assemblyName.CodeBase.Split(s1, StringSplitOptions.None);
                        String exe = uris[1].Replace('/', '\\');

                        // The application path and the AutoUpdate server page are passed as
                        // semicolon-separated key=value pairs.
                        String args = String.Format("ApplicationName={0};ServerPage={1};RegistryRoot=Software\\Yahoo\\MessengerForVista", 
                                          exe, YUrlConfig.Instance.AutoUpdate);
                        // The executable path is quoted so that a directory containing spaces
                        // stays one argument to ShellExecute.
                        updateExe = String.Format("\"{0}\"", updateExe);

                        // The return value of ShellExecute is not checked.
                        Yahoo.Shared.Win32.ShellExecute(IntPtr.Zero, "open", updateExe, args, "", Yahoo.Shared.Win32.ShowCommands.SW_SHOWNORMAL);
                    }
                }

            }
            // Plays on every logon notification, whether or not anyone listens.
            SoundManager.PlaySound("login");
        }
        /// <summary>
        /// PreviewLoggedOut is raised before CurrentUser is cleared on a normal logoff; LoggedOut
        /// is raised after.
        /// </summary>
        public event EventHandler<LoginEventArgs> PreviewLoggedOut;
        public event EventHandler<LoginEventArgs> LoggedOut;

        /// <summary>
        /// Accepts a null user; the trace then prints "null".
        /// </summary>
        protected void RaiseEvent_PreviewLoggedOut(DiabloMyself dm)
        {
            System.Diagnostics.Trace.WriteLineIf(TraceSwitch.TraceVerbose, String.Format("{0} preview logged out", dm != null ? dm.DisplayText : "null"));
            if (PreviewLoggedOut != null)
                PreviewLoggedOut(this, new LoginEventArgs(dm));
        }

        /// <summary>
        /// Dereferences dm in the trace, so callers pass the captured user, never null.
        /// </summary>
        protected void RaiseEvent_LoggedOut(DiabloMyself dm)
        {
            System.Diagnostics.Trace.WriteLineIf(TraceSwitch.TraceInfo, String.Format("{0} logged out", dm.DisplayText));
            if (LoggedOut != null)
                LoggedOut(this, new LoginEventArgs(dm));
            SoundManager.PlaySound("logout");
        }
        /// <summary>
        /// Raised instead of PreviewLoggedOut and LoggedOut when a ping failure or a failed logoff
        /// ends the session.
        /// </summary>
        public event EventHandler<LoginEventArgs> ForcefullyLoggedOut;

        /// <summary>
        /// args is null for ping failures and carries the reason for logoff failures; the trace
        /// prints "null" when there is no reason.
        /// </summary>
        protected void RaiseEvent_ForcefullyLoggedOut(DiabloMyself dm, YMAOManaged.LogoffFailedArgs args)
        {
            System.Diagnostics.Trace.WriteLineIf(TraceSwitch.TraceWarning, String.Format("{0} forceably logged out reason={1}", dm.DisplayText, args != null ? args.reason : "null"));
            if (ForcefullyLoggedOut != null)
                ForcefullyLoggedOut(this, new LoginEventArgs(dm, args));
        }

        /// <summary>
        /// Re-published from the current user's PropertyChanged with SessionManager as the sender.
        /// </summary>
        public event EventHandler<CurrentUserPropertyChangedEventArgs> CurrentUserPropertyChanged;

        /// <summary>
        /// The new args always use CurrentUser, so the DiabloMyself passed in e is replaced by the
        /// session's current user.
        /// </summary>
        void RaiseEvent_CurrentUserPropertyChanged(object sender, CurrentUserPropertyChangedEventArgs e)
        {
            if (CurrentUserPropertyChanged != null)
                CurrentUserPropertyChanged(this, new CurrentUserPropertyChangedEventArgs(CurrentUser, e.PropertyName));
        }

        /// <summary>
        /// Raised by the CurrentUser setter with the outgoing user, before the field changes.
        /// </summary>
        public event EventHandler<MyselfEventArgs> PreviewCurrentUserChanged;
        void RaiseEvent_PreviewCurrentUserChanged(DiabloMyself dm)
        {
            if (PreviewCurrentUserChanged != null)
                PreviewCurrentUserChanged(this, new MyselfEventArgs(dm));
        }

        /// <summary>
        /// Raised by the CurrentUser setter with the incoming user, which may be null.
        /// </summary>
        public event EventHandler<MyselfEventArgs> CurrentUserChanged;
        void RaiseEvent_CurrentUserChanged(DiabloMyself dm)
        {
            if (CurrentUserChanged != null)
                CurrentUserChanged(this, new MyselfEventArgs(dm));
        }

        /// <summary>
        /// Pending and Complete are raised in pairs around bulk buddy updates in OnLoggedIn and
        /// _addressService_SearchComplete.
        /// </summary>
        public event EventHandler BatchOperationPending;
        private void RaiseEvent_BatchOperationPending()
        {
            if (BatchOperationPending != null)
                BatchOperationPending(this, EventArgs.Empty);
        }

        /// <summary>
        /// Pairs with BatchOperationPending.
        /// </summary>
        public event EventHandler BatchOperationComplete;
        private void RaiseEvent_BatchOperationComplete()
        {
            if (BatchOperationComplete != null)
                BatchOperationComplete(this, EventArgs.Empty);
        }
        #endregion

        #region utility methods
        /// <summary>
        /// Starts a login. A null password selects token-based credentials for the user; otherwise
        /// a credentials string is built from user and password. On a successful start, Mode
        /// becomes LogonInProgress and, when voice is enabled, a voice network logs in with the
        /// same credentials.
        /// </summary>
        public YCPError AttemptLogin(String user, String password, bool visible, bool storeCredentials)
        {
            String userString = "";

            // An empty but non-null password still takes the username/password path.
            if (password != null)
            {
                // username/password based
                userString = YahooBuddyNetwork.GenerateCredentialsString(user, password);
            }
            else
            {
                // The token path passes only the user name.
                userString = getTokenCredentials(user);
            }

            // Reverses the working-set trimming that the idle detector applies while the user is
            // idle.
            Yahoo.Shared.OSUtils.CancelTrimWorkingSet();

            // Cleared so that a later OnLoggedOff takes the normal path unless a new ping failure
            // sets it again.
            _loggingOffBecausePingFailed = false;

            // Three capability bits are cleared on every login, and a fourth only while
            // VoiceEnabled is false.
            unsetCapability(4096ul);
            unsetCapability(512ul);
            unsetCapability(16384ul);
            if (!VoiceEnabled)
                unsetCapability(65536ul);
        
            // Runs before the feeds and the login, so they use the refreshed connection settings.
            ConnectionPrefs.Instance.UpdateConfig();

            // Runs while Mode is still LoggedOff, which lets a cached URL feed reconfigure the
            // servers before beginLogin connects.
            FetchAndLoadCachedFeeds();

            // A failure code leaves Mode unchanged and is returned to the caller as it is.
            YCPError error = beginLogin(userString, visible, storeCredentials);
            if (error.errorCode == YCPErrorCode.YCPERROR_NO_ERROR)
            {
                // Must be set before the base network reports new channels, because
                // SessionManager_NewChannel checks it to decide whether to buffer messages.
                Mode = LoginMode.LogonInProgress;

                if (VoiceEnabled)
                {
                    Trace.WriteLineIf(TraceSwitch.TraceInfo, String.Format("{0} logging in ...", user));
                    // The same value is passed as both of the first two arguments. A null result
                    // leaves voice off for this session without failing the login.
                    VoiceNetwork = DiabloVoiceNetwork.Create(user, user, this);
                    if (VoiceNetwork != null)
                        VoiceNetwork.beginLogin(userString);

                    // if we fail, the UI will just never be VOIP enabled for this session.
                }
            }

            // Only the result of starting the main login is returned; a voice failure is not
            // reflected.
            return (error);
        }

        /// <summary>
        /// Returns false when nobody is signed in or the base logoff call fails. On success Mode
        /// becomes LogoffInProgress and the base network later reports OnLoggedOff or
        /// OnLogoffFailed.
        /// </summary>
        public bool AttemptLogoff()
        {
            if (CurrentUser == null) return false;

            // Voice is shut down before the main logoff, and it stays shut down even if that
            // logoff then fails.
            if (VoiceEnabled && VoiceNetwork != null) VoiceNetwork.Shutdown();

            // Also used by SessionManager_PingFailed, which sets the forced-logout flag first.
            if (logoff().Succeeded())
            {
                Trace.WriteLineIf(TraceSwitch.TraceInfo, "logging out ...");
                Mode = LoginMode.LogoffInProgress;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Bridges the current user's PropertyChanged to CurrentUserPropertyChanged. A change to
        /// DefaultVisibility first makes every DiabloUser in _allUsers recompute who it is visible
        /// to.
        /// </summary>
        void OnCurrentUserPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only DefaultVisibility triggers the per-user refresh; every other property is just
            // forwarded.
            if (e.PropertyName == "DefaultVisibility")
            {
                foreach (DiabloUser du in this._allUsers)
                    du.UpdateVisibleTo();
            }

            RaiseEvent_CurrentUserPropertyChanged(this, new CurrentUserPropertyChangedEventArgs(sender as DiabloMyself, e.PropertyName));
        }

        /// <summary>
        /// Parses e.data as XML into a YahooAddressBookResultSet and copies nickname, full name and
        /// contact id onto each matching buddy. Any parse failure is caught and traced, and no
        /// buddy is changed.
        /// </summary>
        protected override void OnAddressBookChanged(AddressBookChangedArgs e)
        {
            Console.WriteLine("OnAddressBookChanged for {0}, data={1}", e.user.displayName, e.data);

            // reading the passed data as a YahooAddressBookResultSet
            // See YahooAddressBookResultSet.cs for more details.
            StringReader stream = new StringReader(e.data);
            // Pre-initialized, so set is never null before deserialization runs.
            YahooAddressBookResultSet set = new YahooAddressBookResultSet();

            try
            {
                // Building an XmlSerializer for a type generates its serialization code, which is
                // comparatively slow; here it happens on every address-book change.
                XmlSerializer xs = new XmlSerializer(typeof(YahooAddressBookResultSet));

                XmlReaderSettings readerSettings = new XmlReaderSettings();
                // DTDs are ignored and no resolver is set, so the reader does not load external
                // entities or documents.
                readerSettings.DtdProcessing = DtdProcessing.Ignore;
                readerSettings.XmlResolver = null;

                // A failed cast or invalid XML throws into the catch below.
                set = ((YahooAddressBookResultSet)xs.Deserialize(XmlReader.Create(stream, readerSettings)));
                if (set != null)
                {
                    // updating corresponding user attributes.
                    foreach (YahooAddressBookResult result in set.Items)
                    {
                        // Results are matched by YahooId in the "yahoo" cloud without creating
                        // users, so results for unknown ids are skipped.
                        DiabloUser du = FindBuddy(result.YahooId, "yahoo", false);
                        if (du != null)
                        {
                            // A null nickname leaves the current one, but an empty string replaces
                            // it.
                            if (result.Nickname != null)
                                du.Nickname = result.Nickname;

                            // Removing useless space (because we cannot use default XmlSerializer.XmlIgnore
                            // and if we use a custom serializer, we're nore compatibility with SOAP result set-
                            StringBuilder fullNameBuilder = new StringBuilder();
                            // The full name is built from the parts that are present, with a space
                            // only between two non-empty parts.
                            if (result.FirstName != null)
                                fullNameBuilder.Append(result.FirstName);

                            // For example, FirstName "Ann" and LastName "Lee" give "Ann Lee"; a
                            // null first name with "Lee" gives "Lee"; "Ann" with an empty last
                            // name gives "Ann".
                            if (result.LastName != null && result.LastName != "")
                            {
                                if (fullNameBuilder.Length != 0)
                                    fullNameBuilder.Append(" ");

                                fullNameBuilder.Append(result.LastName);
                            }
                            // Always assigned, so a result with no first or last name clears
                            // FullName to an empty string.
                            du.FullName = fullNameBuilder.ToString();

                            if (result.ContactId != null)
                                du.ContactId = result.ContactId;
                        }
                    }
                }
            }
            catch
            {
                Trace.WriteLineIf(TraceSwitch.TraceError, String.Format ("AddressBookChange - failed to read returned data", e.data));
            }
       }

        /// <summary>
        /// Only logs to the console; no buddy state changes.
        /// </summary>
        protected override void OnBuddyAddAccepted(BuddyAddAcceptedArgs e)
        {
            Console.WriteLine("OnBuddyAddAccepted {0}", e.user.displayName);
        }

        /// <summary>
        /// Looks up the denied buddy without creating one, and only logs it; nothing is removed
        /// here.
        /// </summary>
        protected override void OnBuddyAddDenied(BuddyAddDeniedArgs e)
        {
            Trace.WriteLineIf(TraceSwitch.TraceInfo, String.Format("OnBuddyAdd {0} denied", e.user.yahooUserId));
            DiabloUser du = this.FindBuddy(e.user, false);
            if (du != null)
            {
                Console.WriteLine("OnBuddyAddDenied, removing pending Buddy {0} {1}",
                    du.DisplayName, du.GroupName);
            }
        }

        protected override void OnBuddyAddRequested(BuddyAddRequestedArgs e)
        {
        }

        /// <summary>
        /// Makes sure the added user exists as a DiabloUser in each of its server groups, puts the
        /// last one into CurrentUser.Buddies, and then re-adds every group name from the SDK. New
        /// entries also repoint open conversations, remove a placeholder for the group and add the
        /// contact to the address book.
        /// </summary>
        protected override void OnBuddyAdded(BuddyAddedArgs e)
        {
            Trace.WriteLineIf(TraceSwitch.TraceInfo, String.Format("OnBuddyAdded {0}", e.user.uniqueUserId));

            // Non-YahooUser adds are logged and dropped.
            YahooUser yahooUser = e.user as YahooUser;
            if (yahooUser == null)
            {
                System.Console.WriteLine("OnBuddyAdded failed - arg isn't a YMAOManaged.YahooUser");
                return;
            }

            // this may have already been placed in the buddy list by UI
            // it may not have been placed there by UI either depending on
            // what kind of UI submitted this event.

            // since this event could have come from any kind of UI, we need
            // to examine the buddy groups and create the necessary event
            // structures.
            {
                // Holds the user for the last group iterated, which is the one later added to the
                // buddy list.
                DiabloUser newUser = null;

                // FindBuddyInGroup registers each new entry in _allUsers, so every group the user
                // belongs to gets an entry even though only the last one reaches the buddy list
                // here.
                foreach (YMAOManaged.YahooBuddyGroup x in yahooUser.groups)
                {
                    // does that buddy group exist in the UI
                    newUser = FindBuddyInGroup(yahooUser, x.GroupName, false);
                    // An existing entry for this group is reused. The loop still continues, so
                    // newUser ends up holding the last group's user either way.
                    if (newUser != null)
                    {
                        // already exists in the UI, skipping
                        continue;
                    }

                    // if we got here, the buddy was not found in the group, create it.
                    newUser = FindBuddyInGroup(yahooUser, x.GroupName, true);
                }

                // if we did not find or create a buddy, then something is broken in here
                if (newUser != null)
                {
                    // Looks up an entry with the same unique user id (any group) and copies its
                    // address-book fields, so a user seen in another group keeps its contact id,
                    // nickname and full name.
                    DiabloUser allUser = CurrentUser.Buddies.FindByUUID(newUser.UniqueUserId);
                    if (allUser != null)
                    {
                        newUser.ContactId = allUser.ContactId;
                        newUser.Nickname = allUser.Nickname;
                        newUser.FullName = allUser.FullName;
                    }

                    // add to the current users buddy list
                    if (!CurrentUser.Buddies.Contains(newUser))
                    {
                        // The steps below run only for users not already in the buddy list, so the
                        // address-book add and placeholder removal happen once per new entry.
                        CurrentUser.Buddies.Add(newUser);

                        // fix the conversations
                        Conversation conv = Conversations.Find(newUser);
                        if (conv != null)
                        {
                            // Points an existing conversation at the new DiabloUser.
                            conv.OtherParty = newUser;
                        }
                        
                        // remove any empty groups if appropriate
                        RemoveEmptyGroup(newUser.GroupName);

                        // make sure our user in the address book
                        Current.AddressBook.AddContact(yahooUser.yahooUserId, string.Empty, string.Empty);
                    }
                }
                else
                {
                    System.Console.WriteLine("OnBuddyAdded failed - FindBuddy returned null");
                }
            }

            // update the UI with group indications after adding the buddy to the group
            // side space - if the UI was not responding to events and missing some, this is one
            // method to catch up out of sync group structures due to filters and so on. This
            // grabs the new buddy group structures from the YMAOManaged library.
            {
                // Re-reads all group names from the SDK after the add, so GroupNames catches up
                // even if some group events were missed.
                BuddyGroupCollection groups = getBuddyGroups();

                if (groups != null)
                {
                    for (int i = 0; i < groups.count(); i++)
                    {
                        String s = groups.getItem(i).GroupName;
                        GroupNames.Add(s);
                    }
                }
            }
        }

        protected override void OnBuddyAddError(BuddyAddErrorArgs e)
        {
            base.OnBuddyAddError(e);
            Trace.WriteLine(String.Format("Add of buddy {0} to group {1} failed with reason {2}", e.user.uniqueUserId, e.group, e.errorCode));
        }

        /// <summary>
        /// Lets the base class handle the removal, then drops group names that the SDK no longer
        /// has or whose groups have no buddies, removes the user's DiabloUser from the buddy list,
        /// and raises a change for all properties.
        /// </summary>
        protected override void OnBuddyRemoved(BuddyRemovedArgs args)
        {
            Trace.WriteLineIf(TraceSwitch.TraceInfo, String.Format("OnBuddyRemoved {0}", args.user.uniqueUserId));

            base.OnBuddyRemoved(args);

            // For some reason, the SDK wasn't sending out the buddy group change event with
            // our BuddyAdded and BuddyRemoved calls.  This was causing our GroupNames
            // collection to get out of sync.  We need to iterate the group collection
            // and verify that our GroupNames collection is up to date after a buddy add/remove.

            List<string> deadGroupsList = new List<string>();
            // Dead names are collected first and removed afterwards, because GroupNames cannot be
            // modified while the foreach below enumerates it.
            BuddyGroupCollection buddyGroupCollection = getBuddyGroups();
            foreach (String s in GroupNames)
            {
                // Each name is resolved through the SDK; a name with no matching group in the
                // collection is treated as dead.
                IBuddyGroup group = base.getBuddyGroupObject(s);

                // The Contains check relies on the SDK returning a group object that the
                // collection recognizes.
                if (!buddyGroupCollection.Contains(group))
                {
                    deadGroupsList.Add(s);
                    continue;
                }

                YahooBuddyGroup yahooGroup = group as YahooBuddyGroup;
                if (yahooGroup != null)
                {
                    // The loop exits after the first user, since only emptiness matters; a
                    // YahooBuddyGroup with no users is treated as dead.
                    bool groupContainsAtLeastOneUser = false;
                    UserCollection users = yahooGroup.getBuddiesInGroup();
                    foreach (YahooUser u in users)
                    {
                        groupContainsAtLeastOneUser = true;
                        break;
                    }

                    if (!groupContainsAtLeastOneUser)
                        deadGroupsList.Add(s);
                }
            }

            // A name being removed here also loses any placeholder-based presence in GroupNames,
            // but the placeholder itself stays in _emptyGroups.
            foreach (String s in deadGroupsList)
                GroupNames.Remove(s);

            // if we had a currentUser buddy list, remove it from there
            DiabloUser du = SessionManager.Current.FindBuddy(args.user.uniqueUserId, false);
            // The lookup above runs without creating users, so a user unknown to this manager is
            // not removed.
            if (du != null)
            {
                SessionManager.Current.CurrentUser.Buddies.Remove(du);
            }

            // An empty property name tells WPF bindings that every property of this object may
            // have changed.
            RaisePropertyChanged("");
        }

        protected override void OnBuddyRemoveError(BuddyRemoveErrorArgs e)
        {
            base.OnBuddyRemoveError(e);
            Trace.WriteLine(String.Format("Remove of buddy {0} from group {1} failed with reason {2}", e.user.uniqueUserId, e.group, e.errorCode));
        }

        /// <summary>
        /// After the base handling, it only raises a GroupNames change; the DiabloUser's GroupName
        /// is updated in AttemptBuddyMove.
        /// </summary>
        protected override void OnBuddyMoved(BuddyMovedArgs args)
        {
            Trace.WriteLineIf(TraceSwitch.TraceInfo, String.Format("OnBuddyMoved {0}", args.user.uniqueUserId));

            base.OnBuddyMoved(args);

            // Generate event to update GroupName UI component        
            Console.WriteLine("{0} moved to group {1}", args.user.displayName, args.group.GroupName);
            // Raised even though the collection itself may be unchanged, so bindings to group
            // names re-read it.
            RaisePropertyChanged("GroupNames");
        }

        /// <summary>
        /// Set by SessionManager_PingFailed and cleared by AttemptLogin. It decides whether
        /// OnLoggedOff reports a normal or a forced logout.
        /// </summary>
        bool _loggingOffBecausePingFailed;
        /// <summary>
        /// Ends the session. With no current user, the logoff is treated as a failed login;
        /// otherwise the pinger stops, cookies are cleared, Mode becomes LoggedOff, and either the
        /// forced or the normal logout events are raised.
        /// </summary>
        protected override void OnLoggedOff(LoggedOffArgs args)
        {
            // A logoff before login completed takes the same cleanup as a login failure.
            if (CurrentUser == null)
            {
                HandleOnLoginFailed();
                return;
            }

            // Stopped before the base call, so no ping failure can start a second logoff during
            // teardown.
            _pinger.Stop();

            base.OnLoggedOff(args);

            // Clearing the generator's cookies removes the session cookies it held.
            SessionManager.Current.LoginTokenGenerator.Cookies = string.Empty;

            DiabloMyself dm = CurrentUser;
            Mode = LoginMode.LoggedOff;

            // A forced logout locks conversations so that a relogin to the same account can unlock
            // and keep them (see OnLoggedIn).
            if (_loggingOffBecausePingFailed)
            {
                // Locked before CurrentUser is cleared. The setter's Conversations.Clear call then
                // runs on a locked collection.
                Conversations.LockConversations();

                CurrentUser = null;

                RaiseEvent_ForcefullyLoggedOut(dm, null);
            }
            else
            {
                // A normal logout raises preview with the user still set, clears the user, then
                // raises LoggedOut with the captured user.
                RaiseEvent_PreviewLoggedOut(dm);
                CurrentUser = null;
                RaiseEvent_LoggedOut(dm);
            }
        }

        /// <summary>
        /// A failed logoff is treated as a forced logout: the pinger stops, conversations are
        /// locked, Mode becomes LoggedOff, the user is cleared, and ForcefullyLoggedOut carries the
        /// failure args.
        /// </summary>
        protected override void OnLogoffFailed(LogoffFailedArgs args)
        {
            _pinger.Stop();
            base.OnLogoffFailed(args);
            // With no current user, only the pinger stop and the base call happen.
            if (CurrentUser != null)
            {
                Conversations.LockConversations();
                this.Mode = LoginMode.LoggedOff;
                DiabloMyself temp = CurrentUser;
                CurrentUser = null;
                RaiseEvent_ForcefullyLoggedOut(temp, args);
            }
        }

        /// <summary>
        /// Completes a login. It stores the session cookies, builds group names and DiabloUsers
        /// from the SDK's groups, assigns the new DiabloMyself as CurrentUser, restores or clears
        /// conversations, starts the pinger, refreshes content feeds and finally replays messages
        /// captured during logon.
        /// </summary>
        protected override void OnLoggedIn(LoggedInArgs args)
        {
            // A second LoggedIn report while already LoggedOn is ignored entirely, including the
            // base call.
            if (this.Mode == LoginMode.LoggedOn)
                return;

            base.OnLoggedIn(args);

            // Get cookies, and set the token in the LoginTokenGenerator.
            String cookieY = "", cookieT = "";
            // On failure the cookie steps are skipped but the login still proceeds.
            YCPError error = getCookies(ref cookieY, ref cookieT);

            if (error.Succeeded())
            {
                // We will have cookies.
                // Use them with the address book service
                SearchServiceBase.SetCookies(cookieY, cookieT);

                // The two cookies are joined with the character of code 1; for example, cookies
                // "a" and "b" give "Y=a" + char(1) + "T=b". A Token change on the generator then
                // refreshes ResetCookieUrl.
                SessionManager.Current.LoginTokenGenerator.Cookies = string.Join(Convert.ToChar(1).ToString(), new string[] { "Y=" + cookieY, "T=" + cookieT });

            }

            // Get required new addressbook cookies
            AddressBookService.DoSearch();

            // Built before CurrentUser is assigned, so buddies can be added to it directly below.
            DiabloMyself dm = new DiabloMyself(getYahooMyself());
            // Preferences are bound to the new user before IgnoreListPrefs is read on the next
            // line.
            PreferencesController.CurrentUser = dm.UniqueUserId;

            // Reads the block-non-friends setting after preferences switch to the new user.
            setBlockNonFriends(IgnoreListPrefs.Instance.BlockAllNonFriends);

            RaiseEvent_PreviewLoggedOn(dm);

            // Set before the buddy list is built. The CurrentUser setter later recomputes Mode
            // from the user's own status.
            Mode = LoginMode.LoggedOn;
            // it could already have been selected for reconnect

            if (CurrentUser != null)
            {
                // batch only for CurrentUser buddy list
                CurrentUser.Buddies.Clear();
            }

            // _allUsers is cleared on every login, so lookups start with no entries from the
            // previous session.
            _allUsers.Clear();
            // Paired with RaiseEvent_BatchOperationComplete after the pinger starts.
            RaiseEvent_BatchOperationPending();

            // A fresh GroupNameManager is assigned through the setter, which moves the change
            // subscription and raises GroupNames.
            GroupNames = new GroupNameManager();
            {
                BuddyGroupCollection groups = getBuddyGroups();
                if (groups != null)
                {
                    foreach (YahooBuddyGroup bg in groups)
                    {
                        // Duplicate group names are skipped, along with their users.
                        if (!GroupNames.Contains(bg.GroupName))
                        {
                            GroupNames.Add(bg.GroupName);

                            // Setting up the list of all users !
                            if (bg != null)
                            {
                                UserCollection users = bg.getBuddiesInGroup();
                                foreach (YahooUser u in users)
                                {
                                    if (u != null)
                                    {
                                        // Looked up without creating; since CurrentUser and
                                        // _allUsers were just emptied, a hit can come only from a
                                        // user already added under the same group in this loop.
                                        DiabloUser du = this.FindBuddyInGroup(u, bg.GroupName, false);
                                        if (du == null)
                                        {
                                            du = new DiabloUser(u);
                                            du.GroupName = bg.GroupName;
                                            // New entries start out displaying the user id.
                                            du.DisplayNameAs = DiabloUser.NameDisplayType.Id;
                                            _allUsers.Add(du);
                                            dm.Buddies.Add(du);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    String id = "none";
                    if (dm != null)
                        id = dm.Id;
                    Trace.WriteLineIf(TraceSwitch.TraceError, String.Format("User {0} has no groups", id));
                }
            }

            // Assigning here raises the user-changed events with the fully built buddy list and
            // clears Conversations.
            CurrentUser = dm;

            // Conversations are locked only by a forced logout. A relogin to the same unique user
            // id keeps them, and any other account clears them.
            if (Conversations.ConversationsLocked)
            {
                // user switching currently isn't supported, except, if you relogin to the same account
                // a currently useful feature
                Conversations.UnlockConversations();
                // Compares against the account saved at the previous successful login.
                if (_lastUUIDLoggedIn != CurrentUser.UniqueUserId)
                    Conversations.Clear();
            }

            // saved last logged in
            _lastUUIDLoggedIn = CurrentUser.UniqueUserId;
            
            // Raised after CurrentUser is set, so LoggedOn handlers see the new user; this is also
            // where the updater may launch.
            RaiseEvent_LoggedOn(CurrentUser);

            // The failure handler is subscribed on every login, while the pinger itself is reused
            // across sessions.
            _pinger.PingFailed += new PingFailedEventHandler(SessionManager_PingFailed);
            _pinger.Server = ConnectionPrefs.Instance.ServerToPing;
            _pinger.Start();

            // Closes the batch opened before the group scan.
            RaiseEvent_BatchOperationComplete();

            // we can only spill information down to the call to refreshAll, which doubles as the
            // spigot which starts feeds, otherwise we will be flooded with messages which do
            // not appear in the proper order.

            InitializeContentManagerPostLogin();

            // Replays the captured messages only after the content manager starts its feeds, then
            // unsubscribes from the channels and drops the recorder.
            if (_offlineMessageSlurper != null)
            {
                // Must come before StopSlurping clears the channel list; the message list itself
                // stays with the recorder until it is dropped.
                _offlineMessageSlurper.SpewMessages();
                _offlineMessageSlurper.StopSlurping();
                _offlineMessageSlurper = null;
            }
        }

        /// <summary>
        /// A failed ping marks the logoff as forced and starts a normal logoff, so OnLoggedOff
        /// raises ForcefullyLoggedOut instead of LoggedOut.
        /// </summary>
        void SessionManager_PingFailed(object sender, PingFailedEventArgs e)
        {
            Trace.WriteLineIf(TraceSwitch.TraceInfo, String.Format("Ping to {0} failed : {1}", _pinger.Server, e.Reason));
            
            // Must be set before AttemptLogoff, because OnLoggedOff reads it.
            _loggingOffBecausePingFailed = true;
            AttemptLogoff();
        }

        /// <summary>
        /// Base handling first, then the shared cleanup.
        /// </summary>
        protected override void OnLoginFailed(LoginFailedArgs args)
        {
            base.OnLoginFailed(args);
            HandleOnLoginFailed();
        }

        /// <summary>
        /// Shared cleanup for a failed login and for a logoff without a user: stops pinging, marks
        /// LoggedOff and clears CurrentUser, which also drops voice and preferences.
        /// </summary>
        protected void HandleOnLoginFailed()
        {
            _pinger.Stop();
            Mode = LoginMode.LoggedOff;
            CurrentUser = null;
        }

        /// <summary>
        /// Plays a sound when another user's online state changes. The current user is excluded by
        /// the YahooMyself type check.
        /// </summary>
        protected override void OnUserPropertyChanged(UserPropertyChangedArgs args)
        {
            base.OnUserPropertyChanged(args);

            // DO NOT USE the isOnline in propName for this test!, it will be  isOnline on logon or logoff
            // use the args.user.isOnline state to test if the user logged on or off
            if (args.user != null && !(args.user is YahooMyself) && args.propName.EndsWith("isOnline"))
            {
                // The sound follows the user's current isOnline value, not the property name.
                SoundManager.PlaySound(args.user.isOnline ? "contact_online" : "contact_offline");
            }
        }

        /// <summary>
        /// Picks a channel provider from the message type T and then finds or creates a channel to
        /// user. IM types are checked first, then media (only while VoiceEnabled), then file
        /// transfer; if no provider matches, it returns NO_ERROR_PROVIDER_OR_CAPABILITY with a null
        /// channel.
        /// </summary>
        public YCPErrorCode FindOrCreateChannel<T>(IUser user, out IChannel channel) where T : IMessage
        {
            if (user == null)
            {
                channel = null;
                return YCPErrorCode.YCPERROR_USER_IS_NULL;
            }

            Type t = typeof(T);

            IChannelProvider channelProvider = null;

            // IsAssignableFrom also accepts types derived from the message interface, so a T that
            // implements several of them resolves to the first match in this order.
            if (typeof(IIMMessage).IsAssignableFrom(t))
            {
                channelProvider = getYahooIMChannelProvider();
            }
            else if (typeof(IMediaMessage).IsAssignableFrom(t) && VoiceEnabled)
            {
                channelProvider = VoiceNetwork.getYahooMediaChannelProvider();
            }
            else if (typeof(IFileTransferMessage).IsAssignableFrom(t))
            {
                channelProvider = getYahooFileTransferChannelProvider();
            }

            // The media provider can also come back null here, which takes this branch.
            if (channelProvider == null)
            {
                channel = null;
                return YCPErrorCode.NO_ERROR_PROVIDER_OR_CAPABILITY;
            }

            return FindOrCreateChannel(channelProvider, user, out channel);
        }

        /// <summary>
        /// Reuses an existing channel between the signed-in user and user when the provider has
        /// one; otherwise it creates one and returns the creation error code. A null provider is
        /// reported with the same code as a null user.
        /// </summary>
        protected YCPErrorCode FindOrCreateChannel(IChannelProvider provider, IUser user, out IChannel channel)
        {
            if (provider == null || user == null)
            {
                channel = null;
                return YCPErrorCode.YCPERROR_USER_IS_NULL;
            }

            // The other party is paired with getMyself() on both the find and create paths.
            channel = provider.findChannel(getMyself(), user);
            if (channel != null)
            {
                return YCPErrorCode.YCPERROR_NO_ERROR;
            }

            YCPError error = default(YCPError);
            // The channel may be null when creation fails; callers must check the returned code.
            channel = provider.createChannel(getMyself(), user, ref error);

            return error.errorCode;
        }

        /// <summary>
        /// Group-less lookup: it matches on an empty group name.
        /// </summary>
        public DiabloUser FindBuddy(IUser yu, bool bCreateIfNotFound)
        {
            return FindBuddyInGroup(yu, string.Empty, bCreateIfNotFound);
        }

        /// <summary>
        /// Central lookup: it searches CurrentUser.Buddies first, then _allUsers, by unique user id
        /// and group. It rebinds a stale base user, optionally creates a new DiabloUser, and makes
        /// sure any result is registered in _allUsers.
        /// </summary>
        public DiabloUser FindBuddyInGroup(IUser yu, String group, bool bCreateIfNotFound)
        {
            if (yu == null)
                return null;

            DiabloUser du = null;

            // Before login, only _allUsers is searched.
            if (CurrentUser != null)
            {
                du = CurrentUser.Buddies.FindByUUIDAndGroup(yu.uniqueUserId, group);
            }

            // Found users who are not on the buddy list (for example, conversation partners) come
            // from here.
            if (du == null)
                du = _allUsers.FindByUUIDAndGroup(yu.uniqueUserId, group);

            // When the SDK hands out a different object for the same user, the DiabloUser is
            // rebound to it so it follows the live object.
            if (du != null && !du.BaseUser.Equals(yu))
            {
                du.ResetBaseUser(yu);
            }

            // With bCreateIfNotFound false, a miss returns null and nothing is stored.
            if (du == null)
            {
                if (bCreateIfNotFound)
                {
                    du = new DiabloUser(yu);

                    if (!string.IsNullOrEmpty(group))
                        du.GroupName = group;
                }
            }

            // For example, a user created with an empty group is registered under the empty group
            // name, and a second group-less lookup then finds the same entry.
            if (du != null && (!_allUsers.ContainsUUIDAndGroup(du.UniqueUserId, group)))
            {
                _allUsers.Add(du);
            }

            return du;
        }

        /// <summary>
        /// Builds the unique user id from id and cloud, then performs a group-less lookup.
        /// </summary>
        public DiabloUser FindBuddy(string id, string cloud, bool bCreateIfNotFound)
        {
            return FindBuddyInGroup(YahooUser.GenerateUUID(id, cloud), string.Empty, bCreateIfNotFound);
        }

        public DiabloUser FindBuddyInGroup(string id, string cloud, string group, bool bCreateIfNotFound)
        {
            return FindBuddyInGroup(YahooUser.GenerateUUID(id, cloud), group, bCreateIfNotFound);
        }

        public DiabloUser FindBuddy(string uuid, bool bCreateIfNotFound)
        {
            return FindBuddyInGroup(uuid, string.Empty, bCreateIfNotFound);
        }

        /// <summary>
        /// A null or empty uuid returns null. Otherwise the SDK user object is cast to YahooUser,
        /// and a failed cast also ends in null through the IUser overload.
        /// </summary>
        public DiabloUser FindBuddyInGroup(string uuid, string group, bool bCreateIfNotFound)
        {
            // Guards getUserObject against empty ids.
            if (string.IsNullOrEmpty(uuid))
                return null;

            return FindBuddyInGroup(getUserObject(uuid) as YahooUser, group, bCreateIfNotFound);
        }

        /// <summary>
        /// Removes user from _allUsers and, when signed in, from the buddy list. The result is true
        /// only when every attempted removal succeeded.
        /// </summary>
        public bool RemoveBuddy(DiabloUser user)
        {
            if (user == null)
                return false;

            // The buddy-list removal below still runs even if this one fails.
            bool removed = _allUsers.Remove(user);

            if (CurrentUser != null)
            {
                // Uses &=, so a removal missing from either collection makes the result false.
                removed &= CurrentUser.Buddies.Remove(user);
            }
            return removed;
        }

        /// <summary>
        /// Adds id from the given cloud to a group on the server, defaulting to "Friends". Ignored
        /// users get a message box instead, and a user already in the target group is only traced.
        /// Local lists update later, when OnBuddyAdded arrives.
        /// </summary>
        public void AddBuddy(String id, String cloud, String group, String msg, String firstname, String lastname)
        {
            Trace.WriteLineIf(TraceSwitch.TraceVerbose, String.Format("Add attempt for {0} cloud={1}", id, cloud));

            // The unique user id is built from id and cloud, the same way as in FindBuddy(string,
            // string, bool).
            String uuid = YahooUser.GenerateUUID(id, cloud);

            YahooUser user = getYahooUserObject(uuid);

            // Peek to see if this user happens to be in our ignore list
            if (user.isIgnored)
            {
                // Text comes from the skin resources, with the given English fallbacks.
                MessageBox.Show(String.Format(SkinManager.loadStringFromSkinResourceDictionary("UnableToAddIgnoredUserToBuddyList", "{0} is currently on your ignored list.  You must first remove the user from your ignore list before adding him/her as a contact."), id),
                                SkinManager.loadStringFromSkinResourceDictionary("YahooMessengerForVista", "Yahoo! Messenger for Vista"),
                                MessageBoxButton.OK,
                                MessageBoxImage.Hand);
                return;
            }

            String groupName = "";

            // A null or empty group means the default group "Friends".
            if (group == null || group == "")
            {
                groupName = "Friends";
            }
            else
            {
                groupName = group;
            }
            IBuddyGroup bg = getBuddyGroupObject(groupName);

            // Only the current buddy list is checked, so CurrentUser must be set.
            if (CurrentUser.Buddies.ContainsUUIDAndGroup(user.uniqueUserId, groupName))
            {
                Trace.WriteLineIf(TraceSwitch.TraceError, String.Format("addBuddy {0} already in group {1}", user.uniqueUserId, groupName));
                return;
            }

            // Only the start of the request is checked; success or failure is reported later
            // through OnBuddyAdded or OnBuddyAddError.
            if (!addBuddy(user, bg, msg, firstname, lastname).Succeeded())
            {
                Trace.WriteLineIf(TraceSwitch.TraceError, String.Format("failed to addBuddy {0}", user.uniqueUserId));
            }
        }

        /// <summary>
        /// Asks the server to remove the buddy from its group. Only on success does it update both
        /// local lists and store a placeholder if the group is now empty.
        /// </summary>
        public void AttemptBuddyRemove(DiabloUser user)
        {
            if (user == null || CurrentUser == null) return;

            IBuddyGroup bg = getBuddyGroupObject(user.GroupName);

            if (bg == null)
            {
                Trace.WriteLineIf(TraceSwitch.TraceError, "Error: Attempt to remove buddy {0} that isn't in a group!", user.DisplayText);
            }

            // The remove call is made even when no group object was found; the trace above is the
            // only reaction to that case.
            if (removeBuddy(user.BaseUser, bg).Succeeded())
            {
                CurrentUser.Buddies.Remove(user);
                _allUsers.Remove(user);
                StoreEmptyGroupIfNecessary(bg, user);
            }
            else
            {
                Trace.WriteLineIf(TraceSwitch.TraceError, String.Format("Tried to remove buddy {0} from group {1} but it failed", user.UniqueUserId, user.GroupName));
            }
        }

        /// <summary>
        /// Moves a buddy between groups on the server. On success, the old group gets a placeholder
        /// if it became empty, the new group loses its placeholder but keeps its name, and the
        /// user's GroupName is updated.
        /// </summary>
        public void AttemptBuddyMove(DiabloUser user, IBuddyGroup oldgroup, IBuddyGroup newgroup)
        {
            if (user == null || oldgroup == null || newgroup == null)
                return;

            YCPError error = moveBuddy(user.BaseUser, oldgroup, newgroup);
            if (error.Succeeded())
            {
                Console.WriteLine("Moved buddy {0} from {1} to {2}", user.DisplayText, oldgroup.GroupName, newgroup.GroupName);
                // Evaluated before the local GroupName changes. du.BaseUser still matches the
                // buddy, so a group whose only member was this buddy counts as empty.
                StoreEmptyGroupIfNecessary(oldgroup, user);

                // Passing false keeps the name in GroupNames, since the group now has a real
                // member.
                RemoveEmptyGroup(newgroup.GroupName, false);
                user.GroupName = newgroup.GroupName;
            }
            else
            {
                Trace.WriteLineIf(TraceSwitch.TraceError, String.Format("Error: Failed to Move {0} from {1} to {2}", user.DisplayText, oldgroup.GroupName, newgroup.GroupName));
                Console.WriteLine("Failed to Move buddy {0} from {1} to {2} : YCPERROR {3}", user.DisplayText, oldgroup.GroupName, newgroup.GroupName, error.errorString);
            }
        }

        /// <summary>
        /// Created on first access through the library's factory.
        /// </summary>
        private YMAOManaged.IContentManager ContentManager
        {
            get
            {
                if (_contentManager == null)
                {
                    _contentManager = YMAOManaged.ContentManager.createInstance();
                }
                return (_contentManager);
            }
        }

        /// <summary>
        /// Prepares the content manager before login, with no user id and no cache key, so it can
        /// register feed handlers and apply cached filters and URL settings.
        /// </summary>
        private void FetchAndLoadCachedFeeds()
        {
            // uninitialize is called first so that a previous session's setup is dropped before
            // initializing again.
            ContentManager.uninitialize();

            // An initialization failure skips all cached feeds silently.
            if (ContentManager.initialize(ConnectionPrefs.Instance.ContentManagerServer, "", ConnectionPrefs.Instance.IntlCode, ContentManagerOS, ContentManagerVersion, "", base.getConfiguration().getCacheDirectory()).Succeeded())
            {
                ContentManager.registerContentType(_fct, FilterFeedReceived, ContentFeedError); // filters
                ContentManager.registerContentType(_uct, UrlFeedReceived, ContentFeedError);    // urls

                String data = "";
                // Cached filters go through the Filters setter, which applies them only if their
                // hash changed.
                if (ContentManager.getContentFromCache("filters", ref data).Succeeded())
                {
                    Filters = data;
                }

                // if cached feeds exist, configure them.
                String urlData = "";
                // Cached URLs are applied only while Mode is LoggedOff, which holds here because
                // AttemptLogin calls this before beginLogin.
                if (ContentManager.getContentFromCache("urls", ref urlData).Succeeded())
                {
                    ConfigureServersUsingUrlFeed(urlData);
                }
            }
        }

        /// <summary>
        /// Re-initializes the content manager with the signed-in user's id and the cache key,
        /// re-registers both feeds, and calls refreshAll. If the key cannot be obtained, the
        /// pre-login setup stays as it is.
        /// </summary>
        private void InitializeContentManagerPostLogin()
        {
            String key = "";
            // Without a key, neither uninitialize nor refreshAll runs.
            if (getCacheCryptoKey(ref key).Succeeded())
            {
                ContentManager.uninitialize();

                // Same server, locale, OS and version as before login, plus the user id and the
                // key.
                if (ContentManager.initialize(ConnectionPrefs.Instance.ContentManagerServer, getYahooMyself().yahooUserId, ConnectionPrefs.Instance.IntlCode, ContentManagerOS, ContentManagerVersion, key, base.getConfiguration().getCacheDirectory()).Succeeded())
                {
                    ContentManager.registerContentType(_fct, FilterFeedReceived, ContentFeedError); // filters
                    ContentManager.registerContentType(_uct, UrlFeedReceived, ContentFeedError);    // urls

                    // Feed callbacks may arrive after this call. A URL feed arriving while
                    // LoggedOn is ignored by ConfigureServersUsingUrlFeed.
                    ContentManager.refreshAll();
                }
            }
        }

        // if reachable, configure us - must be offline for this to be called
        protected void ConfigureServersUsingUrlFeed(string urls)
        {
            // Any mode other than LoggedOff, including the in-progress ones, ignores the feed.
            if (Mode != LoginMode.LoggedOff)
                return;
            ConnectionPrefs.Instance.ConfigureUsingUrlFeed(urls);
        }

        private void SystemFeedReceived(object sender, YMAOManaged.GotContentEventArgs e)
        {
        }

        /// <summary>
        /// Each filter feed update goes through the hash check in Filters.
        /// </summary>
        private void FilterFeedReceived(object sender, YMAOManaged.GotContentEventArgs e)
        {
            Filters = e.data;
        }

        /// <summary>
        /// The mode check in ConfigureServersUsingUrlFeed decides whether this takes effect.
        /// </summary>
        private void UrlFeedReceived(object sender, YMAOManaged.GotContentEventArgs e)
        {
            ConfigureServersUsingUrlFeed(e.data);
        }

        private void ContentFeedError(object sender, YMAOManaged.ErrorEventArgs e)
        {
            Console.WriteLine("Feed Error Received {0}", e.ToString());
        }

        /// <summary>
        /// Write-only property. setFilters runs only when the new text hashes differently from the
        /// last applied text, so an unchanged feed is not applied twice.
        /// </summary>
        private string Filters
        {
            set
            {
                // The hash is recorded after setFilters returns, so an exception in setFilters
                // leaves the old hash and a retry with the same text applies it again.
                if (value.GetHashCode() != _lastFiltersHashCode)
                {
                    setFilters(value);
                    _lastFiltersHashCode = value.GetHashCode();
                }
            }
        }

        #endregion

        #region idle detection
        /// <summary>
        /// One static timer serves the whole process. It ticks on the dispatcher of the thread that
        /// created it.
        /// </summary>
        private static DispatcherTimer _isIdleTimer = null;

        /// <summary>
        /// Does nothing while IdleTimerEnabled is false. The timer is created once and restarted on
        /// later calls.
        /// </summary>
        public static void StartIdleDetector()
        {
            if (IdleTimerEnabled)
            {
                // The Tick handler is attached only at creation, so repeated starts do not stack
                // handlers.
                if (_isIdleTimer == null)
                {
                    _isIdleTimer = new DispatcherTimer(DispatcherPriority.Normal);
                    _isIdleTimer.Tick += new EventHandler(IsIdleTimer_Tick);
                    // Polls every 100 ms.
                    _isIdleTimer.Interval = TimeSpan.FromMilliseconds(100);
                }
                _isIdleTimer.Start();
            }
        }

        /// <summary>
        /// Only stops the timer; it is kept for a later restart.
        /// </summary>
        public static void StopIdleDetector()
        {
            if (_isIdleTimer != null)
                _isIdleTimer.Stop();
        }

        // Gets time in seconds
        private static int GetLastInputTime()
        {
            // Returns whole seconds since the last user input, computed from millisecond tick
            // counts. If GetLastInputInfo fails, the result stays 0.
            int ticksSinceLastInput = 0;
            Yahoo.Shared.Win32.LASTINPUTINFO lastInputInfo = new Yahoo.Shared.Win32.LASTINPUTINFO();
            lastInputInfo.cbSize = Marshal.SizeOf(lastInputInfo);
            lastInputInfo.dwTime = 0;

            // Read before the input query, so a fresh input can make the difference zero or
            // negative.
            int currentTickCount = Environment.TickCount;

            if (Yahoo.Shared.Win32.GetLastInputInfo(ref lastInputInfo))
            {
                int lastInputTick = lastInputInfo.dwTime;

                // For example, a current tick count of 500,000 and a last input at 374,500 give
                // 125,500 ms, which the division below turns into 125 seconds.
                ticksSinceLastInput = currentTickCount - lastInputTick;
            }

            // Zero or negative differences are returned as they are, without division.
            if (ticksSinceLastInput <= 0)
                return ticksSinceLastInput;
            return ticksSinceLastInput / 1000;
        }

        /// <summary>
        /// Runs every 100 ms. It leaves a manually set away status alone; otherwise it marks the
        /// user idle (and trims the working set) once input has been absent longer than
        /// MinutesToIdle, and active again on input. With the default 15 minutes, the threshold is
        /// 900 seconds, so 901 seconds without input sets idle.
        /// </summary>
        private static void IsIdleTimer_Tick(object sender, EventArgs e)
        {
            if (SessionManager.Current == null)
                return;

            if (SessionManager.Current.CurrentUser == null)
                return;

            // if user is manually set to away, don't do anything
            if ((SessionManager.Current.CurrentUser.Status.AwayStatus != YMAOManaged.UserAwayStatus.YMAO_USER_AVAILABLE) && (SessionManager.Current.CurrentUser.Status.AwayStatus != YMAOManaged.UserAwayStatus.IDLE))
                return;

            // check and see if time has passed to indicate user idle
            int idleSeconds = GetLastInputTime();

            // Perform checks based on threshold period set by user
            if (idleSeconds > (SessionManager.MinutesToIdle * 60))
            {
                // set users idle here
                SessionManager.Current.CurrentUser.SetIdle();
                // AttemptLogin cancels this trimming through CancelTrimWorkingSet.
                Yahoo.Shared.OSUtils.TrimWorkingSet();
            }
            else
            {
                // SetActive is called on every tick while the user is not idle, not only on the
                // transition.
                SessionManager.Current.CurrentUser.SetActive();
            }
        }

        /// <summary>
        /// Default idle threshold in minutes, used by the idle timer tick.
        /// </summary>
        private static int _minutesToIdle = 15;

        /// <summary>
        /// Assigning 0 is ignored, so the threshold never becomes zero through this setter.
        /// </summary>
        public static int MinutesToIdle
        {
            set
            {
                // The unequal check only skips a redundant write. Negative values are accepted,
                // and they make every positive idle time exceed the threshold.
                if (value != 0 && _minutesToIdle != value)
                    _minutesToIdle = value;

            }
            get { return _minutesToIdle; }
        }

        /// <summary>
        /// Starts as true, so StartIdleDetector works without any prior configuration.
        /// </summary>
        private static bool _idleTimerEnabled = true;

        /// <summary>
        /// Changing the value starts or stops the timer immediately. Setting the current value
        /// again does nothing.
        /// </summary>
        public static bool IdleTimerEnabled
        {
            set
            {
                // The field is updated before Start or Stop is called, because StartIdleDetector
                // reads IdleTimerEnabled.
                if (value != _idleTimerEnabled)
                {
                    _idleTimerEnabled = value;
                    if (_idleTimerEnabled == false)
                    {
                        StopIdleDetector();
                    }
                    else
                    {
                        StartIdleDetector();
                    }

                }

            }
            get { return _idleTimerEnabled; }
        }
        #endregion
    }
}

/*
 * Keeps the state of one chat with one contact and turns protocol traffic on its text,
 * file-transfer and media channels into entries in the Messages list. Incoming protocol messages
 * go through ReceiveIMessage, which wraps them as text, buzz, system, file or media-invite entries
 * and passes them to ReceiveMessage. Locally sent ones come back through the channels' MessageSent
 * handlers and take the same path. ReceiveMessage appends each entry, keeps the typing indicator
 * last, and raises AnyMessageReceived or AnyMessageSent depending on the sender. Channel, session
 * and contact setters move event handlers from the old object to the new one, so replacing or
 * clearing them also releases the old one. Two dispatcher timers drive the local and remote typing
 * notices, and a single PhotoShare entry tracks the photo-sharing handshake, whose IMs (received
 * or echoed) ReceiveMessage hands to it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows.Threading;
using Yahoo.SharedWPF;
using YMAOManaged;
using System.Runtime.CompilerServices;
using System.Windows;

namespace Yahoo.Messenger.SelreVio
{
	/// <summary>
	/// Represents a conversation between the current user and one remote friend
	/// </summary>
	public class Conversation : INotifyPropertyChangedImpl, IDisposable
	{
		#region    data members

			#region IMVisuals
		/// <summary>
		/// Five-second window for the local user's typing; while it runs, further keystrokes only
		/// restart it, and its tick sends the "stopped typing" notice.
		/// </summary>
		private DispatcherTimer _isTypingTimer;
		/// <summary>
		/// Fifteen-second window after a remote typing notice; on each tick the indicator is
		/// removed unless IsTyping is still true.
		/// </summary>
		protected DispatcherTimer _otherPartyIsTypingTimer;
		#endregion

		#region Misc
		/// <summary>
		/// Changed only through State, whose setter closes all channels when the value becomes
		/// Closed.
		/// </summary>
		private YMAOManaged.ChannelState _conversationState;

		/// <summary>
		/// Raised from ReceiveMessage when the message's Sender is OtherParty; AnyMessageSent
		/// covers every other sender, including none.
		/// </summary>
		public event EventHandler<AnyMessageEventArgs> AnyMessageReceived;
		public event EventHandler<AnyMessageEventArgs> AnyMessageSent;
		#endregion

		#region IMMessages
		/// <summary>
		/// Shared by all conversations and created on first access through the MessageArchive
		/// property.
		/// </summary>
		private static MessageArchive _messageArchive;

		private YMAOManaged.YahooIMChannel _imChannel;
		#endregion

		#region MediaSessionMessages
		private YMAOManaged.YahooMediaChannel _mediaChannel;
		private YMAOManaged.YahooMediaSession _mediaSession;
		private double _speakerVolume = 50;
		private uint _currentSpeakerVolume = 9;
		private uint _currentMicrophoneVolume = 9;
		private YMAOManaged.InviteSessionState _currentMediaSessionState;
		#endregion

		#region FileTransferMessages
		private YMAOManaged.YahooFileTransferChannel _fileTransferChannel;
		#endregion

		#region IsTyping
		/// <summary>
		/// Single indicator entry that is added to and removed from Messages repeatedly; it is
		/// never recreated, so Contains and Remove find it by reference.
		/// </summary>
		private IsTypingMessage _isTypingMessage;
		#endregion

		#region default property data members
		private DiabloUser _otherParty;		//Our counter party in this conversation
		public event EventHandler<PropertyChangedEventArgs> OtherPartyPropertyChanged;
		/// <summary>
		/// True when the contact opened the conversation.
		/// </summary>
		private bool _bInitiatedByOtherParty;
		private bool _isTyping = false;
		private MessageCollection _messages;		//what's included in the conversation

		/// <summary>
		/// Lazily created by the PhotoShare getter; stays in the Invalid state until the first
		/// photo-sharing invite.
		/// </summary>
		PhotoSharingMessage _photoShare;
		#endregion

		/// <summary>
		/// Protocol typing object whose later property changes keep updating IsTyping; set only
		/// through YMAOYahooTypingMessage so its handler is moved.
		/// </summary>
		private YMAOManaged.YahooTypingMessage _ymaoYahooTypingMessage;
		#endregion

		static Conversation()
		{
			//Clear out the message archive when the user changes (privacy)
			SessionManager.Current.PreviewCurrentUserChanged += Current_PreviewCurrentUserChanged;
		}

		/// <summary>
		/// Goes through the MessageArchive getter, so it creates an empty archive if none existed
		/// yet.
		/// </summary>
		private static void Current_PreviewCurrentUserChanged(object sender, MyselfEventArgs e)
		{
			MessageArchive.Clear();
		}

		#region    constructor

		/// <summary>
		/// Starts empty rather than null, so SendMessage() can read its Length before any text is
		/// set.
		/// </summary>
		private string _pendingMessage = "";

		/// <summary>
		/// Leaves the timers and the typing indicator null, so the typing and receive paths need
		/// one of the other constructors.
		/// </summary>
		public Conversation()
		{
		}

		public Conversation(DiabloUser otherParty, bool bInitiatedByOtherParty)
			: this()
		{
			OtherParty = otherParty;
			InitiatedByOtherParty = bInitiatedByOtherParty;

			_isTypingMessage = new IsTypingMessage();
			_isTypingMessage.IsVisible = false;
			_isTypingMessage.TimeStamp = DateTime.Now;

			_otherPartyIsTypingTimer = new DispatcherTimer(DispatcherPriority.Render);
			_otherPartyIsTypingTimer.Tick += OtherPartyIsTypingTimer_Tick;
			_otherPartyIsTypingTimer.Interval = TimeSpan.FromSeconds(15);

			_isTypingTimer = new DispatcherTimer(DispatcherPriority.Normal);
			_isTypingTimer.Tick += IsTypingTimer_Tick;
			_isTypingTimer.Interval = TimeSpan.FromSeconds(5);
		}

		public Conversation(
			DiabloUser otherParty
		) : this(otherParty, false)
		{
		}
		#endregion    constructor

		#region    property accessors

		public YMAOManaged.ChannelState State
		{
			get { return _conversationState; }
			// Any change to Closed runs CloseChannels before listeners are told, so they already
			// see the channels as null.
			protected set
			{
				if (_conversationState != value)
				{
					_conversationState = value;
					if (_conversationState == YMAOManaged.ChannelState.Closed)
					{
						CloseChannels();
					}
					RaisePropertyChanged("State");
				}
			}
		}

		/// <summary>
		/// Needs OtherParty set. Every contact gets an IM channel; file-transfer and media channels
		/// are requested only when the underlying user is a YahooUser, so a PhoneUser contact gets
		/// text only.
		/// </summary>
		public void GetChannelsAndHookEvents()
		{
			GetIMChannelIfNecessary(OtherParty);
			if (OtherParty.BaseUser is YMAOManaged.YahooUser)
			{
				GetFTChannelIfNecessary(OtherParty);
				GetMediaChannelIfNecessary(OtherParty);
			}
		}

		protected void CloseChannels()
		{
			// Setting the channels to null will call Close() appropriately
			IMChannel = null;
			FileTransferChannel = null;
			MediaChannel = null;
		}

		/// <summary>
		/// Keeps the OtherParty reference so Reopen can look the contact up again by its id, but
		/// stops listening to its changes.
		/// </summary>
		public void Close()
		{
			State = YMAOManaged.ChannelState.Closed;
			if (OtherParty != null)
			{
				OtherParty.PropertyChanged -= OtherParty_PropertyChanged;
			}
		}

		/// <summary>
		/// Looks the contact up again by UniqueUserId and listens to its changes again (Close stopped
		/// that), drops all three channels so the lookups below cannot reuse them, then asks for
		/// fresh ones. Unlike GetChannelsAndHookEvents, this requests file-transfer and media
		/// channels for any kind of user. Returns false only when there is no contact.
		/// </summary>
		public bool Reopen()
		{
			if (OtherParty == null)
			{
				return false;
			}

			string id = OtherParty.UniqueUserId;
			// Close unhooked the handler and the setter moves it only to another object, so a lookup
			// that returns the same object still needs it hooked here.
			OtherParty.PropertyChanged -= OtherParty_PropertyChanged;
			OtherParty.PropertyChanged += OtherParty_PropertyChanged;
			OtherParty = SessionManager.Current.FindBuddy(id, true);

			IMChannel = null;
			FileTransferChannel = null;
			MediaChannel = null;

			GetIMChannelIfNecessary(OtherParty);
			GetFTChannelIfNecessary(OtherParty);
			GetMediaChannelIfNecessary(OtherParty);

			State = YMAOManaged.ChannelState.Connected;
			return true;
		}

		/// <summary>
		/// An existing channel is kept unless it is Closed; otherwise the session is asked for one
		/// keyed by the IM message type. On a failed lookup, whatever channel was there stays in
		/// place, and a result of another type becomes null through the cast.
		/// </summary>
		private void GetIMChannelIfNecessary(DiabloUser user)
		{
			if (user == null)
			{
				return;
			}

			if (IMChannel != null)
			{
				if (IMChannel.state != YMAOManaged.ChannelState.Closed)
					// We already have an open channel, so don't create a new one.
				{
					return;
				}
			}

			YMAOManaged.IChannel channel;
			YMAOManaged.YCPErrorCode result = SessionManager.Current.FindOrCreateChannel<YMAOManaged.IIMMessage>(user.BaseUser, out channel);

			if (result != YMAOManaged.YCPErrorCode.Success)
			{
				return;
			}

			IMChannel = channel as YMAOManaged.YahooIMChannel;
		}

		/// <summary>
		/// Same reuse-or-request rule as the IM lookup, but keyed by the file-transfer message
		/// type.
		/// </summary>
		private void GetFTChannelIfNecessary(DiabloUser user)
		{
			if (user == null)
			{
				return;
			}

			if (FileTransferChannel != null)
			{
				if (FileTransferChannel.state != YMAOManaged.ChannelState.Closed)
					// We already have an open channel, so don't create a new one.
				{
					return;
				}
			}

			YMAOManaged.IChannel channel;
			YMAOManaged.YCPErrorCode result = SessionManager.Current.FindOrCreateChannel<YMAOManaged.IFileTransferMessage>(user.BaseUser, out channel);

			if (result != YMAOManaged.YCPErrorCode.Success)
			{
				return;
			}

			FileTransferChannel = channel as YMAOManaged.YahooFileTransferChannel;
		}

		/// <summary>
		/// Same reuse-or-request rule as the IM lookup, but keyed by the media message type.
		/// </summary>
		private void GetMediaChannelIfNecessary(DiabloUser user)
		{
			if (user == null)
			{
				return;
			}

			if (MediaChannel != null)
			{
				if (MediaChannel.state != YMAOManaged.ChannelState.Closed)
					// We already have an open channel, so don't create a new one.
				{
					return;
				}
			}

			YMAOManaged.IChannel channel;
			YMAOManaged.YCPErrorCode result = SessionManager.Current.FindOrCreateChannel<YMAOManaged.IMediaMessage>(user.BaseUser, out channel);

			if (result != YMAOManaged.YCPErrorCode.Success)
			{
				return;
			}

			MediaChannel = channel as YMAOManaged.YahooMediaChannel;
		}

		public static MessageArchive MessageArchive
		{
			get
			{
				if (_messageArchive == null)
				{
					_messageArchive = new MessageArchive();
				}

				return _messageArchive;
			}
		}

		public YMAOManaged.YahooIMChannel IMChannel
		{
			get { return _imChannel; }
			// The old channel is closed before its handlers are removed, and the new one is hooked
			// before listeners are notified; assigning an equal channel does nothing.
			protected set
			{
				if (!CompareUsingEquals(_imChannel, value))
				{
					if (_imChannel != null)
					{
						_imChannel.close();
						_imChannel.MessageReceived -= IMChannel_MessageReceived;
						_imChannel.MessageSent -= IMChannel_MessageSent;
					}
					_imChannel = value;
					if (_imChannel != null)
					{
						_imChannel.MessageReceived += IMChannel_MessageReceived;
						_imChannel.MessageSent += IMChannel_MessageSent;
					}
					RaisePropertyChanged("IMChannel");
				}
			}
		}

		private void IMChannel_MessageReceived(object sender, YMAOManaged.MessageReceivedArgs e)
		{
			ReceiveIMessage(e.message);
		}

		/// <summary>
		/// Echoes a locally sent IM into the list by running it through ReceiveMessage with the
		/// current user as sender, so AnyMessageSent fires. The buzz echo has no sender set, which
		/// also routes it to AnyMessageSent. A photo-sharing echo goes to the handshake as its source.
		/// </summary>
		private void IMChannel_MessageSent(object sender, YMAOManaged.MessageReceivedArgs e)
		{
			if (e.message is YMAOManaged.IIMMessage)
			{
				PhotoSharingMessage psm = PhotoSharingMessage.CreateFromString((e.message as YMAOManaged.IIMMessage).message);
				if (BuzzMessage.IsBuzz(e.message))
				{
					ReceiveMessage(new BuzzMessage());
					return;
				}
				else if (psm != null)
				{
					psm.Sender = SessionManager.Current.CurrentUser;
					ReceiveMessage(psm);
				}
				else
				{
					ReceiveMessage(new TextMessage(e.message as YMAOManaged.IIMMessage, SessionManager.Current.CurrentUser, OtherParty));
				}
			}
		}

		public YMAOManaged.YahooMediaChannel MediaChannel
		{
			get { return _mediaChannel; }
			// Same replace-close-rehook sequence as IMChannel, for the media channel.
			protected set
			{
				if (!CompareUsingEquals(_mediaChannel, value))
				{
					if (_mediaChannel != null)
					{
						_mediaChannel.close();
						_mediaChannel.MessageReceived -= MediaChannel_MessageReceived;
						_mediaChannel.MessageSent -= MediaChannel_MessageSent;
					}
					_mediaChannel = value;
					if (_mediaChannel != null)
					{
						_mediaChannel.MessageReceived += MediaChannel_MessageReceived;
						_mediaChannel.MessageSent += MediaChannel_MessageSent;
					}
					RaisePropertyChanged("MediaChannel");
				}
			}
		}

		/// <summary>
		/// Any incoming invite adopts its session as CurrentMediaSession, which cancels a previous
		/// session through that setter; ReceiveIMessage then adds the visible invite entry.
		/// </summary>
		private void MediaChannel_MessageReceived(object sender, YMAOManaged.MessageReceivedArgs e)
		{
			if (e.message is YMAOManaged.IInviteMessage)
			{
				YMAOManaged.IInviteMessage invMsg = e.message as YMAOManaged.IInviteMessage;
				CurrentMediaSession = invMsg.session as YMAOManaged.YahooMediaSession;
			}

			ReceiveIMessage(e.message);
		}

		private void MediaChannel_MessageSent(object sender, YMAOManaged.MessageReceivedArgs e)
		{
			// Every sent media message updates CurrentMediaSession, but only an Invite message
			// becomes a list entry.
			YMAOManaged.IMediaMessage mediaMsg = e.message as YMAOManaged.IMediaMessage;
			// Only add message if this was a local media invite
			if (mediaMsg != null)
			{
				CurrentMediaSession = mediaMsg.session as YMAOManaged.YahooMediaSession;
				if (mediaMsg.inviteMessageType == YMAOManaged.InviteMessageType.Invite)
				{
					var vmsByMe = new MediaInviteMessage();
					vmsByMe.TimeStamp = mediaMsg.timestamp;
					vmsByMe.Recipient = OtherParty;
					vmsByMe.Sender = SessionManager.Current.CurrentUser;
					vmsByMe.OriginalYMAOMessage = mediaMsg;
					ReceiveMessage(vmsByMe);
				}
			}
		}

		/// <summary>
		/// Treats two nulls as equal and null versus non-null as unequal, then defers to the first
		/// object's Equals.
		/// </summary>
		private bool CompareUsingEquals(object o, object o2)
		{
			if (o == null && o2 == null)
			{
				return true;
			}

			if (o == null || o2 == null)
			{
				return false;
			}

			return o.Equals(o2);
		}

		public YMAOManaged.YahooMediaSession CurrentMediaSession
		{
			get { return _mediaSession; }
			// Replacing a session cancels the previous one on its own channel; the error result is
			// not inspected.
			set
			{
				if (!CompareUsingEquals(_mediaSession, value))
				{
					if (_mediaSession != null)
					{
						YMAOManaged.YCPError error = new YMAOManaged.YCPError();
						_mediaSession.channel.cancelSession(_mediaSession, ref error);
						_mediaSession.PropertyChanged -= CurrentMediaSession_PropertyChanged;
					}
					_mediaSession = value;
					if (_mediaSession != null)
					{
						_mediaSession.PropertyChanged += CurrentMediaSession_PropertyChanged;
					}
					RaisePropertyChanged("CurrentMediaSession");
				}
			}
		}

		/// <summary>
		/// Copies volumes and state from the session into this object's bindable properties. An
		/// empty property name is ignored. An Aborted state clears CurrentMediaSession, which
		/// cancels the session and unhooks this handler.
		/// </summary>
		public void CurrentMediaSession_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName.Length > 0)
			{
				if (e.PropertyName.StartsWith("currentSpeakerVolume"))
				{
					CurrentSpeakerVolume = CurrentMediaSession.currentSpeakerVolume;
				}
				else if (e.PropertyName == "currentMicrophoneVolume")
				{
					CurrentMicrophoneVolume = CurrentMediaSession.currentMicrophoneVolume;
				}
				else if (e.PropertyName == "inviteSessionState")
				{
					CurrentMediaSessionState = CurrentMediaSession.inviteSessionState;
					if (CurrentMediaSession.inviteSessionState == YMAOManaged.InviteSessionState.Aborted)
					{
						CurrentMediaSession = null;
					}
				}
				else if (e.PropertyName == "speakerVolume")
				{
					SpeakerVolume = CurrentMediaSession.speakerVolume;
				}
			}
		}

		// GUI Slider Range [0 - 10]
		public double SpeakerVolume
		{
			get
			{
				if (CurrentMediaSession != null)
				{
					_speakerVolume = CurrentMediaSession.speakerVolume;
				}
				return _speakerVolume;
			}
			// The comparison and the value sent to the session both truncate to uint. For example,
			// 7.6 is sent as 70. Setting 7.4 while the field holds 7 counts as no change.
			set
			{
				if (_speakerVolume != (uint)value)
				{
					_speakerVolume = value;
					RaisePropertyChanged("SpeakerVolume");
					if (CurrentMediaSession != null)
					{
						//YMAO Range [0 - 100]
						CurrentMediaSession.speakerVolume = ((uint)value * 10);
					}
				}
			}
		}

		public uint CurrentSpeakerVolume
		{
			get { return _currentSpeakerVolume; }
			set
			{
				if (_currentSpeakerVolume != value)
				{
					_currentSpeakerVolume = value;
					RaisePropertyChanged("CurrentSpeakerVolume");
				}
			}
		}

		public uint CurrentMicrophoneVolume
		{
			get { return _currentMicrophoneVolume; }
			set
			{
				if (_currentMicrophoneVolume != value)
				{
					_currentMicrophoneVolume = value;
					RaisePropertyChanged("CurrentMicrophoneVolume");
				}
			}
		}

		public YMAOManaged.InviteSessionState CurrentMediaSessionState
		{
			get { return _currentMediaSessionState; }
			set
			{
				if (_currentMediaSessionState != value)
				{
					_currentMediaSessionState = value;
					RaisePropertyChanged("CurrentMediaSessionState");
				}
			}
		}

		public YMAOManaged.YahooFileTransferChannel FileTransferChannel
		{
			get { return _fileTransferChannel; }
			// Same replace-close-rehook sequence as IMChannel, for the file-transfer channel.
			protected set
			{
				if (!CompareUsingEquals(_fileTransferChannel, value))
				{
					if (_fileTransferChannel != null)
					{
						_fileTransferChannel.close();
						_fileTransferChannel.MessageReceived -= FileTransfer_MessageReceived;
						_fileTransferChannel.MessageSent -= FileTransfer_MessageSent;
					}
					_fileTransferChannel = value;
					if (_fileTransferChannel != null)
					{
						_fileTransferChannel.MessageReceived += FileTransfer_MessageReceived;
						_fileTransferChannel.MessageSent += FileTransfer_MessageSent;
					}
					RaisePropertyChanged("FileTransferChannel");
				}
			}
		}

		private void FileTransfer_MessageReceived(object sender, YMAOManaged.MessageReceivedArgs e)
		{
			ReceiveIMessage(e.message);
		}

		private void FileTransfer_MessageSent(object sender, YMAOManaged.MessageReceivedArgs e)
		{
			// Only an Invite message becomes a list entry; other sent file-transfer messages are
			// ignored here.
			YMAOManaged.IFileTransferMessage fileTransferMessage = e.message as YMAOManaged.IFileTransferMessage;
			if (fileTransferMessage != null)
			{
				// Only add message if this was a local file invite
				if (fileTransferMessage.inviteMessageType == YMAOManaged.InviteMessageType.Invite)
				{
					var fileTransferMsg = new FileTransferMessage();
					fileTransferMsg.TimeStamp = fileTransferMessage.timestamp;
					fileTransferMsg.Recipient = OtherParty;
					fileTransferMsg.Sender = SessionManager.Current.CurrentUser;
					fileTransferMsg.OriginalYMAOMessage = fileTransferMessage;
					ReceiveMessage(fileTransferMsg);
				}
			}
		}

		public DiabloUser OtherParty
		{
			get { return _otherParty; }
			// Uses reference identity, so a different object for the same contact still moves the
			// handler.
			set
			{
				if (!ReferenceEquals(_otherParty, value))
				{
					if (_otherParty != null)
					{
						_otherParty.PropertyChanged -= OtherParty_PropertyChanged;
					}
					_otherParty = value;
					if (_otherParty != null)
					{
						_otherParty.PropertyChanged += OtherParty_PropertyChanged;
					}
					RaisePropertyChanged("OtherParty");
				}
			}
		}

		/// <summary>
		/// When the contact goes offline, any typing indicator is removed. IsOnline and IsMobile
		/// changes are re-raised through OtherPartyPropertyChanged; other properties are ignored.
		/// </summary>
		public void OtherParty_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName.Length > 0)
			{
				if (e.PropertyName.StartsWith("IsOnline"))
				{
					if (OtherParty.IsOnline == false)
					{
						if (Messages.Contains(_isTypingMessage))
						{
							Messages.Remove(_isTypingMessage);
						}
					}
					OnOtherPartyPropertyChanged("IsOnline");
				}
				else if (e.PropertyName == "IsMobile")
				{
					OnOtherPartyPropertyChanged("IsMobile");
				}
			}
		}

		private void OnOtherPartyPropertyChanged(string prop)
		{
			if (OtherPartyPropertyChanged != null)
			{
				OtherPartyPropertyChanged(this, new PropertyChangedEventArgs(prop));
			}
		}

		/// <summary>
		/// Returns the buddy for the first participant that is a YahooUser or PhoneUser and skips
		/// any other participant kinds. Returns null for a null channel or when no participant
		/// matches.
		/// </summary>
		public static DiabloUser GetOtherPartyFromChannel(YMAOManaged.IChannel channel)
		{
			if (channel != null)
			{
				YMAOManaged.UserCollection participants = channel.getParticipants();
				for (var i = 0; i < participants.count(); i++)
				{
					if (participants[i] is YMAOManaged.YahooUser)
					{
						return SessionManager.Current.FindBuddy(
							participants[i] as YMAOManaged.YahooUser, true);
					}
					else if (participants[i] is YMAOManaged.PhoneUser)
					{
						return SessionManager.Current.FindBuddy(
							participants[i] as YMAOManaged.PhoneUser, true);
					}
				}
			}

			return null;
		}

		public bool InitiatedByOtherParty
		{
			get { return _bInitiatedByOtherParty; }
			set
			{
				if (_bInitiatedByOtherParty != value)
				{
					_bInitiatedByOtherParty = value;
					RaisePropertyChanged("InitiatedByOtherParty");
				}
			}
		}

		/// <summary>
		/// Draft text consumed by the parameterless SendMessage.
		/// </summary>
		public string PendingMessage
		{
			get { return _pendingMessage; }
			set
			{
				if (_pendingMessage != value)
				{
					_pendingMessage = value;
					RaisePropertyChanged("PendingMessage");
				}
			}
		}

		#region Typing Notifications
		public bool IsTyping
		{
			get { return _isTyping; }
			set
			{
				if (_isTyping != value)
				{
					_isTyping = value;
					RaisePropertyChanged("IsTyping");
				}
			}
		}

		/// <summary>
		/// Stops first so the timer fires at most once per start. If the contact still reports
		/// typing, it rearms for another 15 seconds; otherwise it hides and removes the indicator.
		/// </summary>
		private void OtherPartyIsTypingTimer_Tick(object sender, EventArgs e)
		{
			_otherPartyIsTypingTimer.Stop();
			if (IsTyping == true)
			{
				_otherPartyIsTypingTimer.Start();
			}
			else
			{
				_isTypingMessage.IsVisible = false;
				if (Messages.Contains(_isTypingMessage))
				{
					Messages.Remove(_isTypingMessage);
				}
			}
		}
		#endregion

		public MessageCollection Messages
		{
			get
			{
				if (_messages == null)
				{
					_messages = new MessageCollection();
				}
				return _messages;
			}
		}

		public PhotoSharingMessage PhotoShare
		{
			// Goes through the setter so the new entry's PropertyChanged handler is attached;
			// Invalid marks "no photo-sharing session yet" for HandlePhotoSharingMessage.
			get
			{
				if (_photoShare == null)
				{
					var photoShare = new PhotoSharingMessage();
					photoShare.State = PhotoSharingMessageState.Invalid;
					PhotoShare = photoShare;
				}
				return _photoShare;
			}
			protected set
			{
				if (_photoShare != value)
				{
					if (_photoShare != null)
					{
						_photoShare.PropertyChanged -= new PropertyChangedEventHandler(OnPhotoSharePropertyChanged);
					}

					_photoShare = value;

					if (_photoShare != null)
					{
						_photoShare.PropertyChanged += new PropertyChangedEventHandler(OnPhotoSharePropertyChanged);
					}

					RaisePropertyChanged("PhotoShare");
				}
			}
		}

		/// <summary>
		/// Both State and Photos changes are re-raised as "Photos", so anything bound to Photos
		/// refreshes when the session state changes.
		/// </summary>
		private void OnPhotoSharePropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			switch (e.PropertyName)
			{
				case "State":
				case "Photos":
					RaisePropertyChanged("Photos");
					break;
			}
		}

		public bool IsPhotoSharingEnabled
		{
			get { return ((PhotoShare != null) && PhotoShare.IsAccepted); }
		}

		public PhotoSharingMessageDataCollection Photos
		{
			get { return PhotoShare.Photos; }
		}

		/// <summary>
		/// Each pending photo is cleared of its pending flag and wrapped in its own message with
		/// state None. For example, 3 photos with 2 pending yield 2 messages of one photo each. The
		/// messages are sent only after the loop.
		/// </summary>
		public void CommitPendingPhotos()
		{
			if (Photos != null)
			{
				List<PhotoSharingMessage> pending = new List<PhotoSharingMessage>();
				foreach (PhotoSharingMessageData psm in Photos)
				{
					PhotoSharingMessage newPsm = new PhotoSharingMessage();
					newPsm.State = PhotoSharingMessageState.None;
					if (psm.IsPending == true)
					{
						psm.IsPending = false;
						newPsm.Photos.Add(psm);
						if (newPsm.Photos.Count > 0)
						{
							pending.Add(newPsm);
						}
					}
				}
				foreach (PhotoSharingMessage msg in pending)
				{
					SendMessage(msg);
				}
			}
		}

		/// <summary>
		/// Collects first and removes afterwards, so the collection is not changed while it is
		/// being enumerated.
		/// </summary>
		public void ClearPendingPhotos()
		{
			if (Photos != null)
			{
				List<PhotoSharingMessageData> pending = new List<PhotoSharingMessageData>();
				foreach (PhotoSharingMessageData psm in Photos)
				{
					if (psm.IsPending == true)
					{
						pending.Add(psm);
					}
				}
				foreach (PhotoSharingMessageData psm in pending)
				{
					Photos.Remove(psm);
				}
			}
		}

		/// <summary>
		/// Sets the local session state, then builds a message with the same state and passes it to
		/// SendMessage(Message). The Decline, Cancel and End methods below follow the same pattern.
		/// </summary>
		public void AcceptPhotoSharing()
		{

			if (PhotoShare != null)
			{
				PhotoShare.State = PhotoSharingMessageState.Accepted;
				var psm = new PhotoSharingMessage();
				psm.State = PhotoSharingMessageState.Accepted;
				SendMessage(psm);
			}
		}

		public void DeclinePhotoSharing()
		{

			if (PhotoShare != null)
			{
				PhotoShare.State = PhotoSharingMessageState.Declined;
				PhotoSharingMessage psm = new PhotoSharingMessage();
				psm.State = PhotoSharingMessageState.Declined;
				SendMessage(psm);
			}
		}

		public void CancelPhotoSharing()
		{

			if (PhotoShare != null)
			{
				PhotoShare.State = PhotoSharingMessageState.Canceled;
				PhotoSharingMessage psm = new PhotoSharingMessage();
				psm.State = PhotoSharingMessageState.Canceled;
				SendMessage(psm);
			}
		}

		public void EndPhotoSharing()
		{
			if (PhotoShare != null)
			{
				PhotoShare.State = PhotoSharingMessageState.Ended;
				PhotoSharingMessage psm = new PhotoSharingMessage();
				psm.State = PhotoSharingMessageState.Ended;
				SendMessage(psm);
			}
		}

		/// <summary>
		/// An invite starts or restarts the session when none exists yet (Invalid) or when the
		/// message is itself Invited. A photo-only message (None) changes nothing while the session
		/// is Accepted or Invited, but restarts the invite in any other state. Other states are
		/// copied over. Photos are appended only in Accepted or Invited. Example: current Accepted,
		/// incoming None with 2 photos, leaves the state unchanged and adds 2 photos.
		/// </summary>
		private void HandlePhotoSharingMessage(PhotoSharingMessage psm, bool isSource)
		{

			if (psm == null)
			{
				return;
			}

			bool currentStateSet = true;

			if (PhotoShare.State != PhotoSharingMessageState.Invalid && psm.State != PhotoSharingMessageState.Invited)
			{
				switch (psm.State)
				{
					case PhotoSharingMessageState.None:
						if (PhotoShare.State == PhotoSharingMessageState.Accepted || PhotoShare.State == PhotoSharingMessageState.Invited)
						{
							// Nothing has changed
							currentStateSet = false;
						}
						break;
					default:
						PhotoShare.State = psm.State;
						currentStateSet = false;
						break;
				}
			}

			if (currentStateSet)
			{
				PhotoShare.State = PhotoSharingMessageState.Invited;
				PhotoShare.IsSource = isSource;
				PhotoShare.Photos.Clear();

				// The single PhotoShare entry is moved to the end of the list rather than added
				// again, so a restarted invite appears as the latest entry.
				int index = Messages.IndexOf(PhotoShare);
				if (index >= 0)
				{
					Messages.Move(index, Messages.Count - 1);
				}
				else
				{
					Messages.Add(PhotoShare);
				}

				RaisePropertyChanged("Photos");
			}


			if (PhotoShare.State == PhotoSharingMessageState.Accepted || PhotoShare.State == PhotoSharingMessageState.Invited)
			{
				PhotoShare.AddPhotos(psm.Photos);
			}
		}

		/// <summary>
		/// Does nothing until the conversation has a contact. Photo-sharing messages update
		/// PhotoShare instead of the list (this side is their source unless the contact sent them),
		/// but they still raise the sent or received event below.
		/// </summary>
		public void ReceiveMessage(Message message)
		{
			if (OtherParty == null || message == null)
			{
				return;
			}

			if (message is PhotoSharingMessage)
			{
				HandlePhotoSharingMessage(message as PhotoSharingMessage, message.Sender != OtherParty);
			}
			else if (message.IsAllowedInMessageList)
			{
				Messages.Add(message);
				// Removing and re-adding the typing indicator keeps it as the last entry after the
				// new message.
				if (Messages.Contains(_isTypingMessage))
				{
					Messages.Remove(_isTypingMessage);
				}
				if (IsTyping)
				{
					_isTypingMessage.TimeStamp = DateTime.Now;
					Messages.Add(_isTypingMessage);
				}
			}

			if (message.Sender == OtherParty)
			{
				if (AnyMessageReceived != null)
				{
					AnyMessageReceived(this, new AnyMessageEventArgs(this, message));
				}
			}
			else
			{
				if (AnyMessageSent != null)
				{
					AnyMessageSent(this, new AnyMessageEventArgs(this, message));
				}
			}
		}

		private YMAOManaged.YahooTypingMessage YMAOYahooTypingMessage
		{
			get { return (_ymaoYahooTypingMessage); }
			// Moves the PropertyChanged handler to the new protocol typing object, so only the
			// latest one drives IsTyping.
			set
			{
				if (_ymaoYahooTypingMessage != value)
				{
					if (_ymaoYahooTypingMessage != null)
					{
						_ymaoYahooTypingMessage.PropertyChanged -= YahooTypingMessage_PropertyChanged;
					}
					_ymaoYahooTypingMessage = value;
					if (_ymaoYahooTypingMessage != null)
					{
						_ymaoYahooTypingMessage.PropertyChanged += YahooTypingMessage_PropertyChanged;
					}
				}
			}
		}

		/// <summary>
		/// A system message returns right after being added, so it leaves the typing state alone. A
		/// text, buzz or photo-sharing message clears the remote typing state and indicator.
		/// </summary>
		public void ReceiveIMessage(YMAOManaged.IMessage msg)
		{
			if (msg is YMAOManaged.IIMMessage)
			{
				if (msg is YMAOManaged.YahooIMSystemMessage)
				{
					var sysMsg = new YahooSystemMessage();
					sysMsg.OriginalYMAOMessage = msg;
					sysMsg.TimeStamp = DateTime.Now;
					sysMsg.Sender = OtherParty;
					ReceiveMessage(sysMsg);
					return;
				}
				PhotoSharingMessage psm = PhotoSharingMessage.CreateFromString((msg as YMAOManaged.IIMMessage).message);
				if (BuzzMessage.IsBuzz(msg))
				{
					var buzzMsg = new BuzzMessage();
					buzzMsg.TimeStamp = System.DateTime.Now;
					buzzMsg.Sender = OtherParty;
					buzzMsg.OriginalYMAOMessage = msg;
					ReceiveMessage(buzzMsg);
				}
				else if (psm != null)
				{
					psm.Sender = OtherParty;
					psm.OriginalYMAOMessage = msg;
					ReceiveMessage(psm);
				}
				else
				{
					var yahooIM = new TextMessage(
						msg as YMAOManaged.IIMMessage,
						OtherParty, SessionManager.Current.CurrentUser
					);
					// Offline messages keep the server's timestamp, because they were sent
					// earlier; live messages are stamped with the local time of arrival.
					if (msg is YMAOManaged.YahooIMOfflineMessage)
					{
						yahooIM.TimeStamp = msg.timestamp;
					}
					else
					{
						yahooIM.TimeStamp = System.DateTime.Now;
					}
					yahooIM.OriginalYMAOMessage = msg;
					ReceiveMessage(yahooIM);
				}

				IsTyping = false;
				_otherPartyIsTypingTimer.Stop();

				_isTypingMessage.IsVisible = false;
				_isTypingMessage.StoppedTyping = true;
				_isTypingMessage.TimeStamp = System.DateTime.Now;
				Messages.Remove(_isTypingMessage);
			}
			else if (msg is YMAOManaged.YahooTypingMessage)
			{
				// Shows the indicator for a new typing notice and starts the 15-second check that
				// hides it once typing stops.
				YMAOYahooTypingMessage = msg as YMAOManaged.YahooTypingMessage;
				IsTyping = YMAOYahooTypingMessage.isTyping;

				_isTypingMessage.IsVisible = IsTyping;
				_isTypingMessage.StoppedTyping = false;
				_isTypingMessage.IsHistorical = false;
				_isTypingMessage.TimeStamp = System.DateTime.Now;
				if (!Messages.Contains(_isTypingMessage))
					Messages.Add(_isTypingMessage);
				_otherPartyIsTypingTimer.Start();
			}
			else if (msg is YMAOManaged.IFileTransferMessage)
			{
				YMAOManaged.IFileTransferMessage fileTransferMessage = msg as YMAOManaged.IFileTransferMessage;
				if (fileTransferMessage != null && fileTransferMessage.inviteMessageType == YMAOManaged.InviteMessageType.Invite)
				{
					var ftMsg = new FileTransferMessage();
					ftMsg.TimeStamp = System.DateTime.Now;
					ftMsg.Sender = OtherParty;
					ftMsg.Recipient = SessionManager.Current.CurrentUser;
					ftMsg.OriginalYMAOMessage = fileTransferMessage;
					ReceiveMessage(ftMsg);
				}
			}
			else if (msg is YMAOManaged.IMediaMessage)
			{
				YMAOManaged.IMediaMessage invMsg = msg as YMAOManaged.IMediaMessage;
				if (invMsg != null && invMsg.inviteMessageType == YMAOManaged.InviteMessageType.Invite)
				{
					var vmsMsg = new MediaInviteMessage();
					vmsMsg.TimeStamp = System.DateTime.Now;
					vmsMsg.Sender = OtherParty;
					vmsMsg.Recipient = SessionManager.Current.CurrentUser;
					vmsMsg.OriginalYMAOMessage = invMsg;
					ReceiveMessage(vmsMsg);
				}
			}
		}

		/// <summary>
		/// Every property change refreshes IsTyping, but only a change to isTyping with a true
		/// value adds and shows the indicator; hiding is left to the 15-second timer.
		/// </summary>
		private void YahooTypingMessage_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			YMAOManaged.YahooTypingMessage typingMessage = sender as YMAOManaged.YahooTypingMessage;
			IsTyping = typingMessage.isTyping;
			if (e.PropertyName == "isTyping")
			{
				if (IsTyping)
				{
					if (!Messages.Contains(_isTypingMessage))
					{
						_isTypingMessage.TimeStamp = DateTime.Now;
						Messages.Add(_isTypingMessage);
					}
					_isTypingMessage.IsVisible = true;
					_otherPartyIsTypingTimer.Start();
				}
			}
			_isTypingMessage.StoppedTyping = false;
			_isTypingMessage.IsHistorical = false;
			_isTypingMessage.TimeStamp = DateTime.Now;
		}

		/// <summary>
		/// Returns 0 when there is no draft; otherwise returns the string overload's result. The
		/// draft is cleared whether or not the send succeeded.
		/// </summary>
		public int SendMessage()
		{
			int res = 0;
			if (PendingMessage.Length > 0)
			{
				res = SendMessage(PendingMessage);
				PendingMessage = "";
			}
			return res;
		}

		/// <summary>
		/// Measures UTF-8 bytes, not characters. For example, 930 ASCII characters are 930 bytes
		/// and pass, while 400 three-byte characters are 1200 bytes and return -1.
		/// </summary>
		public static int CheckIMLength(string text)
		{
			var utf8 = new System.Text.UTF8Encoding();
			int nBytes = utf8.GetByteCount(text);
			if (nBytes > 930)
			{
				return -1;
			}

			return nBytes;
		}

		/// <summary>
		/// Returns the UTF-8 byte count on success, -1 for empty text or no IM channel, -2 for text
		/// over the byte limit, and -3 when the channel reports a failed send.
		/// </summary>
		public int SendMessage(string text)
		{
			// If an empty string is passed in or
			// the channel is not open
			// reject
			if (String.IsNullOrEmpty(text) || IMChannel == null)
			{
				return -1;
			}

			YMAOManaged.YCPError cpError = new YMAOManaged.YCPError();
			int nSentSize = CheckIMLength(text);
			// Make sure we're not sending a message that is too big
			if (nSentSize < 0)
			{
				return -2;
			}

			IMChannel.sendIM(text, ref cpError);
			if (!cpError.Succeeded())
			{
				return -3;
			}
			return nSentSize;
		}

		/// <summary>
		/// Only text, buzz and photo-sharing messages reach the wire, through their string form and
		/// the string overload; that overload's result is not passed back.
		/// </summary>
		public bool SendMessage(
			Message msg
		)
		{
			// If no message was passed in or
			// if no recipient in the conversation
			// we should fail
			if (OtherParty == null || msg == null)
			{
				return false;
			}

			// Client side we don't really want to send message
			// objects over.  We want to only send messages that
			// will be sent over the wire 
			if ((msg is TextMessage) || (msg is BuzzMessage) || (msg is PhotoSharingMessage))
			{
				SendMessage(msg.ToString());
			}
			return false;
		}

		private void IsTypingTimer_Tick(object sender, EventArgs e)
		{
			ClearIsTypingMessage();
		}

		/// <summary>
		/// Sends "typing" only when the five-second window is not already running, then restarts
		/// it. A burst of keystrokes therefore sends one notice, and the tick sends the stop notice
		/// five seconds after the last one. Needs OtherParty set.
		/// </summary>
		public void SendIsTypingMessage()
		{
			if (_isTypingTimer.IsEnabled == false)
			{
				YMAOManaged.YCPError cpError = new YMAOManaged.YCPError();
				if (IMChannel != null && OtherParty.BaseUser is YMAOManaged.YahooUser)
				{
					IMChannel.sendTypingNotification(true, ref cpError);
				}
			}
			_isTypingTimer.Start();
		}

		/// <summary>
		/// Stops the window first so a later keystroke sends a fresh "typing" notice. The stop
		/// notice goes only to YahooUser contacts with an open IM channel.
		/// </summary>
		public void ClearIsTypingMessage()
		{
			_isTypingTimer.Stop();
			YMAOManaged.YCPError cpError = new YMAOManaged.YCPError();
			if (IMChannel != null && OtherParty.BaseUser is YMAOManaged.YahooUser)
			{
				IMChannel.sendTypingNotification(false, ref cpError);
			}
		}

		/// <summary>
		/// Destructor, to clean up if this object is not disposed correctly
		/// </summary>
		~Conversation()
		{
			Dispose(false);
		}

		/// <summary>
		/// Public method to dispose the IDisposable object
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		private bool __disposed = false;

		/// <summary>
		/// Protected virtual object to dispose the object.
		/// </summary>
		/// <param name="bDisposing">true if being called from Dispose() or false if being called from the destructor</param>
		protected virtual void Dispose(bool bDisposing)
		{
			// Only the explicit Dispose path releases the IM channel and the typing-message
			// handler. The finalizer path just sets the flag, as managed objects must not be
			// touched during finalization. The flag makes repeated calls do nothing.
			if (!__disposed)
			{
				if (bDisposing)
				{
					IMChannel = null;
					YMAOYahooTypingMessage = null;
				}

				__disposed = true;
			}
		}

		#endregion    property accessors
	}
}

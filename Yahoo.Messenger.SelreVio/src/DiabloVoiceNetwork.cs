using System;
using System.ComponentModel;
using YMAOManaged;
using Yahoo.Shared;

namespace Yahoo.Messenger.SelreVio
{
	public class DiabloVoiceNetwork: YahooMediaNetwork, INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;
		protected void RaisePropertyChanged(string propName)
		{
			if (this.PropertyChanged != null)
			{
				this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
			}
		}
		
		public class Call : INotifyPropertyChanged
		{
			public string CallerDiplayName;

			public event PropertyChangedEventHandler PropertyChanged;
			protected void RaisePropertyChanged(string propName)
			{
				if (this.PropertyChanged != null)
				{
					this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
				}
			}

			private bool _isOnHold;
			public bool IsOnHold
			{
				get 
				{
					return this._isOnHold;
				}
				set
				{
					if (_isOnHold != value)
					{
						this._isOnHold = value;
						RaisePropertyChanged("IsOnHold");
					}
				}
			}


			private bool _isMicrophoneMuted;
			public bool IsMicrophoneMuted
			{
				get 
				{
					return this._isMicrophoneMuted;
				}
				set
				{
					if (_isMicrophoneMuted != value)
					{
						this._isMicrophoneMuted = value;
						RaisePropertyChanged("IsMicrophoneMuted");
					}
				}
			}

			private System.Windows.Threading.DispatcherTimer _durationTimer = null;
			private void StartDurationTimer()
			{
				this._durationTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Normal);
				this._durationTimer.Interval = System.TimeSpan.FromSeconds(0.5);
				this._durationTimer.Tick += new System.EventHandler(this.DurationTimer_Tick);
				this.StartTime = System.DateTime.Now;
				this._durationTimer.IsEnabled = true;
				this._durationTimer.Start();
			}
			
			private void DurationTimer_Tick(object sender, System.EventArgs e)
			{
				this.UpdateDuration();
			}

			private void UpdateDuration()
			{
				this.Duration = System.DateTime.Now - this.StartTime;
			}

			private void StopDurationTimer()
			{
				if (this._durationTimer != null)
				{
					this._durationTimer.Stop();
					this.UpdateDuration();
					this._durationTimer = null;
				}
			}

			private System.TimeSpan _duration = System.TimeSpan.FromSeconds(0);
			public System.TimeSpan Duration
			{
				get 
				{
					return this._duration;
				}
				set
				{
					if (!this._duration.Equals(value))
					{
                        this._duration = value;
						RaisePropertyChanged("Duration");
					}
				}
			}


			private System.DateTime _startTime = System.DateTime.Today;
			public System.DateTime StartTime
			{
				get
				{
					return this._startTime;
				}
				set
				{
					if (this._startTime != value)
					{
						this._startTime = value;
						this.RaisePropertyChanged("StartTime");
					}
				}
			}

			private VoiceConversationState _state;
			public VoiceConversationState State
			{
				get
				{
					return this._state;
				}
				set
				{
					if (this._state != value)
					{
						VoiceConversationState oldValue = this._state;
						this._state = value;
						RaisePropertyChanged("State");
						RaiseStateChanged(oldValue, this._state);
						switch (State)
						{
							case VoiceConversationState.Disconnected:
								this.StopDurationTimer();
								break;

							case VoiceConversationState.Calling:
								this.StopDurationTimer();
								this.Duration = System.TimeSpan.FromSeconds(0);
								break;

							case VoiceConversationState.Connected:
								this.StartDurationTimer();
								break;

							case VoiceConversationState.HangingUp:
								this.StopDurationTimer();
								break;

							case VoiceConversationState.OnHold:
								break;

							case VoiceConversationState.Error:
								this.StopDurationTimer();
								this.Duration = System.TimeSpan.FromSeconds(0);
								break;

							default:
								this.StopDurationTimer();
								this.Duration = System.TimeSpan.FromSeconds(0);
								break;
						}
					}
				}
			}

			private double _microphoneLevel = 10;
			public double MicrophoneLevel
			{
				get 
				{
					return this._microphoneLevel;
				}
				protected set
				{
					if (this._microphoneLevel != value)
					{
					    this._microphoneLevel = value + Epsilon;
						RaisePropertyChanged("MicrophoneLevel");
					}
				}
			}

			private double _speakerLevel = 10;
			public double SpeakerLevel
			{
				get 
				{
					return this._speakerLevel;
				}
				protected set
				{
					if (this._speakerLevel != value)
					{
						this._speakerLevel = value + Epsilon;
						RaisePropertyChanged("SpeakerLevel");
					}
				}
			}

			public event System.EventHandler<VoiceConversationStateChangedEventArgs>  StateChanged;
			protected void RaiseStateChanged(VoiceConversationState oldValue, VoiceConversationState newValue)
			{
				if (this.StateChanged != null)
				{
					this.StateChanged(this, new VoiceConversationStateChangedEventArgs(oldValue, newValue));
				}
			}
				
			private YahooMediaSession m_mediaSession;
			public YahooMediaSession MediaSession
			{
				get
				{
					return this.m_mediaSession;
				}
				set
				{
					if (this.m_mediaSession != value)
					{
						if (this.m_mediaSession != null)
						{
							this.m_mediaSession.PropertyChanged -= new System.ComponentModel.PropertyChangedEventHandler(this.m_mediaSession_PropertyChanged);
							this.m_mediaSession.channel.close();
							this.m_mediaSession = null;
						}
						this.m_mediaSession = value;
						if (this.m_mediaSession != null)
						{
							this.m_mediaSession.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(this.m_mediaSession_PropertyChanged);
						}
					}
				}
			}

			private void m_mediaSession_PropertyChanged(object sender, PropertyChangedEventArgs e)
			{
				if (e.PropertyName == "inviteSessionState")
				{
					switch (this.MediaSession.inviteSessionState)
					{
						case YMAOManaged.InviteSessionState.AGENT_STATE_RINGING:
							this.State = VoiceConversationState.Ringing;
							break;

						case InviteSessionState.AGENT_STATE_CONNECTED:
							this.State = VoiceConversationState.Connected;
							break;

						case InviteSessionState.AGENT_STATE_TRYING:
							this.State = VoiceConversationState.Calling;
							break;

						case InviteSessionState.AGENT_STATE_FAILED:
							this.State = VoiceConversationState.Disconnected;
							break;

						case InviteSessionState.AGENT_STATE_COMPLETED:
							this.State = VoiceConversationState.Disconnected;
							break;

						default:
							break;
					}
				}
				else if (e.PropertyName == "currentSpeakerVolume")
				{
					this.SpeakerLevel = this.MediaSession.currentSpeakerVolume;
				}
				else if (e.PropertyName == "currentMicrophoneVolume")
				{
					this.MicrophoneLevel = this.MediaSession.currentMicrophoneVolume;
				}
			}
			
			public void HangUp()
			{
				this.State = VoiceConversationState.HangingUp;
			}
		}

		private static System.Random _randomGenerator = new System.Random();
		protected static double Epsilon
		{
			get
			{
				return (double)_randomGenerator.Next(0, 1000) / 100000;
			}
		}
		
		private const string VOICE_PATH_PREFIX = @"c:\temp\voice";

		public static DiabloVoiceNetwork Create(string yid, string displayName, YahooBuddyNetwork buddyNetwork)
		{
			if (string.IsNullOrEmpty(yid))
			{
				return null;
			}

			string dirCache = @"C:\Program Files\Yahoo!\Messenger\Cache";
			string dirMedia = @"C:\Program Files\Yahoo!\Messenger\Media\RingTones";
			string dirVoiceMail = string.Format(@"{0}\\{1}\voicemail", VOICE_PATH_PREFIX, yid);
			try
			{
				System.IO.Directory.CreateDirectory(dirCache);
				System.IO.Directory.CreateDirectory(dirMedia);
				System.IO.Directory.CreateDirectory(dirVoiceMail);
			}
			catch
			{
			}

			return new DiabloVoiceNetwork(buddyNetwork, dirCache, dirMedia, "Diablo");
		}
		
		public System.Collections.ObjectModel.ObservableCollection<IInviteMessage> PendingInviteMessages = new System.Collections.ObjectModel.ObservableCollection<IInviteMessage>();
		public System.Collections.ObjectModel.ObservableCollection<Call> Calls = new System.Collections.ObjectModel.ObservableCollection<Call>();

		private VoiceConversationState _state;
		public VoiceConversationState State
		{
			get
			{
				return _state;
			}
			set
			{
				if (this._state != value)
				{
					VoiceConversationState oldValue = this._state;
					this._state = value;
					RaisePropertyChanged("State");
					RaiseStateChanged(oldValue, this._state);
					switch (this.State)
					{
						case VoiceConversationState.Disconnected:
							break;

						case VoiceConversationState.Calling:
							break;

						case VoiceConversationState.Ringing:
							break;

						case VoiceConversationState.Connected:
							break;

						case VoiceConversationState.HangingUp:
							break;

						case VoiceConversationState.OnHold:
							break;

						case VoiceConversationState.Error:
							break;
					}
				}
			}
		}
		public Call CurrentCall = null;
		
		private bool _isVoiceNetworkReady;
		public bool IsVoiceNetworkReady
		{
			get
			{
				return this._isVoiceNetworkReady;
			}
			set
			{
				if (this._isVoiceNetworkReady != value)
				{
					this._isVoiceNetworkReady = value;
					this.RaisePropertyChanged("IsVoiceNetworkReady");
				}
			}
		}

		public bool IsConversing
		{
			get
			{
				return (this.Calls.Count > 0);
			}
		}

		private double _microphoneLevel = 10; // this is the input volume
		public double MicrophoneLevel
		{
			get 
			{
				return this._microphoneLevel;
			}
			protected set
			{
				if (this._microphoneLevel != value)
				{
					this._microphoneLevel = value + Epsilon;
					this.RaisePropertyChanged("MicrophoneLevel");
				}
			}
		}
		private double _speakerLevel = 10; // this is the output volume
		public double SpeakerLevel
		{
			get 
			{
				return this._speakerLevel;
			}
			protected set
			{
				if (this._speakerLevel != value)
				{
					this._speakerLevel = value + Epsilon;
					this.RaisePropertyChanged("SpeakerLevel");
				}
			}
		}

		public double SpeakerVolumeValue
		{
			get { return SpeakerLevel; }
			set 
			{
				SpeakerLevel = value;
				RaisePropertyChanged("SpeakerVolumeValue");
			}
		}

		private bool _isSpeakerMuted = false;
		public bool IsSpeakerMuted
		{
			get 
			{
				return this._isSpeakerMuted;
			}
			set
			{
				if (this._isSpeakerMuted != value)
				{
					this._isSpeakerMuted = value;
					this.RaisePropertyChanged("IsSpeakerMuted");
				}
			}
		}
		
		public void HangUpCall(Call call)
		{
			// HangUp stops the duration timer; dropping the session closes its channel and, like
			// the line before it, detaches a handler.
			call.HangUp();
			call.PropertyChanged -= new PropertyChangedEventHandler(this.OnCallPropertyChanged);
			call.MediaSession = null;
			Calls.Remove(call);
			if ((CurrentCall != null) && (CurrentCall == call))
			{
				CurrentCall = null;
			}
		}

		private void CleanupCall(Call call)
		{
			if (m_mediaChannel != null)
			{
				m_mediaChannel.MessageReceived -= new EventHandler<MessageReceivedArgs>(m_mediaChannel_MessageReceived);
				m_mediaChannel = null;
			}
			
			call = null;
		}

		public event System.EventHandler<VoiceConversationStateChangedEventArgs>  StateChanged;
		protected void RaiseStateChanged(VoiceConversationState oldValue, VoiceConversationState newValue)
		{
			if (this.StateChanged != null)
			{
				this.StateChanged(this, new VoiceConversationStateChangedEventArgs(oldValue, newValue));
			}
		}

		public DiabloVoiceNetwork(YahooBuddyNetwork buddyNetwork, string dirCache, string dirMedia, string applicationName)
			: base(buddyNetwork, dirCache, dirMedia, applicationName)
		{
			m_buddyNetwork = buddyNetwork;

			LoggedIn += new EventHandler<LoggedInArgs>(DiabloVoiceNetwork_LoggedIn);
			LoggedOff += new EventHandler<LoggedOffArgs>(DiabloVoiceNetwork_LoggedOff);
			LoginFailed += new EventHandler<LoginFailedArgs>(DiabloVoiceNetwork_LoginFailed);
		}

		private void m_mediaChannel_MessageReceived(object sender, MessageReceivedArgs e)
		{
			if (e.message is YMAOManaged.IInviteMessage)
			{
				YMAOManaged.IInviteMessage inviteMessage = e.message as YMAOManaged.IInviteMessage;
				if (inviteMessage.inviteMessageType == YMAOManaged.InviteMessageType.X_YIM_VOICECHAT_INVITE_INVITE)
				{
					PendingInviteMessages.Add(e.message as YMAOManaged.IInviteMessage);
				}
			}
		}

		public void AcceptCall(IInviteMessage m)
		{
			YCPError error = new YCPError();
			m.session.channel.acceptSession(m.session, ref error);
			Call call = new Call();
			call.PropertyChanged += new PropertyChangedEventHandler(this.OnCallPropertyChanged);
			call.MediaSession = m.session as YMAOManaged.YahooMediaSession;
			this.Calls.Add(call);
		}

		public void DeclineCall(IInviteMessage m)
		{
			YCPError error = new YCPError();
			m.session.channel.declineSession(m.session, ref error);
		}
		
		private void DiabloVoiceNetwork_LoggedIn(object sender, LoggedInArgs e)
		{
			m_mediaChannelProvider = getYahooMediaChannelProvider();
			m_mediaChannelProvider.NewChannel += new EventHandler<NewChannelArgs>(m_mediaChannelProvider_NewChannel);
		}

		private void DiabloVoiceNetwork_LoggedOff(object sender, LoggedOffArgs e)
		{
			if (m_mediaChannelProvider != null)
			{
				m_mediaChannelProvider.NewChannel -= new EventHandler<NewChannelArgs>(m_mediaChannelProvider_NewChannel);
			}
			m_mediaChannelProvider = null;
		}

		private void DiabloVoiceNetwork_LoginFailed(object sender, LoginFailedArgs e)
		{
			this.State = VoiceConversationState.Disconnected;
		}

		private void m_mediaChannelProvider_NewChannel(object sender, NewChannelArgs e)
		{
			if (e.isIncoming)
			{
				m_mediaChannel = e.channel as YMAOManaged.YahooMediaChannel;
				m_mediaChannel.MessageReceived += new EventHandler<MessageReceivedArgs>(m_mediaChannel_MessageReceived);
			}
		}

		public void Shutdown()
		{
			if (this.Calls != null)
			{
				for (int i = Calls.Count; i > 0; i--)
				{
					HangUpCall(Calls[i - 1]);
				}
			}

			base.Shutdown();
			
			LoggedIn -= new EventHandler<LoggedInArgs>(DiabloVoiceNetwork_LoggedIn);
			LoggedOff -= new EventHandler<LoggedOffArgs>(DiabloVoiceNetwork_LoggedOff);
			LoginFailed -= new EventHandler<LoginFailedArgs>(DiabloVoiceNetwork_LoginFailed);

			if (m_mediaChannelProvider != null)
			{
				m_mediaChannelProvider.NewChannel -= new EventHandler<NewChannelArgs>(m_mediaChannelProvider_NewChannel);
				m_mediaChannelProvider = null;
			}

			m_buddyNetwork = null;
		}
		
		protected YahooBuddyNetwork m_buddyNetwork;
		protected YahooMediaChannelProvider m_mediaChannelProvider = null;
		protected YahooMediaChannel m_mediaChannel = null;		
		protected bool m_isCalling = false;
		
		public void CallPC(string yid, string displayName)
		{
			YCPError error = new YCPError();
			if (!m_isCalling)
			{
				try
				{
					IUser dummy = null;
					m_mediaChannel = this.getYahooMediaChannelProvider().createChannel(this.m_buddyNetwork.getYahooMyself(), dummy, ref error) as YMAOManaged.YahooMediaChannel;
					if ((error.errorCode != YCPErrorCode.YCP_ERROR_NONE) || (m_mediaChannel == null))
					{
						throw new System.Exception("Form1.call_Click.m_mediaChannelProvider.createChannel() failed with error code '" + error.errorString + "'");
					}
					m_mediaChannel.MessageReceived += new EventHandler<MessageReceivedArgs>(m_mediaChannel_MessageReceived);
					Call call = new Call();
					call.PropertyChanged += new PropertyChangedEventHandler(OnCallPropertyChanged);
					call.MediaSession = m_mediaChannel.beginVoiceSession(dummy, ref error) as YMAOManaged.YahooMediaSession;
					if ((error.errorCode != YCPErrorCode.YCP_ERROR_NONE) || (call.MediaSession == null))
					{
						throw new System.Exception("Form1.call_Click.m_mediaChannel.beginVoiceSession() failed with error code " + error.errorString + "'");
					}
					Calls.Add(call);
					CurrentCall = call;
                    m_isCalling = true;
				}
				catch (System.Exception)
				{
					m_isCalling = false;
				}
			}
			else
			{
				if (CurrentCall != null)
					HangUpCall(CurrentCall);
				m_mediaChannel.close();
				m_mediaChannel = null;
                m_isCalling = false;
			}
		}

		public void OnCallPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "SpeakerLevel")
			{
				Call call = sender as Call;
				this.SpeakerLevel = call.SpeakerLevel;
			}
			else if (e.PropertyName == "MicrophoneLevel")
			{
				Call call = sender as Call;
				this.MicrophoneLevel = call.MicrophoneLevel;
			}
			else if (e.PropertyName == "State")
			{
				Call call = sender as Call;
				this.State = call.State;
			}
			else if (e.PropertyName == "inviteSessionState")
			{
				Call call = sender as Call;
				switch (call.MediaSession.inviteSessionState)
				{
					case YMAOManaged.InviteSessionState.AGENT_STATE_RINGING:
						this.State = VoiceConversationState.Ringing;
						break;

					case InviteSessionState.AGENT_STATE_CONNECTED:
						this.State = VoiceConversationState.Connected;
						break;

					case InviteSessionState.AGENT_STATE_TRYING:
						this.State = VoiceConversationState.Calling;
						break;

					case InviteSessionState.AGENT_STATE_FAILED:
						this.State = VoiceConversationState.Disconnected;
						break;

					case InviteSessionState.AGENT_STATE_COMPLETED:
						this.State = VoiceConversationState.Disconnected;
						break;

					default:
						break;
				}
			}
		}

		public void CallPC(DiabloUser user)
		{
			if (user != null)
			{
				CallPC(user.Id, user.DisplayText);
			}
		}

		public void CallPhone(string phone, string displayName)
		{
			if (string.IsNullOrEmpty(phone))
			{
				return;
			}
			else if (string.IsNullOrEmpty(displayName))
			{
				displayName = phone;
			}
		}
	}
}

/*
 * The model of one chat tab: the conversation it shows, its mode bits (text, voice, video, share) and
 * the view flags (history, timestamps, share search, pending messages). Every change is announced
 * through PropertyChanged; the owning collections relay a Mode change as ConversationInfoModeChanged.
 * A message received on the conversation marks the tab as having pending messages.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Yahoo.Messenger.SelreVio;

namespace Yahoo.Messenger.Skins
{
	[Flags]
	public enum ConversationWindowModes { None = 0, Text = 1, Voice = 2, Video = 4, Share = 8 }

	public class ConversationInfoModeChangedEventArgs : EventArgs
	{
		public ConversationInfoModeChangedEventArgs(Conversation c, ConversationWindowModes newValue)
		{
			Conversation = c;
			NewValue = newValue;
		}
		public Conversation Conversation { get; private set; }
		public ConversationWindowModes NewValue { get; private set; }
	}

	public class ConversationInfo : INotifyPropertyChanged
	{
		Conversation _conversation;
		ConversationWindowModes _mode = ConversationWindowModes.Text;
		bool _hasPendingMessages, _isShareSearchMode, _isShowingMessageHistory, _isShowingTimeStamps;

		public ConversationInfo(Conversation c)
		{
			SourceConversation = c;
		}

		/// <summary>
		/// True when every include bit is set in mode and no exclude bit is; a None include
		/// matches every mode.
		/// </summary>
		public static bool CheckModes(ConversationWindowModes mode, ConversationWindowModes include, ConversationWindowModes exclude)
		{
			return (mode & include) == include && (mode & exclude) == ConversationWindowModes.None;
		}

		public event PropertyChangedEventHandler PropertyChanged;

		void RaisePropertyChanged(string name)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(name));
		}

		public Conversation SourceConversation
		{
			get { return _conversation; }
			set
			{
				if (_conversation == value)
					return;
				if (_conversation != null)
					_conversation.AnyMessageReceived -= Conversation_AnyMessageReceived;
				_conversation = value;
				if (_conversation != null)
					_conversation.AnyMessageReceived += Conversation_AnyMessageReceived;
				RaisePropertyChanged("SourceConversation");
			}
		}

		void Conversation_AnyMessageReceived(object sender, AnyMessageEventArgs e)
		{
			HasPendingMessages = true;
		}

		public ConversationWindowModes Mode
		{
			get { return _mode; }
			set
			{
				if (_mode == value)
					return;
				_mode = value;
				RaisePropertyChanged("Mode");
				RaisePropertyChanged("IsTextMode");
				RaisePropertyChanged("IsVoiceMode");
				RaisePropertyChanged("IsVideoMode");
				RaisePropertyChanged("IsShareMode");
			}
		}

		bool GetMode(ConversationWindowModes m) { return (_mode & m) == m; }
		void SetMode(ConversationWindowModes m, bool on) { Mode = on ? (_mode | m) : (_mode & ~m); }

		public bool IsTextMode { get { return GetMode(ConversationWindowModes.Text); } set { SetMode(ConversationWindowModes.Text, value); } }
		public bool IsVoiceMode { get { return GetMode(ConversationWindowModes.Voice); } set { SetMode(ConversationWindowModes.Voice, value); } }
		public bool IsVideoMode { get { return GetMode(ConversationWindowModes.Video); } set { SetMode(ConversationWindowModes.Video, value); } }
		public bool IsShareMode { get { return GetMode(ConversationWindowModes.Share); } set { SetMode(ConversationWindowModes.Share, value); } }

		public bool HasPendingMessages
		{
			get { return _hasPendingMessages; }
			set { if (_hasPendingMessages != value) { _hasPendingMessages = value; RaisePropertyChanged("HasPendingMessages"); } }
		}

		public bool IsShareSearchMode
		{
			get { return _isShareSearchMode; }
			set { if (_isShareSearchMode != value) { _isShareSearchMode = value; RaisePropertyChanged("IsShareSearchMode"); } }
		}

		public bool IsShowingMessageHistory
		{
			get { return _isShowingMessageHistory; }
			set { if (_isShowingMessageHistory != value) { _isShowingMessageHistory = value; RaisePropertyChanged("IsShowingMessageHistory"); } }
		}

		public bool IsShowingTimeStamps
		{
			get { return _isShowingTimeStamps; }
			set { if (_isShowingTimeStamps != value) { _isShowingTimeStamps = value; RaisePropertyChanged("IsShowingTimeStamps"); } }
		}
	}

	/// <summary>
	/// The tabs of one window. Lookups go by contact or by conversation; every item's Mode change is
	/// relayed as ConversationInfoModeChanged while the item is in the collection.
	/// </summary>
	public class ConversationInfoCollection : ObservableCollection<ConversationInfo>
	{
		public event EventHandler<ConversationInfoModeChangedEventArgs> ConversationInfoModeChanged;

		void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			ConversationInfo ci = (ConversationInfo)sender;
			if (e.PropertyName == "Mode" && ConversationInfoModeChanged != null)
				ConversationInfoModeChanged(this, new ConversationInfoModeChangedEventArgs(ci.SourceConversation, ci.Mode));
		}

		protected override void InsertItem(int index, ConversationInfo item)
		{
			base.InsertItem(index, item);
			item.PropertyChanged += Item_PropertyChanged;
		}

		protected override void SetItem(int index, ConversationInfo item)
		{
			this[index].PropertyChanged -= Item_PropertyChanged;
			base.SetItem(index, item);
			item.PropertyChanged += Item_PropertyChanged;
		}

		protected override void RemoveItem(int index)
		{
			this[index].PropertyChanged -= Item_PropertyChanged;
			base.RemoveItem(index);
		}

		protected override void ClearItems()
		{
			foreach (ConversationInfo ci in this)
				ci.PropertyChanged -= Item_PropertyChanged;
			base.ClearItems();
		}

		/// <summary>The tab whose conversation is with the given contact, or null.</summary>
		public ConversationInfo FindConversationInfo(DiabloUser buddy)
		{
			foreach (ConversationInfo ci in this)
				if (buddy != null && ci.SourceConversation != null && ci.SourceConversation.OtherParty != null
					&& ci.SourceConversation.OtherParty.UniqueUserId == buddy.UniqueUserId)
					return ci;
			return null;
		}

		/// <summary>Position of the tab showing the conversation, or -1.</summary>
		public int IndexOf(Conversation c)
		{
			for (int i = 0; i < Count; i++)
				if (this[i].SourceConversation == c)
					return i;
			return -1;
		}

		/// <summary>The tab showing the conversation; a new tab is added at the end when there is none.</summary>
		public ConversationInfo FindOrCreateConversationInfo(Conversation c)
		{
			int i = IndexOf(c);
			if (i >= 0)
				return this[i];
			ConversationInfo ci = new ConversationInfo(c);
			Add(ci);
			return ci;
		}

		/// <summary>Removes the contact's tab; false when it has none.</summary>
		public bool Remove(DiabloUser buddy)
		{
			ConversationInfo ci = FindConversationInfo(buddy);
			return ci != null && Remove(ci);
		}
	}
}

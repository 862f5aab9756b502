using System;

namespace Yahoo.Messenger.SelreVio
{
	public class VoiceConversationStateChangedEventArgs : EventArgs
	{
		private VoiceConversationState _oldValue;
		public VoiceConversationState OldValue
		{
			get { return _oldValue; }
			protected set { _oldValue = value; }
		}

		private VoiceConversationState _newValue;
		public VoiceConversationState NewValue
		{
			get { return _newValue; }
			protected set { _newValue = value; }
		}

		public VoiceConversationStateChangedEventArgs(VoiceConversationState oldValue, VoiceConversationState newValue)
		{
			OldValue = oldValue;
			NewValue = newValue;
		}
	}
}

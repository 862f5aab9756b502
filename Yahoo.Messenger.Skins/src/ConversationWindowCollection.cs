/*
 * Every open chat window, in order of recent use (see ConversationWindow.AllWindows). Lookups go by
 * conversation; GetConversationWindow opens a new window for a conversation that no window shows.
 */
using System.Collections.ObjectModel;
using Yahoo.Messenger.SelreVio;

namespace Yahoo.Messenger.Skins
{
	public class ConversationWindowCollection : ObservableCollection<ConversationWindow>
	{
		/// <summary>The first window with a tab for the conversation, or null.</summary>
		public ConversationWindow Find(Conversation c)
		{
			foreach (ConversationWindow cw in this)
				if (cw.AllConversationInfo.IndexOf(c) >= 0)
					return cw;
			return null;
		}

		/// <summary>
		/// The window showing the conversation. When none does, a new window is made for it (it adds
		/// itself to this collection) and isNewWindow is true: that window has never been shown, so
		/// the caller must show it. isNewWindow is false for a window found open.
		/// </summary>
		public ConversationWindow GetConversationWindow(Conversation c, out bool isNewWindow)
		{
			ConversationWindow cw = Find(c);
			isNewWindow = cw == null;
			if (isNewWindow)
				cw = new ConversationWindow(c);
			return cw;
		}
	}
}

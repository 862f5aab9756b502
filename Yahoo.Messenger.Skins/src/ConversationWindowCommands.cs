/*
 * The chat window's commands; ConversationWindow binds their handlers (class bindings in its static
 * constructor, instance bindings in AddInstanceBindings). Ctrl+W closes the current tab.
 */
using System.Windows.Input;

namespace Yahoo.Messenger.Skins
{
	/// <summary>
	/// Each field is one shared RoutedCommand, with its name as Name and this class as owner.
	/// Bindings and command sources match by instance, so XAML and ConversationWindow must both use
	/// these fields.
	/// </summary>
	public static class ConversationWindowCommands
	{
		/// <summary>
		/// Makes a command with no key gesture. The commands that have shortcuts are built directly
		/// with an InputGestureCollection.
		/// </summary>
		static RoutedCommand C(string name) { return new RoutedCommand(name, typeof(ConversationWindowCommands)); }

		public static readonly RoutedCommand CancelAddShareItems = C("CancelAddShareItems");
		public static readonly RoutedCommand DoneAddingShareItems = C("DoneAddingShareItems");
		public static readonly RoutedCommand ToggleShareSearchMode = C("ToggleShareSearchMode");
		public static readonly RoutedCommand ToggleMessageHistory = C("ToggleMessageHistory");
		public static readonly RoutedCommand ToggleTimeStamps = C("ToggleTimeStamps");
		/// <summary>
		/// The gesture belongs to the command, so Ctrl+W works wherever a CommandBinding for it is
		/// on the focus route, with no separate KeyBinding.
		/// </summary>
		public static readonly RoutedCommand CloseConversation = new RoutedCommand("CloseConversation", typeof(ConversationWindowCommands),
			new InputGestureCollection { new KeyGesture(Key.W, ModifierKeys.Control) });
		public static readonly RoutedCommand SendMessage = C("SendMessage");
		public static readonly RoutedCommand ToggleFullScreen = C("ToggleFullScreen");
		public static readonly RoutedCommand EnterFullScreen = C("EnterFullScreen");
		public static readonly RoutedCommand ExitFullScreen = C("ExitFullScreen");
		public static readonly RoutedCommand IgnoreContact = C("IgnoreContact");
		public static readonly RoutedCommand Explode = C("Explode");
		public static readonly RoutedCommand Implode = C("Implode");
		/// <summary>
		/// A KeyGesture needs its modifiers to match exactly. Ctrl+Shift+Tab therefore raises only
		/// PreviousTab, and Ctrl+Tab raises only NextTab, even though both use the Tab key.
		/// </summary>
		public static readonly RoutedCommand PreviousTab = new RoutedCommand("PreviousTab", typeof(ConversationWindowCommands),
			new InputGestureCollection { new KeyGesture(Key.Tab, ModifierKeys.Control | ModifierKeys.Shift) });
		public static readonly RoutedCommand NextTab = new RoutedCommand("NextTab", typeof(ConversationWindowCommands),
			new InputGestureCollection { new KeyGesture(Key.Tab, ModifierKeys.Control) });
		public static readonly RoutedCommand CancelCallCountdown = C("CancelCallCountdown");
		public static readonly RoutedCommand CallPC = C("CallPC");
		public static readonly RoutedCommand ToggleCallHold = C("ToggleCallHold");
		public static readonly RoutedCommand EndCall = C("EndCall");
		public static readonly RoutedCommand ReportAsSpam = C("ReportAsSpam");
		public static readonly RoutedCommand ReportAbuse = C("ReportAbuse");
		public static readonly RoutedCommand ToggleText = C("ToggleText");
		public static readonly RoutedCommand ToggleCall = C("ToggleCall");
		public static readonly RoutedCommand StartFileTransfer = C("StartFileTransfer");
	}
}

/*
 * Shows a prompt for an incoming voice call and answers it through the conversation's media
 * channel. Whoever creates the window must put at least one invite in InviteMessageCollection
 * before the window's source is initialized. OnSourceInitialized and every command read entry 0:
 * its sender identifies the caller and its session is what gets accepted or declined. The three
 * routed commands, bound in the window's XAML and always enabled, each look up the buddy and
 * conversation again, act on the session, then close the prompt.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using YMAOManaged;
using Yahoo.Messenger.SelreVio;


namespace Yahoo.Messenger.Skins
{
    /// <summary>
    /// Interaction logic for IncomingCallWindow.xaml
    /// </summary>
    public partial class IncomingCallWindow : Window
    {
        /// <summary>
        /// Only index 0 is ever read; an empty collection makes the indexer throw in
        /// OnSourceInitialized and in every command.
        /// </summary>
        public ObservableCollection<IInviteMessage> InviteMessageCollection = new ObservableCollection<IInviteMessage>();

        public IncomingCallWindow()
        {
            InitializeComponent();
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // Runs once the native window exists, after construction, so the collection can be
            // filled between creating the window and showing it.
            TextBlock tb = FindName("CallerDisplayName") as TextBlock;
            IInviteMessage inviteMessage = InviteMessageCollection[0];
            DiabloUser user = SessionManager.Current.FindBuddy(inviteMessage.sender.uniqueUserId, true);
            tb.Text = user.DisplayText;
        }

        public static RoutedCommand AcceptSession = new RoutedCommand();
        public static RoutedCommand DeclineSession = new RoutedCommand();
        public static RoutedCommand DeclineSessionAndIMInstead = new RoutedCommand();

        /// <summary>
        /// Gets or creates the conversation's window before accepting the session, then closes the
        /// prompt and shows that window in voice mode.
        /// </summary>
        void AcceptSessionCommand_Executed(object target, ExecutedRoutedEventArgs e)
        {
            IInviteMessage inviteMessage = InviteMessageCollection[0];
            DiabloUser chosenContact = SessionManager.Current.FindBuddy(inviteMessage.sender.uniqueUserId, true);
            Conversation conversation = SessionManager.Current.Conversations.FindOrCreateConversation(chosenContact, false);
            bool newWindow = false;
            ConversationWindow window = ConversationWindow.AllWindows.GetConversationWindow(conversation, out newWindow);

            YCPError err = new YCPError();
            conversation.MediaChannel.acceptSession(inviteMessage.session, ref err);

            Close();
            window.SetCurrentConversationInfo(window.AllConversationInfo.FindOrCreateConversationInfo(conversation));
            window.Show(ConversationWindowModes.Voice);
        }

        void AcceptSessionCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        void DeclineSessionCommand_Executed(object target, ExecutedRoutedEventArgs e)
        {
            IInviteMessage inviteMessage = InviteMessageCollection[0];
            DiabloUser chosenContact = SessionManager.Current.FindBuddy(inviteMessage.sender.uniqueUserId, true);
            Conversation conversation = SessionManager.Current.Conversations.FindOrCreateConversation(chosenContact, false);

            YCPError err = new YCPError();
            conversation.MediaChannel.declineSession(inviteMessage.session, ref err);

            Close();
        }

        void DeclineSessionCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// Unlike the plain decline, shows the conversation window in its default mode before
        /// declining, so the user can reply by text.
        /// </summary>
        void DeclineSessionAndIMInstead_Executed(object target, ExecutedRoutedEventArgs e)
        {
            IInviteMessage inviteMessage = InviteMessageCollection[0];
            DiabloUser chosenContact = SessionManager.Current.FindBuddy(inviteMessage.sender.uniqueUserId, true);
            Conversation conversation = SessionManager.Current.Conversations.FindOrCreateConversation(chosenContact, false);
            bool newWindow = false;
            ConversationWindow window = ConversationWindow.AllWindows.GetConversationWindow(conversation, out newWindow);

            window.Show();

            YCPError err = new YCPError();
            conversation.MediaChannel.declineSession(inviteMessage.session, ref err);

            Close();
        }

        void DeclineSessionAndIMInstead_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }
    }
}

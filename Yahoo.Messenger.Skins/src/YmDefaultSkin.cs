/*
 * The default skin (IYmSkin), created by SkinDefinition.CreateSkinObject, which merges Resources
 * into the application's resources and then calls Init. Init adds the status items built in code,
 * creates the application window (sign-in, then the buddy list) and opens a chat window, or a call
 * prompt, for what other people send. Every status menu's choice is applied to the signed-in user,
 * and Exit is handled for every skin window.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Input;

using YMAOManaged;
using Yahoo.Messenger.SelreVio;
using Yahoo.Messenger.StatusMenuControl;

namespace Yahoo.Messenger.Skins
{
    public class YmDefaultSkin : IYmSkin
    {
        /// <summary>
        /// Set once an Exit has been approved, just before the application shuts down.
        /// </summary>
        public static bool ShuttingDown;

        readonly ResourceDictionary _resources = (ResourceDictionary)Application.LoadComponent(
            new Uri("/Yahoo.Messenger.Skins.YmDefault;component/src/YmDefaultSkin.xaml", UriKind.Relative));
        ApplicationWindow _window;

        static YmDefaultSkin()
        {
            // Exit from any skin window; the sign-in screen handles it first when it is on the route.
            CommandManager.RegisterClassCommandBinding(typeof(YmDefaultBaseWindow), new CommandBinding(YmAppCommands.Shutdown, Shutdown_Execute));
            // Joins every status menu, wherever it is shown, as it loads.
            EventManager.RegisterClassHandler(typeof(StatusMenu), FrameworkElement.LoadedEvent, new RoutedEventHandler(StatusMenu_Loaded));
        }

        public ResourceDictionary Resources
        {
            get { return _resources; }
        }

        public void Init()
        {
            // Built here, not in XAML: StatusMessage has no public parameterless constructor, and its
            // static constructor reads this skin's strings, so it may only run once the skin exists.
            // SessionManager.Current already exists by now (the connection preferences create it at start) and
            // read no list then, so it is handed the list here.
            StatusMessages items = new StatusMessages();
            foreach (UserAwayStatus away in new UserAwayStatus[] { UserAwayStatus.AVAILABLE, UserAwayStatus.BRB,
                UserAwayStatus.BUSY, UserAwayStatus.NOTATHOME, UserAwayStatus.NOTATDESK, UserAwayStatus.NOTINOFFICE,
                UserAwayStatus.ONPHONE, UserAwayStatus.ONVACATION, UserAwayStatus.OUTTOLUNCH, UserAwayStatus.STEPPEDOUT,
                UserAwayStatus.INVISIBLE, UserAwayStatus.IDLE })
            {
                items.Add(new StatusMessage(away));
            }
            _resources["DefaultStatusItems"] = items;
            SessionManager.Current.DefaultStatusItems = items;
            _resources["OfflineStatusData"] = new StatusMessage(UserAwayStatus.OFFLINE);

            _window = new ApplicationWindow();
            Application.Current.MainWindow = _window;
            SessionManager.Current.Conversations.CollectionChanged += Conversations_CollectionChanged;
        }

        public void Shutdown()
        {
            SessionManager.Current.Conversations.CollectionChanged -= Conversations_CollectionChanged;
            foreach (Conversation c in SessionManager.Current.Conversations)
            {
                c.AnyMessageReceived -= Conversation_AnyMessageReceived;
            }
            foreach (ConversationWindow cw in new List<ConversationWindow>(ConversationWindow.AllWindows))
            {
                cw.Close(false);
            }
            _window.Close(false);
        }

        /// <summary>
        /// The tray's Show and double-click show the application window restored and active.
        /// </summary>
        public void SetVisible(bool bVisible)
        {
            if (bVisible)
            {
                _window.ShowRestored();
                _window.Activate();
            }
            else
            {
                _window.Hide();
            }
        }

        public bool UserApprovesShutdown()
        {
            return true;
        }

        static void Shutdown_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            if (!SkinManager.Current.CurrentSkin.SkinObject.UserApprovesShutdown())
            {
                return;
            }
            ShuttingDown = true;
            Application.Current.Shutdown(0);
        }

        static void StatusMenu_Loaded(object sender, RoutedEventArgs e)
        {
            StatusMenu menu = (StatusMenu)sender;
            menu.StatusChanged -= StatusMenu_StatusChanged;
            menu.StatusChanged += StatusMenu_StatusChanged;
        }

        /// <summary>
        /// Sign Out signs out; any other choice becomes the signed-in user's status, rebuilt from
        /// its text and indicator: a preset's text gives its code, any other text a custom status.
        /// </summary>
        static void StatusMenu_StatusChanged(object sender, StatusChangedEventArgs e)
        {
            if (e.MessageData.IsSignOut)
            {
                SessionManager.Current.AttemptLogoff();
            }
            else if (SessionManager.Current.CurrentUser != null)
            {
                SessionManager.Current.CurrentUser.Status = new StatusMessage(e.MessageData.StatusText, e.MessageData.StatusIndicator);
            }
        }

        void Conversations_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (Conversation c in e.NewItems)
                    c.AnyMessageReceived += Conversation_AnyMessageReceived;
            }
            if (e.OldItems != null)
            {
                foreach (Conversation c in e.OldItems)
                    c.AnyMessageReceived -= Conversation_AnyMessageReceived;
            }
        }

        /// <summary>
        /// A call invite opens the call prompt; any other message shows the conversation's window
        /// without taking the focus (it flashes when inactive).
        /// </summary>
        void Conversation_AnyMessageReceived(object sender, AnyMessageEventArgs e)
        {
            MediaInviteMessage invite = e.Message as MediaInviteMessage;
            if (invite != null && invite.OriginalYMAOMediaMessage != null)
            {
                IncomingCallWindow callWindow = new IncomingCallWindow();
                callWindow.InviteMessageCollection.Add(invite.OriginalYMAOMediaMessage);
                callWindow.Show();
            }
            else
            {
                ConversationWindow.GetWindow(e.Conversation, false);
            }
        }
    }
}

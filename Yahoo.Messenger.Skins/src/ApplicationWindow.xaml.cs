/*
 * The application's main window: it shows the sign-in panel (LoginWindow) until the user is signed
 * in and the buddy list (MainWindow) after. Signing out, being signed out by the server and a failed
 * sign-in leave or bring back the sign-in panel, which shows the reason itself. It also opens the
 * application menu from its window buttons.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

using Yahoo.Messenger.SelreVio;

namespace Yahoo.Messenger.Skins
{
    public partial class ApplicationWindow : YmDefaultBaseWindow
    {
        /// <summary>
        /// Width of the window, and of the sign-in panel, while signed out.
        /// </summary>
        public static double s_LoginWindowWidth = 260d;

        public ApplicationWindow()
        {
            InitializeComponent();
            Width = s_LoginWindowWidth;
            CommandBindings.Add(new CommandBinding(BaseWindowCommands.ShowMenu, ShowMenu_Execute));
            // A failed sign-in re-measures the panel; the window follows its height again.
            loginWindow.ForceSizeChanged += delegate { SizeToContent = SizeToContent.Height; };

            SessionManager.Current.LoggedOn += OnLoggedOn;
            SessionManager.Current.LoggedOut += OnLoggedOut;
            SessionManager.Current.ForcefullyLoggedOut += OnLoggedOut;
        }

        void OnLoggedOn(object sender, LoginEventArgs e)
        {
            loginWindow.Visibility = Visibility.Collapsed;
            mainContent.Content = new MainWindow();
            SizeToContent = SizeToContent.Manual;
            Height = 500d;
        }

        void OnLoggedOut(object sender, LoginEventArgs e)
        {
            mainContent.Content = null;
            loginWindow.Visibility = Visibility.Visible;
            Width = s_LoginWindowWidth;
            SizeToContent = SizeToContent.Height;
        }

        /// <summary>
        /// Toggles the application menu below the button that raised the command.
        /// </summary>
        void ShowMenu_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            Button button = e.OriginalSource as Button;
            if (button != null)
            {
                theMenuView.PlacementTarget = button;
                theMenuView.Placement = PlacementMode.Bottom;
                theMenuView.AutoClose = PopupControl.AutoCloseMode.OnLeftMouseButtonDown;
                theMenuView.IsOpen = !theMenuView.IsOpen;
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            SessionManager.Current.LoggedOn -= OnLoggedOn;
            SessionManager.Current.LoggedOut -= OnLoggedOut;
            SessionManager.Current.ForcefullyLoggedOut -= OnLoggedOut;
            base.OnClosed(e);
        }
    }
}

/*
 * The modal about box (YmDefaultBaseWindowCommands.OpenAboutDialog): the product name from the
 * skin's strings and the program's version; OK closes it.
 */
using System.Reflection;
using System.Windows;
using Yahoo.Messenger.SelreVio;

namespace Yahoo.Messenger.Skins
{
    public partial class AboutDialogControl : Window
    {
        public AboutDialogControl()
        {
            InitializeComponent();
            Title = SkinManager.loadStringFromSkinResourceDictionary("YahooMessengerForVista", "Messenger");
            Assembly a = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            versionText.Text = "Version " + a.GetName().Version;
        }

        /// <summary>The window the box is modal to.</summary>
        public Window ParentWindow
        {
            set { Owner = value; }
        }

        void OnOk(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}

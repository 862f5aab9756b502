/*
 * Builds a window with no chrome and a fixed size, which fits its content and opens centred on
 * screen.
 */
using System.Windows;

namespace Yahoo.Messenger.SelreVio
{
    // Borderless window shown while the application starts; YmAppBase.KillSplash closes it.
    public class Splash : Window
    {
        public Splash()
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        /// <summary>
        /// A closed WPF window cannot be shown again, so each splash is used once.
        /// </summary>
        public void Kill()
        {
            Close();
        }
    }
}

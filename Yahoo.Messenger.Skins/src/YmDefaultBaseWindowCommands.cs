/*
 * The commands YmDefaultBaseWindow handles: the window-colour popup, the add-contact popup, the
 * about box, the feedback page and the preferences reset (Ctrl+Shift+R).
 */
using System.Windows.Input;

namespace Yahoo.Messenger.Skins
{
    /// <summary>
    /// Each field holds one shared RoutedCommand instance. Command sources and bindings find each
    /// other by instance, so all of them must refer to these fields.
    /// </summary>
    public static class YmDefaultBaseWindowCommands
    {
        /// <summary>
        /// Show, hide and toggle are separate commands for the same popup, and each can be bound to
        /// its own handler.
        /// </summary>
        public static RoutedCommand ShowColorPicker = new RoutedCommand("ShowColorPicker", typeof(YmDefaultBaseWindowCommands));
        public static RoutedCommand HideColorPicker = new RoutedCommand("HideColorPicker", typeof(YmDefaultBaseWindowCommands));
        public static RoutedCommand ToggleColorPicker = new RoutedCommand("ToggleColorPicker", typeof(YmDefaultBaseWindowCommands));
        public static RoutedCommand OpenAddContactDialog = new RoutedCommand("OpenAddContactDialog", typeof(YmDefaultBaseWindowCommands));
        public static RoutedCommand OpenAboutDialog = new RoutedCommand("OpenAboutDialog", typeof(YmDefaultBaseWindowCommands));
        public static RoutedCommand OpenFeedbackUrl = new RoutedCommand("OpenFeedbackUrl", typeof(YmDefaultBaseWindowCommands));
        /// <summary>
        /// No gesture is registered on this command, so any key shortcut for it has to be an input
        /// binding where the command is bound.
        /// </summary>
        public static RoutedCommand ResetPreferences = new RoutedCommand("ResetPreferences", typeof(YmDefaultBaseWindowCommands));
    }
}

/*
 * Exposes a single shared WPF routed command, named OpenConversation and owned by this class, for
 * UI command bindings.
 */
using System.Windows;
using System.Windows.Input;
using Yahoo.Messenger.SelreVio;

namespace Yahoo.Messenger.YmAppServices
{
    public static class YmAppServiceCommands
    {
        public static RoutedCommand OpenConversation = new RoutedCommand("OpenConversation", typeof(YmAppServiceCommands));

    }
}

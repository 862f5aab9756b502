/*
 * Holds the application's shared RoutedCommand objects, each named after its field and owned by
 * YmAppCommands. A routed command has no behavior of its own. Executing one raises routed events
 * that the nearest CommandBinding for that command handles, so UI elements and handlers all refer
 * to these same static instances. No input gestures are declared here.
 */
using System.Windows.Input;

namespace Yahoo.Messenger.SelreVio
{
    public static class YmAppCommands
    {
        /// <summary>
        /// A CommandBinding matches by command instance, so bindings must use these static fields
        /// rather than new commands with the same names.
        /// </summary>
        public static RoutedCommand Shutdown = new RoutedCommand("Shutdown", typeof(YmAppCommands));
        public static RoutedCommand SignOut = new RoutedCommand("SignOut", typeof(YmAppCommands));
        public static RoutedCommand ShowUI = new RoutedCommand("ShowUI", typeof(YmAppCommands));
        public static RoutedCommand SwitchSkins = new RoutedCommand("SwitchSkins", typeof(YmAppCommands));
        public static RoutedCommand OpenUrl = new RoutedCommand("OpenUrl", typeof(YmAppCommands));
        public static RoutedCommand OpenUrlWithCookieReset = new RoutedCommand("OpenUrlWithCookieReset", typeof(YmAppCommands));

        public static RoutedCommand AddContact = new RoutedCommand("AddContact", typeof(YmAppCommands));
        public static RoutedCommand RemoveContact = new RoutedCommand("RemoveContact", typeof(YmAppCommands));
        public static RoutedCommand EditContact = new RoutedCommand("EditContact", typeof(YmAppCommands));
        public static RoutedCommand MoveContact = new RoutedCommand("MoveContact", typeof(YmAppCommands));

        public static RoutedCommand RemoveGroup = new RoutedCommand("RemoveGroup", typeof(YmAppCommands));

        public static RoutedCommand ShowPreferences = new RoutedCommand("ShowPreferences", typeof(YmAppCommands));

        /// <summary>
        /// The remaining commands follow the same pattern: declaring a command here binds it to
        /// nothing until some element adds a CommandBinding for it.
        /// </summary>
        public static RoutedCommand AddToIgnoreList = new RoutedCommand("AddToIgnoreList", typeof(YmAppCommands));
        public static RoutedCommand RemoveFromIgnoreList = new RoutedCommand("RemoveFromIgnoreList", typeof(YmAppCommands));
        public static RoutedCommand ToggleStealthSetting = new RoutedCommand("ToggleStealthSetting", typeof(YmAppCommands));
        public static RoutedCommand GarbageCollect = new RoutedCommand("GarbageCollect", typeof(YmAppCommands));
        public static RoutedCommand ToggleLogging = new RoutedCommand("ToggleLogging", typeof(YmAppCommands));
    }
}

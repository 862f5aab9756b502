/*
 * Holds the routed commands the main window's skin invokes for conversations, contact and group
 * management, zoom, the display image and file sending. Each is a static RoutedCommand owned by
 * MainWindowCommands, so XAML and code refer to one shared instance and any element on the routing
 * path can handle it.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

using Yahoo.Messenger.SelreVio;
using Yahoo.Messenger.SelreVio.Preferences;
using Yahoo.SearchAPI;
using Yahoo.SharedWPF;


namespace Yahoo.Messenger.Skins
{
    public static class MainWindowCommands
    {
        /// <summary>
        /// A RoutedCommand holds no logic of its own; Execute and CanExecute are answered by
        /// CommandBindings on elements along the route from the command target, so a command with
        /// no binding on that route reports it cannot execute.
        /// </summary>
        public static RoutedCommand OpenConversation = new RoutedCommand("OpenConversation", typeof(MainWindowCommands));
        public static RoutedCommand ToggleOfflineContacts = new RoutedCommand("ToggleOfflineContacts", typeof(MainWindowCommands));
        public static RoutedCommand CollapseGroup = new RoutedCommand("CollapseGroup", typeof(MainWindowCommands));
        public static RoutedCommand ExpandGroup = new RoutedCommand("ExpandGroup", typeof(MainWindowCommands));
        public static RoutedCommand ClearTextBox = new RoutedCommand("ClearTextBox", typeof(MainWindowCommands));
        public static RoutedCommand OpenAddGroupDialog = new RoutedCommand("OpenAddGroupDialog", typeof(MainWindowCommands));
        public static RoutedCommand OpenRemoveGroupDialog = new RoutedCommand("OpenRemoveGroupDialog", typeof(MainWindowCommands));
        public static RoutedCommand OpenMoveToGroupDialog = new RoutedCommand("OpenMoveToGroupDialog", typeof(MainWindowCommands));
        /// <summary>
        /// EditGroupName and RenameGroup are separate commands; a binding for one does not answer
        /// the other.
        /// </summary>
        public static RoutedCommand EditGroupName = new RoutedCommand("EditGroupName", typeof(MainWindowCommands));
        public static RoutedCommand RenameGroup = new RoutedCommand("RenameGroup", typeof(MainWindowCommands));
        public static RoutedCommand ReportAbuse = new RoutedCommand("ReportAbuse", typeof(MainWindowCommands));
        public static RoutedCommand ZoomIn = new RoutedCommand("ZoomIn", typeof(MainWindowCommands));
        public static RoutedCommand ZoomOut = new RoutedCommand("ZoomOut", typeof(MainWindowCommands));
        public static RoutedCommand ZoomToLevel = new RoutedCommand("ZoomToLevel", typeof(MainWindowCommands));
        public static RoutedCommand ShowDisplayImagePicker = new RoutedCommand("ShowDisplayImagePicker", typeof(MainWindowCommands));
        public static RoutedCommand SendFileToCurrentlySelectedUser = new RoutedCommand("SendFileToCurrentlySelectedUser", typeof(MainWindowCommands));
    }
}

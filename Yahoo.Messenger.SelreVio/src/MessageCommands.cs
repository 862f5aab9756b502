using System.Windows.Input;


namespace Yahoo.Messenger.SelreVio
{
    /// <summary>
    /// Holds the single routed Buzz command, registered with MessageCommands as owner.
    /// </summary>
    static public class MessageCommands
    {
        static public RoutedCommand Buzz = new RoutedCommand("Buzz", typeof(MessageCommands));
    }
}

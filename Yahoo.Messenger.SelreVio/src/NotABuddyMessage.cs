/*
 * Marker message for a sender who is not a buddy; ToString returns a fixed label.
 */
namespace Yahoo.Messenger.SelreVio
{
    public class NotABuddyMessage : Message
    {
        private static string _label = "NotABuddyMessage";

        public NotABuddyMessage() { }
        public override string ToString()
        {
            return _label;
        }
    } // end of class NotABuddyMessage

}

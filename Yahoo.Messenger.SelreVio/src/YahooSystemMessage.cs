/*
 * System message exposing its underlying message as YahooIMSystemMessage, or null when it is
 * another type.
 */
using YMAOManaged;

namespace Yahoo.Messenger.SelreVio
{
    public class YahooSystemMessage : Message
    {
        public YahooIMSystemMessage OriginalYMAOSystemMessage { get { return OriginalYMAOMessage as YahooIMSystemMessage; } }
    } // end of class YahooSystemMessage
}

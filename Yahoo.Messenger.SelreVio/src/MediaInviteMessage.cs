/*
 * Media-invite message exposing its underlying message as IMediaMessage, or null otherwise.
 */
using YMAOManaged;

namespace Yahoo.Messenger.SelreVio
{
    public class MediaInviteMessage : Message
    {
        public IMediaMessage OriginalYMAOMediaMessage { get { return OriginalYMAOMessage as IMediaMessage; } }
    } // end of class MediaInviteMessage
}

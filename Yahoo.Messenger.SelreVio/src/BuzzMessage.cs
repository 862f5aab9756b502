using YMAOManaged;
using System.Security.Permissions;

namespace Yahoo.Messenger.SelreVio
{
    public class BuzzMessage : Message
    {
        /// <summary>
        /// Pattern to be detected and replaced with outgoing and incoming buzz animations.
        /// </summary>
        const string BUZZ_PATTERN = "<ding>";
        /// <summary>
        /// Overridden for easy inspection when debugging.
        /// </summary>
        /// <returns>This instance of BuzzMessage in stringified format</returns>
        override public string ToString() { return BUZZ_PATTERN; }
        /// <summary>
        /// Checks if the given IM or shaker message is Buzz
        /// </summary>
        /// <param name="text">The string to be checked if it is Buzz.</param>
        /// <returns>true if this IM is Buzz; false otherwise</returns>
        static public bool IsBuzz(string text)
        {
            return text == BUZZ_PATTERN;
        }
        /// <summary>
        /// Checks if the given IM or shaker message is Buzz
        /// </summary>
        /// <param name="msg">IM arrived through one of the methods in IIMListener interface</param>
        /// <returns>true if this IM is Buzz; false otherwise</returns>
        static public bool IsBuzz(IMessage msg)
        {
            return (msg is IIMMessage) && IsBuzz((msg as IIMMessage).message);
        }

    } // end of class BuzzMessage
}

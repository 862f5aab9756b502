/*
 * Declares a callback type for completed updates and the states a photo-sharing message can be in.
 */
using System.Xml.Serialization;


namespace Yahoo.Messenger.SelreVio
{
    public delegate void UpdateCompletedEventHandler(object sender, UpdateCompletedEventArgs e);

    /// <summary>
    /// XmlSerializer reads and writes each state as its one-letter XmlEnum text, not its member
    /// name.
    /// </summary>
    public enum PhotoSharingMessageState
    {
        [XmlEnum("z")]
        None,
        [XmlEnum("x")]
        Invalid,
        [XmlEnum("i")]
        Invited,
        [XmlEnum("a")]
        Accepted,
        [XmlEnum("d")]
        Declined,
        [XmlEnum("n")]
        Ended,
        [XmlEnum("c")]
        Canceled
    }
}

using System;
using System.Text;
using System.Collections.Generic;
using System.Windows.Documents;
using System.Windows;
using System.Windows.Controls;
using YMAOManaged;

namespace Yahoo.Messenger.SelreVio
{

    /// <summary>
    /// Derived from Message to represent YMSG messages
    /// </summary>
    public class TextMessage : Message
    {
        private string _rawMsg = "";

        private Inline _xamlMsg = null;
        private List<Smiley> _smileys = null;


        /// <summary>
        /// Constructor
        /// </summary>
        public TextMessage() : base() { }
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="rawmsg">Message's body unformatted </param>
        public TextMessage(string rawmsg) : this() { RawMessage = rawmsg; }
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="msg">IM arrived through one of the methods in IIMListener interface</param>
        public TextMessage(IIMMessage msg):this() 
        {
            if (msg != null) RawMessage = msg.message;
        }
        
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="message">IM arrived through one of the methods in IIMListener interface</param>
        /// <param name="sender">User who is the sender of this message</param>
        /// <param name="recipient">User who is the receiver of this message</param>
        public TextMessage(IIMMessage message, DiabloBaseUser sender, DiabloBaseUser recipient):this(message)
        {
            this.Sender = sender;
            this.Recipient = recipient;
        }
        /// <summary>
        /// Overridden for easy inspection when debugging.
        /// </summary>
        /// <returns>This instance of TextMessage in stringified format</returns>
        override public string ToString() { return RawMessage; }
        public string RawMessage 
        {
            get { return _rawMsg; }
            set
            {
                _rawMsg = value;
                RaisePropertyChanged("RawMessage");
            }
        }
        /// <summary>
        /// Gets and Sets the message's body as a XAML inline.
        /// </summary>
        public Inline XamlMessage
        { 
            get { return _xamlMsg; } 
            set
            {
                if (_xamlMsg != value)
                {
                    if (_xamlMsg != null)
                    {
                        _xamlMsg.Unloaded -= new RoutedEventHandler(XamlMessage_Unloaded);
                    }
                    _xamlMsg = value;
                    if (_xamlMsg != null)
                    {
                        // make sure we hook up the unload event so that we remove the visual tree (which belongs to the UI)
                        // and make it available for garbage collection.
                        _xamlMsg.Unloaded += new RoutedEventHandler(XamlMessage_Unloaded);
                    }
                    RaisePropertyChanged("XamlMessage");
                }
            } 
        }

        void XamlMessage_Unloaded(object sender, RoutedEventArgs e)
        {
            // If we let the visual tree stick around, then the majority of the Text Messages 
            // will remain in memory forever. Having this as a convenience on the Message object
            // means If we need to trash this message, we don't have to worry about zeroing in
            // the visual tree or children.
            XamlMessage = null;
        }

        public Inline GetXamlMessage() {
            if (XamlMessage == null)
            {
                XamlMessage = (Inline)new YmlToXamlConverter().Convert(this, typeof(string), null, System.Globalization.CultureInfo.CurrentCulture);
            }
            return XamlMessage;
        }
        public List<Smiley> Smileys
        {
            get { return _smileys; }
            set
            {
                if (_smileys != value)
                {
                    _smileys = value;
                    RaisePropertyChanged("Smileys");
                }
            } 
        }

        public Smiley LastSmiley
        {
            get { return ContainsSmileys ? Smileys[Smileys.Count - 1] : null; }
        }

        public bool ContainsSmileys { get { return Smileys != null && Smileys.Count > 0; } }

        public void AddSmiley(Smiley smiley)
        {
            if (Smileys == null) Smileys = new List<Smiley>();
            Smileys.Add(smiley);
        }


        public bool IsOfflineMessage { get { return null != (OriginalYMAOMessage as YahooIMOfflineMessage); } }
    }
}

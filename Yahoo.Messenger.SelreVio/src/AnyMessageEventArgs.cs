/*
 * Event data that pairs a Conversation with a Message, both set by the constructor and
 * reassignable only by derived classes through the protected setters.
 */
using System;

namespace Yahoo.Messenger.SelreVio
{
    public class AnyMessageEventArgs : EventArgs
    {
        private Conversation _conv;
        /// <summary>
        /// Public field behind Message, so code can write it directly without the protected setter.
        /// </summary>
        public Message _message;
        
        #region Constructor

        public AnyMessageEventArgs(Conversation c, Message m)
        {
            this.Conversation = c;
            Message = m;
        }
        #endregion

        #region Public Properties

        public Conversation Conversation
        {
            get { return _conv; }
            protected set { _conv = value; }
        }
        public Message Message
        {
            get { return _message; }
            protected set { _message = value; }
        }
        #endregion
    }
}

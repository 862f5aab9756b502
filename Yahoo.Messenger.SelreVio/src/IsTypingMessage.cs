/*
 * Typing-indicator message with two flags, IsVisible and StoppedTyping, both false at first. Each
 * setter calls RaisePropertyChanged only when the value actually changes, so setting the same
 * value again raises nothing.
 */
namespace Yahoo.Messenger.SelreVio
{
    public class IsTypingMessage : Message
    {
        public IsTypingMessage() { }
        public override string ToString() { return _label; }
        static string _label = "IsTypingMessage"; 
        bool _isVisible = false;
        bool _stoppedTyping = false;

        public bool IsVisible
        {
            get { return _isVisible; }
            set { 
                if (value!=_isVisible) 
                {
                    _isVisible = value;
                    RaisePropertyChanged("IsVisible");
                }
            }
        }
        public bool StoppedTyping
        {
            get { return _stoppedTyping; }
            set
            {
                // Same guard as IsVisible: assigning the current value is a no-op.
                if (value != _stoppedTyping) 
                {
                    _stoppedTyping = value;
                    RaisePropertyChanged("StoppedTyping");
                }
            }
        }
    } // end of class IsTypingMessage
}

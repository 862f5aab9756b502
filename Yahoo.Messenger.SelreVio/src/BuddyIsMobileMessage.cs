/*
 * Marker message for the conversation list. ToString returns a fixed label, and the IsVisible flag
 * starts false and calls RaisePropertyChanged on every set, even when the value is unchanged.
 */
using System.Windows.Controls;
using System.Security.Permissions;

namespace Yahoo.Messenger.SelreVio
{
    public class BuddyIsMobileMessage : Message
    {
        public BuddyIsMobileMessage() { }
        public override string ToString()
        {
            return _label;
        }
        static string _label = "BuddyIsMobileMessage";
        bool _isVisible = false;
        public bool IsVisible
        {
            get { return _isVisible; }
            set
            {
                _isVisible = value;
                RaisePropertyChanged("IsVisible");
            }
        }
    } // end of class BuddyIsMobileMessage

}

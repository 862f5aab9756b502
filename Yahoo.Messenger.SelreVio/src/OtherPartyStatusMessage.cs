/*
 * Status message about the other party. Its change timestamp defaults to construction time, and
 * its two flags, IsVisible and JustSignedOut, both start false. Every setter calls
 * RaisePropertyChanged even when the value is unchanged, and ToString returns a fixed label.
 */
using System;
using System.ComponentModel;

namespace Yahoo.Messenger.SelreVio
{
    public class OtherPartyStatusMessage : Message
    {
        static string _label = "OtherPartyStatusMessage";

        /// <summary>
        /// Set at construction; a caller with the real change time can overwrite it through
        /// StatusChangeTimeStamp.
        /// </summary>
        DateTime _statusChangeTimeStamp = DateTime.Now;
        bool _isVisible = false;
        bool _justSignedOut = false;

        void Recipient_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            DiabloUser user = sender as DiabloUser;
            switch (e.PropertyName)
            {
                case "IsOnline":
                    Console.WriteLine("OtherPartyStatusMessage:Recipient_PropertyChanged {0} {1}", user.Id, user.StatusChangedTime);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public OtherPartyStatusMessage() {  }
        /// <returns>The string representation of this object</returns>
        public override string ToString()
        {
            return _label;
        }
        public DateTime StatusChangeTimeStamp
        {
            get { return _statusChangeTimeStamp; }
            set
            {
                _statusChangeTimeStamp = value;
                RaisePropertyChanged("StatusChangeTimeStamp");
            }
        }
        public bool IsVisible
        {
            get { return _isVisible; }
            set
            {
                _isVisible = value;
                RaisePropertyChanged("IsVisible");
            }
        }

        public bool JustSignedOut
        {
            get { return _justSignedOut; }
            set
            {
                _justSignedOut = value;
                RaisePropertyChanged("JustSignedOut");
            }
        }

    }
}

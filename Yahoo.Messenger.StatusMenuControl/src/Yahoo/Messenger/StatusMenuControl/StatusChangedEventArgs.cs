/*
 * Carries the StatusMessage that a status change concerns as event data; the constructor stores it
 * and MessageData returns it unchanged, null included.
 */
using System;
using Yahoo.Messenger.SelreVio;

namespace Yahoo.Messenger.StatusMenuControl
{
    public class StatusChangedEventArgs : EventArgs
    {
        private StatusMessage _theStatusMessage = null;

        public StatusChangedEventArgs(StatusMessage sm)
        {
            _theStatusMessage = sm;
        }

        public StatusMessage MessageData
        {
            get { return _theStatusMessage; }
        }
    }
}

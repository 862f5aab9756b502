/*
 * Carries the state before and after a change for the StateChanged event of a photo-sharing
 * message. The setters are protected, so values come only from the constructor or a subclass. The
 * constructor always overwrites the Invited field defaults.
 */
using System;

namespace Yahoo.Messenger.SelreVio
{
    public class PhotoSharingMessageStateChangedArgs : EventArgs
    {
        public PhotoSharingMessageStateChangedArgs( PhotoSharingMessageState oldState, PhotoSharingMessageState newState )
        {
            OldState = oldState;
            NewState = newState;
        }

        public PhotoSharingMessageState OldState
        {
            get
            {
                return _old;
            }
            protected set
            {
                _old = value;
            }
        }

        public PhotoSharingMessageState NewState
        {
            get
            {
                return _new;
            }
            protected set
            {
                _new = value;
            }
        }

        private PhotoSharingMessageState _old = PhotoSharingMessageState.Invited;
        private PhotoSharingMessageState _new = PhotoSharingMessageState.Invited;
    }
}

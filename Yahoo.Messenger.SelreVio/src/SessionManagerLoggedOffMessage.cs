/*
 * Logged-off notice that tracks the session's login mode and is visible whenever
 * SessionManager.Current.Mode is anything other than LoggedOn. On each Mode change it refreshes
 * its visibility and timestamp and moves itself to the end of its message collection, which it
 * holds only weakly.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using YMAOManaged;

namespace Yahoo.Messenger.SelreVio
{
    public class SessionManagerLoggedOffMessage : Message, IWeakEventListener
    {
        System.WeakReference _collection;

        /// <summary>
        /// PropertyChangedEventManager registers a weak listener, so SessionManager.Current does
        /// not keep this message alive.
        /// </summary>
        public SessionManagerLoggedOffMessage()
        {
            // Hook up our property changed event. This allows us to tell if the user logged off (or came back from being logged off).
            PropertyChangedEventManager.AddListener(SessionManager.Current, this, "Mode");
            // Set here so the notice is correct before any Mode change arrives.
            IsVisible = SessionManager.Current.Mode != SessionManager.LoginMode.LoggedOn;
        }

        #region IWeakEventListener Members

        public bool ReceiveWeakEvent(Type managerType, object sender, EventArgs e)
        {
            IsVisible = SessionManager.Current.Mode != SessionManager.LoginMode.LoggedOn;
            TimeStamp = DateTime.Now;
            if (WeakMessageCollection != null)
            {
                // Remove then Add moves the message to the end, where it becomes LastItem. If it
                // was not in the collection, Add still appends it.
                WeakMessageCollection.Remove(this);
                WeakMessageCollection.Add(this);
            }
            return true;
        }


        #endregion

        public MessageCollection WeakMessageCollection {
            private get
            {
                if (_collection == null)
                {
                    return null;
                }
                else
                {
                    if (_collection.IsAlive)
                        return _collection.Target as MessageCollection;
                    else
                        return null;
                }
            }

            // Stored weakly so the message does not keep its collection alive. The private getter
            // yields null when the reference is unset or its target has been collected.
            set { _collection = new WeakReference(value); } }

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
    }
}

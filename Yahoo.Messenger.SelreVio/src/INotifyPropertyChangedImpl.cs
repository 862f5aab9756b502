/*
 * Base class that implements INotifyPropertyChanged and is marked for both data-contract and
 * binary serialization, so subclasses can report property changes.
 */
using System;
using System.Runtime.Serialization;
using System.ComponentModel;

namespace Yahoo.Messenger.SelreVio
{
    [DataContract]
    [Serializable]
    public class INotifyPropertyChangedImpl : INotifyPropertyChanged
    {
        /// <summary>
        /// Fires when any property changes
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        protected void RaisePropertyChanged(string propName)
        {
            // With no handler subscribed, nothing is raised.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
            }
        }
    }
}

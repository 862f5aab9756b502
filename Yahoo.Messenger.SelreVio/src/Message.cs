/*
 * Defines the base message used in conversations and the observable list that holds them. Each
 * Message carries a timestamp, a sender, a recipient, three display flags and the underlying
 * protocol message, and its setters call RaisePropertyChanged. MessageCollection extends
 * ObservableCollection so that appending or removing the final item also reports a LastItem
 * change. It supports typed lookups and can place a message at the first non-historical position,
 * with a timestamp taken from a neighbour.
 */
using System;
using System.Linq;
using System.Security;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using YMAOManaged;

namespace Yahoo.Messenger.SelreVio
{
    /// <summary>
    /// Generic message base class.
    /// </summary>
    public abstract class Message : INotifyPropertyChangedImpl
    {
        /// <summary>
        /// Defaults to creation time; the full constructor overwrites it.
        /// </summary>
        private DateTime _timeStamp = DateTime.Now;
        private DiabloBaseUser _sender = null;
        private DiabloBaseUser _recipient = null;
        private bool _isHistorical = false;
        private bool _isAllowedInMessageList = true;
        private bool _isOfflineAllowed = true;
        private IMessage _originalYMAOMessage = null;

        public Message() { }
        /// <summary>
        /// Constructor
        /// </summary>
        public Message(DateTime ts, DiabloUser sender, DiabloBaseUser recipient)
        {
            this.TimeStamp = ts;
            this.Sender = sender;
            this.Recipient = recipient;
        }
        public DateTime TimeStamp
        {
            set
            {
                _timeStamp = value;
                RaisePropertyChanged("TimeStamp");
            }
            get { return _timeStamp; }
        }
        /// <summary>
        /// XmlIgnore keeps XmlSerializer from writing both users and the underlying message, while
        /// TimeStamp and the three flags are still serialized.
        /// </summary>
        [XmlIgnore]
        public DiabloBaseUser Sender 
        { 
            set
            {
                _sender = value;
                RaisePropertyChanged("Sender");
            }
            get { return _sender; } 
        }
        [XmlIgnore]
        public DiabloBaseUser Recipient
        {
            set
            {
                _recipient = value;
                RaisePropertyChanged("Recipient");
            }
            get { return _recipient; }
        }
        public bool IsHistorical
        {
            get { return _isHistorical; }
            set
            {
                // The three flags call RaisePropertyChanged only on a real change, unlike
                // TimeStamp, Sender and Recipient, which call it on every set.
                if (_isHistorical != value)
                {
                    _isHistorical = value;
                    RaisePropertyChanged("IsHistorical");
                }
            }
        }

        public bool IsAllowedInMessageList
        {
            get { return _isAllowedInMessageList; }
            set
            {
                if (_isAllowedInMessageList != value)
                {
                    _isAllowedInMessageList = value;
                    RaisePropertyChanged("IsAllowedInMessageList");
                }
            }
        }

        public bool IsOfflineAllowed {
            get { return _isOfflineAllowed; }
            set
            {
                if (_isOfflineAllowed != value)
                {
                    _isOfflineAllowed = value;
                    RaisePropertyChanged("IsOfflineAllowed");
                }
            }
        }

        [XmlIgnore]
        public IMessage OriginalYMAOMessage { set { _originalYMAOMessage = value; } get { return _originalYMAOMessage; } }
    }
    public class MessageCollection : System.Collections.ObjectModel.ObservableCollection<Message>
    {
        protected override void InsertItem(int index, Message item)
        {
            // Computed before base.InsertItem changes Count. An insert at index Count is an
            // append, so the new item becomes LastItem. Add also arrives here with index equal to
            // Count.
            bool bLastMessage = index == Count;
            base.InsertItem(index, item);
            if (bLastMessage)
            {
                OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("LastItem"));
            }
        }

        /// <summary>
        /// Scans from the front for the first message that is not historical and inserts at its
        /// position. If there is none, index stays at Count and the item is appended. Example: with
        /// [H, H, L 10:05, L 10:06], index becomes 2 and Items[3] gives 10:06, so the item is
        /// stamped 10:05:59 and goes in at position 2.
        /// </summary>
        public void InsertAfterHistoricals(Message item)
        {
            int count = Count - 1;
            int index = Count;
            if (index < 0) index = 0;
            var iter = GetEnumerator();
            iter.Reset();
            Message msg = null;
            while (iter.MoveNext())
            {
                msg = iter.Current;
                if (!msg.IsHistorical)
                {
                    index = IndexOf(msg);
                    break;
                }
            }

            DateTime nextTS;

            // An empty list, or one where no message is live (index equal to Count), is stamped
            // one second before now.
            if (index < 0 || index >= Items.Count)
            {
                nextTS = DateTime.Now;
            }
            else if (index == count)
            {
                // The first live message is also the last one, so there is no following item to
                // read.
                nextTS = LastItem.TimeStamp;
            }
            else
            {
                nextTS = Items[index + 1].TimeStamp;
            }

            TimeSpan delta = new TimeSpan(0, 0, 1);
            nextTS -= delta;
            item.TimeStamp = nextTS;

            InsertItem(index, item);
        }

        protected override void RemoveItem(int index)
        {
            // Checked before removal, while Count still includes the item, because removing the
            // final message changes LastItem.
            bool bLastMessage = index == Count - 1;
            base.RemoveItem(index);
            if (bLastMessage)
            {
                OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("LastItem"));
            }
        }
        /// <summary>
        /// Retrieve last message from the collection
        /// </summary>
        public Message LastItem
        {
            get { return (Count > 0) ? this[Count - 1] : null; }
        }
        /// <summary>
        /// Find the first message of given type in the conversation
        /// </summary>
        /// <typeparam name="T">Type of Message</typeparam>
        /// <returns>The first message of given type, or null if there is none</returns>
        public T FindMessage<T>() where T : Message
        {
            return FindMessage<T>(0);
        }
        /// <summary>
        /// Find the first message of given type in the conversation
        /// </summary>
        /// <typeparam name="T">Type of Message</typeparam>
        /// <returns>The first message of given type, or null if there is none</returns>
        /// <param name="startIndex">The start index for searching the collection</param>
        public T FindMessage<T>(int startIndex) where T : Message
        {
            // A linear scan using is, so subclasses of T also match. A startIndex at or past Count
            // returns null, while a negative one makes the indexer throw.
            for (int i = startIndex; i < Count; ++i)
            {
                if (this[i] is T)
                {
                    return this[i] as T;
                }
            }
            return null;
        }
    }
}

/*
 * Keeps the open conversations, one per other party, and relays each member's property changes as
 * one collection-level event. Adding an item hooks its PropertyChanged; removing it unhooks it and
 * closes it when all its channels are inactive. A conversation whose State turns closed is dropped
 * automatically unless the collection is locked. Locking turns Clear into a close-only pass that
 * keeps the items, and unlocking reopens every remaining conversation. Lookups match on the other
 * party's unique user id.
 */
namespace Yahoo.Messenger.SelreVio {
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;

    public class ConversationCollection : ObservableCollection<Conversation> {
        private bool _LockConversations;

        public event EventHandler<ConversationPropertyChangedEventArgs> ConversationPropertyChanged;

        protected override void InsertItem(int index, Conversation item) {
            base.InsertItem(index, item);
            item.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(Conversation_PropertyChanged);
        }

        protected override void RemoveItem(int index) {
            // The handler is detached before Close so a State change raised by closing does not
            // re-enter Conversation_PropertyChanged and try to remove the same item again.
            base[index].PropertyChanged -= new System.ComponentModel.PropertyChangedEventHandler(Conversation_PropertyChanged);

            if (base[index].State == YMAOManaged.ChannelState.kInactive) {
                // This conversation is no longer needed since all channels stopped.
                base[index].Close();
            }

            base.RemoveItem(index);
        }

        protected override void ClearItems() {
            if (!_LockConversations) {
                // Close and remove conversations.
                while (this.Count > 0) {
                    // Removing one at a time runs RemoveItem for each, so every item is unhooked
                    // and closed where inactive before the base clear raises its reset.
                    this.RemoveAt(0);
                }
                base.ClearItems();
            } else {
                // Just close converations since we want ot maintain some state.
                foreach (Conversation c in this) {
                    // Items stay in the collection and stay hooked, so State changes from Close
                    // reach the handler but are not acted on while locked.
                    c.Close();
                }
            }

        }

        public bool ConversationsLocked {
            get {
                return _LockConversations;
            }
        }

        public void LockConversations() {
            _LockConversations = true;
        }

        public void UnlockConversations() {
            _LockConversations = false;
            foreach (Conversation c in this) {
                // Unlocking removes nothing by itself; conversations closed while locked are
                // reopened here rather than dropped.
                c.Reopen();
            }
        }

        private void Conversation_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) {
            if (ConversationPropertyChanged != null) {
                ConversationPropertyChanged(this, new ConversationPropertyChangedEventArgs(sender as Conversation, e.PropertyName));
            }

            // Remove this conversation if it is closed (we do this post unlock since we don't
            // need to remove conversation as long as they lock and unlock the conversations without
            // user intervention.
            if (e.PropertyName == "State") {
                var c = sender as Conversation;
                // Removal goes through Remove and RemoveItem, which unhooks this handler and skips
                // Close because the state is kClosed rather than kInactive.
                if (c != null && c.State == YMAOManaged.ChannelState.kClosed && !_LockConversations) {
                    this.Remove(c);
                }
            }

        }

        /// <summary>
        /// Return the conversation associated with the given UUID if present else null.
        /// </summary>
        public Conversation Find(string uuid) {
            // Linear scan with ordinal string equality; the first matching conversation wins.
            foreach (var conv in this) {
                if (conv.OtherParty.UniqueUserId == uuid) {
                    return conv;
                }
            }
            return null;
        }

        public Conversation Find(DiabloUser buddy) {
            if (buddy == null) return null;
            return Find(buddy.UniqueUserId);
        }

        public Conversation FindOrCreateConversation(DiabloUser buddy, bool bInitiatedByOtherParty) {
            Conversation c = Find(buddy);
            if (c == null) {
                // No conversation present.
                c = new Conversation(buddy, bInitiatedByOtherParty);
                this.Add(c);
            }

            // This runs for found and new conversations alike, so every call goes through
            // GetChannelsAndHookEvents, not only the one that created the conversation.
            c.GetChannelsAndHookEvents();
            return c;
        }
        public Conversation FindOrCreateConversation(DiabloUser buddy) {
            return FindOrCreateConversation(buddy, false);
        }

        /// <summary>
        /// Both indexers return null for an unknown party instead of throwing.
        /// </summary>
        public Conversation this[string uuid] {
            get { return Find(uuid); }
        }

        public Conversation this[DiabloUser buddy] {
            get { return Find(buddy); }
        }
    }

    public class ConversationPropertyChangedEventArgs : System.ComponentModel.PropertyChangedEventArgs {
        private Conversation _conv;
        public ConversationPropertyChangedEventArgs(Conversation c, string prop)
            : base(prop) {
            _conv = c;
        }

        public Conversation Conversation {
            get { return _conv; }
        }
    }
}

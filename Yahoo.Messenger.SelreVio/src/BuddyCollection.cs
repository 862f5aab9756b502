/*
 * An observable list of buddies that also indexes its entries by unique user ID, so lookups by ID,
 * or by ID plus group name, do not scan the list. Every insert, remove, replace and clear goes
 * through the overridden Collection hooks. These hooks keep the list, the ID index and the
 * per-buddy PropertyChanged subscriptions in step. Buddy property changes are raised again as one
 * collection-level BuddyPropertyChanged event that carries the buddy. An ID plus group pair is
 * held at most once, and a second insert of the same pair is dropped without error.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Yahoo.Messenger.SelreVio
{
    //strongly-typed collection of buddies
    [Serializable]
    public class BuddyCollection : ObservableCollection<DiabloUser>
    {
        //a UUID can exist simultaneously in multiple groups, so the mapping of UUID -> Buddy
        // can be a 1-m mapping.
        Dictionary<string, List<DiabloUser>> m_uuidMap = new Dictionary<string, List<DiabloUser>>();

        #region overrides of Collection methods that are necessary to keep our map consistent

        /// <summary>
        /// Add and Insert both end here. The duplicate test uses the item's own group name, and an
        /// empty or null group acts as a wildcard in the lookup, so an ungrouped buddy is refused
        /// whenever any entry already has its ID. Example: with ("u1","Friends") present,
        /// ("u1","Work") is added and the index list for "u1" grows to two entries. Adding
        /// ("u1","Friends") or ("u1","") again returns here, and no CollectionChanged is raised.
        /// </summary>
        protected override void InsertItem(int index, DiabloUser item)
        {
            if (ContainsUUIDAndGroup(item.UniqueUserId, item.GroupName))
            {
                return;
            }
            base.InsertItem(index, item);
            AddItemToMap(item);
            // This subscription lets OnBuddyPropertyChanged relay the buddy's changes. RemoveItem,
            // SetItem and ClearItems undo it, so a buddy that has left the list stops feeding the
            // event.
            item.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(OnBuddyPropertyChanged);
        }

        protected override void RemoveItem(int index)
        {
            // The item is read before base.RemoveItem runs, because afterwards the index would
            // point at the next entry.
            DiabloUser ds = base[index];
            ds.PropertyChanged -= new System.ComponentModel.PropertyChangedEventHandler(OnBuddyPropertyChanged);
            RemoveItemFromMap(ds);
            base.RemoveItem(index);
        }

        /// <summary>
        /// Each buddy is detached before base.ClearItems empties the list. The index is then
        /// cleared as a whole rather than one item at a time.
        /// </summary>
        protected override void ClearItems()
        {
            foreach (DiabloUser du in this)
            {
                if (du != null)
                {
                    du.PropertyChanged -= new System.ComponentModel.PropertyChangedEventHandler(OnBuddyPropertyChanged);
                }
            }
            base.ClearItems();
            m_uuidMap.Clear();
        }

        protected override void SetItem(int index, DiabloUser item)
        {
            // A replacement is refused when a different object already holds the same ID and group
            // anywhere in the list. The lookup also sees the item currently at index, so a
            // different object with the same ID and group as that item is refused too. Putting the
            // same object back, where Equals is true, passes the test.
            if (item != null && !item.Equals(this[index]) && ContainsUUIDAndGroup(item.UniqueUserId, item.GroupName))
            {
                return;
            }
            // The old item is unhooked and removed from the index before base.SetItem, because
            // after that call this[index] returns the new item.
            if (this[index] != null)
            {
                this[index].PropertyChanged -= new System.ComponentModel.PropertyChangedEventHandler(OnBuddyPropertyChanged);
            }
            RemoveItemFromMap(this[index]);
            base.SetItem(index, item);
            // A null item may be stored, but it is never indexed or subscribed.
            if (item != null)
            {
                AddItemToMap(item);
                item.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(OnBuddyPropertyChanged);
            }
        }

        #endregion

        #region private map helper methods

        /// <summary>
        /// Gets or creates the list for the ID, then adds the object unless that object is already
        /// in the list, as tested by List.Contains through Equals.
        /// </summary>
        private void AddItemToMap(DiabloUser du)
        {
            if (du == null)
            {
                return;
            }

            string uuid = du.UniqueUserId;

            List<DiabloUser> l = null;
            if (this.m_uuidMap.ContainsKey(uuid))
            {
                l = this.m_uuidMap[uuid];
            }
            else
            {
                l = new List<DiabloUser>();
                m_uuidMap[uuid] = l;
            }

            if (!l.Contains(du))
            {
                l.Add(du);
            }
        }

        /// <summary>
        /// Removes the object from its ID's list and drops the key once the list is empty, so
        /// ContainsKey stays a reliable test for presence. An ID or object that is not in the index
        /// is ignored.
        /// </summary>
        private void RemoveItemFromMap(DiabloUser user)
        {
            if (user == null)
            {
                return;
            }

            string uuid = user.UniqueUserId;

            if (this.m_uuidMap.ContainsKey(uuid))
            {
                List<DiabloUser> lds = m_uuidMap[uuid];
                if (lds.Contains(user))
                {
                    lds.Remove(user);
                    if (lds.Count == 0)
                    {
                        this.m_uuidMap.Remove(uuid);
                    }
                }
            }
        }

        private DiabloUser FindUserInMap(string uuid, string groupName)
        {
            if (!String.IsNullOrEmpty(uuid) && this.m_uuidMap.ContainsKey(uuid))
            {
                List<DiabloUser> ld = m_uuidMap[uuid];
                if (ld != null)
                {
                    // An empty group name returns the earliest entry still in the ID's list.
                    if (String.IsNullOrEmpty(groupName))
                    {
                        //take the first one in this case
                        if (ld.Count > 0)
                        {
                            return ld[0];
                        }
                    }
                    else
                    {
                        //match only if the group name is the same
                        foreach (var du in ld)
                        {
                            // Group names are compared with ordinal, case-sensitive ==, so
                            // "friends" does not match "Friends". A null or empty ID, or an ID
                            // that is not indexed, yields null.
                            if (du.GroupName == groupName)
                            {
                                return du;
                            }
                        }
                    }
                }
            }
            return null;
        }
        #endregion

        public event EventHandler<BuddyPropertyChangedEventArgs> BuddyPropertyChanged;
        /// <summary>
        /// Relays a buddy's change with the collection as sender. A sender that is not a DiabloUser
        /// arrives as a null Buddy.
        /// </summary>
        private void OnBuddyPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (BuddyPropertyChanged != null)
            {
                BuddyPropertyChanged(this, new BuddyPropertyChangedEventArgs(sender as DiabloUser, e.PropertyName));
            }
        }

        //returns true if contains any entry matching the UUID (disregards group names)
        public bool ContainsUUID(string uuid)
        {
            // String.Empty turns the group test into a match on any group.
            return ContainsUUIDAndGroup(uuid, String.Empty);
        }

        public bool ContainsUUIDAndGroup(string uuid, string groupName)
        {
            if (String.IsNullOrEmpty(uuid))
            {
                return false;
            }
            return ((FindUserInMap(uuid, groupName) != null));
        }


        /// <summary>
        /// Looks up a user in the buddy list by the user's unique user ID.
        /// </summary>
        /// <param name="uuid"></param>
        /// <returns>Returns the client-side representation of that YahooUser</returns>
        public DiabloUser FindByUUID(string uuid)
        {
            return FindByUUIDAndGroup(uuid, String.Empty);
        }

        /// <summary>
        /// Performs the same lookup as ContainsUUIDAndGroup but returns the entry itself. A null or
        /// empty ID returns null without touching the index.
        /// </summary>
        public DiabloUser FindByUUIDAndGroup(string uuid, string group)
        {
            if (String.IsNullOrEmpty(uuid))
            {
                return null;
            }

            return FindUserInMap(uuid, group);
        }

        /// <summary>
        /// Returns the user from the list, or if he doesn't exist creates a new object and
        ///  adds it to the list.
        /// </summary>
        /// <param name="uuid"></param>
        /// <returns></returns>
        public DiabloUser FindOrCreate(string uuid)
        {
            // Matches the ID in any group, so an existing grouped entry is returned instead of a
            // new one being created.
            DiabloUser du = FindByUUID(uuid);

            if (du == null)
            {
                // The new user goes through Add and InsertItem, so it is indexed and subscribed
                // like any other entry.
                du = new DiabloUser(uuid);
                this.Add(du);
            }

            return du;
        }
    }

    /// <summary>
    /// Event data for BuddyPropertyChanged: the property name from the buddy's own notification,
    /// plus the buddy that raised it.
    /// </summary>
    public class BuddyPropertyChangedEventArgs : PropertyChangedEventArgs
    {
        public BuddyPropertyChangedEventArgs(DiabloUser b, string prop)
            : base(prop)
        {
            _buddy = b;
        }

        public DiabloUser Buddy { get { return _buddy; } }

        DiabloUser _buddy;
    }
}

/*
 * Models one group header in a flattened, expandable list. The group holds its child items,
 * carries a name plus an editable copy of that name, and decides whether its children are shown.
 * Expanding or collapsing pushes the combined visibility down through all descendants, and a pending
 * add-child flag is copied to each direct child. The child collection sets each added item's Parent
 * to this group, and its visibility to the one this group gives its children, and clears the Parent
 * when the item is removed, so the link only exists for items added through Children.
 * FindLastVisibleDescendant walks the expanded tree from the end to find the bottom-most row that
 * is shown.
 */
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace Yahoo.Messenger.SelreVio
{
    /// <summary>
    /// A group is itself an item, so a group can sit inside another group's Children and nest.
    /// </summary>
    public class FlatCollectionViewGroup : FlatCollectionViewItem
    {
        public FlatCollectionViewGroup()
            : base()
        {

        }

        public FlatCollectionViewGroup(GroupDescription desc)
            : this()
        {
            GroupDescription = desc;
        }

        public FlatCollectionViewGroup(GroupDescription desc, bool isExpanded)
            : this(desc)
        {
            // This setter runs UpdateChildren, but Children is still empty at construction, so
            // only the change notifications fire.
            IsExpanded = isExpanded;
        }

        GroupDescription _groupDescription;
        bool _isExpanded = false;
        bool _isEditing = false;
        /// <summary>
        /// Created on the first read of Children, which also attaches the handler that tracks each
        /// child's parent.
        /// </summary>
        ObservableCollection<FlatCollectionViewItem> _childCache = null;

        public override string ToString()
        {
            return String.Format("GROUP: '{0}'", Name);
        }

        public GroupDescription GroupDescription
        {
            get
            {
                return _groupDescription;
            }
            set
            {
                if (_groupDescription != value)
                {
                    _groupDescription = value;
                    RaisePropertyChanged("GroupDescription");
                }
            }
        }

        string _name = string.Empty;

        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                if (_name != value)
                {
                    _name = value;
                    // Every new Name resets EditedName and discards any unsaved edit; EditedName
                    // can then diverge while IsEditing is on.
                    EditedName = _name;
                    RaisePropertyChanged("Name");
                }
            }
        }

        string _editedName = string.Empty;

        public string EditedName
        {
            get
            {
                return _editedName;
            }
            set
            {
                if (_editedName != value)
                {
                    _editedName = value;
                    RaisePropertyChanged("EditedName");
                }
            }
        }

        /// <summary>
        /// public property to indicate AddChild operation is pending; the value is passed on to all children
        /// </summary>
        public override bool AddChildPending
        {
            get
            {
                return _addChildPending;
            }
            set
            {
                if (_addChildPending != value)
                {
                    _addChildPending = value;
                    System.Console.WriteLine("AddChildPending child = " + _addChildPending);
                    // Only children already in the collection receive the new value; items added
                    // later keep whatever value they had.
                    foreach (FlatCollectionViewItem item in Children)
                    {                        
                        item.AddChildPending = value;
                    }
                    RaisePropertyChanged("AddChildPending");
                }
            }
        }

        public bool IsExpanded
        {
            get
            {
                return _isExpanded;
            }
            set
            {
                if (_isExpanded != value)
                {
                    _isExpanded = value;
                    RaisePropertyChanged("IsExpanded");

                    // Runs after the notification, so listeners see IsExpanded change before the
                    // children's IsVisible values change.
                    UpdateChildren();
                }
            }
        }

        public bool IsEditing
        {
            get
            {
                return _isEditing;
            }
            set
            {
                if (_isEditing != value)
                {
                    _isEditing = value;
                    RaisePropertyChanged("IsEditing");
                }
            }
        }

        public ObservableCollection<FlatCollectionViewItem> Children
        {
            get
            {
                if (_childCache == null)
                {
                    _childCache = new ObservableCollection<FlatCollectionViewItem>();
                    _childCache.CollectionChanged += new NotifyCollectionChangedEventHandler(
                        delegate(object sender, NotifyCollectionChangedEventArgs e)
                        {
                            // Replace actions fill both lists, so the incoming item gets this
                            // parent (and is hidden while this group hides its children) and the
                            // outgoing one is detached.
                            if (e.NewItems != null)
                                foreach (FlatCollectionViewItem item in e.NewItems)
                                {
                                    item.Parent = this;
                                    item.IsVisible = AreChildrenVisible;
                                }
                            if (e.OldItems != null)
                                foreach (FlatCollectionViewItem item in e.OldItems)
                                    item.Parent = null;
                        });
                }

                return _childCache;
            }
        }

        public bool AreChildrenVisible
        {
            get
            {
                // A collapsed group keeps its children hidden, and so does an expanded group that
                // is itself hidden.
                return IsVisible && IsExpanded;
            }
        }

        private void UpdateChildren()
        {
            // A nested group passes its own new visibility on to its children in turn.
            foreach (FlatCollectionViewItem item in Children)
            {
                item.IsVisible = AreChildrenVisible;
                if (item is FlatCollectionViewGroup)
                    (item as FlatCollectionViewGroup).UpdateChildren();
            }

            RaisePropertyChanged("AreChildrenVisible");
        }

        /// <summary>
        /// Attempts to find the last visible descendant of this group.
        /// </summary>
        public FlatCollectionViewItem FindLastVisibleDescendant()
        {
            // A hidden group has no visible rows, so it returns null instead of a row.
            if (!IsVisible)
                return null;

            if (!IsExpanded)
                return this;

            // Scans backward so the first visible child found is the lowest one. For example, with
            // children A (visible), B (hidden) and an expanded group C (visible), the answer comes
            // from C's own search. If no child is visible, the group header is the last visible
            // row.
            for (int i = Children.Count - 1; i >= 0; i--)
            {
                FlatCollectionViewItem child = Children[i];

                if (child.IsVisible)
                {
                    if (child is FlatCollectionViewGroup)
                        return (child as FlatCollectionViewGroup).FindLastVisibleDescendant();

                    return child;
                }
            }

            return this;

        }
    }
}

/*
 * Holds one row of the flat view: it wraps a data object, records where the row sits in the group
 * tree, and raises PropertyChanged when a setting changes. Setting Parent recomputes Depth, and
 * FindPreviousVisibleItem walks siblings and the parent to find the row that a newly shown item
 * should follow.
 */
using System;
using System.ComponentModel;

namespace Yahoo.Messenger.SelreVio
{
    public class FlatCollectionViewItem : INotifyPropertyChanged
    {
        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the event only when there is at least one subscriber.
        /// </summary>
        protected void RaisePropertyChanged(string propName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
            }
        }
        #endregion

        #region Public Members
        public FlatCollectionViewItem() : base()
        {
        }

        public FlatCollectionViewItem(object data) : this()
        {
            this.Data = data;
        }

        public override string ToString()
        {
            if (this.Data != null)
                return string.Format("ITEM: '{0}'", this.Data.ToString());
            else
                return "NO DATA";
        }

        /// <summary>
        /// The check compares references, so two distinct boxes of the value 5 count as a change
        /// and raise "Data".
        /// </summary>
        public object Data
        {
            get
            {
                return _actualData;
            }
            set
            {
                if (_actualData != value)
                {
                    _actualData = value;
                    RaisePropertyChanged("Data");
                }
            }
        }

        /// <summary>
        /// Raises "AddChildPending" on every set, even when the value is unchanged.
        /// </summary>
        public virtual bool AddChildPending 
        {
            get
            {
                return _addChildPending;
            }
            set
            {
                _addChildPending = value;
                RaisePropertyChanged("AddChildPending");
            }
        }

        /// <summary>
        /// True by default; an item reports a change only when the value differs.
        /// </summary>
        public bool IsVisible
        {
            get { return _isVisible; }
            set
            {
                if (_isVisible != value)
                {
                    _isVisible = value;
                    RaisePropertyChanged("IsVisible");
                }
            }
        }

        /// <summary>
        /// Gives typeof(object) when there is no data, otherwise the runtime type of Data.
        /// </summary>
        public Type DataType
        {
            get
            {
                if (this.Data == null)
                    return typeof(object);

                return this.Data.GetType();
            }
        }

        public FlatCollectionViewGroup Parent
        {
            get
            {
                return _parent;
            }
            set
            {
                if (_parent != value)
                {
                    _parent = value;
                    RaisePropertyChanged("Parent");

                    // Depth counts the ancestor groups: 0 for a root, and 2 for a row in a group
                    // that is itself inside a group. It is recomputed only when this item's own
                    // Parent changes, so its descendants keep their old depths when it moves.
                    int depth = 0;
                    for (FlatCollectionViewGroup parent = this.Parent; parent != null; parent = parent.Parent)
                    {
                        depth++;
                    }
                    this.Depth = depth;
                }
            }
        }

        public int Depth
        {
            get { return _depth; }
            private set
            {
                if (_depth != value)
                {
                    _depth = value;
                    RaisePropertyChanged("Depth");
                }
            }
        }

        /// <summary>
        /// Gives null for a hidden item or a root. Otherwise it returns the nearest visible earlier
        /// sibling, or, when that sibling is a group, the result of its FindLastVisibleDescendant;
        /// with no such sibling, it returns the parent group. Example: with children [x hidden, y,
        /// z], z gives y, and y gives the parent.
        /// </summary>
        public FlatCollectionViewItem FindPreviousVisibleItem()
        {
            if (!IsVisible || Parent == null)
                return null;

            int index = Parent.Children.IndexOf(this);
            if (index > 0)
            {
                for (int i = index - 1; i >= 0; i--)
                {
                    FlatCollectionViewItem previousSibling = Parent.Children[i];
                    if (previousSibling.IsVisible)
                    {
                        if (!(previousSibling is FlatCollectionViewGroup))
                            return previousSibling;
                        else
                            return (previousSibling as FlatCollectionViewGroup).FindLastVisibleDescendant();
                    }
                }
            }
            return Parent;
        }
        #endregion

        #region Private Members
        private object _actualData;
        public bool _addChildPending = false;
        private bool _isVisible = true;
        private FlatCollectionViewGroup _parent;
        private int _depth;
        #endregion

    }
}

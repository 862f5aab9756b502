/*
 * Presents a source list, or the lists inside a CompositeCollection, as one flat
 * ObservableCollection of rows (CurrentList) in which group headers and data rows are interleaved
 * in display order instead of being nested under Groups. DoRefresh rebuilds everything: it sorts a
 * copy of SourceData with Sorter, has ApplyGrouping build a tree of groups and rows under
 * TopLevelItems, then flattens the expanded branches into CurrentList. ProcessCollectionChanged
 * patches that tree and list in place for adds, removes, moves and replaces coming from the
 * source. Expanding or collapsing a group inserts or removes its descendant rows, and the names of
 * collapsed groups are kept so that later refreshes recreate them collapsed. A change to the sort
 * or group descriptions, or to a data item property that they read, triggers a refresh, and the
 * current position is kept in this class rather than in the base.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Data;
using System.ComponentModel;
using System.Collections.Specialized;

namespace Yahoo.Messenger.SelreVio
{
    /// <summary>
    /// T is the data item type. Sorting casts row data to T, and IndexOf and MoveCurrentTo treat an
    /// object that is neither a row nor a T as absent.
    /// </summary>
    public class FlatCollectionView<T> : CollectionView, INotifyViewRefresh
    {
        #region Constants

        private const string UNTITLED_GROUP_NAME = "__untitled__";

        #endregion Constants

        #region Private Fields

        /// <summary>
        /// The collection given to the constructor, kept so ResetMasterCollection can read it again
        /// whenever a contained collection changes.
        /// </summary>
        private IEnumerable _rawCollection;

        /// <summary>
        /// Created on first access; any change to it rebuilds the view through Refresh.
        /// </summary>
        private ObservableCollection<GroupDescription> _groupDescriptions;

        /// <summary>
        /// Created on first access; any change to it clears the cached Sorter and refreshes.
        /// </summary>
        private SortDescriptionCollection _sortDescriptions;
        /// <summary>
        /// Cached comparison built from the sort descriptions; null means it has not been built yet
        /// or there is nothing to sort by.
        /// </summary>
        private Comparison<T> _sorter;

        /// <summary>
        /// The items the view reads: either the source list itself or a merged list built from a
        /// CompositeCollection.
        /// </summary>
        private IList<T> _sourceData;
        /// <summary>
        /// The rows as displayed: each group header followed by its visible descendants, in tree
        /// order.
        /// </summary>
        private ObservableCollection<FlatCollectionViewItem> _currentList;
        /// <summary>
        /// Roots of the tree: the outermost groups when grouping, otherwise one row per data item
        /// in the same order as CurrentList.
        /// </summary>
        private List<FlatCollectionViewItem> _topLevelItems;

        // current item stuff
        private int _currentPosition = -1;

        /// <summary>
        /// Names of groups that were collapsed; a group created with one of these names starts
        /// collapsed. Only the name is stored, so groups with the same name at different levels
        /// share one entry.
        /// </summary>
        private StringCollection _groupsThatShouldBeCollapsedDuringRefresh = new StringCollection();

        #endregion Private Fields

        #region Constructors

        /// <summary>
        /// The base constructor also watches coll for change notifications and routes them to
        /// ProcessCollectionChanged; ResetMasterCollection then sets SourceData, which runs the
        /// first refresh.
        /// </summary>
        public FlatCollectionView(IEnumerable coll)
            : base(coll)
        {
            _rawCollection = coll;
            this.ResetMasterCollection(true);
        }
        #endregion Constructors

        #region Private Methods

        /// <summary>
        /// A raw IList&lt;T&gt; becomes SourceData itself, so later edits to it are seen by the
        /// view. For a CompositeCollection, the containers whose collection is an IList&lt;T&gt;
        /// are concatenated in container order into a new list, and other containers are skipped.
        /// bAddHandlers is true only from the constructor, so handlers are attached once. When
        /// nothing matches, SourceData becomes null and the view is empty.
        /// </summary>
        private void ResetMasterCollection(bool bAddHandlers)
        {
            // With no raw collection, SourceData keeps its current value, which is null right
            // after construction.
            if (_rawCollection == null)
                return;

            IList<T> newMaster = null;

            if (_rawCollection is IList<T>)
            {
                newMaster = _rawCollection as IList<T>;
            }
            else if (_rawCollection is CompositeCollection)
            {
                foreach (CollectionContainer container in _rawCollection)
                {
                    if (bAddHandlers && container is FlatCollectionContainer)
                        (container as FlatCollectionContainer).ContainedCollectionChanged += new NotifyCollectionChangedEventHandler(Container_ContainedCollectionChanged);

                    if (container.Collection is IList<T>)
                    {
                        if (newMaster == null)
                            newMaster = new List<T>();
                        (newMaster as List<T>).AddRange(container.Collection as IList<T>);
                    }
                }
            }
            // The setter refreshes only for a different reference. The CompositeCollection path
            // builds a new list every time, so each contained change rebuilds the view.
            this.SourceData = newMaster;
        }

        /// <summary>
        /// Rebuilds the merged list and passes false so the container handlers are not attached a
        /// second time.
        /// </summary>
        private void Container_ContainedCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            this.ResetMasterCollection(false);
        }

        #endregion

        #region CollectionView Overrides

        public override bool CanFilter
        {
            get { return true; }
        }

        public override bool CanGroup
        {
            get { return true; }
        }

        public override bool CanSort
        {
            get { return true; }
        }

        public override bool Contains(object item)
        {
            return this.IndexOf(item) >= 0;
        }

        /// <summary>
        /// A row (FlatCollectionViewItem) or the data item of a shown row; the base versions walk
        /// the rows through Filter, which takes data items only.
        /// </summary>
        public override int IndexOf(object item)
        {
            // Data items are matched through FindItemInCurrentList, by Equals on each row's Data,
            // first match.
            return item is FlatCollectionViewItem ? CurrentList.IndexOf(item as FlatCollectionViewItem) : item is T ? this.IndexOfItem((T)item) : -1;
        }

        public override object GetItemAt(int index)
        {
            // The index is into CurrentList, so group headers take up positions; an index outside
            // 0..Count-1 throws from the collection.
            return CurrentList[index];
        }

        public override object CurrentItem
        {
            get
            {
                // Positions -1 (before first) and Count (after last) have no item.
                if (!this.IsCurrentInView)
                    return null;

                return this.CurrentList[this.CurrentPosition];
            }
        }

        protected bool IsCurrentInView
        {
            get
            {
                return this.CurrentPosition >= 0 && this.CurrentPosition < this.Count;
            }
        }

        public override int CurrentPosition
        {
            get { return _currentPosition; }
        }

        /// <summary>
        /// The value is clamped to -1..Count. For example, with 3 rows, 7 becomes 3 (after last)
        /// and -5 becomes -1; an empty view always gets -1. The events are raised only when the
        /// position actually changes, and a handler that cancels CurrentChanging leaves the old
        /// position in place.
        /// </summary>
        protected void SetCurrentPosition(int value)
        {
            // clamp the position to the list.
            if (this.IsEmpty || value < -1)
                value = -1;
            else if (value > this.Count)
                value = this.Count;

            if (_currentPosition != value && this.OnCurrentChanging(true))
            {
                _currentPosition = value;

                this.OnCurrentChanged();
            }
        }

        /// <summary>
        /// The base call raises CurrentChanging; the result is true unless a handler set Cancel.
        /// </summary>
        protected virtual bool OnCurrentChanging(bool isCancelable)
        {
            CurrentChangingEventArgs args = new CurrentChangingEventArgs(isCancelable);
            this.OnCurrentChanging(args);
            return !args.Cancel;
        }

        public override ObservableCollection<GroupDescription> GroupDescriptions
        {
            get
            {
                // Adding, removing or replacing a description rebuilds the view. While a
                // DeferRefresh is open, Refresh skips the rebuild.
                if (_groupDescriptions == null)
                {
                    _groupDescriptions = new ObservableCollection<GroupDescription>();
                    _groupDescriptions.CollectionChanged += delegate(object sender, NotifyCollectionChangedEventArgs e)
                    {
                        this.Refresh();
                    };
                }
                return _groupDescriptions;
            }
        }

        /// <summary>
        /// SortDescription.Count > 0
        /// </summary>
        protected bool IsSorting { get { return this.SortDescriptions.Count > 0; } }

        /// <summary>
        /// GroupDescriptions.Count > 0
        /// </summary>
        protected bool IsGrouping { get { return this.GroupDescriptions.Count > 0; } }

        /// <summary>
        /// IsSorting || IsGrouping
        /// </summary>
        protected bool IsSortingOrGrouping { get { return this.IsSorting || this.IsGrouping; } }

        /// <summary>
        /// Always null; groups are flattened into CurrentList.
        /// </summary>
        public override ReadOnlyObservableCollection<object> Groups
        {
            get { return null; }
        }

        public override bool IsCurrentBeforeFirst
        {
            get { return this.CurrentPosition < 0; }
        }

        public override bool IsCurrentAfterLast
        {
            // On an empty view the position is -1, so this is false while IsCurrentBeforeFirst is
            // true.
            get { return this.CurrentPosition >= this.Count; }
        }

        public override bool IsEmpty
        {
            get { return this.Count == 0; }
        }

        public override bool MoveCurrentTo(object item)
        {
            // An object that is not found gives -1, which moves the position before the first row
            // and returns false.
            return MoveCurrentToPosition(item is FlatCollectionViewItem ? CurrentList.IndexOf(item as FlatCollectionViewItem) : item is T ? this.IndexOfItem((T)item) : -1);
        }

        public override bool MoveCurrentToFirst()
        {
            return MoveCurrentToPosition(0);
        }

        public override bool MoveCurrentToLast()
        {
            // On an empty view Count - 1 is -1, so the position goes before first.
            return MoveCurrentToPosition(this.Count - 1);
        }

        public override bool MoveCurrentToNext()
        {
            // From the last row this goes to Count, after last, and returns false.
            return MoveCurrentToPosition(this.CurrentPosition + 1);
        }

        public override bool MoveCurrentToPosition(int position)
        {
            this.SetCurrentPosition(position);

            // True only when the clamped position lands on a row.
            return this.IsCurrentInView;
        }

        public override bool MoveCurrentToPrevious()
        {
            // From the first row this goes to -1 and returns false.
            return MoveCurrentToPosition(this.CurrentPosition - 1);
        }

        public override void Refresh()
        {
            // While deferred nothing is rebuilt here; RefreshOverride does the work when the
            // deferral ends.
            if (!IsRefreshDeferred)
            {
                DoRefresh();
            }
        }

        /// <summary>
        /// The base's Refresh path (the Filter setter, the end of DeferRefresh) comes here; the
        /// base version refuses to sort.
        /// </summary>
        protected override void RefreshOverride()
        {
            DoRefresh();
        }

        public override SortDescriptionCollection SortDescriptions
        {
            get
            {
                if (_sortDescriptions == null)
                {
                    _sortDescriptions = new SortDescriptionCollection();
                    ((INotifyCollectionChanged)_sortDescriptions).CollectionChanged += delegate(object sender, NotifyCollectionChangedEventArgs e)
                    {
                        // Clears the cached comparison so that the next read of Sorter builds it
                        // from the new descriptions.
                        this.Sorter = null;
                        this.Refresh();
                    };
                }
                return _sortDescriptions;
            }
        }

        /// <summary>
        /// Built on first read after the descriptions change, and null when there are none. A sort
        /// path naming a missing property throws ArgumentException at that first read, not during
        /// the sort itself.
        /// </summary>
        public Comparison<T> Sorter
        {
            get
            {
                if (_sorter == null)
                {
                    _sorter = GetComparisonFromSortDescriptions(SortDescriptions);
                }
                return _sorter;
            }
            private set
            {
                if (_sorter != value)
                {
                    _sorter = value;
                }
            }
        }
        #region Multi-property sorting
        /// <summary>
        /// Compares two items by the value found at the end of a property path. The array holds one
        /// descriptor per path step.
        /// </summary>
        protected delegate int PropertyComparison<T1>(T1 item1, T1 item2, PropertyDescriptor[] property);

        /// <summary>
        /// A sort path's properties, one a step: "DisplayText", or a dotted path such as
        /// "Status.IsLinkUrl" whose later steps are read on the type the step before returns.
        /// </summary>
        private static PropertyDescriptor[] GetPropertyPath(string path)
        {
            // Each name is looked up on the declared type of the step before, starting at T. A
            // property that exists only on a runtime subtype is not found and throws. The message
            // names the whole path, and the parameter name is sortDescriptions.
            string[] names = path.Split('.');
            PropertyDescriptor[] steps = new PropertyDescriptor[names.Length];
            Type type = typeof(T);
            for (int i = 0; i < names.Length; i++)
            {
                steps[i] = TypeDescriptor.GetProperties(type)[names[i]];
                if (steps[i] == null)
                    throw new ArgumentException(string.Format("Property \"{0}\" does not exist in type {1}.", path, typeof(T)), "sortDescriptions");
                type = steps[i].PropertyType;
            }
            return steps;
        }

        /// <summary>
        /// Like GetComparisonFromSortDescription, but handles any number of sort descriptions.
        /// </summary>
        private static Comparison<T> GetComparisonFromSortDescriptions(SortDescriptionCollection sortDescriptions)
        {
            // Null or empty descriptions give a null comparison, and DoRefresh then keeps source
            // order.
            if (sortDescriptions == null)
                return null;

            if (sortDescriptions.Count == 0)
                return null;

            // The closure captures the arrays built here, so a later edit to the collection does
            // not change this comparison; such an edit clears Sorter instead.
            int count = sortDescriptions.Count;

            PropertyComparison<T>[] propertySorters = new PropertyComparison<T>[count];
            PropertyDescriptor[][] propertyDescriptors = new PropertyDescriptor[count][];

            SortDescription sortDescription;

            for (int i = 0; i < count; i++)
            {
                sortDescription = sortDescriptions[i];

                // Every path is resolved once, up front, so a bad name fails before any item is
                // compared.
                propertyDescriptors[i] = GetPropertyPath(sortDescription.PropertyName);

                if (sortDescription.Direction == ListSortDirection.Ascending)
                    propertySorters[i] = SinglePropertyComparer;
                else
                    propertySorters[i] = SinglePropertyComparerDescending;
            }

            // Null items sort before all others. The descriptions are then tried in order and the
            // first nonzero result wins: with [Group ascending, Name descending], two items in the
            // same Group are ordered by Name reversed.
            return (T item1, T item2) =>
            {
                if (item1 == null && item2 == null)
                    return 0;
                if (item1 == null)
                    return -1;
                if (item2 == null)
                    return 1;

                int result = 0;

                for (int i = 0; i < count; i++)
                {
                    result = propertySorters[i](item1, item2, propertyDescriptors[i]);
                    if (result != 0)
                        return result;
                }

                return result;
            };
        }

        /// <summary>
        /// The path is walked on both items, and a null at any step makes the rest of that side
        /// null. Comparer.Default puts null before any value, treats two nulls as equal, compares
        /// strings by the current culture, and otherwise needs IComparable values or it throws
        /// ArgumentException.
        /// </summary>
        private static int SinglePropertyComparer(T item1, T item2, PropertyDescriptor[] property)
        {
            object value1 = item1;
            object value2 = item2;
            foreach (PropertyDescriptor step in property)
            {
                value1 = value1 == null ? null : step.GetValue(value1);
                value2 = value2 == null ? null : step.GetValue(value2);
            }

            return System.Collections.Comparer.Default.Compare(value1, value2);
        }

        private static int SinglePropertyComparerDescending(T item1, T item2, PropertyDescriptor[] property)
        {
            // Negates the ascending result, so a result of 1 becomes -1 and the pair swaps order.
            return -1 * SinglePropertyComparer(item1, item2, property);
        }
        #endregion

        #region Single-property sorting
        /// <summary>
        /// Builds the same ordering as one entry of GetComparisonFromSortDescriptions, for a single
        /// description.
        /// </summary>
        private static Comparison<T> GetComparisonFromSortDescription(SortDescription sortDescription)
        {
            PropertyComparison<T> propertySorter;

            PropertyDescriptor[] property = GetPropertyPath(sortDescription.PropertyName);

            if (sortDescription.Direction == ListSortDirection.Ascending)
                propertySorter = SinglePropertyComparer;
            else
                propertySorter = SinglePropertyComparerDescending;

            return (T item1, T item2) =>
            {
                if (item1 == null && item2 == null)
                    return 0;
                if (item1 == null)
                    return -1;
                if (item2 == null)
                    return 1;

                int result = 0;

                result = propertySorter(item1, item2, property);

                return result;
            };
        }
        #endregion

        /// <summary>
        /// Returns the rows (FlatCollectionViewItem) rather than the raw source, so a reader of
        /// SourceCollection sees group headers and wrapped data instead of T items.
        /// </summary>
        public override IEnumerable SourceCollection
        {
            get { return CurrentList; }
        }

        /// <summary>
        /// Enumeration yields every displayed row, group headers included.
        /// </summary>
        protected override IEnumerator GetEnumerator()
        {
            return CurrentList.GetEnumerator();
        }

        protected bool ContainsItem(T item)
        {
            return this.IndexOfItem(item) >= 0;
        }

        /// <summary>
        /// When no shown row holds the item, FindItemInCurrentList returns null, and IndexOf(null)
        /// gives -1 because CurrentList never holds null.
        /// </summary>
        protected int IndexOfItem(T item)
        {
            return this.CurrentList.IndexOf(this.FindItemInCurrentList(item));
        }

        /// <summary>
        /// Assigning a different list refreshes; assigning the same reference does nothing, so
        /// in-place edits reach the view only through change notifications or an explicit Refresh.
        /// </summary>
        public IList<T> SourceData
        {
            get { return _sourceData; }
            protected set
            {
                if (_sourceData != value)
                {
                    _sourceData = value;
                    this.Refresh();
                }
            }
        }

        /// <summary>
        /// The current list that's showing (unless filtered. GROUPING!).
        /// </summary>
        public ObservableCollection<FlatCollectionViewItem> CurrentList
        {
            get
            {
                if (_currentList == null)
                    _currentList = new ObservableCollection<FlatCollectionViewItem>();
                return _currentList;
            }
        }

        /// <summary>
        /// List of root items (bypasses the CurrentList, so may be used for IndexOf/Contains queries).
        /// </summary>
        public List<FlatCollectionViewItem> TopLevelItems
        {
            get
            {
                if (_topLevelItems == null)
                    _topLevelItems = new List<FlatCollectionViewItem>();
                return _topLevelItems;
            }
        }

        /// <summary>
        /// Counts rows, not data items: one group holding two items gives 3.
        /// </summary>
        public override int Count { get { return this.CurrentList.Count; } }
        #endregion

        #region INotifyViewRefresh Members

        /// <summary>
        /// Raised at the start of every DoRefresh, before anything is cleared.
        /// </summary>
        public event EventHandler BeginRefresh;

        /// <summary>
        /// Raised at the end of every DoRefresh, after the Reset notification and the
        /// current-position update.
        /// </summary>
        public event EventHandler RefreshComplete;

        #endregion INotifyViewRefresh Members

        #region Methods

        protected virtual void DoRefresh()
        {
            if (BeginRefresh != null)
                BeginRefresh(this, EventArgs.Empty);

            // remember IsCurrentX properties
            bool isCurrentInView = this.IsCurrentInView;
            bool isCurrentAfterLast = this.IsCurrentAfterLast;
            object saveCurrentItem = null;
            if (isCurrentInView)
                saveCurrentItem = CurrentItem;

            // Handlers are removed from the shown rows only. Every group is recreated below, so
            // the old group objects are dropped.
            foreach (FlatCollectionViewItem item in CurrentList)
            {
                if (item is FlatCollectionViewGroup)
                    item.PropertyChanged -= OnListItemPropertyChanged;
                if (item.Data is INotifyPropertyChanged)
                    (item.Data as INotifyPropertyChanged).PropertyChanged -= OnListItemDataPropertyChanged;
            }

            // The tree and list are rebuilt from scratch with new row and group objects, so
            // collapsed state survives only through the name cache.
            this.CurrentList.Clear();
            this.TopLevelItems.Clear();

            IList<T> masterList = null;
            // A copy is sorted so the source order is left untouched. If sorting is on but
            // SourceData is null, masterList stays null and the view is empty.
            if (IsSorting && Sorter != null)
            {
                if (SourceData != null)
                {
                    masterList = new List<T>(SourceData);
                    (masterList as List<T>).Sort((T item1, T item2) =>
                    {
                        return Sorter(item1, item2);
                    });
                }
            }
            else
            {
                // Without sort descriptions, the source list is walked in its own order.
                masterList = SourceData;
            }

            if (masterList != null)
            {
                // The whole tree is built first, without resorting because the list is already in
                // order, and only then flattened. Groups appear in the order in which their names
                // first occur: sorted items in groups B, A, B give group B and then group A.
                foreach (T item in masterList)
                {
                    ApplyGrouping(item, false);
                }
                foreach (FlatCollectionViewItem item in TopLevelItems)
                {
                    // Each root is added with its descendants, but the children of collapsed
                    // groups are left out.
                    EnumerateTreeForGroup(item, CurrentList, true, false);
                }
            }

            // A single Reset notification covers the whole rebuild.
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));

            if (isCurrentInView)
                MoveCurrentTo(saveCurrentItem);
            else
            {
                // When nothing was current, the position goes to the last row if it was past the
                // end, and otherwise to the first; on an empty view both give -1.
                if (isCurrentAfterLast)
                    MoveCurrentToLast();
                else
                    MoveCurrentToFirst();
            }

            if (RefreshComplete != null)
                RefreshComplete(this, EventArgs.Empty);
        }

        /// <summary>
        /// Refresh path: the row is appended at the end of its level, and neither CurrentList nor
        /// the sibling order is touched.
        /// </summary>
        private FlatCollectionViewItem ApplyGrouping(object obj, bool bSort)
        {
            return ApplyGrouping(obj, -1, false, bSort);
        }

        /// <summary>
        /// Groups created by later refreshes start expanded; groups that already exist keep their
        /// current state.
        /// </summary>
        public void ClearCollapsedGroupCache()
        {
            _groupsThatShouldBeCollapsedDuringRefresh.Clear();
        }

        /// <summary>
        /// Wraps obj in a new row and places it in the tree; the result is null if obj is null or
        /// fails the filter. With grouping, each description adds one level: for descriptions
        /// [Status, Letter] and an item with Status "Online" and Letter "A", the row ends up under
        /// TopLevelItems, then group "Online", then group "A". startIndex is used as a position
        /// inside the innermost group, or inside TopLevelItems, and an out-of-range value appends.
        /// </summary>
        private FlatCollectionViewItem ApplyGrouping(object obj, int startIndex, bool bAddGroupToCurrentList, bool bSort)
        {
            if (obj == null)
                return null;

            // PassesFilter is the base check against Filter, and with no filter every item passes.
            if (!PassesFilter(obj))
                return null;

            FlatCollectionViewItem item = new FlatCollectionViewItem(obj);

            if (obj is INotifyPropertyChanged)
            {
                // DoRefresh drops only shown rows' handlers; a row under a collapsed group would gain one a refresh
                (obj as INotifyPropertyChanged).PropertyChanged -= OnListItemDataPropertyChanged;
                (obj as INotifyPropertyChanged).PropertyChanged += OnListItemDataPropertyChanged;
            }

            if (IsGrouping)
            {
                IList<FlatCollectionViewItem> groupParent = this.TopLevelItems;
                FlatCollectionViewGroup groupRoot = null;

                for (int iGroup = 0; iGroup < GroupDescriptions.Count; iGroup++)
                {
                    FlatCollectionViewGroup group = null;

                    GroupDescription desc = IsGrouping ? GroupDescriptions[iGroup] : null;

                    // Convert.ToString turns a null group name into an empty string, so items with
                    // a null name and items with an empty name share one group.
                    string name = desc == null ? UNTITLED_GROUP_NAME : Convert.ToString(desc.GroupNameFromItem(obj, iGroup, Culture));

                    // see if we already have this item
                    foreach (FlatCollectionViewItem child in groupParent)
                    {
                        if (child is FlatCollectionViewGroup && (child as FlatCollectionViewGroup).Name == name)
                        {
                            group = child as FlatCollectionViewGroup;
                            break;
                        }
                    }

                    // On the incremental path, a new outermost group is appended at the end of
                    // CurrentList, and a deeper new group that is visible is placed after the
                    // nearest visible item before it.
                    if (group == null)
                    {
                        group = new FlatCollectionViewGroup();
                        groupParent.Add(group);
                        if (bAddGroupToCurrentList && iGroup == 0)
                            CurrentList.Add(group);
                        else if (bAddGroupToCurrentList && group.IsVisible)
                            this.InsertItemIntoCurrentList(group);
                        group.Name = name;
                        // Restores the collapsed state recorded under this name, if any.
                        group.IsExpanded = !_groupsThatShouldBeCollapsedDuringRefresh.Contains(group.Name);
                        // Lets expand and collapse of this group add or remove its rows in
                        // CurrentList.
                        group.PropertyChanged += OnListItemPropertyChanged;
                    }

                    groupRoot = group;
                    // The next description looks for its group among this group's children.
                    groupParent = group.Children;
                }
                // we now have our group
                if (startIndex >= 0 && startIndex < groupRoot.Children.Count)
                    groupRoot.Children.Insert(startIndex, item);
                else
                    groupRoot.Children.Add(item);

                // The innermost group's children are copied, sorted with Sorter, and written back,
                // so the insert position is kept only when there is no sorter. List.Sort is not
                // stable, so rows that compare equal may change places.
                if (bSort && Sorter != null)
                {
                    var list = new List<FlatCollectionViewItem>(groupRoot.Children);
                    list.Sort((FlatCollectionViewItem item1, FlatCollectionViewItem item2) => { return Sorter((T)item1.Data, (T)item2.Data); });
                    groupRoot.Children.Clear();
                    foreach (FlatCollectionViewItem i in list)
                        groupRoot.Children.Add(i);
                }
            }
            else
            {
                // Without grouping, the row is a root and startIndex indexes TopLevelItems
                // directly.
                if (startIndex >= 0 && startIndex < this.TopLevelItems.Count)
                    this.TopLevelItems.Insert(startIndex, item);
                else
                    this.TopLevelItems.Add(item);

                // Sorts all roots again, which places the new row by Sorter.
                if (bSort && Sorter != null)
                    TopLevelItems.Sort((FlatCollectionViewItem item1, FlatCollectionViewItem item2) => { return Sorter((T)item1.Data, (T)item2.Data); });
            }

            return item;
        }

        /// <summary>
        /// Puts the item right after the row that precedes it, or at position 0 when there is none.
        /// With grouping, that row comes from the tree through FindPreviousVisibleItem. Without
        /// grouping, it is the previous root: with TopLevelItems [a, b, c], inserting b places it
        /// after a's position in CurrentList. A preceding row that is not in CurrentList gives
        /// IndexOf -1, so the item goes to position 0.
        /// </summary>
        public void InsertItemIntoCurrentList(FlatCollectionViewItem item)
        {
            if (item == null) return;

            FlatCollectionViewItem previousItem = null;

            if (IsGrouping)
            {
                previousItem = item.FindPreviousVisibleItem();
            }
            else
            {
                int index = this.TopLevelItems.IndexOf(item);

                if (index > 0)
                    previousItem = this.TopLevelItems[index - 1];
            }

            this.CurrentList.Insert(previousItem == null ? 0 : this.CurrentList.IndexOf(previousItem) + 1, item);
        }

        /// <summary>
        /// Only the IsExpanded change of a group is handled; other properties and other senders are
        /// ignored.
        /// </summary>
        private void OnListItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender is FlatCollectionViewGroup)
            {
                FlatCollectionViewGroup group = sender as FlatCollectionViewGroup;

                switch (e.PropertyName)
                {
                    case "IsExpanded":
                        // On collapse, every descendant is listed, including rows under inner
                        // groups that are already collapsed; removing those from CurrentList then
                        // has no effect.
                        List<FlatCollectionViewItem> descendants = new List<FlatCollectionViewItem>();
                        // on expanding, the rows of a still collapsed inner group stay out
                        EnumerateTreeForGroup(group, descendants, false, !group.IsExpanded);

                        if (group.IsExpanded)
                        {

                            // Forgets the name so that the group stays expanded after the next
                            // refresh.
                            int collapsedIndex = this._groupsThatShouldBeCollapsedDuringRefresh.IndexOf(group.Name);
                            if (collapsedIndex >= 0)
                                _groupsThatShouldBeCollapsedDuringRefresh.RemoveAt(collapsedIndex);

                            // The listed rows go directly after the group header, in tree order.
                            int i = CurrentList.IndexOf(group) + 1;
                            foreach (FlatCollectionViewItem item in descendants)
                            {
                                CurrentList.Insert(i++, item);
                            }
                            // Reset rather than Add, since a whole block of rows appeared at once.
                            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                        }
                        else
                        {
                            // Records the name so that the next refresh recreates this group
                            // collapsed.
                            if (!_groupsThatShouldBeCollapsedDuringRefresh.Contains(group.Name))
                                _groupsThatShouldBeCollapsedDuringRefresh.Add(group.Name);


                            foreach (FlatCollectionViewItem item in descendants)
                            {
                                CurrentList.Remove(item);
                            }
                            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// A change triggers a full refresh when its property name equals the first step of a sort
        /// path, or the whole PropertyName of a PropertyGroupDescription. For a sort path
        /// "Status.IsLinkUrl", a change to Status on the item refreshes, but a change inside the
        /// Status object is not seen here.
        /// </summary>
        private void OnListItemDataPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            foreach (SortDescription desc in this.SortDescriptions)
            {
                if (desc.PropertyName.Split('.')[0] == e.PropertyName)
                {
                    this.Refresh();
                    return;
                }
            }

            foreach (GroupDescription desc in this.GroupDescriptions)
            {
                if (desc is PropertyGroupDescription && (desc as PropertyGroupDescription).PropertyName == e.PropertyName)
                {
                    this.Refresh();
                    return;
                }
            }
        }

        /// <summary>
        /// Notifications are dropped while a refresh is deferred; the refresh at the end of the
        /// deferral sends its own Reset.
        /// </summary>
        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs args)
        {
            if (IsRefreshDeferred)
                return;

            base.OnCollectionChanged(args);
        }

        /// <summary>
        /// The base calls this for the source's change notifications. While deferred they are
        /// ignored, and the refresh at the end of the deferral rebuilds from SourceData.
        /// </summary>
        protected override void ProcessCollectionChanged(NotifyCollectionChangedEventArgs args)
        {
            if (IsRefreshDeferred)
                return;

            switch (args.Action)
            {
                // Every new item goes through ApplyGrouping with the batch's starting index and is
                // resorted within its level.
                case NotifyCollectionChangedAction.Add:
                    var changedItems = new List<FlatCollectionViewItem>();
                    foreach (object item in args.NewItems)
                    {
                        FlatCollectionViewItem newItem = ApplyGrouping(item, args.NewStartingIndex, true, true);
                        // a row under a collapsed group is not shown until the group is expanded
                        if (newItem != null && newItem.IsVisible)
                        {

                            this.InsertItemIntoCurrentList(newItem);
                            changedItems.Add(newItem);
                        }
                    }


                    // One Reset covers all the added rows and any new group headers.
                    this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                    break;

                case NotifyCollectionChangedAction.Remove:
                    foreach (object item in args.OldItems)
                    {
                        // the row may be under a collapsed group; it leaves its group too
                        FlatCollectionViewItem removeItem = FindItemInTree(item);
                        if (removeItem == null)
                            continue;
                        // The row leaves its parent group, or the roots. A group left empty stays
                        // in the tree and in CurrentList until the next refresh.
                        if (removeItem.Parent != null)
                            removeItem.Parent.Children.Remove(removeItem);
                        else
                            TopLevelItems.Remove(removeItem);
                        CurrentList.Remove(removeItem);
                    }
                    this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                    break;

                // A source reset rebuilds everything.
                case NotifyCollectionChangedAction.Reset:
                    this.Refresh();
                    break;

                // A move is applied only without sorting or grouping, because the display order
                // follows the source only then; otherwise nothing changes and no event is raised.
                case NotifyCollectionChangedAction.Move:
                    if (!IsSortingOrGrouping && args.OldItems.Count > 0)
                    {
                        FlatCollectionViewItem movedItem = FindItemInCurrentList(args.OldItems[0]);
                        if (movedItem != null && CurrentList.Contains(movedItem))
                        {
                            // the source's indices count the items the filter hides too
                            int newIndex = 0;
                            // Example: the source [a, b, c, d] with b filtered out; d moves from 3
                            // to 2, giving [a, b, d, c]. Counting shown items before index 2 finds
                            // a only, so newIndex is 1 and CurrentList goes from [a, c, d] to [a,
                            // d, c].
                            for (int j = 0; j < args.NewStartingIndex; j++)
                                if (FindItemInCurrentList(SourceData[j]) != null)
                                    newIndex++;
                            CurrentList.Move(CurrentList.IndexOf(movedItem), newIndex);
                            // Without grouping, TopLevelItems holds the same rows as CurrentList
                            // in the same order, so the same index applies.
                            TopLevelItems.Remove(movedItem);
                            TopLevelItems.Insert(newIndex, movedItem);
                        }
                        this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                    }
                    break;

                case NotifyCollectionChangedAction.Replace:
                    // Replace is handled only when the old and new items pair up one to one;
                    // otherwise the notification is ignored.
                    if (args.OldItems != null && args.NewItems != null && args.OldItems.Count == args.NewItems.Count)
                    {
                        for (int i = 0; i < args.OldItems.Count; i++)
                        {
                            object oldItem = args.OldItems[i];
                            // Only items that have a shown row are replaced; a row under a
                            // collapsed group is left as it is.
                            FlatCollectionViewItem replaceItem = FindItemInCurrentList(oldItem);
                            if (replaceItem != null && CurrentList.Contains(replaceItem))
                            {
                                object newItem = args.NewItems[i];
                                if (IsGrouping)
                                {
                                    // with grouping on, remove the old item and insert the new one into its group
                                    FlatCollectionViewGroup group = replaceItem.Parent;
                                    int indexInGroup = replaceItem.Parent.Children.IndexOf(replaceItem);
                                    // The new item may land in a different group than the old one.
                                    // If it fails the filter, ApplyGrouping returns null and the
                                    // old row is kept unchanged.
                                    FlatCollectionViewItem newChild = ApplyGrouping(newItem, -1, true, true);
                                    if (newChild != null)
                                    {
                                        group.Children.Remove(replaceItem);
                                        CurrentList.Remove(replaceItem);
                                        if (newChild.IsVisible)
                                            this.InsertItemIntoCurrentList(newChild);
                                    }
                                }
                                else
                                {
                                    // Without grouping, the row object is kept and only its Data
                                    // is swapped, so its position and its current-item status stay
                                    // the same.
                                    replaceItem.Data = newItem;
                                }
                            }
                        }
                        this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                    }
                    break;
            }
        }

        /// <summary>
        /// Depth-first, in display order: the item itself if bIncludeRoot is set, then, for a group
        /// that is expanded or when bEnumerateCollapsedGroups is set, each child with its own
        /// subtree. Example: expanded group G holding collapsed group H with row r gives [G, H]
        /// with false and [G, H, r] with true.
        /// </summary>
        private static void EnumerateTreeForGroup(FlatCollectionViewItem item, IList itemList, bool bIncludeRoot, bool bEnumerateCollapsedGroups)
        {
            if (item != null && itemList != null)
            {
                if (bIncludeRoot)
                {
                    itemList.Add(item);
                }
                if (item is FlatCollectionViewGroup)
                {
                    FlatCollectionViewGroup group = item as FlatCollectionViewGroup;
                    if (group.IsExpanded || bEnumerateCollapsedGroups)
                    {
                        foreach (FlatCollectionViewItem child in group.Children)
                        {
                            EnumerateTreeForGroup(child, itemList, true, bEnumerateCollapsedGroups);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Linear scan of the shown rows, first match by Equals on Data. Rows with null Data are
        /// skipped, and rows under collapsed groups are not found.
        /// </summary>
        public FlatCollectionViewItem FindItemInCurrentList(object obj)
        {
            foreach (FlatCollectionViewItem item in CurrentList)
            {
                if (item.Data != null && item.Data.Equals(obj))
                    return item;
            }
            return null;
        }

        /// <summary>
        /// Like FindItemInCurrentList, but also finds rows under collapsed groups.
        /// </summary>
        private FlatCollectionViewItem FindItemInTree(object obj)
        {
            // The full tree is flattened on every call, so the cost grows with the number of rows
            // and groups.
            List<FlatCollectionViewItem> all = new List<FlatCollectionViewItem>();
            foreach (FlatCollectionViewItem item in TopLevelItems)
                EnumerateTreeForGroup(item, all, true, true);
            return all.Find(item => item.Data != null && item.Data.Equals(obj));
        }

        /// <summary>
        /// NOT FINISHED! DO NOT USE!
        /// </summary>
        public FlatCollectionViewItem FindItemBeforePotentialInsertion(string groupName, object obj)
        {
            int result = 0;
            FlatCollectionViewItem itemBeforeStartOfSearchInRelevantGroup = null;

            FlatCollectionViewGroup relevantGroup = null;
            foreach (FlatCollectionViewGroup group in TopLevelItems)
            {
                if (group.Name == groupName)
                {
                    relevantGroup = group;
                    break;
                }
            }

            if (relevantGroup != null)
            {
                Comparison<T> compare = GetComparisonFromSortDescription(this.SortDescriptions[1]);

                itemBeforeStartOfSearchInRelevantGroup = relevantGroup;
                foreach (FlatCollectionViewItem item in relevantGroup.Children)
                {
                    result = compare((T)obj, (T)item.Data);
                    if (result < 0)
                    {
                        break;
                    }
                    itemBeforeStartOfSearchInRelevantGroup = item;
                }
            }

            if (itemBeforeStartOfSearchInRelevantGroup != null)
                Console.WriteLine("sorting, got {0}", itemBeforeStartOfSearchInRelevantGroup.ToString());
            else
                Console.WriteLine("sorting, got nada");

            return itemBeforeStartOfSearchInRelevantGroup;
        }
        #endregion
    }
}

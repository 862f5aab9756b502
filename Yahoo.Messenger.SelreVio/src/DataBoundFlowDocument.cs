/*
 * Keeps a FlowDocument's blocks in step with a bound DataSource. Each item is turned into a Block
 * by ItemConverter, or used as it is if it already is one, and tagged with its item through the
 * CorrespondingDataItem attached property. Blocks are then added, removed, moved or replaced as
 * the source raises CollectionChanged. Reset rebuilds everything and runs whenever DataSource,
 * ItemConverter or ItemConverterParameter changes. Viewers that set the AutoScroll attached
 * property are tracked in a static map keyed by document: before most changes the document records
 * whether each viewer sat at the bottom, and afterwards it scrolls or pages those viewers to the
 * end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Data;

using Yahoo.Shared;
using Yahoo.SharedWPF;

namespace Yahoo.Messenger.SelreVio
{
    /*
     * This is a data-bound version of a flow document
     */
    public class DataBoundFlowDocument : FlowDocument, INotifyPropertyChanged
    {
        /// <summary>
        /// Raised only through RaisePropertyChanged.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
            }
        }

        public DataBoundFlowDocument()
        {
            // Hooking Unloaded here lets the document empty itself, and detach embedded controls
            // and smileys, when it leaves the tree.
            Unloaded += new RoutedEventHandler(DataBoundFlowDocument_Unloaded);
        }

        void DataBoundFlowDocument_Unloaded(object sender, RoutedEventArgs e)
        {
            // This will listen just once when we are unloading.
            Unloaded -= new RoutedEventHandler(DataBoundFlowDocument_Unloaded);

            // After this the document has no blocks until a later Reset or collection change adds
            // them again.
            ClearBlocks();
        }

        protected void ClearBlocks()
        {
            // Each round handles and removes the current head, so the loop ends only when every
            // block is gone; block kinds other than BlockUIContainer and Paragraph are removed
            // without other cleanup.
            while (Blocks.FirstBlock != null)
            {
                if (Blocks.FirstBlock is BlockUIContainer)
                {
                    // we have block that we created already, let's release the control it has
                    BlockUIContainer cb = Blocks.FirstBlock as BlockUIContainer;
                    // Clearing Content makes the presenter let go of the item it was showing.
                    if (cb.Child is ContentPresenter)
                    {
                        ((ContentPresenter)cb.Child).Content = null;
                    }
                    // We need to get references to all smileys on a paragraph and remove them so that they don't get serialized
                }
                else if (Blocks.FirstBlock is Paragraph)
                {
                    RemoveAllSmileysSoThatTheyDontGetSerialized(((Paragraph)Blocks.FirstBlock).Inlines);
                    // the emptied smileys are in the message's cached inline: drop it so the next conversion builds it anew
                    TextMessage text = GetCorrespondingDataItem(Blocks.FirstBlock) as TextMessage;
                    if (text != null)
                        text.XamlMessage = null;
                }

                // Removing the head makes its next block the new FirstBlock, which is what moves
                // the loop forward.
                Blocks.Remove(Blocks.FirstBlock);
            }
        }

        void RemoveAllSmileysSoThatTheyDontGetSerialized(InlineCollection ic)
        {
            // A null collection has nothing to walk.
            if (ic == null)
                return;
            // Smileys are InlineUIContainers holding a Viewbox, and clearing the Viewbox child
            // detaches the image; Span subclasses such as Bold, Italic and Hyperlink are searched
            // recursively so nested smileys are found too.
            foreach (Inline inline in ic)
            {
                if (inline is InlineUIContainer)
                {
                    InlineUIContainer container = inline as InlineUIContainer;
                    if (container.Child is Viewbox)
                    {
                        (container.Child as Viewbox).Child = null;
                    }
                }
                else if (inline is Span)
                {
                    RemoveAllSmileysSoThatTheyDontGetSerialized(((Span)inline).Inlines);
                }
            }
        }

        /**
        * Public properties (DataSource, ItemConverter, ItemConverterParameter)
        */
        public object DataSource
        {
            get { return GetValue(DataSourceProperty); }
            set { SetValue(DataSourceProperty, value); }
        }
        /// <summary>
        /// DataSource may be a collection or one object. The callback moves the CollectionChanged
        /// subscription from the old value to the new one and rebuilds through Reset; setting it to
        /// null only unhooks the old collection and leaves the current blocks in place.
        /// </summary>
        public static readonly DependencyProperty DataSourceProperty =
                DependencyProperty.Register(
                   "DataSource",
                   typeof(object),
                   typeof(DataBoundFlowDocument),
                   new UIPropertyMetadata(null, (obj, args) =>
                {
                    DataBoundFlowDocument doc = obj as DataBoundFlowDocument;
                    if (args.OldValue is INotifyCollectionChanged)
                    {
                        ((INotifyCollectionChanged)args.OldValue).CollectionChanged -= doc.OnDataSourceCollectionChanged;
                    }

                    if (args.NewValue != null)
                    {
                        if (args.NewValue is INotifyCollectionChanged)
                        {
                            ((INotifyCollectionChanged)args.NewValue).CollectionChanged += doc.OnDataSourceCollectionChanged;
                        }

                        doc.Reset();
                    }
                }));

        public IValueConverter ItemConverter
        {
            get { return (IValueConverter)GetValue(ItemConverterProperty); }
            set { SetValue(ItemConverterProperty, value); }
        }
        /// <summary>
        /// Each item goes through Convert with target type Block, ItemConverterParameter and the
        /// current culture; with no converter, items must already be Blocks. Changing the converter
        /// rebuilds every block.
        /// </summary>
        public static readonly DependencyProperty ItemConverterProperty =
            DependencyProperty.Register(
                "ItemConverter", 
                typeof(IValueConverter), 
                typeof(DataBoundFlowDocument), 
                new UIPropertyMetadata(null, (obj, args) =>
                {
                    ((DataBoundFlowDocument)obj).Reset();                   
                }));

        public object ItemConverterParameter
        {
            get { return GetValue(ItemConverterParameterProperty); }
            set { SetValue(ItemConverterParameterProperty, value); } 
        }
        /// <summary>
        /// Changing the parameter also rebuilds every block, because existing blocks were made with
        /// the old value.
        /// </summary>
        public static readonly DependencyProperty ItemConverterParameterProperty =
            DependencyProperty.Register(
                "ItemConverterParameter",
                typeof(object),
                typeof(DataBoundFlowDocument),
                new UIPropertyMetadata(null, (obj, args) =>
                    {
                        ((DataBoundFlowDocument)obj).Reset();
                    }));

        /**
         * Attached properties (CorrespondingDataItem, WasScrolledToBottom, AutoScroll)
         */
        public static readonly DependencyProperty CorrespondingDataItemProperty =
            DependencyProperty.RegisterAttached(
                 "CorrespondingDataItem",
                 typeof(object),
                 typeof(DataBoundFlowDocument),
                 new UIPropertyMetadata(null));
        /// <summary>
        /// Every block built from an item carries that item here. The Remove and Replace branches
        /// find a block by comparing this value with Equals, and ClearBlocks reads it to reach the
        /// TextMessage.
        /// </summary>
        public static object GetCorrespondingDataItem(DependencyObject obj)
        {
            return obj.GetValue(CorrespondingDataItemProperty);
        }
        public static void SetCorrespondingDataItem(DependencyObject obj, object value)
        {
            obj.SetValue(CorrespondingDataItemProperty, value);
        }

        /// <summary>
        /// The default of true makes a viewer that was never measured count as being at the bottom,
        /// so its first content scrolls it to the end.
        /// </summary>
        public static readonly DependencyProperty WasScrolledToBottomProperty =
            DependencyProperty.RegisterAttached(
                "WasScrolledToBottom",
                typeof(bool),
                typeof(DataBoundFlowDocument),
                new UIPropertyMetadata(true));
        public static bool GetWasScrolledToBottom(DependencyObject obj)
        {
            return (bool)obj.GetValue(WasScrolledToBottomProperty);
        }
        public static void SetWasScrolledToBottom(DependencyObject obj, bool value)
        {
            obj.SetValue(WasScrolledToBottomProperty, value);
        }

        /// <summary>
        /// The callback acts only for DocumentViewerBase (which FlowDocumentPageViewer derives
        /// from), FlowDocumentReader and FlowDocumentScrollViewer; on any other element the value
        /// is just stored. A value other than None hooks the viewer, and None unhooks it.
        /// </summary>
        public static readonly DependencyProperty AutoScrollProperty =
            DependencyProperty.RegisterAttached(
                "AutoScroll",
                typeof(AutoScrollMode),
                typeof(DataBoundFlowDocument),
                new UIPropertyMetadata(AutoScrollMode.None, (obj, args) =>
                {
                    if (obj is DocumentViewerBase || obj is FlowDocumentReader || obj is FlowDocumentScrollViewer)
                    {
                        Control ctl = obj as Control;
                        if ((AutoScrollMode)args.NewValue != AutoScrollMode.None)
                        {
                            DataBoundFlowDocument.AddViewer(ctl);
                        }
                        else
                        {
                            DataBoundFlowDocument.RemoveViewer(ctl);
                        }
                    }
                }));
        public static AutoScrollMode GetAutoScroll(DependencyObject obj)
        {
            return (AutoScrollMode)obj.GetValue(AutoScrollProperty);
        }
        public static void SetAutoScroll(DependencyObject obj, AutoScrollMode value)
        {
            obj.SetValue(AutoScrollProperty, value);
        }

        /// <summary>
        /// Static and shared by every document, created on first use. Each document maps to the
        /// AutoScroll viewers currently showing it; only OnViewerLoaded adds entries.
        /// </summary>
        static Dictionary<FlowDocument, List<Control>> _viewerMap = null;
        /// <summary>
        /// Finds the document the viewer shows, registers the viewer under it, and scrolls it once
        /// on first registration. A page viewer whose Document is not a FlowDocument gives null and
        /// is skipped, and a repeated Loaded is ignored by the Contains check.
        /// </summary>
        private static void OnViewerLoaded(object sender, RoutedEventArgs e)
        {
            Control ctl = sender as Control;

            if (ctl != null)
            {
                FlowDocument doc = null;
                if (ctl is FlowDocumentPageViewer)
                {
                    doc = (ctl as FlowDocumentPageViewer).Document as FlowDocument;
                }
                else if (ctl is FlowDocumentReader)
                {
                    doc = (ctl as FlowDocumentReader).Document;
                }
                else if (ctl is FlowDocumentScrollViewer)
                {
                    doc = (ctl as FlowDocumentScrollViewer).Document;
                }

                if (doc != null)
                {
                    if (_viewerMap == null)
                    {
                        _viewerMap = new Dictionary<FlowDocument, List<Control>>();
                    }

                    List<Control> list = null;
                    if (_viewerMap.ContainsKey(doc))
                    {
                        list = _viewerMap[doc];
                    }
                    else
                    {
                        list = new List<Control>();
                        _viewerMap[doc] = list;
                    }

                    if (!list.Contains(ctl))
                    {
                        list.Add(ctl);

                        UpdateViewer(ctl);
                    }
                }
            }
        }
        private static void OnViewerUnloaded(object sender, RoutedEventArgs e)
        {
            RemoveViewer(sender as Control);
        }
        /// <summary>
        /// In scroll mode, a viewer that sat at the very bottom is pinned there again after the
        /// resize. In page mode, the page count is recomputed for the new size before deciding
        /// whether to jump to the last page.
        /// </summary>
        private static void OnViewerSizeChanged(object sender, SizeChangedEventArgs e)
        {
            Control ctl = sender as Control;
            if (ctl == null)
            {
                return;
            }

            ScrollViewer sv = GetScrollViewer(ctl);
            if (sv != null)
            {
                if (sv.VerticalOffset == sv.ScrollableHeight && GetAutoScroll(ctl) != AutoScrollMode.None)
                {
                    sv.ScrollToBottom();
                }
            }
            else if (GetPageView(ctl) != null)
            {
                DocumentPageView pView = GetPageView(ctl);

                if (pView != null)
                {
                    pView.DocumentPaginator.ComputePageCount();
                    if (GetAutoScroll(ctl) != AutoScrollMode.None || pView.PageNumber == pView.DocumentPaginator.PageCount - 1)
                    {
                        NavigationCommands.LastPage.Execute(null, ctl);
                    }
                }
            }
        }
        /// <summary>
        /// Returns early for a viewer already in the map so its handlers are not attached a second
        /// time. This only hooks events; the viewer joins the map on its next Loaded.
        /// </summary>
        private static void AddViewer(Control ctl)
        {
            if (ctl == null)
            {
                return;
            }

            if (_viewerMap != null)
            {
                foreach (List<Control> list in _viewerMap.Values)
                {
                    if (list.Contains(ctl))
                    {
                        return;
                    }
                }
            }

            ctl.Loaded += OnViewerLoaded;
            ctl.SizeChanged += OnViewerSizeChanged;
            ctl.Unloaded += OnViewerUnloaded;
        }
        private static void RemoveViewer(Control ctl)
        {
            // an unloaded viewer keeps its handlers, so it registers again when it is loaded again;
            // they go only when AutoScroll is turned off
            if (ctl != null && GetAutoScroll(ctl) == AutoScrollMode.None)
            {
                ctl.Loaded -= OnViewerLoaded;
                ctl.Unloaded -= OnViewerUnloaded;
                ctl.SizeChanged -= OnViewerSizeChanged;
            }

            // Removes the control from the first list found holding it, and drops a document's
            // entry once its list is empty.
            if (ctl != null && _viewerMap != null)
            {
                FlowDocument doc = null;
                List<Control> list = null;

                // find the list of controls that takes care of the specified document
                foreach (FlowDocument currentDoc in _viewerMap.Keys)
                {
                    list = _viewerMap[currentDoc];

                    if (list.Contains(ctl))
                    {
                        doc = currentDoc;
                        break;
                    }
                }

                if (doc != null && list != null)
                {
                    list.Remove(ctl);

                    if (list.Count == 0)
                    {
                        _viewerMap[doc] = null;
                        _viewerMap.Remove(doc);
                    }
                }
            }
        }
        /// <summary>
        /// Runs after content changes and applies UpdateViewer to each viewer registered for this
        /// document.
        /// </summary>
        private void UpdateViewers()
        {
            if (_viewerMap != null && _viewerMap.ContainsKey(this))
            {
                List<Control> list = _viewerMap[this];
                if (list != null)
                {
                    foreach (Control current in list)
                    {
                        UpdateViewer(current);
                    }
                }
            }
        }
        /// <summary>
        /// Must run before blocks change: new content raises ScrollableHeight or PageCount, so a
        /// viewer that was at the end would no longer read as being there afterwards.
        /// </summary>
        private void UpdateViewerStates()
        {
            if (_viewerMap != null && _viewerMap.ContainsKey(this))
            {
                List<Control> list = _viewerMap[this];
                if(list != null)
                {
                    foreach (Control current in list)
                    {
                        UpdateViewerState(current);
                    }
                }
            }
        }
        /// <summary>
        /// Only FlowDocumentScrollViewer, and FlowDocumentReader in Scroll mode, scroll
        /// continuously; both get their ScrollViewer through WpfUtils.GetVisualChildOfType.
        /// </summary>
        private static ScrollViewer GetScrollViewer(Control ctl)
        {
            if (ctl is FlowDocumentScrollViewer)
            {
                // this is for FlowDocumentScrollViewer
                return WpfUtils.GetVisualChildOfType(ctl, typeof(ScrollViewer)) as ScrollViewer;
            }

            if (ctl is FlowDocumentReader && (ctl as FlowDocumentReader).ViewingMode == FlowDocumentReaderViewingMode.Scroll)
            {
                // this is for FlowDocumentReader
                return WpfUtils.GetVisualChildOfType(ctl, typeof(ScrollViewer)) as ScrollViewer;
            }

            return null;
        }
        /// <summary>
        /// The paged counterpart of GetScrollViewer: FlowDocumentPageViewer, and FlowDocumentReader
        /// in any mode but Scroll.
        /// </summary>
        private static DocumentPageView GetPageView(Control ctl)
        {
            if (ctl is FlowDocumentPageViewer)
            {
                // this is for FlowDocumentPageViewer
                return WpfUtils.GetVisualChildOfType(ctl, typeof(DocumentPageView)) as DocumentPageView;
            }

            if (ctl is FlowDocumentReader && (ctl as FlowDocumentReader).ViewingMode != FlowDocumentReaderViewingMode.Scroll)
            {
                // this is for FlowDocumentReader
                return WpfUtils.GetVisualChildOfType(ctl, typeof(DocumentPageView)) as DocumentPageView;
            }

            return null;
        }
        /// <summary>
        /// Bottom means exact equality, for example offset 480 with ScrollableHeight 480.
        /// PageNumber is zero-based, so with 3 pages the last page is number 2.
        /// </summary>
        private static void UpdateViewerState(Control ctl)
        {
            // Try to get a scroll viewer
            ScrollViewer sv = GetScrollViewer(ctl);
            
            if (sv != null)
            {
                SetWasScrolledToBottom(ctl, (sv.VerticalOffset == sv.ScrollableHeight));
            }
            else if (GetPageView(ctl) != null)
            {
                // This is a page flow control so we need to see if page is the last page
                DocumentPageView pView = GetPageView(ctl);

                if (pView != null)
                {
                    SetWasScrolledToBottom(ctl, (pView.PageNumber == pView.DocumentPaginator.PageCount - 1));
                }
            }
        }
        /// <summary>
        /// Scrolls when the mode is OnNewContent; any other mode scrolls only if UpdateViewerState
        /// found the viewer at the end.
        /// </summary>
        private static void UpdateViewer(Control ctl)
        {
            // Try to get a scroll viewer
            ScrollViewer sv = GetScrollViewer(ctl);

            if (sv != null)
            {
                if (GetAutoScroll(ctl) == AutoScrollMode.OnNewContent || GetWasScrolledToBottom(ctl))
                {
                    sv.ScrollToBottom();
                }
            }
            else if (GetPageView(ctl) != null)
            {
                // This is a page flow control so we need to see if page is the last page
                DocumentPageView pView = GetPageView(ctl);

                if (pView != null)
                {
                    // We call ComputePageCount when new content gets rendered because
                    // failing to do so makes "ScrollToBottom" always scroll to Page #2 instead of Page #3
                    pView.DocumentPaginator.ComputePageCount();

                    if (GetAutoScroll(ctl) == AutoScrollMode.OnNewContent || GetWasScrolledToBottom(ctl))
                    {
                        NavigationCommands.LastPage.Execute(null, ctl);
                    }
                }
            }
        }

        private void OnDataSourceCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                // Each new item is inserted at NewStartingIndex; an index of -1 or one past the
                // end appends.
                case NotifyCollectionChangedAction.Add:
                {
                    UpdateViewerStates();

                    foreach (object item in e.NewItems)
                    {
                        AddDataItemToDocument(item, e.NewStartingIndex);
                    }

                    UpdateViewers();
                    break;
                }
                // Each removed item takes away at most one block, the first whose tagged item
                // Equals it; an item with no matching block leaves the document unchanged.
                case NotifyCollectionChangedAction.Remove:
                {
                    UpdateViewerStates();

                    // List to keep the blocks to be deleted
                    List<Block> blocksDeleted = new List<Block>();

                    foreach (object removedDataItem in e.OldItems)
                    {
                        // Check each block for match for the removed item in DataSource
                        foreach (Block currentBlock in this.Blocks)
                        {
                            object currentDataItem = DataBoundFlowDocument.GetCorrespondingDataItem(currentBlock);

                            if (removedDataItem.Equals(currentDataItem))
                            {
                                // Found the block to be removed, adding and removing from collection is not feasible
                                // because it changes collection.
                                blocksDeleted.Add(currentBlock);
                                break;
                            }
                        }
                    }

                    // Remove blocks
                    foreach (Block blockToRemove in blocksDeleted)
                    {
                        this.Blocks.Remove(blockToRemove);
                    }

                    UpdateViewers();
                    break;
                }
                // A move only reorders blocks; viewer scroll state is neither read nor updated.
                case NotifyCollectionChangedAction.Move:
                    MoveBlock(e.OldStartingIndex, e.NewStartingIndex);
                    break;
                // Only the first old and first new item are used; the matching block is swapped in
                // place. If no block matches, nothing is added.
                case NotifyCollectionChangedAction.Replace:
                {
                    UpdateViewerStates();

                    if (e.NewItems != null && e.NewItems.Count > 0 && e.NewItems[0] != null && e.OldItems != null && e.OldItems.Count > 0 && e.OldItems[0] != null)
                    {

                        object removedDataItem = e.OldItems[0];
                        // Check each block for match for the removed item in DataSource
                        foreach (Block currentBlock in this.Blocks)
                        {
                            object currentDataItem = DataBoundFlowDocument.GetCorrespondingDataItem(currentBlock);

                            if (removedDataItem.Equals(currentDataItem))
                            {
                                ReplaceBlock(currentBlock, e.NewItems[0]);
                                break;
                            }
                        }
                    }

                    UpdateViewers();
                    break;
                }
                case NotifyCollectionChangedAction.Reset:
                    Reset();
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Does nothing while DataSource is null. Otherwise it clears every block and adds one
        /// block per item of an IEnumerable source, or a single block for any other object, then
        /// scrolls the viewers.
        /// </summary>
        public void Reset()
        {
            if (DataSource != null)
            {
                ClearBlocks();
                if (DataSource is IEnumerable)
                {
                    foreach (object item in DataSource as IEnumerable)
                    {
                        AddDataItemToDocument(item);
                    }
                }
                else
                {
                    AddDataItemToDocument(DataSource);
                }

                UpdateViewers();
            }
        }

        /// <summary>
        /// Appends: ReplaceBlock with no block to replace adds the new block at the end.
        /// </summary>
        private void AddDataItemToDocument(object dataItem)
        {
            ReplaceBlock(null, dataItem);
        }
        /// <summary>
        /// Used for collection Adds, where the item's position matters.
        /// </summary>
        private void AddDataItemToDocument(object dataItem, int newIndex)
        {
            InsertBlock(dataItem, newIndex);
        }
        /// <summary>
        /// A null item is ignored. A conversion that yields no Block is traced and nothing is
        /// added. The walk finds the block at newIndex: with blocks A,B,C and newIndex 1 the new
        /// block goes before B; with newIndex 3 or -1 no block matches and it is appended.
        /// </summary>
        private void InsertBlock(object dataItem, int newIndex)
        {
            if (dataItem == null)
            {
                return;
            }

            // Convert the data item into a block
            object block = ItemConverter != null ? ItemConverter.Convert(dataItem, typeof(Block), ItemConverterParameter, CultureInfo.CurrentCulture) : dataItem;

            if (block is Block)
            {
                // We got the block
                Block blk = block as Block;

                SetCorrespondingDataItem(blk, dataItem);

                Block b = null;
                int index = 0;
                Block idxBlk = null;
                b = Blocks.FirstBlock;
                index = 0;
                while (b != null)
                {
                    if (index == newIndex)
                    {
                        idxBlk = b;
                        break;
                    }

                    b = b.NextBlock;
                    ++index;
                }

                if (idxBlk != null)
                {
                    Blocks.InsertBefore(idxBlk, blk);
                }
                else
                {
                    Blocks.Add(blk);
                }
            }
            else
            {
                Trace.WriteLineIf(OSUtils.TraceSwitch.TraceError, String.Format("Failed to create block for {0} at index {1}", dataItem.ToString(), newIndex));
            }
        }

        /// <summary>
        /// The new block takes b's place. It goes in before b's next block, or after b's previous
        /// one, or is simply added when b is alone, and then b is removed. For example, replacing B
        /// in A,B,C gives A,B,N,C and then A,N,C. If b is no longer in Blocks, the new block is not
        /// added, and a conversion that yields no Block is dropped without a trace.
        /// </summary>
        private void ReplaceBlock(Block b, object dataItem)
        {
            if (dataItem == null)
            {
                return;
            }

            // Convert the data item into a block
            object block = ItemConverter != null ? ItemConverter.Convert(dataItem, typeof(Block), ItemConverterParameter, CultureInfo.CurrentCulture) : dataItem;

            if (block is Block)
            {
                // We got the block
                Block blk = block as Block;

                SetCorrespondingDataItem(blk, dataItem);

                // Is there a Block to replace?
                if (b == null)
                {
                    // No we just add the block to the document
                    Blocks.Add(blk);
                }
                else
                {
                    // Yes, replace the block
                    if (Blocks.Contains(b))
                    {
                        if (b.NextBlock != null)
                        {
                            Blocks.InsertBefore(b.NextBlock, blk);
                        }
                        else if (b.PreviousBlock != null)
                        {
                            Blocks.InsertAfter(b.PreviousBlock, blk);
                        }
                        else
                        {
                            Blocks.Add(blk);
                        }
                        Blocks.Remove(b);
                    }
                }
            }
        }


        /// <summary>
        /// Equal or out-of-range indexes are ignored. A single walk finds both blocks; after the
        /// old block is taken out, it is put after the target when moving down and before it when
        /// moving up. For example, moving 0 to 2 in A,B,C,D gives B,C,D and then B,C,A,D, with A
        /// landing at index 2.
        /// </summary>
        private void MoveBlock(int oldIndex, int newIndex)
        {
            if (oldIndex != newIndex)
            {
                if (oldIndex >= 0 && oldIndex < Blocks.Count && newIndex >= 0 && newIndex < Blocks.Count)
                {
                    int index = 0;
                    Block b = null;
                    Block oldBlk = null;
                    Block newBlk = null;

                    b = Blocks.FirstBlock;
                    index = 0;
                    while (b != null)
                    {
                        if (index == oldIndex)
                        {
                            oldBlk = b;
                        }
                        else if (index == newIndex)
                        {
                            newBlk = b;
                        }

                        if ((oldBlk != null) && (newBlk != null))
                        {
                            break;
                        }

                        b = b.NextBlock;
                        ++index;
                    }

                    if ((oldBlk != null) && (newBlk != null) && (oldBlk != newBlk))
                    {
                        Blocks.Remove(oldBlk);

                        if (oldIndex < newIndex)
                        {
                            Blocks.InsertAfter(newBlk, oldBlk);
                        }
                        else
                        {
                            Blocks.InsertBefore(newBlk, oldBlk);
                        }
                    }
                }
            }
        }
    }
}

/*
 * Moves buddies between groups in the buddy list while they are dragged. Setting the attached
 * IsDraggableBuddyListItem flag on an element inside a list item's template hooks that item's
 * DragOver, Drop and Unloaded events. On DragOver, the dragged buddy's GroupName becomes the group
 * of the buddy under the pointer. Its first group is kept in PrevGroupName, and the hovered
 * entry's parent is flagged AddChildPending. Drop moves the buddy on the server, clears
 * PrevGroupName and keeps the new group,
 * while the global drag-location handler restores PrevGroupName once the pointer leaves the
 * window. All drag state lives in static fields shared by every list item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using Yahoo.Messenger.SelreVio;
using Yahoo.Messenger.YmDataTransfer;
using Yahoo.SharedWPF;

namespace Yahoo.Messenger.Skins
{
    /*
     * 
     * This class provides the dragging and dropping functionality for the buddy list
     *  
    */
    public class BuddyListItemDragHelper : DependencyObject, INotifyPropertyChanged
    {
        public BuddyListItemDragHelper()
        {

        }

        static List<Window> _windowList;

        #region IsDraggableBuddyListItem attached property///////////////////////////////////////////////////////////////

        /// <summary>
        /// The change handler climbs two TemplatedParent levels from the flagged element to reach
        /// the ListBoxItem. The flag must therefore sit on a FrameworkElement inside a template
        /// nested within the item's template, or the cast chain throws. True hooks the item's drag
        /// events and false unhooks them.
        /// </summary>
        public static readonly DependencyProperty IsDraggableBuddyListItemProperty =
            DependencyProperty.RegisterAttached("IsDraggableBuddyListItem", typeof(bool), typeof(BuddyListItemDragHelper),
                                                                                    new UIPropertyMetadata(false, delegate(DependencyObject obj, DependencyPropertyChangedEventArgs args)
                                                                                    {
                                                                                        var item = ((obj as FrameworkElement).TemplatedParent as FrameworkElement).TemplatedParent as ListBoxItem;
                                                                                        if (item != null)
                                                                                        {
                                                                                            if ((bool)args.NewValue)
                                                                                            {
                                                                                                BuddyListItemDragHelper.HookListBoxItem(item);
                                                                                            }
                                                                                            else
                                                                                            {
                                                                                                BuddyListItemDragHelper.UnhookListBoxItem(item);
                                                                                            }
                                                                                        }
                                                                                    }));

        /// <summary>
        /// Group whose AddChildPending flag is cleared before a new target is flagged, so that only
        /// one group shows as pending; it is shared by all items.
        /// </summary>
        private static FlatCollectionViewGroup _currentGroupTarget = null;
        /// <summary>
        /// Backing field for CurrentDraggedBuddy, set by DragOver and cleared on Drop or when the
        /// drag leaves the window.
        /// </summary>
        private static DiabloUser _CurrentDraggedBuddy = null;
        public event PropertyChangedEventHandler PropertyChanged;
        protected void RaisePropertyChanged(string propName)
        {
            if(PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }

        /// <summary>
        /// Runs once, before the type is first used. The subscription below is never removed here,
        /// so the handler sees every global drag move for the rest of the process.
        /// </summary>
        static BuddyListItemDragHelper()
        {
            _currentGroupTarget = null;
            _CurrentDraggedBuddy = null;

            Yahoo.SharedWPF.DragDropManager.GlobalDragLocationChanged += DragDropManager_GlobalDragLocationChanged;
        }

        /// <summary>
        /// Undoes a pending move when a buddy drag goes outside the window. Example: Ann was
        /// dragged from Friends over Work, so GroupName is Work and PrevGroupName is Friends.
        /// Leaving the window sets GroupName back to Friends, empties PrevGroupName and clears
        /// IsGroupPending.
        /// </summary>
        static void DragDropManager_GlobalDragLocationChanged(object sender, DragDropManagerGlobalEventArgs e)
        {
            // Only drags started from a BuddyDragSource are handled; any other drag source is
            // ignored.
            var dragSource = DragDropManager.GetDragSource((DependencyObject)e.Source) as BuddyDragSource;
            if (dragSource != null)
            {
                var item = Yahoo.SharedWPF.WpfUtils.GetVisualParentOfType(dragSource.SourceElement, typeof(ListBoxItem)) as ListBoxItem;
                if (item != null)
                {

                    // Window.GetWindow returns null for an item that is not hosted in a window, in
                    // which case the application's main window is used for the pointer test.
                    Window window = Window.GetWindow(item);
                    if (window == null)
                    {
                        window = Yahoo.SharedWPF.WpfUtils.GetVisualParentOfType((DependencyObject)e.Source, typeof(ListBoxItem)) as Window;
                        window = Application.Current.MainWindow;
                    }
                    // While the pointer is still over the window the drag is left alone; only a
                    // position outside it triggers the revert.
                    if (window.IsMouseOverUsingWin32() == true)
                    {
                        System.Console.WriteLine("ignoring DragDropManager_GlobalDragLocationChanged");
                        return;
                    }


                    System.Console.WriteLine("DragDropManager_GlobalDragLocationChanged left main window");
                    BuddyListItemDragHelper.CurrentDraggedBuddy = null;
                    ClearGroupTarget();
                    var user = dragSource.Buddy;
                    // An empty PrevGroupName means no move is pending, either because none
                    // happened or because Drop already confirmed it, so GroupName is left
                    // unchanged.
                    if (user != null && user.PrevGroupName != String.Empty)
                    {
                        user.GroupName = user.PrevGroupName;
                        user.PrevGroupName = String.Empty;
                        user.IsGroupPending = false;
                    }
                }
            }
        }

        /// <summary>
        /// Builds a label such as "group[Friends]" for a group entry or " user:Ann" for a buddy
        /// entry. A non-group DataContext must be a FlatCollectionViewItem whose Data is a
        /// DiabloUser.
        /// </summary>
        static string _getName(ListBoxItem item)
        {
            string msg = null;
            var fitem = item.DataContext as FlatCollectionViewItem;
            if (fitem is FlatCollectionViewGroup)
            {
                var g = item.DataContext as FlatCollectionViewGroup;
                msg = String.Format("group[{0}]", g.Name);
            }
            else
            {
                var du = fitem.Data as SelreVio.DiabloUser;
                msg = String.Format(" user:{0}", du.DisplayText);
            }
            return msg;
        }

        public static bool GetIsDraggableBuddyListItem(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsDraggableBuddyListItemProperty);
        }

        public static void SetIsDraggableBuddyListItem(DependencyObject obj, bool value)
        {
            obj.SetValue(IsDraggableBuddyListItemProperty, value);
        }

        #region ListBoxItem Events

        /// <summary>
        /// A sender that is not a ListBoxItem becomes null, and HookListBoxItem then does nothing.
        /// </summary>
        static void ListBoxItem_Loaded(object sender, RoutedEventArgs e)
        {
            var item = sender as ListBoxItem;
            BuddyListItemDragHelper.HookListBoxItem(item);
        }

        /// <summary>
        /// Each call adds another subscription, so hooking the same item twice runs its DragOver
        /// and Drop handlers twice per event. Subscribing Unloaded lets the item unhook itself when
        /// it leaves the tree; Unloaded then subscribes Loaded, which hooks the item again when it
        /// comes back, and hooking takes that Loaded subscription off again.
        /// </summary>
        static void HookListBoxItem(ListBoxItem item)
        {
            if (item != null)
            {
                _getName(item);
                item.Loaded -= new RoutedEventHandler(ListBoxItem_Loaded);
                item.Unloaded += new RoutedEventHandler(ListBoxItem_Unloaded);
                item.DragOver += new DragEventHandler(ListBoxItem_DragOver);
                item.Drop += new DragEventHandler(ListBoxItem_Drop);
            }
        }

        /// <summary>
        /// Removing with a new delegate works because delegates for the same static method compare
        /// equal; removing a handler that was never added does nothing.
        /// </summary>
        static void UnhookListBoxItem(ListBoxItem item)
        {
            if (item != null)
            {
                var fitem = (item.DataContext as FlatCollectionViewItem);
                string name = null;
                if(fitem is FlatCollectionViewGroup)
                {
                    var g = (item.DataContext as FlatCollectionViewGroup);
                    name = String.Format("group[{0}]", g.Name);
                }
                else
                {
                    var du = (fitem?.Data as SelreVio.DiabloUser);
                    name = String.Format(" user:{0}", du?.DisplayText);
                }
                item.Unloaded -= new RoutedEventHandler(ListBoxItem_Unloaded);
                item.DragOver -= new DragEventHandler(ListBoxItem_DragOver);
                item.Drop -= new DragEventHandler(ListBoxItem_Drop);
            }
        }

        /// <summary>
        /// Detaches the drag handlers once the item leaves the visual tree, and lets Loaded attach
        /// them again if it returns.
        /// </summary>
        static void ListBoxItem_Unloaded(object sender, RoutedEventArgs e)
        {
            var item = sender as ListBoxItem;
            BuddyListItemDragHelper.UnhookListBoxItem(item);
            item.Loaded += new RoutedEventHandler(ListBoxItem_Loaded);
        }

        /// <summary>
        /// Same steps as ListBoxItem_DragOver, except that GroupName is assigned without
        /// DeferRefresh on the buddy list view and the flagged group is not remembered.
        /// </summary>
        static void ListBoxItem_DragOverWithoutDeferRefresh(object sender, DragEventArgs e)
        {
            System.Console.WriteLine("ListBoxItem_DragOver");

            var present = e.Data.GetDataPresent(typeof(DiabloUser));

            var obj = e.Data.GetData(typeof(BuddyDataObject)) as BuddyDataObject;
            if(obj != null)
            {
                System.Console.WriteLine("ListBoxItem_DragOver data={0}", obj.DisplayText);
            }
            else
            {
                System.Console.WriteLine("ListBoxItem_DragOver no data");
            }

            var element = sender as FrameworkElement;
            var item = element.DataContext as FlatCollectionViewItem;

            if (item != null && obj != null)
            {
                var buddy = SessionManager.Current.CurrentUser.Buddies.FindByUUID(obj.UniqueUserId);
                if (buddy != null)
                {
                    BuddyListItemDragHelper.CurrentDraggedBuddy = buddy;
                    var hoveredBuddy = BuddyListItemDragHelper.UnwrapBuddyListItem(item);
                    if (hoveredBuddy != null)
                    {
                        if (hoveredBuddy.GroupName != buddy.GroupName)
                        {
                            if (BuddyListItemDragHelper._currentGroupTarget != null)
                            {
                                BuddyListItemDragHelper._currentGroupTarget.AddChildPending = false;
                            }
                            var cvg = item.Parent;
                            System.Console.WriteLine("Move {0} from group {1} to group {2}", buddy.DisplayText, buddy.GroupName, hoveredBuddy.GroupName);
                            cvg.AddChildPending = true;
                            if (buddy.PrevGroupName == String.Empty)
                            {
                                buddy.PrevGroupName = buddy.GroupName;
                            }
                            buddy.GroupName = hoveredBuddy.GroupName;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs repeatedly while the pointer moves over a hooked item. Example: dragging Ann from
        /// Friends over Bob in Work saves Friends in PrevGroupName and sets GroupName to Work.
        /// Moving on over Carl in Family sets Family but keeps Friends, so leaving the window still
        /// restores Friends.
        /// </summary>
        static void ListBoxItem_DragOver(object sender, DragEventArgs e)
        {
            System.Console.WriteLine("ListBoxItem_DragOver (new)");
            var present = e.Data.GetDataPresent(typeof(DiabloUser));

            // The payload must be a BuddyDataObject; with any other data the handler only logs and
            // changes nothing.
            var obj = e.Data.GetData(typeof(BuddyDataObject)) as BuddyDataObject;
            if (obj != null)
            {
                System.Console.WriteLine("ListBoxItem_DragOver data={0}", obj.DisplayText);
            }
            else
            {
                System.Console.WriteLine("ListBoxItem_DragOver no data");
            }

            var element = sender as FrameworkElement;
            var item = element.DataContext as FlatCollectionViewItem;

            if (item != null && obj != null)
            {
                // The drag data carries only the buddy's unique id; the changes below are made to
                // the buddy found in the current user's Buddies.
                var buddy = SessionManager.Current.CurrentUser.Buddies.FindByUUID(obj.UniqueUserId);
                if (buddy != null)
                {
                    BuddyListItemDragHelper.CurrentDraggedBuddy = buddy;
                    // UnwrapBuddyListItem returns a buddy only when the hovered entry wraps one; a
                    // group entry whose Data is not a DiabloUser gives null, and nothing moves.
                    var hoveredBuddy = BuddyListItemDragHelper.UnwrapBuddyListItem(item);
                    if (hoveredBuddy != null)
                    {
                        // Equal names mean the buddy is already in that group, including after an
                        // earlier DragOver, so repeated events over the same group stop here.
                        if (hoveredBuddy.GroupName != buddy.GroupName)
                        {
                            if (BuddyListItemDragHelper._currentGroupTarget != null)
                            {
                                BuddyListItemDragHelper._currentGroupTarget.AddChildPending = false;
                            }
                            // The hovered entry's Parent is marked AddChildPending to show where
                            // the buddy will land.
                            var cvg = item.Parent;
                            System.Console.WriteLine("Move {0} from group {1} to group {2}", buddy.DisplayText, buddy.GroupName, hoveredBuddy.GroupName);
                            cvg.AddChildPending = true;
                            BuddyListItemDragHelper._currentGroupTarget = cvg;
                            // The first group is saved only while PrevGroupName is empty, so hops
                            // across several groups still remember where the drag began.
                            if (buddy.PrevGroupName == String.Empty)
                            {
                                buddy.PrevGroupName = buddy.GroupName;
                            }
                            // DeferRefresh holds the view's refresh until the using block ends, so
                            // the list regroups once after GroupName changes.
                            using (MainWindow.CurrentMainWindow.BuddyListCvs.DeferRefresh())
                            {
                                buddy.GroupName = hoveredBuddy.GroupName;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Puts back the group the buddy had before DragOver and asks AttemptBuddyMove to make the
        /// move, which sets the new GroupName only if the server moved the contact. Emptying
        /// PrevGroupName means a later exit from the window has nothing to restore, and clearing
        /// IsGroupPending ends the pending state.
        /// </summary>
        static void ListBoxItem_Drop(object sender, DragEventArgs e)
        {
            System.Console.WriteLine("ListBoxItem_Drop");

            var obj = e.Data.GetData(typeof(BuddyDataObject)) as BuddyDataObject;
            if (obj != null)
            {
                var buddy = SessionManager.Current.CurrentUser.Buddies.FindByUUID(obj.UniqueUserId);
                if (buddy != null)
                {
                    // The move shown while dragging is made on the server; GroupName goes back
                    // first and AttemptBuddyMove sets the new one only if the server moved it.
                    if (buddy.PrevGroupName != String.Empty && buddy.PrevGroupName != buddy.GroupName)
                    {
                        string newGroup = buddy.GroupName;
                        buddy.GroupName = buddy.PrevGroupName;
                        SessionManager.Current.AttemptBuddyMove(buddy, SessionManager.Current.getBuddyGroupObject(buddy.GroupName), SessionManager.Current.getBuddyGroupObject(newGroup));
                    }
                    buddy.IsGroupPending = false;
                    buddy.PrevGroupName = String.Empty;
                    BuddyListItemDragHelper.CurrentDraggedBuddy = null;
                    ClearGroupTarget();
                    System.Console.WriteLine("ListBoxItem_Drop dropped {0}", buddy.DisplayText);
                }
            }
        }

        #endregion

        /// <summary>
        /// Takes the pending mark off the group flagged by the last DragOver.
        /// </summary>
        static void ClearGroupTarget()
        {
            if (_currentGroupTarget != null)
                _currentGroupTarget.AddChildPending = false;
            _currentGroupTarget = null;
        }

        /// <summary>
        /// Buddy currently being dragged; it is set on each DragOver that finds the buddy and set
        /// to null on Drop or when the drag leaves the window.
        /// </summary>
        protected static DiabloUser CurrentDraggedBuddy
        {
            get { return BuddyListItemDragHelper._CurrentDraggedBuddy; }
            set
            {
                if(BuddyListItemDragHelper._CurrentDraggedBuddy != value)
                {
                    BuddyListItemDragHelper._CurrentDraggedBuddy = value;
                }
            }
        }

        
        /// <summary>
        /// Accepts either a DiabloUser or a FlatCollectionViewItem wrapping one, and returns null
        /// for anything else, including null input.
        /// </summary>
        static DiabloUser UnwrapBuddyListItem(object obj)
        {
            if (obj is DiabloUser)
                return obj as DiabloUser;

            if( obj is FlatCollectionViewItem)
            {
                return ((FlatCollectionViewItem)obj).Data as DiabloUser;
            }

            return null;
        }
        
        #endregion //Drag and Drop

        #region PreviousGroupName attached property
        
        /// <summary>
        /// Attached string property with a null default; its change callback only writes the new
        /// value to the console. The drag handlers keep the previous group in
        /// DiabloUser.PrevGroupName, not here.
        /// </summary>
        public static readonly DependencyProperty PreviousGroupNameProperty =
            DependencyProperty.RegisterAttached("PreviousGroupName", typeof(string), typeof(BuddyListItemDragHelper),
                                                    new UIPropertyMetadata(null, delegate(DependencyObject obj, DependencyPropertyChangedEventArgs args)
                                                    {
                                                        System.Console.WriteLine("previous name set {0}", args.NewValue);
                                                    }));

        public static string GetPreviousGroupName(DependencyObject obj)
        {
            return (string)obj.GetValue(PreviousGroupNameProperty);
        }

        public static void SetPreviousGroupName(DependencyObject obj, string value)
        {
            obj.SetValue(PreviousGroupNameProperty, value);
        }

        #endregion //PreviousGroupName (string)
    }
}

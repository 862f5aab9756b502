/*
 * Attaches a pop-up menu to any element and opens it at the cursor when the right mouse button is
 * released. Setting the ContextMenuView attached property hooks the element's events, aims the
 * pop-up at it and counts the attachment in a static registry; Unloaded unhooks them and lowers
 * the count, and the element's next Loaded wires it again. On right-click, the walk from the
 * clicked visual up to the element gives up if something nearer claims the click. When the menu
 * content loads, each command item is targeted at the placement target and enabled from
 * CanExecute, and any item click closes the pop-up.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Collections.Generic;
using System.Windows.Controls.Primitives;
using Yahoo.Messenger.SelreVio;
using Yahoo.SharedWPF;

namespace Yahoo.Messenger.Skins
{
    /// <summary>
    /// Interaction logic for MenuView.xaml
    /// </summary>
    public partial class MenuView
    {
        #region Fields and Properties

        #region Freeze Context Menus
        /// <summary>
        /// Attached flag: when true on an element between the clicked visual and the owning
        /// element, the menu does not open for that click. The default is false.
        /// </summary>
        public static readonly DependencyProperty BlockContextMenuViewProperty = DependencyProperty.RegisterAttached("BlockContextMenuView", typeof(bool), typeof(MenuView), new FrameworkPropertyMetadata(false));
        /// <summary>Sets the BlockContextMenuView flag</summary>
        public static void SetBlockContextMenuView(DependencyObject dependencyObject, bool value)
        {
            dependencyObject.SetValue(BlockContextMenuViewProperty, value);
        }
        /// <summary>Gets the BlockContextMenuView flag</summary>
        public static bool GetBlockContextMenuView(DependencyObject dependencyObject)
        {
            return (bool)dependencyObject.GetValue(BlockContextMenuViewProperty);
        }
        #endregion

        // The menuTemplate property holds the menu template; see TheMenu.
        protected DataTemplate _menuTemplate;

        // The Menu holds the actual menu which will be shown
        // When it is set, the Menu's DataContext and Style are applied.
        protected Menu _menu = null;

        #region ContextMenuView dependency property
        /// <summary>
        /// Binds a MenuView to an element; the change callback does all the wiring, so setting this
        /// in XAML is enough to enable the menu.
        /// </summary>
        public static readonly DependencyProperty ContextMenuViewProperty = DependencyProperty.RegisterAttached("ContextMenuView", typeof(MenuView), typeof(MenuView), new FrameworkPropertyMetadata(new PropertyChangedCallback(ContextMenuViewPropertyChanged)));
        /// <summary>Sets the element's MenuView</summary>
        public static void SetContextMenuView(DependencyObject dependencyObject, MenuView mv)
        {
            dependencyObject.SetValue(ContextMenuViewProperty, mv);
        }
        /// <summary>Gets the element's MenuView</summary>
        public static MenuView GetContextMenuView(DependencyObject dependencyObject)
        {
            return dependencyObject.GetValue(ContextMenuViewProperty) as MenuView;
        }
        #endregion

        /// <summary>
        /// Static, lazily created registry shared by every MenuView, mapping each attached view to
        /// the number of elements that still use it; CloseAllContextMenus walks its keys.
        /// </summary>
        private static Dictionary<MenuView, int> _Menus;
        private static Dictionary<MenuView, int> Menus
        {
            get
            {
                if (_Menus == null) _Menus = new Dictionary<MenuView, int>();
                return _Menus;
            }
        }

        #region TheMenuTemplate property
        /// <summary>Set by the datatemplate</summary>
        public DataTemplate TheMenuTemplate
        {
            get { return _menuTemplate; }
            set
            {
                _menuTemplate = value;
                RaisePropertyChanged("TheMenuTemplate");
            }
        }
        #endregion

        /// <summary>The visual template of the Popup's contents. Define a new template for a predefined menu.</summary>
        public Menu TheMenu
        {
            get { return _menu; }
            set
            {
                _menu = value;
                // VerticalMenuStyle is resolved through this pop-up's resource lookup at assignment;
                // if it is not found, TryFindResource yields null and the menu keeps the default
                // style. DataContext is copied at this moment.
                _menu.Style = TryFindResource("VerticalMenuStyle") as Style;
                _menu.DataContext = DataContext;
                RaisePropertyChanged("TheMenu");
            }
        }
        #endregion

        public MenuView()
        {
            InitializeComponent();
        }

        protected override void OnOpened(EventArgs e)
        {
            base.OnOpened(e);
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
        }

        #region Context Menu Bindings
        /// <summary>
        /// Wires an element to its MenuView. The three handlers keep the menu's data in step with
        /// the element, open the menu, and release it on unload; the menu is then counted and aimed
        /// at the element.
        /// </summary>
        private static void ContextMenuViewPropertyChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
        {
            // See if the dependency object is a FrameworkElement; if so, we can process it
            FrameworkElement element = dependencyObject as FrameworkElement;

            // Ignore anything else; otherwise, register the context menu event handlers.
            if (element == null) return;
            element.Unloaded += new RoutedEventHandler(element_Unloaded);
            element.MouseUp += new MouseButtonEventHandler(ui_MouseUp);
            element.DataContextChanged += new DependencyPropertyChangedEventHandler(element_DataContextChanged);

            MenuView mv = e.NewValue as MenuView;
            if (mv != null)
            {
                // One MenuView can serve many elements, so attachments are counted: a view set on
                // three rows holds 3 and stays registered until all three unload.
                if (Menus.ContainsKey(mv))
                {
                    Menus[mv]++;
                }
                else
                    Menus[mv] = 1;

                // Relative placement makes the offsets set on right-click count from the element's
                // top-left corner; the DataContext copied here is later refreshed by
                // element_DataContextChanged and ui_MouseUp.
                mv.PlacementTarget = element;
                mv.Placement = PlacementMode.Relative;
                mv.AutoClose = AutoCloseMode.Default;
                mv.DataContext = element.DataContext;
            }
        }

        /// <summary>
        /// Depth-first walk of the visual tree. Each MenuItem with a command is targeted at the
        /// element the pop-up is placed on, so its routed command starts there, and its IsEnabled
        /// comes from a single CanExecute check.
        /// </summary>
        private void RecursivelySetCommandTargetsAndIsEnabled(DependencyObject checkObject)
        {
            if (checkObject == null) return;

            if (checkObject is MenuItem)
            {
                var mi = checkObject as MenuItem;
                if (mi.Command != null)
                {
                    mi.CommandTarget = PlacementTarget;
                    RoutedCommand rc = mi.Command as RoutedCommand;
                    mi.IsEnabled = rc != null ? rc.CanExecute(mi.CommandParameter, mi.CommandTarget) : mi.Command.CanExecute(mi.CommandParameter);
                }
            }
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(checkObject); ++i)
                RecursivelySetCommandTargetsAndIsEnabled(VisualTreeHelper.GetChild(checkObject, i));
        }

        /// <summary>
        /// Only views still in the registry are closed; a view whose elements have all unloaded was
        /// removed and is skipped.
        /// </summary>
        public static void CloseAllContextMenus()
        {
            foreach (MenuView mv in Menus.Keys)
                mv.IsOpen = false;
        }
        #endregion

        #region element event handlers
        /// <summary>
        /// Keeps the menu's DataContext following the element's, so bindings in the menu see the
        /// current item; e.NewValue may be null.
        /// </summary>
        private static void element_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            FrameworkElement element = sender as FrameworkElement;
            if (element == null) return;
            MenuView mv = GetContextMenuView(element);
            if (mv != null)
                mv.DataContext = e.NewValue;
        }

        /// <summary>Clean up the element's resources</summary>
        private static void element_Unloaded(object sender, RoutedEventArgs e)
        {
            FrameworkElement element = sender as FrameworkElement;
            if (element != null)
            {
                // Delegates to the same static method compare equal, so these new instances remove
                // the ones added in the change callback.
                element.Unloaded -= new RoutedEventHandler(element_Unloaded);
                element.DataContextChanged -= new DependencyPropertyChangedEventHandler(element_DataContextChanged);
                element.MouseUp -= new MouseButtonEventHandler(ui_MouseUp);

                MenuView mv = GetContextMenuView(element);
                if (mv != null && Menus.ContainsKey(mv))
                {
                    // The count drops by one per unload: 2 becomes 1 and the view stays
                    // registered, while 1 becomes 0 and the view is removed.
                    Menus[mv]--;
                    if (Menus[mv] <= 0)
                        Menus.Remove(mv);
                }
                element.Loaded += new RoutedEventHandler(element_Loaded);
            }
        }

        /// <summary>An element loaded again after an unload is wired and counted again.</summary>
        private static void element_Loaded(object sender, RoutedEventArgs e)
        {
            FrameworkElement element = (FrameworkElement)sender;
            element.Loaded -= new RoutedEventHandler(element_Loaded);
            ContextMenuViewPropertyChanged(element, new DependencyPropertyChangedEventArgs(ContextMenuViewProperty, null, GetContextMenuView(element)));
        }
        #endregion
        private static void ui_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Right)
            {
                // If we have anything other than the Object sourcing
                // the routed event in the hierarchy between there and the
                // object that is looking for the Popup, we ignore it.
                for (DependencyObject target = e.OriginalSource as DependencyObject;
                    target != null; target = VisualTreeHelper.GetParent(target))
                {
                    // Once we hit the object that is looking for the Popup,
                    // we can stop checking.
                    if (target == sender) break;

                    // If the object looking for the Popup is above any other
                    // object with a Popup, then we never hit sender,
                    // and we can stop checking (otherwise you would get two 
                    // menus popping up for the same right-click.
                    if (GetContextMenuView(target) != null)
                    {
                        return;
                    }

                    // If we run into a ContextMenu between the Target and Sender,
                    // then we ignore this Popup (because the ContextMenu should win).
                    if (target.GetValue(FrameworkElement.ContextMenuProperty) != null)
                    {
                        return;
                    }

                    // These checks run on each element from the click source up to the sender but
                    // never on the sender itself, because the loop breaks on reaching it first.
                    if (GetBlockContextMenuView(target))
                        return;

                    // VisualTreeHelper.GetParent accepts only visuals, so a non-visual source such
                    // as a Run ends the walk and no menu opens.
                    if (!(target is Visual))
                        return;
                }
                // Here we can get the object looking for the Popup and do some
                // processing on it if we so desire.
                var source = sender as DependencyObject;
                //Keep the CommandSource so CanExecute works for commands in the template
                var fe = sender as FrameworkElement;

                // Get the MenuView attached to the sender
                MenuView mv = GetContextMenuView(source);

                // If it is not null, we should set its context and show it at the mouse position.
                if (mv != null)
                {
                    // The handler is only attached to FrameworkElements, so fe is not null. The
                    // data and target are reset on every opening because one view may serve many
                    // elements.
                    mv.DataContext = fe.DataContext;
                    mv.PlacementTarget = fe;
                    // The cursor position inside the element becomes the offset; a click at (40,
                    // 12) inside a row opens the menu 40 right of and 12 below the row's top-left.
                    var point = e.GetPosition(fe);
                    mv.VerticalOffset = point.Y;
                    mv.HorizontalOffset = point.X;
                    mv.IsOpen = true;
                }
            }
        }

        /// <summary>
        /// handledEventsToo is true, so an item click closes the pop-up even after a command or
        /// handler marked it handled; the walk needs the loaded visual tree to reach the items.
        /// </summary>
        private void MenuTemplateHolderLoaded(object sender, EventArgs e)
        {
            var container = sender as ContentPresenter;
            if (container != null)
            {
                container.AddHandler(MenuItem.ClickEvent, new RoutedEventHandler(SomethingClicked), true);
                RecursivelySetCommandTargetsAndIsEnabled(container);
            }
        }

        /// <summary>
        /// Closes on any MenuItem click that bubbles from the content, whichever item it is.
        /// </summary>
        private void SomethingClicked(object sender, RoutedEventArgs e)
        {
            IsOpen = false;
        }
    }
}

using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Threading;

using Yahoo.Shared;

using IWin32Window = System.Windows.Forms.IWin32Window;

namespace Yahoo.Messenger.SelreVio
{
    /// <summary>
    /// Base class for all custom windows which with the message style
    /// </summary>
    [ContentProperty("Content")]
    public class OverlappedWindow : FrameworkElement,
        INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected void RaisePropertyChanged(string propName)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propName));
            }
        }

        /// <summary>
        /// Create a simple window.
        /// </summary>
        public OverlappedWindow()
        {
            Loaded += OnLoaded;
            Unloaded += OnUnLoaded;

            DataContextChanged += OnDataContextChanged;

            this.Focusable = false;
        }
        /// <summary>
        /// Reset the position of the message window
        /// </summary>
        public void Reset()
        {
            if (Owner == null)
            {
                Owner = Window.GetWindow(this);
                InitializeContainedWindow();
            }
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            if (Owner == null)
            {
                Owner = Window.GetWindow(this);
                // not yet in a window (e.g. in a user control's own XAML): Reset sets it up later
                if (Owner != null)
                    Owner.ContentRendered += Owner_ContentRendered;
            }
        }

        void Owner_ContentRendered(object sender, EventArgs e)
        {
            InitializeContainedWindow();
            (sender as Window).ContentRendered -= Owner_ContentRendered;
        }

        /// <summary>
        /// Initialize custome window as well as default window
        /// </summary>
        private void InitializeContainedWindow()
        {
            ContainedWindow = new YmWin32Window();

            if (ContainedWindow != null)
            {
                ContainedWindow.ContentHost.Focusable = false;
                if (Owner != null)
                {
                    INameScope ns = NameScope.GetNameScope(Owner);
                    NameScope.SetNameScope(ContainedWindow, ns);
                    NameScope.SetNameScope(ContainedWindow.ContentHost, ns);
                }

                _ownerLastTop = ContainedWindow.Top;
                _ownerLastLeft = ContainedWindow.Left;

                ResetContainedWindowOwner(null, Owner);
                ResetContainedWindowPosition(true, true);

                if (Owner != null && Owner.Visibility == Visibility.Visible)
                {
                    ShowContainedWindow(IsOpen);
                }
            }
        }

        #region Dependency Properties
        #region Placement Dependency Property
        /// <summary>
        /// Identifies the Placement Dependency Property
        /// </summary>
        public static readonly DependencyProperty PlacementProperty = Popup.PlacementProperty.AddOwner(typeof(OverlappedWindow));

        /// <summary>
        /// Gets or sets how the contained window will be placed with respect to the owner window
        /// </summary>
        public PlacementMode Placement
        {
            get
            {
                return (PlacementMode)GetValue(PlacementProperty);
            }
            set
            {
                SetValue(PlacementProperty, value);
            }
        }
        #endregion
        #region PlacementTarget Dependency Property
        /// <summary>
        /// Identifies the PlacementTarget Dependency Property
        /// </summary>
        public static readonly DependencyProperty PlacementTargetProperty = Popup.PlacementTargetProperty.AddOwner(typeof(OverlappedWindow));

        /// <summary>
        /// Gets or sets the UIElement relative to which the contained window will be placed.
        /// </summary>
        public UIElement PlacementTarget
        {
            get
            {
                return (UIElement)GetValue(PlacementTargetProperty);
            }
            set
            {
                SetValue(PlacementTargetProperty, value);
            }
        }
        #endregion
        #region PlacementRectangle Dependency Property
        /// <summary>
        /// Identifies the PlacementRectangle Dependency Property
        /// </summary>
        public static readonly DependencyProperty PlacementRectangleProperty = Popup.PlacementRectangleProperty.AddOwner(typeof(OverlappedWindow));

        /// <summary>
        /// The PlacementRectangle alters the default coordinate base to which OverlappedWindow.Placement
        /// is relative for determining where the contained window should be drawn.
        /// </summary>
        public Rect PlacementRectangle
        {
            get
            {
                return (Rect)GetValue(PlacementRectangleProperty);
            }
            set
            {
                SetValue(PlacementRectangleProperty, value);
            }
        }
        #endregion
        #region HorizontalOffset Dependency Property
        /// <summary>
        /// Identifies the HorizontalOffset Dependency Property
        /// </summary>
        public static DependencyProperty HorizontalOffsetProperty = DependencyProperty.Register("HorizontalOffset",
            typeof(double), typeof(OverlappedWindow),
            new UIPropertyMetadata(0.0,
                new PropertyChangedCallback(
                    delegate(DependencyObject obj, DependencyPropertyChangedEventArgs e)
                    {
                        OverlappedWindow win = obj as OverlappedWindow;
                        win.HorizontalOffset = (double)e.NewValue;
                        win.ResetContainedWindowPosition(true, false);
                    }
                )));

        /// <summary>
        /// Gets or sets the distance along the horizontal axis between the contained window managed by
        /// this OverlappedWindow and the owner window.
        /// </summary>
        public double HorizontalOffset
        {
            get
            {
                return (double)GetValue(HorizontalOffsetProperty);
            }
            set
            {
                SetValue(HorizontalOffsetProperty, value);
            }
        }
        #endregion
        #region VerticalOffset Dependency Property
        /// <summary>
        /// Identifies the VerticalOffset Dependency Property
        /// </summary>
        public static readonly DependencyProperty VerticalOffsetProperty = DependencyProperty.Register("VerticalOffset",
            typeof(double), typeof(OverlappedWindow),
            new UIPropertyMetadata(0.0,
                new PropertyChangedCallback(
                    delegate(DependencyObject obj, DependencyPropertyChangedEventArgs e)
                    {
                        OverlappedWindow win = (obj as OverlappedWindow);
                        win.VerticalOffset = (double)e.NewValue;
                        win.ResetContainedWindowPosition(false, true);
                    }
                )));

        /// <summary>
        /// Gets or sets the distance along the vertical axis between the contained window managed by this
        /// OverlappedWindow and the owner window.
        /// </summary>
        public double VerticalOffset
        {
            get
            {
                return (double)GetValue(VerticalOffsetProperty);
            }
            set
            {
                SetValue(VerticalOffsetProperty, value);
            }
        }
        #endregion
        #region IsOpen Dependency Property
        /// <summary>
        /// Identifies the IsOpen Dependency Property
        /// </summary>
        public static readonly DependencyProperty IsOpenProperty = Popup.IsOpenProperty.AddOwner(typeof(OverlappedWindow),
                new FrameworkPropertyMetadata(
                    false,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    new PropertyChangedCallback(
                        delegate(DependencyObject d, DependencyPropertyChangedEventArgs e)
                        {
                            OverlappedWindow pc = d as OverlappedWindow;
                            pc.HandleIsOpenChanged();
                        }
                    )
                ));

        /// <summary>
        /// Gets or sets a value indicating whether the contained window is currently open to display the overlapped window.
        /// </summary>
        public virtual bool IsOpen
        {
            get
            {
                return (bool)GetValue(IsOpenProperty);
            }
            set
            {
                SetValue(IsOpenProperty, value);
            }
        }
        #endregion
        #region Content Dependency Property
        /// <summary>
        /// Identifies the Content Dependency Property
        /// </summary>
        public static readonly DependencyProperty ContentProperty = DependencyProperty.Register("Content",
            typeof(object), typeof(OverlappedWindow),
            new UIPropertyMetadata(null,
                new PropertyChangedCallback(
                    delegate(DependencyObject obj, DependencyPropertyChangedEventArgs args)
                    {
                        OverlappedWindow ow = (OverlappedWindow)obj;
                        if (ow.ContainedWindow != null)
                        {
                            ow.ContainedWindow.Content = args.NewValue;
                            if (ow.ContainedWindow.ContentHost != null)
                            {
                                ow.ContainedWindow.ContentHost.DataContext = ow.DataContext;
                            }
                        }
                    }
                    ))
            );

        /// <summary>
        /// Gets or sets an object to display in the popup contained window.
        /// </summary>
        /// <remarks>
        /// I add content dependency property, this would give a wraning in Visual Studio Designer
        /// when the content of the contained window is different with the one owner window.
        /// So pay attention to the position of contained window.
        /// </remarks>
        public object Content
        {
            get
            {
                return GetValue(ContentProperty);
            }
            set
            {
                SetValue(ContentProperty, value);
            }
        }
        #endregion

        private YmWin32Window _containedWindow;
        /// <summary>
        /// Hold the contained window object.
        /// </summary>
        public YmWin32Window ContainedWindow
        {
            get
            {
                return _containedWindow;
            }
            protected set
            {
                if (_containedWindow != value)
                {
                    if (_containedWindow != null)
                    {
                        _containedWindow.ContentHost.Loaded -= ContainedWindow_Loaded;
                        _containedWindow.ContentHost.MouseLeftButtonDown -= ContainedWindow_MouseLeftButtonDown;

                        _containedWindow.Closing -= ContainedWindow_Closing;

                        _containedWindow.Close();
                        _containedWindow.Owner = null;
                    }

                    _containedWindow = value;

                    if (_containedWindow != null)
                    {
                        _containedWindow.Closing += ContainedWindow_Closing;

                        _containedWindow.Owner = null;
                        _containedWindow.Content = Content;

                        if (_containedWindow.ContentHost != null)
                        {
                            _containedWindow.ContentHost.DataContext = DataContext;
                            _containedWindow.ContentHost.Loaded += ContainedWindow_Loaded;
                            _containedWindow.ContentHost.MouseLeftButtonDown += ContainedWindow_MouseLeftButtonDown;
                            INameScope ns = NameScope.GetNameScope(this);
                            NameScope.SetNameScope(_containedWindow.ContentHost, ns);
                            _containedWindow.ContentHost.ContentTemplate = ContentTemplate;
                            _containedWindow.ContentHost.Opacity = this.Opacity;
                        }
                    }
                }
            }
        }

        double _ownerLastTop = 0.0;
        double _ownerLastLeft = 0.0;

        /// <summary>
        /// Sets or removes the opacity change of the specified window
        /// </summary>
        /// <param name="win">The specified window</param>
        /// <param name="bSet">The flag to distinguish adding or removing the event handler</param>
        private void SetOpacityChangedHandler(Window win, bool bSet)
        {
            DependencyPropertyDescriptor propDesc = DependencyPropertyDescriptor.FromProperty(UIElement.OpacityProperty, typeof(Window));
            if (propDesc != null)
            {
                if (bSet)
                {
                    propDesc.AddValueChanged(win, Owner_OpacityChanged);
                }
                else
                {
                    propDesc.RemoveValueChanged(win, Owner_OpacityChanged);
                }
            }
        }

        /// <summary>
        /// Opacity changed event handler
        /// </summary>
        private void Owner_OpacityChanged(object sender, EventArgs e)
        {
            if (ContainedWindow != null && Owner != null)
            {
                ContainedWindow.ContentHost.Opacity = Owner.Opacity;
            }
        }

        /// <summary>
        /// respond to the DataContextChanged event on the OverlappedWindow
        /// </summary>
        /// <param name="sender">event source</param>
        /// <param name="e">event arguments</param>
        void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            FrameworkElement content = this.Content as FrameworkElement;
            if (null != content)
            {
                content.DataContext = e.NewValue;
            }

            if (ContainedWindow != null)
            {
                ContainedWindow.ContentHost.DataContext = (sender as OverlappedWindow).DataContext;
            }
        }

        /// <summary>
        /// respond to the Loaded event on the OverlappedWindow
        /// </summary>
        /// <param name="sender">event source</param>
        /// <param name="e">event arguments</param>
        void OnLoaded(object sender, EventArgs e)
        {
            if (ContainedWindow != null)
            {
                ContainedWindow.ContentHost.DataContext = this.DataContext;
            }
        }

        /// <summary>
        /// respond to the UnLoaded event on the OverlappedWindow
        /// </summary>
        /// <param name="sender">event source</param>
        /// <param name="e">event arguments</param>
        void OnUnLoaded(object sender, EventArgs e)
        {
            if (ContainedWindow != null)
            {
                _ownerLastTop = ContainedWindow.Top;
                _ownerLastLeft = ContainedWindow.Left;
            }
            ShowContainedWindow(false);
            ContainedWindow = null;
            Owner = null;
        }

        /// <summary>
        /// respond to the LocationChanged event on the Owner window
        /// </summary>
        /// <param name="sender">event source</param>
        /// <param name="e">event arguments</param>
        private void OnOwnerLocationChanged(object sender, EventArgs e)
        {
            ResetContainedWindowPosition(true, true);
        }

        /// <summary>
        /// respond to the SizeChanged event on the Owner window
        /// </summary>
        /// <param name="sender">event source</param>
        /// <param name="e">event arguments</param>
        private void OnOwnerSizeChanged(object sender, SizeChangedEventArgs e)
        {
            ResetContainedWindowPosition(e.WidthChanged, e.HeightChanged);
        }

        /// <summary>
        /// respond to the Rendered event on the Owner window
        /// </summary>
        /// <param name="sender">event source</param>
        /// <param name="e">event arguments</param>
        private void OnOwnerContentRendered(object sender, EventArgs e)
        {
            ResetContainedWindowPosition(true, true);
        }

        /// <summary>
        /// respond to the Loaded event on the contained window
        /// </summary>
        /// <param name="sender">event source</param>
        /// <param name="e">event arguments</param>
        void ContainedWindow_Loaded(object sender, EventArgs e)
        {
            ResetContainedWindowPosition(true, true);

            DoOpenProcedure();
        }

        /// <summary>
        /// respond to the IsVisibleChanged event on the Owner window
        /// </summary>
        /// <param name="sender">event source</param>
        /// <param name="e">event arguments</param>
        private void OnOwnerVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Window owner = sender as Window;
            if (ContainedWindow != null)
            {
                ContainedWindow.ContentHost.Visibility = owner.Visibility;
            }
        }

        /// <summary>
        /// respond to the StateChanged event on the Owner window
        /// </summary>
        /// <param name="sender">event source</param>
        /// <param name="e">event arguments</param>
        private void OnOwnerStateChanged(object sender, EventArgs e)
        {
            if (ContainedWindow == null)
            {
                return;
            }

            Window owner = sender as Window;
            if (owner.WindowState == WindowState.Maximized)
            {
                _ownerLastTop = ContainedWindow.Top;
                _ownerLastLeft = ContainedWindow.Left;
                ShowContainedWindow(false);
            }
            else if (owner.WindowState == WindowState.Minimized)
            {
                _ownerLastTop = ContainedWindow.Top;
                _ownerLastLeft = ContainedWindow.Left;
                ShowContainedWindow(false);
            }
            else
            {
                if (owner.WindowState == WindowState.Normal && owner.Visibility == Visibility.Visible)
                {
                    ContainedWindow.Top = _ownerLastTop;
                    ContainedWindow.Left = _ownerLastLeft;
                    ShowContainedWindow(IsOpen);
                }
            }
        }
        /// <summary>
        /// Respond to mouse-left-buttondown event of the contained window,
        /// send the DragMove message to the owner window
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void ContainedWindow_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ClickCount == 1 && Owner != null)
            {
                if (EnableOwnerDrag)
                {
                    Owner.DragMove();
                } // if (EnableOwnerDrag)
            } // if (e.ClickCount == 1 && Owner != null)
        }
 
        // Catching the CLosing event on the contained window, because a contained window is not destroyed
        // when it is closed.
        // Catching the CLosing event give derived class to flexibility to hook the closing event, and possibly cancel it.
        void ContainedWindow_Closing(object sender, CancelEventArgs e)
        {
            e.Cancel = true;
            // Wait for the closing event to process before actually closing the owning window.
            // Otherwise you could wind up closing all sorts of stuff (notably, main top-level windows).
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ZeroArgDelegate(CloseOwner));
        }
 
        // Close Owner sychronously, designed for use with BeginInvoke
        void CloseOwner()
        {
            if (Owner != null)
            {
                Owner.Close();
            }
        }
 

        /// <summary>
        /// Hide or show the custome window
        /// </summary>
        /// <param name="bShow">the hide flag</param>
        private void ShowContainedWindow(bool bShow)
        {
            if (ContainedWindow != null)
            {
                if (bShow)
                {
                    UIElement host = ContainedWindow.ContentHost;
                    if (host != null)
                    {
                        host.Focusable = false;
                    }

                    ContainedWindow.Show();
                }
                else
                {
                    ContainedWindow.Hide();
                }
            }
        }

        /// <summary>
        /// Handle IsOpen property changed
        /// </summary>
        protected virtual void HandleIsOpenChanged()
        {
        }

        /// <summary>
        /// Open procedure
        /// </summary>
        private void DoOpenProcedure()
        {
            if (ContainedWindow == null)
            {
                return;
            }

            ResetContainedWindowPosition(true, true);
            ShowContainedWindow(true);
            ContainedWindow.ContentHost.IsHitTestVisible = true;
        }

        /// <summary>
        /// Close procedure
        /// </summary>
        private void DoCloseProcedure()
        {
            if (ContainedWindow == null || !ContainedWindow.ContentHost.IsLoaded)
            {
                return;
            }
            ContainedWindow.ContentHost.IsHitTestVisible = false;

            ShowContainedWindow(false);
        }

        /// <summary>
        /// Reset the position of the contained window
        /// </summary>
        /// <param name="bHorizontal">the flag of horizontal position</param>
        /// <param name="bVertical">the flag of vertical position</param>
        private void ResetContainedWindowPosition(bool bHorizontal, bool bVertical)
        {
            if (!bHorizontal && !bVertical)
            {
                return;
            }

            if (Owner != null && ContainedWindow != null)
            {
                // Determine the location base to compute the contained window location from
                FrameworkElement actualPlacementTarget = ((PlacementTarget != null) ? PlacementTarget : Owner) as FrameworkElement;

                if (actualPlacementTarget != null)
                {
                    Point newPosition = actualPlacementTarget.PointToScreen(new Point(0, 0));

                    if (bHorizontal)
                    {
                        switch (Placement)
                        {
                            case PlacementMode.Absolute:
                            case PlacementMode.AbsolutePoint:
                                newPosition.X = 0; // so we don't add the X value of placmentTarget.PointToScreen
                                break;
                            case PlacementMode.Center:
                                if (ContainedWindow.ContentHost.IsLoaded)
                                {
                                    newPosition.X += (actualPlacementTarget.ActualWidth -
                                        ContainedWindow.ContentHost.ActualWidth) / 2.0;
                                }
                                break;
                            case PlacementMode.Left:
                                if (ContainedWindow.ContentHost.IsLoaded)
                                {
                                    newPosition.X -= ContainedWindow.ContentHost.ActualWidth;
                                }
                                break;
                            case PlacementMode.Right:
                                newPosition.X += actualPlacementTarget.ActualWidth;
                                break;
                            case PlacementMode.Mouse:
                            case PlacementMode.MousePoint:
                                return;
                            case PlacementMode.Relative:
                            case PlacementMode.Bottom:
                            case PlacementMode.RelativePoint:
                            case PlacementMode.Top:
                                break;
                            default:
                                return;
                        }

                        ContainedWindow.Left = newPosition.X + HorizontalOffset;
                        _ownerLastLeft = ContainedWindow.Left;
                    }

                    if (bVertical)
                    {
                        switch (Placement)
                        {
                            case PlacementMode.Absolute:
                            case PlacementMode.AbsolutePoint:
                                newPosition.Y = 0; // so we don't add the Y value of placmentTarget.PointToScreen
                                break;
                            case PlacementMode.Center:
                                if (ContainedWindow.ContentHost.IsLoaded)
                                {
                                    newPosition.Y += (actualPlacementTarget.ActualHeight -
                                        ContainedWindow.ContentHost.ActualHeight) / 2.0;
                                }
                                break;
                            case PlacementMode.Top:
                                if (ContainedWindow.ContentHost.IsLoaded)
                                {
                                    newPosition.Y -= ContainedWindow.ContentHost.ActualHeight;
                                }
                                break;
                            case PlacementMode.Bottom:
                                newPosition.Y += actualPlacementTarget.ActualHeight;
                                break;
                            case PlacementMode.Mouse:
                            case PlacementMode.MousePoint:
                                return;
                            case PlacementMode.Relative:
                            case PlacementMode.Right:
                            case PlacementMode.RelativePoint:
                            case PlacementMode.Left:
                                break;
                            default:
                                return;
                        }

                        ContainedWindow.Top = newPosition.Y + VerticalOffset;
                        _ownerLastTop = ContainedWindow.Top;
                    }
                }
            }
        }

        /// <summary>
        /// Reset the owner of the contained window
        /// </summary>
        /// <param name="prevOwner">the prev owner</param>
        /// <param name="newOwner">the new owner</param>
        private void ResetContainedWindowOwner(Window prevOwner, Window newOwner)
        {
            if (prevOwner != null)
            {
                SetOpacityChangedHandler(prevOwner, false);
                prevOwner.Loaded -= OnOwnerLoaded;
                prevOwner.LocationChanged -= OnOwnerLocationChanged;
                prevOwner.SizeChanged -= OnOwnerSizeChanged;
                prevOwner.IsVisibleChanged -= OnOwnerVisibilityChanged;
                prevOwner.StateChanged -= OnOwnerStateChanged;
                prevOwner.ContentRendered -= OnOwnerContentRendered;



                if (ContainedWindow != null && ContainedWindow.Content is FrameworkElement)
                {
                    (ContainedWindow.Content as FrameworkElement).UnregisterName(prevOwner.Name);
                }
            }

            if (ContainedWindow != null)
            {
                ShowContainedWindow(false);

                if (newOwner != null)
                {
                    SetOpacityChangedHandler(newOwner, true);
                    newOwner.Loaded += OnOwnerLoaded;
                    newOwner.LocationChanged += OnOwnerLocationChanged;
                    newOwner.SizeChanged += OnOwnerSizeChanged;
                    newOwner.ContentRendered += OnOwnerContentRendered;
                    OnOwnerLocationChanged(newOwner, EventArgs.Empty);
                    newOwner.IsVisibleChanged += OnOwnerVisibilityChanged;
                    newOwner.StateChanged += OnOwnerStateChanged;




                    if (ContainedWindow.Content is FrameworkElement)
                    {
                        INameScope ns = NameScope.GetNameScope(newOwner);
                        NameScope.SetNameScope(ContainedWindow.Content as FrameworkElement, ns);
                        (ContainedWindow.Content as FrameworkElement).RegisterName(newOwner.Name, newOwner);
                    }

                    if (newOwner.IsLoaded)
                    {
                        ContainedWindow.Owner = null;
                        ContainedWindow.Owner = newOwner;
                    }
                }
            }
        }


        private void OnOwnerLoaded(object sender, RoutedEventArgs e)
        {
        }

        #region Owner Dependency Property
        /// <summary>
        /// Identifies the Owner Dependency Property
        /// </summary>
        public static DependencyProperty OwnerProperty = DependencyProperty.Register("Owner",
            typeof(Window), typeof(OverlappedWindow),
            new UIPropertyMetadata(null,
                new PropertyChangedCallback(
                    delegate(DependencyObject obj, DependencyPropertyChangedEventArgs e)
                    {
                        OverlappedWindow win = obj as OverlappedWindow;
                        win.ResetContainedWindowOwner((Window)e.OldValue, (Window)e.NewValue);
                    }
                    ))
            );

        /// <summary>
        /// Gets or sets the owner window for this OverlappedWindow.
        /// </summary>
        public Window Owner
        {
            get
            {
                return (Window)GetValue(OwnerProperty);
            }
            set
            {
                SetValue(OwnerProperty, value);
            }
        }
        #endregion
        #region ContentTemplate Dependency Property
        /// <summary>
        /// Identifies the ContentTemplate Dependency Property
        /// </summary>
        public static DependencyProperty ContentTemplateProperty = DependencyProperty.Register("ContentTemplate",
            typeof(DataTemplate), typeof(OverlappedWindow),
            new UIPropertyMetadata(null,
                new PropertyChangedCallback(
                    delegate(DependencyObject obj, DependencyPropertyChangedEventArgs e)
                    {
                        OverlappedWindow win = obj as OverlappedWindow;
                        if (win.ContainedWindow != null)
                        {
                            win.ContainedWindow.ContentHost.ContentTemplate = (DataTemplate)e.NewValue;
                        }
                    }
                    ))
            );

        /// <summary>
        /// Gets or sets a data template used to display the content of the contained window
        /// </summary>
        public DataTemplate ContentTemplate
        {
            get
            {
                return (DataTemplate)GetValue(ContentTemplateProperty);
            }
            set
            {
                SetValue(ContentTemplateProperty, value);
            }
        }
        #endregion
        #region EnableOwnerDrag Dependency Property
        /// <summary>
        /// Identifies the EnableOwnerDrag Dependency Property, 
        /// if it is set, clicking the message window would drag the owner application window
        /// </summary>
        public static DependencyProperty EnableOwnerDragProperty = DependencyProperty.Register("EnableOwnerDrag",
            typeof(bool), typeof(OverlappedWindow),
            new UIPropertyMetadata(true)
        );

        /// <summary>
        /// Gets or sets whether clicking the contained window drags the owner window
        /// </summary>
        public bool EnableOwnerDrag
        {
            get
            {
                return (bool)GetValue(EnableOwnerDragProperty);
            }
            set
            {
                SetValue(EnableOwnerDragProperty, value);
            }
        }
        #endregion
        #endregion
    }
}

using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using Yahoo.Shared;
using System.ComponentModel;
using System.Reflection;
using System.Windows.Media.Animation;
using System.Windows.Input;
using Utilities = Yahoo.SharedWPF.WpfUtils;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
namespace Yahoo.Messenger.SelreVio
{
    public class PopupControl : Popup , INotifyPropertyChanged
    {
        #region FixPopupZOrderProperty
        public static readonly DependencyProperty FixPopupZOrderProperty =
           DependencyProperty.RegisterAttached(
                "FixPopupZOrder",
                typeof(bool),
                typeof(PopupControl),
                new UIPropertyMetadata(false,
                    (obj, args) =>
                    {
                        if (obj is Popup)
                        {
                            if ((bool)args.NewValue)
                            {
                                (obj as Popup).Opened += new EventHandler(FixPopupZOrder_Popup_Opened);
                            }
                            else
                            {
                                (obj as Popup).Opened -= new EventHandler(FixPopupZOrder_Popup_Opened);
                            }
                        }
                    }));

        /// <summary>
        /// Gets a value that determines whether the Popup's Z-Order
        /// will be updated to be in-front of its parent window.
        /// </summary>
        /// <param name="obj">The Popup control to set this value upon.</param>
        /// <returns>The value dictacting whether the Z-Order will be updated or not.</returns>
        public static bool GetFixPopupZOrder(DependencyObject obj)
        {
            return (bool)(obj.GetValue(FixPopupZOrderProperty));
        }

        /// <summary>
        /// Sets a value that determines whether the Popup's Z-Order will be updated to be
        /// in-front of its parent window.
        /// </summary>
        /// <param name="obj">The Popup control to set this value upon.</param>
        /// <param name="value">The value dictacting whether the Z-Order will be updated or not.</param>
        public static void SetFixPopupZOrder(DependencyObject obj, bool value)
        {
            obj.SetValue(FixPopupZOrderProperty, value);
        }

        /// <summary>
        /// Event Handler used to update the Popup Z-Order.
        /// </summary>
        /// <param name="sender">The control that raised this event.</param>
        /// <param name="e">The event arguments.</param>
        static void FixPopupZOrder_Popup_Opened(object sender, EventArgs e)
        {
            // The control which raised this event should be a Popup control because it was registered as an attached property
            // listening for Popup's that raised the Opened Event.
            FixZOrder(sender as Popup);
        }

        /// <summary>
        /// Does the actual work of updating the Popup control.
        /// </summary>
        /// <param name="popup">The Popup whose Z-Order is to be fixed.</param>
        static void FixZOrder(Popup popup)
        {
            if (popup == null || popup.Child == null)
            {
                return;
            }
            HwndSource hwndsource = PresentationSource.FromVisual(popup.Child) as HwndSource;
            if (hwndsource != null)
            {
                Yahoo.Shared.Win32.SetWindowPos(hwndsource.Handle, Yahoo.Shared.Win32.HWND_TOP, 0, 0, 0, 0, Yahoo.Shared.Win32.SWP_NOMOVE | Yahoo.Shared.Win32.SWP_NOSIZE | Yahoo.Shared.Win32.SWP_NOACTIVATE);
            }
        }
        #endregion

        #region SnapShot
        public bool UseSnapshotOnAnimation
        {
            get { return _useSnapshotOnAnimation; }
            set
            {
                if (_useSnapshotOnAnimation != value)
                {
                    _useSnapshotOnAnimation = value;
                    RaisePropertyChanged("UseSnapshotOnAnimation");
                }
            }
        }
        /// <summary>
        /// When the IsOpen Property is set, the IsOpenAux that will be automatically
        /// modified to always reflect what the IsOpen Property is set to. This is to facilitate
        /// animations. IsOpenAux's PropertyChanged event has been hooked into to animate 
        /// openning and closing the PopupControl. When IsOpen is set, the IsOpenAux Property
        /// will be updated to reflect the change and the animationg for closing needs to be
        /// performed at this time. 
        /// </summary>
        public static readonly DependencyProperty IsOpenAuxProperty =
           DependencyProperty.Register("IsOpenAux",typeof(bool),
           typeof(PopupControl), new UIPropertyMetadata(false,(obj,args)=>
               (obj as PopupControl).HandleIsOpenAuxChanged()));

        public bool IsOpenAux
        {
            get
            {
                return (bool)GetValue(IsOpenAuxProperty);
            }
            set
            {
                SetValue(IsOpenAuxProperty, value);
            }
        }

        private static CoerceValueCallback _isOpenCoerceCallback;
        private void HandleIsOpenAuxChanged()
        {
            if (!UseIsOpenAux)
                return;

            //If IsOpenAux has been changed to true they we need to open the control if it isn't already opened.
            //Once it is opened we will need to perform the opening actions which consist of running the opening animations
            //and setting the StaysOpen property to false.
            if (IsOpenAux)
            {
                if (!IsOpen)
                {
                    IsOpen = true;
                }
                DoOpenProcedure();

                //Need to update the postion of the Popup because the animation clock starts time from when it was created as an attribute of the
                //control. Since the popup is not always opened when the control is created and the control modifies the size of the popup when it
                //is opened, the animations will be out of sync with the popup position if this is not done.
                if (_updatePositionMethodInfo == null)
                    _updatePositionMethodInfo = typeof(Popup).GetMethod("UpdatePosition", BindingFlags.NonPublic | BindingFlags.Instance);
                if (_updatePositionMethodInfo != null)
                    _updatePositionMethodInfo.Invoke(this, null);
            }
            //If IsOpenAux has been set to false then we need to perform the close actions which are
            //setting StaysOpen to true and running the animations for closing.
            //Once the animation is done the CloseBoard_Completed handler finishes the process.
            else
            {
                if (AnimateClosedStoryboard != null)
                {
                    this.BeginStoryboard(AnimateClosedStoryboard);
                }
                StaysOpen = true;
            }
        }
        public bool UseIsOpenAux
        {
            get { return _useIsOpenAux; }
            set
            {
                if (_useIsOpenAux != value)
                {
                    _useIsOpenAux = value;
                    RaisePropertyChanged("UseIsOpenAux");
                }
            }
        }

        #endregion
      
        static PopupControl()
        {
            _isOpenCoerceCallback = null;
            _updatePositionMethodInfo = null;

            CloseDelayProperty = DependencyProperty.Register(
            "CloseDelay",
            typeof(TimeSpan),
            typeof(PopupControl),
            new UIPropertyMetadata(TimeSpan.FromMilliseconds(750.0)));

            //Need to ovveride the IsOpen Coerce callback in order to implement animations for the opening and closing
            //of the PopupControl.
            PropertyMetadata metadata = Popup.IsOpenProperty.GetMetadata(typeof(PopupControl));
            if (metadata.CoerceValueCallback != null)
            {
                _isOpenCoerceCallback = metadata.CoerceValueCallback;
                Popup.IsOpenProperty.OverrideMetadata(typeof(PopupControl),
                    new FrameworkPropertyMetadata(false, null, new CoerceValueCallback(IsOpen_CoerceCallback)));
            }
        }

        public PopupControl()
        {
            AllowsTransparency = true;
            SetFixPopupZOrder(this, true);
            FocusManager.SetIsFocusScope(this, true);

            Unloaded += new RoutedEventHandler(PopupControl_Unloaded);
        }

        #region Overrides
        protected override void OnOpened(EventArgs e)
        {
            base.OnOpened(e);

            _specialIsOpenState = SpecialIsOpenState.None;

            CreateSnapshot();

            if (!UseIsOpenAux)
            {
                DoOpenProcedure();
            }

            IsHitTestVisible = true;

            MouseLeave += new MouseEventHandler(OnMouseLeave);
            MouseEnter += new MouseEventHandler(OnMouseEnter);

            _owner = Window.GetWindow(this);
            if (_owner != null)
                _owner.Deactivated += new EventHandler(Owner_Deactivated);
        }

        private void Owner_Deactivated(object sender, EventArgs e)
        {
            if (AutoClose == AutoCloseMode.OnDeactivation)
                IsOpen = false;
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            e.Handled = true;

            //When Dialog mode is set, allow clicks from popping a window to the front.
            if (AutoClose == AutoCloseMode.Dialog)
            {
                Window window = Window.GetWindow(this);
                if (window != null && !window.IsActive)
                {
                    window.Activate();
                }
            }
        }

        protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseDown(e);

            //When Dialog mode is set, allow clicks from popping a window to the front.
            if (AutoClose == AutoCloseMode.Dialog)
            {
                Window window = Window.GetWindow(this);
                if (window != null && !window.IsActive)
                {
                    window.Activate();
                }
            }
        }

        private void CreateSnapshot()
        {
            if (!UseSnapshotOnAnimation)
                return; // no need

            // We need to find the elements that we are going to build the snapshot display control from.
            if (_content == null)
            {
                _content = Utilities.GetVisualChildByName(Child, "PART_Content") as FrameworkElement;
            }
            if (_snapshotDisplay == null)
            {
                _snapshotDisplay = Utilities.GetVisualChildByName(Child, "PART_Snapshot") as Shape;
            }

            // If we have all our display elements and we do not already have a cached snapshot,
            // then we need to create a snapshot of the desired element.
            if (_content != null && _snapshotDisplay != null && _snapshot == null)
            {
                // We will need to render the member using RenderTargetBitmap.
                // This requires that we know the final width and height of the bitmap to be made.
                // We will be doing this at 96 dpi which corresponds to a Scale of 1.
                int width = (int)Math.Ceiling(_content.ActualWidth);
                int height = (int)Math.Ceiling(_content.ActualHeight);
                _snapshot = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);

                // Rendering for the bitmap must be done using DrawingContext.
                // We will use DrawingVisual and then draw a VisualBrush over the element we need to create.
                DrawingVisual drawingVisual = new DrawingVisual();
                DrawingContext drawingContext = drawingVisual.RenderOpen();
                VisualBrush brush = new VisualBrush(_content);
                drawingContext.DrawRectangle(brush, null, new Rect(0, 0, width, height));
                drawingContext.Close();

                // Now that we are done drawing our snapshot, we can render it to our RenderTargetBitmap.
                _snapshot.Render(drawingVisual);

                // We can now use the RenderTargetBitmap to build a snapshot by putting it in an ImageBrush.
                _snapshotDisplay.Fill = new ImageBrush(_snapshot);
            }
        }

        

        private bool DoOpenProcedure()
        {
            bool animationDone = false;

            if (AnimateOpenStoryboard != null)
            {
                ReplaceContentWithSnapshot();

                BeginStoryboard(AnimateOpenStoryboard);

                animationDone = true;
            }

            if (AutoClose == AutoCloseMode.FocusLost)
            {
                StaysOpen = false;
            }

            return animationDone;
        }
        protected override void OnClosed(EventArgs e)
        {
            if (_owner != null)
                _owner.Deactivated -= new EventHandler(Owner_Deactivated);

            _specialIsOpenState = SpecialIsOpenState.None;
            base.OnClosed(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);

            //We need to allow Escape and Enter keys to close a popup in dialog mode.
            if (AutoClose == AutoCloseMode.Dialog)
            {
                if (e.Key == Key.Enter || e.Key == Key.Escape)
                {
                    IsOpen = false;
                }
            }
        }
        void PopupControl_Unloaded(object sender, RoutedEventArgs e)
        {
            _specialIsOpenState = SpecialIsOpenState.None;
        }
        #endregion
        #region CLOSE PROPERTY
        private static object IsOpen_CoerceCallback(DependencyObject obj, object value)
        {
            PopupControl popup = obj as PopupControl;

            if (popup._specialIsOpenState == SpecialIsOpenState.Closing)
            {
                return true;
            }

            bool propertyValue = (bool)popup.GetValue(IsOpenProperty);

            if (popup._specialIsOpenState != SpecialIsOpenState.DoneClosing)
            {
                if (propertyValue && !((bool)value))
                {
                    if (popup.DoCloseProcedure())
                    {
                        return true;
                    }
                }
            }

            if (_isOpenCoerceCallback != null)
            {
                return _isOpenCoerceCallback(obj, value);
            }

            return value;
        }

        private bool DoCloseProcedure()
        {
            KillCloseTimer();

            MouseLeave -= new MouseEventHandler(OnMouseLeave);
            MouseEnter -= new MouseEventHandler(OnMouseEnter);

            IsHitTestVisible = false;

            if (AnimateClosedStoryboard != null)
            {
                _specialIsOpenState = SpecialIsOpenState.Closing;

                ReplaceContentWithSnapshot();

                BeginStoryboard(AnimateClosedStoryboard);

                return true;
            }

            return false;
        }

        public Storyboard AnimateOpenStoryboard
        {
            get
            {
                return _animateOpenStoryboard;
            }
            set
            {
                if (_animateOpenStoryboard != value)
                {
                    if (_animateOpenStoryboard != null)
                    {
                        _animateOpenStoryboard.Completed -= new EventHandler(OpenBoard_Completed);
                    }

                    _animateOpenStoryboard = value;

                    if (_animateOpenStoryboard != null)
                    {
                        _animateOpenStoryboard.Completed += new EventHandler(OpenBoard_Completed);
                    }
                    RaisePropertyChanged("AnimateOpenStoryboard");
                }
            }
        }
        private void OpenBoard_Completed(object sender, EventArgs e)
        {
            if (UseIsOpenAux)
            {
                // Update the Z-Order after the Popup has been opened.
                FixZOrder(this);
            }
            OnOpenBoardCompleted();
        }
        protected virtual void OnOpenBoardCompleted()
        {
            ReplaceSnapshotWithContent();
        }

        private void ReplaceContentWithSnapshot()
        {
            // We will make it so that the Snapshot is shown and the Child is hidden.
            if (UseSnapshotOnAnimation)
            {
                if (_content != null && _snapshotDisplay != null)
                {
                    _content.Visibility = Visibility.Hidden;
                    _snapshotDisplay.Visibility = Visibility.Visible;
                }
            }
        }

        private void ReplaceSnapshotWithContent()
        {
            // We will make it so that the Child is shown and the Snapshot is hidden.
            if (UseSnapshotOnAnimation)
            {
                if (_content != null)
                {
                    _content.Visibility = Visibility.Visible;
                }
                if (_snapshotDisplay != null)
                {
                    _snapshotDisplay.Visibility = Visibility.Hidden;
                }
            }
        }
        public Storyboard AnimateClosedStoryboard
        {
            get
            {
                return _animateClosedStoryboard;
            }
            set
            {
                if (_animateClosedStoryboard != value)
                {
                    if (_animateClosedStoryboard != null)
                    {
                        _animateClosedStoryboard.Completed -= new EventHandler(CloseBoard_Completed);
                    }

                    _animateClosedStoryboard = value;

                    if (_animateClosedStoryboard != null)
                    {
                        _animateClosedStoryboard.Completed += new EventHandler(CloseBoard_Completed);
                    }

                    this.RaisePropertyChanged("AnimateClosedStoryboard");
                }
            }
        }
        private void CloseBoard_Completed(object sender, EventArgs e)
        {
            //We need to mark the DoneClosing state here only if IsOpenAux is not being used. If it is being used, we
            //will mark this state as None so that OnClosed will not be mistriggered in the 
            //Opening/Closing case.
            _specialIsOpenState = (UseIsOpenAux) ? SpecialIsOpenState.None : SpecialIsOpenState.DoneClosing;

            OnCloseBoardCompleted();
        }
        protected virtual void OnCloseBoardCompleted()
        {
            //If IsOpenAux is being used we need to change it in this method because it is possible
            //for IsOpenAux to be set to false and then back to true while animating closing. Thus
            //if we changed it in the HandleIsOpenAuxChanged Method we risk it being changed back 
            //to true without being set to false after this method.
            if (UseIsOpenAux)
            {
                IsOpenAux = false;
            }
            else
            {
                IsOpen = false;
            }

            ReplaceSnapshotWithContent();
        }
        #endregion
        #region autoclose
        /// <summary>
        /// Gets or sets the StartBehavior of the PopupControlDropDown.
        /// </summary>
        public AutoCloseMode AutoClose
        {
            get
            {
                return _autoClose;
            }
            set
            {
                if (_autoClose != value)
                {
                    _autoClose = value;

                    this.RaisePropertyChanged("AutoClose");
                }
            }
        }
        #endregion
        #region CLOSE DELAY ***currently internal use only
        /// <summary>
        /// Determines how long after the mouse leaves the control to wait before closing it.
        /// </summary>
        public static readonly DependencyProperty CloseDelayProperty;
        /// <summary>
        /// Gets or sets the mouse close delay in milliseconds.
        /// </summary>
        public TimeSpan CloseDelay
        {
            get
            {
                return (TimeSpan)GetValue(CloseDelayProperty);
            }
            set
            {
                SetValue(CloseDelayProperty, value);
            }
        }


        private void OnMouseLeave(object sender, EventArgs e)
        {
            StartCloseTimer();
        }


        private void StartCloseTimer()
        {
            if (AutoClose != AutoCloseMode.MouseOut)
            {
                return;
            }

            if (_closeTimer == null)
            {
                _closeTimer = new DispatcherTimer();
                _closeTimer.Interval = CloseDelay;
                _closeTimer.Tick += delegate
                {
                    _closeTimer.Stop();
                    IsOpen = false;
                };
            }

            _closeTimer.Start();
        }

        private void OnMouseEnter(object sender, EventArgs e)
        {
            KillCloseTimer();
        }


        private void KillCloseTimer()
        {
            if (_closeTimer != null)
            {
                _closeTimer.Stop();
            }
        }
        #endregion
        public event PropertyChangedEventHandler PropertyChanged;
        protected void RaisePropertyChanged(String propName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }

        // The skin's click modes close on a click outside the popup, like FocusLost (StaysOpen false).
        public enum AutoCloseMode { None, FocusLost, MouseOut, Dialog, OnDeactivation,
            Default = FocusLost, OnLeftMouseButtonDown = FocusLost, OnMouseLeftButtonUp = FocusLost, OnMouseLeftButtonUpAndLoseFocus = FocusLost, }

        private static MethodInfo _updatePositionMethodInfo;
        private bool _useIsOpenAux;
        private bool _useSnapshotOnAnimation;
        private FrameworkElement _content;
        private Shape _snapshotDisplay;
        private RenderTargetBitmap _snapshot;
        private Storyboard _animateOpenStoryboard;
        private Storyboard _animateClosedStoryboard;
        private DispatcherTimer _closeTimer;
        private enum SpecialIsOpenState { None, Closing, DoneClosing }
        SpecialIsOpenState _specialIsOpenState = SpecialIsOpenState.None;
        private AutoCloseMode _autoClose;
        private Window _owner;
    }
}

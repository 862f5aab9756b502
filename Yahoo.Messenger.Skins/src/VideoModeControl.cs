/*
 * Plays the conversation's video elements only while the control is visible, looping each one, and
 * lets the user tear the small inset video off its canvas into a borderless floating window and
 * later drop it back. Each MediaElement adds itself to _mediaElements on Loaded and leaves on
 * Unloaded, and every visibility change pauses or resumes that whole list through
 * UpdateMediaElement. Pressing the inset starts a drag; on release the inset either goes back on
 * the canvas through ReAddChild, which clamps it inside the canvas, or is rehosted in a new owned
 * window. Dragging that window back over the canvas plays a shrink storyboard, returns the inset
 * to the canvas and closes the window.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls; 
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Windows.Threading;
using Yahoo.Shared;
using Yahoo.SharedWPF;

namespace Yahoo.Messenger.Skins
{
    /// <summary>
    /// Interaction logic for VideoModeControl.xaml
    /// </summary>
    public partial class VideoModeControl : UserControl
    {
        /// <summary>
        /// Null until the first MediaElement loads; holds every currently loaded MediaElement so
        /// visibility changes can reach all of them.
        /// </summary>
        List<MediaElement> _mediaElements;

        public VideoModeControl()
        {
            // Subscribed before InitializeComponent so no visibility change is missed.
            IsVisibleChanged += new DependencyPropertyChangedEventHandler(VideoModeControl_IsVisibleChanged);
            InitializeComponent();
        }

        void Media_Loaded(object sender, RoutedEventArgs e)
        {
            // The list is created lazily, so VideoModeControl_IsVisibleChanged must tolerate it
            // still being null.
            if ( null == _mediaElements )
            {
                _mediaElements = new List<MediaElement>();
            }
            MediaElement me = sender as MediaElement;
            _mediaElements.Add(me);
            // A newly loaded element starts in step with the control: it plays at once if the
            // control is visible, otherwise it stays paused.
            UpdateMediaElement(me, IsVisible);
            me.Unloaded += new RoutedEventHandler(Media_Unloaded);
            me.MediaOpened += new RoutedEventHandler(Media_MediaOpened);
            me.MediaEnded += new RoutedEventHandler(Media_MediaEnded);
            me.MediaFailed += new EventHandler<ExceptionRoutedEventArgs>(Media_MediaFailed);

        }

        void Media_Unloaded(object sender, RoutedEventArgs e)
        {
            MediaElement me = sender as MediaElement;
            _mediaElements.Remove(me);
            // Removing with new delegate instances works because delegates compare equal by target
            // and method.
            me.Unloaded -= new RoutedEventHandler(Media_Unloaded);
            me.MediaOpened -= new RoutedEventHandler(Media_MediaOpened);
            me.MediaEnded -= new RoutedEventHandler(Media_MediaEnded);
            me.MediaFailed -= new EventHandler<ExceptionRoutedEventArgs>(Media_MediaFailed);
        }

        void Media_MediaOpened(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Rewinds and restarts the clip, so every video loops.
        /// </summary>
        void Media_MediaEnded(object sender, RoutedEventArgs e)
        {
            (sender as MediaElement).Position = TimeSpan.Zero;
            (sender as MediaElement).Play();
        }


        void Media_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
        }

        void VideoModeControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ( null != _mediaElements )
            {
                foreach( MediaElement me in _mediaElements )
                {
                    // Uses the event's new value rather than reading IsVisible, so each element
                    // follows the state being changed to.
                    UpdateMediaElement(me, (bool)e.NewValue);
                }
            }
        }
        
        void Inset_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only a single click starts a drag; double clicks are ignored.
            if ( 1 != e.ClickCount )
                return;

            FrameworkElement child = sender as FrameworkElement;
            if ( null == child )
                return;
            Canvas canvas = LogicalTreeHelper.GetParent(child) as Canvas;
            if ( null == canvas )
                return;
            MediaElement elem = (child as Border).Child as MediaElement;
            if ( null == elem )
                return;

            // Drag from the canvas
            PreviewDragHelper dh = new PreviewDragHelper(child, Mouse.GetPosition(child), 1);
            // The inset is taken out of the canvas before dragging, so snapping back is turned off
            // and placement is decided after the drop below.
            dh.CursorOverride = Cursors.Arrow;
            dh.DoSnapBack = false;

            // This action is done with a second instance of the drag service.
            // To avoid confusion, disable this instance and re-enable it at the end of
            // the operation.
            child.PreviewMouseLeftButtonDown -= new MouseButtonEventHandler(Inset_PreviewMouseLeftButtonDown);

            // Remove from the canvas
            canvas.Children.Remove(child);

            // Pause Media
            elem.Pause();

            // Start the drag operation
            dh.DoDragDrop(this, null, DragDropEffects.Copy);

            // Check if got dropped to the canvas
            Win32.POINT pt = new Win32.POINT(0, 0);
            // The cursor position is read in screen coordinates and converted into canvas
            // coordinates to test whether the drop landed inside the canvas.
            Win32.GetCursorPos(out pt);
            Point ptPanel = canvas.PointFromScreen(new Point(pt.X, pt.Y));
            Rect rcPanel = new Rect(0.0, 0.0, canvas.ActualWidth, canvas.ActualHeight);
            if (rcPanel.Contains(ptPanel))
            {
                // The helper's Offset is subtracted from the drop point; for example, a drop at
                // (200,150) with Offset (30,20) places the inset at (170,130) before clamping.
                ReAddChild(canvas, child, ptPanel.X - dh.Offset.X, ptPanel.Y - dh.Offset.Y);
                child.PreviewMouseLeftButtonDown +=new MouseButtonEventHandler(Inset_PreviewMouseLeftButtonDown);
                elem.Play();
                return;
            }

            // Outside of the canvas - create a window with the inset in it

            Grid g = new Grid();
            // The inset now has no parent, so it can be hosted in this grid.
            g.Children.Add(child);

            Window w = new Window();
            w.WindowStyle = WindowStyle.None;
            w.AllowsTransparency = true;
            // The window is owned by the conversation window and sized to the inset, with no
            // border, no taskbar entry and a transparent background, so only the video shows.
            w.Owner = Window.GetWindow(this);
            w.Content = g;
            w.Background = Brushes.Transparent;
            w.SizeToContent = SizeToContent.WidthAndHeight;
            w.ShowInTaskbar = false;
            // Keeps the floating window's visibility tied to this control's visibility.
            DependencyPropertyChangedEventHandler isvis = delegate(object s, DependencyPropertyChangedEventArgs visibilityArgs)
            {
                if (null != w)
                    if ((bool)visibilityArgs.NewValue)
                        w.Show();
                    else
                        w.Hide();
            };
            IsVisibleChanged += isvis;
            // When the window goes away, the visibility link is dropped and the inset can be
            // dragged again.
            w.Unloaded += delegate(object s, RoutedEventArgs unloadedArgs) {
                IsVisibleChanged -= isvis;
                child.PreviewMouseLeftButtonDown += new MouseButtonEventHandler(Inset_PreviewMouseLeftButtonDown);
            };
            w.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs mouseArgs)
            {
                elem.Pause();
                // DragMove returns only when the button is released, so the video is paused for
                // the whole move.
                w.DragMove();
                elem.Play();

                // A loop that runs once, so that break can end the drop-back check early.
                do
                {
                    // Check if got dropped to the canvas
                    ptPanel = Mouse.GetPosition(canvas);
                    rcPanel = new Rect(0.0, 0.0, canvas.ActualWidth, canvas.ActualHeight);
                    if (!rcPanel.Contains(ptPanel))
                        break;

                    Storyboard sbs = TryFindResource("ShrinkInset") as Storyboard;
                    if (null == sbs)
                        break;

                    // The storyboard that TryFindResource returns can be the same object on every
                    // drop, so the handler detaches itself after one run.
                    EventHandler eh = null;
                    eh = delegate(object completedSender, EventArgs completedArgs)
                    {
                        sbs.Completed -= eh;

                        // The cursor position in inset coordinates is the grab point, so
                        // subtracting it keeps the inset under the cursor when placed on the
                        // canvas.
                        Point ptObject = canvas.TranslatePoint(ptPanel, child);

                        // Create a small fat screenshot of the child while placing it
                        RenderTargetBitmap rtb = new RenderTargetBitmap((int)child.ActualWidth, (int)child.ActualHeight, 96.0, 96.0, System.Windows.Media.PixelFormats.Pbgra32);
                        rtb.Render(child);

                        // The snapshot and a fixed size keep the window showing the inset's image
                        // after the child leaves, because SizeToContent would otherwise shrink the
                        // window to nothing.
                        g.Background = new ImageBrush(rtb);
                        g.Width = child.ActualWidth;
                        g.Height = child.ActualHeight;
                        // The child must leave the grid before ReAddChild can add it to the
                        // canvas, since an element has only one parent.
                        g.Children.Remove(child);

                        // Drop on the canvas
                        ReAddChild(canvas, child, ptPanel.X - ptObject.X, ptPanel.Y - ptObject.Y);

                        // Waits 50 ms at render priority before closing the window, so its
                        // snapshot stays on screen until the canvas has drawn the real inset.
                        DispatcherTimer timer = new DispatcherTimer(DispatcherPriority.Render);
                        timer.Interval = TimeSpan.FromMilliseconds(50);
                        timer.Tick += delegate(object tickSender, EventArgs tickArgs)
                        {
                            timer.Stop();
                            timer = null;

                            (g.Background as ImageBrush).ImageSource = null;
                            g.Background = null;
                            rtb = null;
                            w.Close();
                        };
                        timer.Start();
                    };
                    sbs.Completed += eh;
                    // Started as controllable and replacing any running animation on the inset.
                    sbs.Begin(child, HandoffBehavior.SnapshotAndReplace, true);
                } while (false);
            };

            Win32.GetCursorPos(out pt);
            // The new window opens so that the grab point sits under the cursor.
            w.Left = pt.X - dh.Offset.X;
            w.Top = pt.Y - dh.Offset.Y;

            w.ContentRendered += delegate(object renderedSender, EventArgs renderedArgs)
            {
                // Once the window has drawn, the optional EnlargeInset storyboard grows the inset.
                Storyboard sbe = TryFindResource("EnlargeInset") as Storyboard;
                if (null != sbe)
                    sbe.Begin(child, HandoffBehavior.SnapshotAndReplace, true);
            };

            w.Show();
        }

        /// <summary>
        /// Clamps the position to the canvas before adding the child; for example, a canvas of 320
        /// by 240 and a child of 80 by 60 at (290, −10) become (240, 0).
        /// </summary>
        static void ReAddChild(Canvas canvas, FrameworkElement child, double x, double y)
        {
            if (x <= 0.0)
                x = 0.0;
            else if (x + child.ActualWidth > canvas.ActualWidth)
                x = canvas.ActualWidth - child.ActualWidth;
            if (y <= 0.0)
                y = 0.0;
            else if (y + child.ActualHeight > canvas.ActualHeight)
                y = canvas.ActualHeight - child.ActualHeight;
            Canvas.SetLeft(child, x);
            Canvas.SetTop(child, y);
            canvas.Children.Add(child);
        }
        static void UpdateMediaElement(MediaElement me, bool bVisible)
        {
            // Plays when visible and pauses otherwise; the XAML sets manual load behavior, so only
            // these calls start or stop playback.
            if ( bVisible )
            {
                me.Play();
            }
            else
            {
                me.Pause();
            }
        }
    }
}

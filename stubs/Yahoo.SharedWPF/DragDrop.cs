// Stand-in for the drag-and-drop service of the outside library Yahoo.SharedWPF: DragSourceBase, DragDropManager
// (the attached DragSource property, which makes an element draggable, and the process-wide drag events)
// and PreviewDragHelper (a drag shown by a floating picture of the element).
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Yahoo.Shared;

namespace Yahoo.SharedWPF
{
    /// <summary>What a drag started on an element carries. A Freezable, so bindings in XAML see the element's DataContext.</summary>
    public abstract class DragSourceBase : Freezable
    {
        public abstract DataObject GetDataObject();

        /// <summary>Whether dropping outside every window is allowed (read by the drop logic).</summary>
        public bool AllowDropOnDesktop { get; set; }

        /// <summary>The element the drag started on.</summary>
        public UIElement SourceElement { get; internal set; }

        protected override Freezable CreateInstanceCore() { return (Freezable)Activator.CreateInstance(GetType()); }
    }

    public class DragDropManagerGlobalEventArgs : EventArgs
    {
        internal DragDropManagerGlobalEventArgs(DependencyObject source, DragDropEffects effects) { Source = source; CurrentEffects = effects; }
        public DependencyObject Source { get; private set; }
        public DragDropEffects CurrentEffects { get; private set; }
    }

    public delegate void DragDropManagerGlobalEventHandler(object sender, DragDropManagerGlobalEventArgs e);

    public static class DragDropManager
    {
        public static readonly DependencyProperty DragSourceProperty = DependencyProperty.RegisterAttached(
            "DragSource", typeof(DragSourceBase), typeof(DragDropManager), new PropertyMetadata(null, OnDragSourceChanged));

        public static DragSourceBase GetDragSource(DependencyObject obj) { return obj == null ? null : (DragSourceBase)obj.GetValue(DragSourceProperty); }
        public static void SetDragSource(DependencyObject obj, DragSourceBase value) { obj.SetValue(DragSourceProperty, value); }

        /// <summary>Raised for every drag, before it starts, while the cursor moves, and after the drop or cancel.</summary>
        public static event DragDropManagerGlobalEventHandler GlobalBeforeDrag, GlobalDragLocationChanged, GlobalAfterDrag;

        static readonly DependencyProperty StartPointProperty = DependencyProperty.RegisterAttached("StartPoint", typeof(Point?), typeof(DragDropManager));

        static void OnDragSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            UIElement el = d as UIElement;
            if (el == null)
                return;
            el.PreviewMouseLeftButtonDown -= OnMouseDown;
            el.PreviewMouseMove -= OnMouseMove;
            el.PreviewMouseLeftButtonUp -= OnMouseUp;
            if (e.NewValue == null)
                return;
            ((DragSourceBase)e.NewValue).SourceElement = el;
            el.PreviewMouseLeftButtonDown += OnMouseDown;
            el.PreviewMouseMove += OnMouseMove;
            el.PreviewMouseLeftButtonUp += OnMouseUp;
        }

        static void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            UIElement el = (UIElement)sender;
            el.SetValue(StartPointProperty, e.GetPosition(el));
        }

        static void OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            ((UIElement)sender).ClearValue(StartPointProperty);
        }

        static void OnMouseMove(object sender, MouseEventArgs e)
        {
            UIElement el = (UIElement)sender;
            Point? start = (Point?)el.GetValue(StartPointProperty);
            if (start == null || e.LeftButton != MouseButtonState.Pressed)
                return;
            Vector moved = e.GetPosition(el) - start.Value;
            if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;
            el.ClearValue(StartPointProperty);
            DoDrag(el, GetDragSource(el));
        }

        static void DoDrag(UIElement el, DragSourceBase source)
        {
            DataObject data = source == null ? null : source.GetDataObject();
            if (data == null)
                return;
            source.SourceElement = el;
            Raise(GlobalBeforeDrag, source, el, DragDropEffects.None);

            Win32.POINT last = new Win32.POINT(int.MinValue, 0);
            DragDropEffects current = DragDropEffects.None;
            Action moved = delegate
            {
                Win32.POINT p;
                if (Win32.GetCursorPos(out p) && (p.X != last.X || p.Y != last.Y))
                {
                    last = p;
                    Raise(GlobalDragLocationChanged, source, el, current);
                }
            };
            GiveFeedbackEventHandler feedback = delegate(object s, GiveFeedbackEventArgs e) { current = e.Effects; moved(); };
            QueryContinueDragEventHandler query = delegate { moved(); };
            el.GiveFeedback += feedback;
            el.QueryContinueDrag += query;
            DragDropEffects result = DragDropEffects.None;
            try
            {
                result = DragDrop.DoDragDrop(el, data, DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Link);
            }
            finally
            {
                el.GiveFeedback -= feedback;
                el.QueryContinueDrag -= query;
                Raise(GlobalAfterDrag, source, el, result);
            }
        }

        static void Raise(DragDropManagerGlobalEventHandler h, object sender, DependencyObject el, DragDropEffects effects)
        {
            if (h != null) h(sender, new DragDropManagerGlobalEventArgs(el, effects));
        }
    }

    /// <summary>Runs a blocking drag of an element while a half-transparent picture of it follows the cursor.</summary>
    public class PreviewDragHelper
    {
        class PreviewWindow : Window { }

        readonly ImageSource _snapshot;
        readonly Size _size;
        readonly double _opacity;

        /// <param name="grabOffset">Where in the element it was grabbed; the picture keeps that point under the cursor.</param>
        /// <param name="opacity">Opacity of the picture.</param>
        public PreviewDragHelper(UIElement element, Point grabOffset, double opacity)
        {
            Offset = grabOffset;
            _opacity = opacity;
            _size = element.RenderSize;
            // Taken now: callers may take the element out of its parent before the drag starts.
            if (_size.Width >= 1 && _size.Height >= 1)
            {
                Matrix m = PresentationSource.FromVisual(element) is PresentationSource ps ? ps.CompositionTarget.TransformToDevice : Matrix.Identity;
                RenderTargetBitmap bmp = new RenderTargetBitmap((int)Math.Ceiling(_size.Width * m.M11), (int)Math.Ceiling(_size.Height * m.M22),
                    96 * m.M11, 96 * m.M22, PixelFormats.Pbgra32);
                DrawingVisual dv = new DrawingVisual();
                using (DrawingContext dc = dv.RenderOpen())
                    dc.DrawRectangle(new VisualBrush(element), null, new Rect(_size));
                bmp.Render(dv);
                bmp.Freeze();
                _snapshot = bmp;
            }
        }

        public Point Offset { get; private set; }
        public Cursor CursorOverride { get; set; }
        /// <summary>If the drop is refused, the picture slides back to where the drag started.</summary>
        public bool DoSnapBack { get; set; } = true;

        public static bool IsPreviewDragHelperWindow(Window window) { return window is PreviewWindow; }

        public DragDropEffects DoDragDrop(DependencyObject source, object data, DragDropEffects allowed)
        {
            PreviewWindow w = new PreviewWindow
            {
                WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent, ShowInTaskbar = false,
                ShowActivated = false, Topmost = true, IsHitTestVisible = false, Width = _size.Width, Height = _size.Height,
                Content = new System.Windows.Controls.Image { Source = _snapshot, Opacity = _opacity, Stretch = Stretch.Fill },
            };
            // Clicks and drops go through the picture to the windows below it.
            w.SourceInitialized += delegate
            {
                IntPtr hwnd = new WindowInteropHelper(w).Handle;
                Win32.SetWindowLong(hwnd, Win32.GWL_EXSTYLE, Win32.GetWindowLong(hwnd, Win32.GWL_EXSTYLE) | 0x20 /* WS_EX_TRANSPARENT */ | Win32.WS_EX_NOACTIVATE);
            };
            Point start = Follow(w);
            w.Show();

            UIElement el = source as UIElement;
            GiveFeedbackEventHandler feedback = delegate(object s, GiveFeedbackEventArgs e)
            {
                Follow(w);
                if (CursorOverride != null)
                {
                    e.UseDefaultCursors = false;
                    Mouse.SetCursor(CursorOverride);
                    e.Handled = true;
                }
            };
            if (el != null) el.GiveFeedback += feedback;
            DragDropEffects result = DragDropEffects.None;
            try
            {
                // WPF's DragDrop.DoDragDrop throws on null data, so a null argument is swapped for
                // an empty DataObject here and the drag still runs.
                result = DragDrop.DoDragDrop(source, data ?? new DataObject(), allowed);
            }
            finally
            {
                if (el != null) el.GiveFeedback -= feedback;
                if (DoSnapBack && result == DragDropEffects.None)
                {
                    Duration d = new Duration(TimeSpan.FromMilliseconds(200));
                    DoubleAnimation back = new DoubleAnimation(start.Y, d);
                    back.Completed += delegate { w.Close(); };
                    w.BeginAnimation(Window.LeftProperty, new DoubleAnimation(start.X, d));
                    w.BeginAnimation(Window.TopProperty, back);
                }
                else
                    w.Close();
            }
            return result;
        }

        /// <summary>Moves the window so the grab point is under the cursor; returns the new top-left corner.</summary>
        Point Follow(Window w)
        {
            Win32.POINT p;
            Win32.GetCursorPos(out p);
            PresentationSource ps = PresentationSource.FromVisual(w);
            Point at = ps != null ? ps.CompositionTarget.TransformFromDevice.Transform(new Point(p.X, p.Y)) : new Point(p.X, p.Y);
            w.Left = at.X - Offset.X;
            w.Top = at.Y - Offset.Y;
            return new Point(w.Left, w.Top);
        }
    }
}

// Stand-in for Yahoo.SharedWPF.WpfUtils of the outside library Yahoo.SharedWPF: visual-tree searches, skin strings,
// screen DPI, pixel hit tests and text runs with clickable links.
using System;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Yahoo.Shared;

namespace Yahoo.SharedWPF
{
    public static class WpfUtils
    {
        public static string loadStringFromResourceDictionary(ResourceDictionary dictionary, string key, string defaultValue)
        {
            string s = dictionary == null ? null : dictionary[key] as string;
            return s ?? defaultValue;
        }

        /// <summary>The element itself or its nearest ancestor (visual, else logical) of the given type.</summary>
        public static DependencyObject GetVisualParentOfType(this DependencyObject obj, Type type)
        {
            while (obj != null && !type.IsInstanceOfType(obj))
            {
                DependencyObject parent = obj is Visual || obj is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(obj) : null;
                obj = parent ?? LogicalTreeHelper.GetParent(obj);
            }
            return obj;
        }

        static DependencyObject FindChild(DependencyObject obj, Predicate<DependencyObject> match)
        {
            if (!(obj is Visual || obj is System.Windows.Media.Media3D.Visual3D))
                return null;
            int n = VisualTreeHelper.GetChildrenCount(obj);
            for (int i = 0; i < n; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(obj, i);
                if (match(child))
                    return child;
                DependencyObject found = FindChild(child, match);
                if (found != null)
                    return found;
            }
            return null;
        }

        public static DependencyObject GetVisualChildOfType(DependencyObject obj, Type type)
        {
            return FindChild(obj, type.IsInstanceOfType);
        }

        public static DependencyObject GetVisualChildOfType(DependencyObject obj, string typeFullName)
        {
            return FindChild(obj, c => c.GetType().FullName == typeFullName);
        }

        public static DependencyObject GetVisualChildByName(DependencyObject obj, string name)
        {
            return FindChild(obj, c => c is FrameworkElement && ((FrameworkElement)c).Name == name);
        }

        /// <summary>The element of the last InlineUIContainer in the inlines, searching nested spans.</summary>
        public static FrameworkElement FindLastContainedFrameworkElement(InlineCollection inlines)
        {
            for (Inline i = inlines.LastInline; i != null; i = i.PreviousInline)
            {
                FrameworkElement fe = i is InlineUIContainer ? ((InlineUIContainer)i).Child as FrameworkElement
                    : i is Span ? FindLastContainedFrameworkElement(((Span)i).Inlines) : null;
                if (fe != null)
                    return fe;
            }
            return null;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct RECT { public int Left, Top, Right, Bottom; }

        [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);
        [DllImport("user32.dll")] static extern IntPtr GetDC(IntPtr hWnd);
        [DllImport("user32.dll")] static extern int ReleaseDC(IntPtr hWnd, IntPtr dc);
        [DllImport("gdi32.dll")] static extern int GetDeviceCaps(IntPtr dc, int index);

        /// <summary>True if the cursor is inside the window's screen rectangle.</summary>
        public static bool IsMouseOverUsingWin32(this Window window)
        {
            IntPtr hwnd = window == null ? IntPtr.Zero : new WindowInteropHelper(window).Handle;
            RECT r;
            Win32.POINT p;
            return hwnd != IntPtr.Zero && GetWindowRect(hwnd, out r) && Win32.GetCursorPos(out p)
                && p.X >= r.Left && p.X < r.Right && p.Y >= r.Top && p.Y < r.Bottom;
        }

        /// <summary>True if the pixel at the point is fully transparent or outside the bitmap.</summary>
        public static bool IsTransparentPoint(BitmapSource bitmap, Point point)
        {
            int x = (int)point.X, y = (int)point.Y;
            if (x < 0 || y < 0 || x >= bitmap.PixelWidth || y >= bitmap.PixelHeight)
                return true;
            BitmapSource bgra = bitmap.Format == PixelFormats.Bgra32 ? bitmap : new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0);
            byte[] pixel = new byte[4];
            bgra.CopyPixels(new Int32Rect(x, y, 1, 1), pixel, 4, 0);
            return pixel[3] == 0;
        }

        static double ScreenCaps(int index)
        {
            IntPtr dc = GetDC(IntPtr.Zero);
            try { return GetDeviceCaps(dc, index); }
            finally { ReleaseDC(IntPtr.Zero, dc); }
        }

        public static double getDpiX() { return ScreenCaps(88); } // LOGPIXELSX
        public static double getDpiY() { return ScreenCaps(90); } // LOGPIXELSY

        public static bool AreTextRangesEqual(TextRange a, TextRange b)
        {
            if (a == null || b == null)
                return a == b;
            return a.Start.IsInSameDocument(b.Start) && a.Start.CompareTo(b.Start) == 0 && a.End.CompareTo(b.End) == 0;
        }

        static readonly Regex UrlPattern = new Regex(@"\b(?:(?:https?|ftp)://|www\.)[^\s<>""]+[^\s<>"".,;:!?)\]']", RegexOptions.IgnoreCase);

        static void OpenLink(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            Win32.ShellExecute(IntPtr.Zero, "open", e.Uri.AbsoluteUri, "", "", Win32.ShowCommands.SW_SHOWNORMAL);
            e.Handled = true;
        }

        /// <summary>A span of runs in the given style, with each URL in the text turned into a Hyperlink.</summary>
        public static Inline CreateRunWithHyperlinks(string text, Brush foreground, FontFamily fontFamily, double fontSize,
            FontWeight fontWeight, FontStyle fontStyle, TextDecorationCollection decorations)
        {
            Span span = new Span();
            if (foreground != null) span.Foreground = foreground;
            if (fontFamily != null) span.FontFamily = fontFamily;
            if (fontSize > 0) span.FontSize = fontSize;
            span.FontWeight = fontWeight;
            span.FontStyle = fontStyle;
            if (decorations != null) span.TextDecorations = decorations;

            int start = 0;
            foreach (Match m in UrlPattern.Matches(text))
            {
                if (m.Index > start)
                    span.Inlines.Add(new Run(text.Substring(start, m.Index - start)));
                Uri uri;
                string url = m.Value.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? "http://" + m.Value : m.Value;
                if (Uri.TryCreate(url, UriKind.Absolute, out uri))
                {
                    Hyperlink link = new Hyperlink(new Run(m.Value)) { NavigateUri = uri };
                    link.RequestNavigate += OpenLink;
                    span.Inlines.Add(link);
                }
                else
                    span.Inlines.Add(new Run(m.Value));
                start = m.Index + m.Length;
            }
            if (start < text.Length)
                span.Inlines.Add(new Run(text.Substring(start)));
            return span;
        }
    }
}

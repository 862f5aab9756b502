/*
 * Wraps the Desktop Window Manager API for WPF windows: glass frames extended into the client
 * area, blur behind a window, the non-client rendering policy and the host background colour.
 * Current is a lazily created singleton whose read-only IsCompositionEnabled value is fixed at
 * first access from an OS version check and DwmIsCompositionEnabled. The static window helpers
 * repeat those two checks and then need a window that already has an HWND, obtained through
 * WindowInteropHelper.
 */
#region Namespaces

using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Security;
using Yahoo.Shared;

#endregion

namespace Yahoo.Messenger.SelreVio {
    public class DesktopWindowManager : DependencyObject {
        /// <summary>
        /// Fields are laid out sequentially in declared order, which is what gets marshalled to
        /// DwmExtendFrameIntoClientArea.
        /// </summary>
        public struct MARGINS {
            public int Left;
            public int Right;
            public int Top;
            public int Bottom;

            public MARGINS(Thickness t) {
                // Casting truncates toward zero, so a Thickness side of 5.7 gives 5 and -0.5 gives
                // 0.
                Left = (int)t.Left;
                Right = (int)t.Right;
                Top = (int)t.Top;
                Bottom = (int)t.Bottom;
            }
        }

        public enum DWMWINDOWATTRIBUTE : int {
            /// <summary>
            /// Numbering starts at 1, which makes DWMWA_NCRENDERING_POLICY equal 2, the attribute
            /// id used below.
            /// </summary>
            DWMWA_NCRENDERING_ENABLED = 1,
            DWMWA_NCRENDERING_POLICY,
            DWMWA_TRANSITIONS_FORCEDISABLED,
            DWMWA_ALLOW_NCPAINT,
            DWMWA_CAPTION_BUTTON_BOUNDS,
            DWMWA_NONCLIENT_RTL_LAYOUT,
            DWMWA_FORCE_ICONIC_REPRESENTATION,
            DWMWA_FLIP3D_POLICY,
            DWMWA_EXTENDED_FRAME_BOUNDS,
            DWMWA_LAST
        };

        public enum DWMNCRENDERINGPOLICY : int {
            /// <summary>
            /// Numbering starts at 0: DWMNCRP_DISABLED is 1 and DWMNCRP_ENABLED is 2.
            /// </summary>
            DWMNCRP_USEWINDOWSTYLE,
            DWMNCRP_DISABLED,
            DWMNCRP_ENABLED,
            DWMNCRP_LAST
        };

        public struct BLURBEHIND {
            public uint dwFlags;
            public uint fEnable;
            public IntPtr hRgnBlur;
            public uint fTransitionOnMaximized;

            /// <summary>
            /// Enables blur with no region and no maximize transition; only the flags vary per
            /// caller.
            /// </summary>
            public BLURBEHIND(uint flags) {
                this.dwFlags = flags;
                this.fEnable = 1;
                this.hRgnBlur = IntPtr.Zero;
                this.fTransitionOnMaximized = 0;
            }
        };

        #region Dwm API's
        /// <summary>
        /// With PreserveSig false, a failing HRESULT becomes an exception and the bool result comes
        /// from the native out parameter.
        /// </summary>
        [DllImport("dwmapi.dll", PreserveSig = false)]
        public static extern bool DwmIsCompositionEnabled();

        [DllImport("dwmapi.dll", PreserveSig = false)]
        public static extern void DwmExtendFrameIntoClientArea(System.IntPtr hwnd, ref MARGINS margins);

        [DllImport("dwmapi.dll", PreserveSig = false)]
        public static extern void DwmEnableBlurBehindWindow(IntPtr hwnd, ref BLURBEHIND bb);

        /// <summary>
        /// This import keeps the default PreserveSig, so it returns the HRESULT as an int instead
        /// of throwing.
        /// </summary>
        [DllImport("dwmapi.dll")]
        public static extern int DwmSetWindowAttribute(IntPtr hWnd, uint dwAttribute, IntPtr pvAttribute, uint cbAttribute);

        #endregion

        protected DesktopWindowManager() {
        }

        static DesktopWindowManager _desktopWindowManager = null;

        public static DesktopWindowManager Current {
            get {
                // Created once; later calls return the same instance with its stored composition
                // value unchanged.
                if (_desktopWindowManager == null) {
                    _desktopWindowManager = new DesktopWindowManager();

                    bool isEnabled = true;

                    // The version test comes first so dwmapi.dll is not called on systems older
                    // than Vista, where it would fail to load.
                    if (!OSUtils.IsWindowsVistaOrHigher) {
                        isEnabled = false;
                    } else {
                        if (!DwmIsCompositionEnabled()) {
                            isEnabled = false;
                        }
                    }
                    _desktopWindowManager.SetValue(IsCompositionEnabledPropertyKey, isEnabled);
                }

                return _desktopWindowManager;
            }
        }

        public static void EnableDwmNCRendering(IntPtr hWnd) {
            DWMNCRENDERINGPOLICY policy = DWMNCRENDERINGPOLICY.DWMNCRP_ENABLED;
            // Four unmanaged bytes hold the policy value 2; the pointer and that size are passed,
            // and the buffer is freed after the call.
            IntPtr ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(System.UInt32)));
            Marshal.WriteInt32(ptr, (int)policy);
            DwmSetWindowAttribute(hWnd, (uint)DWMWINDOWATTRIBUTE.DWMWA_NCRENDERING_POLICY,
                                        ptr,
                                        (uint)Marshal.SizeOf(typeof(System.UInt32)));
            Marshal.FreeHGlobal(ptr);
        }

        public static void DisableDwmNCRendering(IntPtr hWnd) {

            // Same as EnableDwmNCRendering, but writes policy value 1.
            DWMNCRENDERINGPOLICY policy = DWMNCRENDERINGPOLICY.DWMNCRP_DISABLED;
            IntPtr ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(System.UInt32)));
            Marshal.WriteInt32(ptr, (int)policy);
            DwmSetWindowAttribute(hWnd, (uint)DWMWINDOWATTRIBUTE.DWMWA_NCRENDERING_POLICY,
                                        ptr,
                                        (uint)Marshal.SizeOf(typeof(System.UInt32)));
            Marshal.FreeHGlobal(ptr);
        }

        public static bool BlurClientArea(Window window, System.Windows.Thickness margin) {
            if (!OSUtils.IsWindowsVistaOrHigher) {
                return false;
            }

            if (!DwmIsCompositionEnabled()) {
                return false;
            }

            var helper = new WindowInteropHelper(window);
            if (helper != null) {
                IntPtr hWnd = helper.Handle;

                // A zero handle means the window has no HWND yet, so glass cannot be applied and
                // the caller gets an exception instead of false.
                if (hWnd == IntPtr.Zero) {
                    throw new InvalidOperationException("The Window must be shown before extending glass into client area.");
                }

                // Both the WPF background and the HWND composition target must be transparent, or
                // the extended glass is painted over.
                window.Background = System.Windows.Media.Brushes.Transparent;
                HwndSource.FromHwnd(hWnd).CompositionTarget.BackgroundColor = System.Windows.Media.Colors.Transparent;

                MARGINS margins = new MARGINS(margin);

                DwmExtendFrameIntoClientArea(hWnd, ref margins);
                return true;
            }
            return false;
        }
        public static bool EnableBlurBehind(Window window) {
            if (!OSUtils.IsWindowsVistaOrHigher) {
                return false;
            }

            if (!DwmIsCompositionEnabled()) {
                return false;
            }

            IntPtr hWnd = new WindowInteropHelper(window).Handle;

            if (hWnd == IntPtr.Zero)
                throw new InvalidOperationException("The Window must be shown before extending glass into client area.");


            // The flag bits go into dwFlags; fEnable is already 1 from the constructor.
            var blurBehind = new BLURBEHIND(0x00000001 | 0x00000004);
            DwmEnableBlurBehindWindow(hWnd, ref blurBehind);
            return true;
        }

        public static void SetHostWindowSolidColor(Window window, System.Windows.Media.SolidColorBrush colorval) {
            if (!OSUtils.IsWindowsVistaOrHigher) {
                return;
            }

            if (!DwmIsCompositionEnabled()) {
                return;
            }

            IntPtr hWnd = new WindowInteropHelper(window).Handle;
            
            // Unlike the glass methods, a missing HWND is silently ignored here.
            if (hWnd == IntPtr.Zero)
                return;

            HwndSource.FromHwnd(hWnd).CompositionTarget.BackgroundColor = colorval.Color;

        }

        public const int WM_NCCALCSIZE = 0x0083;
        public const int WM_DWMCOMPOSITIONCHANGED = 0x031E;

        public bool IsCompositionEnabled {
            get { return (bool)this.GetValue(IsCompositionEnabledProperty); }
            // The instance setter writes through the key, so the read-only registration does not
            // stop code holding an instance from changing the value.
            set { SetValue(IsCompositionEnabledPropertyKey, value); }
        }

        public static readonly DependencyPropertyKey IsCompositionEnabledPropertyKey =
          DependencyProperty.RegisterReadOnly("IsCompositionEnabled", typeof(bool), typeof(DesktopWindowManager),
            new FrameworkPropertyMetadata(false));

        public static readonly DependencyProperty IsCompositionEnabledProperty =
          IsCompositionEnabledPropertyKey.DependencyProperty;
    }
}

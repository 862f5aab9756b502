using System.Windows;
using System.Windows.Input;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Media.Animation;
using System.Windows.Media;
using System.Windows.Interop;

using Yahoo.Shared;
using Yahoo.SharedWPF;

using System.Runtime.InteropServices;
using Yahoo.Messenger.SelreVio.Preferences;
using System;

namespace Yahoo.Messenger.SelreVio
{
	public class BaseWindow : Window, INotifyPropertyChanged
	{
		#region INotifyPropertyChanged Members

		public event PropertyChangedEventHandler PropertyChanged;

		protected void RaisePropertyChanged(string propName)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propName));
		}
		#endregion

		static BaseWindow()
		{
			CommandManager.RegisterClassCommandBinding(typeof(BaseWindow), new CommandBinding(YmAppCommands.OpenUrl, OpenUrl_Execute));
			CommandManager.RegisterClassCommandBinding(typeof(FrameworkElement), new CommandBinding(YmAppCommands.OpenUrlWithCookieReset, OpenUrl_Execute));
			CommandManager.RegisterClassCommandBinding(typeof(BaseWindow), new CommandBinding(BaseWindowCommands.Maximize, MaximizeWindow_Execute));
			CommandManager.RegisterClassCommandBinding(typeof(BaseWindow), new CommandBinding(BaseWindowCommands.Minimize, MinimizeWindow_Execute));
			CommandManager.RegisterClassCommandBinding(typeof(BaseWindow), new CommandBinding(BaseWindowCommands.CloseWindow, CloseWindow_Execute));
			CommandManager.RegisterClassCommandBinding(typeof(BaseWindow), new CommandBinding(YmAppCommands.SwitchSkins, SwitchSkins_Execute));
			CommandManager.RegisterClassCommandBinding(typeof(BaseWindow), new CommandBinding(SearchManager.Search, DoSearch_Execute));
			CommandManager.RegisterClassCommandBinding(typeof(BaseWindow), new CommandBinding(SearchManager.EmptySearch, DoEmptySearch_Execute));
			CommandManager.RegisterClassCommandBinding(typeof(BaseWindow), new CommandBinding(YmAppCommands.GarbageCollect, GarbageCollect_Execute));
			CommandManager.RegisterClassInputBinding(typeof(BaseWindow), new InputBinding(YmAppCommands.GarbageCollect, KeyBindingHelper.GenerateKeyGesture("GarbageCollectShortcut")));
			CommandManager.RegisterClassCommandBinding(typeof(BaseWindow), new CommandBinding(YmAppCommands.ToggleLogging, ToggleLogging_Execute));
			CommandManager.RegisterClassInputBinding(typeof(BaseWindow), new InputBinding(YmAppCommands.ToggleLogging, KeyBindingHelper.GenerateKeyGesture("ToggleLogShortcut")));

		}

		public BaseWindow()
		{
			Background = Brushes.Transparent;
			ResizeMode = ResizeMode.CanResizeWithGrip;
			this.SnapsToDevicePixels = true;
			this.FocusVisualStyle = null;
			this.SizeChanged += new SizeChangedEventHandler(OnResize);
			WindowStyle = WindowStyle.None;
			AllowsTransparency = false; // little trick for popups to hide on deactivate			
			hookCallbackDelegate = new Win32.HookProc(HookCallbackFunction); // part of workaround for hotkeys
			DWMchanged = false;
		}

		private Win32.HookProc hookCallbackDelegate;
		private bool _DWMchanged;

		public bool DWMchanged
		{
			get { return _DWMchanged; }
			set { _DWMchanged = value; }
		}

		protected override void OnSourceInitialized(EventArgs e)
		{
			HwndSource src = PresentationSource.FromVisual(this) as HwndSource;
			if (src != null)
				src.AddHook(new HwndSourceHook(DWMMessageProc));
			base.OnSourceInitialized(e);
		}

		private const int WM_DWMCOMPOSITIONCHANGED = 0x031E;

		private IntPtr DWMMessageProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool bHandled)
		{
			IntPtr retval = IntPtr.Zero;
			switch (msg)
			{
				case WM_DWMCOMPOSITIONCHANGED:
					DWMchanged = true;
					// Is DWM Composition Enabled?
					DesktopWindowManager.Current.IsCompositionEnabled = DesktopWindowManager.DwmIsCompositionEnabled();

					// if so, then blur the window
					if (DesktopWindowManager.Current.IsCompositionEnabled)
					{
						DesktopWindowManager.BlurClientArea(this, new Thickness(-1));
					}
					bHandled = true;
					break;
				default:
					break;
			}
			return retval;
		}


		private int HookCallbackFunction(int code, IntPtr wParam, IntPtr lParam)
		{
			switch (code)
			{
				case 5:
					Win32.UnhookWindowsHookEx(hook);
					return 1;
			}
			return Win32.CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
		}

		private IntPtr hook;

		public void ShowNoActivate()
		{
			//we have this weird hook thing to workaround the CBT proc!

			//experimental fix to allow contextpopup window 
			//from avatar control 
			//to not steal focus from main window 
			hook = Win32.SetWindowsHookEx(Win32.HookType.WH_CBT, hookCallbackDelegate, IntPtr.Zero, (UInt32)AppDomain.GetCurrentThreadId());
			Show();
		}

		public event EventHandler DragMoveComplete;

		protected virtual void OnDragMoveComplete()
		{ }

		private void RaiseDragMoveComplete()
		{
			OnDragMoveComplete();
			if (DragMoveComplete != null)
				DragMoveComplete(this, new EventArgs());
		}


		public void CenterOnScreen()
		{
			CenterOnScreen(true, true);
		}

		//Sets the top-left of the window to position it in the middle of the "work area" 
		//(which is desktop area without the task bar or docked windows)
		public void CenterOnScreen(bool h, bool v)
		{
			if (!this.IsLoaded
				|| (!h && !v))
				return;

			Rect workArea = SystemParameters.WorkArea;

			Size size;

			if (this.ActualWidth == 0 || this.ActualHeight == 0)
			{
				this.Measure(new Size(1000, 1000));
				size = this.DesiredSize;  //in case we happen to run into the fun situation that we haven't been laid out yet.
			}
			else
				size = new Size(this.ActualWidth, this.ActualHeight);

			if (h)
			{
				this.Left = (workArea.Width - size.Width) / 2;
			}
			if (v)
				this.Top = (workArea.Height - size.Height) / 2;
		}

		public void ShowRestored()
		{
			this.Show();
			if (this.WindowState == WindowState.Minimized)
				this.WindowState = WindowState.Normal;
		}

		/// <summary>
		/// Capture resize and refresh region
		/// this is critical to ensure that flash windows deal gracefully with resizing
		/// they will (en masse) apply their rounded corner clip
		/// otherwise they flop back to ugly rectangle corners
		/// see: http://www.msfn.org/board/lofiversion/index.php/t140514.html
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public void OnResize(object sender, SizeChangedEventArgs e)
		{
			WindowInteropHelper wih = new WindowInteropHelper(this);
			if (wih == null)
				Console.WriteLine("wih is null");
			else
			{
				IntPtr hwnd = wih.Handle;
			}

			if (_dpiXAdjust == 0)
			{
				//get our dpi adjustment factor
				_dpiXAdjust = WpfUtils.getDpiX() / 96;
				_dpiYAdjust = WpfUtils.getDpiY() / 96;
			}

			if (this.ActualWidth == 0 || this.ActualHeight == 0)
			{
				Trace.WriteLineIf(OSUtils.TraceSwitch.TraceError, String.Format("{0} onResize, w,h=({1},{2})", this.Title, this.ActualWidth, this.ActualHeight));
			}

			//now some wizardry:
			//produce a clip region from a rounded rect
			//using the actual dimensions of our main window.
			IntPtr rgn = CreateRoundRectRgn(0, 0,
				(int)(this.ActualWidth * _dpiXAdjust),
				(int)(this.ActualHeight * _dpiYAdjust),
				2, 2);

			//use pinvoke call to apply (recalculate) a region to our winHandle
			SetWindowRgn(wih.Handle, rgn, true);
		}

		#region DllImports
		[DllImport("User32.dll")]
		static extern int SetWindowRgn(IntPtr hWnd, IntPtr hRgn, bool bRedraw);

		[DllImport("gdi32.dll")]
		static extern IntPtr CreateRoundRectRgn(int x1, int y1, int x2, int y2,
			 int cx, int cy);
		#endregion

		new public void DragMove()
		{
			if (Mouse.LeftButton == MouseButtonState.Pressed)
			{
				base.DragMove();
				RaiseDragMoveComplete();
			}

		}

		new public void Close()
		{
			Close(true);
		}

		public void Close(bool bCheckAppShutdown)
		{
			if (!IsClosed)
			{
				if (!bCheckAppShutdown)
				{
					_causesAppShutdownOverride = true;
				}

				base.Close();
			}
		}

		// This forces the child class to call up and we guarantee that the following code is always run that notes which windows are opened/closed in the app.
		protected override void OnClosed(EventArgs e)
		{
			IsClosed = true;

			base.OnClosed(e);

			if (_causesAppShutdownOverride)
			{
				_causesAppShutdownOverride = false;
			}
			else if (CausesAppShutdown)
			{
				Application.Current.Shutdown();
			}
		}

		#region Command Implementation
		protected static void SwitchSkins_Execute(object sender, ExecutedRoutedEventArgs e)
		{
			// Only "normal" level skins are selectable through this screen. Other skins may be loaded programmatically.
			int iSelect = 0;

			if (!int.TryParse(e.Parameter as string, out iSelect))
				iSelect = 0;

			if (iSelect >= 0 && iSelect < SkinManager.Current.Count)
			{
				SkinManager.Current.CurrentSkin = SkinManager.Current[iSelect];
			}
		}

		//bugid  1679240 [Search] MW-to-FW search adjustment
		protected static void DoSearch_Execute(object sender, ExecutedRoutedEventArgs e)
		{
			if (Application.Current.Properties.Contains(typeof(SearchManager).Name))
			{
				// tell the search manager to commence search.
				(Application.Current.Properties[typeof(SearchManager).Name] as SearchManager).DoSearch();
			}
		}

		protected static void ToggleLogging_Execute(object sender, ExecutedRoutedEventArgs e)
		{
			bool isLoggingOn = DiagnosticsPrefs.Instance.DiabloLogFile == "";

			if (isLoggingOn)
			{
				string path = DiagnosticsPrefs.Instance.TurnOnAllLoggingSettings();
				DiagnosticsPrefs.Instance.ActivateLoggingSettings();

				// Open the log file so the user can see it while it records.
				Win32.ShellExecute(IntPtr.Zero, "open", path, "", "", Win32.ShowCommands.SW_SHOWNORMAL);
				MessageBox.Show("Logging turned on.");
			}
			else
			{
				DiagnosticsPrefs.Instance.TurnOffAllLoggingSettings();
				DiagnosticsPrefs.Instance.ActivateLoggingSettings();
				MessageBox.Show("Logging turned off.");
			}
		}


		protected static void GarbageCollect_Execute(object sender, ExecutedRoutedEventArgs e)
		{
			Process p = Process.GetCurrentProcess();

			// Display the pre-collection stats.
			string preCollect = "Managed Memory: " + GC.GetTotalMemory(false) + "\r\n" +
							 "Working Set: " + p.PrivateMemorySize64 + "\r\n";

			GC.Collect();
			GC.WaitForPendingFinalizers();

			// Can't trust garbage collection stats. Refresh current process.
			p.Refresh();

			// And display the post-collection stats.
			string postCollect = "Managed Memory: " + GC.GetTotalMemory(false) + "\r\n" +
							 "Working Set: " + p.PrivateMemorySize64 + "\r\n";

			MessageBox.Show("Garbage has been collected.\r\nBefore:\r\n" + preCollect + "\r\nAfter: \r\n" + postCollect);
		}

		protected static void DoSearch_ExecuteCanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			bool fCan = false;
			if (Application.Current.Properties.Contains(typeof(SearchManager).Name))
			{
				fCan = ((Application.Current.Properties[typeof(SearchManager).Name] as SearchManager).SearchTerm.Length > 0);
			}
			e.CanExecute = fCan;
		}

		protected static void DoEmptySearch_Execute(object sender, ExecutedRoutedEventArgs e)
		{
			if (Application.Current.Properties.Contains(typeof(SearchManager).Name))
			{
				SearchManager oSearchMgr = Application.Current.Properties[typeof(SearchManager).Name] as SearchManager;
				oSearchMgr.SearchTerm = "";
				oSearchMgr.DoSearch();
			}
		}

		protected static void MaximizeWindow_Execute(object sender, ExecutedRoutedEventArgs e)
		{
			if (sender is Window && e.Parameter is bool)
			{
				Window w = sender as Window;
				bool b = (bool)e.Parameter;

				w.WindowState = b ? WindowState.Maximized : WindowState.Normal;
			}
		}

		protected static void MinimizeWindow_Execute(object sender, ExecutedRoutedEventArgs e)
		{
			if (sender is Window)
			{
				Window w = sender as Window;
				w.WindowState = WindowState.Minimized;
			}
		}

		protected virtual bool UserApprovesClose()
		{
			return true;
		}
		protected static void CloseWindow_Execute(object sender, ExecutedRoutedEventArgs e)
		{
			BaseWindow w = sender as BaseWindow;
			if (w != null && w.UserApprovesClose())
			{
				w.Close();
			}
		}

		protected static void OpenUrl_Execute(object sender, ExecutedRoutedEventArgs e)
		{
			Uri uri = null;
			string strUrl = null;
			if (e.Parameter is Uri)
			{
				Uri tmpUri = e.Parameter as Uri;
				if (!tmpUri.IsAbsoluteUri)
					return;
				strUrl = tmpUri.AbsoluteUri;
			}
			else if (e.Parameter is string)
				strUrl = e.Parameter as string;

			if (!string.IsNullOrEmpty(strUrl))
			{
				if (e.Command == YmAppCommands.OpenUrlWithCookieReset)
				{
					strUrl = string.Format("{0}{1}", SessionManager.Current.ResetCookieUrl, Uri.EscapeDataString(strUrl));
				}
				if (!Uri.TryCreate(strUrl, UriKind.Absolute, out uri))
					return;

				if (uri != null)
				{
					System.Diagnostics.Debug.WriteLine("Launching: " + uri.AbsoluteUri);
					Win32.ShellExecute(IntPtr.Zero, "open", uri.AbsoluteUri, "", "", Win32.ShowCommands.SW_SHOWNORMAL);
					e.Handled = true;
				}
			}

		}
		#endregion Command Implementation

		public bool CausesAppShutdown
		{
			get
			{
				return _causesAppShutdown;
			}
			set
			{
				if (_causesAppShutdown != value)
				{
					_causesAppShutdown = value;
				}
			}
		}
		private bool _causesAppShutdown;

		private bool _causesAppShutdownOverride;

		public bool IsClosed
		{
			get
			{
				return _isClosed;
			}
			set
			{
				if (_isClosed != value)
				{
					_isClosed = value;
				}
			}
		}
		private bool _isClosed;

		protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
		{
			base.OnMouseLeftButtonDown(e);
			DragMove();
		}

		double _dpiXAdjust = 0;
		double _dpiYAdjust = 0;
	}
}

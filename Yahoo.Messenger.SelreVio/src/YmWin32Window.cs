using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Yahoo.Shared;

namespace Yahoo.Messenger.SelreVio
{
	public class YmWin32Window : DependencyObject
	{
		private HwndSource _testHwnd;
		private HwndSource _theHwndSource;
		private HwndSourceParameters _parameters;
		private bool _bCanActivate;
		private bool _bCanFocus;
		private double _width = 100;
		private double _height = 100;
		private double _top;
		private double _left;
		private UIElement _content;
		private ContentPresenter _contentPresenter;
		private Window _owner;

		public YmWin32Window()
		{
			this._parameters = new HwndSourceParameters("YmWin32Window");
			this._parameters.WindowName = "Yahoo! Messenger";
			this._parameters.Width = (int)this.Width;
			this._parameters.Height = (int)this.Height;
			this._parameters.PositionX = (int)(this.Left + this.Width + 10);
			this._parameters.PositionY = (int)(this.Top);

			this._parameters.WindowStyle = this._parameters.WindowStyle & ~(int)Win32.WS.WS_VISIBLE;
			this._parameters.ExtendedWindowStyle = this._parameters.ExtendedWindowStyle & ~(int)Win32.WS_EX.WS_EX_APPWINDOW | (int)Win32.WS_EX.WS_EX_NOACTIVATE;

			this._parameters.UsesPerPixelOpacity = true;

			this.ContentHost = new ContentPresenter();
		}
		
		public IntPtr WinProcHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
		{
			if (msg == (int)Win32.WM.WM_CLOSE)
			{
				this._theHwndSource.RemoveHook(new HwndSourceHook(this.WinProcHook));
				this._theHwndSource.Dispose();
				this._theHwndSource = null;
				handled = true;
			}
			else if (msg == (int)Win32.WM.WM_ACTIVATE)
			{
				this.OnActivated();
			}
			
			return IntPtr.Zero;
		}

		public double Top
		{
			get { return this._top; }
			set 
			{ 
				this._top = value; 
				this._parameters.PositionY = (int)this._top;
				this.RepositionWindow();
			}
		}
		public double Left 
		{
			get { return this._left; }
			set 
			{ 
				this._left = value;
				this._parameters.PositionX = (int)this._left; 
				this.RepositionWindow();
			}
		}

		public double Width
		{
			get { return this._width; }
			set
			{
				this._width = value;
				this._parameters.Width = (int)this._width;
				this.ResizeWindow();
			}
		}

		public double Height
		{
			get { return this._height; }
			set
			{
				this._height = value;
				this._parameters.Height = (int)this._height;
				this.ResizeWindow();
			}
		}

		private void RepositionWindow()
		{
			if (this._theHwndSource != null)
			{
				Win32.SetWindowPos(this._theHwndSource.Handle, Win32.HWND_TOP, (int)this._left, (int)this._top, 0, 0, Win32.SwpFlags.SWP_NOACTIVATE | Win32.SwpFlags.SWP_NOSIZE);
			}
		}

		private void ResizeWindow()
		{
			if (this._theHwndSource != null)
			{
				Win32.SetWindowPos(this._theHwndSource.Handle, Win32.HWND_TOP, 0, 0, (int)this._width, (int)this._height, Win32.SwpFlags.SWP_NOACTIVATE | Win32.SwpFlags.SWP_NOMOVE);
			}
		}

		private void ForceWindowToTop()
		{
			if (this._theHwndSource != null)
			{
				Win32.SetWindowPos(this._theHwndSource.Handle, Win32.HWND_TOPMOST, (int)this._left, (int)this._top, 0, 0, Win32.SwpFlags.SWP_NOACTIVATE | Win32.SwpFlags.SWP_NOSIZE);
			}
		}

		public object Content
		{
			get { return this._content; }
			set 
			{
				if (value is UIElement)
				{
					this._content = value as UIElement;
					if (this._theHwndSource != null)
					{
						if (this._theHwndSource.RootVisual != null)
						{
							(this._theHwndSource.RootVisual as ContentPresenter).Content = this._content;
						}
					}
				}
			}
		}

		public ContentPresenter ContentHost
		{
			get { return this._contentPresenter; }
			set 
			{ 
				if (value != null)
				{
					this._contentPresenter = value; 
				}
			}
		}

		public void CreateHwndSource()
		{
			if (this._theHwndSource != null)
			{
				this._theHwndSource.RemoveHook(new HwndSourceHook(this.WinProcHook));
				this._theHwndSource = null;
			}

			if (this.Content != null)
			{
				this._parameters.Height = (int)(this.Content as FrameworkElement).Height;
				this._parameters.Width = (int)(this.Content as FrameworkElement).Width;
			}
			else
			{
				this._parameters.Height = 85;
				this._parameters.Width = 300;
			}

			this._theHwndSource = new HwndSource(this._parameters);
			this._theHwndSource.AddHook(new HwndSourceHook(this.WinProcHook));
			this._theHwndSource.RootVisual = this.ContentHost;

			this.OnSourceInitialized(EventArgs.Empty);
		}

		public void Show(Win32.ShowCommands command)
		{
			if (this._theHwndSource == null)
			{
				this.CreateHwndSource();
			}

			if (this._theHwndSource.IsDisposed)
			{
				Console.WriteLine("YmWin32Window HwndSource is disposed; can't show");
				return;
			}

			this._theHwndSource.SizeToContent = SizeToContent.WidthAndHeight;
			if (this._theHwndSource.RootVisual == null)
			{
				this._theHwndSource.RootVisual = this.ContentHost;
			}
			if (this.ContentHost.ContentTemplate == null && this.ContentHost.Content == null)
			{
				this.ContentHost.Content = this.Content;
			}
			Win32.ShowWindow(this._theHwndSource.Handle, command);
		}

		public void Show()
		{
			this.Show(Win32.ShowCommands.SW_SHOWNA);
		}

		public void Hide()
		{
			if (this._theHwndSource != null)
			{
				Win32.ShowWindow(this._theHwndSource.Handle, Win32.ShowCommands.SW_HIDE);
			}
		}

		public void Close()
		{
			if (this._theHwndSource != null)
			{
				Win32.CloseWindow(this._theHwndSource.Handle);
			}
		}

		public Window Owner
		{
			get { return this._owner; }
			set
			{
				if (this._owner != value)
				{
					if (this._owner != null)
					{
						this._owner.Activated -= new EventHandler(Owner_Activated);
					}
					
					this._owner = value;

					if (this._owner != null)
					{
						this._owner.Activated += new EventHandler(Owner_Activated);
						WindowInteropHelper wih = new WindowInteropHelper(this._owner);
						if (wih != null)
						{
							this._parameters.ParentWindow = wih.Handle;
						}
					}
				}
			}
		}

		private void Owner_Activated(object sender, EventArgs e)
		{
			this.RepositionWindow();
		}

		public event EventHandler SourceInitialized;
		protected virtual void OnSourceInitialized(EventArgs e)
		{
			this.RaiseSourceInitialized();
		}
		private void RaiseSourceInitialized()
		{
			if (this.SourceInitialized != null)
			{
				this.SourceInitialized(this, new EventArgs());
			}
		}

		public event EventHandler Activated;
		protected virtual void OnActivated()
		{
			this.RaiseActivated();
		}
		private void RaiseActivated()
		{
			if (this.Activated != null)
			{
				this.Activated(this, new EventArgs());
			}
		}
		
		public event System.ComponentModel.CancelEventHandler Closing;
		protected virtual void OnClosing(System.ComponentModel.CancelEventArgs e)
		{
			this.RaiseClosing();
		}
		private void RaiseClosing()
		{
			if (this.Closing != null)
			{
				this.Closing(this, new System.ComponentModel.CancelEventArgs());
			}
		}
	}
}

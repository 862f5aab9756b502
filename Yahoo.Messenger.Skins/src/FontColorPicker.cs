/*
 * Lets the user pick a font colour from a fixed palette and exposes it as CurrentBrush, which
 * binds two-way by default. A swatch click writes its brush into CurrentBrush, and any change to
 * that property, whether from a click, a binding or code, raises ColorChanged carrying the new
 * brush.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.ComponentModel;
using System.Windows.Input;
using System.Windows.Shapes;

namespace Yahoo.Messenger.Skins
{
	public partial class FontColorPickerControl : UserControl, INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;
		protected void RaisePropertyChanged(string propName)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propName));
		}

		public FontColorPickerControl()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Defaults to black; the callback runs only when the value really changes.
		/// </summary>
		public static readonly DependencyProperty CurrentBrushProperty = DependencyProperty.Register("CurrentBrush",
			typeof(Brush),
			typeof(FontColorPickerControl),
			new FrameworkPropertyMetadata(Brushes.Black, 
				FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
				(obj, args) => (obj as FontColorPickerControl).RaiseColorChanged()));

		public Brush CurrentBrush
		{
			get { return (Brush)GetValue(CurrentBrushProperty); }
			set { SetValue(CurrentBrushProperty, value); }
		}

		private void RaiseColorChanged()
		{
			if (ColorChanged != null)
				ColorChanged(this, new ColorChangedEventArgs(CurrentBrush));
		}

		public event EventHandler<ColorChangedEventArgs> ColorChanged;

		/// <summary>
		/// Template swatches are Rectangles whose Fill is a palette brush; any other Control sender
		/// gives its Background instead.
		/// </summary>
		private void Swatch_LeftButtonDown(object sender, MouseButtonEventArgs e)
		{           
			if(sender is Rectangle)
				CurrentBrush = (sender as Rectangle).Fill;
			else if (sender is Control)
				CurrentBrush = (sender as Control).Background;
		}

		/// <summary>
		/// Clearing and then restoring fires ColorChanged twice, first with null and then with the
		/// unchanged brush, which re-announces the current colour.
		/// </summary>
		private void Automatic_Clicked(object sender, RoutedEventArgs e)
		{
			Brush brush = CurrentBrush;
			CurrentBrush = null; 
			CurrentBrush = brush; 
		}
	}

	public class ColorChangedEventArgs : EventArgs
	{
		private Brush _brush;
		public ColorChangedEventArgs(Brush brush)
		{
			this.Brush = brush;
		}
		public Brush Brush
		{
			get { return _brush; }
			set
			{
				if (_brush != value)
					_brush = value;
			}
		}
	}
}

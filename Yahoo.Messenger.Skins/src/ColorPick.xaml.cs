/*
 * The window-colour popup of YmDefaultBaseWindow: FontColorPickerControl's palette, whose pick
 * becomes CurrentBrush. CurrentBrush binds two-way by default, so a window's BackgroundBrush follows
 * it and it follows the window's.
 */
using System.Windows;
using System.Windows.Media;
using Yahoo.Messenger.SelreVio;

namespace Yahoo.Messenger.Skins
{
    public partial class ColorPick : PopupControl
    {
        public static readonly DependencyProperty CurrentBrushProperty = DependencyProperty.Register("CurrentBrush", typeof(Brush), typeof(ColorPick),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public ColorPick()
        {
            InitializeComponent();
        }

        public Brush CurrentBrush
        {
            get { return (Brush)GetValue(CurrentBrushProperty); }
            set { SetValue(CurrentBrushProperty, value); }
        }
    }
}

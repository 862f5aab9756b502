/*
 * Wraps FontColorPickerControl fp in a popup. Any colour change closes the popup, and CurrentBrush
 * reads the chosen brush straight from fp.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Markup;
using Yahoo.Messenger.SelreVio;

namespace Yahoo.Messenger.Skins
{
    /// <summary>
    /// Interaction logic for FontColorPick.xaml
    /// </summary>
    public partial class FontColorPick : Yahoo.Messenger.SelreVio.PopupControl
    {
        public FontColorPick()
        {
            InitializeComponent();
            // fp exists only after InitializeComponent, so the subscription must come after it.
            fp.ColorChanged += new EventHandler<ColorChangedEventArgs>(fp_ColorChanged);
        }

        void fp_ColorChanged(object sender, ColorChangedEventArgs e)
        {
            // Closing on every ColorChanged allows one pick per opening; callers then read
            // CurrentBrush.
            IsOpen = false;
        }

        /// <summary>
        /// Gets the current brush that the user has picked or selected. This property is actually the CurrentBrush property of the
        /// FontColorPickerControl.
        /// </summary>
        public Brush CurrentBrush
        {
            get
            {
                return fp.CurrentBrush;
            }
        }
    }
}

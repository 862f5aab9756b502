/*
 * Hosts a FontPicker fp and forwards the TextBox dependency property to it, both at initialisation
 * and whenever the property changes. It also tracks a colour picker. A FontColorPickerControl that
 * loads gets ColorChanged and Unloaded handlers, and unloading removes both. A colour change
 * returns focus to the text box and clears IsShowingColorPicker.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Yahoo.Messenger.SelreVio;

namespace Yahoo.Messenger.Skins
{
    /// <summary>
    /// Interaction logic for FontPick.xaml
    /// </summary>
    public partial class FontPick : Yahoo.Messenger.SelreVio.PopupControl 
    {
        bool _isShowingColorPicker;

        public FontPick()
        {
            InitializeComponent();
        }

        protected override void OnInitialized(EventArgs e)
        {            
            base.OnInitialized(e);
            // Copies any TextBox value set while fp was still null, since the change callback
            // skips fp in that case.
            fp.TextBox = TextBox;
        }

        #region TextBox property
        public static readonly DependencyProperty TextBoxProperty = DependencyProperty.Register(
            "TextBox",                  // The name of the property
            typeof(RichTextBox),       // The property type
            typeof(FontPick),       // This property is being registered with
                                        // this type

            // Providing default metadata for the property
            new UIPropertyMetadata(
                null,                   // Default value
                (obj, args) => 
                {
                    // Static callback: it casts the owner and forwards the new RichTextBox to its
                    // fp, doing nothing if fp is not yet created.
                    FontPick fontPick = (FontPick)obj;
                    if(fontPick.fp != null)
                        fontPick.fp.TextBox= (RichTextBox)args.NewValue;                    
                })

        );

        // Property wrapper
        public RichTextBox TextBox
        {
            get { return (RichTextBox)GetValue(TextBoxProperty); }
            set { SetValue(TextBoxProperty, value); }
        }
        #endregion
         
        private void FontColorPicker_Loaded(object sender, RoutedEventArgs e)
        {
            FontColorPickerControl fcp = sender as FontColorPickerControl;
            // Handlers are added on each Loaded and removed on Unloaded, so a control that is
            // loaded again gets them once, not twice.
            fcp.Unloaded += new RoutedEventHandler(FontColorPicker_Unloaded);
            fcp.ColorChanged += new EventHandler<ColorChangedEventArgs>(FontColorPicker_ColorChanged);
        }

        void FontColorPicker_ColorChanged(object sender, ColorChangedEventArgs e)
        {
            // Focus is attempted only when a text box is set and can take focus; the picker is
            // marked hidden either way.
            if (this.fp.TextBox != null && this.fp.TextBox.Focusable)
                this.fp.TextBox.Focus();
            IsShowingColorPicker = false;
        }

        void FontColorPicker_Unloaded(object sender, RoutedEventArgs e)
        {
            FontColorPickerControl fcp = sender as FontColorPickerControl;
            fcp.Unloaded -= new RoutedEventHandler(FontColorPicker_Unloaded);
            fcp.ColorChanged -= new EventHandler<ColorChangedEventArgs>(FontColorPicker_ColorChanged);
        }

        public bool IsShowingColorPicker 
        {
            get { return _isShowingColorPicker; }
            set
            {
                // PropertyChanged is raised only on an actual change, so setting false twice
                // notifies once.
                if(_isShowingColorPicker != value)
                {
                    _isShowingColorPicker = value;
                    RaisePropertyChanged("IsShowingColorPicker");
                }
            }
        }         
    }
}

/*
 * Lets the user choose how their display picture is shown, previewing each choice live and
 * committing it when the popup closes. Each radio button's Tag string is parsed to a DisplayType
 * and pushed to the current user's PreviewDisplayType as soon as it is checked. Browse sets a
 * custom image file, which is previewed the same way. OnOpened snapshots the user's current type
 * and file as the originals. OnClosed compares the working values against those originals and
 * writes back only what changed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Yahoo.Messenger.SelreVio;
using YMAOManaged;

namespace Yahoo.Messenger.Skins
{
    /// <summary>
    /// Interaction logic for DisplayImageChooser.xaml
    /// </summary>
    public partial class DisplayImageChooser : Yahoo.Messenger.SelreVio.PopupControl 
    {
        /// <summary>
        /// Working values, updated as the user picks; the two original fields below keep the values
        /// read when the popup opened.
        /// </summary>
        DisplayType _displayType = DisplayType.DISPLAY_NONE;
        DisplayType _originalDisplayType = DisplayType.DISPLAY_NONE;
        string _customDisplayImageFile = string.Empty;
        string _originalCustomDisplayImageFile = string.Empty;

        /// <summary>
        /// Exposed through DisplayImage; its UriString receives the file path on open and after
        /// each successful Browse.
        /// </summary>
        Yahoo.SharedWPF.ImageSourceHelper _displayImageSource = new Yahoo.SharedWPF.ImageSourceHelper();

        public DisplayImageChooser()
        {
            InitializeComponent();
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
        }

        protected override void OnOpened(EventArgs e)
        {
            base.OnOpened(e);

            // Chained assignment gives the working and original values the same starting point, so
            // closing without touching anything counts as unchanged.
            _originalDisplayType = _displayType = SessionManager.Current.CurrentUser.DisplayType;
            _originalCustomDisplayImageFile = _customDisplayImageFile = DisplayImage.UriString = SessionManager.Current.CurrentUser.CustomDisplayImageFile;

            // Starts at radio_NoImage, so any DisplayType other than IMAGE or AVATAR shows "Show
            // no picture".
            RadioButton radio = radio_NoImage;
            switch (SessionManager.Current.CurrentUser.DisplayType)
            {
                case DisplayType.DISPLAY_IMAGE:
                    radio = radio_ShowImage;
                    break;
                case DisplayType.DISPLAY_AVATAR:
                    radio = radio_ShowAvatar;
                    break;                
            }
            // Checking raises RadioButton_Checked through the style's EventSetter, which parses
            // the Tag and sets PreviewDisplayType again; for IMAGE, AVATAR or NONE that yields
            // the value just read.
            radio.IsChecked = true;
            radio.Focus();
        }

        protected override void OnClosed(EventArgs e)
        {
            // A new file or a new type counts as a change; e.g. opening on AVATAR and checking
            // "Show my picture" makes _displayType IMAGE, which differs from AVATAR.
            if (_customDisplayImageFile != _originalCustomDisplayImageFile || _displayType != _originalDisplayType)
            {
                if (SessionManager.Current.CurrentUser != null)
                {
                    // A new file for IMAGE is written as DisplayImageFile (which shows it); any
                    // other change is written as DisplayType.
                    if(_displayType == DisplayType.DISPLAY_IMAGE && _customDisplayImageFile != _originalCustomDisplayImageFile)
                        SessionManager.Current.CurrentUser.DisplayImageFile = _customDisplayImageFile;
                    else
                        SessionManager.Current.CurrentUser.DisplayType = _displayType;
                }
            }
            else if (SessionManager.Current.CurrentUser != null)
            {
                SessionManager.Current.CurrentUser.PreviewDisplayType = null;
                SessionManager.Current.CurrentUser.PreviewDisplayImageFile = null;
            }

            base.OnClosed(e);
        }

        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            // Each XAML Tag must spell a DisplayType member exactly, or Enum.Parse throws
            // ArgumentException.
            _displayType = (DisplayType)Enum.Parse(typeof(DisplayType), (sender as RadioButton).Tag as string);
            SessionManager.Current.CurrentUser.PreviewDisplayType = _displayType;
        }

        private void Button_DoubleClick(object sender, RoutedEventArgs e)
        {
            // Double-clicking picks an option and closes the popup in one gesture, and OnClosed
            // then commits the pick.
            IsOpen = false;
        }

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.CheckFileExists = true;
            dlg.CheckPathExists = true;
            string filters = "*.BMP;*.ICO;*.GIF;*.JPG;*.JPEG;*.PNG;*.TIF;*.TIFF";
            // The pattern list fills both {0} slots, once as visible text and once as the filter
            // pattern, giving "Image Files(*.BMP;…)|*.BMP;…|All files (*.*)|*.*".
            dlg.Filter = string.Format("Image Files({0})|{0}|All files (*.*)|*.*", filters);
            dlg.FilterIndex = 0;
            dlg.Multiselect = false;
            dlg.ValidateNames = true;

            // AutoClose is set to None for the dialog's lifetime and restored afterwards, and the
            // popup content is disabled meanwhile, so it takes no input while the modal dialog is
            // up.
            AutoCloseMode acm = AutoClose;
            AutoClose = AutoCloseMode.None;
            Child.IsEnabled = false;
            Nullable<bool> result = dlg.ShowDialog(Window.GetWindow(this));
            Child.IsEnabled = true;
            AutoClose = acm;
            // ShowDialog returns false or null on cancel; only true changes anything.
            if(result.HasValue && result.Value == true)
            {                                
                // Only the file is updated here; which radio is checked, and so _displayType, is
                // left as it is.
                _customDisplayImageFile = DisplayImage.UriString = dlg.FileName;                
                SessionManager.Current.CurrentUser.PreviewDisplayImageFile = _customDisplayImageFile;
            }
        }

        public Yahoo.SharedWPF.ImageSourceHelper DisplayImage
        {
            get { return _displayImageSource; }
        }
    }
}

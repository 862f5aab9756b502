/*
 * Shows the feedback button on load only when a per-user registry value holds a non-empty string,
 * passing it as the button's command parameter; otherwise the button keeps its markup visibility.
 */
namespace Yahoo.Messenger.Skins
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Automation;
    using Microsoft.Win32;

    public partial class WindowButtonsControl : UserControl
    {
        public WindowButtonsControl()
        {
            InitializeComponent();
        }

        private void FeedbackButton_Loaded(object sender, RoutedEventArgs e)
        {
            // Read-only open; a missing key returns null, leaving the button untouched.
            RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Yahoo\\MessengerForVista", false);
            if (key != null)
            {
                object value = key.GetValue("FeedbackUrl", string.Empty);
                key.Close();
                // A non-string value, such as a DWORD, is ignored.
                if (value is string)
                {
                    string feedbackUrl = (string)value;
                    if (!string.IsNullOrEmpty(feedbackUrl))
                    {
                        // Any ButtonBase works; other senders are skipped.
                        ButtonBase feedbackButton = sender as ButtonBase;
                        if (feedbackButton != null)
                        {
                            feedbackButton.CommandParameter = feedbackUrl;
                            feedbackButton.Visibility = Visibility.Visible;
                        }
                    }
                }
            }
        }
    }
}

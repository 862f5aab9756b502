/*
 * Hosts the conversation's text input area, whose layout (a button row, a toolbar and a multi-line
 * wrapping input box) lives entirely in its XAML. A smiley picked in the emoticon picker is typed
 * into the input as its code.
 */
using System.Windows;
using System.Windows.Controls;
using Yahoo.Messenger.SelreVio;

namespace Yahoo.Messenger.Skins
{
    /// <summary>
    /// Interaction logic for TextModeInputAreaControl.xaml
    /// </summary>
    public partial class TextModeInputAreaControl : UserControl
    {
        public TextModeInputAreaControl()
        {
            InitializeComponent();
        }

        void OnSmileyClick(object sender, RoutedEventArgs e)
        {
            Smiley smiley = (e.OriginalSource as FrameworkElement).DataContext as Smiley;
            if (smiley == null)
                return;
            theInputField.Selection.Text = smiley.RegexPattern;
            theInputField.CaretPosition = theInputField.Selection.End;
            theInputField.Focus();
        }
    }
}

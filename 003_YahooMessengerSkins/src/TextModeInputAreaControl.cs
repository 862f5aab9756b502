/*
 * Hosts the conversation's text input area, whose layout (a button row, a toolbar and a multi-line
 * wrapping input box) lives entirely in its XAML.
 */
using System.Windows;
using System.Windows.Controls;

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
    }
}

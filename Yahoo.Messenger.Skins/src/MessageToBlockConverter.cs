/*
 * Turns a chat message into a flow-document Block. A text message becomes a paragraph with a bold
 * sender header, colored by who sent it, followed by the message's own inline content. Typing
 * notices and other messages host the message object in a ContentPresenter so the skin's data
 * templates draw them. Historical messages yield null unless history is shown, and so does any
 * value that is not a Message.
 */
using System;
using System.Text;
using Yahoo.Messenger.SelreVio;
using System.Windows.Media;
using System.Windows;
using System.Windows.Documents;
using Yahoo.SharedWPF;
using System.Windows.Controls;
using Yahoo.SearchAPI;

namespace Yahoo.Messenger.Skins
{
    public class MessageToBlockConverter : System.Windows.Data.IValueConverter
    {
        #region Properties

        /// <summary>
        /// Each brush defaults to black and can be replaced where the converter is declared.
        /// </summary>
        private Brush _fgSelf = Brushes.Black;
        public Brush ForegroundSelf
        {
            get { return _fgSelf; }
            set { _fgSelf = value; }
        }

        private Brush _fgBuddy = Brushes.Black;
        public Brush ForegroundBuddy
        {
            get { return _fgBuddy; }
            set { _fgBuddy = value; }
        }

        private Brush _fgMessage = Brushes.Black;
        public Brush ForegroundMessage
        {
            get { return _fgMessage; }
            set { _fgMessage = value; }
        }

        /// <summary>
        /// Both flags are read only at conversion, so a change affects messages converted
        /// afterwards, not blocks already built.
        /// </summary>
        private bool _isShowingMessageHistory = false;
        public bool IsShowingMessageHistory
        {
            get { return _isShowingMessageHistory; }
            set { _isShowingMessageHistory = value; }
        }

        private bool _isShowingTimeStamps = false;
        public bool IsShowingTimeStamps
        {
            get { return _isShowingTimeStamps; }
            set { _isShowingTimeStamps = value; }
        }
        #endregion

        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            Block result = null;
            if (value is Message)
            {
                Message m = value as Message;
                // A historical message with IsShowingMessageHistory false returns null; a live
                // message always converts.
                if (!m.IsHistorical || IsShowingMessageHistory)
                {
                    {
                        if (m is TextMessage)
                        {
                            result = new Paragraph();
                            Paragraph p = result as Paragraph;
                            TextMessage text = m as TextMessage;
                            StringBuilder builder = new StringBuilder();
                            // Builds the header "Name (stamp) : " when timestamps are on and "Name
                            // : " when they are off.
                            builder.Append(text.Sender.DisplayText);
                            builder.Append(" ");
                            if (IsShowingTimeStamps)
                            {
                                builder.Append("(");
                                builder.Append(text.TimeStamp);
                                builder.Append(") ");
                            }
                            builder.Append(": ");
                            p.Inlines.Add(new Bold(new Run(builder.ToString())));
                            // Compares the sender with the current session's user: own messages
                            // get ForegroundSelf, all others ForegroundBuddy.
                            p.Inlines.LastInline.Foreground = text.Sender != SessionManager.Current.CurrentUser ? ForegroundBuddy : ForegroundSelf;
                            p.Inlines.Add(text.GetXamlMessage());
                            // LastInline is now the message body just added, so only the body gets
                            // ForegroundMessage and the header keeps its own brush.
                            p.Inlines.LastInline.Foreground = ForegroundMessage;
                        }
                        else if (m is IsTypingMessage)
                        {
                            result = new Paragraph();
                            Paragraph p = result as Paragraph;
                            ContentPresenter container = new ContentPresenter();
                            container.HorizontalAlignment = HorizontalAlignment.Stretch;
                            container.VerticalAlignment = VerticalAlignment.Top;
                            container.Content = m;
                            // The InlineUIContainer inside a Paragraph lets the typing notice flow
                            // like text, while unrecognized messages get a whole BlockUIContainer.
                            p.Inlines.Add(new InlineUIContainer(container));
                        }
                        else // Unrecognized message.
                            result = new BlockUIContainer(new ContentPresenter() { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Top, Content = m });
                    }
                }
            }
            return result;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
        #endregion
    }
}

/*
 * Turns a tab's ConversationWindowModes into the window size that mode wants, from the size table
 * of ConversationWindow.GetSizeForMode.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Yahoo.Messenger.Skins
{
	public class ConversationModesToSizeConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return ConversationWindow.GetSizeForMode((ConversationWindowModes)value);
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return Binding.DoNothing;
		}
	}
}

/*
 * The body of a chat window: toolbar, voice, video and photo-sharing panes, the messages and the
 * input. Its DataContext is the ConversationWindow, whose class command bindings on this type take
 * the control as sender and call the members below to read, clear and focus the input.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using Yahoo.Messenger.SelreVio;

namespace Yahoo.Messenger.Skins
{
	public partial class ConversationAreaControl : UserControl
	{
		public ConversationAreaControl()
		{
			InitializeComponent();
		}

		RichTextBox Input { get { return textInput.theInputField; } }

		Conversation CurrentConversation
		{
			get
			{
				ConversationWindow cw = DataContext as ConversationWindow;
				return cw != null && cw.CurrentConversationInfo != null ? cw.CurrentConversationInfo.SourceConversation : null;
			}
		}

		public void FocusInputArea()
		{
			Input.Focus();
		}

		/// <summary>The input as YML (fonts, colours and smiley codes kept).</summary>
		public string GetTextAsYml()
		{
			return (string)YmlToXamlConverter.Instance.ConvertBack(Input.Document, typeof(string), null, CultureInfo.CurrentCulture);
		}

		/// <summary>The input as plain text, without the trailing line break a RichTextBox always has.</summary>
		public string GetTextAsText()
		{
			return new TextRange(Input.Document.ContentStart, Input.Document.ContentEnd).Text.TrimEnd('\r', '\n');
		}

		public void ClearTextInput()
		{
			Input.Document.Blocks.Clear();
		}

		/// <summary>Shows the text in a tooltip above the input until the next click elsewhere.</summary>
		public void ShowInputBoxTooltip(string text)
		{
			ToolTip tt = new ToolTip();
			tt.Content = text;
			tt.PlacementTarget = Input;
			tt.Placement = PlacementMode.Top;
			tt.StaysOpen = false;
			tt.IsOpen = true;
		}

		/// <summary>Typing in the input tells the other party that this user is typing.</summary>
		void Input_TextChanged(object sender, TextChangedEventArgs e)
		{
			Conversation c = CurrentConversation;
			if (c != null && e.OriginalSource == Input && GetTextAsText().Length > 0)
				c.SendIsTypingMessage();
		}

		/// <summary>Queues the search result's photos as pending in the share (DoneAddingShareItems sends them).</summary>
		void AddShareItem_Click(object sender, RoutedEventArgs e)
		{
			Conversation c = CurrentConversation;
			if (c == null)
				return;
			foreach (PhotoSharingMessageData d in PhotoSharingMessageData.CreateFromObject((sender as FrameworkElement).DataContext))
			{
				d.IsPending = true;
				c.Photos.Add(d);
			}
		}
	}
}

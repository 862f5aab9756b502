/*
 * Starts a file transfer to a contact: BeginNewFileTransferCommand (executed with a DiabloUser) lets the
 * user pick files and offers them through the conversation's file-transfer channel. The offer then
 * appears in the chat as a FileTransferMessage; a failure is reported in a message box.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using Yahoo.Messenger.SelreVio;

namespace Yahoo.Messenger.Skins
{
	public static class FileTransferSessionControl
	{
		public static readonly ICommand BeginNewFileTransferCommand = new BeginNewFileTransfer();

		class BeginNewFileTransfer : ICommand
		{
			public event EventHandler CanExecuteChanged
			{
				add { CommandManager.RequerySuggested += value; }
				remove { CommandManager.RequerySuggested -= value; }
			}

			/// <summary>Only network contacts have a file-transfer channel.</summary>
			public bool CanExecute(object parameter)
			{
				DiabloUser user = parameter as DiabloUser;
				return user != null && user.BaseUser is YMAOManaged.YahooUser;
			}

			public void Execute(object parameter)
			{
				DiabloUser user = parameter as DiabloUser;
				if (!CanExecute(user))
					return;
				Conversation c = SessionManager.Current.Conversations.FindOrCreateConversation(user);
				OpenFileDialog dlg = new OpenFileDialog();
				dlg.Multiselect = true;
				if (dlg.ShowDialog() != true)
					return;
				YMAOManaged.YCPError error = new YMAOManaged.YCPError();
				if (c.FileTransferChannel != null)
					c.FileTransferChannel.sendFiles(dlg.FileNames, ref error);
				else
					error.errorCode = YMAOManaged.YCPErrorCode.YCPERROR_FAILED;
				if (error.Succeeded())
					return;
				string text = "Unable to send the files. Error: " + error.errorCode;
				if (!string.IsNullOrEmpty(error.errorString))
					text = SkinManager.loadStringFromSkinResourceDictionary(error.errorString, text);
				MessageBox.Show(text, SkinManager.loadStringFromSkinResourceDictionary("YahooMessengerForVista", "Yahoo! Messenger"));
			}
		}
	}
}

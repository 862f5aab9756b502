/*
 * Starts a file transfer to a contact: BeginNewFileTransferCommand (executed with a DiabloUser) lets the
 * user pick files and offers them through the conversation's file-transfer channel. The offer then
 * appears in the chat as a FileTransferMessage; a failure is reported in a message box. On the other
 * side, AcceptFileTransferCommand (executed with that message) accepts the offer, and the files are copied
 * to the receiver.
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
		public static readonly ICommand AcceptFileTransferCommand = new AcceptFileTransfer();

		class AcceptFileTransfer : ICommand
		{
			public event EventHandler CanExecuteChanged
			{
				add { CommandManager.RequerySuggested += value; }
				remove { CommandManager.RequerySuggested -= value; }
			}

			/// <summary>Only a received offer that is still ringing can be accepted.</summary>
			public bool CanExecute(object parameter)
			{
				FileTransferMessage m = parameter as FileTransferMessage;
				return m != null && !(m.Sender is DiabloMyself) && m.OriginalYMAOFileTransferMessage != null
					&& m.OriginalYMAOFileTransferMessage.session.inviteSessionState == YMAOManaged.InviteSessionState.AGENT_STATE_RINGING;
			}

			public void Execute(object parameter)
			{
				if (!CanExecute(parameter))
					return;
				YMAOManaged.IInviteSession session = ((FileTransferMessage)parameter).OriginalYMAOFileTransferMessage.session;
				YMAOManaged.YCPError error = new YMAOManaged.YCPError();
				session.channel.acceptSession(session, ref error);
			}
		}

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
				MessageBox.Show(text, SkinManager.loadStringFromSkinResourceDictionary("YahooMessengerForVista", "Messenger"));
			}
		}
	}
}

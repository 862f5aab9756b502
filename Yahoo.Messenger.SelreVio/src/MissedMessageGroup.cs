/*
 * Collects the messages of one sender into an observable list that bindings can follow. The sender
 * is set once, at construction, and AddMessage accepts only messages whose sender equals it.
 */
using System;
using System.Collections.ObjectModel;

using Yahoo.SharedWPF;

namespace Yahoo.Messenger.SelreVio
{
	public class MissedMessageGroup : ObservableCollection<Message>
	{
		private DiabloBaseUser _sender;
		private DateTime _timeStamp = DateTime.Now;

		public MissedMessageGroup(DiabloBaseUser b)
		{
			Sender = b;
		}

		protected void OnPropertyChanged(string propName)
		{
			OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(propName));
		}

		public DiabloBaseUser Sender
		{
			get
			{
				return _sender;
			}
			protected set
			{
				_sender = value;
				OnPropertyChanged("Sender");
			}
		}

		public DateTime TimeStamp
		{
			get
			{
				return _timeStamp;
			}
			protected set
			{
				_timeStamp = value;
				OnPropertyChanged("TimeStamp");
			}
		}

		public bool AddMessage(Message msg)
		{
			if (msg.Sender != null && msg.Sender.Equals(Sender))
			{
				Add(msg);
				// TimeStamp follows the last accepted message, not the newest one, so adding an
				// older message later moves it back.
				TimeStamp = msg.TimeStamp;
				return true;
			}
			return false;
		}
	}
}

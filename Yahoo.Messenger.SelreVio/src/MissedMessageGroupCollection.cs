/*
 * Files messages under per-sender groups, finding a sender's group by Equals before creating one.
 * AddMessage goes through GetMissedMessageGroup, which finds or appends the group, so a new empty
 * group stays in the list even when it then rejects the message.
 */
using System.Collections.ObjectModel;

using Yahoo.SharedWPF;

namespace Yahoo.Messenger.SelreVio
{
	public class MissedMessageGroupCollection : ObservableCollection<MissedMessageGroup>
	{
		public MissedMessageGroup Find(DiabloBaseUser b)
		{
			foreach (MissedMessageGroup item in this)
			{
				if (item.Sender.Equals(b))
				{
					return item;
				}
			}
			return null;
		}

		public MissedMessageGroup GetMissedMessageGroup(DiabloBaseUser b)
		{
			// A null user gets no group, so AddMessage returns false without adding anything.
			if (b == null)
			{
				return null;
			}
			MissedMessageGroup missedMessageGroup = Find(b);
			if (missedMessageGroup == null)
			{
				missedMessageGroup = new MissedMessageGroup(b);
				Add(missedMessageGroup);
			}
			return missedMessageGroup;
		}

		public bool AddMessage(DiabloBaseUser b, Message msg)
		{
			MissedMessageGroup missedMessageGroup = GetMissedMessageGroup(b);
			if (missedMessageGroup != null)
			{
				return missedMessageGroup.AddMessage(msg);
			}
			return false;
		}
	}
}

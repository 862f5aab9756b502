/*
 * Moves text messages out of a conversation into a store keyed by the other party's UniqueUserId,
 * and later puts them back at the top of that conversation. Archive takes every text message and
 * then empties the conversation, while ArchiveHistoricals takes only those already marked
 * historical and leaves the rest. Retrieve re-inserts them in stored order, then empties that
 * party's list and drops its entry.
 */
using System.Collections.Generic;

namespace Yahoo.Messenger.SelreVio
{
    public class MessageArchive : Dictionary<string, List<Message>> // OtherPartyId -> Archived Messages
    {

        private void _Archive(Conversation convo, bool bOnlyHistoricalMessages)
        {
            // With a null conversation, no other party or no messages, nothing is archived and no
            // entry is created.
            if (null != convo && null != convo.OtherParty && convo.Messages.Count > 0)
            {
                List<Message> localArchive = null;
                if (ContainsKey(convo.OtherParty.UniqueUserId)) localArchive = this[convo.OtherParty.UniqueUserId];
                else
                {
                    localArchive = new List<Message>();
                    this[convo.OtherParty.UniqueUserId] = localArchive;
                }
                // kept oldest first: the loop runs backwards, so each goes in ahead of the later ones
                int first = localArchive.Count;
                for (int i = convo.Messages.Count - 1; i >= 0; --i)
                {
                    var msg = convo.Messages[i];
                    if (msg is TextMessage)
                    {
                        // In full mode every TextMessage is archived. Other message kinds are not
                        // archived, and the Clear below removes them.
                        if (!bOnlyHistoricalMessages || msg.IsHistorical)
                        {
                            msg.IsHistorical = true;
                            localArchive.Insert(first, msg);
                            if (bOnlyHistoricalMessages) convo.Messages.Remove(msg);
                        }
                    }
                }
                if (!bOnlyHistoricalMessages)
                {
                    convo.Messages.Clear();
                }
            }
        }
        public void Archive(Conversation convo)
        {
            _Archive(convo, false);
        }
        public void ArchiveHistoricals(Conversation convo)
        {
            _Archive(convo, true);
        }

        public void Retrieve(Conversation convo)
        {
            if (null != convo && null != convo.OtherParty && ContainsKey(convo.OtherParty.UniqueUserId))
            {
                List<Message> localArchive = this[convo.OtherParty.UniqueUserId];
                int index = 0;
                foreach (Message m in localArchive)
                {
                    convo.Messages.Insert(index++, m); // oldest first, above the live messages
                }
                localArchive.Clear();
                this[convo.OtherParty.UniqueUserId] = null;
                Remove(convo.OtherParty.UniqueUserId);
            }
        }
    }
}

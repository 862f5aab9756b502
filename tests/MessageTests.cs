/*
 * Covers message-side rules: where MessageCollection inserts a notice among historical messages
 * and when it raises LastItem. It also covers the exact text that makes an incoming IM a buzz and
 * the grouping of missed messages by sender. Finally it checks the PhotoSharingMessage wire-form
 * round trip and how a link thumbnail URL is built from a host.
 */
using System;
using System.Collections.Generic;
using Xunit;
using Yahoo.Messenger.SelreVio;
using YMAOManaged;

namespace Yahoo.Messenger.Tests
{
    public class MessageTests
    {
        /// <summary>
        /// A minimal IIMMessage carrying only text, used to feed BuzzMessage.IsBuzz.
        /// </summary>
        class IM : IIMMessage
        {
            public IM(string text) { message = text; }
            public string message { get; }
            public DateTime timestamp => DateTime.Now;
        }

        // TextMessage can't be built here (its constructor names a WPF Inline field), so buzzes stand in.
        static BuzzMessage At(int minute, bool historical) =>
            new BuzzMessage { IsHistorical = historical, TimeStamp = new DateTime(2008, 1, 1, 12, minute, 0) };

        [Fact]
        public void NoticeGoesAfterTheHistoricalMessagesAndIsFoundByType()
        {
            var latest = At(3, false);
            var messages = new MessageCollection { At(1, true), At(2, true), latest };
            var raised = new List<string>();
            ((System.ComponentModel.INotifyPropertyChanged)messages).PropertyChanged += (s, e) => raised.Add(e.PropertyName);

            var notice = new NotABuddyMessage();
            messages.InsertAfterHistoricals(notice);
            // The two historical buzzes keep indices 0 and 1, so the notice lands at 2, just
            // before the first live message.
            Assert.Equal(2, messages.IndexOf(notice));
            // Its time is one second before that message's: minute 3 minus one second gives
            // 12:02:59.
            Assert.Equal(new DateTime(2008, 1, 1, 12, 2, 59), notice.TimeStamp);
            // Inserted in the middle, the notice is not the last item, so LastItem is not raised.
            Assert.DoesNotContain("LastItem", raised);
            Assert.Same(notice, messages.FindMessage<NotABuddyMessage>());
            // The notice sits at index 2, and when passed 3, FindMessage no longer finds it.
            Assert.Null(messages.FindMessage<NotABuddyMessage>(3));
            Assert.Null(messages.FindMessage<IsTypingMessage>());

            var typing = new IsTypingMessage();
            messages.Add(typing);
            Assert.Same(typing, messages.LastItem);
            messages.Remove(typing);
            Assert.Same(latest, messages.LastItem);
            // Both the add and the removal change the last item, so exactly two LastItem
            // notifications are seen.
            Assert.Equal(new[] { "LastItem", "LastItem" }, raised.FindAll(p => p == "LastItem"));

            var first = new MessageCollection();
            first.InsertAfterHistoricals(new NotABuddyMessage());
            // With no messages at all, the notice is simply added.
            Assert.Single(first);

            // With only history, the notice goes after all of it.
            var historyOnly = new MessageCollection { At(1, true), At(2, true) };
            var last = new NotABuddyMessage();
            historyOnly.InsertAfterHistoricals(last);
            Assert.Same(last, historyOnly.LastItem);
        }

        [Fact]
        public void IncomingImIsABuzzOnlyForTheExactPattern()
        {
            Assert.True(BuzzMessage.IsBuzz(new IM("<ding>")));
            Assert.False(BuzzMessage.IsBuzz(new IM(" <ding>")));
            // The cast picks the IMessage overload; null gives false rather than an exception.
            Assert.False(BuzzMessage.IsBuzz((IMessage)null));
        }

        [Fact]
        public void MissedMessagesAreGroupedBySender()
        {
            var ann = new TestUser("ann");
            var bob = new TestUser("bob");
            var missed = new MissedMessageGroupCollection();
            var m1 = new BuzzMessage { Sender = ann, TimeStamp = new DateTime(2008, 1, 1) };
            var m2 = new BuzzMessage { Sender = ann, TimeStamp = new DateTime(2008, 1, 2) };

            Assert.True(missed.AddMessage(ann, m1));
            Assert.True(missed.AddMessage(ann, m2));
            // m1's Sender is ann, so adding it for bob is refused, and a null sender or a message
            // without a sender is refused too.
            Assert.False(missed.AddMessage(bob, m1));
            Assert.False(missed.AddMessage(null, m1));
            Assert.False(missed.AddMessage(ann, new BuzzMessage()));
            var m3 = new BuzzMessage { Sender = bob };
            Assert.True(missed.AddMessage(bob, m3));

            var annGroup = missed.Find(ann);
            Assert.Equal(new Message[] { m1, m2 }, annGroup);
            // The group's TimeStamp is that of m2, the later and last added of its messages.
            Assert.Equal(new DateTime(2008, 1, 2), annGroup.TimeStamp);
            Assert.Equal(new Message[] { m3 }, missed.Find(bob));
        }

        [Fact]
        public void PhotoShareParsesBackFromItsWireForm()
        {
            var share = new PhotoSharingMessage { State = PhotoSharingMessageState.Invited };
            // The caption holds an ampersand and double quotes, which must come back unchanged
            // from the wire form.
            share.Photos.Add(new PhotoSharingMessageData { Caption = "Tom & \"Jo\"", UriString = "file:///C:/p/a.jpg", ThumbnailUriString = "file:///C:/p/t.jpg" });

            var back = PhotoSharingMessage.CreateFromString(share.ToString());
            Assert.Equal(PhotoSharingMessageState.Invited, back.State);
            var photo = Assert.Single(back.Photos);
            Assert.Equal(("Tom & \"Jo\"", "file:///C:/p/a.jpg", "file:///C:/p/t.jpg"), (photo.Caption, photo.UriString, photo.ThumbnailUriString));

            // A share in the Ended state with no photos also round-trips.
            Assert.Equal(PhotoSharingMessageState.Ended, PhotoSharingMessage.CreateFromString(new PhotoSharingMessage { State = PhotoSharingMessageState.Ended }.ToString()).State);
            // Text that only mentions the tag stays text.
            Assert.Null(PhotoSharingMessage.CreateFromString("see <photoshare state=\"i\">"));
            // Plain text with no tag gives null, not an empty share.
            Assert.Null(PhotoSharingMessage.CreateFromString("hello"));
        }

        [Fact]
        public void LinkThumbnailUrlIsBuiltFromTheHost()
        {
            Assert.Equal("http://thumbnails.example/webthumbs/hackapi/?domain=www.example.org&output=png",
                UrlThumbnailProvider.GetThumbnailUrlString("https://www.example.org/a/b?c=d"));
            // Text with no scheme is not taken as a link and gives null.
            Assert.Null(UrlThumbnailProvider.GetThumbnailUrlString("example.org/a"));
            Assert.Null(UrlThumbnailProvider.GetThumbnailUri((Uri)null));
        }
    }
}

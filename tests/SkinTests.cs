using Xunit;
using Yahoo.Messenger.Skins;

namespace Yahoo.Messenger.Tests
{
    public class SkinTests
    {
        // The chat window's size table picks the first entry whose include bits are all in the
        // tab's mode and whose exclude bits are not.
        [Fact]
        public void AModeMatchesAnEntryHoldingAllItsIncludeBitsAndNoneOfItsExcludeBits()
        {
            var textShare = ConversationWindowModes.Text | ConversationWindowModes.Share;
            Assert.True(ConversationInfo.CheckModes(textShare, textShare, ConversationWindowModes.None));
            Assert.True(ConversationInfo.CheckModes(textShare, ConversationWindowModes.Share, ConversationWindowModes.None));
            Assert.False(ConversationInfo.CheckModes(ConversationWindowModes.Text, textShare, ConversationWindowModes.None));
            Assert.False(ConversationInfo.CheckModes(textShare, ConversationWindowModes.Text, ConversationWindowModes.Share));
            Assert.True(ConversationInfo.CheckModes(ConversationWindowModes.None, ConversationWindowModes.None, ConversationWindowModes.None));
        }
    }
}

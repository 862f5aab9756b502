/*
 * Tests how BuddyDataObject applies property-change arguments and when it raises PropertyChanged
 * for its derived DisplayImageFile.
 */
using System.Collections.Generic;
using Xunit;
using Yahoo.Messenger.YmDataTransfer;

namespace Yahoo.Messenger.Tests
{
    public class YmDataTransferTests
    {
        [Fact]
        public void BuddyPropertyChangeUpdatesTheBuddyAndItsDisplayImage()
        {
            var buddy = new BuddyDataObject { UniqueUserId = "u1", AvatarHash = "abc" };
            var raised = new List<string>();
            buddy.PropertyChanged += (s, e) => raised.Add(e.PropertyName);

            buddy.HandlePropertyChange(new BuddyPropertyChangedDataEventArgs("u1", "DisplayType", XferDisplayType.ShowAvatar));
            buddy.HandlePropertyChange(new BuddyPropertyChangedDataEventArgs("u1", "NoSuchProperty", 1));
            // An unknown property name and the derived DisplayImageFile are both skipped without
            // raising anything.
            buddy.HandlePropertyChange(new BuddyPropertyChangedDataEventArgs("u1", "DisplayImageFile", "ignored"));

            Assert.Equal(XferDisplayType.ShowAvatar, buddy.DisplayType);
            Assert.Equal(new[] { "DisplayType", "DisplayImageFile" }, raised);
            // With UseLargeAvatar left at its default, the image is the large form built from
            // AvatarHash.
            Assert.Equal("http://img.avatars.example/users/abc.large.png", buddy.DisplayImageFile);
        }

        [Fact]
        public void DisplayImageFileIsRaisedOnlyWhereTheModeReadsTheChangedValue()
        {
            var buddy = new BuddyDataObject();
            var raised = new List<string>();
            buddy.PropertyChanged += (s, e) => raised.Add(e.PropertyName);

            // In the default mode the custom file is not read, so only CustomDisplayImageFile is
            // raised.
            buddy.CustomDisplayImageFile = "a.png";
            buddy.DisplayType = XferDisplayType.ShowImage;
            // ShowImage reads the custom file, not the avatar size, so this raises only
            // UseLargeAvatar.
            buddy.UseLargeAvatar = false;
            // Setting the same mode again raises nothing.
            buddy.DisplayType = XferDisplayType.ShowImage;

            Assert.Equal(new[] { "CustomDisplayImageFile", "DisplayType", "DisplayImageFile", "UseLargeAvatar" }, raised);
            Assert.Equal("a.png", buddy.DisplayImageFile);
            buddy.DisplayType = XferDisplayType.ImageError;
            Assert.Equal(string.Empty, buddy.DisplayImageFile);
            // Leaving image mode empties DisplayImageFile, so bound views are told.
            Assert.Equal(new[] { "DisplayType", "DisplayImageFile" }, raised.GetRange(raised.Count - 2, 2));
        }
    }
}

/*
 * Exercises DiabloUser through a session-free TestUser. It covers how display text is picked from
 * nickname, full name and id, prefix search, the network guessed from an id's domain, and equality
 * by uuid and group. It also covers the BuddyCollection and GroupNameManager rules on duplicates
 * and on forwarding changes.
 */
using System.Collections.Generic;
using Xunit;
using Yahoo.Messenger.SelreVio;
using YMAOManaged;
using static Yahoo.Messenger.SelreVio.DiabloUser;

namespace Yahoo.Messenger.Tests
{
    // A contact without a session: the uuid (and id) a signed-in network would supply.
    class TestUser : DiabloUser
    {
        readonly string _uuid;
        public TestUser(string uuid, string group = "") { _uuid = uuid; GroupName = group; }
        public override string UniqueUserId => _uuid;
        /// <summary>
        /// Id always reads as the uuid; assignments are dropped.
        /// </summary>
        public override string Id { get => _uuid; set { } }
    }

    public class BuddyTests
    {
        [Fact]
        public void NamePriorityDecidesTheDisplayedText()
        {
            var ann = new TestUser("ann99");
            var raised = new List<string>();
            ann.PropertyChanged += (s, e) => raised.Add(e.PropertyName);

            Assert.Equal("ann99", ann.DisplayText);
            ann.FullName = "Ann Lee";
            // ShortName is the text before the first space, and setting a full name switches the
            // mode to FullName and raises DisplayNameAs.
            Assert.Equal(("Ann", NameDisplayType.FullName, "Ann Lee"), (ann.ShortName, ann.DisplayNameAs, ann.DisplayText));
            Assert.Contains("DisplayNameAs", raised);
            ann.Nickname = "Annie";
            // A nickname outranks the full name, and an empty one falls back to it.
            Assert.Equal("Annie", ann.DisplayText);
            ann.Nickname = "";
            Assert.Equal("Ann Lee", ann.DisplayText);
            ann.DisplayNameAs = NameDisplayType.ShortName;
            Assert.Equal("Ann", ann.DisplayText);
            // With a leading space the text before the first space is empty, so ShortName falls
            // back to the uuid and the mode returns to FullName.
            ann.FullName = " Lee";
            Assert.Equal(("ann99", NameDisplayType.FullName), (ann.ShortName, ann.DisplayNameAs));
        }

        [Fact]
        public void SearchTextMatchesAPrefixOfDisplayTextOrId()
        {
            var ann = new TestUser("joe99") { FullName = "John Doe" };
            Assert.True(ann.IsMatchText(null));
            Assert.True(ann.IsMatchText("JOHN"));
            // Matching is a case-insensitive prefix test against DisplayText ("JOHN") or the id
            // ("joe"). "doe" appears in the name but not at its start, and null matches everyone.
            Assert.True(ann.IsMatchText("joe"));
            Assert.False(ann.IsMatchText("johnny"));
            Assert.False(ann.IsMatchText("doe"));
        }

        [Fact]
        public void CloudIdComesFromTheDomainAfterTheLastAt()
        {
            Assert.Equal(BuddyNetworkID.yahoo, GenerateCloudId("ann"));
            // Only the part after the last @ counts, so the third id, whose last domain is
            // example.org, stays yahoo.
            Assert.Equal(BuddyNetworkID.msn, GenerateCloudId("a@b@live.com.au"));
            Assert.Equal(BuddyNetworkID.yahoo, GenerateCloudId("ann@hotmail.com@example.org"));
        }

        [Fact]
        public void EntriesAreEqualByUuidAndGroupAndAGroupMoveIsPendingUntilCleared()
        {
            var a = new TestUser("ann", "Friends");
            Assert.Equal(a, new TestUser("ann", "Friends"));
            Assert.NotEqual(a, new TestUser("ann", "Work"));
            Assert.NotEqual(a, new TestUser("bob", "Friends"));

            // A move counts as pending while PrevGroupName is anything but the empty string, and
            // null is pending too.
            a.PrevGroupName = "Work";
            Assert.True(a.IsGroupPending);
            a.PrevGroupName = string.Empty;
            Assert.False(a.IsGroupPending);
            a.PrevGroupName = null;
            Assert.True(a.IsGroupPending);
        }

        [Fact]
        public void BuddyListHoldsOneEntryPerUuidAndGroupAndForwardsTheirChanges()
        {
            var list = new BuddyCollection();
            var annFriends = new TestUser("ann", "Friends");
            var annWork = new TestUser("ann", "Work");
            list.Add(annFriends);
            list.Add(annWork);
            list.Add(new TestUser("bob", "Friends"));
            // This has the same uuid and group as annFriends, so the add is dropped and Count
            // stays at three.
            list.Add(new TestUser("ann", "Friends"));
            var seen = new List<string>();
            list.BuddyPropertyChanged += (s, e) => seen.Add(e.Buddy.GroupName + ":" + e.PropertyName);

            Assert.Equal(3, list.Count);
            // With ann in two groups, FindByUUID answers the first one added.
            Assert.Same(annFriends, list.FindByUUID("ann"));
            Assert.Same(annWork, list.FindByUUIDAndGroup("ann", "Work"));
            Assert.Null(list.FindByUUIDAndGroup("ann", "Family"));
            Assert.Null(list.FindByUUID(""));

            list.Remove(annFriends);
            annFriends.IsPlaceholder = true;
            annWork.IsPlaceholder = true;
            // Removed entries are unsubscribed, so only annWork's change reaches
            // BuddyPropertyChanged.
            Assert.Equal(new[] { "Work:IsPlaceholder" }, seen);
            Assert.Same(annWork, list.FindByUUID("ann"));
            list.Remove(annWork);
            Assert.False(list.ContainsUUID("ann"));
            var carl = new TestUser("carl", "Work");
            // Assigning by index replaces bob and subscribes carl, whose change is the second one
            // seen.
            list[0] = carl;
            carl.IsPlaceholder = true;
            list.Add(new TestUser("dan", "Work"));
            // This would make a second carl/Work entry, so the assignment is refused: dan stays at
            // index 1 and no event is added.
            list[1] = new TestUser("carl", "Work");
            Assert.Equal(new[] { "Work:IsPlaceholder", "Work:IsPlaceholder" }, seen);
            Assert.True(list.ContainsUUID("dan"));
            list.Clear();
            Assert.False(list.ContainsUUID("dan"));
        }

        [Fact]
        public void GroupNamesStayNonEmptyAndUniqueIgnoringCase()
        {
            var names = new GroupNameManager { "Friends", "friends", "", null, "Work" };
            // Duplicates differing only in case, the empty string and null are all dropped on add.
            Assert.Equal(new[] { "Friends", "Work" }, names);
            names[1] = "FRIENDS";
            // Renaming to a name already present, in any case, leaves the slot unchanged.
            Assert.Equal("Work", names[1]);
            names.Remove("WORK");
            names.Remove("Family");
            // Remove ignores case and does nothing for an absent name, and the copy constructor
            // carries the remaining names over.
            Assert.Equal(new[] { "Friends" }, new GroupNameManager(names));
        }
    }
}

/*
 * Checks that a FlatCollectionViewItem's IsVisible follows the IsExpanded state of every enclosing
 * FlatCollectionViewGroup in a two-level nesting, including for an item added while its group is
 * collapsed.
 */
using Xunit;
using Yahoo.Messenger.SelreVio;

namespace Yahoo.Messenger.Tests
{
    // The buddy list's group rows (the view itself is a WPF CollectionView and can't run here).
    public class BuddyListTests
    {
        [Fact]
        public void ARowIsShownOnlyWhileEveryGroupAboveItIsExpanded()
        {
            var outer = new FlatCollectionViewGroup { IsExpanded = true };
            var inner = new FlatCollectionViewGroup { IsExpanded = true };
            var ann = new FlatCollectionViewItem("ann");
            outer.Children.Add(inner);
            inner.Children.Add(ann);

            outer.IsExpanded = false;
            Assert.False(ann.IsVisible);
            outer.IsExpanded = true;
            Assert.True(ann.IsVisible);

            inner.IsExpanded = false;
            var bob = new FlatCollectionViewItem("bob");
            inner.Children.Add(bob);
            // Added to an already collapsed group, bob starts hidden without any expand change.
            Assert.False(bob.IsVisible);
        }
    }
}

using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Collections.Specialized;

namespace Yahoo.Messenger.SelreVio
{
    /// <summary>
    /// A CollectionContainer that will detect changes to the bound collections
    /// and will fire a new CollectionChanged Event if and only if there has been a change 
    /// in the first level collection that is bound.
    /// </summary>
    public class FlatCollectionContainer : CollectionContainer
    {
        public event NotifyCollectionChangedEventHandler ContainedCollectionChanged;
        protected override void OnContainedCollectionChanged(NotifyCollectionChangedEventArgs args)
        {
           
            base.OnContainedCollectionChanged(args);
            if (ContainedCollectionChanged != null)
            {
                ContainedCollectionChanged(this, args);
            }
        }
    }
}

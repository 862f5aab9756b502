/*
 * Picks a contact-list row template from the enclosing MainWindow's resources: group headers get
 * the group template, items whose DiabloUser data is a placeholder get the placeholder template,
 * and all other rows get the normal template.
 */
using System.Windows.Controls;
using System.Windows;
using Yahoo.SharedWPF;
using Yahoo.Messenger.SelreVio;

namespace Yahoo.Messenger.Skins
{
    public class BuddyListItemTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            MainWindow win = WpfUtils.GetVisualParentOfType(container, typeof(MainWindow)) as MainWindow;

            if (win != null)
            {
                return win.TryFindResource(item is FlatCollectionViewGroup ? "BuddyListGroupTemplate" :
                                          ((item as FlatCollectionViewItem).Data as DiabloUser).IsPlaceholder ? "BuddyListBoxItemTemplateForPlaceholder" :
                                           "BuddyListBoxItemTemplate") as DataTemplate;
            }
            // Outside a MainWindow no skin resources are reachable, so the base selector's default
            // applies.
            return base.SelectTemplate(item, container);
        }

        public static BuddyListItemTemplateSelector Instance = new BuddyListItemTemplateSelector();
    }
}

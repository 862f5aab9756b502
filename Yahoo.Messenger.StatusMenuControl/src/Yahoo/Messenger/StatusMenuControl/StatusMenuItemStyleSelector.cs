/*
 * Picks the item style for entries in a status list box: CustomStatusMessage items get the
 * resource keyed "CustomStatusMessageItemStyle", all other items get "StatusMessageItemStyle".
 */
using System.Windows;
using System.Windows.Controls;

using Yahoo.Messenger.SelreVio;

namespace Yahoo.Messenger.StatusMenuControl
{
    public class StatusMenuItemStyleSelector : StyleSelector
    {
        public static StatusMenuItemStyleSelector Instance = new StatusMenuItemStyleSelector();

        public override Style SelectStyle(object item, DependencyObject container)
        {
            // With no owning ListBox, or no Style under the key, the result is null.
            ListBox listBox = ItemsControl.ItemsControlFromItemContainer(container) as ListBox;

            if (listBox != null)
            {
                return listBox.TryFindResource(item is CustomStatusMessage ?
                    "CustomStatusMessageItemStyle" : "StatusMessageItemStyle") as Style;
            }

            return null;
        }
    }
}

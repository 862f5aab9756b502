/*
 * Lets a UI element start a drag that carries a buddy: the Buddy dependency property holds the
 * user, and the drag payload is built from that user when the drag begins.
 */
namespace Yahoo.Messenger.SelreVio {
    using System.Windows;
    using Yahoo.SharedWPF;
    using Yahoo.Messenger.YmDataTransfer;
    
    public class BuddyDragSource : DragSourceBase {   	
        public static readonly DependencyProperty BuddyProperty = DependencyProperty.Register("Buddy", typeof(DiabloUser), typeof(BuddyDragSource), new UIPropertyMetadata(null));
        
        public DiabloUser Buddy {
            get { return (DiabloUser)GetValue(BuddyProperty); }
            set { SetValue(BuddyProperty, value); }
        }

        public override System.Windows.DataObject GetDataObject() {
            // No buddy means there is nothing to drag, so null is returned instead of a data
            // object.
            if (Buddy == null) {
                return null;
            } else {
                return new DataObject(typeof(BuddyDataObject),this.Buddy.GetDataObjectForTransfer());
            }
        }
    }
}

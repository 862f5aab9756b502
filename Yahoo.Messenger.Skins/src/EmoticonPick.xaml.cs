/*
 * Shows the loaded smileys (SmileyManager.Current) as a wrap panel of buttons through the "cvs" CollectionViewSource,
 * leaving out any smiley whose IsHidden is set. OnInitialized hooks the Unloaded event, a single
 * Click handler for every button, and the filter. Unloaded removes all three and the next Loaded
 * adds them again. Any button click closes the popup, or only its aux open state when UseIsOpenAux
 * is set.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Yahoo.Messenger.SelreVio;

namespace Yahoo.Messenger.Skins
{
    /// <summary>
    /// Interaction logic for EmoticonPick.xaml
    /// </summary>
    public partial class EmoticonPick : Yahoo.Messenger.SelreVio.PopupControl
    {
        SmileyCollection _smileys = SmileyManager.Current != null ? SmileyManager.Current.Smileys : new SmileyCollection();
        CollectionViewSource _cvs;
        
        public EmoticonPick()
        {
            InitializeComponent();
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);

            this.Unloaded += new RoutedEventHandler(EmoticonPick_Unloaded);
            // Registered on the popup itself, so Click events bubbling up from every templated
            // smiley button reach this one handler.
            this.AddHandler(Button.ClickEvent, new RoutedEventHandler(OnButtonClick));
            // TryFindResource returns null when "cvs" is absent, and the setter then attaches no
            // filter.
            CVS = TryFindResource("cvs") as CollectionViewSource;
        }

        CollectionViewSource CVS
        {
            get { return _cvs; }
            set
            {
                // Detaches the filter from the old view before attaching it to the new one; the
                // equality guard prevents a double subscription, and setting null only detaches.
                if(_cvs != value)
                {
                    if(_cvs != null)
                        _cvs.Filter -= VisibleSmileyFilter;
                    _cvs = value;
                    if(_cvs != null)
                        _cvs.Filter += VisibleSmileyFilter;
                }
            }
        }
        void EmoticonPick_Unloaded(object sender, RoutedEventArgs e)
        {
            this.Unloaded -= new RoutedEventHandler(EmoticonPick_Unloaded);
            this.RemoveHandler(Button.ClickEvent, new RoutedEventHandler(OnButtonClick));
            CVS = null;
            this.Loaded += new RoutedEventHandler(EmoticonPick_Loaded);
        }
        void EmoticonPick_Loaded(object sender, RoutedEventArgs e)
        {
            this.Loaded -= new RoutedEventHandler(EmoticonPick_Loaded);
            this.Unloaded += new RoutedEventHandler(EmoticonPick_Unloaded);
            this.AddHandler(Button.ClickEvent, new RoutedEventHandler(OnButtonClick));
            CVS = TryFindResource("cvs") as CollectionViewSource;
        }
        
        public SmileyCollection Smileys { get { return _smileys; } }

        void OnButtonClick(object sender, RoutedEventArgs e)
        {
            if(UseIsOpenAux)
            {
                // In aux mode only IsOpenAux is cleared and IsOpen is left untouched.
                IsOpenAux = false;
                return;
            }

            IsOpen = false;
        }

        void VisibleSmileyFilter(object sender, FilterEventArgs e)
        {
            e.Accepted = !(e.Item as Smiley).IsHidden;
        }
    }
}

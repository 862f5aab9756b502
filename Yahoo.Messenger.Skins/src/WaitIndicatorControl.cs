/*
 * A busy indicator that spins a half-shaded circle through the Rotater storyboard while IsRunning
 * is true. The storyboard is looked up only when the control loads, so IsRunning changes made
 * before then are remembered and applied on load. Unloading stops the animation and releases the
 * storyboard, leaving IsRunning as it is, and the next load starts it again if IsRunning is true.
 */
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Windows.Media.Animation;

namespace Yahoo.Messenger.Skins
{
	public partial class WaitIndicatorControl : UserControl, INotifyPropertyChanged
	{
		public WaitIndicatorControl()
		{
            this.Loaded += new RoutedEventHandler(WaitIndicatorControl_Loaded);
            this.Unloaded += new RoutedEventHandler(WaitIndicatorControl_Unloaded);

            InitializeComponent();

        }

        private void WaitIndicatorControl_Loaded(object sender, RoutedEventArgs e)
        {
            // TryFindResource returns null if Rotater is missing, and UpdateAnimation then does
            // nothing.
            _sb = TryFindResource("Rotater") as Storyboard;

            UpdateAnimation();
        }
        private void WaitIndicatorControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Releasing the storyboard stops the running animation.
            Storyboard = null;
        }

        private Storyboard Storyboard
        {
             get { return _sb; }
             // Swapping storyboards stops the old one, then the new one starts if the control is
             // running; IsRunning itself is not touched, so a binding on it stays.
             set
             {
              if (_sb != value)
              {
               if (_sb != null)
               {
                 _sb.Stop(this);
               }
               _sb = value;
               if (_sb != null)
               {
                 UpdateAnimation();
               }
              }
            }
        }

        public static readonly DependencyProperty IsRunningProperty =
            DependencyProperty.Register("IsRunning", typeof(bool), typeof(WaitIndicatorControl),
            new UIPropertyMetadata(false, new PropertyChangedCallback ( (obj, args) => (obj as WaitIndicatorControl).UpdateAnimation())));
        
        public bool IsRunning
        {
            get { return (bool)GetValue(IsRunningProperty); }
            set { SetValue(IsRunningProperty, value); }
        }

        private Storyboard _sb;
        
        private void UpdateAnimation()
        {
            if (_sb != null) 
            {
              // Begin is called as controllable so that the later Stop(this) can halt it; one
              // Rotater cycle turns 360 degrees in a second and repeats forever.
              if (IsRunning) _sb.Begin(this, true);
              else _sb.Stop(this);
            }
        }
       
        public event PropertyChangedEventHandler PropertyChanged;

		protected void RaisePropertyChanged(string propName) 
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propName));
		}
    }
}

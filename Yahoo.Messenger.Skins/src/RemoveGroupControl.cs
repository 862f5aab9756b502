/*
 * A popup that confirms deleting a contact group and collects the user's choice in a
 * RemoveGroupData object. The Delete button's command routes to RemoveGroup_Execute through the
 * binding set up in the constructor. That handler marks the popup as not cancelled, closes it and
 * forwards Data to the application-wide RemoveGroup command. Every opening resets Cancelled to
 * true, so any close that does not go through the command, such as the X button, counts as a
 * cancel.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using System.Windows.Input;

using Yahoo.Shared;

namespace Yahoo.Messenger.Skins
{
    public static class RemoveGroupControlCommands
    {
        /// <summary>
        /// Raised by the Delete button and handled by RemoveGroupControl's own command binding.
        /// </summary>
        public static RoutedCommand RemoveGroup = new RoutedCommand("RemoveGroup", typeof(RemoveGroupControlCommands));    
    }

    public partial class RemoveGroupControl : Yahoo.Messenger.SelreVio.PopupControl, System.ComponentModel.INotifyPropertyChanged
    {
        private Button _delButton;
        private IInputElement _inputEl;
        private bool _cancelled = false;
        private string _name;
        private CollectionViewSource _theGroups;
        private RemoveGroupData _data = new RemoveGroupData();

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected void RaisePropertyChanged(string propName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propName));
        }

        public RemoveGroupControl()
        {
            InitializeComponent();
            this.Opened += OnOpened;

            CommandBindings.Add(new CommandBinding(RemoveGroupControlCommands.RemoveGroup, RemoveGroup_Execute));
        }

        protected void OnCancel(object sender, RoutedEventArgs e)
        {
            Cancelled = true;
            IsOpen = false;
        }

        protected void OnOpened(object sender, EventArgs e)
        {
            // initialize
            Cancelled = true;

            // Focus is deferred to Background priority so that the Delete button, stored by its
            // Loaded handler, takes focus after the popup has finished opening.
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background,
                (ZeroArgDelegate)( () => { _delButton.Focus(); } ));
        }

        private void OnDelButtonLoaded(object sender, EventArgs e)
        {
            _delButton = sender as Button;
        }

        private void RemoveGroup_Execute(object sender, ExecutedRoutedEventArgs args)
        {
            // do the close
            Cancelled = false;
            // Cancelled is cleared before closing so that it already reads false when the popup
            // closes.
            IsOpen = false;

            // Data is passed as the command parameter, and target is the element the command is
            // routed from; target holds whatever the owner assigned.
            Yahoo.Messenger.SelreVio.YmAppCommands.RemoveGroup.Execute(
                Data,
                target);
        }

        public System.Windows.IInputElement target
        {
            get { return _inputEl; }
            set { _inputEl = value; }
        }

        public bool Cancelled
        {
            get { return _cancelled; }
            set { _cancelled = value; }
        }

        /// <summary>
        /// Raises PropertyChanged only on a real change; the popup's message text is bound to this
        /// name.
        /// </summary>
        public string GroupName
        {
            get { return _name; }
            set
            {
             if (_name != value)
             {
                 _name = value; RaisePropertyChanged("GroupName");
             }
            }
        }

        public RemoveGroupData Data
        {
            get { return _data; }
        }

        public CollectionViewSource Groups
        {
          get { return _theGroups; }
          // Unlike GroupName, raises PropertyChanged on every set, even when the source is the
          // same.
          set { _theGroups = value; RaisePropertyChanged("Groups"); }
        }
    }

    public class RemoveGroupData : System.ComponentModel.INotifyPropertyChanged
  {
        private bool _removeContacts = false;
        private string _groupName = "";
        private string _targetGroupName = "";
                       
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
		protected void RaisePropertyChanged(string propName) 
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propName));
		}

        /// <summary>
        /// Bound to the Remove radio button's IsChecked, so it follows the user's choice; the
        /// setters in this class notify on every set.
        /// </summary>
        public bool RemoveContacts
        {
          get { return _removeContacts; }
          set { _removeContacts = value; RaisePropertyChanged("RemoveContacts");}
        }
       
        public string GroupName
        {
          get { return _groupName;}
          set { _groupName = value ; RaisePropertyChanged("GroupName");}
        }

        public string TargetGroupName
        {
          get { return _targetGroupName; }
          set { _targetGroupName = value; RaisePropertyChanged("TargetGroupName");}
        }
    }
}

/*
 * Backs a popup that asks where to move a contact. The popup keeps one MoveGroupData for its whole
 * life, and its Move button fires the MoveGroup routed command, handled by a binding added in the
 * constructor. Running that command marks the popup as not cancelled, closes it and passes Data to
 * YmAppCommands.MoveContact on target. Every other way of closing leaves Cancelled true, because
 * opening resets it. Opening also queues keyboard focus onto the Move button, whose reference is
 * captured when the button loads.
 */
using System;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Yahoo.Messenger.SelreVio;
using Yahoo.Shared;
using Yahoo.SharedWPF;
using System.Windows.Data;
using System.ComponentModel;

namespace Yahoo.Messenger.Skins
{
    public static class MoveGroupControlCommands
    {
        /// <summary>
        /// A single shared command that the Move button raises and that each popup's own command
        /// binding handles.
        /// </summary>
        public static RoutedCommand MoveGroup = new RoutedCommand("MoveGroup", typeof(MoveGroupControlCommands));
    }
    /// <summary>
    /// The bindable payload handed to the move-contact command: the user, a group name and a new
    /// group name.
    /// </summary>
    public class MoveGroupData : INotifyPropertyChanged
    {
        private string _groupName = "";
        DiabloUser _du = null;
        private string _newGroupName = "";

        public event PropertyChangedEventHandler PropertyChanged;
        protected void RaisePropertyChanged(string propName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }

        public DiabloUser User
        {
            get { return _du; }
            // Raises PropertyChanged only when the reference actually changes.
            set
            {
                if (value != _du)
                {
                    _du = value;
                    RaisePropertyChanged("User");
                }
            }
        }
        public string GroupName
        {
            get
            {
                return _groupName;
            }
            set
            {
                // Unlike User, this setter raises PropertyChanged on every assignment, even when
                // the value is the same.
                _groupName = value;
                RaisePropertyChanged("GroupName");
            }
        }

        public string NewGroupName
        {
            get
            {
                return _newGroupName;
            }
            set
            {
                _newGroupName = value;
                RaisePropertyChanged("NewGroupName");
            }
        }
    }

    public partial class MoveToGroupControl : PopupControl , INotifyPropertyChanged
    {
        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;
        protected void RaisePropertyChanged(string propName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }

        #endregion

        /// <summary>
        /// Created once per popup and never replaced, since Data has no setter.
        /// </summary>
        private MoveGroupData _data = new MoveGroupData();

        public MoveToGroupControl()
        {
            InitializeComponent();

            this.Opened += OnOpened;
            // Binding the command on the popup itself lets the Move button inside it route the
            // command here.
            this.CommandBindings.Add(new CommandBinding(MoveGroupControlCommands.MoveGroup, MoveGroup_Execute));
        }
        
        protected void OnCancel(object sender, RoutedEventArgs e)
        {
            // The X button closes the popup without running the move.
            this.Cancelled = true;
            this.IsOpen = false;
        }
        protected void OnOpened(object sender, EventArgs e)
        {
            // Every opening begins as cancelled, so only running MoveGroup clears the flag.
            this.Cancelled = true;
            FocusManager.SetIsFocusScope(FocusManager.GetFocusScope(this), true);
            if (_moveButton != null)
            {
                // Focus is queued at Background priority so it runs after the popup's pending
                // layout and rendering work already in the queue.
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new ZeroArgDelegate(delegate
                {
                    _moveButton.Focus();
                }));
                Console.WriteLine("moveButton focus {0}", _moveButton.IsFocused);
            }
        }

        //Store the Move button
        Button _moveButton = null;
        protected void OnMoveButtonLoaded(object sender, EventArgs e)
        {
            // Captured when the button loads, so OnOpened does nothing if the button has not
            // loaded yet.
            _moveButton = sender as Button;
        }

        /// <summary>
        /// Handle the execution of a move request
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        void MoveGroup_Execute(object sender, ExecutedRoutedEventArgs args)
        {
            // pass the argument, and pop the window down
            this.Cancelled = false;
            // Cancelled is cleared before the popup closes, so it already reads false by the time
            // the popup shuts.
            this.IsOpen = false;
            // If target is null, WPF routes the command from the element with keyboard focus.
            YmAppCommands.MoveContact.Execute(this.Data, target);
        }

        /// <summary>
        /// The source element (where the command will be sent)
        /// </summary>
        IInputElement _inputEl = null;
        public IInputElement target
        {
            get
            {
                return _inputEl;
            }
            set
            {
                _inputEl = value;
            }
        }

        /// <summary>
        /// Set this to true to avoid the move
        /// </summary>
        bool _cancelled = true;
        /// <summary>
        /// True after any close other than through MoveGroup.
        /// </summary>
        public bool Cancelled
        {
            get
            {
                return _cancelled;
            }
            set
            {
                _cancelled = value;
            }
        }
        string _name = null;
        /// <summary>
        /// Raises PropertyChanged only on a real change; this is separate from Data.GroupName.
        /// </summary>
        public string GroupName
        {
            get
            {
                return _name;
            }
            set
            {
                if (_name != value)
                {
                    _name = value;
                    RaisePropertyChanged("GroupName");
                }
            }
        }
        public MoveGroupData Data
        {
            get { return _data; }
        }
        CollectionViewSource _theGroups = null;
        /// <summary>
        /// Raises PropertyChanged on every assignment, so bindings pick up a new group list.
        /// </summary>
        public CollectionViewSource Groups
        {
            get
            {
                return _theGroups;
            }
            set
            {
                _theGroups = value;
                RaisePropertyChanged("Groups");
            }
        }

    }
}

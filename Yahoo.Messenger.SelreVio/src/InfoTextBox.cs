/*
 * Extends TextBox with a hint string that shows while the box is empty and with a command that
 * runs when Enter is pressed. The read-only ShouldHideInfoText property, which a template can bind
 * to, is recomputed whenever Text or ForceHideInfoText changes. It is true when the box has text
 * or when hiding is forced. A left mouse press forces the hint hidden, and moving the mouse away
 * starts a timer that lifts the force after RestoreDelay seconds. Setting Command subscribes to
 * its CanExecuteChanged event, which then enables or disables the box.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace Yahoo.Messenger.SelreVio
{
    /// <summary>
    /// A subclass of the TextBox control that support displaying of TextBoxInfo.
    /// The TextBoxInfo is set when the Text content is empty, and cleared when
    /// the textbox get focus or any text are entered.
    /// </summary>
    public class InfoTextBox : TextBox, ICommandSource
    {
        public static readonly DependencyProperty TextBoxInfoProperty = DependencyProperty.Register("TextBoxInfo", typeof(string), typeof(InfoTextBox), new PropertyMetadata(string.Empty));

        /// <summary>
        /// Only this class can write the value through the private key, so templates can bind to
        /// ShouldHideInfoText but cannot set it.
        /// </summary>
        private static readonly DependencyPropertyKey ShouldHideInfoTextPropertyKey = DependencyProperty.RegisterReadOnly("ShouldHideInfoText", typeof(bool), typeof(InfoTextBox), new FrameworkPropertyMetadata(false));
        public static readonly DependencyProperty ShouldHideInfoTextProperty = ShouldHideInfoTextPropertyKey.DependencyProperty;

        /// <summary>
        /// A plain field rather than a dependency property, so it cannot be bound; changes must go
        /// through ForceHideInfoText to refresh ShouldHideInfoText.
        /// </summary>
        private bool _forceHideInfoText;

        /// <summary>
        /// Force the TextBoxInfo to be hided temporarily.
        /// </summary>
        public bool ForceHideInfoText
        {
            get { return _forceHideInfoText; }
            set
            {
                if (_forceHideInfoText != value)
                {
                    _forceHideInfoText = value;
                    UpdateShouldHideInfoTextValue();
                }
            }
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            // in some cases, OnGotFocus will be raised right after OnMouseLeave.
            // If that happens, the TextBoxInfo won't be displayed because the ShouldHideInfoText
            // will be set to false by ForceHideInfoText = false.

            // To workaround that, a delay of RestoreDelay is added.

            DispatcherTimer dt = new DispatcherTimer(DispatcherPriority.Render);
            // RestoreDelay is read when the mouse leaves, so with the default of 0.5 the force is
            // lifted half a second later.
            dt.Interval = TimeSpan.FromSeconds(RestoreDelay);

            EventHandler eh = null;
            eh = new EventHandler(
            delegate(object sender, EventArgs args)
            {
                // Unsubscribes and stops on the first tick so the timer fires only once; each
                // mouse leave creates its own timer.
                dt.Tick -= eh;
                dt.Stop();
                // Lifting the force does not by itself show the hint; the hint stays hidden while
                // Text is not empty.
                ForceHideInfoText = false;
            });

            dt.Tick += eh;
            dt.Start();
        }

        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // Set before the base handler runs, so the hint is already hidden when TextBox
            // processes the press.
            ForceHideInfoText = true;
            base.OnPreviewMouseLeftButtonDown(e);
        }

        static InfoTextBox()
        {
            // Points the default style lookup at InfoTextBox, so a theme style for this type is
            // used instead of the TextBox style.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(InfoTextBox), new FrameworkPropertyMetadata(typeof(InfoTextBox)));
            // Adds a change callback to the inherited Text property, so typing, clearing or
            // binding all update ShouldHideInfoText.
            TextProperty.OverrideMetadata(typeof(InfoTextBox), new FrameworkPropertyMetadata(TextPropertyChanged));
        }



        public string TextBoxInfo
        {
            get { return (string)GetValue(TextBoxInfoProperty); }
            set { SetValue(TextBoxInfoProperty, value); }
        }

        public bool ShouldHideInfoText
        {
            get { return (bool)GetValue(ShouldHideInfoTextProperty); }
            protected set { SetValue(ShouldHideInfoTextPropertyKey, value); }
        }

        /// <summary>
        /// Measured in seconds, because the value is passed to TimeSpan.FromSeconds.
        /// </summary>
        public static readonly DependencyProperty RestoreDelayProperty = DependencyProperty.Register("RestoreDelay", typeof(double), typeof(InfoTextBox), new UIPropertyMetadata(0.5D));

        /// <summary>
        /// The time delay to restore the TextBoxInfo after the mouse leaves and the textbox doesn't have focus.
        /// </summary>
        public double RestoreDelay
        {
            get { return (double)GetValue(RestoreDelayProperty); }
            set { SetValue(RestoreDelayProperty, value); }
        }



        private static void TextPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            InfoTextBox itb = (InfoTextBox)sender;
            itb.UpdateShouldHideInfoTextValue();
        }

        private void UpdateShouldHideInfoTextValue()
        {
            // For example, empty Text with no forced hide gives false, so the hint shows; any text
            // or a forced hide gives true.
            ShouldHideInfoText = !string.IsNullOrEmpty(Text) || ForceHideInfoText;
        }

        #region ICommandSource Members

        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        public IInputElement CommandTarget
        {
            get { return (IInputElement)GetValue(CommandTargetProperty); }
            set { SetValue(CommandTargetProperty, value); }
        }


        public object CommandParameter
        {
            get { return GetValue(CommandParameterProperty); }
            set { SetValue(CommandParameterProperty, value); }
        }


        /// <summary>
        /// Called by the CommandProperty metadata on every change, including changes to or from
        /// null.
        /// </summary>
        private static void CommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            InfoTextBox tb = ((InfoTextBox)d);
            tb.HookUpCommand((ICommand)e.OldValue, (ICommand)e.NewValue);
        }

        private void HookUpCommand(ICommand oldCommand, ICommand newCommand)
        {
            // if oldCommand is not null, then we need to remove the handlers
            if (oldCommand != null)
            {
                // The old command is detached first, so a replaced command no longer changes this
                // box's IsEnabled.
                RemoveCommand(oldCommand, newCommand);
            }
            AddCommand(oldCommand, newCommand);
        }

        private void RemoveCommand(ICommand oldCommand, ICommand newCommand)
        {
            // Removal works with a freshly created delegate because delegates to the same instance
            // method on the same object compare equal.
            oldCommand.CanExecuteChanged -= new EventHandler(CanExecuteChanged);
        }

        private void AddCommand(ICommand oldCommand, ICommand newCommand)
        {
            canExecuteChangedHandler = new EventHandler(CanExecuteChanged);
            if (newCommand != null)
            {
                newCommand.CanExecuteChanged += canExecuteChangedHandler;
            }
        }

        // Each box keeps its own handler alive: a RoutedCommand holds CanExecuteChanged handlers
        // only weakly.
        private EventHandler canExecuteChangedHandler;

        /// <summary>
        /// The box's enabled state follows the command: it is disabled whenever CanExecute returns
        /// false when the event fires.
        /// </summary>
        private void CanExecuteChanged(object sender, EventArgs e)
        {
            if (this.Command != null)
            {
                RoutedCommand command = this.Command as RoutedCommand;

                // If a RoutedCommand.
                if (command != null)
                {
                    // If CommandTarget is null, a routed command checks from the element that has
                    // keyboard focus.
                    if (command.CanExecute(CommandParameter, CommandTarget))
                        this.IsEnabled = true;
                    else
                        this.IsEnabled = false;
                }
                // If a not RoutedCommand.
                else
                {
                    if (Command.CanExecute(CommandParameter))
                        this.IsEnabled = true;
                    else
                        this.IsEnabled = false;
                }
            }
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // The base handler runs first, and the key is never marked handled here. Key.Return is
            // the same value as Key.Enter, so either name matches the Enter key.
            base.OnPreviewKeyDown(e);

            // If enter key is pressed.
            if (e.Key == Key.Return && this.Command != null)
            {
                RoutedCommand command = this.Command as RoutedCommand;

                // If a RoutedCommand.
                if (command != null)
                    command.Execute(CommandParameter, CommandTarget);
                else // If a not RoutedCommand.
                    Command.Execute(CommandParameter);
            }
        }

        #endregion

        /// <summary>
        /// Exposed for the control template; this class never reads it.
        /// </summary>
        public CornerRadius CornerRadius
        {
            get { return (CornerRadius)GetValue(CornerRadiusProperty); }
            set { SetValue(CornerRadiusProperty, value); }
        }

        public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.Register("CornerRadius", typeof(CornerRadius), typeof(InfoTextBox), new UIPropertyMetadata(new CornerRadius()));

        /// <summary>
        /// Identifies the Command dependency property.
        /// </summary>
        public static readonly DependencyProperty CommandProperty = DependencyProperty.Register("Command", typeof(ICommand), typeof(InfoTextBox), new PropertyMetadata(null, new PropertyChangedCallback(CommandChanged)));

        /// <summary>
        /// Identifies the CommandTarget dependency property.
        /// </summary>
        public static readonly DependencyProperty CommandTargetProperty = DependencyProperty.Register("CommandTarget", typeof(IInputElement), typeof(InfoTextBox), new PropertyMetadata((IInputElement)null));

        /// <summary>
        /// Identifies the CommandParameter dependency property.
        /// </summary>
        public static readonly DependencyProperty CommandParameterProperty = DependencyProperty.Register("CommandParameter", typeof(object), typeof(InfoTextBox), new PropertyMetadata((object)null));
    }
}

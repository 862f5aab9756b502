/*
 * A WPF control that keeps a font description, CurrentFont, in step with a bound RichTextBox in
 * both directions. Assigning TextBox moves the selection listener and the bold/italic/underline
 * command bindings from the old box to the new one, and seeds CurrentFont from the new box's
 * document. Each selection change reads the selection's formatting into a new FontData, which
 * replaces CurrentFont only when it differs. Edits to CurrentFont's own properties are written
 * back to the selection, or to a spring-loaded box's pending format when nothing is selected. An
 * attached property on ComboBoxes inside the picker returns keyboard focus to the text box after a
 * value is picked.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows;
using Yahoo.SharedWPF;
using System.ComponentModel;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;

namespace Yahoo.Messenger.SelreVio
{
    public class FontPicker : Control, INotifyPropertyChanged
    {
        #region INotifyPropertyChanged Members

        /// <summary>
        /// Explicit backing delegate for PropertyChanged. RaisePropertyChanged invokes it directly
        /// and does nothing when no one is subscribed.
        /// </summary>
        private PropertyChangedEventHandler _propertyChangedEvent;
        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                _propertyChangedEvent = (PropertyChangedEventHandler)Delegate.Combine(_propertyChangedEvent, value);
            }
            remove
            {
                _propertyChangedEvent = (PropertyChangedEventHandler)Delegate.Remove(_propertyChangedEvent, value);
            }
        }

        protected void RaisePropertyChanged(string propName)
        {
            if (_propertyChangedEvent != null)
            {
                _propertyChangedEvent(this, new PropertyChangedEventArgs(propName));
            }
        }
        #endregion

        static FontPicker()
        {
            // Makes WPF look up the theme style keyed by the FontPicker type, so the control's
            // template comes from that style.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(FontPicker), new FrameworkPropertyMetadata(typeof(FontPicker)));
        }

        public FontPicker()
        {
            // Visibility tracking is attached only between Loaded and Unloaded, so an unloaded
            // picker does not keep refreshing.
            Loaded += new RoutedEventHandler(FontPicker_Loaded);
            Unloaded += new RoutedEventHandler(FontPicker_Unloaded);
        }

        void FontPicker_Loaded(object sender, RoutedEventArgs e)
        {
            IsVisibleChanged += new DependencyPropertyChangedEventHandler(FontPicker_IsVisibleChanged);
        }

        void FontPicker_Unloaded(object sender, RoutedEventArgs e)
        {
            IsVisibleChanged -= new DependencyPropertyChangedEventHandler(FontPicker_IsVisibleChanged);
        }

        void FontPicker_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // UpdateFont ignores a hidden picker, so when the picker becomes visible it reads the
            // selection again to catch up on changes it missed.
            if (IsVisible)
            {
                UpdateFont(this.TextBox);
            }
        }

        #region FocusTextBoxAfterSelectionChanged attached property

        //this is attached to a ComboBox
        public static readonly DependencyProperty FocusTextBoxAfterSelectionChangedProperty =
            DependencyProperty.RegisterAttached("FocusTextBoxAfterSelectionChanged", typeof(bool), typeof(FontPicker),
                new UIPropertyMetadata(false, (DependencyObject obj, DependencyPropertyChangedEventArgs args) =>
                {
                    // Only ComboBoxes react; on other elements the value is stored but has no
                    // effect. WPF calls this callback only when the value actually changes, so
                    // setting true twice does not add the handlers twice.
                    if (obj is ComboBox)
                    {
                        ComboBox comboBox = obj as ComboBox;
                        if ((bool)args.NewValue)
                        {
                            // The handlers are added now only if the box is already visible. The
                            // IsVisibleChanged hook adds or removes them as visibility changes
                            // later.
                            if (comboBox.IsVisible)
                            {
                                FocusTextBoxAfterSelectionChanged_AddHandlers(comboBox);
                            }
                            comboBox.IsVisibleChanged += new DependencyPropertyChangedEventHandler(ComboBox_IsVisibleChanged);
                        }
                        else
                        {
                            // Turning the option off removes both the selection handlers and the
                            // visibility hook.
                            FocusTextBoxAfterSelectionChanged_RemoveHandlers(comboBox);
                            comboBox.IsVisibleChanged -= new DependencyPropertyChangedEventHandler(ComboBox_IsVisibleChanged);
                        }
                    }
                })
            );

        public static bool GetFocusTextBoxAfterSelectionChanged(DependencyObject obj)
        {
            return (bool)obj.GetValue(FocusTextBoxAfterSelectionChangedProperty);
        }

        public static void SetFocusTextBoxAfterSelectionChanged(DependencyObject obj, bool value)
        {
            obj.SetValue(FocusTextBoxAfterSelectionChangedProperty, value);
        }

        static void ComboBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // A visible box carries the SelectionChanged and DropDownClosed handlers; a hidden one
            // does not.
            if ((sender as ComboBox).IsVisible)
            {
                FocusTextBoxAfterSelectionChanged_AddHandlers(sender as ComboBox);
            }
            else
            {
                FocusTextBoxAfterSelectionChanged_RemoveHandlers(sender as ComboBox);
            }
        }

        static void FocusTextBoxAfterSelectionChanged_AddHandlers(ComboBox cb)
        {
            if (cb != null)
            {
                cb.SelectionChanged += new SelectionChangedEventHandler(ComboBox_SelectionChanged);
                cb.DropDownClosed += new EventHandler(ComboBox_DropDownClosed);
            }

        }

        static void FocusTextBoxAfterSelectionChanged_RemoveHandlers(ComboBox cb)
        {
            if (cb != null)
            {
                cb.SelectionChanged -= new SelectionChangedEventHandler(ComboBox_SelectionChanged);
                cb.DropDownClosed -= new EventHandler(ComboBox_DropDownClosed);
            }

        }

        /// <summary>
        /// When the user selects a value from the Family, Size, or Color pickers, this event
        /// will fire and we'll focus the RTB.
        /// </summary>
        static void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox cb = sender as ComboBox;
            // Focus moves only for a pick made in the open list while the combo box has keyboard
            // focus. A selection changed from code, or with the list closed, leaves focus where it
            // is.
            if (cb.IsKeyboardFocusWithin && cb.IsDropDownOpen)
            {
                FocusTextBox(cb);
            }
        }

        /// <summary>
        /// Double-clicking the combo-box popup will fire a double DropDownClosed event.
        /// Can't figure out a better way to do this.
        /// </summary>
        static void ComboBox_DropDownClosed(object sender, EventArgs e)
        {
            ComboBox cb = sender as ComboBox;
            // Define the Dispatcher Timer, and the Tick handler
            SelectionChangedEventHandler eh = null;

            // After the list closes, a SelectionChanged that arrives within 250 ms is handled
            // here. By then IsDropDownOpen is false, so ComboBox_SelectionChanged would not move
            // focus.
            DispatcherTimer timer = new DispatcherTimer(DispatcherPriority.Normal);
            timer.Interval = TimeSpan.FromMilliseconds(250);

            // If no selection arrives in time, the tick stops the timer and unhooks the one-shot
            // handler.
            timer.Tick += delegate(object tickSender, EventArgs tickArgs)
            {
                timer.Stop();
                timer = null;
                cb.SelectionChanged -= eh;
            };

            // eh is declared as null first so that this delegate can unsubscribe itself. The first
            // selection change stops the timer, so the tick never runs, and then focuses the text
            // box. Example: with the close at 0 ms, a selection at 40 ms leads to focus; a
            // selection at 300 ms finds no handler.
            eh = delegate(object selectionSender, SelectionChangedEventArgs selectionArgs)
            {
                timer.Stop();
                timer = null;
                cb.SelectionChanged -= eh;
                FocusTextBox(cb);
            };

            // Each DropDownClosed gets its own timer and handler pair. Two close events in a row
            // leave two pairs, and each pair is removed by its own tick or by the first selection
            // change.
            cb.SelectionChanged += eh;
            timer.Start();
        }

        static void FocusTextBox(ComboBox cb)
        {
            if (cb != null)
            {
                // The combo box must sit under a FontPicker found through GetVisualParentOfType.
                // If it does not, or if that picker has no focusable TextBox, nothing happens.
                FontPicker fp = cb.GetVisualParentOfType(typeof(FontPicker)) as FontPicker;
                if ((fp != null) && (fp.TextBox != null) && (fp.TextBox.Focusable))
                {
                    fp.TextBox.Focus();
                }
            }
        }
        #endregion

        private FontData _currentFont = null;
        public FontData CurrentFont
        {
            get
            {
                return _currentFont;
            }
            set
            {
                // The FontData subscription moves from the old value to the new one, so only edits
                // to the current font are written to the text.
                if (_currentFont != value)
                {
                    if (_currentFont != null)
                    {
                        _currentFont.PropertyChanged -= new PropertyChangedEventHandler(OnCurrentFontPropertyChanged);
                    }
                    _currentFont = value;
                    if (_currentFont != null)
                    {
                        _currentFont.PropertyChanged += new PropertyChangedEventHandler(OnCurrentFontPropertyChanged);
                    }
                    RaisePropertyChanged("CurrentFont");
                }
            }
        }

        void OnCurrentFontPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A picker with no text box ignores font edits.
            if (this.TextBox == null)
            {
                return;
            }

            FontData fd = sender as FontData;
            // With a spring-loaded box and an empty selection, the change is stored as the format
            // for the next typed text; otherwise it is applied to the selected text. Example: with
            // the caret placed and nothing selected, turning IsBold on sets the spring-loaded
            // weight. With "hello" selected, the same change alters that word's FontWeight.
            if ((this.TextBox is SpringLoadedRichTextBox) && this.TextBox.Selection.IsEmpty)
            {
                SpringLoadedRichTextBox sb = this.TextBox as SpringLoadedRichTextBox;
                // Property names not listed in either switch change nothing in the text.
                switch (e.PropertyName)
                {
                    case "FamilyData":
                        sb.SetSpringLoadedFontFamily(fd.FamilyData.Family);
                        break;
                    case "Size":
                        // A null size is skipped. The spring-loaded path passes Size.Value
                        // directly.
                        if (fd.Size != null)
                        {
                            sb.SetSpringLoadedFontSize(fd.Size.Value);
                        }
                        break;
                    case "IsBold":
                        sb.SetSpringLoadedFontWeight(fd.FontWeight);
                        break;
                    case "IsItalic":
                        sb.SetSpringLoadedFontStyle(fd.FontStyle);
                        break;
                    case "IsUnderlined":
                        sb.SetSpringLoadedFontUnderline(fd.IsUnderlined);
                        break;
                    case "Brush":
                        sb.SetSpringLoadedFontBrush(fd.Brush);
                        break;
                }
            }
            else
            {
                switch (e.PropertyName)
                {
                    case "FamilyData":
                        TextBox.Selection.ApplyPropertyValue(TextElement.FontFamilyProperty, fd.FamilyData.Family);
                        break;
                    case "Size":
                        if (fd.Size != null)
                        {
                            // The selection path passes DeviceIndependentSize rather than the Size
                            // value used by the spring-loaded path.
                            TextBox.Selection.ApplyPropertyValue(TextElement.FontSizeProperty, fd.DeviceIndependentSize);
                        }
                        break;
                    case "IsBold":
                        TextBox.Selection.ApplyPropertyValue(TextElement.FontWeightProperty, fd.FontWeight);
                        break;
                    case "IsItalic":
                        TextBox.Selection.ApplyPropertyValue(TextElement.FontStyleProperty, fd.FontStyle);
                        break;
                    case "IsUnderlined":
                        FontHelpers.SetUnderlineOnTextSelection(TextBox.Selection, fd.IsUnderlined);
                        break;
                    case "Brush":
                        TextBox.Selection.ApplyPropertyValue(TextElement.ForegroundProperty, fd.Brush);
                        break;
                }
            }
        }

        #region TextBox

        public RichTextBox TextBox
        {
            get
            {
                return (RichTextBox)GetValue(TextBoxProperty);
            }
            set
            {
                SetValue(TextBoxProperty, value);
            }
        }

        public static readonly DependencyProperty TextBoxProperty =
            DependencyProperty.Register("TextBox",
                typeof(RichTextBox), typeof(FontPicker),
                new UIPropertyMetadata(null, (DependencyObject obj, DependencyPropertyChangedEventArgs args) =>
                {
                    // Runs on every change of TextBox, including changes to or from null, and
                    // hands both the old and new values to AssignHandlers.
                    FontPicker picker = obj as FontPicker;
                    picker.AssignHandlers(args.OldValue as RichTextBox, args.NewValue as RichTextBox);
                })
            );

        private void AssignHandlers(RichTextBox oldval, RichTextBox newval)
        {
            // The old box loses the selection handler and the toggle bindings, so it no longer
            // drives this picker or is driven by it.
            if (oldval != null)
            {
                oldval.SelectionChanged -= new RoutedEventHandler(OnTextBoxSelectionChanged);
                RemoveCommandBindings(oldval);
            }

            if (newval != null)
            {
                newval.SelectionChanged += new RoutedEventHandler(OnTextBoxSelectionChanged);
                AddCommandBindings(newval);

                // Seeding prefers the FlowDocument's font settings and falls back to the box's
                // own. The size goes through FontPointsToSizeConverter with parameter "inv" and is
                // cast to int, and underline starts false. Replacing CurrentFont does not raise
                // FontData's PropertyChanged, so seeding writes nothing back to the text.
                if (newval.Document != null)
                {
                    CurrentFont = new FontData(
                        newval.Document.FontFamily,
                        (int)FontPointsToSizeConverter.Instance.Convert(newval.Document.FontSize, typeof(double), "inv", System.Globalization.CultureInfo.CurrentCulture),
                        newval.Document.FontWeight,
                        newval.Document.FontStyle,
                        newval.Document.Foreground,
                        false);
                }
                else
                {
                    CurrentFont = new FontData(
                        newval.FontFamily,
                        (int)FontPointsToSizeConverter.Instance.Convert(newval.FontSize, typeof(double), "inv", System.Globalization.CultureInfo.CurrentCulture),
                        newval.FontWeight,
                        newval.FontStyle,
                        newval.Foreground,
                        false);
                }                            
            }
        }

        void OnTextBoxSelectionChanged(object sender, RoutedEventArgs e)
        {
            RichTextBox rtb = sender as RichTextBox;
            // If the user clicks to select some text and that selection matches the spring-loaded format, then we
            // want to keep the picker showing the spring-loaded format because that's what IM strings will be using.
            // We should always update the picker unless the selection matches the spring-loaded format.  Clicking
            // in the middle of a font-change call is a legitimate way to change the edit format.
            if (!(rtb is SpringLoadedRichTextBox) || !(rtb as SpringLoadedRichTextBox).SpringLoadedSelectionMatchesCurrent())
            {
                UpdateFont(rtb);
            }

        }

        void UpdateFont(RichTextBox rtb)
        {
            if (rtb == null)
            {
                return;
            }

            // A hidden picker skips the read; FontPicker_IsVisibleChanged repeats it when the
            // picker is shown again.
            if (!IsVisible)
            {
                return;
            }

            TextRange selection = rtb.Selection;
            bool update = false;
            object obj;

            FontFamily family = null;
            // GetPropertyValue returns DependencyProperty.UnsetValue when a property differs
            // across the selection, so the type tests below fail and the defaults are kept. The
            // defaults are a null family, null size, normal weight and style, a black brush and no
            // underline. Example: a selection that is half bold and half normal is shown as normal
            // weight.
            obj = selection.GetPropertyValue(TextElement.FontFamilyProperty);
            if (obj is FontFamily)
            {
                family = (FontFamily)obj;
            }
            
            int? size = null;
            obj = selection.GetPropertyValue(TextElement.FontSizeProperty);
            if (obj is Double)
            {
                // Only a Double size is converted, using the same "inv" conversion as when
                // seeding.
                size = (int)FontPointsToSizeConverter.Instance.Convert(obj, typeof(int), "inv", System.Globalization.CultureInfo.CurrentCulture);
            }
            
            FontWeight fontWeight = FontWeights.Normal;
            obj = selection.GetPropertyValue(TextElement.FontWeightProperty);
            if (obj is FontWeight)
            {
                fontWeight = (FontWeight)obj;
            }
            
            FontStyle fontStyle = FontStyles.Normal;
            obj = selection.GetPropertyValue(TextElement.FontStyleProperty);
            if (obj is FontStyle)
            {
                fontStyle = (FontStyle)obj;
            }
            
            Brush brush = Brushes.Black;
            obj = selection.GetPropertyValue(TextElement.ForegroundProperty);
            if (obj is Brush)
            {
                brush = obj as Brush;
            }

            // The type name is written in full because inside this class the name TextBox means
            // the TextBox property, not the WPF TextBox type.
            obj = selection.GetPropertyValue(System.Windows.Controls.TextBox.TextDecorationsProperty);
            bool underline = false;
            if (obj is TextDecorationCollection)
            {
                underline = FontHelpers.TextDecorationContainsUnderline((TextDecorationCollection)obj);
            }

            // FindFamily receives the family even when it is null.
            FontData fontData = 
                new FontData(
                    FontHelpers.FindFamily(family), size, fontWeight, fontStyle, brush, underline);

            // Replacing only on inequality avoids a CurrentFont change notification while the
            // caret moves within text of a single format.
            if (!this.CurrentFont.Equals(fontData))
            {
                CurrentFont = fontData;
            }
        }
        #endregion

        #region Toggle Commands

        /// <summary>
        /// Built once per picker and then reused, so RemoveCommandBindings passes the same
        /// CommandBinding objects that AddCommandBindings added. Newly built bindings for the same
        /// commands would not be the instances held by the box.
        /// </summary>
        protected CommandBindingCollection ToggleCommandBindings
        {
            get
            {
                if (_toggleCommandBindings == null)
                {
                    _toggleCommandBindings = new CommandBindingCollection();
                    _toggleCommandBindings.Add(new CommandBinding(EditingCommands.ToggleBold, ToggleCommand_Executed));
                    _toggleCommandBindings.Add(new CommandBinding(EditingCommands.ToggleItalic, ToggleCommand_Executed));
                    _toggleCommandBindings.Add(new CommandBinding(EditingCommands.ToggleUnderline, ToggleCommand_Executed));
                }
                return _toggleCommandBindings;
            }
        }

        private CommandBindingCollection _toggleCommandBindings;

        private void AddCommandBindings(RichTextBox rtb)
        {
            AddCommandBindings(rtb, null);
        }

        private void AddCommandBindings(RichTextBox rtb, ICommand command)
        {
            if (rtb != null)
            {
                foreach (CommandBinding binding in ToggleCommandBindings)
                {
                    // A null command selects all three bindings; otherwise only the binding for
                    // that command is chosen.
                    if ((command == null) || (binding.Command == command))
                    {
                        rtb.CommandBindings.Add(binding);
                    }
                }
            }
        }

        private void RemoveCommandBindings(RichTextBox rtb)
        {
            RemoveCommandBindings(rtb, null);
        }

        private void RemoveCommandBindings(RichTextBox rtb, ICommand command)
        {
            if (rtb != null)
            {
                foreach (CommandBinding binding in ToggleCommandBindings)
                {
                    if ((command == null) || (binding.Command == command))
                    {
                        rtb.CommandBindings.Remove(binding);
                    }
                }
            }
        }

        private void ToggleCommand_Executed(Object sender, ExecutedRoutedEventArgs e)
        {
            // Each toggle flips a flag on CurrentFont. The text changes only through CurrentFont's
            // PropertyChanged, which OnCurrentFontPropertyChanged handles under IsBold, IsItalic
            // and IsUnderlined. CurrentFont is set whenever a text box is assigned, which is also
            // when these bindings are added.
            if (e.Command == EditingCommands.ToggleBold)
            {
                CurrentFont.IsBold = !(CurrentFont.IsBold);
            }
            else if (e.Command == EditingCommands.ToggleItalic)
            {
                CurrentFont.IsItalic = !(CurrentFont.IsItalic);
            }
            else if (e.Command == EditingCommands.ToggleUnderline)
            {
                CurrentFont.IsUnderlined = !(CurrentFont.IsUnderlined);
            }
        }
        #endregion
    }
}

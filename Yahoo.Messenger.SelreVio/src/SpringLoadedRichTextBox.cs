/*
 * Extends RichTextBox so that font settings chosen while nothing is selected are held as pending
 * ("spring-loaded") and applied to the next typed text. The Set methods store values in a shared
 * FontData, set one flag bit per property and record the current selection through ResetSelection.
 * OnTextInput inserts the typed text, applies only the flagged properties, then clears all flags,
 * so the pending state is used once. OnSelectionChanged throws the pending state away when the
 * selection leaves the recorded range, except while OnTextInput suppresses it during insertion.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.ComponentModel;
using System.Windows.Input;
using Yahoo.SharedWPF;

namespace Yahoo.Messenger.SelreVio
{
    /// <summary>
    /// RichTextBox that supports spring-loaded fonts
    /// </summary>
    public class SpringLoadedRichTextBox : RichTextBox, INotifyPropertyChanged
    {
        #region Spring-loaded

        /// <summary>
        /// Bit flags that mark which FontData properties are pending; they combine, so for example
        /// Family|Weight is 5.
        /// </summary>
        [Flags]
        enum FontDataFlags
        {
            None      = 0,
            Family    = 1,
            Size      = 2,
            Weight    = 4,
            Style     = 8,
            Underline = 16,
            Color     = 32
        }
        /// <summary>
        /// Created lazily by SpringLoadedFontData and kept across uses; only properties whose flag
        /// is set are applied, so older values left in it are ignored.
        /// </summary>
        FontData _springLoadedFontData;
        /// <summary>
        /// None means nothing is pending, which IsSpringLoaded reports as false.
        /// </summary>
        FontDataFlags _springLoadedFontDataFlags = FontDataFlags.None;

        /// <summary>
        /// Selection recorded by ResetSelection when settings were last set; OnSelectionChanged
        /// compares the live selection against it.
        /// </summary>
        TextRange _springLoadedSelectedRange;

        /// <summary>
        /// Fires when any property changes
        /// </summary>
        public new event PropertyChangedEventHandler PropertyChanged;
        protected void RaisePropertyChanged(string propName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
            }
        }

        protected override void OnTextInput(TextCompositionEventArgs e)
        {
            // Typing is taken over only at a caret with pending settings; typing over a selection,
            // or with nothing pending, goes through normal RichTextBox handling.
            if (Selection.IsEmpty && IsSpringLoaded)
            {
                // BeginChange and EndChange group the insertion and all formatting into one change
                // block.
                this.BeginChange();

                // Assigning Selection.Text changes the selection, and OnSelectionChanged would
                // otherwise find it no longer matches the recorded range and clear the flags
                // before they are applied.
                _deferSelectionChanges = true;
                // The selection now covers the inserted text, which the following calls format.
                Selection.Text = e.Text;
                _deferSelectionChanges = false;

                // Family and Size also skip a null value held in FontData, so a set flag alone
                // does not apply them.
                if (CheckSpringLoadedFlags(FontDataFlags.Family) &&
                    SpringLoadedFontData.FamilyData.Family != null)
                {
                    this.Selection.ApplyPropertyValue(TextElement.FontFamilyProperty, SpringLoadedFontData.FamilyData.Family);
                }
                if (CheckSpringLoadedFlags(FontDataFlags.Size) &&
                    SpringLoadedFontData.DeviceIndependentSize != null)
                {
                    this.Selection.ApplyPropertyValue(TextElement.FontSizeProperty, SpringLoadedFontData.DeviceIndependentSize.Value);
                }
                if (CheckSpringLoadedFlags(FontDataFlags.Weight))
                {
                    this.Selection.ApplyPropertyValue(TextElement.FontWeightProperty, SpringLoadedFontData.FontWeight);
                }
                if (CheckSpringLoadedFlags(FontDataFlags.Style))
                {
                    this.Selection.ApplyPropertyValue(TextElement.FontStyleProperty, SpringLoadedFontData.FontStyle);
                }
                if (CheckSpringLoadedFlags(FontDataFlags.Underline))
                {
                    FontHelpers.SetUnderlineOnTextSelection(this.Selection, SpringLoadedFontData.IsUnderlined);
                }
                if (CheckSpringLoadedFlags(FontDataFlags.Color))
                {
                    this.Selection.ApplyPropertyValue(TextElement.ForegroundProperty, SpringLoadedFontData.Brush);
                }

                // Pending settings are one-shot: once cleared here, only the text from this input
                // receives them.
                _springLoadedFontDataFlags = FontDataFlags.None;

                // Cause expected font state to correspond to pre-existing text
                TextPointer position = this.Selection.End.GetPositionAtOffset(0, LogicalDirection.Backward);
                this.Selection.Select(position, position);

                this.EndChange();
            }
            else
            {
                base.OnTextInput(e);
            }
        }

        bool CheckSpringLoadedFlags(FontDataFlags flags)
        {
            // True only when every bit in flags is set: with Family|Weight (5) pending, asking for
            // Family gives 5 & 1 == 1, so true.
            return (_springLoadedFontDataFlags & flags) == flags;
        }

        bool _deferSelectionChanges;
        protected override void OnSelectionChanged(RoutedEventArgs e)
        {
            // Returning before base also skips the normal selection-change handling.
            if (_deferSelectionChanges)
            {
                return;
            }

            base.OnSelectionChanged(e);

            // Moving the caret or selection away from where the settings were chosen drops both
            // the recorded range and all pending flags.
            if (!IsSpringLoaded || !SpringLoadedSelectionMatchesCurrent())
            {
                SpringLoadedSelectedRange = null;
                _springLoadedFontDataFlags = FontDataFlags.None;
            }
        }

        /// <summary>
        /// Returns SpringLoadedFontData that's being modified when spring-loaded fonts are in use
        /// </summary>
        public FontData SpringLoadedFontData
        {
            get
            {
                if (_springLoadedFontData == null)
                {
                    _springLoadedFontData = new FontData();
                }

                return _springLoadedFontData;
            }
        }
        public void SetSpringLoadedFontFamily(FontFamily family)
        {
            // FamilyData is stored even for null, but a null family clears its flag so it is not
            // applied.
            SpringLoadedFontData.FamilyData = FontHelpers.FindFamily(family);
            if (family != null)
            {
                _springLoadedFontDataFlags |= FontDataFlags.Family;
            }
            else
            {
                _springLoadedFontDataFlags &= ~FontDataFlags.Family;
            }

            ResetSelection();
        }
        public void SetSpringLoadedFontSize(int? size)
        {
            // As with family, a null size removes Size from the pending set.
            SpringLoadedFontData.Size = size;
            if (size != null)
            {
                _springLoadedFontDataFlags |= FontDataFlags.Size;
            }
            else
            {
                _springLoadedFontDataFlags &= ~FontDataFlags.Size;
            }

            ResetSelection();
        }
        public void SetSpringLoadedFontWeight(FontWeight weight)
        {
            // Weight, style, underline and brush always set their flag, even for default values,
            // so for example SetSpringLoadedFontUnderline(false) forces non-underlined text on the
            // next input.
            SpringLoadedFontData.FontWeight = weight;
            _springLoadedFontDataFlags |= FontDataFlags.Weight;
            ResetSelection();
        }
        public void SetSpringLoadedFontStyle(FontStyle style)
        {
            SpringLoadedFontData.FontStyle = style;
            _springLoadedFontDataFlags |= FontDataFlags.Style;
            ResetSelection();
        }
        public void SetSpringLoadedFontUnderline(bool bUnderline)
        {
            SpringLoadedFontData.IsUnderlined = bUnderline;
            _springLoadedFontDataFlags |= FontDataFlags.Underline;
            ResetSelection();
        }
        public void SetSpringLoadedFontBrush(Brush color)
        {
            SpringLoadedFontData.Brush = color;
            _springLoadedFontDataFlags |= FontDataFlags.Color;
            ResetSelection();
        }

        public bool IsSpringLoaded
        {
            get
            {
                // True when at least one property is pending.
                return _springLoadedFontDataFlags != FontDataFlags.None;
            }
        }

        /// <returns>True if range matches current selection</returns>
        public bool SpringLoadedSelectionMatchesCurrent()
        {
            return SpringLoadedSelectionMatches(new TextRange(Selection.Start, Selection.End));
        }

        public bool SpringLoadedSelectionMatches(TextRange range)
        {
            return WpfUtils.AreTextRangesEqual(SpringLoadedSelectedRange, range);
        }

        /// <summary>
        /// Records the current selection as the range the pending settings belong to, so the next
        /// OnSelectionChanged at that spot keeps them. Returns true when the range was updated and
        /// false when it already matched. If a null family or size has cleared every flag, null is
        /// recorded instead.
        /// </summary>
        protected bool ResetSelection()
        {
            // Don't reapply an unchanged state
            if (!SpringLoadedSelectionMatchesCurrent())
            {
                if (IsSpringLoaded)
                {
                    SpringLoadedSelectedRange = new TextRange(Selection.Start, Selection.End);
                }
                else
                {
                    SpringLoadedSelectedRange = null;
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// Selection range that the spring-loaded font settings apply to
        /// </summary>
        public TextRange SpringLoadedSelectedRange
        {
            get
            {
                return _springLoadedSelectedRange;
            }
            protected set
            {
                _springLoadedSelectedRange = value;
            }
        }

        #endregion
    }
}

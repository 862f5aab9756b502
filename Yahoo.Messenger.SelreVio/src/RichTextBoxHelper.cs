/*
 * The attached properties MinLines, MaxLines and UseMinMaxAnimation make a RichTextBox size its
 * document view to fit its text between a minimum and a maximum line count. Setting any of them
 * records the box in a static dictionary with a RichTextBoxHelperData record and hooks Loaded,
 * TextChanged and Unloaded. Unloaded removes the entry and the TextChanged and Unloaded hooks, and
 * Loaded registers the box again. Each load or text change queues one height pass at ContextIdle
 * priority, and IsClean stops a second pass being queued before it runs. The pass measures line
 * heights, then animates the height or sets it directly, and FinishAnimating restores a vertical
 * scrollbar hidden during the resize.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Yahoo.SharedWPF;
using Yahoo.Shared;
using System.Windows.Documents;

namespace Yahoo.Messenger.SelreVio
{
    public class RichTextBoxHelper
    {
        #region MinLines & MaxLines

        /// <summary>
        /// Created by the first property change and keyed by box; an entry holds its box until that
        /// box is unloaded.
        /// </summary>
        private static Dictionary<RichTextBox, RichTextBoxHelperData> _richTextBoxesForMinMax = null;

        /// <summary>
        /// Both line counts default to 0.
        /// </summary>
        public static readonly DependencyProperty MinLinesProperty =
            DependencyProperty.RegisterAttached(
                "MinLines", typeof(uint), typeof(RichTextBoxHelper), new UIPropertyMetadata(0U, (DependencyObject obj, DependencyPropertyChangedEventArgs args) =>
                {
                    SetupMinMaxHooks(obj);
                }));

        public static readonly DependencyProperty MaxLinesProperty =
            DependencyProperty.RegisterAttached(
                "MaxLines", typeof(uint), typeof(RichTextBoxHelper), new UIPropertyMetadata(0U, (DependencyObject obj, DependencyPropertyChangedEventArgs args) =>
                {
                    SetupMinMaxHooks(obj);
                }));

        public static readonly DependencyProperty UseMinMaxAnimationProperty =
            DependencyProperty.RegisterAttached(
                "UseMinMaxAnimation", typeof(bool), typeof(RichTextBoxHelper), new UIPropertyMetadata(true, (DependencyObject obj, DependencyPropertyChangedEventArgs args) =>
                {
                    SetupMinMaxHooks(obj);
                }));

        public static uint GetMinLines(DependencyObject obj)
        {
            return (uint)obj.GetValue(MinLinesProperty);
        }

        public static void SetMinLines(DependencyObject obj, uint value)
        {
            obj.SetValue(MinLinesProperty, value);
        }

        public static uint GetMaxLines(DependencyObject obj)
        {
            return (uint)obj.GetValue(MaxLinesProperty);
        }

        public static void SetMaxLines(DependencyObject obj, uint value)
        {
            obj.SetValue(MaxLinesProperty, value);
        }

        public static bool GetUseMinMaxAnimation(DependencyObject obj)
        {
            return (bool)obj.GetValue(UseMinMaxAnimationProperty);
        }

        public static void SetUseMinMaxAnimation(DependencyObject obj, bool value)
        {
            obj.SetValue(UseMinMaxAnimationProperty, value);
        }

        /// <summary>
        /// Ignores targets that are not RichTextBox. A box already in the dictionary is not hooked
        /// again, so setting a second property adds no duplicate handlers.
        /// </summary>
        private static void SetupMinMaxHooks(DependencyObject obj)
        {
            if (!(obj is RichTextBox)) return;
            RichTextBox richTextBox = (RichTextBox)obj;

            if (_richTextBoxesForMinMax == null)
            {
                _richTextBoxesForMinMax = new Dictionary<RichTextBox, RichTextBoxHelperData>();
            }

            if (!_richTextBoxesForMinMax.ContainsKey(richTextBox))
            {
                RichTextBoxHelperData data = new RichTextBoxHelperData();
                {
                    data.NeedsScrollBarFix = false;
                    data.LastStoryboard = null;
                }
                _richTextBoxesForMinMax[richTextBox] = data;

                // Loaded stays attached once set, so it is taken off first to be added only once
                richTextBox.Loaded -= RtbLoadedForMinMaxLines;
                richTextBox.Loaded += RtbLoadedForMinMaxLines;
                // Because of the ContainsKey check, TextChanged and Unloaded are added once per
                // registration and removed together on unload.
                richTextBox.TextChanged += new System.Windows.Controls.TextChangedEventHandler(RtbTextChangedForMinMaxLines);
                richTextBox.Unloaded += RtbUnloadedForMinMaxLines;
            }
        }

        private static void RtbLoadedForMinMaxLines(object sender, RoutedEventArgs e)
        {
            RichTextBox richTextBox = sender as RichTextBox;
            // An unload drops the hooks and the entry, so a box loaded again sets them up anew.
            if (!_richTextBoxesForMinMax.ContainsKey(richTextBox)) SetupMinMaxHooks(richTextBox);
            // Sizes the box as soon as it is loaded, before any text change.
            UpdateHeight(richTextBox);
        }


        private static void RtbUnloadedForMinMaxLines(object sender, RoutedEventArgs e)
        {
            RichTextBox richTextBox = sender as RichTextBox;
            // Removing through a new delegate instance works because delegates compare equal by
            // target and method.
            richTextBox.TextChanged -= new System.Windows.Controls.TextChangedEventHandler(RtbTextChangedForMinMaxLines);
            richTextBox.Unloaded -= RtbUnloadedForMinMaxLines;
            if (_richTextBoxesForMinMax.ContainsKey(richTextBox))
            {
                _richTextBoxesForMinMax.Remove(richTextBox);
            }            
        }

        private static void RtbTextChangedForMinMaxLines(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            UpdateHeight(sender as RichTextBox);
        }
        private static void UpdateHeight(RichTextBox rtb)
        {
            // Skips boxes that are not yet loaded, because the template's ScrollViewer and text
            // layout are not available then, and skips boxes with no dictionary entry.
            if (rtb == null || !rtb.IsLoaded) return;

            RichTextBoxHelperData data;
            if (_richTextBoxesForMinMax == null || !_richTextBoxesForMinMax.TryGetValue(rtb, out data)) return;

            ScrollViewer scrollViewer = WpfUtils.GetVisualChildOfType(rtb, typeof(ScrollViewer)) as ScrollViewer;

            // A scrollbar that is not shown while the box's setting is Auto is switched to Hidden
            // during the resize. NeedsScrollBarFix records this so FinishAnimating switches it
            // back to Auto.
            if (!data.NeedsScrollBarFix && (Visibility.Visible != scrollViewer.ComputedVerticalScrollBarVisibility) && (ScrollViewer.GetVerticalScrollBarVisibility(rtb) == ScrollBarVisibility.Auto))
            {
                data.NeedsScrollBarFix = true;
                ScrollViewer.SetVerticalScrollBarVisibility(rtb, ScrollBarVisibility.Hidden);
            }

            // A false IsClean means a pass is already queued. That pass reads the text when it
            // runs, so it also covers this change.
            if (!data.IsClean) return;
            data.IsClean = false;

            // ContextIdle runs after layout and render work, so the line positions read by
            // DoUpdateHeight reflect the new text.
            System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, (ZeroArgDelegate)delegate
            {
                DoUpdateHeight(rtb);
            });
        }

        private static void DoUpdateHeight(RichTextBox rtb)
        {
            RichTextBoxHelperData data;
            if (_richTextBoxesForMinMax == null || !_richTextBoxesForMinMax.TryGetValue(rtb, out data)) return;

            // The uint values become doubles so that minLines / lines below divides in floating
            // point.
            double minLines = GetMinLines(rtb);
            double maxLines = GetMaxLines(rtb);
            TextPointer start = rtb.Document.ContentStart.GetLineStartPosition(0);

            // Start by calculating a minimum height for the desired number of lines.
            double minHeight = minLines * start.GetCharacterRect(LogicalDirection.Forward).Height;

            // Then calculate up to maxLines while there's text.
            double height = 0;
            if (minLines > 0 || maxLines > 0 || minLines <= maxLines)
            {
                uint lines;
                TextPointer end;
                // Walks at most maxLines lines; with MaxLines 0 no line is measured and minHeight
                // is used. Example: MinLines 3, MaxLines 5 and two 16-high lines sum to 32, and
                // since 2 < 3 the height becomes 32 × 3 / 2 = 48.
                for (lines = 0; start != null && lines < maxLines; lines++, start = end)
                {
                    // On the last line the next line start is null, so the inner loop runs to the
                    // end of the document.
                    end = start.GetLineStartPosition(1);
                    double maxCharHeight = 0;
                    for (; start != null && (end == null || start.CompareTo(end) < 0); start = start.GetNextContextPosition(LogicalDirection.Forward))
                    {
                        // Keep track of the biggest space in this line.
                        maxCharHeight = Math.Max(maxCharHeight, start.GetCharacterRect(LogicalDirection.Forward).Height);
                    }
                    // Accumulate the biggest per-line heights.
                    height += maxCharHeight;
                }
                // If we didn't reach the minimum line count, extrapolate the missing rows.
                if (lines > 0 && lines < minLines)
                    height *= minLines / lines;
            }

            // If height is still zero, we couldn't calculate text.
            if (height == 0)
                height = minHeight;

            // The height goes on the inner FlowDocumentView when it is found in the template, and
            // on the box itself otherwise.
            FrameworkElement FVE = WpfUtils.GetVisualChildOfType(rtb, "MS.Internal.Documents.FlowDocumentView") as FrameworkElement;
            if (FVE == null)
            {
                FVE = rtb;
            }
            // Only animate if the height is different.
            if (Math.Abs(FVE.ActualHeight - height) > 0.001)
            {
                if (GetUseMinMaxAnimation(rtb))
                {
                    // Animate the height over 0.1 seconds
                    Storyboard storyboard = new Storyboard();
                    {
                        // Both fill behaviours are Stop, so the animated value is dropped at the
                        // end and the Completed handler writes the final Height as a local value.
                        storyboard.FillBehavior = FillBehavior.Stop;
                    }
                    DoubleAnimation animation = new DoubleAnimation();
                    {
                        storyboard.Children.Add(animation);
                        animation.Duration = new Duration(TimeSpan.FromMilliseconds(100));
                        animation.FillBehavior = FillBehavior.Stop;
                        // An infinite height leaves To unset, so the animation runs toward the
                        // element's base Height.
                        if (!double.IsInfinity(height))
                        {
                            animation.To = height;
                        }
                        Storyboard.SetTargetProperty(animation, new PropertyPath(RichTextBox.HeightProperty));
                        // An auto (NaN) Height has no numeric start value, so the animation starts
                        // from the current ActualHeight.
                        if (double.IsNaN(FVE.Height))
                        {
                            animation.From = FVE.ActualHeight;
                        }
                    }
                    storyboard.Completed += delegate(Object sender, EventArgs e)
                    {
                            FinishAnimating(rtb, data, height, FVE);
                        };
                    // Stop the current storyboard if there is one so that the new animation can start
                    // where the old one is currently.
                    if (data.LastStoryboard != null)
                    {
                        // Stopping the earlier storyboard lets the new one take over. The last
                        // argument of Begin makes the storyboard controllable, which Stop(FVE)
                        // needs.
                        data.LastStoryboard.Stop(FVE);
                        data.LastStoryboard = null;
                    }
                    storyboard.Begin(FVE, HandoffBehavior.SnapshotAndReplace, true);
                    data.LastStoryboard = storyboard;
                }
                else
                {
                    FinishAnimating(rtb, data, height, FVE);
                }
            }
            else
            {
                FinishAnimating(rtb, data, height, FVE);
            }
            // Cleared only after the pass has set or started the new height, so the next text
            // change can queue a fresh pass.
            data.IsClean = true;
        }

        private static void FinishAnimating(RichTextBox rtb, RichTextBoxHelperData data, double height, FrameworkElement FVE)
        {
            // Writes the final height as a local value, then restores the Auto scrollbar hidden by
            // UpdateHeight.
            FVE.Height = height;
            if (data.NeedsScrollBarFix)
            {
                ScrollViewer.SetVerticalScrollBarVisibility(rtb, ScrollBarVisibility.Auto);
                data.NeedsScrollBarFix = false;
            }
        }

        /// <summary>
        /// Collapses the selection to its end and types the text there, so text goes after the
        /// current selection rather than at the end of the document. Nothing happens when that
        /// point is not an insertion position.
        /// </summary>
        public static void AppendText(RichTextBox rtb, string text)
        {
            if (rtb == null || String.IsNullOrEmpty(text)) return;

            if (rtb.Selection.End.IsAtInsertionPosition)
            {
                rtb.Selection.Select(rtb.Selection.End, rtb.Selection.End);
                rtb.Selection.Text = text;
            }
        }

        #endregion
    }

    /// <summary>
    /// Per-box state for the height passes. IsClean starts true, meaning no pass is queued.
    /// LastStoryboard is the running height animation, and NeedsScrollBarFix marks a scrollbar
    /// hidden for the resize.
    /// </summary>
    internal class RichTextBoxHelperData
    {
        private bool _needsFix;
        private Storyboard _lastBoard;
        private bool _isClean = true;

        public bool NeedsScrollBarFix
        {
            get
            {
                return _needsFix;
            }
            set
            {
                _needsFix = value;
            }
        }

        public Storyboard LastStoryboard
        {
            get
            {
                return _lastBoard;
            }
            set
            {
                _lastBoard = value;
            }
        }

        public bool IsClean
        {
            get
            {
                return _isClean;
            }
            set
            {
                _isClean = value;
            }
        }

    }
}

/*
 * Converts chat messages between a markup of escape-style shorthand codes, HTML-like tags and
 * smiley text on one side and WPF flow content on the other. Convert scans a message's raw text
 * with one combined regex. It keeps font, size, weight, style, underline and colour as running
 * state and emits styled runs and smiley images into a Span. ConvertBack walks flow content and
 * writes each run with a full restatement of its formatting in that markup. FilterDocumentContent
 * reshapes flow content in place down to paragraphs, sections, runs, spans and line breaks,
 * clamping font sizes to the same range the parser uses.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Text.RegularExpressions;
using System.Text;
using Yahoo.SharedWPF;
using System.Windows.Controls.Primitives;

namespace Yahoo.Messenger.SelreVio
{
    public class YmlToXamlConverter : IValueConverter
    {
        public static YmlToXamlConverter Instance = new YmlToXamlConverter();
        /// <summary>
        /// Matches a tag starting with '#', a letter or '/', e.g. "&lt;b&gt;", "&lt;/font&gt;" or a
        /// '#' colour tag. Matching runs with IgnoreCase, so uppercase tag names match too.
        /// </summary>
        protected static string PATTERN_TAG_REGEX = @"<[#a-z\/][^<>]*>";
        /// <summary>
        /// An ESC character, then '[', then a lazily matched code captured in group 1, then 'm'.
        /// For example ESC[1m captures the code "1".
        /// </summary>
        protected const string PATTERN_SHORTHAND_REGEX = "\x1B\\[(.*?)m";
        protected const string PATTERN_SHORTHAND_START = "\x1B[";
        /// <summary>
        /// Alternation of the shorthand, tag and smiley patterns. It is shared by every instance
        /// and rebuilt whenever the smiley collection changes.
        /// </summary>
        protected static string _pattern = string.Empty;
        private static FontFamily _defaultFontFamily = new FontFamily("Arial");
        /// <summary>
        /// Sizes are kept in WPF device-independent units; dividing points by 0.75 converts them.
        /// The 10 pt default becomes about 13.33, and the 6 to 32 pt range becomes 8 to about
        /// 42.67.
        /// </summary>
        private static double _defaultFontSize = (10.0 / SIZE_TO_POINTS);
        private static double _minFontSize = (6.0 / SIZE_TO_POINTS);
        private static double _maxFontSize = (32.0 / SIZE_TO_POINTS);
        /// <summary>
        /// Maps the numeric and "lc" shorthand colour codes to brushes. The codes "0", "lc" and
        /// "30" all mean black.
        /// </summary>
        private static Dictionary<string, Brush> _idToColorMap = null;
        private static Dictionary<Brush, string> _colorToIdMap = null;
        private const double SIZE_TO_POINTS = 0.75;
        /// <summary>
        /// Per-instance default text colour. It applies before any colour code, after closing
        /// colour tags and when a colour fails to parse; the shared Instance keeps black.
        /// </summary>
        private System.Windows.Media.Brush _foreground = Brushes.Black;
        /// <summary>
        /// Placeholder names that route '#' colour tags and smiley-like tags to their own switch
        /// cases.
        /// </summary>
        private const string HEXCOLOR_TAG = "__hex__color__";
        private const string ISSMILEY_TAG = "__smiley__";

        static YmlToXamlConverter()
        {
            // The handler is static, so this single subscription keeps _pattern in step with later
            // smiley changes for all instances.
            SmileyManager.Current.Smileys.CollectionChanged += Smileys_CollectionChanged;
            UpdatePattern();
            _idToColorMap = new Dictionary<string, Brush>();
            _idToColorMap.Add("0", Brushes.Black);
            _idToColorMap.Add("lc", Brushes.Black);
            _idToColorMap.Add("30", Brushes.Black);
            _idToColorMap.Add("31", Brushes.Blue);
            _idToColorMap.Add("32", Brushes.Cyan);
            _idToColorMap.Add("33", Brushes.Gray);
            _idToColorMap.Add("34", Brushes.Green);
            _idToColorMap.Add("35", Brushes.Pink);
            _idToColorMap.Add("36", Brushes.Purple);
            _idToColorMap.Add("37", Brushes.Orange);
            _idToColorMap.Add("38", Brushes.Red);
            _idToColorMap.Add("39", Brushes.Yellow);
        }

        static void Smileys_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdatePattern();
        }

        private static void UpdatePattern()
        {
            List<string> patterns = new List<string>();
            patterns.Add(PATTERN_SHORTHAND_REGEX);
            patterns.Add(PATTERN_TAG_REGEX);
            // Smileys are copied and then sorted by pattern length, longest first; null and empty
            // patterns sort to the front, where the loop below skips them. Regex alternation takes
            // the first alternative that matches at a position, so ":-))" has to come before ":-)"
            // to be matched whole.
            List<Smiley> smileys = new List<Smiley>(SmileyManager.Current.Smileys);
            smileys.Sort(
                delegate(Smiley s1, Smiley s2)
                {
                    if (s1 == null && s2 == null) return 0;
                    if (s1 == null) return -1;
                    if (s2 == null) return 1;
                    bool s1RegexIsEmpty = string.IsNullOrEmpty(s1.RegexPattern);
                    bool s2RegexIsEmpty = string.IsNullOrEmpty(s2.RegexPattern);
                    if (s1RegexIsEmpty && s2RegexIsEmpty) return 0;
                    if (s1RegexIsEmpty) return -1;
                    if (s2RegexIsEmpty) return 1;
                    return s2.RegexPattern.Length.CompareTo(s1.RegexPattern.Length);
                });
            foreach (Smiley s in smileys)
            {
                // Patterns are escaped so they match as literal text, not as regex syntax. An
                // alternate pattern follows its main one and is not sorted by its own length.
                if (!string.IsNullOrEmpty(s.RegexPattern)) patterns.Add(Regex.Escape(s.RegexPattern));
                if (!string.IsNullOrEmpty(s.AltRegexPattern)) patterns.Add(Regex.Escape(s.AltRegexPattern));
            }
            // Shorthand codes come first and tags second, so at any position they win over smiley
            // text starting there.
            _pattern = string.Join("|",patterns.ToArray());
        }

        public YmlToXamlConverter()
        {
        }

        public YmlToXamlConverter(Brush fg)
        {
            DefaultForeground = fg;
        }

        public YmlToXamlConverter(Color color) : this(new SolidColorBrush(color))
        {
        }

        public Brush DefaultForeground
        {
            get { return _foreground; }
            set { _foreground = value; }
        }

        #region IValueConverter Members

        /// <summary>
        /// A TextMessage becomes a wrapping TextBlock when the parameter is "uielement" in any
        /// letter case, otherwise a Span. Any other value returns Binding.DoNothing, which leaves
        /// the target unchanged.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is TextMessage)
            {
                if (parameter is string &&
                    ((string)parameter).ToLower() == "uielement") return ParseMessageIntoUIElement(value as TextMessage);
                else return ParseMessage(value as TextMessage);
            }
            else return Binding.DoNothing;
        }

        /// <summary>
        /// Serialises flow content back into markup. A FlowDocument is not a Block, so it needs its
        /// own test. Unsupported types give an empty string.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            StringBuilder sb = new StringBuilder();
            if (value is FlowDocument)
            {
                sb.Append(GenerateYMLForBlockCollection(((FlowDocument)value).Blocks));
            }
            else if (value is BlockCollection)
            {
                sb.Append(GenerateYMLForBlockCollection((BlockCollection)value));
            }
            else if (value is InlineCollection)
            {
                sb.Append(GenerateYMLForInlineCollection((InlineCollection)value));
            }
            else if (value is Block)
            {
                sb.Append(GenerateYMLForBlock((Block)value));
            }
            else if (value is Inline)
            {
                sb.Append(GenerateYMLForInline((Inline)value));
            }
            
            return sb.ToString();
        }

        #endregion

        /// <summary>
        /// Modifies the given element and its descendants in place. A content element that is not
        /// an Inline, Block or FlowDocument is left alone.
        /// </summary>
        public static void FilterDocumentContent(FrameworkContentElement fce)
        {
            if (fce is Inline)
            {
                filterInline(fce as Inline);
                return;
            }
            
            if (fce is Block)
            {
                filterBlock(fce as Block);
                return;
            }

            if (fce is FlowDocument)
            {
                FlowDocument fd = (FlowDocument)fce;
                filterBlockCollection(fd.Blocks);
            }
        }

        /// <summary>
        /// Keeps paragraphs and sections, turns lists and tables into sections, and removes every
        /// other block type. Afterwards any block whose text is empty is removed, which also drops
        /// a list or table that held no text.
        /// </summary>
        private static void filterBlock(Block b)
        {
            if (b is Paragraph)
            {
                Paragraph p = b as Paragraph;
                // Margins are zeroed so filtered paragraphs stack without the default paragraph
                // spacing.
                p.Margin = new Thickness(0);
                filterInlineCollection(p.Inlines);
            }
            else if (b is Section)
            {
                Section s = (Section)b;
                filterBlockCollection(s.Blocks);
            }
            else if (b is List)
            {
                //Since MessageControl's message view doesn't support <list>'s let's transform
                //to Sections.
                Section newSection = new Section();
                // Each item's blocks are filtered, the first paragraph gets a "- " prefix, and the
                // blocks are moved into the section. The item itself stays in the list, so
                // NextListItem still works after the move.
                for (ListItem li = ((List)b).ListItems.FirstListItem; li != null; li = li.NextListItem)
                {
                    filterBlockCollection(li.Blocks);

                    //Adjust paragraphs to simulate a list appearance.
                    if (li.Blocks.FirstBlock is Paragraph)
                    {
                        Paragraph firstParagraph = li.Blocks.FirstBlock as Paragraph;
                        firstParagraph.Inlines.InsertBefore(firstParagraph.Inlines.FirstInline, new Run("- "));
                    }

                    MoveBlocks(li.Blocks, newSection.Blocks);
                }

                // b now points at the new section, so the empty-text check below tests the section
                // and not the detached list.
                ReplaceBlock(b, newSection);
                b = newSection;
            }
            else if (b is Table)
            {
                //Same as List not supported by MessageControl.
                Section newSection = new Section();
                // The section takes the table's colour and font, with the size clamped, before the
                // table is swapped out. The detached table still owns its rows, so the loops below
                // can read them.
                copySupportedProperties(b, newSection);
                ReplaceBlock(b, newSection);
                Table table = b as Table;
                StringBuilder sb = new StringBuilder();
                foreach (TableRowGroup trg in table.RowGroups)
                {
                    foreach (TableRow tr in trg.Rows)
                    {
                        foreach (TableCell tc in tr.Cells)
                        {
                            // Cell contents are flattened into the section row by row, one cell
                            // after another, with no separators.
                            filterBlockCollection(tc.Blocks);
                            MoveBlocks(tc.Blocks, newSection.Blocks);
                        }
                    }
                }
                b = newSection;
            }
            else
            {
                // Any other block, such as a BlockUIContainer, is dropped entirely.
                b.SiblingBlocks.Remove(b);
                return;
            }

            TextRange range = new TextRange(b.ContentStart, b.ContentEnd);
            if (range.Text == string.Empty &&
                b.SiblingBlocks != null) b.SiblingBlocks.Remove(b);
        }

        private static void filterInline(Inline i)
        {
            if (i is Run)
            {
                // A run is rebuilt from its text, so only the properties copied below survive;
                // properties not copied, such as Background, are lost.
                Run r = new Run(((Run)i).Text);
                copySupportedProperties(i, r);
                ReplaceInline(i, r);
            }
            else if (i is LineBreak)
            {
                // Line breaks are kept and return early, because the empty-text check would
                // otherwise remove them since they hold no text.
                return;
            }
            else if (i is Hyperlink)
            {
                // Hyperlink derives from Span, so it has to be tested before the Span case. The
                // link becomes a plain Span and its address is appended as text, e.g. "docs"
                // becomes "docs [ address ]".
                Hyperlink h = (i as Hyperlink);
                Span s = new Span();
                copySupportedProperties(h, s);
                filterInlineCollection(h.Inlines);
                MoveInlines(h.Inlines, s.Inlines);
                ReplaceInline(h, s);
                s.SiblingInlines.InsertAfter(s, new Run(" [ " + h.NavigateUri.ToString() + " ]"));
            }
            else if (i is Span)
            {
                Span s = (Span)i;
                // Other spans, including Bold, Italic and Underline, keep their own properties;
                // only their children are filtered.
                filterInlineCollection(s.Inlines);
            }
            else
            {
                // Every other inline, such as an InlineUIContainer, is removed.
                i.SiblingInlines.Remove(i);
                return;
            }

            TextRange tr = new TextRange(i.ContentStart, i.ContentEnd);
            if (tr.Text == string.Empty &&
                i.SiblingInlines != null) i.SiblingInlines.Remove(i);
        }

        private static void filterInlineCollection(InlineCollection inlines)
        {
            //Store the next inline, since we potentially may
            // be removing the current one, which container the next info.
            Inline firstInl = inlines.FirstInline;
            Inline nextInl = null;
            // Elements that filterInline inserts are not visited, because the next inline was
            // captured before the call. This covers a replacement placed before the current inline
            // and a link's address run placed after it.
            for (Inline inl = firstInl; inl != null; inl = nextInl)
            {
                nextInl = inl.NextInline;
                filterInline(inl);
            }
        }

        private static void filterBlockCollection(BlockCollection blocks)
        {
            //Store the next inline, since we potentially may
            // be removing the current one, which container the next info.
            Block firstBlock = blocks.FirstBlock;
            Block nextBlock = null;
            for (Block block = firstBlock; block != null; block = nextBlock)
            {
                nextBlock = block.NextBlock;
                filterBlock(block);
            }
        }

        private static void MoveInlines(InlineCollection source, InlineCollection destination)
        {
            //Store the next inline, since we potentially may
            // be removing the current one, which container the next info.
            Inline firstInl = source.FirstInline;
            Inline nextInl = null;
            // An element can belong to only one collection, so each one is removed from the source
            // before it is appended. Appending keeps the original order.
            for (Inline inl = firstInl; inl != null; inl = nextInl)
            {
                nextInl = inl.NextInline;
                source.Remove(inl);
                destination.Add(inl);
            }
        }

        private static void MoveBlocks(BlockCollection source, BlockCollection destination)
        {
            //Store the next inline, since we potentially may
            // be removing the current one, which container the next info.
            Block firstBlock = source.FirstBlock;
            Block nextBlock = null;
            for (Block block = firstBlock; block != null; block = nextBlock)
            {
                nextBlock = block.NextBlock;
                source.Remove(block);
                destination.Add(block);
            }
        }
        
        private static void copySupportedProperties(TextElement source, TextElement target)
        {
            target.Foreground = source.Foreground;
            target.FontFamily = source.FontFamily;
            target.FontWeight = source.FontWeight;
            target.FontStyle = source.FontStyle;
            // The size is then clamped to the range of 8 to about 42.67 units, e.g. a 60-unit
            // heading becomes about 42.67.
            target.FontSize = source.FontSize;
            //need to check against max font size!
            if (target.FontSize < _minFontSize) target.FontSize = _minFontSize;
            else if (target.FontSize > _maxFontSize) target.FontSize = _maxFontSize;
            // Text decorations exist only on inlines, so they are copied only between two inlines.
            if (target is Inline && source is Inline)
                ((Inline)target).TextDecorations = ((Inline)source).TextDecorations;
        }

        private static void ReplaceInline(Inline oldInline, Inline newInline)
        {
            // Inserting before removing keeps the new element at the old one's position.
            InlineCollection ic = oldInline.SiblingInlines;
            ic.InsertBefore(oldInline, newInline);
            ic.Remove(oldInline);
        }

        private static void ReplaceBlock(Block oldBlock, Block newBlock)
        {
            BlockCollection bc = oldBlock.SiblingBlocks;
            bc.InsertBefore(oldBlock, newBlock);
            bc.Remove(oldBlock);
        }

        protected UIElement ParseMessageIntoUIElement(TextMessage message)
        {
            TextBlock tb = new TextBlock();
            tb.TextWrapping = TextWrapping.Wrap;
            Span span = new Span();
            tb.Inlines.Add(span);
            _ParseMessage(message, span);

            return tb;
        }

        protected Span ParseMessage(TextMessage message)
        {
            Span root = new Span();
            _ParseMessage(message, root);
            return root;
        }

        private void _ParseMessage(TextMessage message, Span span)
        {
            // A null message or span produces nothing.
            if (message == null || span == null) return;
            string input = message.RawMessage;
            // All matches are found up front, and the text between them is plain content. Case is
            // ignored, so "<B>" acts like "<b>".
            MatchCollection matches = Regex.Matches(input, _pattern, RegexOptions.IgnoreCase);

            string rawToken;
            string token;
            int inputStart = 0;

            // Running formatting state, starting from the defaults. Each emitted run takes the
            // state as it stands, so tags act as switches rather than as nested scopes.
            FontFamily fontFamily = _defaultFontFamily;
            double fontSize = _defaultFontSize;
            FontWeight fontWeight = FontWeights.Normal;
            FontStyle fontStyle = FontStyles.Normal;
            TextDecorationCollection textDecorations = null;
            Brush brush = this.DefaultForeground;

            bool isClosingTag;
            Match m;

            foreach (Match match in matches)
            {
                // Text before the match is emitted with the formatting in force before this match
                // changes it.
                if (match.Index > inputStart)
                {
                    //Not on a tag, insert some text
                    span.Inlines.Add(
                        WpfUtils.CreateRunWithHyperlinks(input.Substring(inputStart, match.Index - inputStart),
                                                             brush, fontFamily, fontSize, fontWeight, fontStyle,
                                                             textDecorations));
                }
                // inputStart moves past every match, so a matched token never appears as plain
                // text unless a case below adds it.
                inputStart = match.Index + match.Length;

                // Each match is a shorthand code, a tag, or else smiley text for CheckForSmiley.
                // That call's result is ignored, so matched text with no smiley found produces no
                // output.
                rawToken = match.Groups[0].Value;

                if (rawToken.StartsWith(PATTERN_SHORTHAND_START) && rawToken.EndsWith("m"))
                {
                    token = match.Groups[1].Value;
                    switch (token)
                    {
                        // Codes 1, 2 and 4 turn bold, italic and underline on; the same code with
                        // an x prefix turns it off.
                        case "1":
                            fontWeight = FontWeights.Bold;
                            break;

                        case "x1":
                            fontWeight = FontWeights.Normal;
                            break;

                        case "2":
                            fontStyle = FontStyles.Italic;
                            break;

                        case "x2":
                            fontStyle = FontStyles.Normal;
                            break;

                        case "4":
                            textDecorations = TextDecorations.Underline;
                            break;

                        case "x4":
                            textDecorations = null;
                            break;

                        case "0":
                        case "lc":
                        case "30":
                        case "31":
                        case "32":
                        case "33":
                        case "34":
                        case "35":
                        case "36":
                        case "37":
                        case "38":
                        case "39":

                            // Every listed code is in _idToColorMap, so the lookup finds its
                            // brush, e.g. "31" gives blue.
                            if (!_idToColorMap.TryGetValue(token, out brush)) brush = Brushes.Black;
                            break;

                        default:
                            // Any other code is read as a colour, either a '#' hex value or a
                            // colour name. A code that does not parse falls back to the default
                            // foreground.
                            brush = _getBrushFromString(token);
                            break;
                    }
                }
                else if (rawToken.StartsWith("<"))
                {
                    // A closing tag needs "</" plus at least one more character.
                    isClosingTag = rawToken.Length >= 3 && rawToken.Substring(0, 2) == "</";

                    // The tag name is the first run of word characters, '#', ':' or ')', e.g.
                    // "font" from a font tag with a face attribute, or "b" from </b>.
                    m = Regex.Match(rawToken, @"([\w#:)]+)",RegexOptions.IgnoreCase);
                    if (m.Success)
                    {
                        token = m.Groups[0].Value;
                        if (token != string.Empty)
                        {
                            // A name starting with '#' is a colour tag, and one starting with ':'
                            // or ')' is treated as a smiley. The name is then lowercased for the
                            // switch.
                            if (token[0] == '#') token = HEXCOLOR_TAG;
                            else if (token[0] == ':' || token[0] == ')') token = ISSMILEY_TAG;
                            switch (token.ToLower())
                            {
                                // The alt, fade, url, snd and br tags change no state and emit
                                // nothing for the tag itself. Text around them is still emitted
                                // with the current formatting.
                                case "alt":
                                    #region <Alt> :: <Alt> Text </Alt> alternative text if needed

                                    break;
                                #endregion

                                case "fade":
                                    #region <Fade> :: <Fade #Start ValueHex=#End ValueHex> Text </Fade> change to the color gradually

                                    break;
                                #endregion

                                case "url":
                                    #region <URL> :: <URL=address> Text </URL> -> Hypertext; if blank, the text serves as the URL

                                    break;
                                #endregion

                                case "snd":
                                    #region <SND> :: <Snd=type param1=value param2=value> Text </SND>

                                    break;
                                #endregion

                                case "br":
                                    #region <Br> :: line break

                                    break;
                                #endregion

                                case "b":
                                    #region <B> :: Bold

                                    // There is no stack of states: in "<b>a<b>b</b>c" the text c
                                    // is rendered at normal weight.
                                    fontWeight = isClosingTag ? FontWeights.Normal : FontWeights.Bold;
                                    break;
                                #endregion

                                case "i":
                                    #region <I> :: Italics

                                    fontStyle = isClosingTag ? FontStyles.Normal : FontStyles.Italic;
                                    break;
                                #endregion

                                case "u":
                                    #region <U> :: Underline; stylistic only

                                    textDecorations = isClosingTag ? null : TextDecorations.Underline;
                                    break;
                                #endregion

                                #region special case #~if we see a string of the form #hhhhhh~
                                case HEXCOLOR_TAG:
                                    // An opening tag reads its colour from the first '#' hex run
                                    // of the whole tag text. A closing tag restores the default
                                    // foreground, not the colour in force before the tag.
                                    if (isClosingTag) brush = DefaultForeground;
                                    else brush = _getBrushFromString(rawToken);

                                break;
                                #endregion
#region newfont

                                case "font":
                                    // A closing font tag resets only family and size; colour,
                                    // weight and style stay as they are.
                                    if (isClosingTag)
                                    {
                                        fontFamily = _defaultFontFamily;
                                        fontSize = _defaultFontSize;
                                        break;
                                    }

                                    token = rawToken;
                                    //get font
                                    m = Regex.Match(token, "face=\"(.*?)\"", RegexOptions.IgnoreCase);
                                    if (m.Success)
                                    {
                                        fontFamily = new FontFamily(m.Groups[1].Value);
                                        try
                                        {
                                            // FamilyNames is read as a probe; if that throws, both
                                            // family and size fall back to the defaults.
                                            object familyNames = fontFamily.FamilyNames;
                                        }
                                        catch (Exception)
                                        {
                                            fontFamily = _defaultFontFamily;
                                            fontSize = _defaultFontSize;
                                        }
                                    }

                                    //and size
                                    m = Regex.Match(token, "size=\"([0-9]+)\"", RegexOptions.IgnoreCase);
                                    // The size is in whole points and is converted and clamped.
                                    // For example size="12" gives 16, "40" gives about 53.3
                                    // clamped to about 42.67, and "4" gives about 5.33 raised to
                                    // 8. A missing or non-numeric size keeps the previous size.
                                    double size;
                                    if (!m.Success || !double.TryParse(m.Groups[1].Value, out size)) break;

                                    fontSize = size / SIZE_TO_POINTS;
                                    if (fontSize < _minFontSize)
                                        fontSize = _minFontSize;
                                    else if (fontSize > _maxFontSize)
                                        fontSize = _maxFontSize;
                                    break;
#endregion

                                case "black":
                                case "blue":
                                case "cyan":
                                case "gray":
                                case "green":
                                case "pink":
                                case "purple":
                                case "orange":
                                case "red":
                                case "yellow":

                                    // Named colour tags are resolved by the colour converter.
                                    // Closing any of them restores the default foreground.
                                    if (isClosingTag) brush = DefaultForeground;
                                    else brush = _getBrushFromString(token);

                                    break;

                                #region are we seeing a SMILEY? 1: test for start [:)], 2: test for end [(:]
                                case ISSMILEY_TAG:
                                    // The whole tag text, not the extracted name, is looked up as
                                    // a smiley.
                                    CheckForSmiley(match.Groups[0].Value, message, span);
                                    break;
                                #endregion

                                // An unknown tag such as "<xyz>" appears as literal text in the
                                // current formatting.
                                default:
                                    //if we don't know what it is, just dump
                                    span.Inlines.Add(WpfUtils.CreateRunWithHyperlinks(match.Groups[0].Value, brush, 
                                        fontFamily, fontSize, fontWeight, fontStyle, textDecorations));
                                    break;
                            }
                        }
                    }
                    else
                    {
                        // Reached for a tag with no name characters, such as "</>". The tag is
                        // logged and dropped.
                        Console.WriteLine("got empty tag " + match.Groups[0].Value);
                    }
                }
                else//we delibrately didn't match <xml> tags, just text
                {
                    //not a tag-like thing, we just didn't match the regex but may be a smiley :( ), etc
                    CheckForSmiley(match.Groups[0].Value, message, span);
                 }
            }

            //put down the rest
            if (inputStart < input.Length)
                span.Inlines.Add(WpfUtils.CreateRunWithHyperlinks(input.Substring(inputStart), 
                    brush, fontFamily, fontSize, fontWeight, fontStyle, textDecorations));
        }

        private bool CheckForSmiley(string val, TextMessage message, Span span)
        {
            // The smiley is looked up by its matched text. When found, it is recorded on the
            // message and drawn inline as a 20-unit-high image, and its presenter is disabled for
            // historical messages.
            Smiley smiley = SmileyManager.Current.Smileys.FindByRegexPattern(val);
            if (smiley != null)
            {
                message.AddSmiley(smiley);

                Viewbox vb = new Viewbox();
                InlineUIContainer iuic = new InlineUIContainer(vb);
                vb.Stretch = Stretch.Uniform;
                vb.Height = 20;
                ToolTipService.SetPlacement(vb, PlacementMode.Bottom);
                // The tooltip shows the smiley's text pattern, placed below the image.
                vb.ToolTip = smiley.RegexPattern;
                // The render transform starts as an identity scale that pivots on the image
                // centre.
                vb.RenderTransform = new ScaleTransform();
                vb.RenderTransformOrigin = new Point(0.5, 0.5);
                span.Inlines.Add(iuic);

                iuic.BaselineAlignment = BaselineAlignment.Center;

                SmileyContentPresenter cp = new SmileyContentPresenter();
                vb.Child = cp;
                cp.Margin = new Thickness(2);
                cp.Smiley = smiley;
                cp.IsEnabled = !message.IsHistorical;
                return true;
            }

            return false;
        }

        private Brush _getBrushFromString(string code)
        {
            // If the code contains '#' followed by hex digits, only that part is parsed and any
            // surrounding tag text is dropped. Otherwise the whole code is parsed, for example as
            // a colour name.
            Match m = Regex.Match(code, @"#[0-9a-fA-F]+", RegexOptions.IgnoreCase);
            if (m.Success) code = m.Groups[0].Value;

            try
            {
                return new SolidColorBrush((Color) ColorConverter.ConvertFromString(code));
            }
            catch (FormatException)
            {
                return DefaultForeground;
            }
        }

        #region ConvertBack parser

        /// <summary>
        /// Blocks are joined with "\n" between them and no trailing newline. Only paragraphs and
        /// sections contribute text.
        /// </summary>
        private string GenerateYMLForBlockCollection(BlockCollection bc)
        {
            StringBuilder sb = new StringBuilder();
            if (bc != null)
            {
                for (Block b = bc.FirstBlock; b != null; b = b.NextBlock)
                {
                    sb.Append(GenerateYMLForBlock(b));
                    if (b.NextBlock != null)
                    {
                        sb.Append("\n");
                    }
                }
            }
            return sb.ToString();
        }

        private string GenerateYMLForBlock(Block b)
        {
            if (b != null)
            {
                if (b is Paragraph)
                    return GenerateYMLForInlineCollection(((Paragraph)b).Inlines);
                else if (b is Section)
                    return GenerateYMLForBlockCollection(((Section)b).Blocks);
            }

            return string.Empty;
        }

        private string GenerateYMLForInlineCollection(InlineCollection ic)
        {
            StringBuilder sb = new StringBuilder();
            if (ic != null)
            {
                for (Inline i = ic.FirstInline; i != null; i = i.NextInline)
                {
                    sb.Append(GenerateYMLForInline(i));
                }
            }

            return sb.ToString();
        }

        private string GenerateYMLForInline(Inline inl)
        {
            if (inl != null)
            {
                if (inl is Run)
                {
                    // Every run restates weight, style, underline, colour and font, so no closing
                    // codes are needed and no state carries over between runs. For example, a bold
                    // 16-unit Arial run "hi" in pure red gives ESC[1m, ESC[x2m, ESC[x4m,
                    // ESC[#FF0000m, then <font face="Arial" size="12">hi. Values are read from the
                    // run itself, so formatting inherited from enclosing spans is included. Alpha
                    // is dropped, and a brush that is not solid is written as #000000.
                    return String.Format(System.Globalization.NumberFormatInfo.InvariantInfo,
                                                 //xaml color conversion
                                                 "{0}{3}m{0}{4}m{0}{5}m{0}{6}m" +
                                                 "<font face=\"{1}\" size=\"{2}\">{7}",
                                                 new object[]
                                                 {
                                                     //0
                                                     PATTERN_SHORTHAND_START,
                                                     //1
                                                     NameDictionaryHelper.GetDisplayName(inl.FontFamily.FamilyNames),
                                                     //2
                                                     System.Convert.ToInt32(inl.FontSize * SIZE_TO_POINTS),
                                                     //3
                                                     ((FontWeight.Equals(inl.FontWeight, FontWeights.Bold)) ? "1" : "x1"),
                                                     //4
                                                     (FontStyle.Equals(inl.FontStyle, FontStyles.Italic)) ? "2" : "x2",
                                                     //5
                                                     FontHelpers.IsUnderlined(inl) ? "4" : "x4",
                                                     //6
                                                     (inl.Foreground is SolidColorBrush) ?
                                                     String.Format("#{0:X2}{1:X2}{2:X2}",
                                                                   ((SolidColorBrush)inl.Foreground).Color.R,
                                                                   ((SolidColorBrush)inl.Foreground).Color.G,
                                                                   ((SolidColorBrush)inl.Foreground).Color.B) :
                                                     "#000000",
                                                     //7
                                                     ((Run)inl).Text
                                                 });
                }
                else if (inl is LineBreak)
                {
                    // A line break becomes a carriage return, distinct from the newline written
                    // between blocks.
                    return "\r";
                }
                else if (inl is Span)
                {
                    // Spans write no markup of their own; their formatting reaches the output
                    // through the runs inside them.
                    return GenerateYMLForInlineCollection(((Span)inl).Inlines);
                }
            }

            return string.Empty;
        }

        #endregion

    }
}

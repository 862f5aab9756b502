using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Documents;
using Utilities = Yahoo.SharedWPF.WpfUtils;
namespace Yahoo.Messenger.SelreVio
{

    /// <summary>
    /// Contains static Font Methods which can be helpful in lots
    /// of places - mainly aims at the fact that different functions,
    /// selection vs caret won't behave identically and hence need to write 
    /// custom logic for changing the fonts :-(
    /// </summary>
    public static class FontHelpers
    {
        static List<FontFamilyDataItem> _allFonts;
        /// <summary>
        /// presents a list of fonts, which include these faciliteties as
        /// the font family instance/brush/decorations/highlight
        /// </summary>
        public static List<FontFamilyDataItem> AllFonts
        {
            get
            {
                if (_allFonts == null)
                    _allFonts = GetFontsList();
                return _allFonts;
            }
        }

        private static List<FontFamilyDataItem> GetFontsList()
        {
            List<FontFamilyDataItem> list = new List<FontFamilyDataItem>();
            foreach (FontFamily family in Fonts.SystemFontFamilies)
            {
                list.Add(new FontFamilyDataItem(family));
            }
            return list;
        }

        static List<int?> _allSizes;

        public static List<int?> AllSizes
        {
            get
            {
                if (_allSizes == null)
                    _allSizes = GetSizesList();
                return _allSizes;
            }
        }

        private static List<int?> GetSizesList()
        {
            List<int?> list = new List<int?>();
            for (int i = 6; i<=32;i++)
            {
                list.Add(i);
            }
            return list;
        }

        /// <summary>
        /// find a font family corresponding to the display name .
        /// </summary>
        /// <param name="familyName"></param>
        /// <returns></returns>
        public static FontFamilyDataItem FindFamily(string familyName)
        {
            if (string.IsNullOrEmpty(familyName))
                return null;

            foreach (FontFamilyDataItem f in AllFonts)
            {
                if (f.DisplayName == familyName)
                    return f;
            }
            return null;
        }
        /// <summary>
        /// find a font family corresponding to the display name .
        /// </summary>
        /// <param name="family"></param>
        /// <returns></returns>
        public static FontFamilyDataItem FindFamily(FontFamily family)
        {
            if (family == null)
                return null;

            string dispName = NameDictionaryHelper.GetDisplayName(family.FamilyNames);
            foreach (FontFamilyDataItem f in AllFonts)
            {
                if (f.DisplayName == dispName)
                    return f;
            }
            return null;
        }
        /// <summary>
        /// determina if the inline is underlined or not
        /// if this has Inherited value - then need Context Menu to find whether Selection is underlined or not
        /// </summary>
        /// <param name="inl"></param>
        /// <returns></returns>
        public static bool IsUnderlined(Inline inl)
        {
            if (inl != null)
            {
                if (inl is Underline)
                    return true;
                return TextDecorationContainsUnderline(inl.TextDecorations);
            }
            return false;
        }

        /// <summary>
        /// helper for above method
        /// </summary>
        /// <param name="coll"></param>
        /// <returns></returns>
        public static bool TextDecorationContainsUnderline(TextDecorationCollection coll)
        {
            if (coll != null)
            {
                foreach (TextDecoration decoration in coll)
                {
                    if (decoration.Location == TextDecorationLocation.Underline)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// change the underline bit on the text selection
        /// </summary>
        /// <param name="sel"></param>
        /// <param name="bSet"></param>
        public static void SetUnderlineOnTextSelection(TextSelection sel, bool bSet)
        {
            if (sel != null)
            {


                Object value = sel.GetPropertyValue(TextBox.TextDecorationsProperty);

                TextDecorationCollection coll = null;

                if (value == DependencyProperty.UnsetValue)
                {
                    coll = new TextDecorationCollection();
                }
                else if (value is TextDecorationCollection)
                {
                    coll = ((TextDecorationCollection)value).Clone();
                }

                // Add or remove the underline on the selection
                if (coll != null)
                {
                    TextDecoration underlineDeco = null;
                    //find the underline decoration in the collection
                    foreach (TextDecoration decoration in coll)
                    {
                        if (decoration.Location == TextDecorationLocation.Underline)
                        {
                            underlineDeco = decoration;
                            break;
                        }
                    }
                    //add it, only if its not already there and we want it there
                    //OR - remove it only if it is already there and we want to remove it
                    if (bSet == (underlineDeco==null))
                    {
                        if (bSet)
                        {
                            underlineDeco = new TextDecoration();
                            underlineDeco.Location = TextDecorationLocation.Underline;
                            coll.Add(underlineDeco);
                        }
                        else
                        {
                            coll.Remove(underlineDeco);
                        }
                        sel.ApplyPropertyValue(TextBox.TextDecorationsProperty, coll);
                    }
                    coll = null;

                }
            }
        }

        /// <summary>
        /// since WPF doesn't return any Font family or values for Setting Font Symbol,
        /// we need to now return a true/false on this. Unfortunately there isn't a 
        /// Font.IsSymbol bit which we can use at present
        /// </summary>
        /// <param name="fontFamily"></param>
        /// <returns></returns>
        public static bool IsSymbolFont(FontFamily fontFamily)
        {
            ICollection<Typeface> typefaceList = fontFamily.GetTypefaces();
            foreach (Typeface typeface in typefaceList)
            {
                // get the glyph typeface
                GlyphTypeface glyphTypeface;
                if (typeface.TryGetGlyphTypeface(out glyphTypeface))
                {
                    return glyphTypeface.Symbol;
                }
            }
            // when there are no typefaces we want to return false
            // hence this part is outside the loop.
            return false;
        }
    }
}

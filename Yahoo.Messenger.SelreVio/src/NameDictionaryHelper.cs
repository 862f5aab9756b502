/*
 * Picks which entry of a language-keyed name dictionary to show for the current UI culture. Both
 * overloads first try an exact match on the current UI language. Failing that, they score every
 * entry with GetRelatedness and keep the first entry with the highest score, returning an empty
 * string for an empty dictionary. Because the best score starts at -1, a non-empty dictionary
 * always yields some entry, even one with no related language.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;

namespace Yahoo.Messenger.SelreVio
{
    static class NameDictionaryHelper
    {
        public static string GetDisplayName(LanguageSpecificStringDictionary nameDictionary)
        {
            XmlLanguage userLang =
                XmlLanguage.GetLanguage(CultureInfo.CurrentUICulture.IetfLanguageTag);

            string result;
            // LanguageSpecificStringDictionary is keyed by XmlLanguage, so the current culture's
            // IETF tag is wrapped as one for the lookup.
            if (nameDictionary.TryGetValue(userLang, out result))
                return result;

            int bestRelatedness = -1;
            string bestMatch = string.Empty;

            foreach (KeyValuePair<XmlLanguage, string> item in nameDictionary)
            {
                int r = GetRelatedness(item.Key, userLang);
                // Strict greater-than keeps the earliest entry on a tie, so enumeration order
                // decides between equally related names.
                if (r > bestRelatedness)
                {
                    bestRelatedness = r;
                    bestMatch = item.Value;
                }
            }

            return bestMatch;
        }



        public static string GetDisplayName(IDictionary<CultureInfo, string> nameDictionary)
        {
            string result;
            // Exact CultureInfo key match first; otherwise each key is converted to an XmlLanguage
            // and scored like in the other overload.
            if (nameDictionary.TryGetValue(CultureInfo.CurrentUICulture, out result))
                return result;

            int bestRelatedness = -1;
            string bestMatch = string.Empty;

            XmlLanguage userLang =
                XmlLanguage.GetLanguage(CultureInfo.CurrentUICulture.IetfLanguageTag);

            foreach (KeyValuePair<CultureInfo, string> item in nameDictionary)
            {
                XmlLanguage itemLang =
                    XmlLanguage.GetLanguage(item.Key.IetfLanguageTag);

                int r = GetRelatedness(itemLang, userLang);
                if (r > bestRelatedness)
                {
                    bestRelatedness = r;
                    bestMatch = item.Value;
                }
            }

            return bestMatch;
        }


        private static int GetRelatedness(XmlLanguage keyLang, XmlLanguage userLang)
        {
            try
            {
                // Score 1 example: key en-GB, user en-US; TrimSuffix gives en, which is a prefix
                // of en-GB, and en-GB's parent en equals the user's neutral culture.
                CultureInfo keyCulture =
                    CultureInfo.GetCultureInfoByIetfLanguageTag(keyLang.IetfLanguageTag);

                CultureInfo userCulture =
                    CultureInfo.GetCultureInfoByIetfLanguageTag(
                        userLang.IetfLanguageTag);

                // A specific culture such as en-US is replaced by its neutral parent en, so the
                // comparisons below use the language alone.
                if (!userCulture.IsNeutralCulture)
                    userCulture = userCulture.Parent;

                // Score 2 example: key en, user en-US; en is a prefix of en-US, and en-US's parent
                // en also equals the key culture.
                if (IsPrefixOf(keyLang.IetfLanguageTag, userLang.IetfLanguageTag) ||
                    userCulture.Equals(keyCulture))
                    return 2;
                else if (IsPrefixOf(TrimSuffix(userLang.IetfLanguageTag),
                                    keyLang.IetfLanguageTag) ||
                         userCulture.Equals(keyCulture.Parent))
                    return 1;
            }
            catch (ArgumentException)
            {
            }

            // Reached for unrelated languages and when a tag names no known culture, since
            // GetCultureInfoByIetfLanguageTag throws ArgumentException for such tags.
            return 0;
        }

        private static string TrimSuffix(string tag)
        {
            // The name of this function is somewhat misleading.  A tag
            // such as "en", which has no suffix, will be returned
            // unchanged.  A tag such as "fr-CA-Windows", which has a
            // two-segment suffix, will become "fr-CA".

            int lastIndexOfDelimiter = tag.LastIndexOf('-');

            // The test is greater than zero rather than not -1, so a tag that starts with '-' is
            // returned whole.
            if (lastIndexOfDelimiter > 0)
                return tag.Substring(0, lastIndexOfDelimiter);

            return tag;
        }

        private static bool IsPrefixOf(string prefix, string tag)
        {
            // The character after the prefix must be '-', so en matches en-US but not eng, and a
            // tag of equal length never counts. The length check comes first so the index stays in
            // range; the comparison is ordinal and case-sensitive.
            return
                prefix.Length < tag.Length &&
                tag[prefix.Length] == '-' &&
                string.CompareOrdinal(prefix, 0, tag, 0, prefix.Length) == 0;
        }
    }
}

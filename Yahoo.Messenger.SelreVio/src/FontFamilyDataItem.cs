/*
 * Wraps a FontFamily as a list item with a display name, a family to preview it in, and a
 * case-insensitive ordering by name. Setting Family recomputes DisplayName and raises change
 * events for Family and DisplayFamily. ToString and CompareTo both use DisplayName, so sorting and
 * the shown text agree.
 */
using System;
using System.ComponentModel;
using System.Windows.Media;
using System.Globalization;
using System.Windows;

namespace Yahoo.Messenger.SelreVio
{
    /// <summary>
    /// holds a font family - should we have a list of  typeface here instead of just a family?
    ///  </summary>
    public class FontFamilyDataItem : INotifyPropertyChanged, IComparable
    {
        public FontFamilyDataItem(FontFamily family)
        {
            Family = family;
        }
        FontFamily _family;
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(String propName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }
        public FontFamily Family
        {
            get
            {
                return _family;
            }
            set
            {
                // On a change, DisplayName is refreshed before the Family events fire, so handlers
                // already see the new name.
                if (_family != value)
                {
                    _family = value;
                    UpdateDisplayName();
                    this.RaisePropertyChanged("Family");
                    this.RaisePropertyChanged("DisplayFamily");
                }
            }
        }

        public FontFamily DisplayFamily
        {
            get
            {
                // Symbol fonts do not show up in the drop down  so
                // try to display them as SystemFonts.MessageFont instead.
                if (!FontHelpers.IsSymbolFont(Family))
                {
                    return Family;
                }
                return SystemFonts.MessageFontFamily;
            }
        }

        String _displayName = string.Empty;
        public string DisplayName
        {
            get
            {
                return _displayName;
            }
            protected set
            {
                if (_displayName != value)
                {
                    _displayName = value;
                    this.RaisePropertyChanged("DisplayName");
                }
            }
        }

        void UpdateDisplayName()
        {
            // A null Family gives an empty name, the same as the field's initial value.
            DisplayName = (Family!=null)? NameDictionaryHelper.GetDisplayName(Family.FamilyNames):"";
        }

        public override string ToString()
        {
            return DisplayName;
        }

        int IComparable.CompareTo(object obj)
        {
            // Compares case-insensitively under the current culture against the other object's
            // ToString, so "arial" and "Arial" give 0; any object type is accepted.
            return String.Compare(DisplayName, obj.ToString(), true, CultureInfo.CurrentCulture);
        }


    }
}

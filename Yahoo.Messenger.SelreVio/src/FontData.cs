/*
 * Holds one set of text formatting choices (font family entry, point size, weight, style, brush,
 * underline) as bindable properties, so a menu and a rich text box can pass them around as a
 * single object. Each setter ignores unchanged values and raises PropertyChanged for its own name
 * plus any property derived from it, such as DeviceIndependentSize after Size or IsBold after
 * FontWeight. The constructors resolve a family name or FontFamily through FontHelpers into one of
 * its cached FontFamilyDataItem entries and then run through the setters. Equals compares every
 * field, so lists can find a matching entry.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Documents;
using System.ComponentModel;
using System.Globalization;

namespace Yahoo.Messenger.SelreVio
{
    /// <summary>
    /// need a way to track the changes in the : font selection, font size, font styles,
    /// text color, highlight, underline. I think, by collecting all these info in 1 object
    /// can make this much cleaner to get info in and out of the ContextMenu and the TextBox
    /// containing the rich text.
    /// </summary>
    public class FontData : INotifyPropertyChanged
    {
        #region Public Properties

        public FontFamilyDataItem FamilyData
        {
            get
            {
                return _family;
            }
            set
            {
                if (_family == value)
                    return;
                _family = value;
                this.RaisePropertyChanged("FamilyData");
            }
        }

        /// <summary>
        /// Size in points; null is allowed, and DeviceIndependentSize is then null too.
        /// </summary>
        public int? Size
        {
            get
            {
                return _size;
            }
            set
            {
                if (_size == value)
                    return;
                _size = value;
                this.RaisePropertyChanged("Size");
                // DeviceIndependentSize is computed from Size, so its listeners must be told here
                // as well.
                this.RaisePropertyChanged("DeviceIndependentSize");
            }
        }


        public double? DeviceIndependentSize
        {
            get
            {
                if (Size != null)
                {
                    // Formats the size with a pt suffix under the invariant culture so the
                    // converter reads it as points, giving device-independent pixels at 96 per
                    // inch: 10 becomes "10pt", then 10 × 96 / 72 ≈ 13.33.
                    return (double)(new FontSizeConverter().ConvertFromString(string.Format(NumberFormatInfo.InvariantInfo, "{0}pt", Size.Value)));
                }
                return null;
            }
        }


        public FontWeight FontWeight
        {
            get
            {
                return _fontWeight;
            }
            set
            {
                if (_fontWeight == value)
                    return;
                _fontWeight = value;
                this.RaisePropertyChanged("FontWeight");
                // IsBold is derived from FontWeight, so it is refreshed together with it.
                this.RaisePropertyChanged("IsBold");
            }
        }
        public bool IsBold
        {
            get
            {
                // Only exactly Bold counts; SemiBold or ExtraBold read as false.
                return FontWeight == FontWeights.Bold;
            }
            set
            {
                // Clearing bold always sets Normal, whatever other weight was there before.
                FontWeight = (value) ? FontWeights.Bold : FontWeights.Normal;
                this.RaisePropertyChanged("IsBold");
            }
        }

        public FontStyle FontStyle
        {
            get
            {
                return _fontStyle;
            }
            set
            {
                if (_fontStyle == value)
                    return;
                _fontStyle = value;
                this.RaisePropertyChanged("FontStyle");
                // IsItalic is derived from FontStyle, so it is refreshed together with it.
                this.RaisePropertyChanged("IsItalic");
            }
        }

        public bool IsItalic
        {
            get
            {
                // Oblique is not Italic, so an oblique style reads as false.
                return FontStyle == FontStyles.Italic;
            }
            set
            {
                FontStyle = (value) ? FontStyles.Italic : FontStyles.Normal;
                this.RaisePropertyChanged("IsItalic");
            }
        }

        public bool IsUnderlined
        {
            get
            {
                return _isUnderlined;
            }
            set
            {
                if (_isUnderlined == value)
                    return;
                _isUnderlined = value;
                this.RaisePropertyChanged("IsUnderlined");

            }
        }


        public Brush Brush
        {
            get
            {
                return _brush;
            }
            set
            {
                // Reference comparison: a new brush of the same colour still counts as a change
                // and raises the event.
                if (_brush == value)
                    return;
                _brush = value;
                this.RaisePropertyChanged("Brush");
            }
        }
        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(String propName)
        {
            if(PropertyChanged!=null)
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }
        /// <summary>
        /// must override equals to assure that equals is working for <see cref="T:Collection`1"/>.Contains
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            if (obj==null || !(obj is FontData))
                return false;
            FontData another = obj as FontData;
            // Two instances are unequal whenever either lacks a family entry or a Family, even if
            // every other field matches; families are compared with FontFamily.Equals, not by
            // entry reference.
            if (another.FamilyData == null || another.FamilyData.Family == null 
                || FamilyData == null || FamilyData == null || !another.FamilyData.Family.Equals(FamilyData.Family))
                return false;
            // Size uses Nullable Equals, so two null sizes match; the brush comparison relies on
            // the brush type's own Equals.
            return another.Size.Equals(Size) && another.FontWeight == FontWeight &&
                    another.FontStyle == FontStyle && another.Brush.Equals(Brush)
                    && another.IsUnderlined == IsUnderlined;
            
        }

        #region Constructors

        /// <summary>
        /// Leaves FamilyData null while the other fields keep their defaults: size 10, Normal
        /// weight and style, black brush, no underline.
        /// </summary>
        public FontData()
        {

        }
        /// <summary>
        /// Passes named arguments to the full FontFamily constructor, giving the same values as the
        /// field defaults.
        /// </summary>
        public FontData(FontFamily family)
            : this(family, size: 10, wt: FontWeights.Normal, style: FontStyles.Normal,
                   brush: Brushes.Black, isUnderlined: false)
        {

        }

        /// <summary>
        /// ctor that takes Family name - use case of oldest c# compiler - v2 - so that 
        /// system.windows.Media.FontFamily is not specified explicitly here
        /// </summary>
        /// <param name="familyName"></param>
        /// <param name="size"></param>
        public FontData(string familyName, int? size): this(familyName,size,FontWeights.Normal,FontStyles.Normal, Brushes.Black,false)
        {
        }

        /// <summary>
        /// FindFamily returns null for a null or empty name, or when no cached entry has this
        /// display name, and FamilyData then stays null.
        /// </summary>
        public FontData(string familyName, int? size, FontWeight wt, FontStyle style, Brush brush, bool isUnderlined)
            : this(FontHelpers.FindFamily(familyName), size, wt, style, brush, isUnderlined)
        {

        }

        /// <summary>
        /// Looks up the cached entry whose display name matches this family's, so FamilyData is a
        /// shared item from FontHelpers.AllFonts rather than a new one.
        /// </summary>
        public FontData(FontFamily family, int? size, FontWeight wt, FontStyle style, Brush brush, bool isUnderlined)
            : this(FontHelpers.FindFamily(family), size, wt, style, brush, isUnderlined)
        {

        }
        public FontData(FontFamilyDataItem familyData, int? size, 
                        FontWeight wt, FontStyle style, Brush brush, bool isUnderlined)
        {
            // Goes through the setters, so any value equal to its field default returns early
            // without raising an event.
            FamilyData = familyData;
            Size = size;
            FontWeight = wt;
            FontStyle = style;
            Brush = brush;
            IsUnderlined = isUnderlined;
        }
        #endregion

        #region data
        FontFamilyDataItem _family;
        /// <summary>
        /// Defaults match the convenience constructors, so an object built without arguments
        /// already describes 10-point normal black text.
        /// </summary>
        private int? _size=10;
        FontWeight _fontWeight=FontWeights.Normal;
        FontStyle _fontStyle=FontStyles.Normal;
        private Brush _brush=Brushes.Black;
        bool _isUnderlined;
        #endregion
    }

}

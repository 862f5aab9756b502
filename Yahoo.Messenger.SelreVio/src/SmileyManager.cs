/*
 * Keeps one process-wide list of smileys, which Load builds from a XAML resource whose root is an
 * ArrayList. Load puts a fresh manager in Current and keeps only the Smiley items from the list.
 * It fills each one's FriendlyName from the skin's resource dictionary, using the smiley's Name as
 * both lookup key and fallback, and appends it to Smileys. The type is also laid out for XML
 * serialization, with a version attribute and a smileys array. Only Version changes notify
 * PropertyChanged listeners; replacing Current or filling the collection raises nothing.
 */
namespace Yahoo.Messenger.SelreVio
{
    using System;
    using System.ComponentModel;
    using System.Xml.Serialization;
    using System.Collections;
    using System.Windows;
    using System.Diagnostics;

    [XmlRoot("smiley-manager"), Serializable()]
    public class SmileyManager : INotifyPropertyChanged
    {
        #region Fields

        /// <summary>
        /// Backing delegate for the explicit add/remove accessors below; RaisePropertyChanged
        /// invokes it directly.
        /// </summary>
        private event PropertyChangedEventHandler _propertyChanged;
        /// <summary>
        /// Static, so every caller shares one manager; Load replaces it wholesale rather than
        /// merging into the previous one.
        /// </summary>
        private static SmileyManager _current;
        private int _version;
        private SmileyCollection _smileys;

        #endregion

        #region Events

        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                _propertyChanged += value;
            }
            remove
            {
                _propertyChanged -= value;
            }
        }

        #endregion

        #region Private Methods

        private void RaisePropertyChanged( string propName )
        {
            if( _propertyChanged != null )
            {
                _propertyChanged( this, new PropertyChangedEventArgs( propName ) );
            }
        }

        #endregion

        #region Constructors

        public SmileyManager() { }

        #endregion

        #region Properties

        [XmlIgnore]
        public static SmileyManager Current
        {
            get
            {
                return _current;
            }

            // Assigns only when the reference differs and raises no notification, so bindings that
            // read Current are not told when Load swaps it.
            protected set
            {
                if( _current != value )
                {
                    _current = value;
                }
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// A null or empty filename returns at once and leaves Current untouched. If an exception
        /// is thrown after Current has been replaced, it is only traced, and Current keeps the
        /// partly filled manager.
        /// </summary>
        public static void Load(string filename)
        {
            if (string.IsNullOrEmpty(filename)) return;

            ArrayList dictionaries = null;

            try
            {
               
                // A relative Uri makes LoadComponent resolve the name against the application's
                // own resources rather than the file system.
                Uri resourceLocater = new Uri(filename, UriKind.Relative);
                // The as-cast yields null when the loaded root is not an ArrayList; Current then
                // stays as it was.
                dictionaries = Application.LoadComponent(resourceLocater) as ArrayList;

                if (dictionaries != null)
                {
                    // create a new manager
                    Current = new SmileyManager();

                    // add all the smileys to it
                    foreach (object o in dictionaries)
                    {
                        // Entries of any other type in the loaded list are skipped without notice.
                        if (o is Smiley)
                        {
                            // get each one
                            Smiley smiley = (Smiley)o;
                            //This is how we can get the actual string we need for the friendly name - from  the resource dictionary
                            smiley.FriendlyName = SkinManager.loadStringFromSkinResourceDictionary(smiley.Name, smiley.Name);
                            // add it
                            Current.Smileys.Add(smiley);
                        }
                    }

                    // no longer care about this
                    dictionaries = null;

                }
            }
            catch (Exception e)
            {
                // The failure is only traced, so the caller cannot tell a failed load from a
                // successful one.
                Trace.WriteLine("Exception when loading smileys: " + e.Message);
            }
        }
        #endregion

        #region Serialized Properties

        /// <summary>
        /// Serialized as the version attribute; the setter notifies only when the value actually
        /// changes.
        /// </summary>
        [XmlAttribute("version")]
        public int Version
        {
            get
            {
                return _version;
            }

            set
            {
                if( _version != value )
                {
                    _version = value;
                    RaisePropertyChanged( "Version" );
                }
            }
        }

        [XmlArray("smileys"), XmlArrayItem("smiley", typeof( Smiley ))]
        public SmileyCollection Smileys
        {

            get
            {
                // Created lazily, and there is no setter, so XmlSerializer adds deserialized items
                // to this instance rather than replacing it.
                if( _smileys == null )
                {
                    _smileys = new SmileyCollection();
                }

                return _smileys;
            }
        }

        #endregion
    }
}

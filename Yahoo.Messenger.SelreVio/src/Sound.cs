/*
 * Describes one playable sound: an identifier, a file location and an enabled flag. Each property
 * raises PropertyChanged on every assignment, even when the value does not change. SoundManager
 * finds sounds by Id, plays their Filename and skips any sound whose IsEnabled is false.
 */
namespace Yahoo.Messenger.SelreVio
{
    using System.ComponentModel;
    using System.Windows;

    public class Sound : INotifyPropertyChanged
    {
        #region Fields

        private event PropertyChangedEventHandler _propertyChanged;
        /// <summary>
        /// Defaults hold only until the constructor runs, which overwrites Id and Filename with
        /// whatever it is given, null included.
        /// </summary>
        private string _id = "";
        private string _filename = "";
        /// <summary>
        /// Sounds start enabled; PlaySound ignores a sound whose flag is false.
        /// </summary>
        private bool _isEnabled = true;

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

        #region Protected Methods

        /// <summary>
        /// Protected so derived types can raise notifications for their own properties.
        /// </summary>
        protected void OnPropertyChanged( string propName )
        {
            if( _propertyChanged != null )
            {
                _propertyChanged( this, new PropertyChangedEventArgs( propName ) );
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Goes through the setters, so notifications fire, although nothing can be subscribed yet.
        /// </summary>
        public Sound( string id, string filename )
        {
            Id = id;
            Filename = filename;
        }

        #endregion


        #region Public Properties

        public string Id
        {
            get
            {
                return _id;
            }

            set
            {
                _id = value;
                OnPropertyChanged( "Id" );
            }
        }

        public string Filename
        {
            get
            {
                return _filename;
            }

            set
            {
                _filename = value;
                OnPropertyChanged( "Filename" );
            }
        }

        public bool IsEnabled
        {
            get
            {
                return _isEnabled;
            }

            set
            {
                _isEnabled = value;
                OnPropertyChanged( "IsEnabled" );
            }
        }

        #endregion
    }
}

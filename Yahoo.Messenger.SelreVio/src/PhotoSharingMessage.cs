/*
 * Models a photo-sharing invitation that travels as a small XML document. CreateFromString parses
 * incoming text into an instance, and ToString writes one back out. State moves the exchange
 * through its stages, and each change notifies listeners of State and of every derived Is* flag
 * before raising StateChanged. Photos holds the shared items and is created on first read, while
 * AddPhoto and AddPhotos merge more items into it. IsSource and IsTarget share one flag that says
 * which side of the exchange this instance is.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using Yahoo.Shared;
using Yahoo.SearchAPI;

namespace Yahoo.Messenger.SelreVio
{
    [Serializable]
    [XmlRoot(ElementName = @"photoshare")]
    public class PhotoSharingMessage : Message
    {
        /// <summary>
        /// XmlSerializer builds instances through this parameterless constructor, so messages
        /// parsed by CreateFromString also start with IsOfflineAllowed false.
        /// </summary>
        public PhotoSharingMessage()
        {
            IsOfflineAllowed = false;
        }

        /// <summary>
        /// Returns null for null or empty input, for input with no photoshare tag, and when the
        /// serializer fails. XmlSerializer reports malformed XML as InvalidOperationException,
        /// which is caught below.
        /// </summary>
        public static PhotoSharingMessage CreateFromString(string xml)
        {
            PhotoSharingMessage retval = null;
            if (!string.IsNullOrEmpty(xml))
            {
                // Anything before the tag is dropped. For "xy<photoshare state=...>" start is 2,
                // so parsing begins at the tag.
                int start = xml.IndexOf(@"<photoshare");
                if (start >= 0)
                {
                    try
                    {
                        XmlSerializer serializer = new XmlSerializer(typeof(PhotoSharingMessage));
                        retval = (PhotoSharingMessage)serializer.Deserialize(new StringReader(xml.Substring(start)));
                    }
                    catch ( System.InvalidOperationException )
                    {
                        retval = null;
                    }
                }
            }
            return retval;
        }

        /// <summary>
        /// Builds the XML by hand, using the same element and attribute names that CreateFromString
        /// reads back.
        /// </summary>
        public override string ToString()
        {
            try
            {
                StringBuilder builder = new StringBuilder();

                builder.Append( string.Format( @"<photoshare state=""{0}"">", Yahoo.Shared.EnumUtils.ConvertToString( State ) ) );

                // The Photos getter never returns null, so a photos element is always written,
                // empty when nothing has been added.
                if ( Photos != null )
                {
                    builder.Append( @"<photos>" );

                    foreach ( PhotoSharingMessageData photo in Photos )
                    {
                        // SecurityElement.Escape is applied to each attribute value, so quotes,
                        // ampersands and angle brackets in captions or URLs cannot break the
                        // attribute syntax.
                        builder.Append( string.Format( @"<photo c=""{0}"" u=""{1}"" t=""{2}""/>",
                            System.Security.SecurityElement.Escape( photo.Caption ),
                            System.Security.SecurityElement.Escape( photo.UriString ),
                            System.Security.SecurityElement.Escape( photo.ThumbnailUriString ) ) );
                    }
                    builder.Append(@"</photos>");
                }

                builder.Append(@"</photoshare>");

                return builder.ToString();
            }
            catch ( System.InvalidOperationException )
            {
                return @"";
            }
        }

        public event EventHandler<PhotoSharingMessageStateChangedArgs> StateChanged;

        private void RaiseStateChanged( PhotoSharingMessageState oldState, PhotoSharingMessageState newState )
        {
            if( StateChanged != null )
            {
                StateChanged( this, new PhotoSharingMessageStateChangedArgs( oldState, newState ) );
            }
        }

        [XmlAttribute(@"state")]
        public PhotoSharingMessageState State
        {
            get
            {
                return _state;
            }
            set
            {
                // Assigning the current state again raises nothing. Every derived flag is
                // announced because each one reads State, and Photos is announced as well.
                if ( _state != value )
                {
                    PhotoSharingMessageState oldState = _state;
                    _state = value;
                    RaisePropertyChanged(@"State");
                    RaisePropertyChanged(@"IsInvalid");
                    RaisePropertyChanged(@"IsInvited");
                    RaisePropertyChanged(@"IsAccepted");
                    RaisePropertyChanged(@"IsDeclined");
                    RaisePropertyChanged(@"IsCanceled");
                    RaisePropertyChanged(@"IsEnded");
                    RaisePropertyChanged(@"Photos");
                    // StateChanged fires last, after _state already holds the new value, so
                    // handlers that read State see the new stage.
                    RaiseStateChanged(oldState, _state);
                }
            }
        }

        [XmlIgnore()]
        public bool IsInvalid
        {
            get
            {
                return State == PhotoSharingMessageState.Invalid;
            }
            // Setting any of these flags to true switches State to that stage; setting false is
            // ignored and leaves State unchanged.
            set
            {
                if ( value )
                    State = PhotoSharingMessageState.Invalid;
            }
        }

        [XmlIgnore()]
        public bool IsInvited
        {
            get
            {
                return State == PhotoSharingMessageState.Invited;
            }
            set
            {
                if ( value )
                    State = PhotoSharingMessageState.Invited;
            }
        }

        [XmlIgnore()]
        public bool IsAccepted
        {
            get
            {
                return State == PhotoSharingMessageState.Accepted;
            }
            set
            {
                if ( value )
                    State = PhotoSharingMessageState.Accepted;
            }
        }

        [XmlIgnore()]
        public bool IsDeclined
        {
            get
            {
                return State == PhotoSharingMessageState.Declined;
            }
            set
            {
                if ( value )
                    State = PhotoSharingMessageState.Declined;
            }
        }

        [XmlIgnore()]
        public bool IsCanceled
        {
            get
            {
                return State == PhotoSharingMessageState.Canceled;
            }
            set
            {
                if ( value )
                    State = PhotoSharingMessageState.Canceled;
            }
        }

        [XmlIgnore()]
        public bool IsEnded
        {
            get
            {
                return State == PhotoSharingMessageState.Ended;
            }
            set
            {
                if ( value )
                    State = PhotoSharingMessageState.Ended;
            }
        }

        [XmlArray(@"photos")]
        [XmlArrayItem(@"photo", typeof(PhotoSharingMessageData))]
        public PhotoSharingMessageDataCollection Photos
        {
            get
            {
                // The getter assigns through the setter rather than the field, so the first read
                // also raises PropertyChanged for Photos.
                if ( _photos == null )
                {
                    Photos = new PhotoSharingMessageDataCollection();
                }
                return _photos;
            }
            set
            {
                if ( _photos != value )
                {
                    _photos = value;
                    RaisePropertyChanged(@"Photos");
                }
            }
        }

        /// <summary>
        /// Duplicates are judged by Contains, which compares references here because
        /// PhotoSharingMessageData does not override Equals. Two separate items with the same URL
        /// are both kept, unlike in AddPhotos.
        /// </summary>
        public void AddPhoto( PhotoSharingMessageData photo )
        {
            if ( photo != null )
            {
                if ( Photos == null )
                {
                    Photos = new PhotoSharingMessageDataCollection();
                }

                if ( !Photos.Contains( photo ) )
                {
                    Photos.Add( photo );
                }
            }
        }

        /// <summary>
        /// Builds a fresh collection and assigns it once, so listeners get one Photos notification
        /// rather than one per item. Existing items are copied unchanged. A new item is skipped if
        /// its URL matches any item already in the result, including items added earlier in this
        /// loop: existing [a.jpg] with new [a.jpg, b.jpg, b.jpg] gives [a.jpg, b.jpg].
        /// </summary>
        public void AddPhotos( PhotoSharingMessageDataCollection newPhotos )
        {
            PhotoSharingMessageDataCollection retval = new PhotoSharingMessageDataCollection();

            if( Photos != null )
            {
                foreach( PhotoSharingMessageData photo in Photos )
                {
                    retval.Add( photo );
                }
            }

            if( newPhotos != null )
            {
                // A photo already listed is matched by its address: the copy parsed from the
                // sender's own echo is not listed beside the one it committed.
                foreach( PhotoSharingMessageData photo in newPhotos )
                {
                    if( !retval.Any( p => p.UriString == photo.UriString ) )
                    {
                        retval.Add( photo );
                    }
                }
            }

            // An empty result stores null, and the next read of Photos replaces it with a new
            // empty collection.
            Photos = ( retval.Count == 0 ) ? null : retval;
        }

        /// <summary>
        /// IsSource is not serialized, so a parsed message keeps the default true until it is set
        /// otherwise.
        /// </summary>
        [XmlIgnore()]
        public bool IsSource
        {
            get
            {
                return _isSource;
            }
            set
            {
                if( _isSource != value )
                {
                    _isSource = value;
                    RaisePropertyChanged( "IsSource" );
                    RaisePropertyChanged( "IsTarget" );
                }
            }
        }

        [XmlIgnore()]
        public bool IsTarget
        {
            get
            {
                return !IsSource; 
            }
            // Routes through IsSource so that both the IsSource and IsTarget notifications fire
            // from the one flag.
            set
            {
                if( IsTarget != value )
                {
                    IsSource = !value;
                }
            }
        }

        private PhotoSharingMessageDataCollection _photos = null;
        private PhotoSharingMessageState _state = PhotoSharingMessageState.Invalid;
        private bool _isSource = true;
    }
}

/*
 * Turns search results of several kinds into photo records that hold a caption, a full URL and a
 * thumbnail URL. The records notify listeners when they change and keep two image helpers pointed
 * at those URLs. CreateFromObject accepts one result or an IList of them and hands each to
 * ParseItem, which picks a constructor by exact runtime type. The same records are serialized as
 * photo elements of a sharing message, with attributes c, u and t.
 */
using System;
using System.ComponentModel;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using Yahoo.SharedWPF;
using Yahoo.SearchAPI;

namespace Yahoo.Messenger.SelreVio
{
    [Serializable]
    public class PhotoSharingMessageData : INotifyPropertyChanged
    {
        public PhotoSharingMessageData()
        {
        }

        /// <summary>
        /// Returns null only for null input; an empty list, or items of unrecognised types, give an
        /// empty list.
        /// </summary>
        public static List<PhotoSharingMessageData> CreateFromObject( object obj )
        {
            if( obj == null )
            {
                return null;
            }

            List<PhotoSharingMessageData> retval = new List<PhotoSharingMessageData>();
            if( obj is IList )
            {
                foreach( object item in (obj as IList) )
                {
                    ParseItem( item, retval );
                }
            }
            else
            {
                ParseItem( obj, retval );
            }
            return retval;
        }

        private static void ParseItem( object obj, List<PhotoSharingMessageData> retval )
        {
            if( ( obj == null ) || ( retval == null ) )
            {
                return;
            }

            // Types are compared exactly, so a subclass of a listed result type falls through
            // every branch and is skipped without error.
            Type t = obj.GetType();
            if( t.Equals( typeof( FlickrPhotoSearchResult ) ) )
            {
                retval.Add( new PhotoSharingMessageData( obj as FlickrPhotoSearchResult ) );
            }
            else if( t.Equals( typeof( FlickrPhotosetSearchResult ) ) )
            {
                // A photoset is expanded into one record per photo in its collection, rather than
                // one record for the whole set through the photoset constructor.
                int i;
                FlickrPhoto[] photoArray = ( obj as FlickrPhotosetSearchResult ).Item.PhotoCollection;
                for( i = 0; i < photoArray.Length; i++ )
                {
                    retval.Add( new PhotoSharingMessageData( photoArray[ i ] ) );
                }
            }
            else if( t.Equals( typeof( WebSearchImageResult ) ) )
            {
                retval.Add( new PhotoSharingMessageData( obj as WebSearchImageResult ) );
            }
            else if( t.Equals( typeof( DesktopSearchResult ) ) )
            {
                retval.Add( new PhotoSharingMessageData( obj as DesktopSearchResult ) );
            }
        }

        /// <summary>
        /// When result is null, null is passed to the chained constructor, which then leaves every
        /// field at its empty default.
        /// </summary>
        public PhotoSharingMessageData( FlickrPhotoSearchResult result )
            : this( result == null ? null : result.Item )
        {
        }

        public PhotoSharingMessageData( FlickrPhoto photo )
        {
            if( photo != null )
            {
                Caption = photo.Title;
                UriString = photo.OriginalUrl;
                ThumbnailUriString = photo.ThumbnailUrl;
            }
        }

        public PhotoSharingMessageData( FlickrPhotosetSearchResult result )
        {
            if( ( result != null ) && ( result.Item != null ) )
            {
                Caption = result.Item.Title;
                UriString = result.Item.Url;
                ThumbnailUriString = result.Item.Url;
            }
        }

        public PhotoSharingMessageData( WebSearchImageResult result )
        {
            if( result != null )
            {
                Caption = result.Title;
                UriString = result.Url;
                // A missing thumbnail is stored as empty, so the ThumbnailUriString getter falls
                // back to Url.
                ThumbnailUriString = ( result.Thumbnail == null ) ? "" : result.Thumbnail.Url;
            }
        }

        public PhotoSharingMessageData( DesktopSearchResult result )
        {
            if( result != null )
            {
                // Reads the file name and item URL from the result row by property key; the item's
                // own URL also serves as its thumbnail.
                Caption = (string) result.Row[ @"System.FileName" ];
                UriString = (string) result.Row[ @"System.ItemUrl" ];
                ThumbnailUriString = UriString;
            }
        }

        /// <summary>
        /// Caption raises PropertyChanged on every assignment, even when the text is the same.
        /// </summary>
        [XmlAttribute( AttributeName = "c", DataType = "string" )]
        public string Caption
        {
            get
            {
                return _caption;
            }
            set
            {
                _caption = value;
                RaiseProperyChanged( "Caption" );
            }
        }

        [XmlAttribute( AttributeName = "u", DataType = "string" )]
        public string UriString
        {
            get
            {
                return _uriString;
            }
            set
            {
                if( _uriString != value )
                {
                    // Formatting with "{0}" stores a null value as an empty string. The value is
                    // then pushed into the Image helper, so the full-size image follows the URL.
                    // XmlSerializer sets this property too, so parsed records update Image as
                    // well.
                    _uriString = string.Format( "{0}", value );
                    RaiseProperyChanged( "UriString" );
                    Image.UriString = _uriString;
                }
            }
        }

        [XmlAttribute( AttributeName = "t", DataType = "string" )]
        public string ThumbnailUriString
        {
            // An empty thumbnail falls back to the full URL, and this also applies when
            // serializing: a record with thumbnail "" and URL "x.jpg" is written with t="x.jpg".
            // The Thumbnail helper receives only the explicit value, through the setter.
            get
            {
                if( !string.IsNullOrEmpty( _thumbnailUriString ) )
                {
                    return _thumbnailUriString;
                }
                else
                {
                    return UriString;
                }
            }
            set
            {
                if( _thumbnailUriString != value )
                {
                    _thumbnailUriString = string.Format( "{0}", value );
                    RaiseProperyChanged( "ThumbnailUriString" );
                    Thumbnail.UriString = _thumbnailUriString;
                }
            }
        }

        /// <summary>
        /// Created on first read and never replaced; the UriString setter writes into it.
        /// </summary>
        [XmlIgnore()]
        public ImageSourceHelper Image
        {
            get
            {
                if( _imageSource == null )
                {
                    _imageSource = new ImageSourceHelper();
                }
                return _imageSource;
            }
        }

        [XmlIgnore()]
        public ImageSourceHelper Thumbnail
        {
            get
            {
                if( _thumbnailImageSource == null )
                {
                    _thumbnailImageSource = new ImageSourceHelper();
                }
                return _thumbnailImageSource;
            }
        }

        [XmlIgnore()]
        public bool IsPending
        {
            get
            {
                return _isPending;
            }
            set
            {
                if( _isPending != value )
                {
                    _isPending = value;
                    RaiseProperyChanged("IsPending");
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaiseProperyChanged( string prop )
        {
            if( PropertyChanged != null )
            {
                PropertyChanged( this, new System.ComponentModel.PropertyChangedEventArgs( prop ) );
            }
        }

        private ImageSourceHelper _imageSource = null;
        private ImageSourceHelper _thumbnailImageSource = null;
        private string _caption = @"";
        private string _uriString = @"";
        private string _thumbnailUriString = @"";
        private bool _isPending = false;
    }

    /// <summary>
    /// An observable list, so UI bindings see items added to a message's Photos; the message
    /// serializes it as its photos array.
    /// </summary>
    public class PhotoSharingMessageDataCollection : System.Collections.ObjectModel.ObservableCollection<PhotoSharingMessageData>
    {
        public PhotoSharingMessageDataCollection()
        {
        }

    }
}

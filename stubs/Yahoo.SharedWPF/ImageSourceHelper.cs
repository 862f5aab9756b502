// Stand-in for Yahoo.SharedWPF.ImageSourceHelper and ImageUtils of the outside library Yahoo.SharedWPF:
// a bindable image loaded from a file path or URL, and the conversion of a picked picture to a small PNG.
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Yahoo.SharedWPF
{
    /// <summary>Holds a path or URL; XAML binds ImageSource, which is loaded on first read after each change.</summary>
    public class ImageSourceHelper : INotifyPropertyChanged
    {
        string _uriString;
        object _image; // the loaded ImageSource (typed object so setting UriString needs no WPF imaging)
        bool _loaded;

        public event PropertyChangedEventHandler PropertyChanged;

        public string UriString
        {
            get { return _uriString; }
            set
            {
                if (_uriString == value)
                    return;
                _uriString = value;
                _image = null;
                _loaded = false;
                Raise("UriString");
                Raise("ImageSource");
            }
        }

        public ImageSource ImageSource
        {
            get
            {
                if (!_loaded)
                {
                    _loaded = true;
                    _image = Load(_uriString);
                }
                return (ImageSource)_image;
            }
        }

        static ImageSource Load(string s)
        {
            Uri uri;
            if (string.IsNullOrEmpty(s) || !Uri.TryCreate(s.Trim(), UriKind.Absolute, out uri))
                return null;
            try
            {
                BitmapImage img = new BitmapImage();
                img.BeginInit();
                if (uri.IsFile)
                {
                    if (!File.Exists(uri.LocalPath))
                        return null;
                    img.CacheOption = BitmapCacheOption.OnLoad; // no file lock, so the file can be replaced
                    img.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                }
                img.UriSource = uri;
                img.EndInit();
                if (img.CanFreeze)
                    img.Freeze();
                return img;
            }
            catch (Exception)
            {
                return null;
            }
        }

        void Raise(string name)
        {
            PropertyChangedEventHandler h = PropertyChanged;
            if (h != null) h(this, new PropertyChangedEventArgs(name));
        }
    }

    public static class ImageUtils
    {
        /// <summary>
        /// Scales the picture to fit in width x height (keeping its aspect ratio, never enlarging) and saves it
        /// in %TEMP% in the format of ext (".PNG", ".JPG", ".BMP", ".GIF"). False if the file can't be read.
        /// </summary>
        public static bool ConvertImageFileInTempDir(string source, string ext, int width, int height, out string destination)
        {
            destination = null;
            try
            {
                BitmapImage src = new BitmapImage();
                src.BeginInit();
                src.CacheOption = BitmapCacheOption.OnLoad;
                src.UriSource = new Uri(Path.GetFullPath(source));
                src.EndInit();

                double scale = Math.Min(1.0, Math.Min((double)width / src.PixelWidth, (double)height / src.PixelHeight));
                BitmapSource scaled = scale < 1.0 ? new TransformedBitmap(src, new ScaleTransform(scale, scale)) : (BitmapSource)src;

                string e = ext.TrimStart('.').ToLowerInvariant();
                BitmapEncoder encoder = e == "jpg" || e == "jpeg" ? new JpegBitmapEncoder() : e == "bmp" ? new BmpBitmapEncoder()
                    : e == "gif" ? new GifBitmapEncoder() : (BitmapEncoder)new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(scaled));

                string dest = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(source) + "_" + Guid.NewGuid().ToString("N") + ext);
                using (FileStream fs = File.Create(dest))
                    encoder.Save(fs);
                destination = dest;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}

/*
 * Builds thumbnail-service URLs for a web address and shows the image as a hyperlink's tooltip.
 * The URL helpers reduce a URL or Uri to its host and format it into the service address, taken
 * from appSettings with a built-in fallback; they return null on bad or empty input. Setting the
 * IsProvidingUrlPreview attached property to true on a Hyperlink loads the image for its
 * NavigateUri and sets it as the tooltip. If a style was recorded through the ToolTipStyle
 * attached property, the image is wrapped in a styled ToolTip. Setting it false clears the
 * tooltip. The style is read only when the preview turns on.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using System.Net;

namespace Yahoo.Messenger.SelreVio
{
    public class UrlThumbnailProvider
    {
        #region URI Helper Functions

        // The service's address is the appSettings value UrlThumbnailService, else URI_ADDRESS.
        const string URI_ADDRESS = "http://thumbnails.example/webthumbs/hackapi/";
        /// <summary>
        /// {0} is the service base address and {1} is the host name.
        /// </summary>
        const string URI_FORMAT = "{0}?domain={1}&output=png";

        /// <summary>
        /// Relative or malformed strings fail TryCreate and give null.
        /// </summary>
        public static string GetThumbnailUrlString(string url)
        {
            Uri uri;
            if (Uri.TryCreate(url, UriKind.Absolute, out uri))
            {
                return GetThumbnailUrlString(uri);
            }

            return null;
        }

        public static string GetThumbnailUrlString(Uri uri)
        {
            if (uri != null)
            {
                // Only the unescaped host is kept, so links to different pages on the same host
                // produce the same thumbnail URL.
                return GetThumbnailUrlStringForDomain(uri.GetComponents(UriComponents.Host, UriFormat.Unescaped));
            }

            return null;
        }

        public static string GetThumbnailUrlStringForDomain(string domain)
        {
            if (!string.IsNullOrEmpty(domain))
            {
                // The appSettings value is read on every call, so a configured service replaces
                // the fallback constant.
                return string.Format(URI_FORMAT, ConfigurationManager.AppSettings["UrlThumbnailService"] ?? URI_ADDRESS, domain);
            }

            return null;
        }

        public static Uri GetThumbnailUri(string url)
        {
            return _GetUri(GetThumbnailUrlString(url));
        }

        public static Uri GetThumbnailUri(Uri uri)
        {
            return _GetUri(GetThumbnailUrlString(uri));
        }

        public static Uri GetThumbnailUriForDomain(string domain)
        {
            return _GetUri(GetThumbnailUrlStringForDomain(domain));
        }

        /// <summary>
        /// Null or malformed text fails TryCreate, so every GetThumbnailUri overload returns null
        /// on bad input.
        /// </summary>
        private static Uri _GetUri(string url)
        {
            Uri uri;
            if (Uri.TryCreate(url, UriKind.Absolute, out uri) == true)
            {
                return uri;
            }

            return null;
        }

        #endregion

        #region DependencyProperty - ToolTipStyle

        /// <summary>
        /// Filled by the ToolTipStyle change callback. A null style removes the entry; otherwise
        /// the entry holds the object until then.
        /// </summary>
        private static Dictionary<DependencyObject, Style> _styleMap = null;

        public static readonly DependencyProperty ToolTipStyleProperty =
            DependencyProperty.RegisterAttached("ToolTipStyle", typeof(Style), typeof(UrlThumbnailProvider), new UIPropertyMetadata(null, (DependencyObject obj, DependencyPropertyChangedEventArgs e) =>
            {
                // Accepts any target object and creates the map on first use.
                if (_styleMap == null)
                {
                    _styleMap = new Dictionary<DependencyObject, Style>();
                }

                Style style = e.NewValue as Style;
                if (style == null)
                {
                    if (_styleMap.ContainsKey(obj))
                    {
                        _styleMap.Remove(obj);
                    }
                }
                else
                {
                    _styleMap[obj] = style;
                }
            }));

        public static Style GetToolTipStyle(DependencyObject obj)
        {
            return (Style)obj.GetValue(ToolTipStyleProperty);
        }

        public static void SetToolTipStyle(DependencyObject obj, Style value)
        {
            obj.SetValue(ToolTipStyleProperty, value);
        }

        #endregion

        #region DependencyProperty - IsProvidingUrlPreview

        public static readonly DependencyProperty IsProvidingUrlPreviewProperty =
            DependencyProperty.RegisterAttached("IsProvidingUrlPreview", typeof(bool), typeof(UrlThumbnailProvider), new UIPropertyMetadata(false, (DependencyObject obj, DependencyPropertyChangedEventArgs e) =>
            {
                // Only Hyperlink targets get a preview; on other objects the value is stored with
                // no effect.
                if (!(obj is Hyperlink))
                {
                    return;
                }

                Hyperlink hyperlink = obj as Hyperlink;

                bool newValue = (bool)e.NewValue;

                if (newValue == true)
                {
                    // A null or relative NavigateUri yields a null thumbnail Uri, and nothing is
                    // changed.
                    Uri uri = UrlThumbnailProvider.GetThumbnailUri(hyperlink.NavigateUri);
                    if (uri != null)
                    {
                        BitmapSource bitmapSource = null;
                        try
                        {
                            // Any failure while creating the bitmap leaves bitmapSource null, and
                            // the hyperlink's existing tooltip is kept.
                            bitmapSource = BitmapFrame.Create(uri, BitmapCreateOptions.None, BitmapCacheOption.Default);
                        }
                        catch (WebException)
                        {
                            bitmapSource = null;
                        }
                        catch (Exception)
                        {
                            bitmapSource = null;
                        }

                        if (bitmapSource != null)
                        {
                            Image image = new Image();
                            image.Source = bitmapSource;

                            Style style;
                            // The style is looked up by the same object, so it applies only when
                            // ToolTipStyle was set on this hyperlink.
                            if (_styleMap != null && _styleMap.TryGetValue(obj, out style))
                            {
                                ToolTip tooltip = new ToolTip();
                                tooltip.Style = style;
                                tooltip.Content = image;
                                hyperlink.ToolTip = tooltip;
                            }
                            else
                            {
                                ToolTipService.SetToolTip(obj, image);
                            }
                        }
                    }
                }
                else
                {
                    // Clears whatever tooltip the object has, including one not set by this class.
                    ToolTipService.SetToolTip(obj, null);
                }
            }));

        public static bool GetIsProvidingUrlPreview(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsProvidingUrlPreviewProperty);
        }

        public static void SetIsProvidingUrlPreview(DependencyObject obj, bool value)
        {
            obj.SetValue(IsProvidingUrlPreviewProperty, value);
        }
        #endregion
    }
}

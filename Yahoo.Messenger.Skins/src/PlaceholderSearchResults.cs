/*
 * Empty search results marked with IPlaceholderSearchResult; the photo variant passes a null photo
 * to its base constructor, so it carries no photo.
 */
using Yahoo.SearchAPI;

namespace Yahoo.Messenger.Skins
{
    internal class FlickrPlaceholderSearchResult : FlickrPhotoSearchResult, IPlaceholderSearchResult
    {
        public FlickrPlaceholderSearchResult()
            : base((FlickrPhoto)null)
        {
        }
    }

    internal class DesktopPlaceholderSearchResult : DesktopSearchResult, IPlaceholderSearchResult
    {
        public DesktopPlaceholderSearchResult()
        {
        }
    }
}

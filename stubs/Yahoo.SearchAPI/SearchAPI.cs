// Stands in for Yahoo.SearchAPI, the search services and their result types. Desktop search looks for files by name
// under the user's profile folder; the address-book search reads the address book that the Yahoo.WebServices stand-in
// keeps in the local server folder; suggestions, photo and web-image searches need a search server that can't be had,
// so they report their search as failed.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace Yahoo.SearchAPI
{
    /// <summary>A search of one kind. DoSearch runs on a worker thread; the outcome is set in Results and raised as
    /// SearchComplete, or SearchFailed (Results null), on the synchronization context DoSearch was called on.</summary>
    public abstract class SearchServiceBase
    {
        /// <summary>The Y cookie of the signed-in account; its l= field names the account.</summary>
        protected static string CookieY;

        public static void SetCookies(string y, string t) { CookieY = y; }

        public event EventHandler<SearchCompleteEventArgs> SearchComplete;
        public event EventHandler SearchFailed;

        /// <summary>The runtime type of the items in Results.</summary>
        public abstract Type ResultType { get; }
        public SearchResultSet Results { get; protected set; }
        public string SearchTerm { get; set; }

        /// <summary>The results for term; null or an exception means the search failed.</summary>
        protected abstract SearchResultSet Search(string term);

        public void DoSearch()
        {
            string term = SearchTerm;
            SynchronizationContext context = SynchronizationContext.Current;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                SearchResultSet results = null;
                try { results = Search(term); } catch (Exception) { }
                SendOrPostCallback done = __ =>
                {
                    Results = results;
                    if (results == null) SearchFailed?.Invoke(this, EventArgs.Empty);
                    else SearchComplete?.Invoke(this, new SearchCompleteEventArgs(results));
                };
                if (context != null) context.Post(done, null); else done(null);
            });
        }
    }

    public class SearchServiceCollection : ObservableCollection<SearchServiceBase> { }

    public class SearchResultSet
    {
        public SearchResultSet(IEnumerable items) { ItemsList = items; }
        public IEnumerable ItemsList { get; }
    }

    public class SearchCompleteEventArgs : EventArgs
    {
        public SearchCompleteEventArgs(SearchResultSet results) { Results = results; }
        public SearchResultSet Results { get; }
    }

    /// <summary>Search suggestions come from the search server: each search fails.</summary>
    public class SuggestSearchService : SearchServiceBase
    {
        public override Type ResultType => typeof(string);
        protected override SearchResultSet Search(string term) => null;
        public void Clear() { Results = null; }
    }

    public class FlickrPhotoSearchService : SearchServiceBase
    {
        public override Type ResultType => typeof(FlickrPhotoSearchResult);
        protected override SearchResultSet Search(string term) => null;
    }

    public class FlickrPhotosetSearchService : SearchServiceBase
    {
        public override Type ResultType => typeof(FlickrPhotosetSearchResult);
        protected override SearchResultSet Search(string term) => null;
    }

    public class WebImageSearchService : SearchServiceBase
    {
        public override Type ResultType => typeof(WebSearchImageResult);
        protected override SearchResultSet Search(string term) => null;
    }

    /// <summary>Files under the user's profile folder whose name contains the term, nearest folders first;
    /// hidden entries are skipped and the walk is bounded.</summary>
    public class DesktopSearchService : SearchServiceBase
    {
        const int MaxFolders = 10000, MaxResults = 100;

        public override Type ResultType => typeof(DesktopSearchResult);

        protected override SearchResultSet Search(string term)
        {
            var found = new List<DesktopSearchResult>();
            var folders = new Queue<DirectoryInfo>();
            if (!string.IsNullOrWhiteSpace(term))
                folders.Enqueue(new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)));
            for (int n = 0; folders.Count > 0 && n < MaxFolders && found.Count < MaxResults; n++)
            {
                try
                {
                    foreach (FileSystemInfo e in folders.Dequeue().EnumerateFileSystemInfos())
                    {
                        if ((e.Attributes & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint)) != 0) continue;
                        if (e is DirectoryInfo d) folders.Enqueue(d);
                        else if (e.Name.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0 && found.Count < MaxResults)
                            found.Add(new DesktopSearchResult(e.FullName));
                    }
                }
                catch (Exception) { } // an unreadable folder is skipped
            }
            return new SearchResultSet(found);
        }
    }

    public class DesktopSearchResult
    {
        public DesktopSearchResult() { }

        internal DesktopSearchResult(string path)
        {
            Row["System.FileName"] = Path.GetFileName(path);
            Row["System.ItemUrl"] = new Uri(path).AbsoluteUri;
        }

        /// <summary>Properties by Windows Search name.</summary>
        public IDictionary<string, object> Row { get; } = new Dictionary<string, object>();
    }

    /// <summary>The signed-in account's address book: with a term, the contacts whose id or names contain it;
    /// with none (SessionManager's fetch at sign-in), all of them.</summary>
    public class AddressBookSearchService : SearchServiceBase
    {
        public override Type ResultType => typeof(AddressBookSearchResult);

        protected override SearchResultSet Search(string term)
        {
            string id = CookieY?.Split('&').Where(p => p.StartsWith("l=")).Select(p => p.Substring(2)).FirstOrDefault();
            if (string.IsNullOrEmpty(id)) return null;
            string folder = Environment.GetEnvironmentVariable("YM_SERVER_FOLDER");
            if (string.IsNullOrEmpty(folder))
                folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "YmServer");
            string file = Path.Combine(folder, id.ToLowerInvariant(), "addressbook.xml");
            var items = new AddressBookSearchResultCollection();
            if (File.Exists(file))
                items.AddRange(XDocument.Load(file).Descendants("YahooAddressBookResult").Select(c => new AddressBookSearchResult(c))
                    .Where(r => string.IsNullOrEmpty(term) || new[] { r.YahooId, r.FullName, r.Nickname }
                        .Any(s => s != null && s.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0)));
            return new AddressBookSearchResultSet(items);
        }
    }

    public class AddressBookSearchResultSet : SearchResultSet
    {
        public AddressBookSearchResultSet(AddressBookSearchResultCollection items) : base(items) { Items = items; }
        public AddressBookSearchResultCollection Items { get; }
    }

    public class AddressBookSearchResultCollection : List<AddressBookSearchResult>
    {
        /// <summary>The contact with that Yahoo id, or null.</summary>
        public AddressBookSearchResult this[string yahooId] =>
            Find(r => string.Equals(r.YahooId, yahooId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>One stored contact, read from its element in the address-book file.</summary>
    public class AddressBookSearchResult
    {
        readonly XElement _contact;
        internal AddressBookSearchResult(XElement contact) { _contact = contact; }
        string Field(string name) => (string)_contact.Element(name);

        public string YahooId => Field("YahooId");
        public string ContactId => Field("ContactId");
        public string FullName => Field("FullName");
        public string Nickname => Field("Nickname");
        public string HomePhone => Field("HomePhone");
        public string WorkPhone => Field("WorkPhone");
        public string MobilePhone => Field("MobilePhone");
        public string OtherPhone => Field("OtherPhone");
    }

    public class FlickrPhoto
    {
        public string Title { get; set; }
        public string OriginalUrl { get; set; }
        public string ThumbnailUrl { get; set; }
    }

    public class FlickrPhotoSearchResult
    {
        public FlickrPhotoSearchResult(FlickrPhoto item) { Item = item; }
        public FlickrPhoto Item { get; }
    }

    public class FlickrPhotoset
    {
        public string Title { get; set; }
        public string Url { get; set; }
        public FlickrPhoto[] PhotoCollection { get; set; }
    }

    public class FlickrPhotosetSearchResult
    {
        public FlickrPhotoset Item { get; set; }
    }

    public class WebSearchImageThumbnail
    {
        public string Url { get; set; }
    }

    public class WebSearchImageResult
    {
        public string Title { get; set; }
        public string Url { get; set; }
        public WebSearchImageThumbnail Thumbnail { get; set; }
    }

    /// <summary>Marks placeholder rows that stand for no real result.</summary>
    public interface IPlaceholderSearchResult { }
}

// Stands in for Yahoo.WebServices, the client of the address-book web service. That service can't be had, so the
// address book is kept in the local server folder shared with the YMAOManaged stand-in:
// <YM_SERVER_FOLDER, else LocalApplicationData/YmServer>/<yahoo id lower-case>/addressbook.xml,
// which holds a YahooAddressBookResultSet in plain XmlSerializer form (the form OnAddressBookChanged reads).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace Yahoo.WebServices
{
    public class WebServiceBase
    {
        /// <summary>The local address book needs no sign-in, so the cookies go unused.</summary>
        public static void SetCookies(string y, string t) { }
    }

    public class RequestCompleteEventArgs : EventArgs
    {
        public RequestCompleteEventArgs(object results) { Results = results; }
        public object Results { get; }
    }

    public class YahooAddressBookResultSet
    {
        public List<YahooAddressBookResult> Items { get; } = new List<YahooAddressBookResult>();
    }

    public class YahooAddressBookResult
    {
        public string YahooId { get; set; }
        public string ContactId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string FullName { get; set; }
        public string Nickname { get; set; }
        /// <summary>Other fields of the stored contact (such as phones), kept when the file is rewritten.</summary>
        [XmlAnyElement] public XmlElement[] Other { get; set; }
        /// <summary>"" when the request succeeded.</summary>
        [XmlIgnore] public string AddContactError { get; set; } = "";
    }

    /// <summary>The address book of account CurrentUserYID. Each request raises RequestComplete before it returns,
    /// with a set of one contact.</summary>
    public class YahooAddressBook : WebServiceBase
    {
        static readonly XmlSerializer Serializer = new XmlSerializer(typeof(YahooAddressBookResultSet));

        public string CurrentUserYID { get; set; }
        public event EventHandler<RequestCompleteEventArgs> RequestComplete;

        /// <summary>Answers the stored contact, or one with ContactId "0" when there is none.</summary>
        public void GetContact(string yahooId)
        {
            Complete(Find(Load(), yahooId) ?? new YahooAddressBookResult { YahooId = yahooId, ContactId = "0" });
        }

        /// <summary>Stores a new contact with the next free ContactId; an id already in the book is an error.</summary>
        public void AddContact(string yahooId, string firstName, string lastName)
        {
            YahooAddressBookResultSet book = Load();
            YahooAddressBookResult c = Find(book, yahooId);
            if (c != null)
            {
                Complete(new YahooAddressBookResult { YahooId = c.YahooId, ContactId = c.ContactId, AddContactError = "Contact with identical Yahoo! ID exists" });
                return;
            }
            int last = book.Items.Select(r => int.TryParse(r.ContactId, out int n) ? n : 0).DefaultIfEmpty().Max();
            c = new YahooAddressBookResult { YahooId = yahooId, ContactId = (last + 1).ToString(), FirstName = firstName, LastName = lastName, FullName = (firstName + " " + lastName).Trim() };
            book.Items.Add(c);
            Directory.CreateDirectory(Path.GetDirectoryName(FileName));
            using (var w = File.Create(FileName)) Serializer.Serialize(w, book);
            Complete(c);
        }

        string FileName
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable("YM_SERVER_FOLDER");
                if (string.IsNullOrEmpty(folder))
                    folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "YmServer");
                return Path.Combine(folder, CurrentUserYID.ToLowerInvariant(), "addressbook.xml");
            }
        }

        YahooAddressBookResultSet Load()
        {
            if (!File.Exists(FileName)) return new YahooAddressBookResultSet();
            using (var r = File.OpenRead(FileName)) return (YahooAddressBookResultSet)Serializer.Deserialize(r);
        }

        static YahooAddressBookResult Find(YahooAddressBookResultSet book, string yahooId) =>
            book.Items.Find(r => string.Equals(r.YahooId, yahooId, StringComparison.OrdinalIgnoreCase));

        void Complete(YahooAddressBookResult result)
        {
            var set = new YahooAddressBookResultSet();
            set.Items.Add(result);
            RequestComplete?.Invoke(this, new RequestCompleteEventArgs(set));
        }
    }
}

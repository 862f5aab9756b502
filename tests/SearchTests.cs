/*
 * Runs a SearchManager with desktop, address-book and web-image services against a temporary home
 * folder and server folder. It checks that outcomes are delivered through the caller's
 * SynchronizationContext and that results of all services are merged in service order. It also
 * checks that a failed search removes only its own service's results.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using Yahoo.Messenger.SelreVio;
using Yahoo.SearchAPI;

namespace Yahoo.Messenger.Tests
{
    public class SearchTests
    {
        // Stands for the UI thread: search outcomes are posted here and run when pumped.
        class UiContext : SynchronizationContext
        {
            readonly BlockingCollection<Action> _posted = new BlockingCollection<Action>();
            /// <summary>
            /// Queues each posted callback instead of running it, so outcomes run only when the
            /// test pumps them on its own thread.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state) => _posted.Add(() => d(state));
            public void Pump(int count)
            {
                for (int i = 0; i < count; i++)
                {
                    // Waits up to ten seconds per outcome and fails the test if none arrives.
                    Assert.True(_posted.TryTake(out Action a, 10000), "search outcome not posted");
                    a();
                }
            }
        }

        static void OnUi(UiContext ui, Action search, int outcomes)
        {
            var old = SynchronizationContext.Current;
            // The context is installed only around the call that starts the search, yet the
            // outcomes still arrive on ui afterwards, as the pump shows.
            SynchronizationContext.SetSynchronizationContext(ui);
            try { search(); }
            finally { SynchronizationContext.SetSynchronizationContext(old); }
            ui.Pump(outcomes);
        }

        [Fact]
        public void ResultsOfAllServicesAreMergedAndAFailedServiceLosesItsResults()
        {
            string root = Path.Combine(Path.GetTempPath(), "ymsearch-" + Guid.NewGuid().ToString("N"));
            string home = Path.Combine(root, "home"), server = Path.Combine(root, "server");
            Directory.CreateDirectory(Path.Combine(home, "docs"));
            Directory.CreateDirectory(Path.Combine(server, "ann"));
            File.WriteAllText(Path.Combine(home, "docs", "trip-plan.txt"), "");
            File.WriteAllText(Path.Combine(home, "notes.txt"), "");
            // The book holds two contacts, and only Bob Plant matches "plan" once case is ignored.
            File.WriteAllText(Path.Combine(server, "ann", "addressbook.xml"),
                "<ab><YahooAddressBookResult><YahooId>bob</YahooId><FullName>Bob Plant</FullName></YahooAddressBookResult>" +
                "<YahooAddressBookResult><YahooId>carol</YahooId><FullName>Carol King</FullName></YahooAddressBookResult></ab>");
            string oldHome = Environment.GetEnvironmentVariable("HOME"), oldServer = Environment.GetEnvironmentVariable("YM_SERVER_FOLDER");
            Environment.SetEnvironmentVariable("HOME", home);
            // HOME and YM_SERVER_FOLDER are redirected to the temporary folders, and the old
            // values are restored in finally.
            Environment.SetEnvironmentVariable("YM_SERVER_FOLDER", server);
            try
            {
                var manager = new SearchManager();
                var ui = new UiContext();
                manager.Services.Add(new DesktopSearchService());
                manager.Services.Add(new AddressBookSearchService());
                manager.Services.Add(new WebImageSearchService());
                manager.SearchTerm = "plan";
                SearchServiceBase.SetCookies("v=1&l=ann&n=x", "t");

                // Three services give three posted outcomes.
                OnUi(ui, manager.DoSearch, 3);
                Assert.True(manager.HasResults);
                Assert.Equal("trip-plan.txt", ((DesktopSearchResult)manager.Results[0]).Row["System.FileName"]);
                Assert.Equal("Bob Plant", ((AddressBookSearchResult)manager.Results[1]).FullName);
                // trip-plan.txt is found in a subfolder while notes.txt does not match, and the
                // web image service adds nothing, so the total is two.
                Assert.Equal(2, manager.Results.Count);

                // The address book's next search fails (signed out): only its results go.
                SearchServiceBase.SetCookies(null, null);
                OnUi(ui, manager.Services[1].DoSearch, 1);
                // The count drops from two to one, and the desktop result remains.
                Assert.IsType<DesktopSearchResult>(Assert.Single(manager.Results));
            }
            finally
            {
                Environment.SetEnvironmentVariable("HOME", oldHome);
                Environment.SetEnvironmentVariable("YM_SERVER_FOLDER", oldServer);
                // Deletes the temporary tree along with everything the test wrote.
                Directory.Delete(root, true);
            }
        }
    }
}

/*
 * Sends a search term to a collection of search services and merges their results into one
 * observable list for WPF binding. Adding a service to Services subscribes to its completion and
 * failure events, and removing one unsubscribes. Setting SearchTerm copies the term to every
 * service. DoSearch clears the suggest service and starts each service's search, and every
 * completion rebuilds Results from all services' current results. Changes to Results raise
 * PropertyChanged for both Results and HasResults.
 */
using System;
using System.Collections.ObjectModel;
using Yahoo.SearchAPI;
using System.Windows.Input;
using System.ComponentModel;

namespace Yahoo.Messenger.SelreVio
{
  public class SearchManager : INotifyPropertyChanged
  {
    private SearchServiceCollection _services = new SearchServiceCollection();
    private SuggestSearchService _suggest = new SuggestSearchService();
    private string _searchTerm = "";
    /// <summary>
    /// Routed commands for views to bind to; nothing in this class handles them.
    /// </summary>
    public static RoutedCommand Search = new RoutedCommand("Search", typeof(SearchManager));
    public static RoutedCommand EmptySearch = new RoutedCommand("EmptySearch", typeof(SearchManager));
    private ObservableCollection<object> _results;

    public SearchManager()
    {
      // Wired in the constructor so that services added at any later time get their events hooked.
      this.Services.CollectionChanged += Services_CollectionChanged;
    }

    private void Services_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
      if (e.NewItems != null)
      {
        foreach (SearchServiceBase ssb in e.NewItems)
        {
          ssb.SearchComplete += ssb_SearchComplete;
          ssb.SearchFailed += ssb_SearchFailed;
        }
      }
      if (e.OldItems != null)
      {
        foreach (SearchServiceBase ssb in e.OldItems)
        {
          ssb.SearchComplete -= ssb_SearchComplete;
          ssb.SearchFailed -= ssb_SearchFailed;
        }
      }
    }
    /// <summary>
    /// Builds a new collection rather than removing in place, so bindings see a new Results
    /// reference. Matching compares exact runtime types against the failed service's ResultType, so
    /// items of subclasses stay.
    /// </summary>
    void ssb_SearchFailed(object sender, EventArgs e)
    {
      Type t = (sender as SearchServiceBase).ResultType;
      if (Results != null)
      {
        ObservableCollection<object> oc = new ObservableCollection<object>();
        foreach (object o in Results)
        {
          if (!o.GetType().Equals(t))
          {
            oc.Add(o);
          }
        }
        Results = oc;
      }
    }
    /// <summary>
    /// Rebuilds from every service instead of appending e.Results, so a repeated completion never
    /// duplicates items; order follows Services. A null e.Results leaves the list unchanged.
    /// </summary>
    void ssb_SearchComplete(object sender, SearchCompleteEventArgs e)
    {
      if (e.Results == null) return;
      ObservableCollection<object> results = new ObservableCollection<object>();
      foreach (SearchServiceBase ss in Services)
      {
        if (ss.Results != null)
        {
          foreach (object o in ss.Results.ItemsList)
          {
            results.Add(o);
          }
        }
      }
      Results = results;
    }

    public void DoSearch()
    {
      //Clear the suggest service
      SuggestService.Clear();
      //Search all the other services
      foreach (SearchServiceBase ssb in Services)
      {
        ssb.DoSearch();
      }
    }
    private PropertyChangedEventHandler PropertyChangedEvent;
    /// <summary>
    /// Add and remove are synchronized on the instance, so subscriptions made from several threads
    /// do not lose handlers.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged
    {
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
      add
      {
        PropertyChangedEvent += value;
      }
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
      remove
      {
        PropertyChangedEvent -= value;
      }
    }
    protected void RaisePropertyChanged(string propName)
    {
      if (PropertyChangedEvent != null)
      {
        PropertyChangedEvent(this, new System.ComponentModel.PropertyChangedEventArgs(propName));
      }
    }

    public Yahoo.SearchAPI.SearchServiceCollection Services
    {
      get { return _services; }
    }
    public Yahoo.SearchAPI.SuggestSearchService SuggestService
    {
      get { return _suggest; }
    }

    public string SearchTerm
    {
      get { return _searchTerm; }
      set
      {
        _searchTerm = value;
        RaisePropertyChanged("SearchTerm");
        foreach (SearchServiceBase s in Services)
        {
          s.SearchTerm = value;
        }
      }
    }
    public ObservableCollection<object> Results
    {
      get { return _results; }
      protected set
      {
        // The comparison is by reference, so assigning the same collection raises nothing. Both
        // handlers assign a new collection, so each rebuild notifies.
        if (_results != value)
        {
          _results = value;
          RaisePropertyChanged("Results");
          RaisePropertyChanged("HasResults");
        }
      }
    }
    /// <summary>
    /// Computed from Results, so its change notice is raised manually from the Results setter.
    /// </summary>
    public bool HasResults
    {
      get { return Results != null && Results.Count > 0; }
    }
  }
}

using System;
using System.Windows.Controls;

namespace Yahoo.Messenger.SelreVio
{
    public interface INotifyViewRefresh
    {
        // these are events rather than methods because they can get called at 
        // any arbitrary time (and possibly multiple times if queued).
        event EventHandler BeginRefresh;
        event EventHandler RefreshComplete;
    }
}

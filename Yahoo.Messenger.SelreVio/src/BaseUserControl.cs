/*
 * Gives user controls a shared PropertyChanged implementation and a RootWindow property that finds
 * the hosting window. After the first Loaded event it raises a change for RootWindow, so bindings
 * read it again once the control sits in a window.
 */
using System;
using System.Windows;
using System.ComponentModel;
using System.Windows.Controls;

namespace Yahoo.Messenger.SelreVio
{
    /// <summary>
    /// tries to implement INotifyPropertyChanged on its own, so that the other child
    /// can avoid this repetitively :
    /// 
    /// </summary>
    public class BaseUserControl : UserControl, INotifyPropertyChanged
    {
        public BaseUserControl()
        {
            this.Loaded += new RoutedEventHandler(BaseUserControl_Loaded);
        }

        void BaseUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribes after the first load, so later reloads raise nothing.
            this.Loaded -= new RoutedEventHandler(BaseUserControl_Loaded);
            this.RaisePropertyChanged("RootWindow");
        }

        public BaseWindow RootWindow
        {
            get
            {
                // Null while the control is not hosted in a window, or when that window is not a
                // BaseWindow.
                return Window.GetWindow(this) as BaseWindow;
            }
        }
        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(String propName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }


        #endregion
    }
}

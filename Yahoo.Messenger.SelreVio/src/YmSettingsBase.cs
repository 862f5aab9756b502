/*
 * Settings groups: a base class over ApplicationSettingsBase that lets subclasses raise property
 * change notifications by name, and an observable collection of groups looked up by their exact
 * runtime type.
 */
using System;
using System.Configuration;
using System.ComponentModel;
using System.Collections.ObjectModel;

namespace Yahoo.Messenger.SelreVio
{
    public class YmSettingsBase : ApplicationSettingsBase
    {
        public YmSettingsBase()
            : base()
        {
        }

        protected void RaisePropertyChanged(string propName)
        {
            // Routes through the protected ApplicationSettingsBase.OnPropertyChanged, which raises
            // its PropertyChanged event with this instance as sender.
            OnPropertyChanged(this, new PropertyChangedEventArgs(propName));
        }
    }

    public class SettingsGroupCollection : ObservableCollection<YmSettingsBase>
    {
        public SettingsGroupCollection()
        {
        }

        public YmSettingsBase this[Type t]
        {
            get
            {
                // Matches the exact runtime type only, not subclasses. A null type or no match
                // returns null, and among duplicates the first in order wins.
                if (t != null)
                {
                    foreach (YmSettingsBase group in this)
                    {
                        if (group.GetType().Equals(t))
                        {
                            return group;
                        }
                    }
                }

                return null;
            }
        }
    }
}

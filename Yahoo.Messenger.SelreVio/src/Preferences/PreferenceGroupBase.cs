/*
 * Base for groups of application settings. Each group passes itself to
 * PreferencesController.RegisterGroup when it is constructed. Setting reads are guarded against a
 * corrupt settings file, and SettingsReset is raised after Reset. Subclasses must say whether they
 * appear in the preferences window.
 */
using System;
using System.Runtime.CompilerServices;

namespace Yahoo.Messenger.SelreVio.Preferences
{
    public abstract class PreferenceGroupBase : System.Configuration.ApplicationSettingsBase
    {
        protected PreferenceGroupBase()
        {
            PreferencesController.RegisterGroup( this );
        }

        /// <summary>
        /// Reads go through the base settings store. If a read fails with a ConfigurationException
        /// as the inner exception, the process ends after the cleanup below; any other failure
        /// returns null to the caller.
        /// </summary>
        public override object this[string propertyName]
        {
            get
            {
                try
                {
                    return base[propertyName];
                }
                catch (System.Exception ex)
                {
                    // this code here is mostly to catch the case where the user's prefs.config file gets corrupted and user classes fail to load
                    // we try and determine where the file is corrupted, delete the file, alert the user, and kill ourselves.
                    System.Configuration.ConfigurationException Error = ex.InnerException as System.Configuration.ConfigurationException;
                    if (Error != null)
                    {
                        // The path comes from the ConfigurationException itself or, failing that,
                        // from a ConfigurationException nested inside it. If neither names a file,
                        // FilePath stays empty, File.Exists returns false and nothing is deleted,
                        // but the message and shutdown still follow.
                        string FilePath = "";
                        if (!String.IsNullOrEmpty(Error.Filename))
                        {
                            FilePath = Error.Filename;
                        }
                        else
                        {
                            System.Configuration.ConfigurationException InnerError = Error.InnerException as System.Configuration.ConfigurationException;
                            if (InnerError != null && !String.IsNullOrEmpty(InnerError.Filename))
                            {
                                FilePath = InnerError.Filename;
                            }
                        }
                        if (System.IO.File.Exists(FilePath))
                        {
                            System.IO.File.Delete(FilePath);
                        }
                        String Message = SkinManager.loadStringFromSkinResourceDictionary("PreferencesCorrupted", "Yahoo! Messenger has detected that your preferences file has been corrupted.  Yahoo! Messenger will attempt to recover your preferences now.  Please re-launch Yahoo! Messenger after clicking \"ok\".");
                        String Title = SkinManager.loadStringFromSkinResourceDictionary("YahooMessengerForVista", "Yahoo! Messenger for Vista");
                        // The dialog is modal, so the process is killed only after the user
                        // dismisses it.
                        System.Windows.MessageBox.Show(Message, Title, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                        System.Diagnostics.Process.GetCurrentProcess().Kill();
                    }
                    return null;
                }
            }
            set
            {
                base[propertyName] = value;
            }
        }

        public abstract bool ShowInPreferencesWindow
        {
            get;
        }

        public virtual bool IsDiabloUserScoped
        {
            get
            {
                return false;
            }
        }

        public event EventHandler SettingsReset;

        /// <summary>
        /// The base reset runs first, so SettingsReset handlers read the restored default values.
        /// </summary>
        public void Reset()
        {
            base.Reset();
            if ( SettingsReset != null )
            {
                SettingsReset( this, new EventArgs() );
            }
        }
    }
}

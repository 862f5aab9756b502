/*
 * Exposes application-scoped web addresses and updater options, each read through the preference
 * group's indexer and falling back to its DefaultSettingValue when the configuration supplies
 * none. Callers reach them through the shared Instance.
 */
using System.Configuration;

namespace Yahoo.Messenger.SelreVio.Preferences
{
    [SettingsGroupName("yurl")]
  public class YUrlConfig : PreferenceGroupBase
  {
    /// <summary>
    /// Shared instance; the protected constructor keeps other code from creating its own copies,
    /// apart from subclasses.
    /// </summary>
    public static YUrlConfig Instance = new YUrlConfig();
    protected YUrlConfig() { }

    /// <summary>
    /// Returning false keeps this group out of the preferences window; none of its properties has a
    /// setter.
    /// </summary>
    public override bool ShowInPreferencesWindow
    {
      get
      {
        return false;
      }
    }

    /// <summary>
    /// Callers must fill {0} with the contact id and {1} with the locale code before opening the
    /// address.
    /// </summary>
    [ApplicationScopedSetting]
    [DefaultSettingValue("http://addressbook.example/?1&VPC=edit_contact&id={0}&.src=msgr&.intl={1}")]
    public string EditContact
    {
      get
      {
        return this["EditContact"].ToString();
      }
    }
    [ApplicationScopedSetting]
    [DefaultSettingValue("https://register.example/config/eval_register?.intl={0}&amp;new=1&amp;.src=pg&amp;.v=0")]
    /// <summary>
    /// Used to Create a new Profile
    /// Replace {0} with Language Code
    /// </summary>
    public string NewID
    {
      get
      {
        return this["NewID"].ToString();
      }
    }
    [ApplicationScopedSetting]
    [DefaultSettingValue("http://help.example/l/us/messenger/vista/abuse.html")]
    public string ReportAbuse
    {
      get
      {
        return this["ReportAbuse"].ToString();
      }
    }
    [ApplicationScopedSetting]
    [DefaultSettingValue("http://update.example/msgrvista1.html")]
    public string AutoUpdate
    {
      get
      {
        return this["AutoUpdate"].ToString();
      }
    }
    /// <summary>
    /// The cast works because the settings layer converts the default text to the property's int
    /// type before it is stored.
    /// </summary>
    [ApplicationScopedSetting]
    [DefaultSettingValue("-1")] //Auto Updater is disabled by default
    public int UpdateInterval
    {
      get
      {
        return (int)this["UpdateInterval"];
      }
    }
    [ApplicationScopedSetting]
    [DefaultSettingValue("")] //Auto Updater is disabled by default
    public string UpdaterName
    {
      get
      {
        return this["UpdaterName"].ToString();
      }
    }


  }
}

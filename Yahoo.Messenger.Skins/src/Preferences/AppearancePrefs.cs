/*
 * The skin's appearance settings, kept per signed-in user: whether the buddy list shows offline
 * contacts, and each contact's chat-window background brush (saved as XAML by unique user id).
 */
using System.Configuration;
using System.Windows.Markup;
using System.Windows.Media;
using Yahoo.Messenger.SelreVio.Preferences;
using Yahoo.Shared;

namespace Yahoo.Messenger.Skins.Preferences
{
    [SettingsGroupName("Appearance")]
    public class AppearancePrefs : DiabloUserPreferenceGroupBase
    {
        public static AppearancePrefs Instance = new AppearancePrefs();

        protected AppearancePrefs()
        {
        }

        public override bool ShowInPreferencesWindow
        {
            get { return true; }
        }

        [UserScopedSetting, DefaultSettingValue("true")]
        public bool ShowOfflineContacts
        {
            get { return (bool)this["ShowOfflineContacts"]; }
            set { this["ShowOfflineContacts"] = value; }
        }

        /// <summary>Unique user id to the XAML of the brush chosen for that contact's window.</summary>
        [UserScopedSetting]
        public SerializableDictionary<string, string> ContactBrushes
        {
            get { return (SerializableDictionary<string, string>)this["ContactBrushes"]; }
            set { this["ContactBrushes"] = value; }
        }

        /// <summary>The brush saved for the contact, or null.</summary>
        public Brush GetBrushForContact(string uuid)
        {
            string xaml;
            if (uuid == null || ContactBrushes == null || !ContactBrushes.TryGetValue(uuid, out xaml))
                return null;
            return XamlReader.Parse(xaml) as Brush;
        }

        /// <summary>Saves the brush for the contact; null forgets it.</summary>
        public void SetBrushForContact(string uuid, Brush brush)
        {
            if (uuid == null)
                return;
            SerializableDictionary<string, string> brushes = ContactBrushes ?? new SerializableDictionary<string, string>();
            if (brush == null)
                brushes.Remove(uuid);
            else
                brushes[uuid] = XamlWriter.Save(brush);
            ContactBrushes = brushes;
        }
    }
}

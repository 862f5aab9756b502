/*
 * Keeps the registered preference groups in one static collection and switches them between users.
 * Setting CurrentUser first saves every group. It then points each user-scoped group's SettingsKey
 * at the new user and reloads it. For an empty user it instead clears the key and resets those
 * groups.
 */
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Yahoo.Messenger.SelreVio.Preferences
{
    public class PreferencesController
    {
        private static string _currentUUID = "";

        private static PreferenceGroupsCollection _groups = new PreferenceGroupsCollection();
        public static PreferenceGroupsCollection Groups
        {
            get
            {
                return _groups;
            }
        }

        static PreferencesController()
        {
        }

        /// <summary>
        /// The group gets the user current at registration, whether user-scoped or not. Later user
        /// changes re-key only user-scoped groups.
        /// </summary>
        public static void RegisterGroup(PreferenceGroupBase group)
        {
            group.SettingsKey = CurrentUser;
            Groups.Add(group);
        }

        #region Global Saving/Loading

        public static void SaveAllPreferences()
        {
            foreach (PreferenceGroupBase group in Groups)
            {
                group.Save();
            }
        }

        public static void ResetAllPreferences()
        {
            foreach (PreferenceGroupBase group in Groups)
            {
                group.Reset();
            }
        }

        #endregion

        #region User UUID Change Logic
        public static string CurrentUser
        {
            get
            {
                return _currentUUID;
            }
            set
            {
                // Setting the same value does nothing and saves nothing.
                if (_currentUUID == value)
                {
                    return;
                }

                // Saving before any key changes writes each group's values under the old user.
                SaveAllPreferences();

                // null is handled like an empty string: the current user becomes "" and
                // user-scoped groups are reset.
                if (value != null && value.Length > 0)
                {
                    _currentUUID = value;

                    foreach (PreferenceGroupBase group in Groups)
                    {
                        if (group.IsDiabloUserScoped)
                        {
                            group.SettingsKey = value;
                            group.Reload();
                        }
                    }
                }
                else
                {
                    _currentUUID = "";

                    foreach (PreferenceGroupBase group in Groups)
                    {
                        if (group.IsDiabloUserScoped)
                        {
                            group.SettingsKey = "";
                            group.Reset();
                        }
                    }
                }
            }
        }
        #endregion
    }
}

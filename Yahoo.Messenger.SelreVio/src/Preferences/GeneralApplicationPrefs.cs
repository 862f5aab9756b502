/*
 * Application-wide user settings for sign-in: the last user id, a list of last users, and the
 * password and automatic or invisible sign-in flags. It also holds a tick count,
 * RecentAutoUpdateTicks. The settings are stored under the GeneralApplication group and kept out
 * of the preferences window.
 */
using System.Configuration;
using System.Collections;

namespace Yahoo.Messenger.SelreVio.Preferences
{
    [System.Configuration.SettingsGroupName("GeneralApplication")]
    public class GeneralApplicationPrefs : PreferenceGroupBase
    {
        /// <summary>
        /// Shared instance; the constructor is protected.
        /// </summary>
        public static GeneralApplicationPrefs Instance = new GeneralApplicationPrefs();

        protected GeneralApplicationPrefs()
        {
        }

        public override bool ShowInPreferencesWindow
        {
            get
            {
                return false;
            }
        }
        
        #region User-scoped settings
        [UserScopedSetting, DefaultSettingValue("")]
        public string LastUserId
        {
            get
            {
                return ((string)(this["LastUserId"]));
            }
            set
            {
                this["LastUserId"] = value;
            }
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public System.Collections.ArrayList LastUsers
        {
            get
            {
                return ((System.Collections.ArrayList)(this["LastUsers"]));
            }
            set
            {
                this["LastUsers"] = value;
            }
        }

        /// <summary>
        /// Turning this off also turns off SigninAutomatically, so automatic sign-in is not left on
        /// without a remembered password. Turning it on leaves SigninAutomatically as it is.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("false")]
        public bool RememberMyPassword
        {
            get
            {
                return ((bool)(this["RememberMyPassword"]));
            }
            set
            {
                this["RememberMyPassword"] = value;
                if (!value)
                    SigninAutomatically = false;
            }
        }

        [UserScopedSetting, DefaultSettingValue("false")]
        public bool SigninAutomatically
        {
            get
            {
                return ((bool)(this["SigninAutomatically"]));
            }
            set
            {
                this["SigninAutomatically"] = value;
            }
        }

        [UserScopedSetting, DefaultSettingValue("false")]
        public bool SigninInvisibly
        {
            get
            {
                return ((bool)(this["SigninInvisibly"]));
            }
            set
            {
                this["SigninInvisibly"] = value;
            }
        }

        /// <summary>
        /// Stored as a long tick count, 0 until set.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("0")]
        public long RecentAutoUpdateTicks
        {
            get
            {
                return ((long)(this["RecentAutoUpdateTicks"]));
            }
            set
            {
                this["RecentAutoUpdateTicks"] = value;
            }
        }
        #endregion
    }
}

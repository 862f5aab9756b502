/*
 * Base for preference groups keyed per signed-in user, which PreferencesController.CurrentUser
 * re-keys and then reloads or resets.
 */
namespace Yahoo.Messenger.SelreVio.Preferences
{
    public abstract class DiabloUserPreferenceGroupBase : PreferenceGroupBase
    {
        protected DiabloUserPreferenceGroupBase()
        {
        }

        public override bool IsDiabloUserScoped
        {
            get
            {
                return true;
            }
        }
    }
}

/*
 * The program's start: the application class over YmAppBase, with Main. It sets the service manager,
 * then, when OnStartup calls InitializeUI, registers what the core reads at run time (the search
 * services, the sounds, the default skin, the smileys), starts the idle detector and the updater,
 * and shows the skin's UI. "/s" starts without showing it; "/noservice" starts no service host.
 */
using System;
using System.Configuration;
using System.IO;
using Yahoo.Messenger.SelreVio;
using Yahoo.Messenger.YmAppServices;
using Yahoo.SearchAPI;

namespace Yahoo.Messenger.YmApp
{
    public class App : YmAppBase
    {
        [STAThread]
        public static void Main()
        {
            new App().Run();
        }

        public App()
        {
            ServiceManager = new AppServiceManager();
        }

        protected override void InitializeUI(bool bVisible)
        {
            base.InitializeUI(bVisible);

            SearchManager searchManager = new SearchManager();
            searchManager.Services.Add(new AddressBookSearchService());
            searchManager.Services.Add(new DesktopSearchService());
            searchManager.Services.Add(new WebImageSearchService());
            searchManager.Services.Add(new FlickrPhotoSearchService());
            searchManager.Services.Add(new FlickrPhotosetSearchService());
            Properties[typeof(SearchManager).Name] = searchManager;

            foreach (string id in new string[] { "login", "logout", "contact_online", "contact_offline" })
                SoundManager.Add(new Sound(id, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sounds", id + ".wav")));

            // Voice is off unless the appSettings value "VoiceEnabled" says true.
            bool.TryParse(ConfigurationManager.AppSettings["VoiceEnabled"], out SessionManager.VoiceEnabled);

            // The skin comes before anything that reads StatusMessage: its static constructor reads the
            // skin's resources.
            SkinManager.Current.Add(new SkinDefinition("YmDefault", "Yahoo.Messenger.Skins.YmDefault", "Yahoo.Messenger.Skins.YmDefaultSkin"));
            SkinManager.Current.CurrentSkin = SkinManager.Current[0];
            SmileyManager.Load("Smileys/Smileys.xaml");
            YmAppService.CommandTarget = MainWindow;

            SessionManager.StartIdleDetector();
            Updater.Start();

            if (bVisible)
                ShowUI();
        }

        protected override void ShowUI()
        {
            SkinManager.ShowUI(true);
        }
    }
}

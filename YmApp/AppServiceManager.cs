/*
 * Opens the ServiceHost of YmAppService, through which other programs on this machine read the
 * signed-in user and buddies and run commands. Its contract is duplex, so the binding is a named pipe;
 * the address is the appSettings value "YmAppServiceAddress", by default net.pipe://localhost/YmAppService.
 */
using System.Configuration;
using System.ServiceModel;
using Yahoo.Messenger.SelreVio;
using Yahoo.Messenger.YmAppServices;

namespace Yahoo.Messenger.YmApp
{
    public class AppServiceManager : ServiceManagerBase
    {
        public override bool Start()
        {
            string address = ConfigurationManager.AppSettings["YmAppServiceAddress"] ?? "net.pipe://localhost/YmAppService";
            Host = new ServiceHost(typeof(YmAppService));
            Host.AddServiceEndpoint(typeof(IYmAppService), new NetNamedPipeBinding(), address);
            try
            {
                Host.Open();
            }
            catch (AddressAlreadyInUseException)
            {
                // Another copy of the program already serves this address; this one goes on without.
                Host.Abort();
                return false;
            }
            return true;
        }
    }
}

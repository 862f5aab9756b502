/*
 * Declares a duplex WCF contract. Clients connect, ping, fetch the current user or a buddy by
 * uuid, subscribe to or drop a buddy's events, and run named commands. The service pushes user,
 * buddy and property-change data back through the callback contract.
 */
using System.ServiceModel;
using Yahoo.Messenger.YmDataTransfer;

namespace Yahoo.Messenger.YmAppServices
{
    [ServiceContract(Namespace = "http://Yahoo.Messenger.YmAppServices", CallbackContract = typeof(IYmAppServiceCallback))]
    public partial interface IYmAppService
    {
        [OperationContract]
        void Connect();

        [OperationContract]
        void Disconnect();

        [OperationContract]
        void Ping();

        [OperationContract]
        BuddyDataObject GetCurrentUser();

        [OperationContract]
        BuddyDataObject GetBuddy(string uuid);

        [OperationContract]
        void RegisterForBuddyEvents(string uuid);

        [OperationContract]
        void UnregisterForBuddyEvents(string uuid);

        [OperationContract]
        void ExecuteCommand(string commandName, object commandParameter);

    }

    [ServiceContract(Namespace = "http://Yahoo.Messenger.YmAppServices")]
    public partial interface IYmAppServiceCallback
    {
        /// <summary>
        /// Callback operations are one-way, so the service sends each update without waiting for
        /// the client to process it.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void SetCurrentUser(BuddyDataObject info);

        [OperationContract(IsOneWay = true)]
        void SetBuddy(BuddyDataObject buddyInfo);

        [OperationContract(IsOneWay = true)]
        void BuddyPropertyChanged(BuddyPropertyChangedDataEventArgs args);
    }

}

/*
 * Checks that the WCF contract types of the app service keep their data after a
 * DataContractSerializer round trip. It also checks that the deserialized objects still work
 * together: a round-tripped BuddyPropertyChangedDataEventArgs is applied to a round-tripped
 * BuddyDataObject through HandlePropertyChange.
 */
using System.IO;
using System.Runtime.Serialization;
using Xunit;
using Yahoo.Messenger.YmAppServices;
using Yahoo.Messenger.YmDataTransfer;

namespace Yahoo.Messenger.Tests
{
    public class AppServiceTests
    {
        // What WCF does with a contract's data: DataContractSerializer, out and back.
        static object OverTheWire(object o, System.Type asType)
        {
            var dcs = new DataContractSerializer(asType);
            var stream = new MemoryStream();
            dcs.WriteObject(stream, o);
            // Rewinding is needed because ReadObject reads from the current position, which after
            // WriteObject is the end of the stream.
            stream.Position = 0;
            return dcs.ReadObject(stream);
        }

        /// <summary>
        /// Takes the type of the first parameter of the named callback operation, so each object is
        /// serialized as the contract declares it.
        /// </summary>
        static System.Type CallbackArg(string operation) =>
            typeof(IYmAppServiceCallback).GetMethod(operation).GetParameters()[0].ParameterType;

        [Fact]
        public void CallbackDataSurvivesTheWireAndUpdatesTheOtherSide()
        {
            var sent = new BuddyDataObject { UniqueUserId = "ann", DisplayText = "Ann", Status = "Busy", IsBusy = true,
                DisplayType = XferDisplayType.ShowAvatar, AvatarHash = "h1", UseLargeAvatar = false };
            var buddy = (BuddyDataObject)OverTheWire(sent, CallbackArg("SetBuddy"));
            Assert.Equal(("ann", "Ann", "Busy", true, false), (buddy.UniqueUserId, buddy.DisplayText, buddy.Status, buddy.IsBusy, buddy.UseLargeAvatar));
            // DisplayImageFile comes back built from AvatarHash, in its medium form because
            // UseLargeAvatar is false.
            Assert.Equal("http://img.avatars.example/users/h1.medium.png", buddy.DisplayImageFile);

            var change = (BuddyPropertyChangedDataEventArgs)OverTheWire(
                new BuddyPropertyChangedDataEventArgs("ann", "Status", "Away"), CallbackArg("BuddyPropertyChanged"));
            Assert.Equal("ann", change.UniqueUserId);
            buddy.HandlePropertyChange(change);
            Assert.Equal("Away", buddy.Status);
            // An enum-valued change travels as the transfer object holds it, a known type of the event args.
            buddy.HandlePropertyChange((BuddyPropertyChangedDataEventArgs)OverTheWire(
                new BuddyPropertyChangedDataEventArgs("ann", "DisplayType", XferDisplayType.NoImage), CallbackArg("BuddyPropertyChanged")));
            // Switching to NoImage also empties DisplayImageFile.
            Assert.Equal((XferDisplayType.NoImage, ""), (buddy.DisplayType, buddy.DisplayImageFile));

            var command = (ExecuteCommandDataEventArgs)OverTheWire(new ExecuteCommandDataEventArgs("OpenConversation", "ann"), typeof(ExecuteCommandDataEventArgs));
            // CommandParameter is typed object, hence the cast in the expected tuple.
            Assert.Equal(("OpenConversation", (object)"ann"), (command.CommandName, command.CommandParameter));
        }
    }
}

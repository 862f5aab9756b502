/*
 * Declares one method through which an implementer supplies the object to use for data transfer.
 */
namespace Yahoo.Messenger.YmDataTransfer
{
    public interface ISupportYmDataTransfer
    {
        object GetDataObjectForTransfer();
    }
}

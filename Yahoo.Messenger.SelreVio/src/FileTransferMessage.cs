/*
 * Wraps an underlying file-transfer message and lists the files in its transfer session.
 */
using System.Security.Permissions;
using YMAOManaged;

namespace Yahoo.Messenger.SelreVio
{
    public class FileTransferMessage : Message
    {
        /// <summary>
        /// A collection of all the files in this session. 
        /// </summary>
        public FileCollection FilesInSession
        {
            get 
            {
                // If the original message is not an IFileTransferMessage, or it has no session, a
                // new empty FileCollection is returned in place of null.
                if (OriginalYMAOFileTransferMessage != null &&
                    OriginalYMAOFileTransferMessage.fileTransferSession != null)
                {
                    return OriginalYMAOFileTransferMessage.fileTransferSession.getFiles();
                }
                else return new FileCollection();
            }     
        }
        public IFileTransferMessage OriginalYMAOFileTransferMessage { get { return OriginalYMAOMessage as IFileTransferMessage; } }
    } // end of class FileTransferMessage
}

// Stands in for the network library YMAOManaged: the event-argument classes its networks, channels and feeds raise.
using System;

namespace YMAOManaged
{
    public class LoggedInArgs : EventArgs { }
    public class LoggedOffArgs : EventArgs { }
    public class LoginFailedArgs : EventArgs { public LoginFailedArgs(string reason) { this.reason = reason; } public string reason { get; } }
    public class LogoffFailedArgs : EventArgs { public LogoffFailedArgs(string reason) { this.reason = reason; } public string reason { get; } }
    public class BuddyAddedArgs : EventArgs { public BuddyAddedArgs(IUser user) { this.user = user; } public IUser user { get; } }
    public class BuddyAddAcceptedArgs : EventArgs { public BuddyAddAcceptedArgs(YahooUser user) { this.user = user; } public YahooUser user { get; } }
    public class BuddyAddDeniedArgs : EventArgs { public BuddyAddDeniedArgs(YahooUser user) { this.user = user; } public YahooUser user { get; } }
    public class BuddyAddRequestedArgs : EventArgs { public BuddyAddRequestedArgs(YahooUser user, string message) { this.user = user; this.message = message; } public YahooUser user { get; } public string message { get; } }
    public class BuddyRemovedArgs : EventArgs { public BuddyRemovedArgs(IUser user) { this.user = user; } public IUser user { get; } }
    public class BuddyMovedArgs : EventArgs { public BuddyMovedArgs(YahooUser user, IBuddyGroup group) { this.user = user; this.group = group; } public YahooUser user { get; } public IBuddyGroup group { get; } }
    public class AddedToIgnoreListArgs : EventArgs { public AddedToIgnoreListArgs(IUser user) { this.user = user; } public IUser user { get; } }
    public class UserPropertyChangedArgs : EventArgs
    {
        public UserPropertyChangedArgs(IUser user, string propName) { this.user = user; this.propName = propName; }
        public IUser user { get; }
        public string propName { get; }
    }
    public class AddressBookChangedArgs : EventArgs
    {
        public AddressBookChangedArgs(YahooUser user, string data) { this.user = user; this.data = data; }
        public YahooUser user { get; }
        public string data { get; }
    }
    public class BuddyAddErrorArgs : EventArgs
    {
        public BuddyAddErrorArgs(IUser user, IBuddyGroup group, YCPErrorCode errorCode) { this.user = user; this.group = group; this.errorCode = errorCode; }
        public IUser user { get; }
        public IBuddyGroup group { get; }
        public YCPErrorCode errorCode { get; }
    }
    public class BuddyRemoveErrorArgs : EventArgs
    {
        public BuddyRemoveErrorArgs(IUser user, IBuddyGroup group, YCPErrorCode errorCode) { this.user = user; this.group = group; this.errorCode = errorCode; }
        public IUser user { get; }
        public IBuddyGroup group { get; }
        public YCPErrorCode errorCode { get; }
    }
    public class NewChannelArgs : EventArgs
    {
        public NewChannelArgs(IChannel channel, bool isIncoming) { this.channel = channel; this.isIncoming = isIncoming; }
        public IChannel channel { get; }
        public bool isIncoming { get; }
    }
    public class NewChannelErrorArgs : EventArgs { public NewChannelErrorArgs(YCPErrorCode errorCode) { this.errorCode = errorCode; } public YCPErrorCode errorCode { get; } }
    /// <summary>Carries a message on a channel; used for both MessageReceived and MessageSent.</summary>
    public class MessageReceivedArgs : EventArgs
    {
        public MessageReceivedArgs(IChannel channel, IMessage message) { this.channel = channel; this.message = message; }
        public IChannel channel { get; }
        public IMessage message { get; }
    }
    public class GotContentEventArgs : EventArgs { public GotContentEventArgs(string data) { this.data = data; } public string data { get; } }
    public class ErrorEventArgs : EventArgs { }
}

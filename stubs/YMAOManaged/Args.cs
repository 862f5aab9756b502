// Stands in for the network library YMAOManaged: the event-argument classes its networks, channels and feeds raise.
using System;

namespace YMAOManaged;

public class LoggedInArgs : EventArgs { }
public class LoggedOffArgs : EventArgs { }
public class LoginFailedArgs(string reason) : EventArgs { public string reason { get; } = reason; }
public class LogoffFailedArgs(string reason) : EventArgs { public string reason { get; } = reason; }
public class BuddyAddedArgs(IUser user) : EventArgs { public IUser user { get; } = user; }
public class BuddyAddAcceptedArgs(YahooUser user) : EventArgs { public YahooUser user { get; } = user; }
public class BuddyAddDeniedArgs(YahooUser user) : EventArgs { public YahooUser user { get; } = user; }
public class BuddyAddRequestedArgs(YahooUser user, string message) : EventArgs { public YahooUser user { get; } = user; public string message { get; } = message; }
public class BuddyRemovedArgs(IUser user) : EventArgs { public IUser user { get; } = user; }
public class BuddyMovedArgs(YahooUser user, IBuddyGroup group) : EventArgs { public YahooUser user { get; } = user; public IBuddyGroup group { get; } = group; }
public class AddedToIgnoreListArgs(IUser user) : EventArgs { public IUser user { get; } = user; }
public class UserPropertyChangedArgs(IUser user, string propName) : EventArgs { public IUser user { get; } = user; public string propName { get; } = propName; }
public class AddressBookChangedArgs(YahooUser user, string data) : EventArgs { public YahooUser user { get; } = user; public string data { get; } = data; }
public class BuddyAddErrorArgs(IUser user, IBuddyGroup group, YCPErrorCode errorCode) : EventArgs
{
	public IUser user { get; } = user;
	public IBuddyGroup group { get; } = group;
	public YCPErrorCode errorCode { get; } = errorCode;
}
public class BuddyRemoveErrorArgs(IUser user, IBuddyGroup group, YCPErrorCode errorCode) : EventArgs
{
	public IUser user { get; } = user;
	public IBuddyGroup group { get; } = group;
	public YCPErrorCode errorCode { get; } = errorCode;
}
public class NewChannelArgs(IChannel channel, bool isIncoming) : EventArgs { public IChannel channel { get; } = channel; public bool isIncoming { get; } = isIncoming; }
public class NewChannelErrorArgs(YCPErrorCode errorCode) : EventArgs { public YCPErrorCode errorCode { get; } = errorCode; }
// Carries a message on a channel; used for both MessageReceived and MessageSent.
public class MessageReceivedArgs(IChannel channel, IMessage message) : EventArgs { public IChannel channel { get; } = channel; public IMessage message { get; } = message; }
public class GotContentEventArgs(string data) : EventArgs { public string data { get; } = data; }
public class ErrorEventArgs : EventArgs { }

// Stands in for the network library YMAOManaged: messages, invite sessions (voice and file transfer), channels and
// channel providers. Everything travels through the recipient's mailbox in the server folder (see Server.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace YMAOManaged;

public interface IMessage { DateTime timestamp { get; } }
public interface IIMMessage : IMessage { string message { get; } }
public interface IInviteSession { IInviteChannel channel { get; } InviteSessionState inviteSessionState { get; } }
public interface IInviteMessage : IMessage
{
	IInviteSession session { get; }
	InviteMessageType inviteMessageType { get; }
	IUser sender { get; }
}
public interface IMediaMessage : IInviteMessage { }
public interface IFileTransferSession : IInviteSession { FileCollection getFiles(); }
public interface IFileTransferMessage : IInviteMessage { IFileTransferSession fileTransferSession { get; } }

// The files of a transfer: the sender's files, and after acceptance the receiver's copies.
public class FileCollection : IEnumerable
{
	internal readonly List<FileInfo> Files = new();
	public FileCollection() { }
	public IEnumerator GetEnumerator() => Files.GetEnumerator();
}

// An instant message; a buzz is the text "<ding>".
public class YahooIMMessage : IIMMessage
{
	internal YahooIMMessage(string text, DateTime time) { message = text; timestamp = time; }
	public DateTime timestamp { get; }
	public string message { get; }
}
// A message that waited in the mailbox while its recipient was signed out; timestamp is when it was sent.
public class YahooIMOfflineMessage : YahooIMMessage { internal YahooIMOfflineMessage(string text, DateTime time) : base(text, time) { } }
public class YahooIMSystemMessage : YahooIMMessage { internal YahooIMSystemMessage(string text, DateTime time) : base(text, time) { } }

// One per IM channel: delivered once, later notices only flip isTyping.
public class YahooTypingMessage : IMessage, INotifyPropertyChanged
{
	bool _on;
	internal YahooTypingMessage(bool on) { _on = on; timestamp = DateTime.Now; }
	public event PropertyChangedEventHandler PropertyChanged;
	public DateTime timestamp { get; private set; }
	public bool isTyping => _on;
	internal void Set(bool on) { _on = on; timestamp = DateTime.Now; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("isTyping")); }
}

internal class YahooInviteMessage : IInviteMessage
{
	internal YahooInviteMessage(YahooInviteSession s, IUser from) { session = s; sender = from; timestamp = DateTime.Now; }
	public DateTime timestamp { get; }
	public IInviteSession session { get; }
	public InviteMessageType inviteMessageType => InviteMessageType.Invite;
	public IUser sender { get; }
}
internal class YahooMediaMessage : YahooInviteMessage, IMediaMessage { internal YahooMediaMessage(YahooInviteSession s, IUser from) : base(s, from) { } }
internal class YahooFileTransferMessage : YahooInviteMessage, IFileTransferMessage
{
	internal YahooFileTransferMessage(YahooInviteSession s, IUser from) : base(s, from) { }
	public IFileTransferSession fileTransferSession => (IFileTransferSession)session;
}

// An invite between two accounts. States: TRYING, RINGING (invite delivered), CONNECTED (accepted), then at the end
// COMPLETED (cancelled, ended or transfer done) or FAILED (declined, peer offline); voice sessions then go Aborted.
// Each step is told to the peer's session through its mailbox (acc, dec, can, hold).
public abstract class YahooInviteSession : IInviteSession, INotifyPropertyChanged
{
	internal readonly YahooInviteChannel Ch;
	internal readonly string Sid;
	internal readonly bool In;
	InviteSessionState _st;

	internal YahooInviteSession(YahooInviteChannel ch, string sid, bool incoming)
	{
		Ch = ch; Sid = sid; In = incoming;
		lock (ch.Net.Gate) ch.Net.Sessions[sid] = this;
	}

	public event PropertyChangedEventHandler PropertyChanged;
	public IInviteChannel channel => Ch;
	public InviteSessionState inviteSessionState => _st;
	protected void Raise(string prop) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
	internal bool Live => _st < InviteSessionState.AGENT_STATE_COMPLETED;

	internal void State(InviteSessionState s)
	{
		if (_st == s) return;
		_st = s;
		Raise("inviteSessionState");
	}

	internal void Tell(string kind, params object[] content) => Server.Send(Ch.Peer.Key, kind, Ch.Net.MyKey, new XAttribute("s", Sid), content);

	internal void End(InviteSessionState s)
	{
		lock (Ch.Net.Gate) Ch.Net.Sessions.Remove(Sid);
		State(s);
		if (this is YahooMediaSession) State(InviteSessionState.Aborted);
	}

	internal virtual void Accept()
	{
		if (!In || _st != InviteSessionState.AGENT_STATE_RINGING) return;
		Tell("acc");
		State(InviteSessionState.AGENT_STATE_CONNECTED);
	}

	internal void Decline() { if (Live) { Tell("dec"); End(InviteSessionState.AGENT_STATE_FAILED); } }
	internal void Cancel() { if (Live) { Tell("can"); End(InviteSessionState.AGENT_STATE_COMPLETED); } }

	// A step told by the peer.
	internal virtual void Remote(string kind, XElement m)
	{
		if (kind == "acc") State(InviteSessionState.AGENT_STATE_CONNECTED);
		else if (kind == "dec") End(InviteSessionState.AGENT_STATE_FAILED);
		else if (kind == "can") End(InviteSessionState.AGENT_STATE_COMPLETED);
	}

	// Sends the invite (after the caller got the session back) and echoes it through MessageSent.
	internal void Invite(IMessage echo, params object[] content)
	{
		State(InviteSessionState.AGENT_STATE_TRYING);
		Ch.Net.Raise(() =>
		{
			Ch.Sent(echo);
			if (Server.Send(Ch.Peer.Key, "inv", Ch.Net.MyKey, new XAttribute("s", Sid), content)) State(InviteSessionState.AGENT_STATE_RINGING);
			else End(InviteSessionState.AGENT_STATE_FAILED);
		});
	}
}

// A voice session; a stand-in for the device, so there is no sound and the meters stay at 0.
public class YahooMediaSession : YahooInviteSession
{
	uint _volume = 50;
	bool _hold;

	internal YahooMediaSession(YahooInviteChannel ch, string sid, bool incoming) : base(ch, sid, incoming) { }

	public uint currentSpeakerVolume => 0;
	public uint currentMicrophoneVolume => 0;
	public uint speakerVolume
	{
		get { return _volume; }
		set { if (_volume != value) { _volume = value; Raise("speakerVolume"); } }
	}
	public bool isOnHold => _hold;

	public void setOnHoldAsync(bool hold)
	{
		Ch.Net.Raise(() =>
		{
			if (inviteSessionState != InviteSessionState.AGENT_STATE_CONNECTED || _hold == hold) return;
			Tell("hold", new XAttribute("o", hold ? 1 : 0));
			Hold(hold);
		});
	}

	void Hold(bool hold) { _hold = hold; Raise("isOnHold"); }

	internal override void Remote(string kind, XElement m)
	{
		if (kind == "hold") Hold((int)m.Attribute("o") == 1);
		else base.Remote(kind, m);
	}
}

// A file transfer; accepting copies the files into the receiver's files/ folder.
public class YahooFileTransferSession : YahooInviteSession, IFileTransferSession
{
	FileCollection _files = new();

	internal YahooFileTransferSession(YahooInviteChannel ch, string sid, bool incoming, IEnumerable<string> files) : base(ch, sid, incoming)
	{
		_files.Files.AddRange(files.Select(f => new FileInfo(f)));
	}

	public FileCollection getFiles() => _files;

	internal override void Accept()
	{
		if (!In || inviteSessionState != InviteSessionState.AGENT_STATE_RINGING) return;
		State(InviteSessionState.AGENT_STATE_CONNECTED);
		var copies = new FileCollection();
		try
		{
			string dir = Path.Combine(Server.Dir(Ch.Net.MyKey), "files");
			Directory.CreateDirectory(dir);
			foreach (FileInfo f in _files.Files)
			{
				string dest = Path.Combine(dir, f.Name);
				File.Copy(f.FullName, dest, true);
				copies.Files.Add(new FileInfo(dest));
			}
		}
		catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
		{
			Decline();
			return;
		}
		_files = copies;
		Raise("files");
		Tell("acc");
		End(InviteSessionState.AGENT_STATE_COMPLETED);
	}

	internal override void Remote(string kind, XElement m)
	{
		if (kind == "acc") End(InviteSessionState.AGENT_STATE_COMPLETED);
		else base.Remote(kind, m);
	}
}

public interface IChannel
{
	event EventHandler<MessageReceivedArgs> MessageReceived;
	event EventHandler<MessageReceivedArgs> MessageSent;
	ChannelState state { get; }
	UserCollection getParticipants();
	void close();
}

public interface IInviteChannel : IChannel
{
	void acceptSession(IInviteSession session, ref YCPError error);
	void declineSession(IInviteSession session, ref YCPError error);
	void cancelSession(IInviteSession session, ref YCPError error);
}

// A channel to one contact. Closing it ends its sessions and drops it from its provider.
public abstract class YahooChannelBase : IChannel
{
	internal readonly YahooChannelProvider Prov;
	internal readonly YahooUser Peer;
	ChannelState _st = ChannelState.Connected;

	internal YahooChannelBase(YahooChannelProvider prov, YahooUser peer) { Prov = prov; Peer = peer; }
	internal YahooBuddyNetwork Net => Prov.Net;

	public event EventHandler<MessageReceivedArgs> MessageReceived;
	public event EventHandler<MessageReceivedArgs> MessageSent;
	public ChannelState state => _st;
	public UserCollection getParticipants() { return new UserCollection(Peer == null ? new IUser[0] : new IUser[] { Peer }); }

	public void close()
	{
		if (_st == ChannelState.Closed) return;
		_st = ChannelState.Closed;
		Prov.Drop(this);
		List<YahooInviteSession> mine;
		lock (Net.Gate) mine = Net.Sessions.Values.Where(s => s.Ch == this).ToList();
		mine.ForEach(s => s.Cancel());
	}

	internal void Received(IMessage m) => MessageReceived?.Invoke(this, new MessageReceivedArgs(this, m));
	internal void Sent(IMessage m) => MessageSent?.Invoke(this, new MessageReceivedArgs(this, m));

	// The error for a send: not signed in, or nobody on the other end.
	internal bool CantSend(ref YCPError error)
	{
		if (!Net.SignedIn) error = YCPError.NotIn;
		else if (Peer == null || !Server.Exists(Peer.Key)) error = YCPError.Fail(YCPErrorCode.YCPERROR_USER_IS_NULL, "YMAO.NoSuchUser");
		else return false;
		return true;
	}
}

public class YahooIMChannel : YahooChannelBase
{
	YahooTypingMessage _typing;

	internal YahooIMChannel(YahooChannelProvider prov, YahooUser peer) : base(prov, peer) { }

	public IUser user => Peer;

	// Puts the text in the contact's mailbox (it waits there while the contact is signed out) and echoes it.
	public void sendIM(string text, ref YCPError error)
	{
		if (CantSend(ref error)) return;
		var m = new YahooIMMessage(text, DateTime.Now);
		Server.Send(Peer.Key, "im", Net.MyKey, new XAttribute("x", text ?? ""));
		Net.Raise(() => Sent(m));
	}

	public void sendTypingNotification(bool isTyping, ref YCPError error)
	{
		if (!CantSend(ref error)) Server.Send(Peer.Key, "typ", Net.MyKey, new XAttribute("o", isTyping ? 1 : 0));
	}

	// Files the report in the server folder (spim.log in the reporter's folder).
	public void reportSpim(ArrayList messages, ref YCPError error)
	{
		if (CantSend(ref error)) return;
		var lines = messages.OfType<IIMMessage>().Select(m => m.timestamp.ToString("o") + "\t" + Peer.Key + "\t" + m.message);
		File.AppendAllLines(Path.Combine(Server.Dir(Net.MyKey), "spim.log"), lines);
	}

	internal void Typing(bool on)
	{
		if (_typing == null) Received(_typing = new YahooTypingMessage(on));
		else _typing.Set(on);
	}
}

// A channel whose traffic is invite sessions; accept, decline and cancel act on the session given.
public abstract class YahooInviteChannel : YahooChannelBase, IInviteChannel
{
	internal YahooInviteChannel(YahooChannelProvider prov, YahooUser peer) : base(prov, peer) { }
	public void acceptSession(IInviteSession session, ref YCPError error) => Act(session, ref error, s => s.Accept());
	public void declineSession(IInviteSession session, ref YCPError error) => Act(session, ref error, s => s.Decline());
	public void cancelSession(IInviteSession session, ref YCPError error) => Act(session, ref error, s => s.Cancel());

	void Act(IInviteSession session, ref YCPError error, Action<YahooInviteSession> a)
	{
		var s = session as YahooInviteSession;
		if (s == null) { error = YCPError.Fail(YCPErrorCode.YCPERROR_FAILED, "YMAO.NoSession"); return; }
		Net.Raise(() => a(s));
	}
}

public class YahooFileTransferChannel : YahooInviteChannel
{
	internal YahooFileTransferChannel(YahooChannelProvider prov, YahooUser peer) : base(prov, peer) { }

	// Invites the contact to take the files (paths on this machine); the invite comes back through MessageSent.
	public IFileTransferSession sendFiles(IEnumerable<string> files, ref YCPError error)
	{
		if (CantSend(ref error)) return null;
		var list = files.Select(Path.GetFullPath).ToList();
		var s = new YahooFileTransferSession(this, Guid.NewGuid().ToString("N"), false, list);
		s.Invite(new YahooFileTransferMessage(s, Net.getYahooMyself()), new XAttribute("y", "f"), list.Select(f => new XElement("file", new XAttribute("p", f))));
		return s;
	}
}

public class YahooMediaChannel : YahooInviteChannel
{
	internal YahooMediaChannel(YahooChannelProvider prov, YahooUser peer) : base(prov, peer) { }

	// Calls the channel's contact (the user argument is not needed); a contact not signed in fails the call.
	public IInviteSession beginVoiceSession(IUser user, ref YCPError error)
	{
		if (CantSend(ref error)) return null;
		var s = new YahooMediaSession(this, Guid.NewGuid().ToString("N"), false);
		if (!Peer.isOnline) { Net.Raise(() => s.End(InviteSessionState.AGENT_STATE_FAILED)); return s; }
		s.Invite(new YahooMediaMessage(s, Net.getYahooMyself()), new XAttribute("y", "v"));
		return s;
	}
}

public interface IChannelProvider
{
	event EventHandler<NewChannelArgs> NewChannel;
	event EventHandler<NewChannelErrorArgs> NewChannelError;
	IChannel findChannel(IMyself myself, IUser user);
	IChannel createChannel(IMyself myself, IUser user, ref YCPError error);
}

// Keeps one open channel per contact. NewChannel is raised only for channels the other side opened.
public abstract class YahooChannelProvider : IChannelProvider
{
	internal readonly YahooBuddyNetwork Net;
	readonly Dictionary<string, YahooChannelBase> _open = new();

	internal YahooChannelProvider(YahooBuddyNetwork net) => Net = net;
	internal abstract YahooChannelBase Make(YahooUser peer);

	public event EventHandler<NewChannelArgs> NewChannel;
	public event EventHandler<NewChannelErrorArgs> NewChannelError;

	public IChannel findChannel(IMyself myself, IUser user)
	{
		YahooChannelBase c = null;
		if (user != null) lock (Net.Gate) _open.TryGetValue(user.uniqueUserId, out c);
		return c;
	}

	// A channel to the user; a media channel may be made with no user (it then can't call anybody).
	public IChannel createChannel(IMyself myself, IUser user, ref YCPError error)
	{
		YCPError e = !Net.SignedIn ? YCPError.NotIn
			: user != null && !(user is YahooUser) ? YCPError.Fail(YCPErrorCode.NO_ERROR_PROVIDER_OR_CAPABILITY, "YMAO.NoProvider")
			: user == null && !(this is YahooMediaChannelProvider) ? YCPError.Fail(YCPErrorCode.YCPERROR_USER_IS_NULL, "YMAO.NoSuchUser")
			: YCPError.Ok;
		if (!e.Succeeded())
		{
			error = e;
			Net.Raise(() => NewChannelError?.Invoke(this, new NewChannelErrorArgs(e.errorCode)));
			return null;
		}
		YahooChannelBase c = Make(user == null ? null : Net.GetUser(user.uniqueUserId));
		if (c.Peer != null) lock (Net.Gate) _open[c.Peer.Key] = c;
		return c;
	}

	// The open channel to the contact, or a new one registered and announced with NewChannel.
	internal YahooChannelBase Incoming(YahooUser peer)
	{
		var c = (YahooChannelBase)findChannel(null, peer);
		if (c != null) return c;
		c = Make(peer);
		lock (Net.Gate) _open[peer.Key] = c;
		NewChannel?.Invoke(this, new NewChannelArgs(c, true));
		return c;
	}

	internal void Drop(YahooChannelBase c)
	{
		YahooChannelBase x;
		lock (Net.Gate) if (c.Peer != null && _open.TryGetValue(c.Peer.Key, out x) && x == c) _open.Remove(c.Peer.Key);
	}

	internal void CloseAll()
	{
		List<YahooChannelBase> all;
		lock (Net.Gate) all = _open.Values.ToList();
		all.ForEach(c => c.close());
	}
}

public class YahooIMChannelProvider : YahooChannelProvider
{
	internal YahooIMChannelProvider(YahooBuddyNetwork net) : base(net) { }
	internal override YahooChannelBase Make(YahooUser peer) => new YahooIMChannel(this, peer);
}

public class YahooFileTransferChannelProvider : YahooChannelProvider
{
	internal YahooFileTransferChannelProvider(YahooBuddyNetwork net) : base(net) { }
	internal override YahooChannelBase Make(YahooUser peer) => new YahooFileTransferChannel(this, peer);
}

public class YahooMediaChannelProvider : YahooChannelProvider
{
	internal YahooMediaChannelProvider(YahooBuddyNetwork net) : base(net) { }
	internal override YahooChannelBase Make(YahooUser peer) => new YahooMediaChannel(this, peer);
}

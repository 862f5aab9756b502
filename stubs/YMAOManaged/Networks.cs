// Stands in for the network library YMAOManaged: the buddy network (sign-in, presence, buddy and ignore lists,
// mailbox), the media (voice) network, configuration, content feeds and the library's application object.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace YMAOManaged;

// The buddy network. Requests change the signed-in account's record in the server folder at once; the answers
// come through the protected virtual OnX methods (whose base raises event X), on the SynchronizationContext that
// was current at beginLogin (directly when there was none). A timer (every 0.5 s) completes sign-in and sign-out,
// takes messages out of the mailbox and rereads the records of known contacts for presence changes.
public class YahooBuddyNetwork
{
	class Login { internal string Id, Secret; internal bool Token, Visible, Store; }

	internal readonly object Gate = new();
	internal Account Acc = new();
	internal Dictionary<string, YahooInviteSession> Sessions = new();
	internal YahooMediaNetwork Media;
	readonly YahooIMChannelProvider _im;
	readonly YahooFileTransferChannelProvider _ft;
	Dictionary<string, YahooUser> _users = new();
	Dictionary<string, YahooBuddyGroup> _groups = new();
	YahooMyself _me;
	SynchronizationContext _ctx;
	Timer _timer;
	int _queued;
	bool _busy, _logoff;
	Login _login;
	YahooConfig _config = new();
	ulong _caps = ~(ulong)Capabilities.CAPABILITY_MOBILE;
	string _filters, _cookieY, _cookieT;

	public YahooBuddyNetwork()
	{
		_im = new YahooIMChannelProvider(this);
		_ft = new YahooFileTransferChannelProvider(this);
		// A real server notices the dropped connection: a process that ends signed in leaves the account offline.
		AppDomain.CurrentDomain.ProcessExit += delegate { lock (Gate) if (SignedIn) { Acc.Online = false; Acc.Save(); } };
	}

	public event EventHandler<LoggedInArgs> LoggedIn;
	public event EventHandler<LoggedOffArgs> LoggedOff;
	public event EventHandler<LoginFailedArgs> LoginFailed;
	public event EventHandler<LogoffFailedArgs> LogoffFailed;
	public event EventHandler<BuddyAddedArgs> BuddyAdded;
	public event EventHandler<BuddyAddAcceptedArgs> BuddyAddAccepted;
	public event EventHandler<BuddyAddDeniedArgs> BuddyAddDenied;
	public event EventHandler<BuddyAddRequestedArgs> BuddyAddRequested;
	public event EventHandler<BuddyAddErrorArgs> BuddyAddError;
	public event EventHandler<BuddyRemovedArgs> BuddyRemoved;
	public event EventHandler<BuddyRemoveErrorArgs> BuddyRemoveError;
	public event EventHandler<BuddyMovedArgs> BuddyMoved;
	public event EventHandler<UserPropertyChangedArgs> UserPropertyChanged;
	public event EventHandler<AddressBookChangedArgs> AddressBookChanged;
	public event EventHandler<AddedToIgnoreListArgs> AddedToIgnoreList;

	protected virtual void OnLoggedIn(LoggedInArgs e) => LoggedIn?.Invoke(this, e);
	protected virtual void OnLoggedOff(LoggedOffArgs e) => LoggedOff?.Invoke(this, e);
	protected virtual void OnLoginFailed(LoginFailedArgs e) => LoginFailed?.Invoke(this, e);
	protected virtual void OnLogoffFailed(LogoffFailedArgs e) => LogoffFailed?.Invoke(this, e);
	protected virtual void OnBuddyAdded(BuddyAddedArgs e) => BuddyAdded?.Invoke(this, e);
	protected virtual void OnBuddyAddAccepted(BuddyAddAcceptedArgs e) => BuddyAddAccepted?.Invoke(this, e);
	protected virtual void OnBuddyAddDenied(BuddyAddDeniedArgs e) => BuddyAddDenied?.Invoke(this, e);
	protected virtual void OnBuddyAddRequested(BuddyAddRequestedArgs e) => BuddyAddRequested?.Invoke(this, e);
	protected virtual void OnBuddyAddError(BuddyAddErrorArgs e) => BuddyAddError?.Invoke(this, e);
	protected virtual void OnBuddyRemoved(BuddyRemovedArgs e) => BuddyRemoved?.Invoke(this, e);
	protected virtual void OnBuddyRemoveError(BuddyRemoveErrorArgs e) => BuddyRemoveError?.Invoke(this, e);
	protected virtual void OnBuddyMoved(BuddyMovedArgs e) => BuddyMoved?.Invoke(this, e);
	protected virtual void OnUserPropertyChanged(UserPropertyChangedArgs e) => UserPropertyChanged?.Invoke(this, e);
	protected virtual void OnAddressBookChanged(AddressBookChangedArgs e) => AddressBookChanged?.Invoke(this, e);
	protected virtual void OnAddedToIgnoreList(AddedToIgnoreListArgs e) => AddedToIgnoreList?.Invoke(this, e);

	internal bool SignedIn => _me != null && _me.Online;
	internal string MyKey => Acc.Id == null ? "" : Acc.Id.ToLowerInvariant();

	// Runs the action on the signed-in thread's context, or directly when there is none.
	internal void Raise(Action a)
	{
		SynchronizationContext c = _ctx;
		if (c != null) c.Post(_ => a(), null);
		else a();
	}

	internal void UserChanged(IUser u, string prop) => OnUserPropertyChanged(new UserPropertyChangedArgs(u, prop));

	// "p\nid\npassword"; a stored token is given as "t\nid\ntoken" by getTokenCredentials.
	public static string GenerateCredentialsString(string user, string password) => "p\n" + user + "\n" + password;

	public string getTokenCredentials(string user)
	{
		Account a = Account.Load(YahooUser.GenerateUUID(user, null));
		return a == null || a.Token == null ? null : "t\n" + user + "\n" + a.Token;
	}

	// The answer (OnLoggedIn or OnLoginFailed) comes on the next tick.
	public YCPError beginLogin(string credentials, bool visible, bool storeCredentials)
	{
		string[] p = (credentials ?? "").Split(new[] { '\n' }, 3);
		_login = p.Length < 3 ? new Login() : new Login { Id = p[1], Secret = p[2], Token = p[0] == "t", Visible = visible, Store = storeCredentials };
		_ctx = SynchronizationContext.Current;
		_logoff = false;
		if (_timer == null) _timer = new Timer(OnTimer, null, 50, 500);
		return YCPError.Ok;
	}

	public void cancelLogin()
	{
		if (_login == null) return;
		_login = null;
		StopTimer();
		Raise(() => OnLoggedOff(new LoggedOffArgs()));
	}

	public YCPError logoff()
	{
		if (_login != null) { cancelLogin(); return YCPError.Ok; }
		if (!SignedIn) return YCPError.NotIn;
		_logoff = true;
		return YCPError.Ok;
	}

	void StopTimer()
	{
		if (_timer != null) _timer.Dispose();
		_timer = null;
	}

	void OnTimer(object state)
	{
		if (Interlocked.Exchange(ref _queued, 1) == 1) return;
		Raise(() => { Interlocked.Exchange(ref _queued, 0); Step(); });
	}

	void Step()
	{
		lock (Gate)
		{
			if (_busy) return;
			_busy = true;
			try
			{
				if (_login != null) FinishLogin();
				else if (_logoff) FinishLogoff(null);
				else if (SignedIn)
				{
					if (!Directory.Exists(Server.Root)) { FinishLogoff("YMSG.NetworkFailure"); return; }
					Account mine = Account.Load(MyKey);
					if (mine != null && mine.Session != null && mine.Session != Acc.Session) { FinishLogoff("YMSG.ServerClosedConnection"); return; }
					Deliver(Server.Receive(MyKey, m => true), false);
					foreach (YahooUser u in _users.Values.ToList()) u.Refresh(true);
				}
			}
			finally { _busy = false; }
		}
	}

	void FinishLogin()
	{
		Login l = _login;
		_login = null;
		Account a = Server.ValidId(l.Id) && !string.IsNullOrEmpty(l.Secret) ? Account.Load(l.Id) : null;
		if (a == null || (l.Token && a.Token != l.Secret))
		{
			StopTimer();
			OnLoginFailed(new LoginFailedArgs("YMAO.LoginFailed"));
			return;
		}
		a.Id = l.Id;
		a.Online = true;
		a.Visible = l.Visible;
		if (!l.Visible) a.Away = UserAwayStatus.INVISIBLE;
		else if (a.Away == UserAwayStatus.INVISIBLE) a.Away = UserAwayStatus.AVAILABLE;
		a.Token = l.Store ? a.Token ?? Guid.NewGuid().ToString("N") : null;
		a.Key = a.Key ?? Guid.NewGuid().ToString("N");
		a.Session = Guid.NewGuid().ToString("N");
		a.Caps = _caps;
		a.Save();
		Acc = a;
		_users = new();
		_groups = new();
		Sessions = new();
		_cookieY = "v=1&n=" + a.Session.Substring(0, 12) + "&l=" + a.Id;
		_cookieT = "z=" + a.Session;
		_me = new YahooMyself(this, a);
		// Messages that waited while signed out arrive before OnLoggedIn; invites and notices follow on the next tick.
		Deliver(Server.Receive(MyKey, m => (string)m.Attribute("k") == "im"), true);
		OnLoggedIn(new LoggedInArgs());
	}

	// Ends the session: sign-out (reason null), or dropped because the account signed in elsewhere or the server
	// folder can't be reached.
	void FinishLogoff(string reason)
	{
		_logoff = false;
		StopTimer();
		List<YahooInviteSession> live = Sessions.Values.ToList();
		live.ForEach(s => s.Cancel());
		_im.CloseAll();
		_ft.CloseAll();
		if (Media != null) Media.Provider.CloseAll();
		if (reason == null) { Acc.Online = false; Acc.Save(); }
		_me.Online = false;
		Acc = new Account();
		if (reason == null) OnLoggedOff(new LoggedOffArgs());
		else OnLogoffFailed(new LogoffFailedArgs(reason));
	}

	void Deliver(List<XElement> mail, bool offline)
	{
		foreach (XElement m in mail)
		{
			string kind = (string)m.Attribute("k"), sid = (string)m.Attribute("s");
			YahooUser u = GetUser((string)m.Attribute("f"));
			if (u.isIgnored || (Acc.Block && !u.isBuddy))
			{
				if (kind == "inv") Server.Send(u.Key, "dec", MyKey, new XAttribute("s", sid));
				continue;
			}
			YahooInviteSession s;
			if (kind == "im")
			{
				string text = (string)m.Attribute("x");
				DateTime time = new DateTime((long)m.Attribute("t"), DateTimeKind.Utc).ToLocalTime();
				_im.Incoming(u).Received(offline ? new YahooIMOfflineMessage(text, time) : new YahooIMMessage(text, time));
			}
			else if (kind == "typ") (_im.findChannel(null, u) as YahooIMChannel)?.Typing((int)m.Attribute("o") == 1);
			else if (kind == "add") OnBuddyAddRequested(new BuddyAddRequestedArgs(u, (string)m.Attribute("x")));
			else if (kind == "inv" && (string)m.Attribute("y") == "f")
			{
				s = new YahooFileTransferSession((YahooInviteChannel)_ft.Incoming(u), sid, true, m.Elements("file").Select(f => (string)f.Attribute("p")));
				s.State(InviteSessionState.AGENT_STATE_RINGING);
				s.Ch.Received(new YahooFileTransferMessage(s, u));
			}
			else if (kind == "inv" && (Media == null || !Media.On)) Server.Send(u.Key, "dec", MyKey, new XAttribute("s", sid));
			else if (kind == "inv")
			{
				s = new YahooMediaSession((YahooInviteChannel)Media.Provider.Incoming(u), sid, true);
				s.State(InviteSessionState.AGENT_STATE_RINGING);
				s.Ch.Received(new YahooMediaMessage(s, u));
			}
			else if (sid != null && Sessions.TryGetValue(sid, out s)) s.Remote(kind, m);
		}
	}

	internal YahooUser GetUser(string uuid)
	{
		lock (Gate)
		{
			uuid = (uuid ?? "").ToLowerInvariant();
			YahooUser u;
			if (!_users.TryGetValue(uuid, out u))
			{
				_users[uuid] = u = new YahooUser(this, uuid);
				u.Refresh(false);
			}
			return u;
		}
	}

	internal YahooBuddyGroup Group(string name)
	{
		lock (Gate)
		{
			YahooBuddyGroup g;
			if (!_groups.TryGetValue(name, out g)) _groups[name] = g = new YahooBuddyGroup(this, name);
			return g;
		}
	}

	public YahooMyself getYahooMyself() => _me;
	public IMyself getMyself() => _me;
	public IUser getUserObject(string uuid) => GetUser(uuid);
	public YahooUser getYahooUserObject(string uuid) => GetUser(uuid);
	public BuddyGroupCollection getBuddyGroups() => new BuddyGroupCollection(Acc.Groups.Select(g => Group(g.Key)));
	public IBuddyGroup getBuddyGroupObject(string groupName) => groupName == null ? null : Group(groupName);
	public UserCollection getIgnoreList() => new UserCollection(Acc.Ignore.Select(GetUser));

	// Accepted (OnBuddyAdded, OnBuddyAddAccepted) when the server holds the account, else OnBuddyAddDenied.
	public YCPError addBuddy(YahooUser user, IBuddyGroup group, string message, string firstName, string lastName)
	{
		if (!SignedIn) return YCPError.NotIn;
		if (user == null || group == null) return YCPError.Fail(YCPErrorCode.YCPERROR_USER_IS_NULL, "YMAO.NoSuchUser");
		if (!Server.Exists(user.Key)) { Raise(() => OnBuddyAddDenied(new BuddyAddDeniedArgs(user))); return YCPError.Ok; }
		if (!Acc.Add(group.GroupName, user.Key))
		{
			Raise(() => OnBuddyAddError(new BuddyAddErrorArgs(user, group, YCPErrorCode.YCPERROR_FAILED)));
			return YCPError.Fail(YCPErrorCode.YCPERROR_FAILED, "YMAO.AlreadyInGroup");
		}
		Acc.Save();
		Server.Send(user.Key, "add", MyKey, new XAttribute("x", message ?? ""));
		Raise(() => { user.Changed("isBuddy"); OnBuddyAdded(new BuddyAddedArgs(user)); OnBuddyAddAccepted(new BuddyAddAcceptedArgs(user)); });
		return YCPError.Ok;
	}

	// Removes the buddy from the group (from all groups when group is null).
	public YCPError removeBuddy(IUser user, IBuddyGroup group)
	{
		if (!SignedIn) return YCPError.NotIn;
		if (user == null) return YCPError.Fail(YCPErrorCode.YCPERROR_USER_IS_NULL, "YMAO.NoSuchUser");
		YahooUser u = GetUser(user.uniqueUserId);
		if (!Acc.Remove(group == null ? null : group.GroupName, u.Key))
		{
			Raise(() => OnBuddyRemoveError(new BuddyRemoveErrorArgs(u, group, YCPErrorCode.YCPERROR_FAILED)));
			return YCPError.Fail(YCPErrorCode.YCPERROR_FAILED, "YMAO.NotInGroup");
		}
		Acc.Save();
		Raise(() => { u.Changed("isBuddy"); OnBuddyRemoved(new BuddyRemovedArgs(u)); });
		return YCPError.Ok;
	}

	public YCPError moveBuddy(IUser user, IBuddyGroup from, IBuddyGroup to)
	{
		if (!SignedIn) return YCPError.NotIn;
		if (user == null || from == null || to == null) return YCPError.Fail(YCPErrorCode.YCPERROR_USER_IS_NULL, "YMAO.NoSuchUser");
		YahooUser u = GetUser(user.uniqueUserId);
		if (!Acc.Has(from.GroupName, u.Key) || Acc.Has(to.GroupName, u.Key)) return YCPError.Fail(YCPErrorCode.YCPERROR_FAILED, "YMAO.MoveFailed");
		Acc.Remove(from.GroupName, u.Key);
		Acc.Add(to.GroupName, u.Key);
		Acc.Save();
		Raise(() => OnBuddyMoved(new BuddyMovedArgs(u, to)));
		return YCPError.Ok;
	}

	// Messages and invites from an ignored user are dropped; the user is told nothing.
	public YCPError addToIgnoreList(YahooUser user)
	{
		if (!SignedIn) return YCPError.NotIn;
		if (user == null) return YCPError.Fail(YCPErrorCode.YCPERROR_USER_IS_NULL, "YMAO.NoSuchUser");
		if (!Acc.Ignore.Contains(user.Key)) Acc.Ignore.Add(user.Key);
		Acc.Save();
		Raise(() => { user.Changed("isIgnored"); OnAddedToIgnoreList(new AddedToIgnoreListArgs(user)); });
		return YCPError.Ok;
	}

	public YCPError removeFromIgnoreList(YahooUser user)
	{
		if (!SignedIn) return YCPError.NotIn;
		if (user == null) return YCPError.Fail(YCPErrorCode.YCPERROR_USER_IS_NULL, "YMAO.NoSuchUser");
		Acc.Ignore.Remove(user.Key);
		Acc.Save();
		Raise(() => user.Changed("isIgnored"));
		return YCPError.Ok;
	}

	// When set, messages and invites from accounts that are not buddies are dropped.
	public void setBlockNonFriends(bool block) { Acc.Block = block; Acc.Save(); }

	public void unsetCapability(ulong capability)
	{
		_caps &= ~capability;
		if (SignedIn) { Acc.Caps = _caps; Acc.Save(); }
	}

	public void setConfiguration(YahooConfig config) => _config = config ?? new YahooConfig();
	public YahooConfig getConfiguration() => _config;
	public void setFilters(string filters) => _filters = filters;

	// The cookies made at sign-in, the same for the whole session.
	public YCPError getCookies(ref string cookieY, ref string cookieT)
	{
		if (!SignedIn) return YCPError.NotIn;
		cookieY = _cookieY;
		cookieT = _cookieT;
		return YCPError.Ok;
	}

	// The account's cache key, made once and kept in its record.
	public YCPError getCacheCryptoKey(ref string key)
	{
		if (!SignedIn) return YCPError.NotIn;
		key = Acc.Key;
		return YCPError.Ok;
	}

	public YahooIMChannelProvider getYahooIMChannelProvider() => _im;
	public YahooFileTransferChannelProvider getYahooFileTransferChannelProvider() => _ft;
}

// The media (voice) network, a stand-in for the device: its sessions go through their states by mail, with no
// sound. It shares the buddy network's sign-in, mailbox and thread; while it is not signed in, calls are declined.
public class YahooMediaNetwork
{
	readonly YahooBuddyNetwork _bn;
	internal readonly YahooMediaChannelProvider Provider;
	internal bool On;

	public YahooMediaNetwork(YahooBuddyNetwork buddyNetwork, string cacheDir, string mediaDir, string applicationName)
	{
		_bn = buddyNetwork;
		Provider = new YahooMediaChannelProvider(buddyNetwork);
		buddyNetwork.Media = this;
	}

	public event EventHandler<LoggedInArgs> LoggedIn;
	public event EventHandler<LoggedOffArgs> LoggedOff;
	public event EventHandler<LoginFailedArgs> LoginFailed;

	public YCPError beginLogin(string credentials)
	{
		bool ok = !string.IsNullOrEmpty(credentials);
		_bn.Raise(() =>
		{
			On = ok;
			if (ok) LoggedIn?.Invoke(this, new LoggedInArgs());
			else LoginFailed?.Invoke(this, new LoginFailedArgs("YMAO.LoginFailed"));
		});
		return YCPError.Ok;
	}

	// Ends the calls, closes the channels and signs out (LoggedOff is raised before returning).
	public void Shutdown()
	{
		if (!On) return;
		On = false;
		List<YahooInviteSession> calls;
		lock (_bn.Gate) calls = _bn.Sessions.Values.Where(s => s is YahooMediaSession).ToList();
		calls.ForEach(s => s.Cancel());
		Provider.CloseAll();
		if (_bn.Media == this) _bn.Media = null;
		LoggedOff?.Invoke(this, new LoggedOffArgs());
	}

	public YahooMediaChannelProvider getYahooMediaChannelProvider() => Provider;
}

// The library configuration, kept as read from the XML file that the client writes.
public class YahooConfig
{
	XDocument _doc;
	public YahooConfig() { }
	// The caller hands over the configuration as XML text.
	public void readXML(string xml) => _doc = XDocument.Parse(xml);

	// The cache-directory setting, else _cache in the server folder.
	public string getCacheDirectory()
	{
		string dir = _doc == null ? null : _doc.Descendants("cache-directory").Select(e => e.Value).FirstOrDefault();
		return string.IsNullOrEmpty(dir) ? Path.Combine(Server.Root, "_cache") : dir;
	}
}

public interface IContentType { }

public class ContentType : IContentType
{
	internal readonly string Name;
	public ContentType(string name, bool a, bool b, bool c, bool d, string tag) => Name = name;
}

public interface IContentManager
{
	YCPError initialize(string server, string userId, string intlCode, string os, string version, string cryptoKey, string cacheDir);
	void uninitialize();
	void registerContentType(IContentType type, EventHandler<GotContentEventArgs> onContent, EventHandler<ErrorEventArgs> onError);
	YCPError getContentFromCache(string typeName, ref string data);
	void refreshAll();
}

public static class ContentManager
{
	public static IContentManager createInstance() => new FolderContentManager();
}

// Feeds come from _feeds/<name>.xml in the server folder and are cached as <name>.feed in the cache directory.
internal class FolderContentManager : IContentManager
{
	string _dir;
	readonly Dictionary<string, EventHandler<GotContentEventArgs>> _types = new();

	public YCPError initialize(string server, string userId, string intlCode, string os, string version, string cryptoKey, string cacheDir)
	{
		if (string.IsNullOrEmpty(cacheDir)) return YCPError.Fail(YCPErrorCode.YCPERROR_FAILED, "YMAO.NoCache");
		Directory.CreateDirectory(_dir = cacheDir);
		return YCPError.Ok;
	}

	public void uninitialize() { _dir = null; _types.Clear(); }

	public void registerContentType(IContentType type, EventHandler<GotContentEventArgs> onContent, EventHandler<ErrorEventArgs> onError)
	{
		var t = type as ContentType;
		if (t != null) _types[t.Name] = onContent;
	}

	public YCPError getContentFromCache(string typeName, ref string data)
	{
		string text = _dir == null ? null : Server.Read(Path.Combine(_dir, typeName + ".feed"));
		if (text == null) return YCPError.Fail(YCPErrorCode.YCPERROR_FAILED, "YMAO.NotCached");
		data = text;
		return YCPError.Ok;
	}

	public void refreshAll()
	{
		foreach (var t in _types.ToList())
		{
			string text = Server.Read(Path.Combine(Server.Root, "_feeds", t.Key + ".xml"));
			if (text == null || _dir == null) continue;
			Server.Write(Path.Combine(_dir, t.Key + ".feed"), text);
			t.Value(this, new GotContentEventArgs(text));
		}
	}
}

// The library's application object, made once at start-up; it makes sure the server folder exists.
public class YMAOManagedApp
{
	public YMAOManagedApp() => Directory.CreateDirectory(Server.Root);
}

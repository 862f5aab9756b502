// Stands in for the network library YMAOManaged: users, their status, buddy groups and the collections of both.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;

namespace YMAOManaged;

public interface IStatus { }

// A presence status. The fields change only through the set* methods (StatusMessage derives from this class and
// is XML-serialised, so nothing here is a public get+set property); every change raises PropertyChanged("status").
public class YahooStatus : IStatus, INotifyPropertyChanged
{
	UserAwayStatus _s;
	string _t = "", _ld = "";
	CustomAwayStatus _c;
	CustomStatusLinkType _lt;

	public YahooStatus() { }
	public event PropertyChangedEventHandler PropertyChanged;
	public UserAwayStatus status => _s;
	public string statusText => _t;
	public CustomAwayStatus customAwayStatus => _c;
	public CustomStatusLinkType customStatusLinkType => _lt;
	public string customStatusLinkData => _ld;
	public void setAwayStatus(UserAwayStatus s) => Set(s, _t, _c, _lt, _ld);
	public void setCustomAwayStatusWithString(CustomAwayStatus s, string text) => Set(UserAwayStatus.CUSTOM, text, s, CustomStatusLinkType.NONE, "");
	public void setCustomAwayStatusWithLink(CustomAwayStatus s, string text, CustomStatusLinkType t, string link) => Set(UserAwayStatus.CUSTOM, text, s, t, link);

	internal bool Set(UserAwayStatus s, string t, CustomAwayStatus c, CustomStatusLinkType lt, string ld)
	{
		t = t ?? ""; ld = ld ?? "";
		if (s == _s && t == _t && c == _c && lt == _lt && ld == _ld) return false;
		_s = s; _t = t; _c = c; _lt = lt; _ld = ld;
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("status"));
		return true;
	}
}

public interface IUser : INotifyPropertyChanged
{
	string uniqueUserId { get; }
	string displayName { get; }
	IStatus status { get; }
	bool isOnline { get; }
}

public interface IMyself : IUser { }

// What a contact and the signed-in user share: one object per uuid, filled from the account's record.
public abstract class YahooUserBase : IUser
{
	internal readonly YahooBuddyNetwork Net;
	internal readonly string Key;
	internal readonly YahooStatus St = new YahooStatus();
	internal string Id, Image = "", Avatar = "";
	internal bool Online;
	internal DisplayType Disp;
	internal ulong Caps;

	internal YahooUserBase(YahooBuddyNetwork net, string uuid) { Net = net; Key = uuid.ToLowerInvariant(); Id = Server.IdOf(Key); }

	public event PropertyChangedEventHandler PropertyChanged;
	public string uniqueUserId => Key;
	public string yahooUserId => Id;
	public string displayName => Id;
	public IStatus status => St;
	public bool isOnline => Online;
	public string avatarHash => Avatar;
	public string avatarMood => "";
	public string avatarZoom => "0,0,0";
	public DisplayType displayType => Disp;
	public string displayImageFile => Image;

	// Raises PropertyChanged on the user, then the network's OnUserPropertyChanged.
	internal void Changed(string prop)
	{
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
		Net.UserChanged(this, prop);
	}

	// Takes over a stored record; the status object raises its own change, the rest is raised when notify.
	internal void Apply(Account a, bool online, bool notify)
	{
		var ch = new List<string>();
		if (St.Set(a.Away, a.Text, a.Custom, a.LinkType, a.Link)) ch.Add("status");
		if (a.Id != null) Id = a.Id;
		if (Disp != a.Disp) { Disp = a.Disp; ch.Add("displayType"); }
		if (Image != a.Image) { Image = a.Image; ch.Add("displayImageFile"); }
		if (Avatar != a.Avatar) { Avatar = a.Avatar; ch.Add("avatarHash"); }
		if (Caps != a.Caps) { Caps = a.Caps; ch.Add("capabilityMatrix"); }
		if (Online != online) { Online = online; ch.Add("isOnline"); }
		if (notify) ch.ForEach(Changed);
	}
}

// A contact as the signed-in user sees it: presence from the contact's record, lists from one's own.
public class YahooUser : YahooUserBase
{
	string _text;

	internal YahooUser(YahooBuddyNetwork net, string uuid) : base(net, uuid) { }

	// The uuid is the id in lower case, followed by "/cloud" for any cloud other than "yahoo".
	public static string GenerateUUID(string id, string cloud)
	{
		id = (id ?? "").ToLowerInvariant();
		return string.IsNullOrEmpty(cloud) || cloud.ToLowerInvariant() == "yahoo" ? id : id + "/" + cloud.ToLowerInvariant();
	}

	public string cloudId => Key.Contains("/") ? Key.Substring(Key.IndexOf('/') + 1) : "yahoo";
	public bool isBuddy => Net.Acc.GroupsOf(Key).Count > 0;
	public bool isMobile => false;
	public bool isIgnored => Net.Acc.Ignore.Contains(Key);
	public ulong capabilityMatrix => Caps;
	public bool isCapableOf(ulong capability) => capability != 0 && (Caps & capability) == capability;
	public BuddyGroupCollection groups => new BuddyGroupCollection(Net.Acc.GroupsOf(Key).Select(Net.Group));

	public StealthSetting stealthSetting
	{
		get { StealthSetting s; return Net.Acc.Stealth.TryGetValue(Key, out s) ? s : StealthSetting.DEFAULT; }
	}

	// Stores how the signed-in user shows to this contact; the contact reads it from the record.
	public YCPError setStealthSetting(StealthSetting s)
	{
		if (!Net.SignedIn) return YCPError.NotIn;
		Net.Acc.Stealth[Key] = s;
		Net.Acc.Save();
		Changed("stealthSetting");
		return YCPError.Ok;
	}

	// Rereads the contact's record when it changed.
	internal void Refresh(bool notify)
	{
		string text = Server.ValidId(Key) ? Server.Read(Server.AccountFile(Key)) : null;
		if (text == _text) return;
		Account a = text == null ? new Account() : Account.Parse(text);
		if (a == null) return;
		_text = text;
		Apply(a, a.SeenOnlineBy(Net.MyKey), notify);
	}
}

// The signed-in user; its changes are stored in its record at once.
public class YahooMyself : YahooUserBase, IMyself
{
	internal YahooMyself(YahooBuddyNetwork net, Account a) : base(net, a.Id) => Apply(a, true, false);

	public bool defaultVisibility => Net.Acc.Visible;

	public YCPError setStatus(UserAwayStatus s) => Store(s, "", CustomAwayStatus.AVAILABLE, CustomStatusLinkType.NONE, "");

	public YCPError setCustomStatus(string text, CustomAwayStatus s, CustomStatusLinkType t, string linkData)
	{
		return Store(UserAwayStatus.CUSTOM, text, s, t, linkData);
	}

	public YCPError setDisplayImageToAvatar()
	{
		if (string.IsNullOrEmpty(Net.Acc.Avatar)) Net.Acc.Avatar = Key;
		return Show(DisplayType.DISPLAY_AVATAR);
	}

	public YCPError setDisplayImageToNone() => Show(DisplayType.DISPLAY_NONE);

	// Shows the image stored before.
	public YCPError setDisplayImageToImage()
	{
		return File.Exists(Net.Acc.Image) ? Show(DisplayType.DISPLAY_IMAGE) : YCPError.Fail(YCPErrorCode.YCPERROR_FAILED, "YMAO.NoImage");
	}

	// Copies the file into the account's folder (a new name each time, so that contacts see the change).
	public YCPError setDisplayImageToImage(string file)
	{
		if (!Net.SignedIn) return YCPError.NotIn;
		if (!File.Exists(file)) return YCPError.Fail(YCPErrorCode.YCPERROR_FAILED, "YMAO.NoImage");
		string old = Net.Acc.Image, dest = Path.Combine(Server.Dir(Key), "display-" + DateTime.UtcNow.Ticks + ".png");
		File.Copy(file, dest, true);
		Net.Acc.Image = dest;
		if (File.Exists(old)) try { File.Delete(old); } catch (IOException) { } catch (UnauthorizedAccessException) { }
		return Show(DisplayType.DISPLAY_IMAGE);
	}

	YCPError Store(UserAwayStatus s, string text, CustomAwayStatus c, CustomStatusLinkType t, string link)
	{
		Account a = Net.Acc;
		a.Away = s; a.Text = text ?? ""; a.Custom = c; a.LinkType = t; a.Link = link ?? "";
		a.Save();
		if (St.Set(s, text, c, t, link)) Changed("status");
		return YCPError.Ok;
	}

	// Always announces displayType: the caller waits for a display change even when nothing changed.
	YCPError Show(DisplayType d)
	{
		bool same = Disp == d;
		Net.Acc.Disp = d;
		Net.Acc.Save();
		Apply(Net.Acc, Online, true);
		if (same) Changed("displayType");
		return YCPError.Ok;
	}
}

// A phone contact (the local server has no phone network, so none is ever created).
public class PhoneUser : IUser
{
	readonly string _number;
	internal PhoneUser(string number) => _number = number;
	public event PropertyChangedEventHandler PropertyChanged { add { } remove { } }
	public string uniqueUserId => _number;
	public string displayName => _number;
	public IStatus status { get; } = new YahooStatus();
	public bool isOnline => true;
}

public class UserCollection : IEnumerable
{
	readonly List<IUser> _l;
	internal UserCollection(IEnumerable<IUser> users) => _l = users.ToList();
	public IUser this[int index] => _l[index];
	public int count() => _l.Count;
	public int Count => _l.Count;
	public IEnumerator GetEnumerator() => _l.GetEnumerator();
}

public interface IBuddyGroup
{
	string GroupName { get; }
	UserCollection getBuddiesInGroup();
}

// One object per group name; its members are read from the signed-in user's record.
public class YahooBuddyGroup : IBuddyGroup
{
	readonly YahooBuddyNetwork _net;
	internal YahooBuddyGroup(YahooBuddyNetwork net, string name) { _net = net; GroupName = name; }
	public string GroupName { get; }
	public UserCollection getBuddiesInGroup()
	{
		var g = _net.Acc.Groups.FirstOrDefault(x => x.Key == GroupName);
		return new UserCollection((g.Value ?? new List<string>()).Select(_net.GetUser));
	}
	public override string ToString() => GroupName;
}

public class BuddyGroupCollection : IEnumerable
{
	readonly List<YahooBuddyGroup> _l;
	internal BuddyGroupCollection(IEnumerable<YahooBuddyGroup> groups) => _l = groups.ToList();
	public int count() => _l.Count;
	public IBuddyGroup getItem(int index) => _l[index];
	public bool Contains(IBuddyGroup group) => _l.Contains(group as YahooBuddyGroup);
	public IEnumerator GetEnumerator() => _l.GetEnumerator();
}

// Stands in for the network library YMAOManaged: the local folder that plays its server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace YMAOManaged;

// The server folder: the environment variable YM_SERVER_FOLDER when set, else %LOCALAPPDATA%\YmServer.
// Each account has a subfolder named by its id in lower case, holding account.xml (written only by the
// signed-in owner; read by everyone for presence), mail/ (one file per waiting message, taken by the owner)
// and files/ (files received by transfer). Feeds for the content manager are read from _feeds/<name>.xml.
internal static class Server
{
	internal static string Root
	{
		get
		{
			string f = Environment.GetEnvironmentVariable("YM_SERVER_FOLDER");
			return string.IsNullOrEmpty(f) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "YmServer") : f;
		}
	}

	// An id (or a uuid "id/cloud") names a folder only when it is a plain file name.
	internal static bool ValidId(string id)
	{
		id = IdOf(id);
		return id.Trim('.', ' ').Length > 0 && id.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && id.IndexOfAny(new[] { '/', '\\', ':' }) < 0;
	}

	internal static string IdOf(string uuid) => (uuid ?? "").Split('/')[0];
	internal static string Dir(string uuid) => Path.Combine(Root, IdOf(uuid).ToLowerInvariant());
	internal static string AccountFile(string uuid) => Path.Combine(Dir(uuid), "account.xml");
	internal static bool Exists(string uuid) => ValidId(uuid) && File.Exists(AccountFile(uuid));

	internal static string Read(string path)
	{
		try { return File.Exists(path) ? File.ReadAllText(path) : null; }
		catch (IOException) { return null; }
		catch (UnauthorizedAccessException) { return null; }
	}

	// Writes through a temporary file so that readers never see half a file.
	internal static void Write(string path, string text)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(path));
		string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
		File.WriteAllText(tmp, text);
		try
		{
			if (File.Exists(path)) File.Replace(tmp, path, null);
			else File.Move(tmp, path);
		}
		catch (IOException) { File.Copy(tmp, path, true); File.Delete(tmp); }
	}

	// Puts a message in the account's mailbox; false when the server holds no such account.
	internal static bool Send(string to, string kind, string from, params object[] content)
	{
		if (!Exists(to)) return false;
		long now = DateTime.UtcNow.Ticks;
		var m = new XElement("m", new XAttribute("k", kind), new XAttribute("f", from), new XAttribute("t", now), content);
		string name = Path.Combine(Dir(to), "mail", now.ToString("D19") + "-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(Path.GetDirectoryName(name));
		File.WriteAllText(name + ".tmp", m.ToString());
		File.Move(name + ".tmp", name + ".xml");
		return true;
	}

	// Takes the waiting messages that match out of the mailbox, oldest first.
	internal static List<XElement> Receive(string uuid, Func<XElement, bool> which)
	{
		var list = new List<XElement>();
		string dir = Path.Combine(Dir(uuid), "mail");
		if (!Directory.Exists(dir)) return list;
		foreach (string f in Directory.GetFiles(dir, "*.xml").OrderBy(x => x, StringComparer.Ordinal))
		{
			try
			{
				XElement m = XElement.Parse(File.ReadAllText(f));
				if (!which(m)) continue;
				File.Delete(f);
				list.Add(m);
			}
			catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is System.Xml.XmlException) { }
		}
		return list;
	}
}

// One account's record on the server (account.xml). Buddy, ignore and stealth lists hold uuids.
internal sealed class Account
{
	internal string Id, Text = "", Link = "", Image = "", Avatar = "", Token, Key, Session;
	internal bool Online, Visible = true, Block;
	internal UserAwayStatus Away;
	internal CustomAwayStatus Custom;
	internal CustomStatusLinkType LinkType;
	internal DisplayType Disp;
	internal ulong Caps = ~(ulong)Capabilities.CAPABILITY_MOBILE;
	internal readonly List<KeyValuePair<string, List<string>>> Groups = new();
	internal readonly List<string> Ignore = new();
	internal readonly Dictionary<string, StealthSetting> Stealth = new();

	// The stored record, a blank one when the server holds none, null when it can't be read.
	internal static Account Load(string uuid)
	{
		string text = Server.ValidId(uuid) ? Server.Read(Server.AccountFile(uuid)) : null;
		return text == null ? new Account() : Parse(text);
	}

	internal static Account Parse(string text)
	{
		XElement e;
		try { e = XElement.Parse(text); } catch (System.Xml.XmlException) { return null; }
		Func<string, string> s = n => (string)e.Attribute(n);
		Func<string, int> i = n => (int?)e.Attribute(n) ?? 0;
		var a = new Account
		{
			Id = s("id"), Text = s("text") ?? "", Link = s("link") ?? "", Image = s("image") ?? "", Avatar = s("avatar") ?? "",
			Token = s("token"), Key = s("key"), Session = s("session"),
			Online = i("online") == 1, Visible = i("visible") == 1, Block = i("block") == 1,
			Away = (UserAwayStatus)i("away"), Custom = (CustomAwayStatus)i("custom"), LinkType = (CustomStatusLinkType)i("ltype"),
			Disp = (DisplayType)i("disp"), Caps = (ulong?)e.Attribute("caps") ?? 0,
		};
		foreach (XElement g in e.Elements("g"))
			a.Groups.Add(new KeyValuePair<string, List<string>>((string)g.Attribute("n"), g.Elements("b").Select(b => (string)b.Attribute("id")).ToList()));
		a.Ignore.AddRange(e.Elements("i").Select(x => (string)x.Attribute("id")));
		foreach (XElement x in e.Elements("s")) a.Stealth[(string)x.Attribute("id")] = (StealthSetting)(int)x.Attribute("v");
		return a;
	}

	// Writes the record; a blank record (nobody signed in) is never written.
	internal void Save()
	{
		if (Id == null) return;
		var e = new XElement("a",
			new XAttribute("id", Id), new XAttribute("text", Text ?? ""), new XAttribute("link", Link ?? ""),
			new XAttribute("image", Image ?? ""), new XAttribute("avatar", Avatar ?? ""),
			new XAttribute("online", Online ? 1 : 0), new XAttribute("visible", Visible ? 1 : 0), new XAttribute("block", Block ? 1 : 0),
			new XAttribute("away", (int)Away), new XAttribute("custom", (int)Custom), new XAttribute("ltype", (int)LinkType),
			new XAttribute("disp", (int)Disp), new XAttribute("caps", Caps),
			Token == null ? null : new XAttribute("token", Token), Key == null ? null : new XAttribute("key", Key),
			Session == null ? null : new XAttribute("session", Session),
			Groups.Select(g => new XElement("g", new XAttribute("n", g.Key), g.Value.Select(b => new XElement("b", new XAttribute("id", b))))),
			Ignore.Select(x => new XElement("i", new XAttribute("id", x))),
			Stealth.Select(x => new XElement("s", new XAttribute("id", x.Key), new XAttribute("v", (int)x.Value))));
		Server.Write(Server.AccountFile(Id), e.ToString());
	}

	// Whether this account shows as online to the viewer (same rule the client uses for its stealth lists).
	internal bool SeenOnlineBy(string viewer)
	{
		if (!Online || Away == UserAwayStatus.INVISIBLE || Ignore.Contains(viewer)) return false;
		StealthSetting st;
		Stealth.TryGetValue(viewer, out st);
		return Visible ? st != StealthSetting.PERM_OFFLINE : st == StealthSetting.DEFAULT;
	}

	internal List<string> GroupsOf(string uuid) => Groups.Where(g => g.Value.Contains(uuid)).Select(g => g.Key).ToList();
	internal bool Has(string group, string uuid) => GroupsOf(uuid).Contains(group);

	internal bool Add(string group, string uuid)
	{
		if (Has(group, uuid)) return false;
		int n = Groups.FindIndex(g => g.Key == group);
		if (n < 0) Groups.Add(new KeyValuePair<string, List<string>>(group, new List<string> { uuid }));
		else Groups[n].Value.Add(uuid);
		return true;
	}

	// Removes the uuid from the group (from every group when group is null); empty groups go too.
	internal bool Remove(string group, string uuid)
	{
		bool done = false;
		foreach (var g in Groups.Where(g => group == null || g.Key == group)) done |= g.Value.Remove(uuid);
		Groups.RemoveAll(g => g.Value.Count == 0);
		return done;
	}
}

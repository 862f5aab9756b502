/*
 * Holds the connection settings for the messaging session and turns them into an XML
 * configuration, which is loaded into a YahooConfig and handed to SessionManager.Current. Every
 * settings property marked with YMAOConfigXmlElementAttribute, here and in DiagnosticsPrefs,
 * becomes an element under a <config> root. Colo lists become several elements. Each element sits
 * under the '>'-separated parent path its attribute names. UpdateConfig rebuilds and pushes the
 * whole document after settings load, after any property change in this group and after any change
 * in DiagnosticsPrefs. ServerToPing picks one host from the same settings by connection mode, and
 * ConfigureUsingUrlFeed can replace the colo lists from an XML feed.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Windows.Markup;
using System.IO;
using Yahoo.Shared;
using Yahoo.SharedWPF;
using System.Globalization;
using YMAOManaged;

namespace Yahoo.Messenger.SelreVio.Preferences
{
    [System.Configuration.SettingsGroupName("ymao")]
    public class ConnectionPrefs : PreferenceGroupBase
    {
        /// <summary>
        /// Sentinel value: a setting equal to it is left out of the generated XML and skipped by
        /// ServerToPing. The server defaults use it, so no server element is sent until a host is
        /// configured.
        /// </summary>
        public const string OMIT_STRING = "<omit>";
        /// <summary>
        /// Shared instance; the constructor is protected, so outside code reaches the settings
        /// through this field. Creating it also subscribes to DiagnosticsPrefs.Instance.
        /// </summary>
        public static ConnectionPrefs Instance = new ConnectionPrefs();

        /// <summary>
        /// Reading CacheDirectory makes the settings load if they have not yet, which runs
        /// OnSettingsLoaded. The handler then ties every diagnostics change to UpdateConfig.
        /// </summary>
        protected ConnectionPrefs()
        {
            // Sets CacheDirectory to default if it's empty.
            string value = this.CacheDirectory;

            // Hook up to diagnostics preferences updates
            DiagnosticsPrefs.Instance.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(DiagnosticsPrefs_PropertyChanged);
        }

        public override bool ShowInPreferencesWindow
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Created lazily on first use of YahooConfig and then kept, so each UpdateConfig reads new
        /// XML into the same object.
        /// </summary>
        private YMAOManaged.YahooConfig _config = null;
        protected YMAOManaged.YahooConfig YahooConfig
        {
            get
            {
                if (_config == null)
                    _config = new YMAOManaged.YahooConfig();
                return _config;
            }
            set { _config = value; }
        }

        //
        // Properties
        //
        public string ServerToPing
        {
            // Chooses the host by mode, and every candidate is skipped when it is empty or equals
            // OMIT_STRING. In Raw mode the first MultiColoServers entry wins, then
            // DefaultConnectionServer, then ConnectionServer. In Firewall or UseProxies mode with
            // HttpProxyEnabled, only HttpProxyServer is considered. Without the proxy, it tries
            // the first MultiColoHTTPServers entry, then HttpConnectionServer. Anything unresolved
            // falls through to the fixed host at the end. Example: Raw with MultiColoServers
            // "a.x,b.y" returns "a.x".
            get
            {
                if ( ConnectionMode == YMSGConnectionMode.Raw)
                {
                    if(!String.IsNullOrEmpty(MultiColoServers))
                        return MultiColoServersArray[0];
                    else if (!String.IsNullOrEmpty(DefaultConnectionServer) && DefaultConnectionServer != Preferences.ConnectionPrefs.OMIT_STRING)
                        return DefaultConnectionServer;
                    else if (!String.IsNullOrEmpty(ConnectionServer) && ConnectionServer != Preferences.ConnectionPrefs.OMIT_STRING)
                        return ConnectionServer;
                }
                else if (IsHttpMode)
                {
                    // With the proxy enabled but no proxy host set, the HTTP colo list and HTTP
                    // server are not tried, and the result is the fallback host.
                    if(HttpProxyEnabled)
                        {
                            if (!String.IsNullOrEmpty(HttpProxyServer) && HttpProxyServer != Preferences.ConnectionPrefs.OMIT_STRING)
                               return HttpProxyServer;
                        }
                    else
                    {
                        if(!String.IsNullOrEmpty(MultiColoHTTPServers))
                            return MultiColoHTTPServersArray[0];
                        else if (!String.IsNullOrEmpty(HttpConnectionServer) && HttpConnectionServer != Preferences.ConnectionPrefs.OMIT_STRING)
                              return HttpConnectionServer;
                    }
                }
 
                return "chat.messaging.example";
            }
        }

        /// <summary>
        /// Diagnostics settings are part of the generated XML too, so any change there pushes the
        /// configuration again.
        /// </summary>
        void DiagnosticsPrefs_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            UpdateConfig();
        }

        /// <summary>
        /// Each write through the settings indexer in a setter arrives here, so every single
        /// property change regenerates and pushes the whole configuration. Setters that change
        /// several properties push it several times.
        /// </summary>
        protected override void OnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(sender, e);
            UpdateConfig();

        }

        /// <summary>
        /// Runs once values have been loaded. An empty CacheDirectory is replaced by a subfolder of
        /// the user's temp directory. The folder is created first; CreateDirectory does nothing if
        /// it already exists. This happens before the push, so the cache-directory element names
        /// that folder.
        /// </summary>
        protected override void OnSettingsLoaded(object sender, SettingsLoadedEventArgs e)
        {
            base.OnSettingsLoaded(sender, e);

            // Initialize cache directory to proper location if it's empty.
            if (String.IsNullOrEmpty(CacheDirectory))
            {
                string tempCacheDir = Path.Combine(Path.GetTempPath(), "ymdiablo");
                Directory.CreateDirectory(tempCacheDir);
                CacheDirectory = tempCacheDir;
            }
            // Pushes even when nothing above changed, so the session receives the freshly loaded
            // values.
            UpdateConfig();
        }

        /// <summary>
        /// Builds the XML from the current settings of this group and DiagnosticsPrefs, loads it
        /// into the shared YahooConfig and hands that object to the current session manager. It
        /// always sends the complete set, not just what changed.
        /// </summary>
        public void UpdateConfig()
        {
            string configXml = GenerateConfigXml();

            YahooConfig.readXML(configXml);
            SessionManager.Current.setConfiguration(YahooConfig);
        }


        /// <summary>
        /// Walks the attribute's '&gt;'-separated parent path from the &lt;config&gt; node and
        /// returns the innermost node. At each level it reuses a child with the matching name, or
        /// creates one when absent. Example: "ymsg-configuration&gt;login-info" finds or makes
        /// &lt;ymsg-configuration&gt; under &lt;config&gt;, then &lt;login-info&gt; inside it. This
        /// way the two login-info settings share one parent.
        /// </summary>
        private System.Xml.XmlNode GetOrCreateParent(YMAOConfigXmlElementAttribute ymaoAttr, System.Xml.XmlNode configNode, System.Xml.XmlDocument doc)
        {
            string parentElementName = ymaoAttr.ParentElementName;

            string[] ancestors = parentElementName.Split(new char[] { '>' });
            System.Xml.XmlNode parentNode = configNode;
            System.Xml.XmlNode priorParent;
            foreach (string ancestor in ancestors)
            {
                priorParent = parentNode;
                // Each path segment is used as a relative XPath, so it matches the first direct
                // child element with that name.
                parentNode = priorParent.SelectSingleNode(ancestor);
                if (parentNode == null)
                {
                    parentNode = doc.CreateElement(ancestor);
                    priorParent.AppendChild(parentNode);
                }
            }

            return parentNode;
        }

        /// <summary>
        /// Scans the settings properties of this group and DiagnosticsPrefs. A property qualifies
        /// when it carries YMAOConfigXmlElementAttribute with a non-empty element name and its
        /// value is neither null nor OMIT_STRING. For each, it appends an element holding the
        /// value's text in lower case. Empty strings still produce an empty element. Lower-casing
        /// happens after ToString, so Raw is written as "raw", a false bool as "false" and the
        /// Error log level as "error". Properties without the attribute, such as IgnoreUrlFeed, are
        /// never written.
        /// </summary>
        private string GenerateConfigXml()
        {
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            System.Xml.XmlNode configNode = doc.CreateElement("config");
            doc.AppendChild(configNode);

            System.Xml.XmlNode node;

            ApplicationSettingsBase[] allSettings = new ApplicationSettingsBase[] {this, DiagnosticsPrefs.Instance};
            foreach(ApplicationSettingsBase panel in allSettings)
            {
            foreach (SettingsProperty setting in panel.Properties)
            {
                foreach (System.Attribute attrib in setting.Attributes.Values)
                {
                    if (attrib is YMAOConfigXmlElementAttribute )
                    {
                        YMAOConfigXmlElementAttribute ymaoAttr = attrib as YMAOConfigXmlElementAttribute;
                        if(!string.IsNullOrEmpty(ymaoAttr.ElementName) && panel[setting.Name] != null && panel[setting.Name].ToString() != OMIT_STRING)
                        {
                            System.Xml.XmlNode parent = configNode;
                            if(!string.IsNullOrEmpty(ymaoAttr.ParentElementName))
                            {
                                // Parents are looked up again for each setting, so settings with
                                // the same path share one element.
                                parent = GetOrCreateParent(ymaoAttr, configNode, doc);
                                if (parent == null)
                                    continue;
                            }
 

                            // Colo settings hold comma-separated host lists and become one element
                            // per non-empty entry. Example: "A.x,,B.y" gives <colo>a.x</colo> and
                            // <colo>b.y</colo>.
                            if (ymaoAttr.ElementName == "colo" || ymaoAttr.ElementName == "http-colo")
                            {
                                string coloString = panel[setting.Name].ToString();
                                string[] colos = coloString.Split(new char[] {','});
                                foreach (string colo in colos)
                                {
                                    if (!String.IsNullOrEmpty(colo))
                                    {
                                        node = doc.CreateElement(ymaoAttr.ElementName);
                                        node.InnerText = colo.ToLower();
                                        parent.AppendChild(node);
                                    }
                                }
                            }
                            else
                            {
                                node = doc.CreateElement(ymaoAttr.ElementName);
                                node.InnerText = panel[setting.Name].ToString().ToLower();
                                parent.AppendChild(node);
                            }
                        }
                    }
                }
            }
            }

            // The document holds no declaration, so this is just the <config> element and its
            // children as text.
            return doc.InnerXml;
        }

        /// <summary>
        /// Written as &lt;cobrand-code&gt; under ymsg-configuration&gt;login-info, beside
        /// country-code from IntlCode.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("diablo"), YMAOConfigXmlElement("cobrand-code", "ymsg-configuration>login-info")]
        public string CobrandCode 
        { 
            get 
            { 
                return this["CobrandCode"].ToString();
            } 
            set 
            {
                this["CobrandCode"] = value; 
            }
        }

        [ApplicationScopedSetting, DefaultSettingValue("us"), YMAOConfigXmlElement("country-code", "ymsg-configuration>login-info")]
        public string IntlCode 
        { 
            get 
            { 
                return this["IntlCode"].ToString();
            } 
            set 
            { 
                this["IntlCode"] = value; 
            }
        }

        public XmlLanguage XmlLanguage
        {
            get
            {
                // Turns the tag from CultureInfo into the WPF language object, e.g. "en-GB" for
                // IntlCode "uk".
                XmlLanguageConverter converter = new XmlLanguageConverter();
                return (XmlLanguage)converter.ConvertFrom(CultureInfo);
            }
        }

        public string CultureInfo
        {
            get
            {
                // Six codes map to fixed tags. Any other code is repeated as lower-case language
                // and upper-case region, so "it" gives "it-IT". The match is case-sensitive, so
                // "US" takes the default branch and yields "us-US".
                switch(IntlCode)
                {
                    case "us":
                        return "en-US";
                    case "tw":
                        return "zh-TW";
                    case "uk":
                        return "en-GB";
                    case "de":
                        return "de-DE";
                    case "fr":
                        return "fr-FR";
                    case "es":
                        return "es-ES";
                    default:
                        return IntlCode.ToLower().Trim() + "-" + IntlCode.ToUpper().Trim();
                }
            }
        }

        /// <summary>
        /// User-scoped. It is sent lower-cased as &lt;connection-mode&gt; under ymsg-configuration,
        /// and it decides which branch of ServerToPing applies.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("Raw"),YMAOConfigXmlElement("connection-mode", "ymsg-configuration")]
        public YMSGConnectionMode ConnectionMode
        {
            get
            {
                return (YMSGConnectionMode)this["ConnectionMode"];
            }
            set
            {
                this["ConnectionMode"] = value;
            }
        }

        public bool IsHttpMode
        {
            get
            {
                return (ConnectionMode == YMSGConnectionMode.Firewall || 
                        ConnectionMode == YMSGConnectionMode.UseProxies);
            }
            // Turning HTTP mode on selects Firewall, not UseProxies, and turning it off selects
            // Raw; either way the proxy is disabled. Both flags are announced because
            // IsHttpProxiesMode is derived from the same ConnectionMode.
            set
            {
                ConnectionMode = value ? YMSGConnectionMode.Firewall : YMSGConnectionMode.Raw;
                HttpProxyEnabled = false;
                OnPropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("IsHttpMode"));
                OnPropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("IsHttpProxiesMode"));
            }
        }
        public bool IsHttpProxiesMode
        {
            get
            {
                return ConnectionMode == YMSGConnectionMode.UseProxies;
            }
            // Clearing this drops back to Firewall, so the connection stays in HTTP mode.
            // HttpProxyEnabled follows the flag, keeping ServerToPing and the XML in line with the
            // mode.
            set
            {
                ConnectionMode = value ? YMSGConnectionMode.UseProxies : YMSGConnectionMode.Firewall;

                HttpProxyEnabled = value;
                OnPropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("IsHttpProxiesMode"));
            }
        }

        /// <summary>
        /// No parent path, so &lt;vendor-id&gt; sits directly under &lt;config&gt;, as do
        /// cache-directory and image-expiration-time.
        /// </summary>
        [ApplicationScopedSetting, YMAOConfigXmlElement("vendor-id"),DefaultSettingValue("1")]
        public string VendorId
        {
            get
            {
                return (string)this["VendorId"];
            }
            set
            {
                this["VendorId"] = value;
            }
        }

        /// <summary>
        /// Defaults to OMIT_STRING, so no element is sent and ServerToPing skips it until a host is
        /// set. ConnectionServer and HttpConnectionServer follow the same pattern.
        /// </summary>
        [ApplicationScopedSetting, YMAOConfigXmlElement("default-connection-server","ymsg-configuration"), DefaultSettingValue(Preferences.ConnectionPrefs.OMIT_STRING)]
        public string DefaultConnectionServer 
        { 
            get
            {
                return (string)this["DefaultConnectionServer"]; 
            } 
            set 
            { 
                this["DefaultConnectionServer"] = value; 
            }
        }

        [ApplicationScopedSetting, YMAOConfigXmlElement("default-connection-port","ymsg-configuration"), DefaultSettingValue("5050")]
        public int DefaultConnectionPort 
        { 
            get 
            { 
                return (int)this["DefaultConnectionPort"];
            } 
            set 
            { 
                this["DefaultConnectionPort"] = value; 
            }
        }

        [ApplicationScopedSetting, YMAOConfigXmlElement("connection-server","ymsg-configuration"), DefaultSettingValue(Preferences.ConnectionPrefs.OMIT_STRING)]
        public string ConnectionServer 
        { 
            get
            {
                return (string)this["ConnectionServer"];
            }
            set
            {
                this["ConnectionServer"] = value;
            }
        }

        [ApplicationScopedSetting, YMAOConfigXmlElement("connection-port","ymsg-configuration"), DefaultSettingValue("5050")]
        public int ConnectionPort 
        { 
            get 
            { 
                return (int)this["ConnectionPort"];
            } 
            set 
            { 
                this["ConnectionPort"] = value; 
            }
        }

        /// <summary>
        /// Empty by default; OnSettingsLoaded replaces an empty value with a temp subfolder.
        /// </summary>
        [ApplicationScopedSetting, YMAOConfigXmlElement("cache-directory"), DefaultSettingValue("")]
        public string CacheDirectory 
        { 
            get 
            { 
                return (string)this["CacheDirectory"];
            } 
            set 
            { 
                this["CacheDirectory"] = value; 
            }
        }

        [ApplicationScopedSetting, YMAOConfigXmlElement("image-expiration-time"), DefaultSettingValue("604800")]
        public int ImageExpirationTime 
        { 
            get 
            { 
                return (int)this["ImageExpirationTime"];
            } 
            set 
            { 
                this["ImageExpirationTime"] = value; 
            }
        }


        [ApplicationScopedSetting, YMAOConfigXmlElement("p2p-connection-port", "ymsg-configuration"), DefaultSettingValue("5101")]
        public int P2PConnectionPort 
        { 
            get 
            { 
                return (int)this["P2PConnectionPort"];
            } 
            set 
            { 
                this["P2PConnectionPort"] = value; 
            }
        }

        [ApplicationScopedSetting, YMAOConfigXmlElement("p2p-listening-port","ymsg-configuration"), DefaultSettingValue("5101")]
        public int P2PListeningPort 
        { 
            get 
            { 
                return (int)this["P2PListeningPort"];
            } 
            set 
            { 
                this["P2PListeningPort"] = value; 
            }
        }

        [ApplicationScopedSetting, YMAOConfigXmlElement("http-connection-server", "ymsg-configuration"), DefaultSettingValue(Preferences.ConnectionPrefs.OMIT_STRING)]
        public string HttpConnectionServer 
        { 
            get 
            { 
                return (string)this["HttpConnectionServer"];
            } 
            set 
            { 
                this["HttpConnectionServer"] = value; 
            }
        }

        [ApplicationScopedSetting, YMAOConfigXmlElement("http-connection-server-path", "ymsg-configuration"), DefaultSettingValue("")]
        public string HttpConnectionServerPath 
        { 
            get
            {
                return (string)this["HttpConnectionServerPath"];
            } 
            set 
            { 
                this["HttpConnectionServerPath"] = value; 
            }
        }

        /// <summary>
        /// The proxy settings are user-scoped, unlike the server settings around them. ServerToPing
        /// reads HttpProxyServer only when HttpProxyEnabled is true. An empty proxy host is still
        /// written as an empty element.
        /// </summary>
        [UserScopedSetting, YMAOConfigXmlElement("http-proxy-server", "ymsg-configuration"), DefaultSettingValue("")]
        public string HttpProxyServer
        {
            get
            {
                return (string)this["HttpProxyServer"];
            }
            set
            {
                this["HttpProxyServer"] = value;
            }
        }

        [UserScopedSetting, YMAOConfigXmlElement("http-proxy-port", "ymsg-configuration"), DefaultSettingValue("80")]
        public int HttpProxyPort
        {
            get
            {
                return (int)this["HttpProxyPort"];
            }
            set
            {
                this["HttpProxyPort"] = value;
            }
        }

        [UserScopedSetting, YMAOConfigXmlElement("http-proxy-enabled", "ymsg-configuration"), DefaultSettingValue("false")]
        public bool HttpProxyEnabled
        {
            get
            {
                return (bool)this["HttpProxyEnabled"];
            }
            set
            {
                this["HttpProxyEnabled"] = value;
            }
        }

        [ApplicationScopedSetting, YMAOConfigXmlElement("webcam-server", "ymsg-configuration"), DefaultSettingValue("webcam.messaging.example")]
        public string WebcamServer
        {
            get
            {
                return (string)this["WebcamServer"];
            }
            set
            {
                this["WebcamServer"] = value;
            }
        }

        [ApplicationScopedSetting, YMAOConfigXmlElement("file-sharing-port", "ymsg-configuration"), DefaultSettingValue("8080")]
        public int FileSharingPort 
        { 
            get 
            { 
                return (int)this["FileSharingPort"];
            } 
            set 
            { 
                this["FileSharingPort"] = value; 
            }
        }


        /// <summary>
        /// Splits MultiColoServers on commas without trimming, lower-casing or dropping empty
        /// entries. Returns null when the setting is null or empty. ServerToPing uses entry 0.
        /// </summary>
        public string [] MultiColoServersArray
        {
            get
            {
                if(string.IsNullOrEmpty(MultiColoServers))
                    return null;

                return MultiColoServers.Split(new char[] { ',' });
            }
        }

        /// <summary>
        /// Comma-separated list, written as one &lt;colo&gt; element per entry.
        /// ConfigureUsingUrlFeed overwrites it from the feed's VIP url.
        /// </summary>
        [ApplicationScopedSetting, YMAOConfigXmlElement("colo", "ymsg-configuration"), DefaultSettingValue("")]
        public string MultiColoServers 
        { 
            get 
            { 
                return (string)this["MultiColoServers"];
            } 
            set 
            { 
                this["MultiColoServers"] = value; 
            }
        }

        /// <summary>
        /// Has no XML attribute, so it never reaches the generated configuration. The value "true",
        /// in any letter case, makes ConfigureUsingUrlFeed return at once.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("")]
        public string IgnoreUrlFeed
        {
            get
            {
                return (string)this["IgnoreUrlFeed"];
            }
            set
            {
                this["IgnoreUrlFeed"] = value;
            }
        }

        /// <summary>
        /// Same splitting as MultiColoServersArray, applied to MultiColoHTTPServers.
        /// </summary>
        public string[] MultiColoHTTPServersArray
        {
            get
            {
                if(string.IsNullOrEmpty(MultiColoHTTPServers))
                    return null;

                return MultiColoHTTPServers.Split(new char[] { ',' });
            }
        }

        /// <summary>
        /// Written as &lt;http-colo&gt; elements and filled from the feed's HttpVIP url.
        /// </summary>
        [ApplicationScopedSetting, YMAOConfigXmlElement("http-colo", "ymsg-configuration"), DefaultSettingValue("")]
        public string MultiColoHTTPServers 
        { 
            get 
            { 
                return (string)this["MultiColoHTTPServers"];
            } 
            set 
            { 
                this["MultiColoHTTPServers"] = value; 
            }
        }

        /// <summary>
        /// Read-only and without an XML attribute, so it is seen only by code reading this
        /// property.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("content.messaging.example")]
        public string ContentManagerServer 
        { 
            get 
            { 
                return (string)this["ContentManagerServer"];
            }
        }

        /// <summary>
        /// Parses urls as XML and takes the href of &lt;url&gt; elements whose id is "VIP" or
        /// "HttpVIP"; a later match overrides an earlier one. A list whose id is absent from the
        /// feed becomes empty, clearing that setting. Parsing finishes before anything is assigned.
        /// Malformed XML or a null string is therefore caught and traced, and both settings stay
        /// unchanged. Example: &lt;url id="VIP" href="a.x,b.y"/&gt; sets MultiColoServers to
        /// "a.x,b.y".
        /// </summary>
        public void ConfigureUsingUrlFeed(string urls)
        {
            if (!string.IsNullOrEmpty(IgnoreUrlFeed) && IgnoreUrlFeed.ToLower() == "true")
                return;

            // Process URL Feed
            try
            {
                System.IO.StringReader sr = new System.IO.StringReader(urls);
                System.Xml.XmlReader xr = System.Xml.XmlReader.Create(sr);

                string newMultiColoServers = "";
                string newHttpMultiColoServers = "";

                while (xr.Read())
                {
                    if (xr.NodeType == System.Xml.XmlNodeType.Element && xr.Name == "url")
                    {
                        if (xr["id"] == "VIP")
                        {
                            string data = xr["href"];
                            if (data != null)
                                newMultiColoServers = data;
                        }
                        else if (xr["id"] == "HttpVIP")
                        {
                            string data = xr["href"];
                            if (data != null)
                                newHttpMultiColoServers = data;
                        }
                    }
                }

                // Update the config for raw/firewall connections if new data is found
                bool hasChanged = false;
                // hasChanged records whether either list differs. Only then is the configuration
                // pushed here and the new lists traced.
                if (MultiColoServers != newMultiColoServers)
                {
                    MultiColoServers = newMultiColoServers;
                    hasChanged = true;
                }

                if (MultiColoHTTPServers != newHttpMultiColoServers)
                {
                    MultiColoHTTPServers = newHttpMultiColoServers;
                    hasChanged = true;
                }

                if (hasChanged)
                {
                    UpdateConfig();
                    Trace.WriteLineIf(Shared.OSUtils.TraceSwitch.TraceInfo, String.Format("Pushed server configuration from URL content feed to YMAO. MultiColoServers={0}, MultiColoHTTPServers={1}", newMultiColoServers, newHttpMultiColoServers));
                }
            }
            catch (Exception) 
            {
                Trace.WriteLineIf(Shared.OSUtils.TraceSwitch.TraceError, "Unable to process URL feed.");
            }
        }

        //
        // Enumerations
        //
        public enum YMSGConnectionMode
        {
            /// <summary>
            /// The XML carries the lower-cased names, not these numbers.
            /// </summary>
            Raw = 0,
            Firewall = 1,
            UseProxies = 2
        }
    }

    /// <summary>
    /// Marks a settings property for GenerateConfigXml. ElementName is the tag to write, and
    /// ParentElementName is an optional '&gt;'-separated path of ancestors below &lt;config&gt;.
    /// Both default to empty. An empty parent puts the element directly under &lt;config&gt;, and
    /// an empty element name makes GenerateConfigXml skip the property.
    /// </summary>
    public class YMAOConfigXmlElementAttribute : System.Attribute
    {
        private String _elementName = "";
        private String _parentElementName = "";

        public YMAOConfigXmlElementAttribute(String elementName)
        {
            ElementName = elementName;
        }

        public YMAOConfigXmlElementAttribute(String elementName, String parentElementName) : this(elementName)
        {
            ParentElementName = parentElementName;
        }

        public override string ToString()
        {
            return string.Format("ElementName = \"{0}\", ParentElementName = \"{1}\"", ElementName, ParentElementName);
        }

        public String ElementName
        {
            get
            {
                return _elementName;
            }
            set
            {
                _elementName = value;
            }
        }

        public String ParentElementName
        {
            get
            {
                return _parentElementName;
            }
            set
            {
                _parentElementName = value;
            }
        }
    }
}

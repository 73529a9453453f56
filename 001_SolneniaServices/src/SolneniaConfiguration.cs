using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Security.AccessControl;
using Solnenia.Logging;


namespace Solnenia.Services {
    /// <summary>
    /// Holds one loaded configuration. The static LocalSettings instance is read from the config
    /// file, and Create builds instances from an XML string. The raw XML and owning section are
    /// kept so Update and ToString can rebuild the whole document.
    /// </summary>
    public sealed class SolneniaConfiguration {

        private static SolneniaSection _solneniaSection = null;
        internal string _rawXml;
        internal SolneniaSection _instanceSection;
        private static FileSystemWatcher _watcher = null;
        private static object _impLock = new object();
        private string _installedVersion = "";

        /// <summary>
        /// Default Solnenia Configuration constructor
        /// </summary>
        public SolneniaConfiguration() {

        }

        ~SolneniaConfiguration() {
            DisableFileWatcher();
        }

        /// <summary>
        /// Static contructor for SolneniaConfiguration data
        /// </summary>
        static SolneniaConfiguration() {

        }

        /// <summary>
        /// Static factory method that accepts a valid XML string containing solnenia settings, and returns
        /// an SolneniaConfiguration instance
        /// </summary>
        /// <param name="xml">Xml data to create an instance of an solnenia configuration</param>
        /// <returns>SolneniaConfiguration</returns>
        public static SolneniaConfiguration Create(string xml) {
            // The raw XML and section are attached after deserialization because
            // GetSerializedDocument needs both. An instance built through XmlSerializer alone has
            // neither and cannot be written back.
            SolneniaSection section = SerializeFromXml(xml);
            section.ConfigurationInfo._rawXml = xml;
            section.ConfigurationInfo._instanceSection = section;
            return section.ConfigurationInfo;
        }

        /// <summary>
        /// Loads the file lazily on first access. The check and the read share the lock with
        /// Reset and Init, so a reset between them cannot leave the section null.
        /// </summary>
        public static SolneniaConfiguration LocalSettings {
            get {
                lock (_impLock) {
                    if (_solneniaSection == null)
                        Init();

                    return _solneniaSection.ConfigurationInfo;
                }
            }
        }

        /// <summary>
        /// Clear static singleton instance so config will be reloaded on next access.
        /// </summary>
        public static void Reset() {
            // Does not touch the file. The next LocalSettings read rereads it and returns a new
            // instance, while callers that still hold the old instance keep their stale copy.
            lock (_impLock) {
                _solneniaSection = null;
            }
        }

        /// <summary>
        /// Initialize the static instance by reading the solnenia section from the configuration file
        /// </summary>
        private static void Init() {
            try {
                FileInfo fi;
                // The file read and the swap of the static section share the lock with Update.
                // This keeps a reload from reading a half-written file.
                lock (_impLock) {
                    fi = ServicesUtil.GetConfigFileInfo();
                    StreamReader sr = fi.OpenText();
                    string xml = sr.ReadToEnd();
                    sr.Close();
                    _solneniaSection = SerializeFromXml(xml);
                    _solneniaSection.ConfigurationInfo._rawXml = xml;
                    _solneniaSection.ConfigurationInfo._instanceSection = _solneniaSection;
                    SetupWatcher(fi);
                }
            }
            catch (Exception ex) {
                // Only the message is carried over and the inner exception is dropped, so callers
                // see one generic Exception type for I/O, parse, schema and version errors.
                throw new Exception("Error reading configuration: " + ex.Message);
            }
        }

        /// <summary>
        /// Does the actual deserialization of the xml, and provides some validation.
        /// </summary>
        private static SolneniaSection SerializeFromXml(string xml) {
            XmlDocument dom = new XmlDocument();
            // A null resolver stops LoadXml from fetching external DTDs or entities that the
            // document refers to.
            dom.XmlResolver = null;
            dom.LoadXml(xml);
            SolneniaSection ret;
            // The root is expected to be the whole application config file. The solnenia and
            // solneniaStartup elements must be direct children of it, not the root itself.
            XmlNode solneniaSection = dom.DocumentElement.SelectSingleNode("solnenia");
            if (solneniaSection == null)
                throw new Exception("Config file is invalid, expected solnenia section");

            SolneniaSectionHandler handler = new SolneniaSectionHandler();
            // Parent and context are passed as null because the handler only uses the section
            // node, which it validates against the schema before deserializing.
            ret = (SolneniaSection)handler.Create(null, null, solneniaSection);
            XmlElement startupElement = (XmlElement)dom.DocumentElement.SelectSingleNode("solneniaStartup");
            
            if (startupElement == null)
                throw new Exception("Config file is invalid");

            // InstalledVersion is kept outside the serialized section in the solneniaStartup
            // element, so it is read separately. GetAttribute returns an empty string when the
            // attribute is absent, which the next check rejects.
            string installedVersion = startupElement.GetAttribute("installedVersion");

            if (installedVersion == "" || installedVersion == null)
                throw new Exception("Expected attribute installedVersion");

            ret.ConfigurationInfo.InstalledVersion = installedVersion;
             
            return ret;
        }

        /// <summary>
        /// Setup the file watcher for the configuration file, this is actually depricated at this point, and not needed anymore.
        /// </summary>
        /// <param name="fi"></param>
        private static void SetupWatcher(FileInfo fi) {
        }

        /// <summary>
        /// Disable the file watcher; deprecated, no longer does anything.
        /// </summary>
        private static void DisableFileWatcher() {
        }

        /// <summary>
        /// Handles change event for solnenia config, basically re-initializes the class with the new solnenia settings
        /// </summary>
        /// <param name="sender">required not supported</param>
        /// <param name="e">required not supported</param>
        private static void OnConfigChanged(object sender, FileSystemEventArgs e) {
            try {
                Init();
            }
            catch (Exception ex) {
                try {
                    LogManager.WriteError("Error with config file Watcher: " + ex.ToString());
                }
                catch { }
            }
        }

        /// <summary>
        /// Return a serialized xml document of the currently loaded solnenia configuration, from memory, no writting to file.
        /// </summary>
        /// <returns>Xml Document serialized to string</returns>
        public override string ToString() {
            // Works entirely in memory and does not write the file, but it still throws if the raw
            // XML lacks a solneniaStartup element.
            XmlDocument doc = GetSerializedDocument();
            StringBuilder sb = new StringBuilder();
            StringWriter sw = new StringWriter(sb);
            XmlTextWriter writer = GetMemoryBasedXMLTextWriter(sw);
            WriteToStream(doc, writer);
            sw.Close();
            return sb.ToString();
        }

        /// <summary>
        /// Perform an update to the current solnenia configuration, writing any changes of the static instance to file
        /// </summary>
        public void Update() {
            XmlDocument doc;
            XmlTextWriter writer;

            // Serializing and writing the file both happen under the lock so that Init cannot read
            // the file while it is only partly written.
            lock (_impLock) {
                DisableWatcher();
                doc = GetSerializedDocument();
                writer = GetFileBasedXMLTextWriter(GetSolneniaConfigFileName());
                WriteToStream(doc, writer);
            }
            // Init is called after the lock is released because it takes the same lock itself. It
            // reloads the static instance from the file just written, so this instance is left
            // separate from LocalSettings.
            Init();
        }

        /// <summary>
        /// Helper method to write a serialized document, to a given xml text writer.
        /// </summary>
        /// <param name="doc">Xml doc to write</param>
        /// <param name="w">Writer to output the data</param>
        private void WriteToStream(XmlDocument doc, XmlTextWriter w) {
            w.Formatting = Formatting.Indented;
            w.Indentation = 4;
            doc.WriteTo(w);
            // Closing the writer also closes the file or StringWriter underneath it. Callers must
            // not reuse the writer afterwards.
            w.Close();
        }

        /// <summary>
        /// Initialize XmlTextWriter for file based output
        /// </summary>
        /// <param name="fullName">Path to file</param>
        /// <returns>filled XmlTextWriter</returns>
        private XmlTextWriter GetFileBasedXMLTextWriter(string fullName) {
            // Opening the file this way overwrites the whole file. If serialization fails partway
            // through, the file can be left truncated.
            XmlTextWriter writer = new XmlTextWriter(fullName, Encoding.UTF8);
            return writer;
        }

        /// <summary>
        /// Initialize XmlTextWriter for memory based output
        /// </summary>
        /// <param name="writer">String to write too</param>
        /// <returns>Filled XmlTextWriter</returns>
        private XmlTextWriter GetMemoryBasedXMLTextWriter(TextWriter writer) {
            XmlTextWriter textWriter = new XmlTextWriter(writer);
            return textWriter;
        }

        /// <summary>
        /// Return an xml document serialized from memory of the current solnenia configuration
        /// </summary>
        private XmlDocument GetSerializedDocument() {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            // Starts from the original raw text so that every element outside solnenia and
            // solneniaStartup is written back unchanged.
            doc.LoadXml(_rawXml);

            //Code is weird, the below code is necessary to update the version info for the solnenia install
            //Solnenia install version is not serialized like the rest of the solnenia configuration settings
            XmlElement solneniaStartup = (XmlElement)doc.DocumentElement.SelectSingleNode("solneniaStartup");

            if (solneniaStartup == null) {
                throw new Exception("Config file is invalid");
            }

            // The version is written back by hand because InstalledVersion is marked XmlIgnore and
            // would otherwise be lost.
            solneniaStartup.SetAttribute("installedVersion", InstalledVersion);
 
            XmlElement elem = (XmlElement)doc.DocumentElement.SelectSingleNode("solnenia");
            // The current in-memory section is serialized, including any changes made to the
            // collections since it was loaded.
            XmlSerializer ser = new XmlSerializer(typeof(SolneniaSection));
            StringBuilder content = new StringBuilder();
            using (XmlTextWriter w = new XmlTextWriter(new StringWriter(content))) {
                ser.Serialize(w, _instanceSection);
            }

            XmlDocument newDoc = new XmlDocument();
            newDoc.LoadXml(content.ToString());

            // Only the children of the serialized root are copied, so the solnenia element's own
            // attributes in the raw XML are kept. If there is no solnenia element, elem is null and
            // this line throws.
            elem.InnerXml = newDoc.DocumentElement.InnerXml;
            
            return doc;
        }

        /// <summary>
        /// Return the full path of the solnenia.exe.config file matching the current settings.
        /// Used for file updates.
        /// </summary>
        private string GetSolneniaConfigFileName() {
            string dir = ServicesUtil.GetBaseDirectory();

            // Only an empty string is rejected here. Note that the file name is fixed and may
            // differ from the file that Init read through GetConfigFileInfo.
            if (dir == "") {
                throw new Exception("Path not found");
            }

            FileInfo fi = new FileInfo(Path.Combine(dir, "Solnenia.exe.config"));
            return fi.FullName;
        }

        /// <summary>
        /// Private method to disable the watching file system.
        /// </summary>
        private static void DisableWatcher() {
            if (_watcher != null) {
                _watcher.Dispose();
                _watcher = null;
            }
        }

        /// <summary>
        /// Left out of XML serialization. It is filled from solneniaStartup when loaded and written
        /// back by GetSerializedDocument.
        /// </summary>
        [XmlIgnore]
        public string InstalledVersion {
            get { return _installedVersion; }
            set { _installedVersion = value; }
        }

        private ClientConnectionCollection _clientConnections;

        /// <summary>
        /// Each list property creates an empty collection on first read, so callers can add to it
        /// without a null check, and an absent element deserializes as an empty list.
        /// </summary>
        [XmlArray("clientConnections")]
        [XmlArrayItem("add", typeof(ClientConnectionSettings))]
        public ClientConnectionCollection ClientConnections {
            get {
                if (_clientConnections == null) {
                    _clientConnections = new ClientConnectionCollection();
                }
                return _clientConnections;
            }
            set { _clientConnections = value; }
        }

        private UpdaterConfiguration _updater;

        /// <summary>
        /// Extraneous xml settings used by the updater, to run the update variabant use the Updater package
        /// </summary>
        [XmlElement("updaterConfiguration")]
        public UpdaterConfiguration Updater {
            get {
                if (_updater == null) {
                    _updater = new UpdaterConfiguration();
                }
                return _updater;
            }
            set {
                _updater = value;
            }
        }

        private SubscriptionCollection _serviceSubscriptions;

        /// <summary>
        /// Array of service subscriptions, representing sql2 services
        /// </summary>
        [XmlArray("serviceSubscriptions")]
        [XmlArrayItem("add", typeof(SubscriptionSettings))]
        public SubscriptionCollection ServiceSubscriptions {
            get {
                if (_serviceSubscriptions == null) {
                    _serviceSubscriptions = new SubscriptionCollection();
                }
                return _serviceSubscriptions;
            }
            set {
                _serviceSubscriptions = value;
            }
        }

        private SubscriptionCollection _moduleSubscriptions;

        /// <summary>
        /// Array of module subscriptions, representing executable modules to run.
        /// </summary>
        [XmlArray("moduleSubscriptions")]
        [XmlArrayItem("add", typeof(SubscriptionSettings))]
        public SubscriptionCollection ModuleSubscriptions {
            get {
                if (_moduleSubscriptions == null) {
                    _moduleSubscriptions = new SubscriptionCollection();
                }
                return _moduleSubscriptions;
            }
            set {
                _moduleSubscriptions = value;
            }
        }

        private ServersCollection _monitoredServers;

        /// <summary>
        /// An array of servers we will be monitoring cpu, memory, and disk space for
        /// </summary>
        [XmlArray("monitoredServers")]
        [XmlArrayItem("add", typeof(ServerSettings))]
        public ServersCollection MonitoredServers {
            get {
                if (_monitoredServers == null) {
                    _monitoredServers = new ServersCollection();
                }
                return _monitoredServers;
            }
            set {
                _monitoredServers = value;
            }
        }

        private DatabaseCollection _databases;

        /// <summary>
        /// Array representing the available databases to query against
        /// </summary>
        [XmlArray("databases")]
        [XmlArrayItem("add", typeof(DatabaseSettings))]
        public DatabaseCollection Databases {
            get {
                if (_databases == null) {
                    _databases = new DatabaseCollection();
                }
                return _databases;
            }
            set {
                _databases = value;
            }
        }

        private SettingGroupCollection _settingGroups;

        /// <summary>
        /// SettingGroups are a way for Solnenia plugin modules to define their own settings to be picked
        /// up from the host application, apart from the solnenia configuration vars.
        /// </summary>
        [XmlArray("settingGroups")]
        [XmlArrayItem("settingGroup", typeof(SettingGroup))]
        public SettingGroupCollection SettingGroups {
            get {
                if (_settingGroups == null) {
                    _settingGroups = new SettingGroupCollection();
                }
                return _settingGroups;
            }
            set {
                _settingGroups = value;
            }
        }
    }

    public sealed class SettingGroup {
        private string _name;

        [XmlAttribute("name")]
        public string Name {
            get { return _name; }
            set { _name = value; }
        }

        private SettingItemCollection _items;

        [XmlArray("items")]
        [XmlArrayItem("add", typeof(SettingItem))]
        public SettingItemCollection Items {
            get {
                if (_items == null) {
                    _items = new SettingItemCollection();
                }
                return _items;
            }
            set { _items = value; }
        }
    }

    public sealed class SettingItem {
        private string _name;

        [XmlAttribute("name")]
        public string Name {
            get { return _name; }
            set { _name = value; }
        }

        private string _value;

        [XmlAttribute("value")]
        public string Value {
            get {
                // An empty or missing value falls back to DefaultValue, so setting an empty string
                // cannot clear a setting and hide its default.
                if (_value == "" || _value == null) {
                    return _defaultValue;
                }
                return _value;
            }
            set { _value = value; }
        }

        private string _defaultValue = "";

        [XmlAttribute("defaultValue")]
        public string DefaultValue {
            get { return _defaultValue; }
            set { _defaultValue = value; }
        }

        public SettingItem() {

        }

        public SettingItem(string name, string value) {
            _name = name;
            _value = value;
        }
    }

    public sealed class DatabaseSettings {
        private string _name;

        [XmlAttribute("name")]
        public string Name {
            get { return _name; }
            set { _name = value; }
        }

        private string _database;

        [XmlAttribute("database")]
        public string Database {
            get { return _database; }
            set { _database = value; }
        }

        private string _server;

        [XmlAttribute("server")]
        public string Server {
            get { return _server; }
            set { _server = value; }
        }
    }

    public sealed class SubscriptionSettings {
        private string _name;

        [XmlAttribute("name")]
        public string Name {
            get { return _name; }
            set { _name = value; }
        }

        private string _installedVersion;

        [XmlAttribute("installedVersion")]
        public string InstalledVersion {
            get { return _installedVersion; }
            set { _installedVersion = value; }
        }

        private int _port;

        [XmlAttribute("port")]
        public int Port {
            get { return _port; }
            set { _port = value; }
        }

        private string _displayName;

        [XmlAttribute("displayName")]
        public string DisplayName {
            get { return _displayName; }
            set { _displayName = value; }
        }

        /// <summary>
        /// Defaults to true when the autoUpdate attribute is absent.
        /// </summary>
        private bool _autoUpdate = true;

        [XmlAttribute("autoUpdate")]
        public bool AutoUpdate {
            get { return _autoUpdate; }
            set { _autoUpdate = value; }
        }
    }

    public sealed class ClientConnectionSettings {
        private string _name;

        [XmlAttribute("name")]
        public string Name {
            get { return _name; }
            set { _name = value; }
        }

        private string _url;

        [XmlAttribute("url")]
        public string Url {
            get { return _url; }
            set { _url = value; }
        }

        /// <summary>
        /// Defaults to 80 when the port attribute is absent.
        /// </summary>
        private int _port = 80;

        [XmlAttribute("port")]
        public int Port {
            get { return _port; }
            set { _port = value; }
        }

    }

    public sealed class UpdaterConfiguration {
        private bool _useValidation;

        [XmlAttribute("useValidation")]
        public bool UseValidation {
            get { return _useValidation; }
            set { _useValidation = value; }
        }

        private string _updateLocation;

        [XmlAttribute("updateLocation")]
        public string UpdateLocation {
            get {
                return _updateLocation;
            }
            set { _updateLocation = value; }
        }

        private PollingType _pollingType = PollingType.Minutes;

        [XmlAttribute("pollingType")]
        public PollingType PollingType {
            get { return _pollingType; }
            set { _pollingType = value; }
        }

        /// <summary>
        /// Kept as a string. For example, the defaults mean polling every 2 minutes.
        /// </summary>
        private string _pollingValue = "2";

        [XmlAttribute("pollingValue")]
        public string PollingValue {
            get { return _pollingValue; }
            set { _pollingValue = value; }
        }

        private string _updateHash = "";

        [XmlAttribute("updateHash")]
        public string UpdateHash {
            get { return _updateHash; }
            set { _updateHash = value; }
        }

        private string _baseDirectory;

        public string ServerManifestFile {
            get {
                return UpdateLocation + "/SolneniaManifest.xml";
            }
        }

        public string ServerManifestFileDestination {
            get {
                return Path.Combine(BaseDirectory, "srv.tmp");
            }
        }

        public string BaseDirectory {
            get {
                // The base directory is looked up once and cached. An empty result is looked up
                // again on the next read.
                if (string.IsNullOrEmpty(_baseDirectory)) {
                    _baseDirectory = ServicesUtil.GetBaseDirectory();
                }
                return _baseDirectory;
            }
        }

        public string TempDirectory {
            get {
                return Path.Combine(BaseDirectory, "updaterTemp");
            }
        }
    }

    /// <summary>
    /// Keyed collections are built on ReadOnlyCollection so callers cannot insert through IList.
    /// They change only through these Add, Remove and Clear methods, which enforce unique names.
    /// Names are compared by ordinal string equality, and lookups scan the list in order.
    /// </summary>
    public sealed class SettingItemCollection : ReadOnlyCollection<SettingItem> {
        public SettingItemCollection()
            : base(new List<SettingItem>()) {

        }

        public void Add(string name, string value) {
            SettingItem item = new SettingItem(name, value);
            this.Add(item);
        }

        public void Add(SettingItem item) {
            // Duplicate names throw. This also applies during deserialization, so a config file
            // with a repeated name fails to load.
            if (this.ContainsKey(item.Name)) {
                throw new Exception("Setting name " + item.Name + " already in collection");
            }
            Items.Add(item);
        }

        public void Clear() {
            Items.Clear();
        }

        /// <summary>
        /// A missing key throws KeyNotFoundException from GetItemByKey.
        /// </summary>
        public void Remove(string key) {
            SettingItem item = GetItemByKey(key);
            Items.Remove(item);
        }

        /// <summary>
        /// Getting a missing key returns null instead of throwing, and setting a missing key adds
        /// it. A present item with an empty value returns its DefaultValue.
        /// </summary>
        public string this[string key] {
            get {
                foreach (SettingItem item in Items) {
                    if (item.Name == key)
                        return item.Value;
                }
                return null;
            }
            set {
                foreach (SettingItem item in Items) {
                    if (item.Name == key) {
                        item.Value = value;
                        return;
                    }
                }
                this.Add(key, value);
            }
        }

        private SettingItem GetItemByKey(string key) {
            foreach (SettingItem item in Items) {
                if (item.Name == key)
                    return item;
            }
            throw new KeyNotFoundException("Key " + key + " not found");
        }

        public bool ContainsKey(string key) {
            foreach (SettingItem item in Items) {
                if (item.Name == key) {
                    return true;
                }
            }

            return false;
        }
    }

    public sealed class SettingGroupCollection : ReadOnlyCollection<SettingGroup> {
        public SettingGroupCollection()
            : base(new List<SettingGroup>()) {

        }

        public void Add(SettingGroup item) {
            if (this.ContainsKey(item.Name)) {
                throw new Exception("Group name " + item.Name + " already in collection");
            }
            Items.Add(item);
        }

        public void Clear() {
            Items.Clear();
        }

        public void Remove(string key) {
            SettingGroup item = GetItemByKey(key);
            Items.Remove(item);
        }

        /// <summary>
        /// A missing group does not throw. It returns a new unnamed group that is not added, so any
        /// changes made to that group are lost.
        /// </summary>
        public SettingGroup this[string key] {
            get {
                return GetItemByKey(key);
            }
        }

        private SettingGroup GetItemByKey(string key) {
            foreach (SettingGroup item in Items) {
                if (item.Name == key)
                    return item;
            }
            return new SettingGroup();
        }

        public bool ContainsKey(string key) {
            foreach (SettingGroup item in Items) {
                if (item.Name == key) {
                    return true;
                }
            }

            return false;
        }
    }

    public sealed class SubscriptionCollection : ReadOnlyCollection<SubscriptionSettings> {
        public SubscriptionCollection()
            : base(new List<SubscriptionSettings>()) {

        }

        public void Add(SubscriptionSettings item) {
            if (this.ContainsKey(item.Name)) {
                throw new Exception("Subscription name " + item.Name + " already in collection");
            }
            Items.Add(item);
        }

        public void Clear() {
            Items.Clear();
        }

        public void Remove(string key) {
            SubscriptionSettings item = GetItemByKey(key);
            Items.Remove(item);
        }

        /// <summary>
        /// A missing name throws KeyNotFoundException.
        /// </summary>
        public SubscriptionSettings this[string key] {
            get {
                return GetItemByKey(key);
            }
        }

        private SubscriptionSettings GetItemByKey(string key) {
            foreach (SubscriptionSettings item in Items) {
                if (item.Name == key)
                    return item;
            }
            throw new KeyNotFoundException("Key " + key + " not found");
        }

        public bool ContainsKey(string key) {
            foreach (SubscriptionSettings item in Items) {
                if (item.Name == key) {
                    return true;
                }
            }

            return false;
        }
    }

    public sealed class ServersCollection : ReadOnlyCollection<ServerSettings> {
        public ServersCollection() : base(new List<ServerSettings>()) {
        
        }

        public void Add(ServerSettings item) {
            if (this.ContainsKey(item.Name)) {
                throw new Exception("Server name " + item.Name + " already in collection");
            }
            Items.Add(item);
        }

        public void Clear() {
            Items.Clear();
        }

        public void Remove(string key) {
            ServerSettings item = GetItemByKey(key);
            Items.Remove(item);
        }

        public ServerSettings this[string key] {
            get {
                return GetItemByKey(key);
            }
        }

        private ServerSettings GetItemByKey(string key) {
            foreach (ServerSettings item in Items) {
                if (item.Name == key)
                    return item;
            }
            throw new KeyNotFoundException("Key " + key + " not found");
        }

        public bool ContainsKey(string key) {
            foreach (ServerSettings item in Items) {
                if (item.Name == key) {
                    return true;
                }
            }

            return false;
        }
    }

    public sealed class ClientConnectionCollection : ReadOnlyCollection<ClientConnectionSettings> {
        public ClientConnectionCollection()
            : base(new List<ClientConnectionSettings>()) {

        }

        public void Add(ClientConnectionSettings item) {
            if (this.ContainsKey(item.Name)) {
                throw new Exception("Connection name " + item.Name + " already in collection");
            }
            Items.Add(item);
        }

        public void Clear() {
            Items.Clear();
        }

        public void Remove(string key) {
            ClientConnectionSettings item = GetItemByKey(key);
            Items.Remove(item);
        }

        public ClientConnectionSettings this[string key] {
            get {
                return GetItemByKey(key);
            }
        }

        private ClientConnectionSettings GetItemByKey(string key) {
            foreach (ClientConnectionSettings item in Items) {
                if (item.Name == key)
                    return item;
            }
            throw new KeyNotFoundException("Key " + key + " not found");
        }

        public bool ContainsKey(string key) {
            foreach (ClientConnectionSettings item in Items) {
                if (item.Name == key) {
                    return true;
                }
            }

            return false;
        }
    }

    public sealed class DatabaseCollection : ReadOnlyCollection<DatabaseSettings> {
        public DatabaseCollection()
            : base(new List<DatabaseSettings>()) {

        }

        public void Add(DatabaseSettings item) {
            if (this.ContainsKey(item.Name)) {
                throw new Exception("Database name " + item.Name + " already in collection");
            }
            Items.Add(item);
        }

        public void Clear() {
            Items.Clear();
        }

        public void Remove(string key) {
            DatabaseSettings item = GetItemByKey(key);
            Items.Remove(item);
        }

        public DatabaseSettings this[string key] {
            get {
                return GetItemByKey(key);
            }
        }

        private DatabaseSettings GetItemByKey(string key) {
            foreach (DatabaseSettings item in Items) {
                if (item.Name == key)
                    return item;
            }
            throw new KeyNotFoundException("Key " + key + " not found");
        }

        public bool ContainsKey(string key) {
            foreach (DatabaseSettings item in Items) {
                if (item.Name == key) {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Checks the section against the schema embedded in the assembly before deserializing.
    /// Validation state is kept in fields, so each instance should be used for only one Create
    /// call.
    /// </summary>
    class SolneniaSectionHandler : IConfigurationSectionHandler {

        public object Create(Object parent, Object configContext, XmlNode section) {
            XmlSerializer ser = null;

            ser = new XmlSerializer(typeof(SolneniaSection));

            ValidateConfiguration(section);

            SolneniaSection info = (SolneniaSection)ser.Deserialize(new XmlNodeReader(section));
            
          
            return info;
        }

        private bool _isValidDocument = true;
        private string _schemaErrors = "";
        private StringBuilder _sb = new StringBuilder(1000);

        private void ValidateConfiguration(XmlNode section) {
            if (section == null) {
                throw new ConfigurationException("The configuration section passed within the SolneniaConfigurationHandler class was null; this is an unrecoverable error, there must be a configuration file defined.", section);
            }

            // Validates a fresh copy of the section's outer XML, so the schema sees the solnenia
            // element as its root.
            XmlValidatingReader readerWithSchema = new XmlValidatingReader(new XmlTextReader(new StringReader(section.OuterXml)));

            // The resource name must match the assembly's default namespace and the xsd file name.
            // If it does not, the stream is null and validation throws.
            using (Stream stm = Assembly.GetExecutingAssembly().GetManifestResourceStream("Solnenia.Services.SolneniaConfigurationSchema.xsd")) {
                using (StreamReader rdr = new StreamReader(stm)) {
                    readerWithSchema.ValidationEventHandler += new ValidationEventHandler(ValidationCallBack);
                    readerWithSchema.Schemas.Add(System.Xml.Schema.XmlSchema.Read(new XmlTextReader(rdr), null));
                    
                    readerWithSchema.ValidationType = ValidationType.Schema;

                    // The whole document is read only to raise validation events. Errors are
                    // collected so that all of them are reported in one exception.
                    while (readerWithSchema.Read()) { }

                    if (!_isValidDocument) {
                        _schemaErrors = _sb.ToString();
                        throw new ConfigurationException("Configuration file malformed: " + _schemaErrors);
                    }
                }
            }
        }

        private void ValidationCallBack(object sender, ValidationEventArgs args) {
            // Warnings are ignored. Only errors mark the document invalid.
            if (args.Severity == XmlSeverityType.Error) {
                _isValidDocument = false;
                _sb.Append(args.Message + Environment.NewLine);
            }
        }
    }
}

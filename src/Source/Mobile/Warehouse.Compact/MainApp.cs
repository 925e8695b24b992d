/*
 * Holds process-wide client state: the current user and warehouse with their change events, the
 * selected app instance, the client configuration and the storage paths. Startup takes two steps.
 * StartupInitializeFirst creates the storage folders and reads Configuration.xml, recording
 * failures in LastError instead of throwing. StartupInitialize then turns LastError into a result
 * and flags an exit when storage is missing. SelectApp opens a database by fetching
 * Environment.xml from the server if needed, loading the environment and starting the exchange and
 * update checks. ClientConfiguration and ConfigSection read XML settings with null-tolerant
 * lookups, and DebugPanelListener watches a loopback port for a debug panel.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Preferences;

using Alnotor.Barcoding;
using Alnotor.CompactForms;
using Alnotor.Infrastructure;
using Alnotor.Warehouse.Compact.Controls;
using Alnotor.Warehouse.Compact.Services;

namespace Alnotor.Warehouse.Compact
{
    public static class MainApp
    {
        static User _currentUser;
        static Warehouse _currentWarehouse;
        static bool _scannerWasOn;

        public static event EventHandler CurrentUserChanged;
        public static event EventHandler CurrentWarehouseChanged;

        public static Context Context { get; set; }
        public static AppInstanceInfo CurrentApp { get; set; }
        public static string ApplicationId { get; set; }
        /// <summary>
        /// Built with no file, so it holds an empty &lt;configuration&gt; root. Lookups made before
        /// startup return null or false instead of failing.
        /// </summary>
        public static ClientConfiguration Configuration { get; private set; } = new ClientConfiguration(null);
        public static DebugPanelListener Debugger { get; private set; }
        public static bool ShowBottomPanel { get; set; } = true;
        public static bool IsIntentWithDocument { get; set; }
        internal static string LastError { get; set; }

        public static string LaunchDirectory => PathConfiguration.MainPath;
        /// <summary>
        /// False when the section or attribute is missing or does not parse as a bool.
        /// </summary>
        public static bool IsDebug => Configuration["android"].GetBoolean("debug");
        public static bool EndAppFlag => FormStack.Session.GetBoolean("EndApp");
        public static bool ChangeAppFlag => FormStack.Session.GetBoolean("ChangeApp");

        public static string ProgramVersion
        {
            get
            {
                // Falls back to Common.Context when Context has not been set.
                var ctx = Context ?? Common.Context;
                return ctx.PackageManager.GetPackageInfo(ctx.PackageName, (PackageInfoFlags)0).VersionName;
            }
        }

        public static User CurrentUser
        {
            get => _currentUser;
            set
            {
                _currentUser = value;
                // Raised on every set, even when the value is unchanged. The sender is null
                // because the class is static.
                CurrentUserChanged?.Invoke(null, EventArgs.Empty);
            }
        }

        public static Warehouse CurrentWarehouse
        {
            get => _currentWarehouse;
            set
            {
                _currentWarehouse = value;
                CurrentWarehouseChanged?.Invoke(null, EventArgs.Empty);
            }
        }

        public static Warehouse CurrentWarehouseWithNull => _currentWarehouse;

        public static string CurrentWarehouseId => _currentWarehouse?.Id;

        /// <summary>
        /// With no user or an empty group name, the first group is used. Otherwise the match
        /// ignores case, so "admins" finds "Admins". The result is null when nothing matches.
        /// </summary>
        public static Group CurrentGroup
        {
            get
            {
                var name = _currentUser?.Group;
                if (string.IsNullOrEmpty(name))
                {
                    return Environment.Groups.FirstOrDefault();
                }
                return Environment.Groups.FirstOrDefault(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase));
            }
        }

        public static void InitLogger(Context ctx)
        {
            try
            {
                // Sets the path only when it is still empty. StartupInitializeFirst, by contrast,
                // always overwrites it.
                if (string.IsNullOrEmpty(PathConfiguration.MainPath))
                {
                    PathConfiguration.MainPath = ctx.GetExternalFilesDir(null).AbsolutePath + "/MobileSMARTS";
                }
                Directory.CreateDirectory(Path.Combine(PathConfiguration.MainPath, "Log"));
            }
            catch (Exception ex)
            {
                // File logging needs MainPath, so a failure here may reach only logcat.
                Log.Write("InitLogger", ex);
            }
        }

        public static Task StartupInitializeFirst(Activity activity)
        {
            try
            {
                // Overwritten on every call, even if InitLogger already set it.
                PathConfiguration.MainPath = activity.GetExternalFilesDir(null).AbsolutePath + "/MobileSMARTS";
                // CreateDirectory does nothing for folders that already exist.
                foreach (var dir in new[] { "Apps", "Documents", "Log", "Updates" })
                {
                    Directory.CreateDirectory(Path.Combine(PathConfiguration.MainPath, dir));
                }
                Log.Write("Mobile SMARTS " + ProgramVersion + " started", Log.LogType.Info);
            }
            catch (Exception ex)
            {
                // A storage failure stops startup here, so the configuration is not read. Callers
                // learn of the failure only through StartupInitialize.
                LastError = LR.Get("The storage is not available: ") + ex.Message;
                Log.Write("StartupInitializeFirst", ex);
                return Task.CompletedTask;
            }
            try
            {
                // A missing file yields an empty configuration, so only an unreadable or malformed
                // file throws. After a failure, Configuration keeps its previous value.
                Configuration = new ClientConfiguration(Path.Combine(PathConfiguration.MainPath, "Configuration.xml"));
            }
            catch (Exception ex)
            {
                LastError = LR.Get("The client configuration cannot be read: ") + ex.Message;
                Log.Write("Configuration.xml", ex);
            }
            // A missing or non-numeric port makes int.Parse throw inside the listener's
            // constructor, where the error is logged.
            if (IsDebug)
            {
                Debugger = new DebugPanelListener(Configuration["android"]["debugPort"]);
            }
            return Task.CompletedTask;
        }

        public static bool StartupInitialize()
        {
            // No recorded error means startup succeeded.
            if (LastError == null)
            {
                return true;
            }
            // Only missing storage sets "startupExit". A configuration error returns false without
            // it.
            if (string.IsNullOrEmpty(PathConfiguration.MainPath) || !Directory.Exists(PathConfiguration.MainPath))
            {
                FormStack.Session["startupExit"] = true;
            }
            return false;
        }

        static AppInstanceInfo FindApp(string id)
        {
            return AppInstanceInfo.SearchEarlyConnectedApps(true)?.FindById(id);
        }

        public static AppInstanceInfo GetAppInfo()
        {
            var session = FormStack.Session;
            var id = session.GetString("AppId");
            // An app is restored only for quick or intent runs that carry an AppId. Any other run
            // returns null.
            if (string.IsNullOrEmpty(id) || !(session.GetBoolean("QuickRun") || session.GetBoolean("IntentRun")))
            {
                return null;
            }
            return FindApp(id);
        }

        public static AppInstanceInfo RefreshAppInfo(AppInstanceInfo info, bool fromServer)
        {
            // Returns the freshly found entry with the same id, or the given info when none is
            // found.
            return FindApp(info.Id) ?? info;
        }

        public static void SelectApp(AppInstanceInfo info, System.Action<bool> callback, bool quick)
        {
            CurrentApp = info;
            ApplicationId = info.Id;
            bool opened;
            try
            {
                DocumentStorage.DocumentsPath = info.GetDocumentsPath();
                var envFile = Path.Combine(info.ConfigurationPath, "Environment.xml");
                // The server is asked when its address is known and either this is a full open or
                // no local Environment.xml exists. A quick open that has a local copy skips the
                // network.
                if (!string.IsNullOrEmpty(info.MSServerAddress) && (!quick || !File.Exists(envFile)))
                {
                    FetchEnvironment(info, envFile);
                }
                Environment.Load(info.ConfigurationPath);
                opened = true;
                // LastError is cleared only on a successful open.
                LastError = null;
            }
            catch (Exception ex)
            {
                Log.Write("SelectApp " + info.Id, ex);
                LastError = string.Format(LR.Get("The database \"{0}\" cannot be opened: {1}"), info.Name, ex.Message);
                opened = false;
            }

            // Thrown outside the try, so it reaches the caller and the callback is not invoked.
            if (opened && Environment.AuthRequired && BarcodeLoginForm.FindForceAuthUser() == null)
            {
                throw new UnauthorizedAccessException();
            }

            if (opened)
            {
                // The exchange service is checked on every successful open. Updates are checked
                // only on a full open.
                ExchangeIntentService.CheckStart();
                if (!quick)
                {
                    CheckUpdate.CheckForUpdates(false);
                }
            }
            // False on failure, when LastError holds the message.
            callback?.Invoke(opened);
        }

        static void FetchEnvironment(AppInstanceInfo info, string envFile)
        {
            try
            {
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
                {
                    var data = client.GetByteArrayAsync("http://" + info.MSServerAddress + "/" + info.Id + "/Environment.xml").Result;
                    Directory.CreateDirectory(info.ConfigurationPath);
                    File.WriteAllBytes(envFile, data);
                }
            }
            catch (Exception ex)
            {
                Log.Write("Environment.xml from " + info.MSServerAddress, ex, Log.LogType.Warning);
                // A failed download is tolerated when a local copy exists. Otherwise the
                // IOException is caught by SelectApp and stored in LastError.
                if (!File.Exists(envFile))
                {
                    throw new IOException(LR.Get("The server is not available"), ex);
                }
            }
        }

        public static void ProcessLogin()
        {
            FormStack.OwnerForm.ProcessLogin();
        }

        public static void DeinitializeAllDataAndServices()
        {
            // The fields are cleared directly, so the change events are not raised.
            _currentUser = null;
            _currentWarehouse = null;
            ActionSession.ActiveSession = null;
            ExchangeIntentService.Stop();
        }

        public static void RegisterDeviceId()
        {
            var prefs = PreferenceManager.GetDefaultSharedPreferences(Context ?? Common.Context);
            // Generated only once: 32 hex digits without hyphens, the "N" format. Later calls keep
            // the stored value.
            if (!prefs.Contains("DeviceId"))
            {
                prefs.Edit().PutString("DeviceId", Guid.NewGuid().ToString("N")).Commit();
            }
        }

        public static void NotifyFileChanged(string path)
        {
            try
            {
                var intent = new Intent("android.intent.action.MEDIA_SCANNER_SCAN_FILE", Android.Net.Uri.Parse("file://" + path));
                (Context ?? Common.Context).SendBroadcast(intent);
            }
            catch (Exception ex)
            {
                Log.Write("NotifyFileChanged", ex);
            }
        }

        public static void NotifyDirChanged(string path)
        {
            if (Directory.Exists(path))
            {
                // Covers every file in every subfolder. A folder that does not exist is ignored.
                foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
                {
                    NotifyFileChanged(file);
                }
            }
        }

        public static void Pause()
        {
            // Records whether a BarcodeScanner was on before turning it off. Any other scanner
            // type counts as off. Resume turns the scanner back on only in the first case.
            _scannerWasOn = CommonDevice.Current?.Scanner is BarcodeScanner bs && bs.IsTurnedOn;
            CommonDevice.Current?.TurnOffScanner();
        }

        public static void Resume()
        {
            if (_scannerWasOn)
            {
                CommonDevice.Current?.TurnOnScanner();
            }
        }

        public static void UpdateBTScannerStatus()
        {
            BottomBar.SetExternalScanner(Preferences.PreferenceUtils.Instance.ExternalScannerEnabled);
        }
    }

    public class ClientConfiguration
    {
        readonly XDocument _document;

        public ClientConfiguration(string fileName)
        {
            FileName = fileName;
            // A null name or missing file yields an empty document with a "configuration" root. An
            // existing file is loaded and throws if it is not valid XML.
            _document = fileName != null && File.Exists(fileName) ? XDocument.Load(fileName) : new XDocument(new XElement("configuration"));
        }

        public string FileName { get; }

        /// <summary>
        /// Always returns a ConfigSection. A missing element becomes a null element, which
        /// ConfigSection handles.
        /// </summary>
        public ConfigSection this[string section] => new ConfigSection(_document.Root.Element(section));

        public ConfigSection AppSettings => this["appSettings"];

        public void SaveDocument()
        {
            // Does nothing for a configuration built without a file name.
            if (FileName != null)
            {
                _document.Save(FileName);
            }
        }
    }

    public class ConfigSection
    {
        readonly XElement _element;

        public ConfigSection(XElement element)
        {
            _element = element;
        }

        /// <summary>
        /// Null when the section or the attribute is missing.
        /// </summary>
        public string this[string attribute] => _element?.Attribute(attribute)?.Value;

        public bool GetBoolean(string attribute, bool def = false)
        {
            // bool.TryParse ignores case, so "True" gives true. "1", an empty value or a missing
            // attribute gives def.
            return bool.TryParse(this[attribute], out var value) ? value : def;
        }
    }

    public class DebugPanelListener : IDisposable
    {
        readonly TcpListener _listener;

        public DebugPanelListener(string port)
        {
            try
            {
                // Listens on loopback only. If the port does not parse or cannot be opened, the
                // exception is logged and no thread is started.
                _listener = new TcpListener(System.Net.IPAddress.Loopback, int.Parse(port));
                _listener.Start();
                new Thread(Listen) { IsBackground = true }.Start();
            }
            catch (Exception ex)
            {
                Log.Write("Debug panel listener on port " + port, ex, Log.LogType.Warning);
            }
        }

        public bool IsPanelConnected { get; private set; }

        void Listen()
        {
            try
            {
                // Serves one client at a time. The flag stays true from accept until that client
                // closes or its stream fails.
                while (true)
                {
                    using (var client = _listener.AcceptTcpClient())
                    {
                        IsPanelConnected = true;
                        var buffer = new byte[1024];
                        var stream = client.GetStream();
                        try
                        {
                            // Incoming data is read and discarded. The loop only detects when the
                            // panel disconnects.
                            while (stream.Read(buffer, 0, buffer.Length) > 0)
                            {
                            }
                        }
                        catch (IOException)
                        {
                        }
                        IsPanelConnected = false;
                    }
                }
            }
            catch (Exception)
            {
                // Any other exception, including the one AcceptTcpClient throws once Dispose stops
                // the listener, ends the thread with the flag cleared.
                IsPanelConnected = false;
            }
        }

        public void Dispose()
        {
            _listener?.Stop();
        }
    }
}

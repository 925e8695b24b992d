// Stand-in: Android.Content, Android.Content.PM, Android.Content.Res (not the real Android bindings).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.StandIn;

namespace Android.Content
{
    public class Context : Java.Lang.Object
    {
        public const string AlarmService = "alarm", WifiService = "wifi", DevicePolicyService = "device_policy";
        static readonly Dictionary<string, Java.Lang.Object> services = new Dictionary<string, Java.Lang.Object>();

        public Context ApplicationContext => App.Application.Context;
        public string PackageName => Device.Package;
        public PackageManager PackageManager { get; } = new PackageManager();
        public Resources Resources { get; } = new Resources();
        public AssetManager Assets { get; } = new AssetManager();
        public Resources.Theme Theme { get; } = new Resources.Theme();
        public Looper MainLooper => Looper.MainLooper;
        public Java.IO.File GetExternalFilesDir(string type) => new Java.IO.File(Device.Dir("Android", "data", Device.Package, "files", type ?? ""));

        public Java.Lang.Object GetSystemService(string name)
        {
            lock (services)
            {
                return services.TryGetValue(name, out var s) ? s : services[name] = name switch
                {
                    AlarmService => new App.AlarmManager(),
                    DevicePolicyService => new App.Admin.DevicePolicyManager(),
                    WifiService => new Net.Wifi.WifiManager(),
                    _ => null
                };
            }
        }

        /// <summary>
        /// Does nothing here; Android applies the theme to the context.
        /// </summary>
        public void SetTheme(int resId) { }
        public void StartActivity(Intent intent) => Device.StartActivity(intent);
        public void SendBroadcast(Intent intent) => Device.SendBroadcast(intent);
        /// <summary>
        /// receiverPermission is ignored, so every matching receiver gets the intent.
        /// </summary>
        public void SendBroadcast(Intent intent, string receiverPermission) => Device.SendBroadcast(intent);
        public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter) => Device.Register(this, receiver, filter);
        public void UnregisterReceiver(BroadcastReceiver receiver) => Device.Register(null, receiver, null);
        public ComponentName StartService(Intent service) => Device.StartService(service);
        public ComponentName StartForegroundService(Intent service) => Device.StartService(service);
        public bool StopService(Intent service) => Device.StopService(service);
        public bool BindService(Intent service, IServiceConnection conn, Bind flags) => Device.BindService(service, conn);
        public void UnbindService(IServiceConnection conn) { }
        /// <summary>
        /// Only names listed in the device's permissions.txt count as granted, so even normal
        /// permissions that Android grants at install read as denied here.
        /// </summary>
        public Permission CheckSelfPermission(string permission) => Device.Lines("permissions.txt").Contains(permission) ? Permission.Granted : Permission.Denied;
    }

    [Flags]
    public enum ActivityFlags
    {
        GrantReadUriPermission = 1, NewTask = 0x10000000, SingleTop = 0x20000000
    }

    public enum Bind
    {
        AutoCreate = 1
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionMain = "android.intent.action.MAIN", ActionView = "android.intent.action.VIEW",
            ActionSend = "android.intent.action.SEND", ActionSendMultiple = "android.intent.action.SEND_MULTIPLE", ActionScreenOn = "android.intent.action.SCREEN_ON",
            ActionScreenOff = "android.intent.action.SCREEN_OFF", ActionBootCompleted = "android.intent.action.BOOT_COMPLETED",
            CategoryDefault = "android.intent.category.DEFAULT", CategoryLauncher = "android.intent.category.LAUNCHER",
            CategoryBrowsable = "android.intent.category.BROWSABLE", ExtraText = "android.intent.extra.TEXT",
            ExtraSubject = "android.intent.extra.SUBJECT", ExtraStream = "android.intent.extra.STREAM";

        readonly Bundle extras = new Bundle();
        internal Type ComponentType;

        public Intent() { }
        public Intent(string action) => Action = action;
        public Intent(string action, Net.Uri uri) => (Action, Data) = (action, uri);
        public Intent(Context context, Type type) => (Component, ComponentType) = (new ComponentName(Device.Package, type.FullName), type);

        /// <summary>
        /// Copies action, data, type, component, package and extras but not Flags, which Android's
        /// copy constructor also keeps.
        /// </summary>
        public Intent(Intent o)
        {
            (Action, Data, Type, Component, ComponentType, Package) = (o.Action, o.Data, o.Type, o.Component, o.ComponentType, o.Package);
            foreach (var kv in o.extras.Map)
            {
                Put(kv.Key, kv.Value);
            }
        }

        public string Action { get; set; }
        public Net.Uri Data { get; private set; }
        public string DataString => Data?.ToString();
        public string Type { get; private set; }
        public ComponentName Component { get; private set; }
        internal string Package { get; private set; }
        public Bundle Extras => extras.Map.Count == 0 ? null : extras;
        public bool HasExtra(string name) => extras.ContainsKey(name);
        public Intent PutExtra(string name, string value) => Put(name, value);
        public Intent PutExtra(string name, bool value) => Put(name, value);
        public Intent PutParcelableArrayListExtra(string name, IList<Android.OS.IParcelable> value) => Put(name, value);
        public string GetStringExtra(string name) => extras.GetString(name);
        public bool GetBooleanExtra(string name, bool def) => extras.GetBoolean(name, def);
        /// <summary>
        /// Keeps any Data already set, whereas Android's SetType clears it.
        /// </summary>
        public Intent SetType(string type) => Set(() => Type = type);
        public Intent SetDataAndType(Net.Uri data, string type) => Set(() => (Data, Type) = (data, type));
        public Intent SetPackage(string package) => Set(() => Package = package);
        public Intent SetComponent(ComponentName c) => Set(() => (Component, ComponentType) = (c, null));
        public ActivityFlags Flags { get; private set; }
        public Intent AddFlags(ActivityFlags flags) => Set(() => Flags |= flags);
        internal Intent Put(string name, object value) => Set(() => extras.Map[name] = value);

        Intent Set(System.Action a)
        {
            a();
            return this;
        }

        public override string ToString() => string.Join(" ", new[] { Action ?? Component?.ClassName, DataString, Type, extras.ToString(), Flags == 0 ? null : "flags=" + Flags }.Where(x => !string.IsNullOrEmpty(x)));
    }

    public class IntentFilter : Java.Lang.Object
    {
        internal readonly List<string> Actions = new List<string>();

        public IntentFilter() { }
        public IntentFilter(string action) => AddAction(action);
        public void AddAction(string action) => Actions.Add(action);
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute
    {
        public string Name { get; set; }
    }

    public class ComponentName : Java.Lang.Object
    {
        public ComponentName(string package, string cls) => (PackageName, ClassName) = (package, cls);
        public string PackageName { get; }
        public string ClassName { get; }
    }

    public interface IServiceConnection
    {
        void OnServiceConnected(ComponentName name, IBinder service);
        void OnServiceDisconnected(ComponentName name);
    }

    public class DialogClickEventArgs : EventArgs
    {
    }

    public interface ISharedPreferences : IDisposable
    {
        bool Contains(string key);
        bool GetBoolean(string key, bool defValue);
        int GetInt(string key, int defValue);
        string GetString(string key, string defValue);
        ISharedPreferencesEditor Edit();
    }

    public interface ISharedPreferencesEditor
    {
        ISharedPreferencesEditor PutBoolean(string key, bool value);
        ISharedPreferencesEditor PutString(string key, string value);
        bool Commit();
    }

    sealed class SharedPreferences : Java.Lang.Object, ISharedPreferences, ISharedPreferencesEditor
    {
        static readonly Dictionary<string, SharedPreferences> all = new Dictionary<string, SharedPreferences>();
        readonly Dictionary<string, object> map = new Dictionary<string, object>();
        readonly string file;

        SharedPreferences(string name)
        {
            file = Path.Combine(Device.Dir("data", Device.Package, "shared_prefs"), name + ".xml");
            foreach (var e in File.Exists(file) ? XElement.Load(file).Elements() : Enumerable.Empty<XElement>())
            {
                var v = (string)e.Attribute("value");
                map[(string)e.Attribute("name")] = e.Name.LocalName switch
                {
                    "boolean" => v == "true",
                    "int" => int.Parse(v),
                    _ => e.Value
                };
            }
        }

        internal static SharedPreferences Get(string name)
        {
            lock (all)
            {
                return all.TryGetValue(name, out var p) ? p : all[name] = new SharedPreferences(name);
            }
        }

        T Get<T>(string key, T def)
        {
            lock (map)
            {
                // A stored value of another type is converted, or def is returned when that fails;
                // Android throws a ClassCastException instead.
                return map.TryGetValue(key, out var v) ? Device.Convert(v, def) : def;
            }
        }

        public bool Contains(string key) => Get<object>(key, null) != null;
        public bool GetBoolean(string key, bool defValue) => Get(key, defValue);
        public int GetInt(string key, int defValue) => Get(key, defValue);
        public string GetString(string key, string defValue) => Get(key, defValue);
        /// <summary>
        /// Returns the preferences object itself, so each Put changes what readers see before
        /// Commit, unlike Android's editor, which holds changes until commit or apply.
        /// </summary>
        public ISharedPreferencesEditor Edit() => this;

        ISharedPreferencesEditor Put(string key, object value)
        {
            lock (map)
            {
                map[key] = value;
            }
            return this;
        }

        public ISharedPreferencesEditor PutBoolean(string key, bool value) => Put(key, value);
        public ISharedPreferencesEditor PutString(string key, string value) => Put(key, value);

        public bool Commit()
        {
            lock (map)
            {
                new XElement("map", map.Select(kv => kv.Value is string s
                    ? new XElement("string", new XAttribute("name", kv.Key), s)
                    : new XElement(kv.Value is bool ? "boolean" : "int", new XAttribute("name", kv.Key), new XAttribute("value", Device.Str(kv.Value))))).Save(file);
            }
            return true;
        }
    }
}

namespace Android.Content.PM
{
    public enum Permission
    {
        Denied = -1, Granted = 0
    }

    public enum ScreenOrientation
    {
        Unspecified = -1, Landscape = 0, Portrait = 1, Sensor = 4, SensorLandscape = 6, ReverseLandscape = 8
    }

    [Flags]
    public enum ConfigChanges
    {
        Keyboard = 0x10, KeyboardHidden = 0x20, Orientation = 0x80, ScreenSize = 0x400
    }

    [Flags]
    public enum PackageInfoFlags
    {
        Receivers = 2, Services = 4
    }

    public class ServiceInfo : Java.Lang.Object
    {
        public string PackageName { get; set; }
        public string Name { get; set; }
    }

    public class ActivityInfo : Java.Lang.Object
    {
        public string PackageName { get; set; }
    }

    public class ResolveInfo : Java.Lang.Object
    {
        public ServiceInfo ServiceInfo { get; set; }
        public ActivityInfo ActivityInfo { get; set; }
    }

    public class PackageInfo : Java.Lang.Object
    {
        public string VersionName { get; set; }
        public IList<ServiceInfo> Services { get; set; }
    }

    public class PackageManager : Java.Lang.Object
    {
        static IEnumerable<string[]> Lines(string kind, Intent i) => Device.Packages().Where(p => p[1] == kind && p[2] == i.Action && (i.Package ?? p[0]) == p[0]);
        public IList<ResolveInfo> QueryIntentServices(Intent intent, PackageInfoFlags flags) => Lines("service", intent).Select(p => new ResolveInfo { ServiceInfo = new ServiceInfo { PackageName = p[0], Name = p[2] } }).ToList();
        public IList<ResolveInfo> QueryBroadcastReceivers(Intent intent, PackageInfoFlags flags) => Lines("receiver", intent).Select(p => new ResolveInfo { ActivityInfo = new ActivityInfo { PackageName = p[0] } }).ToList();
        public IList<PackageInfo> GetInstalledPackages(PackageInfoFlags flags) => Device.Packages().Select(p => p[0]).Distinct().Select(p => GetPackageInfo(p, flags)).ToList();

        /// <summary>
        /// flags are ignored. The app's own package gets only a version name and a null Services
        /// list. An unknown package throws a plain Throwable whose message names
        /// NameNotFoundException, not that exception type.
        /// </summary>
        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            var lines = Device.Packages().Where(p => p[0] == packageName).ToList();
            return packageName == Device.Package ? new PackageInfo { VersionName = Device.VersionName } : lines.Count == 0 ? throw new Java.Lang.Throwable("NameNotFoundException: " + packageName) : new PackageInfo
            {
                VersionName = lines.Select(p => p.ElementAtOrDefault(3)).FirstOrDefault(v => v != null && v != "silent"),
                Services = lines.Where(p => p[1] == "service").Select(p => new ServiceInfo { PackageName = p[0], Name = p[2] }).ToList()
            };
        }
    }
}

namespace Android.Content.Res
{
    public enum Orientation
    {
        Portrait = 1, Landscape = 2
    }

    public class Configuration : Java.Lang.Object
    {
        public Orientation Orientation { get; set; }
        /// <summary>
        /// Empty here; the locale is not applied.
        /// </summary>
        public void SetLocale(Java.Util.Locale locale) { }
    }

    public class ColorStateList : Java.Lang.Object
    {
    }

    public class Resources : Java.Lang.Object
    {
        public Util.DisplayMetrics DisplayMetrics => new Util.DisplayMetrics();
        public Configuration Configuration => Device.Config;
        /// <summary>
        /// Empty here; nothing is updated.
        /// </summary>
        public void UpdateConfiguration(Configuration config, Util.DisplayMetrics metrics) { }
        /// <summary>
        /// Ignores id and returns 48 dp in pixels for the simulated density, e.g. 48 * 420 / 160 =
        /// 126 at 420 dpi.
        /// </summary>
        public int GetDimensionPixelSize(int id) => 48 * Device.Dpi / 160;

        public sealed class Theme : Java.Lang.Object
        {
            public bool ResolveAttribute(int resid, Util.TypedValue outValue, bool resolveRefs)
            {
                // Copies resid into ResourceId and always reports success, without looking the
                // attribute up as Android does.
                outValue.ResourceId = resid;
                return true;
            }
        }
    }

    public class AssetManager : Java.Lang.Object
    {
        static string Path(string name) => System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", name);
        public Stream Open(string fileName) => File.OpenRead(Path(fileName));
        public string[] List(string path) => Directory.Exists(Path(path)) ? Directory.GetFileSystemEntries(Path(path)).Select(System.IO.Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal).ToArray() : new string[0];
    }
}

// Stand-in: Android.OS, Android.Util, Android.Runtime, Android.Text, Android.Net, Android.Media, Android.Preferences (not the real Android bindings).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Android.StandIn;

namespace Android.OS
{
    public interface IParcelable
    {
    }

    public class Bundle : Java.Lang.Object
    {
        internal readonly Dictionary<string, object> Map = new Dictionary<string, object>();

        T Get<T>(string key, T def) => Map.TryGetValue(key, out var v) && v != null ? Device.Convert(v, def) : def;
        /// <summary>
        /// Whatever type was stored, this returns the value's string form wrapped in a Java string.
        /// Android's Bundle.get returns the stored object itself.
        /// </summary>
        public Java.Lang.Object Get(string key) => Map.TryGetValue(key, out var v) ? new Java.Lang.String(Device.Str(v)) : null;
        public void PutString(string key, string value) => Map[key] = value;
        public void PutLong(string key, long value) => Map[key] = value;
        public void PutBoolean(string key, bool value) => Map[key] = value;
        public string GetString(string key, string def = null) => Get(key, def);
        public long GetLong(string key, long def = 0) => Get(key, def);
        public bool GetBoolean(string key, bool def = false) => Get(key, def);
        public bool ContainsKey(string key) => Map.ContainsKey(key);
        public override string ToString() => string.Join(" ", Map.Select(kv => kv.Key + "=" + Device.Str(kv.Value)));
    }

    public class PersistableBundle : Bundle
    {
    }

    public interface IBinder
    {
    }

    public class Binder : Java.Lang.Object, IBinder
    {
    }

    public sealed class Looper : Java.Lang.Object
    {
        static Looper main;
        readonly List<(long due, Action action)> queue = new List<(long, Action)>();
        readonly System.Threading.Thread thread;
        bool busy;
        long lastBusy;

        Looper()
        {
            // The main looper runs on a background thread of its own, started the first time
            // MainLooper is read. On Android, the main looper belongs to the app's main thread.
            thread = new System.Threading.Thread(Loop) { IsBackground = true };
            thread.Start();
        }

        public static Looper MainLooper
        {
            get
            {
                lock (typeof(Looper))
                {
                    return main ??= new Looper();
                }
            }
        }

        public static Looper MyLooper() => main?.thread == System.Threading.Thread.CurrentThread ? main : null;
        static long Now => System.Environment.TickCount64;

        internal void Post(Action action, long delay)
        {
            lock (queue)
            {
                var due = Now + delay;
                var i = queue.FindIndex(q => q.due > due);
                queue.Insert(i < 0 ? queue.Count : i, (due, action));
                lastBusy = Now;
                Monitor.PulseAll(queue);
            }
        }

        internal long IdleFor()
        {
            lock (queue)
            {
                return busy || queue.Count > 0 && queue[0].due - Now < 2000 ? 0 : Now - lastBusy;
            }
        }

        void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(new UiContext(this));
            while (true)
            {
                Action action;
                lock (queue)
                {
                    while (queue.Count == 0 || queue[0].due > Now)
                    {
                        Monitor.Wait(queue, queue.Count == 0 ? -1 : (int)Math.Max(1, queue[0].due - Now));
                    }
                    action = queue[0].action;
                    queue.RemoveAt(0);
                    busy = true;
                }
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("uncaught on the UI thread: " + e);
                    var t = Java.Lang.Thread.CurrentThread();
                    var handler = t.UncaughtExceptionHandler ?? Java.Lang.Thread.DefaultUncaughtExceptionHandler;
                    if (handler == null)
                    {
                        Device.Exit(1, false);
                    }
                    handler.UncaughtException(t, Java.Lang.Throwable.FromException(e));
                }
                lock (queue)
                {
                    busy = false;
                    lastBusy = Now;
                }
            }
        }

        sealed class UiContext : SynchronizationContext
        {
            readonly Looper looper;

            public UiContext(Looper looper) => this.looper = looper;
            public override void Post(SendOrPostCallback d, object state) => looper.Post(() => d(state), 0);
            public override void Send(SendOrPostCallback d, object state) => Device.OnUi(() => d(state));
            public override SynchronizationContext CreateCopy() => this;
        }
    }

    public class Handler : Java.Lang.Object
    {
        readonly Looper looper;

        /// <summary>
        /// This always binds to the main looper. Android's parameterless Handler uses the calling
        /// thread's looper and throws when that thread has none.
        /// </summary>
        public Handler() : this(Looper.MainLooper) { }
        public Handler(Looper looper) => this.looper = looper;
        public bool Post(Action action) => PostDelayed(action, 0);

        public bool PostDelayed(Action action, long ms)
        {
            looper.Post(action, ms);
            return true;
        }
    }

    public enum BuildVersionCodes
    {
        JellyBean = 16, Kitkat = 19, LollipopMr1 = 22, M = 23, N = 24, O = 26, Q = 29
    }

    public static class Build
    {
        public static string Manufacturer => Device.Env("ANDROID_MANUFACTURER", "generic");
        public static string Model => Device.Env("ANDROID_MODEL", "phone");

        public static class VERSION
        {
            public static BuildVersionCodes SdkInt => (BuildVersionCodes)int.Parse(Device.Env("ANDROID_SDK", "33"));
            public static string Release => Device.Env("ANDROID_RELEASE", (int)SdkInt > 32 ? ((int)SdkInt - 20).ToString()
                : "1.0 1.1 1.5 1.6 2.0 2.0.1 2.1 2.2 2.3 2.3.3 3.0 3.1 3.2 4.0 4.0.3 4.1 4.2 4.3 4.4 4.4W 5.0 5.1 6.0 7.0 7.1 8.0 8.1 9 10 11 12 12".Split()[Math.Max((int)SdkInt, 1) - 1]);
        }
    }

    public static class Process
    {
        public static int MyPid() => System.Environment.ProcessId;
        public static void KillProcess(int pid) => Device.Exit(0);
    }
}

namespace Android.Util
{
    public enum DisplayMetricsDensity
    {
        Low = 120
    }

    public enum ComplexUnitType
    {
        Sp = 2
    }

    public class DisplayMetrics : Java.Lang.Object
    {
        public int WidthPixels { get; set; } = Device.Width;
        public int HeightPixels { get; set; } = Device.Height;
        public DisplayMetricsDensity DensityDpi { get; set; } = (DisplayMetricsDensity)Device.Dpi;
        public float Density { get; set; } = Device.Dpi / 160f;
        public float Xdpi { get; set; } = Device.Dpi;
        public float Ydpi { get; set; } = Device.Dpi;
    }

    public class TypedValue : Java.Lang.Object
    {
        public int ResourceId { get; set; }
    }

    public static class Log
    {
        static readonly List<string> lines = new List<string>();

        static int Write(char level, string tag, string msg)
        {
            var line = $"{DateTime.Now:MM-dd HH:mm:ss.fff} {level}/{tag}: {msg}";
            lock (lines)
            {
                lines.Add(line);
            }
            if (Device.Env("ANDROID_LOGCAT", "") == "1")
            {
                Console.Error.WriteLine(line);
            }
            return line.Length;
        }

        public static int Debug(string tag, string msg) => Write('D', tag, msg);
        public static int Info(string tag, string msg) => Write('I', tag, msg);
        public static int Warn(string tag, string msg) => Write('W', tag, msg);
        public static int Error(string tag, string msg) => Write('E', tag, msg);

        internal static void Command(string[] args)
        {
            var f = Array.IndexOf(args, "-f");
            lock (lines)
            {
                File.WriteAllLines(f > 0 ? args[f + 1] : "/dev/stderr", lines);
            }
        }
    }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ResourceDesignerAttribute : Attribute
    {
        public ResourceDesignerAttribute(string fullName) => FullName = fullName;
        public string FullName { get; }
        public bool IsApplication { get; set; }
    }
}

namespace Android.Text
{
    [Flags]
    public enum InputTypes
    {
        ClassText = 1, TextVariationPassword = 0x80
    }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object, Android.OS.IParcelable
    {
        readonly string s;

        Uri(string s) => this.s = s;
        public static Uri Parse(string s) => new Uri(s);
        public static Uri FromFile(Java.IO.File f) => new Uri("file://" + f.AbsolutePath);
        public override string ToString() => s;
    }
}

namespace Android.Net.Wifi
{
    public class WifiConfiguration : Java.Lang.Object
    {
        public string Ssid { get; set; }
        public string PreSharedKey { get; set; }
        public string[] WepKeys { get; } = new string[4];
        public bool HiddenSSID { get; set; }
    }

    public class WifiManager : Java.Lang.Object
    {
        readonly List<WifiConfiguration> networks = new List<WifiConfiguration>();

        public bool IsWifiEnabled { get; private set; } = true;
        /// <summary>
        /// This returns the requested state, so disabling gives false. Android returns true
        /// whenever Wi-Fi is in, or moving to, the requested state.
        /// </summary>
        public bool SetWifiEnabled(bool enabled) => IsWifiEnabled = enabled;
        public bool Reconnect() => IsWifiEnabled;

        // As on Android, a configuration without a network name is refused with -1.
        public int AddNetwork(WifiConfiguration c)
        {
            if (string.IsNullOrEmpty(c.Ssid?.Trim('"')))
            {
                return -1;
            }
            networks.Add(c);
            return networks.Count - 1;
        }

        /// <summary>
        /// disableOthers is ignored and nothing connects, only a line is printed. On Android, true
        /// disables every other configured network.
        /// </summary>
        public bool EnableNetwork(int id, bool disableOthers)
        {
            if (id < 0 || id >= networks.Count || !IsWifiEnabled)
            {
                return false;
            }
            Device.Out("wifi: connect " + networks[id].Ssid);
            return true;
        }
    }
}

namespace Android.Media
{
    public enum Stream
    {
        Music = 3
    }
}

namespace Android.Preferences
{
    public static class PreferenceManager
    {
        /// <summary>
        /// The context is ignored and the name comes from Device.Package. Android builds it from
        /// the context's package name.
        /// </summary>
        public static Content.ISharedPreferences GetDefaultSharedPreferences(Content.Context context) => Content.SharedPreferences.Get(Device.Package + "_preferences");
    }
}

namespace Android
{
    public sealed class Resource
    {
        public static class Attribute
        {
            public const int TextColorPrimary = 0x01010036, TextColorSecondary = 0x01010038;
        }

        public static class Dimension
        {
            public const int AppIconSize = 0x01050000;
        }
    }
}

// Stand-in: the Android device itself — system server, main looper's host, console screen and touch (not the real Android).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;

namespace Android.StandIn
{
    public static class Device
    {
        static readonly object outLock = new object();
        static readonly TextWriter stdout = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
        static readonly List<Activity> activities = new List<Activity>();
        static readonly List<Dialog> dialogs = new List<Dialog>();
        static readonly List<string> toasts = new List<string>();
        static readonly List<(Context context, BroadcastReceiver receiver, IntentFilter filter)> receivers = new List<(Context, BroadcastReceiver, IntentFilter)>();
        static readonly Dictionary<Type, Service> services = new Dictionary<Type, Service>();
        static readonly int idle = int.Parse(Env("ANDROID_IDLE_MS", "300"));
        static readonly string[] declared = new string[0];
        static Type launcher;
        static bool exiting;
        internal static Assembly App;
        internal static string Package = "app", VersionName = "1.0", Label = "app";
        internal static int Width, Height, Dpi;
        internal static readonly Configuration Config = new Configuration();
        internal static View Focus;

        static Device()
        {
            var d = Env("ANDROID_DISPLAY", "1080x1920@420").Split('x', '@').Select(int.Parse).ToArray();
            (Width, Height, Dpi) = (d[0], d[1], d[2]);
            Config.Orientation = Width > Height ? Content.Res.Orientation.Landscape : Content.Res.Orientation.Portrait;
            var path = Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml");
            if (File.Exists(path))
            {
                XNamespace a = "http://schemas.android.com/apk/res/android";
                var x = XElement.Load(path);
                Package = (string)x.Attribute("package");
                VersionName = (string)x.Attribute(a + "versionName");
                Label = (string)x.Element("application")?.Attribute(a + "label") ?? Label;
                declared = x.Elements("uses-permission").Select(e => (string)e.Attribute(a + "name")).ToArray();
            }
        }

        public static string Storage { get; } = Path.GetFullPath(Env("ANDROID_STORAGE", ".device"));

        internal static string Env(string name, string def) => System.Environment.GetEnvironmentVariable(name) is string v && v != "" ? v : def;
        static long Now => System.Environment.TickCount64;

        internal static string Dir(params string[] parts) => Directory.CreateDirectory(Path.Combine(parts.Prepend(Storage).ToArray())).FullName;
        static string SysFile(string name) => Path.Combine(Dir("system"), name);
        internal static void Write(string name, IEnumerable<string> lines) => File.WriteAllLines(SysFile(name), lines);
        internal static string[] Lines(string name) => File.Exists(SysFile(name)) ? File.ReadAllLines(SysFile(name)).Select(l => l.Trim()).Where(l => l != "" && !l.StartsWith("#")).ToArray() : new string[0];
        internal static List<string[]> Packages() => Lines("packages.txt").Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries)).Where(p => p.Length >= 3).ToList();

        internal static string Str(object v) => v switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            System.Collections.IEnumerable e and not string => string.Join(",", e.Cast<object>().Select(Str)),
            _ => v?.ToString() ?? ""
        };

        internal static T Convert<T>(object v, T def)
        {
            try
            {
                return v is T t ? t : typeof(T) == typeof(string) ? (T)(object)Str(v) : (T)System.Convert.ChangeType(v, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return def;
            }
        }

        static Intent WithExtras(Intent i, IEnumerable<string> pairs)
        {
            foreach (var p in pairs.Select(p => p.Split('=', 2)).Select(p => (k: p[0], v: p.ElementAtOrDefault(1) ?? "")))
            {
                i.Put(p.k, p.v == "true" || p.v == "false" ? p.v == "true" : int.TryParse(p.v, out var n) && n.ToString() == p.v ? n : p.v);
            }
            return i;
        }

        internal static void Out(string line)
        {
            lock (outLock)
            {
                stdout.WriteLine(line);
            }
        }

        internal static void Toast(string text)
        {
            lock (toasts)
            {
                toasts.Add(text);
            }
        }

        internal static void Exit(int code, bool print = true)
        {
            lock (outLock)
            {
                while (exiting)
                {
                    Monitor.Wait(outLock);
                }
                exiting = true;
                lock (toasts)
                {
                    toasts.ForEach(t => stdout.WriteLine("toast: " + t));
                }
                if (print)
                {
                    stdout.WriteLine("exit: " + code);
                }
            }
            System.Environment.Exit(code);
        }

        internal static void Post(Action action, long delay = 0) => Looper.MainLooper.Post(action, delay);

        internal static void OnUi(Action action, int timeout = -1)
        {
            if (Looper.MyLooper() != null)
            {
                action();
                return;
            }
            var done = new ManualResetEventSlim();
            Post(() =>
            {
                try
                {
                    action();
                }
                finally
                {
                    done.Set();
                }
            });
            done.Wait(timeout);
        }

        static T Locked<T>(object o, Func<T> f)
        {
            lock (o)
            {
                return f();
            }
        }

        internal static List<Activity> Activities() => Locked(activities, () => activities.ToList());
        static Activity Top => Activities().LastOrDefault();
        static Dialog[] Dialogs() => Locked(dialogs, () => dialogs.ToArray());

        internal static void Show(Dialog d, bool show)
        {
            lock (dialogs)
            {
                dialogs.Remove(d);
                if (show)
                {
                    dialogs.Add(d);
                }
            }
        }

        static bool Add<T>(List<T> list, T item)
        {
            list.Add(item);
            return true;
        }

        internal static View Focused(View root)
        {
            bool within(View v) => v != null && (v == root || within(v.Parent as View));
            View first(View v) => v.Visibility != ViewStates.Visible ? null : v is EditText ? v : v.Children.Select(first).FirstOrDefault(x => x != null);
            return root == null ? null : Focus != null && Focus.IsShown && within(Focus) ? Focus : first(root);
        }

        internal static Type ViewType(string tag) => typeof(Device).Assembly.GetTypes().First(t => t.Name == tag.Substring(tag.LastIndexOf('.') + 1) && typeof(View).IsAssignableFrom(t));

        static Type AppType(Intent i, Type baseType)
        {
            bool named(Type t) => string.Equals(t.FullName, i.Component.ClassName, StringComparison.OrdinalIgnoreCase)
                || t.GetCustomAttributes(false).Any(a => string.Equals(a.GetType().GetProperty("Name")?.GetValue(a) as string, i.Component.ClassName, StringComparison.OrdinalIgnoreCase));
            var type = i.ComponentType ?? (i.Component?.PackageName == Package ? App?.GetTypes().FirstOrDefault(named) : null);
            return type != null && baseType.IsAssignableFrom(type) ? type : null;
        }

        /// <summary>
        /// Each start creates and pushes a new activity; Intent flags such as SingleTop are not
        /// applied as Android would apply them.
        /// </summary>
        static void Launch(Intent intent, Type type, Bundle state) => Post(() =>
        {
            Top?.Pause();
            var a = (Activity)Activator.CreateInstance(type);
            a.Intent = intent;
            Locked(activities, () => Add(activities, a));
            a.Create(state);
        });

        internal static void Remove(Activity a)
        {
            var top = Top;
            a.Pause();
            Locked(activities, () => activities.Remove(a));
            Locked(dialogs, () => dialogs.RemoveAll(d => d.Context == a)); // an activity's windows go with it
            if (top == a)
            {
                Top?.Resume();
            }
            a.Destroy();
        }

        internal static void StartActivity(Intent intent)
        {
            if (AppType(intent, typeof(Activity)) is Type type)
            {
                Launch(intent, type, null);
            }
            else
            {
                Out("started: " + intent);
            }
        }

        internal static Intent Register(Context context, BroadcastReceiver receiver, IntentFilter filter)
        {
            lock (receivers)
            {
                receivers.RemoveAll(r => r.receiver == receiver);
                if (filter != null)
                {
                    receivers.Add((context, receiver, filter));
                }
            }
            return null;
        }

        // Like Android's system, it takes the broadcast at once: the receivers are those of this moment, and they run later on the main loop.
        internal static void SendBroadcast(Intent i)
        {
            var targets = new List<(Context c, Type t, BroadcastReceiver r)>();
            if ((i.Package ?? Package) == Package)
            {
                targets.AddRange(Locked(receivers, () => receivers.ToArray()).Where(r => r.filter.Actions.Contains(i.Action)).Select(r => (r.context, (Type)null, r.receiver)));
                targets.AddRange(App?.GetTypes().Where(t => t.IsDefined(typeof(BroadcastReceiverAttribute)) && t.GetCustomAttributes<IntentFilterAttribute>().Any(f => f.Actions.Contains(i.Action)))
                    .Select(t => ((Context)Application.Context, t, (BroadcastReceiver)null)) ?? []);
            }
            var others = Packages().Where(p => p[1] == "receiver" && p[2] == i.Action && (i.Package ?? p[0]) == p[0]).ToArray();
            foreach (var p in others)
            {
                if (i.Component?.PackageName == p[0] && AppType(new Intent().SetComponent(new ComponentName(Package, i.Component.ClassName)), typeof(BroadcastReceiver)) is Type t)
                {
                    targets.Add((Application.Context, t, null));
                }
            }
            if (targets.Count + others.Length == 0)
            {
                Out("broadcast: " + i);
            }
            Post(() => targets.ForEach(x => (x.r ?? (BroadcastReceiver)Activator.CreateInstance(x.t)).OnReceive(x.c, i)));
        }

        static Service Service(Type t)
        {
            lock (services)
            {
                if (services.TryGetValue(t, out var s))
                {
                    return s;
                }
                services[t] = s = (Service)Activator.CreateInstance(t);
            }
            services[t].OnCreate();
            return services[t];
        }

        static string Name(Intent i) => i.Component?.ClassName ?? i.Action;

        internal static ComponentName StartService(Intent i)
        {
            if (AppType(i, typeof(Service)) is Type t)
            {
                // flags are 0 and startId is always 1, where Android passes a new startId on every
                // start.
                Post(() => Service(t).OnStartCommand(i, 0, 1));
            }
            else
            {
                Out("service: start " + Name(i));
            }
            return i.Component;
        }

        internal static bool StopService(Intent i)
        {
            if (AppType(i, typeof(Service)) is Type t)
            {
                Post(() => Locked(services, () => services.Remove(t, out var s) ? s : null)?.OnDestroy());
                return true;
            }
            Out("service: stop " + Name(i));
            return false;
        }

        internal static bool BindService(Intent i, IServiceConnection conn)
        {
            if (AppType(i, typeof(Service)) is Type t)
            {
                // Connects synchronously on the calling thread and passes the intent's Component;
                // Android delivers OnServiceConnected later on the main thread.
                conn.OnServiceConnected(i.Component, Service(t).OnBind(i));
                return true;
            }
            var p = Packages().FirstOrDefault(p => p[1] == "service" && p[2] == (i.Action ?? i.Component?.ClassName) && (i.Package ?? i.Component?.PackageName ?? p[0]) == p[0]);
            if (p != null && p.Last() != "silent") // a line ending in "silent" is a service that never answers
            {
                conn.OnServiceConnected(new ComponentName(p[0], p[2]), new OS.Binder());
            }
            return p != null;
        }

        internal static void RequestPermissions(Activity a, string[] permissions, int requestCode)
        {
            var results = permissions.Select(p => a.CheckSelfPermission(p)).ToArray();
            void ask(int k)
            {
                for (; k < permissions.Length && (results[k] == Permission.Granted || !declared.Contains(permissions[k])); k++)
                {
                }
                if (k == permissions.Length)
                {
                    a.OnRequestPermissionsResult(requestCode, permissions, results);
                    return;
                }
                new AlertDialog.Builder(a).SetTitle($"Allow {permissions[k]}?").SetCancelable(false)
                    .SetPositiveButton("Allow", (s, e) =>
                    {
                        Write("permissions.txt", Lines("permissions.txt").Append(permissions[k]));
                        results[k] = Permission.Granted;
                        Post(() => ask(k + 1));
                    })
                    .SetNegativeButton("Deny", (s, e) => Post(() => ask(k + 1))).Show();
            }
            Post(() => ask(0));
        }

        /// <summary>
        /// Only swaps the screen size and calls OnConfigurationChanged on each activity; no
        /// activity is destroyed and recreated, as Android does for a change the activity has not
        /// declared.
        /// </summary>
        internal static void Rotate()
        {
            (Width, Height) = (Height, Width);
            Config.Orientation = Width > Height ? Content.Res.Orientation.Landscape : Content.Res.Orientation.Portrait;
            Post(() => Activities().ForEach(a => a.Configure(Config)));
        }

        public static int Run(Type launcherActivity, string[] args)
        {
            (launcher, App) = (launcherActivity, launcherActivity.Assembly);
            Console.SetOut(Console.Error);
            string arg(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();
            var extras = args.Where((a, i) => i > 0 && args[i - 1] == "--extra");
            if (arg("--broadcast") is string broadcast)
            {
                SendBroadcast(WithExtras(new Intent(broadcast), extras));
            }
            else
            {
                var saved = SysFile("saved-state.xml");
                Bundle state = null;
                if (File.Exists(saved))
                {
                    state = new Bundle();
                    foreach (var e in XElement.Load(saved).Elements())
                    {
                        state.Map[(string)e.Attribute("key")] = (string)e.Attribute("type") switch
                        {
                            "Int64" => long.Parse(e.Value),
                            "Boolean" => e.Value == "true",
                            _ => e.Value
                        };
                    }
                    File.Delete(saved);
                }
                var intent = WithExtras(new Intent(arg("--action") ?? Intent.ActionMain, arg("--data") is string data ? Net.Uri.Parse(data) : null), extras);
                intent.ComponentType = launcherActivity;
                Launch(intent, launcherActivity, state);
            }
            Print();
            var input = new StreamReader(Console.OpenStandardInput(), Encoding.UTF8);
            for (var line = input.ReadLine(); line != null; line = input.ReadLine())
            {
                Command(line.Trim());
            }
            Command("quit");
            return 0;
        }

        static void Command(string line)
        {
            var sp = (line + " ").IndexOf(' ');
            var arg = line.Substring(sp).Trim();
            switch (line.Substring(0, sp))
            {
                case "":
                case "#":
                    return;
                case "wait":
                    for (var end = Now + 20000; !Snap().Text.Contains(arg); Thread.Sleep(100))
                    {
                        if (Now > end)
                        {
                            Console.Error.Write(Snap().Text);
                            Out("timeout: " + arg);
                            Exit(3, false);
                        }
                    }
                    break;
                case "tap":
                    var tap = Snap().Taps.Where(t => t.label == arg.Trim('[', ']')).OrderByDescending(t => t.layer).Select(t => t.act).FirstOrDefault();
                    if (tap == null)
                    {
                        Out("not found: " + arg);
                    }
                    else
                    {
                        Post(tap);
                    }
                    break;
                case "type":
                    var edit = Snap().Edits.Select(e => (e.edit, e.layer, hint: e.edit.Hint ?? "")).Where(e => (arg + " ").StartsWith(e.hint + " "))
                        .OrderByDescending(e => e.layer).ThenByDescending(e => e.hint.Length).FirstOrDefault();
                    if (edit.edit == null)
                    {
                        Out("not found: " + arg);
                    }
                    else
                    {
                        Post(() =>
                        {
                            edit.edit.RequestFocus();
                            edit.edit.Text = (arg + " ").Substring(edit.hint.Length + 1).TrimEnd(' ');
                        });
                    }
                    break;
                case "key":
                case "back":
                    if (!Enum.TryParse<Keycode>(arg == "" ? "Back" : arg, true, out var k))
                    {
                        Out("not found: " + arg);
                        break;
                    }
                    var time = Now;
                    foreach (var e in new[] { new KeyEvent(time, time, KeyEventActions.Down, k, 0), new KeyEvent(time, time + 150, KeyEventActions.Up, k, 0) })
                    {
                        Post(() =>
                        {
                            if (Dialogs().LastOrDefault() is Dialog d)
                            {
                                d.DispatchKeyEvent(e);
                            }
                            else
                            {
                                Top?.DispatchKeyEvent(e);
                            }
                        });
                    }
                    break;
                case "rotate":
                    Rotate();
                    break;
                case "broadcast":
                    var parts = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    SendBroadcast(WithExtras(new Intent(parts[0]), parts.Skip(1)));
                    break;
                case "kill":
                    OnUi(() =>
                    {
                        var all = Activities();
                        all.ForEach(a => a.Pause());
                        // Only the first activity of the launcher type saves its state, and the
                        // next run restores it into the launcher alone; Android saves every
                        // activity in the task.
                        if (all.FirstOrDefault(a => a.GetType() == launcher) is Activity a)
                        {
                            var b = new Bundle();
                            a.SaveState(b);
                            new XElement("bundle", b.Map.Select(kv => new XElement("item", new XAttribute("key", kv.Key), new XAttribute("type", kv.Value?.GetType().Name ?? ""), Str(kv.Value)))).Save(SysFile("saved-state.xml"));
                        }
                    }, 10000);
                    Exit(0, false);
                    break;
                case "crash":
                    Post(() => throw new Java.Lang.RuntimeException("crash"));
                    break;
                case "quit":
                    OnUi(() => Enumerable.Reverse(Activities()).ToList().ForEach(a => a.Destroy()), 10000);
                    Exit(0, false);
                    break;
                case "screen":
                    break;
                default:
                    Console.Error.WriteLine("unknown command: " + line);
                    break;
            }
            Print();
        }

        static void Print()
        {
            long start = Now, quiet = Now, work = -1, cpu = 0;
            while (Now - start < 10000 && (Now - quiet < idle || Looper.MainLooper.IdleFor() < idle))
            {
                Thread.Sleep(20);
                var w = ThreadPool.CompletedWorkItemCount + ThreadPool.PendingWorkItemCount;
                var c = (long)System.Diagnostics.Process.GetCurrentProcess().TotalProcessorTime.TotalMilliseconds;
                (work, quiet, cpu) = w == work && c - cpu < 10 ? (work, quiet, c) : (w, Now, c);
            }
            var s = Snap();
            lock (outLock)
            {
                stdout.Write(s.Text);
                Locked(toasts, () => toasts.RemoveAll(t => s.Toasts.Remove(t)));
            }
        }

        static bool Animated(View v) => v.Animation != null || v.Children.Any(Animated);

        static Screen Snap()
        {
            Screen s = null;
            var done = new ManualResetEventSlim();
            Post(() =>
            {
                s = Render();
                done.Set();
            });
            return done.Wait(3000) ? s : Render();
        }

        static Screen Render()
        {
            var s = new Screen();
            try
            {
                if (Top is Activity top)
                {
                    var title = top.Title;
                    var busy = false;
                    if ((top as AppCompatActivity)?.SupportActionBar is AndroidX.AppCompat.App.ActionBar bar)
                    {
                        (title, busy) = (bar.IsShowing ? bar.Title : null, Animated(bar.Bar));
                    }
                    s.Raw($"== {top.GetType().Name}{(string.IsNullOrEmpty(title) ? "" : $" \"{title}\"")} {(Width > Height ? "landscape" : "portrait")}{(busy ? " (exchange)" : "")}");
                    s.View(top.Content);
                }
                else
                {
                    s.Raw("== home");
                }
                foreach (var d in Dialogs())
                {
                    s.Layer++;
                    s.Raw("-- dialog" + (string.IsNullOrEmpty(d.Caption) ? "" : $" \"{d.Caption}\""));
                    s.View(d.View);
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("screen: " + e);
            }
            s.Toasts = Locked(toasts, () => toasts.ToList());
            s.Toasts.ForEach(t => s.Raw("toast: " + t));
            return s;
        }
    }

    sealed class Screen
    {
        readonly StringBuilder text = new StringBuilder();
        internal readonly List<(string label, Action act, int layer)> Taps = new List<(string, Action, int)>();
        internal readonly List<(EditText edit, int layer)> Edits = new List<(EditText, int)>();
        internal int Layer;
        internal List<string> Toasts;

        internal string Text => text.ToString();
        internal void Raw(string s) => text.Append(s).Append('\n');
        internal void Line(string s) => Raw("  " + s);

        internal void View(View v)
        {
            if (v?.Visibility == ViewStates.Visible)
            {
                v.Render(this);
            }
        }

        internal void Tap(string label, Action act, string note = "")
        {
            Line("[" + label + "]" + note);
            Taps.Add((label, act, Layer));
        }

        internal void Edit(EditText e, string shown)
        {
            Line(shown);
            Edits.Add((e, Layer));
        }
    }

    static class Res
    {
        static Dictionary<string, int> ids;

        static Dictionary<string, int> Ids
        {
            get
            {
                lock (typeof(Res))
                {
                    return ids ??= (Device.App == null ? AppDomain.CurrentDomain.GetAssemblies() : new[] { Device.App })
                        .SelectMany(a => a.GetCustomAttributes<Runtime.ResourceDesignerAttribute>().Select(r => a.GetType(r.FullName))).Where(t => t != null).Take(1)
                        .SelectMany(t => t.GetNestedTypes()).SelectMany(k => k.GetFields().Select(f => (key: k.Name.ToLowerInvariant() + "/" + f.Name, id: (int)f.GetValue(null))))
                        .GroupBy(x => x.key).ToDictionary(g => g.Key, g => g.First().id);
                }
            }
        }

        internal static int Find(string kind, string name) => Ids.TryGetValue(kind + "/" + name, out var id) ? id : -1;
        internal static string File(string folder, int id, string ext = ".xml") => Path.Combine(AppContext.BaseDirectory, "Resources", folder, Ids.First(kv => kv.Value == id && kv.Key.StartsWith(folder)).Key.Split('/')[1] + ext);
    }
}

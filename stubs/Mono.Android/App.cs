// Stand-in: Android.App (activities, dialogs, services, alarms) and Android.App.Admin (not the real Android bindings).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.StandIn;
using Android.Views;
using Android.Widget;

namespace Android.App
{
    public class Activity : Context
    {
        string title;
        ScreenOrientation requested = ScreenOrientation.Unspecified;
        bool resumed;

        public Intent Intent { get; set; }
        public bool IsFinishing { get; private set; }
        internal View Content { get; private set; }
        public Window Window { get; } = new Window();
        public IWindowManager WindowManager { get; } = new Views.WindowManager();
        public Media.Stream VolumeControlStream { get; set; }
        public LayoutInflater LayoutInflater => LayoutInflater.From(this);

        public string Title
        {
            get => title ?? GetType().GetCustomAttribute<ActivityAttribute>()?.Label ?? Device.Label;
            set
            {
                title = value;
                if ((this as AndroidX.AppCompat.App.AppCompatActivity)?.SupportActionBar is AndroidX.AppCompat.App.ActionBar bar)
                {
                    bar.Title = value;
                }
            }
        }

        public ScreenOrientation RequestedOrientation
        {
            get => requested;
            set
            {
                requested = value;
                // Only Portrait and the landscape values turn the simulated screen, and only when
                // it does not already match; Sensor and Unspecified are stored with no effect.
                if (value is ScreenOrientation.Landscape or ScreenOrientation.SensorLandscape or ScreenOrientation.ReverseLandscape ? Device.Width < Device.Height : value == ScreenOrientation.Portrait && Device.Width > Device.Height)
                {
                    Device.Rotate();
                }
            }
        }

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnPostCreate(Bundle savedInstanceState) { }
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnSaveInstanceState(Bundle outState) { }
        protected virtual void OnRestoreInstanceState(Bundle savedInstanceState) { }
        public virtual void OnRestoreInstanceState(Bundle savedInstanceState, PersistableBundle persistentState) { }
        public virtual void OnConfigurationChanged(Configuration newConfig) { }
        public virtual bool OnCreateOptionsMenu(IMenu menu) => true;
        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults) { }
        public virtual void OnBackPressed() => Finish();
        /// <summary>
        /// Always returns false and passes the touch nowhere, whereas Android's Activity hands it
        /// to the window and then to OnTouchEvent.
        /// </summary>
        public virtual bool DispatchTouchEvent(MotionEvent ev) => false;

        public virtual bool DispatchKeyEvent(KeyEvent e)
        {
            if (Device.Focused(Content)?.DispatchKeyEvent(e) == true)
            {
                return true;
            }
            if (e.KeyCode == Keycode.Back && e.Action == KeyEventActions.Up && !e.IsCanceled)
            {
                OnBackPressed();
                return true;
            }
            return false;
        }

        public void SetContentView(View view) => Content = view;
        public View FindViewById(int id) => Content?.FindViewById(id);
        public T FindViewById<T>(int id) where T : View => FindViewById(id) as T;
        /// <summary>
        /// Lock task mode here only prints a line: nothing is pinned and IsLockTaskPermitted is not
        /// consulted, unlike Android.
        /// </summary>
        public void StartLockTask() => Device.Out("lock task: start");
        public void StopLockTask() => Device.Out("lock task: stop");

        public void RunOnUiThread(Action action)
        {
            // Runs the action at once on any thread where Looper.MyLooper() is not null, while
            // Android runs it at once only on the UI thread and posts it otherwise.
            if (Looper.MyLooper() != null)
            {
                action();
            }
            else
            {
                Device.Post(action);
            }
        }

        public void Finish()
        {
            if (!IsFinishing)
            {
                IsFinishing = true;
                Device.Post(() => Device.Remove(this));
            }
        }

        internal void Create(Bundle state)
        {
            // No start step runs here, so the sequence goes from OnCreate to
            // OnRestoreInstanceState with no OnStart between them as Android has.
            OnCreate(state);
            if (state != null)
            {
                OnRestoreInstanceState(state);
            }
            OnPostCreate(state);
            Resume();
        }

        internal void Resume()
        {
            if (!resumed && Device.Activities().Contains(this))
            {
                resumed = true;
                OnResume();
            }
        }

        internal void Pause()
        {
            if (resumed)
            {
                resumed = false;
                OnPause();
            }
        }

        internal void Destroy()
        {
            Pause();
            OnDestroy();
        }

        internal void SaveState(Bundle b) => OnSaveInstanceState(b);
        internal void Configure(Configuration c) => OnConfigurationChanged(c);
    }

    public class Application : Context
    {
        public static Context Context { get; } = new Application();
    }

    public class Dialog : Java.Lang.Object
    {
        internal View View;
        internal string Caption;
        internal bool Cancelable = true;

        public Dialog(Context context) => Context = context;
        public Context Context { get; }
        public bool IsShowing { get; private set; }

        public virtual void Show()
        {
            IsShowing = true;
            Device.Show(this, true);
        }

        public void Dismiss()
        {
            IsShowing = false;
            Device.Show(this, false);
        }

        internal void DispatchKeyEvent(KeyEvent e)
        {
            if (Device.Focused(View)?.DispatchKeyEvent(e) != true && e.KeyCode == Keycode.Back && e.Action == KeyEventActions.Up && Cancelable)
            {
                Dismiss();
            }
        }
    }

    public class AlertDialog : Dialog
    {
        string message;
        View custom;
        readonly SortedDictionary<int, (string text, EventHandler<DialogClickEventArgs> handler)> buttons = new SortedDictionary<int, (string, EventHandler<DialogClickEventArgs>)>();

        AlertDialog(Context context) : base(context) { }

        public override void Show()
        {
            if (View == null)
            {
                var layout = new LinearLayout(Context) { Orientation = Widget.Orientation.Vertical };
                if (message != null)
                {
                    layout.AddView(new TextView(Context) { Text = message });
                }
                if (custom != null)
                {
                    layout.AddView(custom);
                }
                // Buttons are stacked vertically in key order (positive, negative, then neutral)
                // rather than in Android's row.
                foreach (var kv in buttons)
                {
                    var b = new Button(Context) { Text = kv.Value.text };
                    b.Click += (s, e) =>
                    {
                        kv.Value.handler?.Invoke(this, new DialogClickEventArgs());
                        Dismiss();
                    };
                    layout.AddView(b);
                }
                View = layout;
            }
            base.Show();
        }

        public class Builder : Java.Lang.Object
        {
            readonly AlertDialog dialog;

            public Builder(Context context) => dialog = new AlertDialog(context);

            Builder Set(Action a)
            {
                a();
                return this;
            }

            public Builder SetTitle(string title) => Set(() => dialog.Caption = title);
            public Builder SetMessage(string message) => Set(() => dialog.message = message);
            public Builder SetView(View view) => Set(() => dialog.custom = view);
            public Builder SetCancelable(bool cancelable) => Set(() => dialog.Cancelable = cancelable);
            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) => Set(() => dialog.buttons[1] = (text, handler));
            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) => Set(() => dialog.buttons[2] = (text, handler));
            public Builder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler) => Set(() => dialog.buttons[3] = (text, handler));

            /// <summary>
            /// Shows the one dialog this builder has filled in, so a second call shows that same
            /// instance again; Android's Builder makes a new dialog on each call.
            /// </summary>
            public AlertDialog Show()
            {
                dialog.Show();
                return dialog;
            }
        }
    }

    [Flags]
    public enum StartCommandFlags
    {
    }

    public enum StartCommandResult
    {
        Sticky = 1
    }

    public abstract class Service : Context
    {
        public virtual void OnCreate() { }
        public virtual StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId) => StartCommandResult.Sticky;
        public abstract IBinder OnBind(Intent intent);
        public virtual void OnDestroy() { }
    }

    [Flags]
    public enum PendingIntentFlags
    {
        OneShot = 0x40000000
    }

    public class PendingIntent : Java.Lang.Object
    {
        internal Intent Intent;

        /// <summary>
        /// requestCode and flags are ignored; each call only wraps the intent in a new object.
        /// </summary>
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent { Intent = intent };
    }

    public enum AlarmType
    {
        Rtc = 1
    }

    public class AlarmManager : Java.Lang.Object
    {
        /// <summary>
        /// Only prints the trigger time and intent; unlike Android, the alarm never fires.
        /// </summary>
        public void Set(AlarmType type, long triggerAtMillis, PendingIntent operation) => Device.Out($"alarm: {triggerAtMillis} {operation.Intent}");
        public void SetExact(AlarmType type, long triggerAtMillis, PendingIntent operation) => Set(type, triggerAtMillis, operation);
        public void SetExactAndAllowWhileIdle(AlarmType type, long triggerAtMillis, PendingIntent operation) => Set(type, triggerAtMillis, operation);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
        public string Theme { get; set; }
        public string Icon { get; set; }
        public string Name { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
        public SoftInput WindowSoftInputMode { get; set; }
        public bool HardwareAccelerated { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) => Actions = actions;
        public string[] Actions { get; }
        public string[] Categories { get; set; }
        public string DataScheme { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class MetaDataAttribute : Attribute
    {
        public MetaDataAttribute(string name) { }
        public string Value { get; set; }
    }
}

namespace Android.App.Admin
{
    public class DevicePolicyManager : Java.Lang.Object
    {
        public bool IsLockTaskPermitted(string packageName) => Device.Lines("locktask.txt").Contains(packageName);
        /// <summary>
        /// Writes the list without checking that the caller is a device owner and ignores admin;
        /// Android throws a SecurityException for a caller that is not an owner.
        /// </summary>
        public void SetLockTaskPackages(ComponentName admin, string[] packages) => Device.Write("locktask.txt", packages);
    }
}

/*
 * A startup splash activity that other threads can wait for, update and close. OnCreate publishes
 * the instance and sets the reset event. WaitForInstance blocks until the splash is shown or Close
 * is called, then returns the instance, which is null after Close.
 */
using System.Threading;

using Android.App;
using Android.OS;
using Android.Widget;

namespace Alnotor.Warehouse.Compact
{
    [Activity(Label = "Mobile SMARTS")]
    public class Splash : Activity
    {
        /// <summary>
        /// Never reset, so once it is set, every later WaitForInstance returns at once.
        /// </summary>
        static readonly ManualResetEvent _shownOrClosed = new ManualResetEvent(false);
        static Splash _instance;
        static bool _closed;
        TextView _message;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // If Close ran before Android created the activity, the activity finishes immediately
            // instead of showing.
            if (_closed)
            {
                Finish();
                return;
            }
            var layout = new LinearLayout(this) { Orientation = Orientation.Vertical };
            layout.AddView(new TextView(this) { Text = "Mobile SMARTS" });
            _message = new TextView(this) { Text = LR.Get("...starting...") };
            layout.AddView(_message);
            SetContentView(layout);
            _instance = this;
            _shownOrClosed.Set();
        }

        public static Splash WaitForInstance()
        {
            _shownOrClosed.WaitOne();
            return _instance;
        }

        public static bool SetMessage(string text)
        {
            var splash = _instance;
            if (splash == null)
            {
                return false;
            }
            // The text is set on the activity's UI thread, so SetMessage can be called from any
            // thread. It returns false when no splash is showing.
            splash.RunOnUiThread(() => splash._message.Text = text);
            return true;
        }

        public static void Close(bool finish)
        {
            _closed = true;
            var splash = _instance;
            _instance = null;
            _shownOrClosed.Set();
            splash?.RunOnUiThread(splash.Finish);
        }
    }
}

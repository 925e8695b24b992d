/*
 * Opens the main form after the device finishes booting, but only when the "autoRun" preference is
 * on.
 */
using Android.App;
using Android.Content;
using Android.Preferences;

using Alnotor.Warehouse.Compact;

namespace MobileSMARTS
{
    [BroadcastReceiver]
    [IntentFilter(new[] { Intent.ActionBootCompleted })]
    public class StartupReceiver : BroadcastReceiver
    {
        // Falls back to Application.Context when Common.Context is not set yet.
        public static bool AutoRunSet => IsAutoRun(Alnotor.Common.Context ?? Application.Context);

        static bool IsAutoRun(Context context)
        {
            return PreferenceManager.GetDefaultSharedPreferences(context).GetBoolean("autoRun", false);
        }

        public override void OnReceive(Context context, Intent intent)
        {
            if (IsAutoRun(context))
            {
                var start = new Intent(context, typeof(BaseForm));
                // A broadcast receiver's context is not an activity, and Android requires NewTask
                // to start an activity from outside one.
                start.AddFlags(ActivityFlags.NewTask);
                context.StartActivity(start);
            }
        }
    }
}

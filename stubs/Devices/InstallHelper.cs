// Stand-in: the InstallHelper app (not the real one): as device owner it permits lock task for the package asked.
using Android.App;
using Android.App.Admin;
using Android.Content;

namespace Alnotor.Devices.StandIn
{
    [BroadcastReceiver(Name = "alnotor.warehouse.compact.InstallHelperReceiver")]
    public class InstallHelperReceiver : BroadcastReceiver
    {
        public override void OnReceive(Context context, Intent intent)
        {
            var policy = (DevicePolicyManager)context.GetSystemService(Context.DevicePolicyService);
            policy.SetLockTaskPackages(intent.Component, new[] { intent.GetStringExtra("PackageName") });
            context.SendBroadcast(new Intent("alnotor.InstallHelper.Result").PutExtra("resultFlag", true));
        }
    }
}

/*
 * Copies the USB connection state from each broadcast into a shared flag and, on connection,
 * signals a change of the main path at most once per 30 seconds; any error is logged and
 * swallowed.
 */
using Android.Content;
using System;
using Alnotor.Warehouse.Compact;
using Alnotor.Warehouse;
using Alnotor;

namespace MobileSMARTS
{
	public class UsbBroadcastReceiver : BroadcastReceiver
	{
		static TimeSpan usbCheckTimeDiff = TimeSpan.FromSeconds(30);
		/// <summary>
		/// Starts at DateTime.MinValue, so the first connection always passes the check.
		/// </summary>
		static DateTime LastUsbCheck;

		public UsbBroadcastReceiver()
		{
		}

		public override void OnReceive(Context context, Intent intent)
		{
		    try
		    {
		        Common.IsUsbConnected = intent.Extras.GetBoolean("connected");
		        
		        if (Common.IsUsbConnected)
		        {
                    var dtNow = DateTime.Now;
                    // Example: connections at 0s, 20s and 31s notify at 0s and 31s only.
                    if (dtNow - LastUsbCheck > usbCheckTimeDiff)
                    {
                        // задержка, потому что плагин пинает много раз подряд
                        LastUsbCheck = dtNow;

                        MainApp.NotifyDirChanged(PathConfiguration.MainPath);
                    }
		        }
		        
                Log.Write("usbConnected " + Common.IsUsbConnected, Log.LogType.Debug);
		    }
		    catch (Exception ex)
		    {
		        Log.Write("UsbBroadcastReceiver", ex);
		    }
		}
	}
}

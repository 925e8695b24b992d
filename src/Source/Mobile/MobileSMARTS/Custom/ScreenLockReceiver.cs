/*
 * Keeps a shared flag of whether the screen is off, set by a screen-off broadcast and cleared by
 * screen-on, logging each change.
 */
using System;
using Android.App;
using Android.Content;
using Alnotor;

namespace MobileSMARTS
{
    public class ScreenLockReceiver : BroadcastReceiver
    {
        /// <summary>
        /// Static, so every receiver instance shares it; other broadcast actions leave it
        /// unchanged.
        /// </summary>
        public static bool ScreenLockedReceived { get; set; }

        public event EventHandler ScreenLocked;

        public override void OnReceive(Context context, Intent intent)
        {
            if (intent.Action == Intent.ActionScreenOff)
            {
                ScreenLockedReceived = true;
                Log.Write("Screen Off!", Log.LogType.Debug);
            }
            else if (intent.Action == Intent.ActionScreenOn)
            {
                ScreenLockedReceived = false;
                Log.Write("Screen On!", Log.LogType.Debug);
            }
        }
    }


}

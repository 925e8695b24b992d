/*
 * Starts the background exchange service when the network comes back and stops it when the network
 * is lost.
 */
using Android.Content;

using Alnotor;
using Alnotor.Warehouse.Compact.Services;

namespace MobileSMARTS
{
    public class ConnectivityChangeBroadcastReceiver : BroadcastReceiver
    {
        /// <summary>
        /// Starts out as connected, so the first "up" broadcast after launch does not count as a
        /// reconnection.
        /// </summary>
        static bool _connected = true;

        public override void OnReceive(Context context, Intent intent)
        {
            var wasConnected = _connected;
            _connected = !intent.GetBooleanExtra("noConnectivity", false);
            Log.Write("Network " + (_connected ? "up" : "down"), Log.LogType.Debug);
            // Only a down-to-up change restarts the exchange; repeated "up" broadcasts do nothing.
            if (_connected && !wasConnected)
            {
                ExchangeIntentService.CheckStart();
            }
            else if (!_connected)
            {
                ExchangeIntentService.Stop();
            }
        }
    }
}

/*
 * Presents a scanner supplied by a separate app as a hardware scanner that listens for the
 * plugin's own intent name. ConnectPluginMobileComputer finds the first service answering that
 * intent and binds to it. The nested Connection sets a ManualResetEvent when the service connects
 * and resets it on disconnect. IsConnected and WaitForConnection read the binding state from that
 * event, either at once or with a timeout. Dispose unbinds only if binding was requested.
 */
using System;
using System.Threading;

using Android.Content;
using Android.Content.PM;
using Android.OS;

using Alnotor.Barcoding;

namespace Alnotor.Warehouse.Compact.Plugins
{
    public class PluginBarcodeMobileComputer(string intentName) : MobileComputer
    {
        readonly Connection connection = new Connection();
        bool bound;

        // The plugin app sends the barcodes it reads under its own intent name.
        protected override string ScanAction => intentName;

        public override bool IsHardwareScanner => true;
        /// <summary>
        /// WaitOne(0) checks the event without blocking.
        /// </summary>
        public override bool IsConnected => connection.Connected.WaitOne(0);

        public static PluginBarcodeMobileComputer ConnectPluginMobileComputer(string intentName)
        {
            var computer = new PluginBarcodeMobileComputer(intentName);
            var services = Common.Context.PackageManager.QueryIntentServices(new Intent(intentName), PackageInfoFlags.Services);
            // When no service answers, the scanner object is still returned, unbound, and
            // IsConnected stays false.
            if (services.Count > 0)
            {
                var intent = new Intent(intentName);
                // The first matching service is targeted explicitly by package and class name.
                intent.SetComponent(new ComponentName(services[0].ServiceInfo.PackageName, services[0].ServiceInfo.Name));
                Common.Context.BindService(intent, computer.connection, Bind.AutoCreate);
                // Records that BindService was called, not that the connection has been made.
                computer.bound = true;
            }
            else
            {
                Log.Write("Plugin service not found: " + intentName, Log.LogType.Warning);
            }
            return computer;
        }

        public static PluginBarcodeMobileComputer ConnectPluginMobileComputerByIntent(string intentName)
        {
            // Returns null when no installed service answers the intent.
            return PluginManagerBase.FindPlugins(intentName) ? ConnectPluginMobileComputer(intentName) : null;
        }

        public bool WaitForConnection(TimeSpan timeout)
        {
            return connection.Connected.WaitOne(timeout);
        }

        public override void Dispose()
        {
            base.Dispose();
            if (bound)
            {
                Common.Context.UnbindService(connection);
                bound = false;
                // Unbinding by the client does not call OnServiceDisconnected on Android, so the
                // event is reset here.
                connection.Connected.Reset();
            }
        }

        class Connection : Java.Lang.Object, IServiceConnection
        {
            public readonly ManualResetEvent Connected = new ManualResetEvent(false);

            public void OnServiceConnected(ComponentName name, IBinder service)
            {
                Connected.Set();
            }

            public void OnServiceDisconnected(ComponentName name)
            {
                Connected.Reset();
            }
        }
    }
}

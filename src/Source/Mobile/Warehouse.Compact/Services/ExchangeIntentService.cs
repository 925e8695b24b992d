/*
 * Runs DataStorage.Exchange in the background every 30 seconds through a started Android service.
 * CheckStart starts the service only when the static _running flag is clear and both an app and a
 * context exist. OnStartCommand also sets the flag, and OnDestroy disposes the timer and clears
 * the flag.
 */
using System.Threading;

using Android.App;
using Android.Content;
using Android.OS;

using Alnotor.Warehouse.Compact.Exchanging;

namespace Alnotor.Warehouse.Compact.Services
{
    [Service]
    public class ExchangeIntentService : Service
    {
        static bool _running;
        Timer _timer;

        static Context AppContext => MainApp.Context ?? Common.Context;

        public static void CheckStart()
        {
            if (!_running && MainApp.CurrentApp != null && AppContext != null)
            {
                _running = true;
                AppContext.StartService(new Intent(AppContext, typeof(ExchangeIntentService)));
            }
        }

        internal static void Stop()
        {
            if (_running)
            {
                AppContext.StopService(new Intent(AppContext, typeof(ExchangeIntentService)));
            }
        }

        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            _running = true;
            // The first tick runs at once, with a due time of 0. A repeated start command keeps
            // the existing timer instead of adding a second one.
            _timer ??= new Timer(x => DataStorage.Exchange(), null, 0, 30000);
            // Sticky asks Android to recreate the service after it is killed, which starts the
            // timer again.
            return StartCommandResult.Sticky;
        }

        public override IBinder OnBind(Intent intent)
        {
            // Binding is not offered; the service is only started and stopped.
            return null;
        }

        public override void OnDestroy()
        {
            _timer?.Dispose();
            _timer = null;
            _running = false;
            base.OnDestroy();
        }
    }
}

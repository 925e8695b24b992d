/*
 * Holds process-wide application state and a one-time startup hook. RunOnStartup scans every type
 * in this assembly for static methods marked with OnStartupAttribute and invokes each one. A
 * failure is logged and the scan goes on. Other code reads the shared Android context and flags
 * from the static properties and draws unique integer ids from GetNextId.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Alnotor
{
    [AttributeUsage(AttributeTargets.Method)]
    public class OnStartupAttribute : Attribute
    {
    }

    public static class Common
    {
        /// <summary>
        /// GetNextId increments before returning, so the first id handed out is this value plus
        /// one.
        /// </summary>
        static int _nextId = 0x00100000;
        static int _startupDone;

        public static global::Android.Content.Context Context { get; set; }
        public static bool IsArrows { get; set; }
        public static bool IsUsbConnected { get; set; }
        public static string AppBaseId { get; set; }

        public static int GetNextId() => Interlocked.Increment(ref _nextId);

        public static void RunOnStartup()
        {
            // Exchange lets only the first caller run the scan, even under concurrent calls; later
            // callers return at once, possibly before the first caller's methods have finished.
            if (Interlocked.Exchange(ref _startupDone, 1) == 1)
            {
                return;
            }
            const BindingFlags flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            foreach (var method in typeof(Common).Assembly.GetTypes().SelectMany(t => t.GetMethods(flags)).Where(m => m.IsDefined(typeof(OnStartupAttribute))))
            {
                try
                {
                    // Methods are invoked with no arguments, so a marked method that takes
                    // parameters throws here, and that error is only logged.
                    method.Invoke(null, null);
                }
                catch (Exception ex)
                {
                    Log.Write("OnStartup " + method.DeclaringType.FullName + "." + method.Name, ex);
                }
            }
        }

        public static void LinkerDoNotLink()
        {
            // Referencing these types in code keeps them in the linked assembly.
            GC.KeepAlive(new[] { typeof(Infrastructure.AppInstanceInfo), typeof(Warehouse.Document), typeof(Licensing.LicenseInfo) });
        }
    }
}

namespace Alnotor.Diagnostics
{
    public static class DiagnosticsHelper
    {
        public static void SetNewLog()
        {
            Log.Shutdown();
            Log.Write("---- new log ----");
        }
    }
}

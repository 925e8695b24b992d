/*
 * Reads the ExternalScannerEnabled flag from the default shared preferences on every access,
 * defaulting to false.
 */
using Android.Preferences;

namespace Alnotor.Warehouse.Compact.Preferences
{
    public class PreferenceUtils
    {
        public static PreferenceUtils Instance { get; } = new PreferenceUtils();

        public bool ExternalScannerEnabled => PreferenceManager.GetDefaultSharedPreferences(Common.Context).GetBoolean("ExternalScannerEnabled", false);
    }
}

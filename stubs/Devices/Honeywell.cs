// Stand-in: Honeywell terminals (not the vendor SDK).
using Android.Content;
using Alnotor.Devices.StandIn;

namespace Alnotor.Warehouse.Compact.Honeywell
{
    public class HoneywellMobileComputer : Terminal;
    public class HoneywellDataCollectionMobileComputer(Context context, bool keypad) : Terminal(context, keypad);
    public class HoneywellCK65MobileComputer(Context context) : Terminal(context, true);
    public class HoneywellEDA51KMobileComputer(Context context) : Terminal(context, true)
    {
        public override int? CustomEnterKeyCode => (int)Android.Views.Keycode.DpadCenter;
    }
    public class HoneywellCT40MobileComputer(Context context) : Terminal(context);
    public class HoneywellCT60MobileComputer(Context context) : Terminal(context);
}

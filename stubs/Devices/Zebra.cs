// Stand-in: Zebra and Motorola terminals (not the vendor SDK).
using Android.Content;
using Alnotor.Devices.StandIn;

namespace Alnotor.Compact.Core.Zebra
{
    public class ZebraMobileComputer(Context context) : Terminal(context);
    public class TC20MobileComputer(Context context) : Terminal(context);
    public class TC21MobileComputer(Context context) : Terminal(context);
    public class TC25MobileComputer(Context context) : Terminal(context);
    public class TC52MobileComputer(Context context) : Terminal(context);
    public class TC55MobileComputer(Context context) : Terminal(context);
    public class TC56MobileComputer(Context context) : Terminal(context);
    public class TC75MobileComputer(Context context) : Terminal(context);
    public class TC8000MobileComputer(Context context) : Terminal(context);
    public class EC30MobileComputer(Context context) : Terminal(context);
    public class MC33MobileComputer(Context context) : Terminal(context, true);
    public class MC93MobileComputer(Context context) : Terminal(context, true);
    public class MC2200MobileComputer(Context context) : Terminal(context, true);
    public class MC32N0MobileComputer(Context context) : Terminal(context, true);
}

namespace Alnotor.Compact.Hardware.EmdkX.CC600
{
    public class CC600MobileComputer(Context context) : PriceChecker(context);
}

namespace Alnotor.Warehouse.Compact.ZebraMC36
{
    public class ZebraMC36MobileComputer(Context context) : Terminal(context);
}

namespace Alnotor.Warehouse.Compact
{
    public class MotorolaMobileComputer : Terminal;
}

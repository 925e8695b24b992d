// Stand-in: Urovo terminals (not the vendor SDK).
using Android.Content;
using Alnotor.Devices.StandIn;

namespace Alnotor.Warehouse.Compact
{
    public class UrovoMobileComputer : Terminal;
    public class UrovoP8100MobileComputer : Terminal;
}

namespace Alnotor.Compact.Core.Urovo.i6200s
{
    public class Urovo9000MobileComputer() : Terminal(null, true);
    public class UrovoUBXSQ46MobileComputer : Terminal;
}

namespace Alnotor.Compact.Core.UrovoV5100
{
    public class UrovoV5100MobileComputer(Context context) : Terminal(context, true);
}

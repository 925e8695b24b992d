// Stand-in: Newland terminals and NQuire price checkers (not the vendor SDK).
using Android.Content;
using Alnotor.Devices.StandIn;

namespace Alnotor.Compact.Core.Newland
{
    public class NQ1000MobileComputer : PriceChecker;
}

namespace Alnotor.Warehouse.Compact.Newland
{
    public class Nq700MobileComputer(Context context) : PriceChecker(context);
    public class Nq300MobileComputer(Context context) : PriceChecker(context);
    public class NFT10MobileComputer(Context context) : Terminal(context);
    public class N7MobileComputer(Context context) : Terminal(context);
}

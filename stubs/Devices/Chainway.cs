// Stand-in: Chainway terminals (not the vendor SDK).
using Android.Content;
using Alnotor.Devices.StandIn;

namespace Alnotor.Compact.Core.Chainway
{
    public class ChainwayMobileComputer(Context context) : Terminal(context, true);
    public class ChainwayC4050MobileComputer(Context context) : Terminal(context, true);
    public class ChainwayC6000MobileComputer(Context context) : Terminal(context, true);
    public class ChainwayC60MobileComputer(Context context, bool keypad) : Terminal(context, keypad);
    public class ChainwayC71MobileComputer(Context context) : Terminal(context);
    public class ChainwayC72MobileComputer(Context context) : Terminal(context);
}

// Stand-in: Bluebird, Atol, CSI, CheckWay, Bixolon, iData, M3, Aisino, Hytera, PiTECH, MobileBase, AzurPOS terminals (not the vendor SDKs).
using Android.Content;
using Android.OS;
using Alnotor.Devices.StandIn;

namespace Alnotor.Compact.Core.Bluebird
{
    public class EF400MobileComputer(Context context) : Terminal(context);
    public class CK100MobileComputer : PriceChecker;
}

namespace Alnotor.Compact.Core.Atol
{
    public class AtolKioskMobileComputer(Context context) : PriceChecker(context);
}

namespace Alnotor.Compact.Core.SmartLite
{
    public class AtolSmartLiteMobileComputer(Context context) : Terminal(context);
}

namespace Alnotor.Compact.Hardware.Atol.SmartSlim
{
    public class AtolSmartSlimMobileComputer(Context context) : Terminal(context);
    public class AtolSmartSlimPlusMobileComputer(Context context) : Terminal(context);
}

namespace Alnotor.Compact.Core.CSI
{
    public class Z83MobileComputer : PriceChecker;
}

namespace Alnotor.Compact.Hardware.CSI
{
    public class CSIMobileOneComputer(Context context) : Terminal(context);
}

namespace Alnotor.Compact.Hardware.CheckWay.MobileComputers
{
    public class CheckWayID1101MobileComputer(Context context) : PriceChecker(context);
}

namespace Alnotor.Compact.Core.BixolonXQ840
{
    public class BixolonXQ840MobileComputer(Context context, Looper looper) : PriceChecker(context);
}

namespace Alnotor.Compact.Hardware.iData
{
    public class iData25MobileComputer(Context context) : Terminal(context);
}

namespace Alnotor.Compact.Core.M3
{
    public class M3MobileComputer(Context context) : Terminal(context);
}

namespace Alnotor.Compact.Core.Aisino
{
    public class AisinoMobileComputer : Terminal;
}

namespace Alnotor.Compact.Core.Hytera
{
    public class HyteraMobileComputer : Terminal;
}

namespace Alnotor.Warehouse.Compact.PiTECH
{
    public class PiTECHMobileComputer() : Terminal(null, true);
}

namespace Alnotor.Warehouse.Compact.MobilebaseDS9
{
    public class MobileBaseDS9MobileComputer(Context context, bool keypad = true) : Terminal(context, keypad);
    public class MobileBaseDS5MobileComputer(Context context) : Terminal(context, true);
}

namespace Alnotor.Compact.Core.AzurPOS
{
    public class AzurPosMobileComputer : Terminal;
}

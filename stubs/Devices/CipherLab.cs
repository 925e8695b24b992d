// Stand-in: CipherLab terminals (not the vendor SDK).
using Android.Content;
using Alnotor.Devices.StandIn;

namespace Alnotor.Hardware.CipherLab
{
    public class CipherLab9700MobileComputer(Context context) : Terminal(context, true);
    public class CipherLabRK25MobileComputer(Context context) : Terminal(context, true);
    public class CipherLabRS50MobileComputer(Context context) : Terminal(context);
    public class CipherLabRS30MobileComputer(Context context) : Terminal(context);
}

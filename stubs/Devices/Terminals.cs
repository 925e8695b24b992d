// Stand-in: base of the terminal stand-ins (not a vendor SDK): a hardware scanner fed by standin.intent.action.SCAN.
using Android.Content;
using Alnotor.Barcoding;

namespace Alnotor.Devices.StandIn
{
    public class Terminal : MobileComputer
    {
        readonly bool keypad;

        protected Terminal(Context context = null, bool keypad = false)
        {
            this.keypad = keypad;
        }

        public override bool IsHardwareScanner => true;
        public override bool HasArrows => keypad;
        protected override string ScanAction => Alnotor.Camera.Device.ScanAction;
    }

    public class PriceChecker(Context context = null) : Terminal(context)
    {
        public override bool IsPriceChecker => true;
        public override bool? PreferredBottomPanelHidden => true;
    }
}

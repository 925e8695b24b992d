// The launcher's part on the stand-in device: starts Mobile SMARTS' launcher activity (DESIGN.md §1).
using Alnotor.Warehouse.Compact;

namespace Launcher
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            return Android.StandIn.Device.Run(typeof(BaseForm), args);
        }
    }
}

// Stand-in: the phone camera's barcode scanner (not the real camera): while on, it takes barcodes from standin.intent.action.SCAN.
using Alnotor.Barcoding;

namespace Alnotor.Camera
{
    public class Device : BarcodeScanner
    {
        public static Device Current { get; set; }

        public bool IsShowing { get; private set; }

        public void ShowCameraPreviewUI(bool animate)
        {
            IsShowing = true;
        }

        public void HideCameraPreviewUI()
        {
            IsShowing = false;
        }
    }
}

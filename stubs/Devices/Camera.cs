// Stand-in: the phone camera's barcode scanner (not the real camera): while on, it takes barcodes from standin.intent.action.SCAN.
using Android.Views;
using Android.Widget;
using Alnotor.Barcoding;
using Alnotor.CompactForms;

namespace Alnotor.Camera
{
    public class Device : BarcodeScanner
    {
        public const string ScanAction = "standin.intent.action.SCAN";

        public static Device Current { get; set; }

        public Device() : base(ScanAction)
        {
        }

        public bool IsShowing { get; private set; }
        TextView _preview;

        public void ShowCameraPreviewUI(bool animate)
        {
            IsShowing = true;
            _preview ??= new TextView(FormStack.OwnerForm) { Text = "camera preview" };
            if (_preview.Parent == null)
            {
                FormStack.OwnerForm.FormsLayout.AddView(_preview);
            }
            _preview.Visibility = ViewStates.Visible;
        }

        public void HideCameraPreviewUI()
        {
            IsShowing = false;
            if (_preview != null)
            {
                _preview.Visibility = ViewStates.Gone;
            }
        }
    }
}

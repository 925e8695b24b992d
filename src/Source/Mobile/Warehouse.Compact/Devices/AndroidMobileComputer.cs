/*
 * Makes the phone camera act as the barcode scanner of the Android device. A single shared camera
 * device is created lazily, only when no hardware scanner is present and camera permission has
 * been granted, and its scans are passed to OnScan of the current device. The turn-on and turn-off
 * paths share static helpers, so the scanner overrides and the toggle button act on the same
 * camera.
 */
using Android.Content.PM;
using AndroidX.Core.Content;

using Alnotor.Barcoding;
using Alnotor.CompactForms;

namespace Alnotor.Warehouse.Compact
{
    public class AndroidMobileComputer : MobileComputer
    {
        public override object Scanner => Camera.Device.Current;

        /// <summary>
        /// Low-density screens ask for the action bar to be hidden; null leaves the choice open.
        /// </summary>
        public override bool? PreferredActionBarHidden => Common.Context.Resources.DisplayMetrics.DensityDpi == Android.Util.DisplayMetricsDensity.Low ? true : null;

        public static MobileComputer CreateAndroidMobile()
        {
            var computer = new AndroidMobileComputer();
            InitGlobalCameraScanner();
            return computer;
        }

        /// <summary>
        /// Safe to call repeatedly: once a camera device exists, nothing is created again.
        /// </summary>
        public static void InitGlobalCameraScanner()
        {
            if (Camera.Device.Current == null && CommonDevice.Current?.IsHardwareScanner != true
                && ContextCompat.CheckSelfPermission(Common.Context, "android.permission.CAMERA") == Permission.Granted)
            {
                Camera.Device.Current = new Camera.Device();
                // Scans go to whichever device is current when they arrive, not to the instance
                // that set up the camera.
                Camera.Device.Current.Scan += (s, e) => (CommonDevice.Current as AndroidMobileComputer)?.OnScan(e.BarcodeData.Data);
            }
        }

        public static void GlobalCameraClick()
        {
            // The toggle runs through FormStack.InvokeIfNeeded, so it can be called from any
            // thread.
            FormStack.InvokeIfNeeded(() =>
            {
                if (Camera.Device.Current?.IsTurnedOn == true)
                {
                    TurnOffCamera();
                }
                else
                {
                    TurnOnCamera();
                }
            });
        }

        public override void TurnOnScanner() => TurnOnCamera();

        public override void TurnOffScanner() => TurnOffCamera();

        static void TurnOnCamera()
        {
            // Trying to create the device here lets the camera work once permission is granted
            // after startup; if it still cannot be created, the null checks make the calls do
            // nothing.
            InitGlobalCameraScanner();
            Camera.Device.Current?.TurnOn();
            Camera.Device.Current?.ShowCameraPreviewUI(true);
        }

        static void TurnOffCamera()
        {
            // The preview is hidden before the camera is turned off.
            Camera.Device.Current?.HideCameraPreviewUI();
            Camera.Device.Current?.TurnOff();
        }
    }
}

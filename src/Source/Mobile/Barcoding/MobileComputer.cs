/*
 * Routes barcode scans from a device broadcast to the forms. A MobileComputer subclass names the
 * broadcast action, and its BarcodeScanner registers a receiver for it and raises each non-empty
 * "data" extra as a scan. OnScan then moves to the UI thread and offers the scan to PreviewScan
 * subscribers first. It passes the scan to the active form only if no subscriber set Handled.
 * CommonDevice holds the one current device, and DisposeAll turns off its scanner and the camera
 * device.
 */
using System;

using Android.Content;
using Android.Content.PM;

using Alnotor.CompactForms;

namespace Alnotor.Barcoding
{
    public static class CommonDevice
    {
        static MobileComputer _current;

        // A replaced device is released, so that only the current one delivers scans.
        public static MobileComputer Current
        {
            get => _current;
            set
            {
                if (_current != value)
                {
                    _current?.Dispose();
                }
                _current = value;
            }
        }

        public static void DisposeAll()
        {
            // Current keeps its reference after this call; the camera preview is hidden and the
            // camera turned off only if a camera device exists.
            Current?.Dispose();
            Camera.Device.Current?.HideCameraPreviewUI();
            Camera.Device.Current?.TurnOff();
        }
    }

    public class MobileComputer : IDisposable
    {
        BarcodeScanner scanner;

        /// <summary>
        /// The constructor calls the virtual IsHardwareScanner and possibly TurnOnScanner, which
        /// reads the virtual ScanAction, so subclass overrides run before the subclass constructor
        /// body and must not rely on fields it sets.
        /// </summary>
        protected MobileComputer()
        {
            if (IsHardwareScanner)
            {
                TurnOnScanner();
            }
        }

        public virtual bool IsHardwareScanner => false;
        public virtual bool HasArrows => false;
        public virtual bool IsPriceChecker => false;
        public virtual bool IsConnected => true;
        public virtual int? CustomEnterKeyCode => null;
        public virtual int? CustomEscapeKeyCode => null;
        public virtual bool? PreferredBottomPanelHidden => null;
        public virtual bool? PreferredLeftMenuLandscapeHidden => null;
        public virtual bool? PreferredActionBarHidden => null;
        public virtual ScreenOrientation? PreferredScreenOrientation => null;
        public virtual object Scanner => scanner;

        // The broadcast that brings this device's barcodes.
        protected virtual string ScanAction => null;

        /// <summary>
        /// Raised on the UI thread before the active form sees a scan; setting Handled keeps the
        /// form from receiving it.
        /// </summary>
        public event EventHandler<ScanEventArgs> PreviewScan;

        public virtual void TurnOnScanner()
        {
            // The scanner and its Scan handler are created once, so repeated TurnOnScanner calls
            // never subscribe OnScan twice; later calls only re-register the receiver if it was
            // turned off.
            if (scanner == null)
            {
                scanner = new BarcodeScanner(ScanAction);
                scanner.Scan += (s, e) => OnScan(e.BarcodeData.Data);
            }
            scanner.TurnOn();
        }

        public virtual void TurnOffScanner()
        {
            scanner?.TurnOff();
        }

        public virtual void EnterLockMode()
        {
            FormStack.InvokeIfNeeded(() => FormStack.OwnerForm.StartLockTask());
        }

        public virtual void ExitLockMode()
        {
            FormStack.InvokeIfNeeded(() => FormStack.OwnerForm.StopLockTask());
        }

        protected void OnScan(string data)
        {
            // When called off the UI thread, this waits until the handlers have run there and
            // rethrows any exception they raise.
            FormStack.InvokeIfNeeded(() =>
            {
                var e = new ScanEventArgs(new BarcodeData(data));
                PreviewScan?.Invoke(this, e);
                if (!e.Handled)
                {
                    FormStack.ActiveForm?.ProcessScan(e);
                }
            });
        }

        public virtual void Dispose()
        {
            TurnOffScanner();
        }
    }

    public class BarcodeScanner : BroadcastReceiver
    {
        readonly string _action;

        public BarcodeScanner(string action)
        {
            _action = action;
        }

        public bool IsTurnedOn { get; private set; }

        public event EventHandler<ScanEventArgs> Scan;

        /// <summary>
        /// IsTurnedOn keeps the same receiver from being registered twice, and TurnOff unregisters
        /// it once only, because Android throws when unregistering a receiver that is not
        /// registered.
        /// </summary>
        public virtual void TurnOn()
        {
            if (!IsTurnedOn)
            {
                Common.Context.RegisterReceiver(this, new IntentFilter(_action));
                IsTurnedOn = true;
            }
        }

        public virtual void TurnOff()
        {
            if (IsTurnedOn)
            {
                Common.Context.UnregisterReceiver(this);
                IsTurnedOn = false;
            }
        }

        public override void OnReceive(Context context, Intent intent)
        {
            // A missing extra, a null value or an empty string raises no event.
            var data = intent.Extras?.Get("data")?.ToString();
            if (!string.IsNullOrEmpty(data))
            {
                Scan?.Invoke(this, new ScanEventArgs(new BarcodeData(data)));
            }
        }
    }

    public class ScanEventArgs : EventArgs
    {
        public ScanEventArgs(BarcodeData data)
        {
            BarcodeData = data;
        }

        public BarcodeData BarcodeData { get; }
        public bool Handled { get; set; }
    }

    public class BarcodeData
    {
        public BarcodeData(string data)
        {
            Data = data;
        }

        public string Data { get; }

        /// <summary>
        /// This is an ordinal, case-sensitive prefix test, so "WIFI:..." matches and "wifi:..."
        /// does not.
        /// </summary>
        public bool IsBarcodeWiFiConnection()
        {
            return Data.StartsWith("WIFI:", StringComparison.Ordinal);
        }
    }
}

/*
 * Base activity that hosts the form stack and routes input to it. Every key event is remapped so
 * the configured Enter and Escape keys become the standard codes. Enter, Back and Escape are then
 * handled on key-up. Enter goes to the active form, while Back first closes an open drawer, then
 * goes to an active scanner, and only then to the form. Permission requests are tracked by request
 * code so each result calls its own granted or denied callback. Device-specific behaviour is left
 * to abstract members.
 */
using System;
using System.Collections.Generic;

using Android.App;
using Android.Content.PM;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.Core.App;
using AndroidX.Core.Content;

namespace Alnotor.CompactForms
{
    public abstract class MainActivity : AppCompatActivity
    {
        protected RelativeLayout _layoutMain, _layout;
        protected ActionBar.NavigationMenuManager _navigationMenuManager;
        protected ActionBar.ActionBarManager _actionBarManager;
        protected bool showQuickActionsMenu;
        protected View bottomBar;
        protected View contentLayout;
        protected IMenu menu;
        protected int _resBatteryRunOut, _resCell, _resError, _resIncoming, _resBarcode, _resRfid, _resMessage, _resScan,
            _resCheckList, _resCamera, _resBtnDefault, _resBtnFocused, _resBtnPressed;
        public int DemoTextShape;

        readonly Dictionary<int, (System.Action granted, System.Action denied)> _permissionRequests = new Dictionary<int, (System.Action, System.Action)>();
        /// <summary>
        /// Request codes start at 1 and grow with each request, so pending requests never share a
        /// code.
        /// </summary>
        int _nextRequestCode = 1;

        public ActionBar.ActionBarManager ActionBarManager => _actionBarManager;
        internal RelativeLayout FormsLayout => _layout;

        public abstract bool HasCamera { get; }
        public abstract bool IsHardScannerPresent { get; }
        public abstract bool IsTurnedOnScanner { get; }
        public abstract bool IsBluetoothScannerEnabled { get; }
        public abstract bool IsDebugging { get; }
        public abstract string CurrentAppId { get; }
        public abstract ScreenOrientation ScreenOrientationDefault { get; }
        public abstract bool LeftMenuLandscapeShowDefault { get; }
        public abstract bool? ActionBarHidingConfigured { get; }
        public abstract bool ActionBarShowDefault { get; }
        public abstract bool ActionBarHidingHardwareForced { get; }
        public abstract bool? BottomBarHidingConfigured { get; }
        public abstract ViewStates BottomBarVisibility { get; }
        public abstract Drawable FloatingButtonDrawable { get; set; }
        public abstract void GlobalCameraClick();
        public abstract void InitGlobalCameraScannerIfNeed();
        public abstract void TurnOnScanner();
        public abstract void TurnOffScanner();
        public abstract void UpdateScreenOrientation();
        public abstract void UpdateLeftMenuConfig();
        public abstract void ShowFloatingButton();
        public abstract void HideFloatingButton();
        protected abstract void RaiseFloatingButtonClickEvent();
        public abstract bool RaiseFloatingButtonClickIfScannerActive();
        public abstract void RestartApplication(int errorCode = 0, bool crash = false);
        public abstract void FinishApplication(int errorCode = 0);
        public abstract void ProcessLogin();
        public abstract void DumpLogcat();
        public abstract (string PluginIntentName, string PluginPackageName) GetMobileComputerPluginInfoIfAvailable();
        public abstract object CreateDefaultMobileComputer();

        public double GetScreenSize()
        {
            var m = Resources.DisplayMetrics;
            // Gives the diagonal in inches from pixel counts and dpi: 1080 by 1920 pixels at 420
            // dpi on both axes gives about 2.57 and 4.57 inches, so about 5.2.
            return Math.Sqrt(Math.Pow(m.WidthPixels / m.Xdpi, 2) + Math.Pow(m.HeightPixels / m.Ydpi, 2));
        }

        internal void OnFloatingButtonClick() => RaiseFloatingButtonClickEvent();

        public virtual void ResetFonts(bool defaults = false)
        {
        }

        protected override void OnResume()
        {
            base.OnResume();
            // The running mark is set on every resume, so a run resumed after OnApplicationClosing
            // counts as running again.
            CrashDetect.CrashDetector.SetRunningMark(this, true);
        }

        public bool CheckHavePermission(string permission)
        {
            return ContextCompat.CheckSelfPermission(this, permission) == Permission.Granted;
        }

        public void ShowMessagePermission(Activity activity, string message, System.Action then)
        {
            MessageBox.Open(activity, message, LR.Get("Permissions"), MessageBoxButtons.OK, null, r => then());
        }

        public void CheckAndRequestPermissions(string[] rights, System.Action onGranted, System.Action onDenied, bool first)
        {
            var code = _nextRequestCode++;
            // The callbacks are stored under a new code before the request, so the result can find
            // them.
            _permissionRequests[code] = (onGranted, onDenied);
            ActivityCompat.RequestPermissions(this, rights, code);
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            // Results for codes this activity never issued, or has already handled, are ignored.
            if (!_permissionRequests.Remove(requestCode, out var callbacks))
            {
                return;
            }
            // Granted only if at least one result came back and all are Granted; an empty array,
            // as when the request is interrupted, calls denied.
            var granted = grantResults.Length > 0 && System.Array.TrueForAll(grantResults, g => g == Permission.Granted);
            (granted ? callbacks.granted : callbacks.denied)?.Invoke();
        }

        public override bool DispatchKeyEvent(KeyEvent e)
        {
            return keyEventInternal(RemapKey(e));
        }

        protected KeyEvent RemapKey(KeyEvent e)
        {
            var code = e.KeyCode == FormOptions.EnterKey ? Keycode.Enter : e.KeyCode == FormOptions.EscapeKey ? Keycode.Escape : e.KeyCode;
            // The original event is returned when no remap applies; otherwise a copy keeps the
            // times, action and repeat count with the new code.
            return code == e.KeyCode ? e : new KeyEvent(e.DownTime, e.EventTime, e.Action, code, e.RepeatCount);
        }

        protected bool keyEventInternal(KeyEvent e)
        {
            var form = FormStack.ActiveForm;
            var code = e.KeyCode;
            // While a form is open, Enter, Back and Escape are consumed on both down and up, so
            // the base activity never sees them; with no form, or on a canceled event, they pass
            // through.
            if (form != null && !e.IsCanceled && (code == Keycode.Enter || code == Keycode.Back || code == Keycode.Escape))
            {
                // Acts only on key-up with repeat count 0, so key-down and repeated downs are
                // consumed without any action.
                if (e.Action == KeyEventActions.Up && e.RepeatCount == 0)
                {
                    if (code == Keycode.Enter)
                    {
                        form.ProcessEnter();
                    }
                    else if (!CloseDrawer() && !RaiseFloatingButtonClickIfScannerActive())
                    {
                        // Reached only when no drawer was open and
                        // RaiseFloatingButtonClickIfScannerActive returned false.
                        form.ProcessBack();
                    }
                }
                return true;
            }
            return base.DispatchKeyEvent(e);
        }

        bool CloseDrawer()
        {
            var drawer = _navigationMenuManager?.Drawer;
            // Only a drawer open on the start edge counts; a closed drawer, or no drawer when no
            // menu manager is set, lets Back go on.
            if (drawer == null || !drawer.IsDrawerOpen((int)GravityFlags.Start))
            {
                return false;
            }
            drawer.CloseDrawers();
            return true;
        }
    }
}

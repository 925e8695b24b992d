/*
 * Runs the launcher activity up to the main work form. OnCreate starts a permission chain
 * (storage, phone state, camera). StartAfterRequestPermissions then starts a background
 * InitializeThread that assigns a CommonDevice or connects a scanner plugin by manufacturer and
 * model. After that, InitLayout builds the drawer and toolbar on the UI thread and AfterOnLoad
 * selects a database. Login, CheckLogin, SelectWarehouse and StartMainForm follow, with configured
 * start, login and exit workflows around them. Steps share state through FormStack.Session keys
 * such as QuickRun, AppId, UserId and currentUser, and FormStack_Closed picks the next step from
 * the type of each closed form.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics;
using Android.OS;
using Android.Preferences;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using AndroidX.DrawerLayout.Widget;
using AndroidX.AppCompat.Widget;
using AndroidX.AppCompat.App;
using AndroidX.Core.Content;
using Google.Android.Material.AppBar;
using Google.Android.Material.Navigation;

using Alnotor;
using Alnotor.Barcoding;
using Alnotor.CompactForms;
using Alnotor.Infrastructure;
using Alnotor.Warehouse.Compact;
using Alnotor.Warehouse.Compact.Controls;
using Alnotor.Warehouse.Compact.Config;
using Alnotor.Warehouse.Compact.Exchanging;
using MobileSMARTS;

namespace Alnotor.Warehouse.Compact
{
    /// <summary>
    /// The activity is the launcher entry point. ConfigurationChanges lists Orientation, ScreenSize
    /// and the keyboard changes, so rotating the device calls OnConfigurationChanged instead of
    /// recreating the activity. The ActionView filter with a custom scheme delivers links that
    /// TryParseIntent passes to CaptureScannedBaseString. The filter whose action equals ExtraKey
    /// lets another app start this activity with extras. AdjustPan keeps the layout size when the
    /// soft keyboard opens.
    /// </summary>
    [Activity(Label = "Mobile SMARTS", MainLauncher = true, Theme = "@style/App.Splash", Icon = "@drawable/MobileSMARTS", ConfigurationChanges = ConfigChanges.Keyboard | ConfigChanges.KeyboardHidden | ConfigChanges.Orientation | ConfigChanges.ScreenSize, WindowSoftInputMode = SoftInput.AdjustPan, Name = "alnotor.warehouse.compact.BaseForm",
        HardwareAccelerated = true)]
    [IntentFilter(new[] { Android.Content.Intent.ActionMain }, Categories = new[] { "android.intent.category.EVOTOR", Android.Content.Intent.CategoryDefault, Android.Content.Intent.CategoryLauncher })]
    [IntentFilter(new[] { Android.Content.Intent.ActionView }, Categories = new[] { Android.Content.Intent.CategoryBrowsable, Android.Content.Intent.CategoryDefault }, DataScheme = "mobilesmarts")]
    [IntentFilter(new[] { "com.alnotor.mobilesmarts" }, Categories = new[] { Android.Content.Intent.CategoryDefault })]
    [IntentFilter(new[] { "com.symbol.datawedge.api.RESULT_ACTION" }, Categories = new[] { Android.Content.Intent.CategoryDefault })]
    [MetaData("ru.evotor.launcher.BACKGROUND_COLOR", Value = "#30541B")]
    public class BaseForm : Alnotor.CompactForms.MainActivity, Java.Lang.Thread.IUncaughtExceptionHandler
    {
        // Prefix tested with StartsWith in TryParseIntent. Any intent action that begins with this
        // text, including the exact value from the third intent filter, is handled as a launch by
        // another application.
        public const string ExtraKey = "com.alnotor.mobilesmarts";

        // Static lock shared by GetMaintViewlayout and OnCreateOptionsMenu, so rebuilding the
        // panel layout and copying the previous toolbar menu never interleave. This holds even
        // when a configuration change triggers the rebuild while the menu callback arrives.
        private static object _createLockObject = new object();

        // Created in InitLayout and null until then, so SetPrimaryColorTextState and the header
        // updates in MainApp_CurrentUserChanged depend on the layout already existing.
        private NavigationView _navigationView;
        // Written by InitializeThread on a background thread and read by AfterOnLoad. AfterOnLoad
        // is started only later, from InitLayout, so the value is set by the time it is read.
        private bool _startupInitialized;

        private const string FontName = "Tahoma";       

        // Root view currently set as content. GetMaintViewlayout returns it unchanged when the
        // landscape mode it needs equals the action bar manager's current mode.
        // OnConfigurationChanged treats null as a layout not built yet and skips the rebuild.
        private View _panelLayout;
        // True from the moment BeginOnExitHandler starts an exit workflow until an ActionForm
        // closes. While it is true, FormStack_Closed does not start a second exit workflow.
        private bool _startOnExitHandler;
        // Registered in OnCreate for USB state broadcasts and unregistered in OnDestroy, so it
        // stays registered for the whole activity lifetime.
        private UsbBroadcastReceiver _usbCheckState = new UsbBroadcastReceiver();
        // Registered in OnCreate for connectivity broadcasts and unregistered in OnDestroy, paired
        // like the USB receiver.
        private ConnectivityChangeBroadcastReceiver _connectionCheckState = new ConnectivityChangeBroadcastReceiver();
        // Registered once, on the first OnResume after start-up, and guarded by the registered
        // flag. OnResume runs many times, while OnDestroy must unregister exactly one
        // registration.
        private ScreenLockReceiver screenLockReceiver = new ScreenLockReceiver();
        private ImageView _rfidPictureBox;

        // Non-null only from the moment SetLockTaskAppIfNeed registers it until
        // RegisterLockAcquired or OnDestroy unregisters it. Both set it back to null, so the
        // receiver is never unregistered twice.
        private LockReceiver lockReceiver; 

        // True while the crash-log dialog from OnCreate is pending. OnConfigurationChanged then
        // passes the change straight to the base class, because the layout fields have not been
        // built yet.
        bool IsCrashDetectedAskToSendLogs = false;

        // Set after screenLockReceiver is registered. OnDestroy unregisters that receiver only
        // when this is true, since the activity may be destroyed before a full OnResume has run.
        bool registered = false;

        // Update download dialog shared between the prompt callbacks, CheckUpdate_DownloadProgress
        // and CheckUpdate_DownloadComplete. The completion handler hides it and sets it back to
        // null, and the progress handler ignores events while it is null.
        private ProgressMessage progress;
        // Path of the package file being downloaded. Each download prompt overwrites it before
        // starting, and CheckUpdate_DownloadComplete installs from whatever it holds at
        // completion.
        private string updateFilePath;
        // Menu of the toolbar that GetMaintViewlayout replaces. OnCreateOptionsMenu copies its
        // plain items into the new menu and then clears it, so menu items survive a layout
        // rebuild.
        private IMenu oldMenu;
        private LinearLayout bottomBarLayout;
        private TextView _userLabel;
        private TextView _userSubLabel;

        // Depends only on whether Camera.Device.Current is set, not on what camera hardware the
        // device has.
        public override bool HasCamera => Camera.Device.Current != null;

        public override void GlobalCameraClick()
        {
            AndroidMobileComputer.GlobalCameraClick();
        }

        public override void InitGlobalCameraScannerIfNeed()
        {
            AndroidMobileComputer.InitGlobalCameraScanner();
        }

        // False when no device object exists yet, as well as when the device reports no hardware
        // scanner.
        public override bool IsHardScannerPresent => CommonDevice.Current?.IsHardwareScanner == true;
        public override void TurnOnScanner()
        {
            CommonDevice.Current?.TurnOnScanner();
        }

        public override void TurnOffScanner()
        {
            CommonDevice.Current?.TurnOffScanner();
        }

        // Only a device whose Scanner is a BarcodeScanner can report an active scanner. Any other
        // scanner type, or no device at all, reads as off.
        public override bool IsTurnedOnScanner
        {
            get
            {
                if (CommonDevice.Current?.Scanner is BarcodeScanner bs)
                {
                    return bs.IsTurnedOn;
                }

                return false;
            }
        }

        public override bool IsBluetoothScannerEnabled => Preferences.PreferenceUtils.Instance.ExternalScannerEnabled;

        // Resolves the default orientation in priority order. A style/ScreenOrientation value of
        // Landscape gives SensorLandscape and Portrait gives Portrait, both compared
        // case-insensitively; Auto, an unknown value or no value leaves Unspecified. Unspecified
        // then falls to the device's preferred orientation, then to Landscape in kiosk mode, then
        // to screen size. Example: no configuration value, no device preference, no kiosk and
        // GetScreenSize() returning 7.0 give Sensor; 5.0 gives Portrait.
        public override ScreenOrientation ScreenOrientationDefault
        {
            get
            {
                ScreenOrientation result = ScreenOrientation.Unspecified;

                var presource = MainApp.Configuration["style"]["ScreenOrientation"];
                if (!string.IsNullOrEmpty(presource))
                {
                    if (string.Compare(presource, "Landscape", StringComparison.OrdinalIgnoreCase) == 0)
                        result = ScreenOrientation.SensorLandscape;
                    else if (string.Compare(presource, "Portrait", StringComparison.OrdinalIgnoreCase) == 0)
                        result = ScreenOrientation.Portrait;
                    else if (string.Compare(presource, "Auto", StringComparison.OrdinalIgnoreCase) == 0)
                        result = ScreenOrientation.Unspecified;
                }

                if (result == ScreenOrientation.Unspecified)
                {
                    // Despite its name, true means no device preference was found, so the kiosk
                    // and screen-size defaults below still apply.
                    var hasValue = true;
                    if (CommonDevice.Current != null)
                    {
                        if (CommonDevice.Current.PreferredScreenOrientation.HasValue)
                        {
                            hasValue = false;
                            result = CommonDevice.Current.PreferredScreenOrientation.Value;
                        }
                    }

                    if (hasValue)
                    {
                        if (CompactForms.FormOptions.Kiosk)
                        {
                            result = ScreenOrientation.Landscape;
                        }
                        else
                        {
                            // The comparison is inclusive: a GetScreenSize() result of exactly 6.5
                            // already gives Sensor.
                            result = GetScreenSize() >= 6.5 ? ScreenOrientation.Sensor : ScreenOrientation.Portrait;
                        }
                    }
                }

                return result;
            }
        }

        // Returns 0 when the user has not enabled an orientation override, and otherwise the
        // stored choice index plus one. Stored indexes 0, 1 and 2 therefore become 1, 2 and 3,
        // which keeps 0 free to mean no override in UpdateOrientation.
        public int ScreenOrientationPreferenced
        {
            get
            {
                var prefs = PreferenceManager.GetDefaultSharedPreferences(this);
                if (prefs.GetBoolean("orientationValue21", false))
                    return prefs.GetInt("orientationValue22", 0) + 1;
                else
                    return 0;
            }
        }

        // Applies the user override or the computed default to RequestedOrientation. Override
        // value 2 maps to SensorLandscape and 3 to Portrait. Value 1, stored index 0, keeps
        // Unspecified and does not fall back to ScreenOrientationDefault. Example: stored index 1
        // gives 2 and forces SensorLandscape.
        public void UpdateOrientation()
        {
            var orientation = ScreenOrientation.Unspecified;
            var orientationValue = ScreenOrientationPreferenced;
            if (orientationValue > 0)
            {
                switch (orientationValue)
                {
                    case 2: orientation = ScreenOrientation.SensorLandscape; break;
                    case 3: orientation = ScreenOrientation.Portrait; break;
                }
            }
            else
                orientation = ScreenOrientationDefault;
            // Assigning RequestedOrientation can rotate the activity immediately; the rotation
            // then arrives through OnConfigurationChanged.
            RequestedOrientation = orientation;
        }

        // Orientation is applied first because GetMaintViewlayout also reads RequestedOrientation
        // when it chooses the landscape or portrait panel. The theme is reapplied afterwards
        // because the rebuild may install a new toolbar.
        public override void UpdateScreenOrientation()
        {
            UpdateOrientation();
            _panelLayout = GetMaintViewlayout(_layoutMain, _navigationMenuManager, IsLandscape());
            UpdateTheme();
        }

        // The stored leftPanelbehavior preference means 0 use the computed default, 1 show the
        // quick actions panel, and any other value hide it. When the key is absent the default is
        // used. The result goes to showQuickActionsMenu, which GetMaintViewlayout reads to choose
        // between the drawer and the permanent side panel, so this runs before the layout is
        // built.
        public override void UpdateLeftMenuConfig()
        {
            bool? b = null;
            ISharedPreferences preferences = PreferenceManager.GetDefaultSharedPreferences(this);
            if (preferences.Contains("leftPanelbehavior"))
            {
                int pval = preferences.GetInt("leftPanelbehavior", 1);
                if (pval == 0)
                    b = LeftMenuLandscapeShowDefault;
                else
                    b = (pval == 1);
            }
            else
                b = LeftMenuLandscapeShowDefault;

            if (b != null && b.HasValue)
                showQuickActionsMenu = b.Value;
            else
            {
                showQuickActionsMenu = LeftMenuLandscapeShowDefault;
            }
        }

        // Kiosk mode always hides the side panel. Otherwise a device preference wins and is
        // inverted, since that preference describes hiding. Without one,
        // style/ShowQuickActionsMenu parsed as a boolean decides, and an absent or unparsable
        // value keeps true.
        public override bool LeftMenuLandscapeShowDefault
        {
            get
            {
                bool result = true;
                if (CompactForms.FormOptions.Kiosk)
                {
                    result = false;
                }
                else
                {
                    var hasValue = true;
                    if (CommonDevice.Current != null)
                    {
                        if (CommonDevice.Current.PreferredLeftMenuLandscapeHidden.HasValue)
                        {
                            hasValue = false;
                            result = !CommonDevice.Current.PreferredLeftMenuLandscapeHidden.Value;
                        }
                    }

                    if (hasValue)
                    {
                        var presource = MainApp.Configuration["style"]["ShowQuickActionsMenu"];
                        if (!string.IsNullOrEmpty(presource))
                        {
                            if (bool.TryParse(presource, out var buf))
                                result = buf;
                        }
                    }
                }
                return result;
            }
        }

        // Three-way answer: true to hide, false to show, null when nothing is configured.
        // ForceHideActionBar set to true wins. Otherwise ShowActionBar equal to True in any letter
        // case means show, and any other non-empty text means hide. Example: False and no both
        // return true.
        public override bool? ActionBarHidingConfigured
        {
            get
            {
                if (MainApp.Configuration["style"].GetBoolean("ForceHideActionBar", false))
                {
                    return true;
                }

                var presource = MainApp.Configuration["style"]["ShowActionBar"];
                if (string.IsNullOrEmpty(presource)) return null;
                return !string.Equals(presource, "True", StringComparison.OrdinalIgnoreCase);
            }
        }

        // Hardware rules override configuration. With no configuration, where
        // ActionBarHidingConfigured is null, the action bar is shown.
        public override bool ActionBarShowDefault
        {
            get
            {
                if (ActionBarHidingHardwareForced) return false;

                var result = ActionBarHidingConfigured ?? false;
                return !result;
            }
        }

        // Kiosk mode always forces hiding. A MobileComputer device decides by its
        // PreferredActionBarHidden when that is set, and otherwise does not force hiding. Only
        // when there is no device, or a device of another type, does a low-density screen force
        // hiding.
        public override bool ActionBarHidingHardwareForced
        {
            get
            {
                var result = false;
                if (CompactForms.FormOptions.Kiosk)
                {
                    result = true;
                }
                else if (CommonDevice.Current is MobileComputer mc)
                {
                    if (mc.PreferredActionBarHidden != null)
                        result = (bool)mc.PreferredActionBarHidden;
                }
                else
                    result = (Resources.DisplayMetrics.DensityDpi == Android.Util.DisplayMetricsDensity.Low);
                return result;
            }
        }

        // Null when HideBottomBar is absent or empty. Otherwise it is true only for the text True
        // in any letter case, so every other value means not hidden.
        public override bool? BottomBarHidingConfigured
        {
            get
            {
                var presource = MainApp.Configuration["style"]["HideBottomBar"];
                if (string.IsNullOrEmpty(presource)) return null;
                var result = string.Equals(presource, "True", StringComparison.OrdinalIgnoreCase);
                return result;
            }
        }

        // Always Gone. AfterInitHardwareThread copies this to the bottom bar it creates, so the
        // bar stays hidden regardless of BottomBarHidingConfigured.
        public override ViewStates BottomBarVisibility => ViewStates.Gone;

        public override string CurrentAppId => MainApp.ApplicationId;

        public override void ShowFloatingButton()
        {
            FloatingActionButton.Default.Show();
        }

        public override void HideFloatingButton()
        {
            FloatingActionButton.Default.Hide();
        }

        public override Android.Graphics.Drawables.Drawable FloatingButtonDrawable
        {
            get { return FloatingActionButton.Default.FloatingButtonDrawable; }
            set { FloatingActionButton.Default.SetFloatingButtonDrawable(value); } 
        }

        // Queued to the thread pool, so the click handlers run after this method returns and not
        // on the calling thread.
        protected override void RaiseFloatingButtonClickEvent()
        {
            ThreadPool.QueueUserWorkItem(x => FloatingActionButton.Default.RaiseFloatingButtonClickEvent());
        }

        // Lets a key press act as a camera scan trigger. On a device with a hardware scanner it
        // always returns false. Otherwise it raises the floating button click synchronously and
        // returns true, but only while the camera preview is showing.
        public override bool RaiseFloatingButtonClickIfScannerActive()
        {
            var hardScanner = false;
            if (CommonDevice.Current != null)
            {
                hardScanner = CommonDevice.Current.IsHardwareScanner;
            }

            if (hardScanner)
            {
                return false;
            }

            if (Camera.Device.Current != null && Camera.Device.Current.IsShowing)
            {
                FloatingActionButton.Default.RaiseFloatingButtonClickEvent();
                return true;
            }

            return false;
        }

        // Registers or updates a database described by a scanned link. The list lookup may extract
        // the demo configuration when no databases exist yet. A known Id is merged through
        // UpdateBase, and an unknown one is saved as new.
        static void RegisterNewApp(Alnotor.Infrastructure.AppInstanceInfo selected)
        {
            // register new application
            var apps = GetCheckedAppList(true, true);

            // Paths are filled before the lookup so a new entry is saved with its storage paths.
            // For an existing entry, UpdateBase replaces two of them with the stored ones.
            Alnotor.Infrastructure.AppInstanceInfo.FillPathes(selected);

            var existing = apps.FindById(selected.Id);
            if (existing == null)
            {
                selected.Save();
            }
            else
            {
                UpdateBase(selected, existing);
            }
        }

        // Keeps the configuration and documents folders of the database already registered, so
        // re-registering the same Id reuses its files. Every other field of the new description,
        // such as the server address, is saved.
        static void UpdateBase(Alnotor.Infrastructure.AppInstanceInfo info, Alnotor.Infrastructure.AppInstanceInfo old)
        {
            info.ConfigurationPath = old.ConfigurationPath;
            info.DocumentsPath = old.DocumentsPath;
            info.Save();
        }

        // Deserializes a database description received from a server and rejects it when the
        // configuration filters it out. Otherwise it stores the address and port the description
        // came from and registers it. On success it sets QuickRun and AppId in the session, so
        // start-up opens this database without the selection form. Any exception is logged and
        // yields false.
        static bool TryAddAndSelect(string appInstance, string addressPort)
        {
            var result = false;
            try
            {
                if (!string.IsNullOrEmpty(appInstance))
                {
                    var info = DataExchanging.Serializer.Deserialize(appInstance) as Alnotor.Infrastructure.AppInstanceInfo;
                    if (info != null)
                    {
                        if (!Config.Config.Instance.IsAppFiltered(info))
                        {
                            info.MSServerAddress = addressPort;
                            RegisterNewApp(info);
                            CompactForms.FormStack.Session["QuickRun"] = true;
                            CompactForms.FormStack.Session["AppId"] = info.Id;
                            result = true;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                Log.Write(LR.Get("Error when scanning the database barcode."), ex);
            }
            return result;
        }

        bool CaptureScannedBaseString(string url)
        {
            var result = false;

            string errorStr = null;

            if (url.StartsWith("mobilesmarts://"))
            {
                try
                {
                    MSConnectionString objMSConn = null;
                    try
                    {
                        objMSConn = MSConnectionString.Parse(url);
                    }
                    catch (System.Exception ex)
                    {
                        errorStr = ex.Message;
                    }

                    // A parse failure leaves errorStr set and skips the whole lookup, so the
                    // method returns false without logging anything.
                    if (errorStr == null && !string.IsNullOrEmpty(objMSConn.MainHost))
                    {
                        var scheme = objMSConn.UrlScheme;
                        if (scheme == "mobilesmarts")
                        {
                            scheme = "http";
                        }

                        var ms1 = Alnotor.Infrastructure.ManagerService.GetService(scheme + "://" + objMSConn.MainHost + "/" + objMSConn.BaseIdentifierAsString);
                        if (ms1 != null)
                        {
                            // The timeout is in milliseconds, so each host gets five seconds.
                            ms1.Timeout = 5000;

                            // Set only when the main host throws. An empty answer from the main
                            // host does not send the lookup to the alternative hosts.
                            bool bServerForIdNotFound = false;
                            string AppInfoStr = null;
                            string testAddrPort = null;

                            try
                            {
                                AppInfoStr = ms1.GetServerAppInstanceById(objMSConn.BaseIdentifierAsString);                         
                                testAddrPort = ms1.AddressPort;
                            }
                            catch (System.Exception)
                            {
                                bServerForIdNotFound = true;
                            }

                            if (bServerForIdNotFound && objMSConn.HaveAltHosts)
                            {
                                // Tries the alternative hosts in order and stops at the first one
                                // whose calls do not throw. A host for which GetService returns
                                // null also counts as answered, so the loop can end without a
                                // description.
                                foreach (var altHost in objMSConn.AltHosts)
                                {
                                    var bServerNotResponsed = false;
                                    try
                                    {
                                        var ms2 = Alnotor.Infrastructure.ManagerService.GetService(scheme + "://" + altHost + "/" + objMSConn.BaseIdentifierAsString);
                                        if (ms2 != null)
                                        {
                                            ms2.Timeout = 5000;

                                            AppInfoStr = ms2.GetServerAppInstanceById(objMSConn.BaseIdentifierAsString);

                                            testAddrPort = ms2.AddressPort;
                                        }
                                    }
                                    catch (System.Exception)
                                    {
                                        bServerNotResponsed = true;
                                    }

                                    if (!bServerNotResponsed)
                                    {
                                        break;
                                    }
                                }
                            }


                            // Both values are required. AddressPort of whichever host answered is
                            // stored as the database's server address.
                            if (!string.IsNullOrEmpty(AppInfoStr) && !string.IsNullOrEmpty(testAddrPort))
                            {
                                result = TryAddAndSelect(AppInfoStr, testAddrPort);
                            }
                        }

                    }
                }
                catch (System.Exception ex)
                {

                    Log.Write(LR.Get("Error when scanning the database barcode."), ex);
                }
            }

            return result;
        }

        // Reads the launching intent. A view intent with data is treated as a scanned database
        // link, and that outcome is returned. An action beginning with ExtraKey marks an external
        // launch: IntentRun is set, the current application id is cleared, and non-empty AppId,
        // IntentReply and IntentDocument extras are copied into session state. That path returns
        // false so the caller still restores saved state. Any other intent returns false without
        // changes.
        bool TryParseIntent()
        {
            var result = false;
            if (Intent.Action == Android.Content.Intent.ActionView && !string.IsNullOrEmpty(Intent.DataString))
            {
                result = CaptureScannedBaseString(Intent.DataString);
            }
            else if (!string.IsNullOrEmpty(Intent.Action) && Intent.Action.StartsWith(ExtraKey))
            {
                CompactForms.FormStack.Session["IntentRun"] = true;
                MainApp.ApplicationId = null;

                // Intent.Extras is null when the caller supplied no extras, so each read falls
                // back to an empty string.
                var appId = Intent.Extras == null ? "" : Intent.Extras.GetString("AppId", "");
                if (!string.IsNullOrEmpty(appId))
                {
                    CompactForms.FormStack.Session["AppId"] = appId;
                }

                var intentReply = Intent.Extras == null ? string.Empty : Intent.Extras.GetString("IntentReply", string.Empty);

                if (!string.IsNullOrEmpty(intentReply))
                {
                    CompactForms.FormStack.Session["IntentReply"] = intentReply;
                }

                var intentDocument = Intent.Extras == null ? string.Empty : Intent.Extras.GetString("IntentDocument", string.Empty);
                if (!string.IsNullOrEmpty(intentDocument))
                {
                    // IsIntentWithDocument is set only when the document extra is non-empty.
                    MainApp.IsIntentWithDocument = true;
                    CompactForms.FormStack.Session["IntentDocumentString"] = intentDocument;
                }
            }

            return result;
        }

        // Persists autoRun as true when the intent carries SetAutoRun set to true. Commit writes
        // synchronously, so the flag is in storage before start-up continues.
        bool TryParseAutorunIntent()
        {
            var result = false;
            if (Intent.HasExtra("SetAutoRun") && Intent.Extras.GetBoolean("SetAutoRun", false))
            {
                ISharedPreferences prefs = PreferenceManager.GetDefaultSharedPreferences(this);
                if (prefs != null)
                {
                    prefs.Edit().PutBoolean("autoRun", true).Commit();
                }
                result = true;
            }
            return result;
        }



        // Records that the lock-task permission has been obtained and drops the result receiver.
        // It is reached either from LockReceiver when the helper reports success, or directly from
        // SetLockTaskAppIfNeed. The null check lets it run more than once without a second
        // UnregisterReceiver.
        private void RegisterLockAcquired()
        {
            PreferenceManager.GetDefaultSharedPreferences(this).Edit().PutBoolean("lockAcquired", true).Commit();

            if (lockReceiver != null)
            {
                UnregisterReceiver(lockReceiver);                
                lockReceiver = null;
            }


        }

        // Ensures this package may use lock task mode. When the device policy already permits it,
        // the flag is stored at once. Otherwise it looks for a broadcast receiver handling the
        // helper action. If one exists, it sends that receiver an explicit broadcast carrying this
        // package name and requiring the helper permission, and registers LockReceiver for the
        // reply. It then restarts a service answering the same intent. Any exception is logged at
        // debug level.
        private void SetLockTaskAppIfNeed()
        {
            try
            {
                Android.App.Admin.DevicePolicyManager dm = (Android.App.Admin.DevicePolicyManager)this.GetSystemService(Context.DevicePolicyService);

                if (!dm.IsLockTaskPermitted(PackageName))
                {
                    Intent IntentReSetDevice = new Intent("alnotor.InstallHelper");
                    var resolvers = this.PackageManager.QueryBroadcastReceivers(IntentReSetDevice, PackageInfoFlags.Receivers);
                    //если ничего не нашли, то и смысла пытаться выдавать разрешение нет

                    var packageSet = false;


                    // Only the first matching receiver is addressed, by its package and a fixed
                    // receiver class name; without any receiver nothing is requested.
                    if (resolvers != null && resolvers.Count > 0)
                    {                      
                        var ri = resolvers[0];
                        ComponentName cnReSetDevice = new ComponentName(ri.ActivityInfo.PackageName, "alnotor.warehouse.compact.InstallHelperReceiver");
                        IntentReSetDevice.SetPackage(ri.ActivityInfo.PackageName);
                        IntentReSetDevice.SetComponent(cnReSetDevice);
                        IntentReSetDevice.PutExtra("PackageName", PackageName);

                        // The reply receiver is registered before the broadcast is sent, so an
                        // immediate reply is not missed.
                        lockReceiver = new LockReceiver(RegisterLockAcquired);
                        RegisterReceiver(this.lockReceiver, new IntentFilter("alnotor.InstallHelper.Result"));

                        SendBroadcast(IntentReSetDevice, "com.alnotor.InstallHelperPermission");

                        packageSet = true;
                    }

                    if (packageSet)
                    {
                        resolvers = this.PackageManager.QueryIntentServices(IntentReSetDevice, PackageInfoFlags.Services);
                        // A copy is used so the service component set below does not change the
                        // broadcast intent.
                        Intent eintent = new Intent(IntentReSetDevice);
                        if (resolvers != null && resolvers.Count > 0)
                        {
                            var selectedService = resolvers[0];
                            ComponentName cn = new ComponentName(selectedService.ServiceInfo.PackageName, selectedService.ServiceInfo.Name);
                            eintent.SetComponent(cn);
                            eintent.PutExtra("PackageName", PackageName);
                            StopService(eintent);
                            // From API 26, starting a service from the background requires
                            // StartForegroundService; older versions use StartService.
                            if (Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.O)
                            {
                                StartForegroundService(eintent);
                            }
                            else
                            {
                                StartService(eintent);
                            }

                            StopService(eintent);

                            // Marked as acquired right after the service calls, without waiting
                            // for any reply to the broadcast.
                            RegisterLockAcquired();                            
                        }

                        
                    }
                }
                else
                {
                    RegisterLockAcquired();
                }
            }
            catch (Exception e)
            {
                Log.Write("SetLockTaskAppIfNeed", e, Log.LogType.Debug);
            }
        }

        // Switches the SQLite wrapper to serialized threading mode, in which one connection may be
        // used from several threads. SQLite accepts this global setting only before it
        // initializes, so it is called first in OnCreate. A failure is logged at debug level and
        // start-up continues.
        private void InitMonoSQliteSerialized()
        {
            try
            {
                Mono.Data.Sqlite.SqliteConnection.SetConfig(Mono.Data.Sqlite.SQLiteConfig.Serialized);
            }
            catch (Exception)
            {
                Log.Write(LR.GetLog("Error setting Mono.Data.Sqlite.SQLiteConfig.Serialized"), Log.LogType.Debug);
            }
        }

        // Entry point of the activity. The regular theme replaces the splash theme, USB and
        // connectivity receivers are registered, and the crash detector is asked about the
        // previous run before base.OnCreate. Without a crash the permission chain starts at once.
        // After a crash, the logger and localization are prepared and the user is asked to send
        // logs; the chain then starts only from CrashDetector_CrashLogsSendingCompleteOrCanceled.
        // The Opened subscription at the end runs only after the awaited start completes, or at
        // once on the crash path.
        protected override async void OnCreate(Bundle bundle)
        {
            // A theme must be applied before base.OnCreate creates the window for it to take
            // effect.
            this.SetTheme(Resource.Style.App);
            InitMonoSQliteSerialized();
            Intent intent = Intent;
            // The extras are kept in the session when the activity is reopened from the preference
            // screen.
            if (intent != null && intent.Extras != null && intent.Extras.GetBoolean("WasInPreferenceActivity", false))
            {
                CompactForms.FormStack.Session["WasInPreferenceActivity"] = intent.Extras;
            }

            RegisterReceiver(_usbCheckState, new IntentFilter("android.hardware.usb.action.USB_STATE"));
            RegisterReceiver(_connectionCheckState, new IntentFilter("android.net.conn.CONNECTIVITY_CHANGE"));
            // Evaluated before base.OnCreate so the answer refers to the previous run and not to
            // this one.
            var isCrashedPreviously = CompactForms.CrashDetect.CrashDetector.IsCrashedPreviously(this);

            base.OnCreate(bundle);
            // Static event; links rendered in text blocks are opened through OnUrlDirection.
            TextBlock.OnUrlDirection += OnUrlDirection;

            if (!isCrashedPreviously)
            {
                CompactForms.FormStack.OwnerForm = this;
                await RequestPermissionsAndStart(true, bundle);
            }
            else
            {
                CompactForms.FormStack.OwnerForm = this;
                MainApp.InitLogger(this);
                IsCrashDetectedAskToSendLogs = true;
                LR.InitializeAssets();
                // Removing before adding keeps exactly one subscription if OnCreate runs again in
                // the same process.
                CompactForms.CrashDetect.CrashDetector.CrashLogsSendingCompleteOrCanceled -= CrashDetector_CrashLogsSendingCompleteOrCanceled;
                CompactForms.CrashDetect.CrashDetector.CrashLogsSendingCompleteOrCanceled += CrashDetector_CrashLogsSendingCompleteOrCanceled;
                CompactForms.CrashDetect.CrashDetector.AskAndSendCrashLogsIfNeed(this, bundle);
            }
            // close Splash Screen if main form is opened
            Alnotor.CompactForms.FormStack.Opened += FormStack_Opened;
        }

        // Reacts only to the first opening with a non-null sender: it unsubscribes itself, closes
        // the splash screen and, on kiosk devices, locks the interface. A null sender leaves the
        // subscription in place for the next opening.
        private void FormStack_Opened(object sender, EventArgs e)
        {
            if (sender != null)
            {
                Alnotor.CompactForms.FormStack.Opened -= FormStack_Opened;
                Splash.Close(true);
                if (FormOptions.Kiosk)
                {
                    CommonDevice.Current.EnterLockMode();
                }
            }
        }

        // Opens a link from rendered text. A file: prefix of five characters is stripped, so
        // file:/data/a.pdf becomes /data/a.pdf, and the file is opened with actionType as its MIME
        // type. Anything else is parsed as a URI and viewed. Errors, such as no app being able to
        // handle the link, are only logged.
        private void OnUrlDirection(string strDirection, string actionType)
        {
            try
            {
                if (strDirection.StartsWith("file:"))
                {
                    string filePath = strDirection.Substring(5);
                    if (!string.IsNullOrEmpty(filePath))
                    {
                        Intent intent = new Intent(Intent.ActionView);
                        Java.IO.File file = new Java.IO.File(filePath);
                        Android.Net.Uri path = null;
                        if (Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.N)
                        {
                            path = AndroidX.Core.Content.FileProvider.GetUriForFile(this, "com.alnotor.android.MobileSMARTS.v3.provider", file);
                            intent.AddFlags(ActivityFlags.GrantReadUriPermission);
                        }
                        else
                        {
                            path = Android.Net.Uri.FromFile(file);
                        }

                        intent.SetDataAndType(path, actionType);
                        intent.AddFlags(ActivityFlags.NewTask);
                        StartActivity(intent);
                    }
                }
                else
                {
                    // URL
                    Android.Net.Uri uri = Android.Net.Uri.Parse(strDirection);
                    Intent intent = new Intent(Intent.ActionView, uri);
                    StartActivity(intent);
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        // Resumes start-up after the crash-log dialog. The sender is expected to be the
        // saved-state bundle passed to the detector. Any other sender becomes null, and start-up
        // proceeds without saved state.
        private async void CrashDetector_CrashLogsSendingCompleteOrCanceled(object sender, EventArgs e)
        {
            IsCrashDetectedAskToSendLogs = false;
            CompactForms.CrashDetect.CrashDetector.CrashLogsSendingCompleteOrCanceled -= CrashDetector_CrashLogsSendingCompleteOrCanceled;
            var bundle = sender as Bundle;
            await RequestPermissionsAndStart(true, bundle);
        }

        // Schedules a relaunch of this activity one second from now, then ends the process through
        // FinishApplication; the alarm is what brings the application back. A crash restart adds
        // the crash extra. Request code 999 with OneShot fires once. API 23+ uses
        // SetExactAndAllowWhileIdle so the alarm also fires in Doze, and API 19 to 22 uses
        // SetExact because plain Set is inexact there. RTC uses wall-clock time without waking the
        // device.
        public override void RestartApplication(int errorCode = 0, bool crash = false)
        {
            var intent = new Intent(this, typeof(BaseForm));
            if (crash)
            {
                intent.PutExtra("crash", true);
            }

            intent.AddFlags(ActivityFlags.NewTask | ActivityFlags.SingleTop);
            var pending = PendingIntent.GetActivity(Android.App.Application.Context, 999, intent, PendingIntentFlags.OneShot);
            var mgr = (AlarmManager)Android.App.Application.Context.GetSystemService(Context.AlarmService);
            if (Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.Kitkat)
            {
                if (Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.M)
                {
                    mgr.SetExactAndAllowWhileIdle(AlarmType.Rtc, Java.Lang.JavaSystem.CurrentTimeMillis() + 1000, pending);
                }
                else
                {
                    mgr.SetExact(AlarmType.Rtc, Java.Lang.JavaSystem.CurrentTimeMillis() + 1000, pending);
                }
            }
            else
            {
                mgr.Set(AlarmType.Rtc, Java.Lang.JavaSystem.CurrentTimeMillis() + 1000, pending);
            }

            FinishApplication(errorCode);
        }

        // Ends the process. The crash detector is notified through OnApplicationClosing, devices
        // are released, the activity finishes, and the process exits with errorCode. Nothing after
        // the exit call runs, so callers must do their own cleanup first.
        public override void FinishApplication(int errorCode = 0)
        {
            CompactForms.CrashDetect.CrashDetector.OnApplicationClosing(this);
            // cleaning all compact device native classes
            CommonDevice.DisposeAll();
            Finish();
            Java.Lang.JavaSystem.Exit(errorCode);
        }

        // Last link of the permission chain. When the camera permission is present, start-up
        // continues at once. Otherwise an explanation is shown and the permission requested. Both
        // the granted and the denied callback continue start-up, so the camera is optional.
        async Task CheckAndRequestCameraPermission(Bundle bundle)
        {
            // ensure had required permissions for CAMERA
            if (CheckHavePermission("android.permission.CAMERA"))
            {
                await StartAfterRequestPermissions(bundle);
            }
            else
            { 
                var rights = new[] { "android.permission.CAMERA" };
                string message = LR.Get("To use device camera for barcode scanning, you must obtain permission to access the camera.\n\nOtherwise, you will be unable to use this convenient app function.");
                ShowMessagePermission(this, message, () => CheckAndRequestPermissions(rights, async () => await StartAfterRequestPermissions(bundle), async () => await StartAfterRequestPermissions(bundle), true));
            }
        }

        // Middle link of the chain. From API 29 nothing is requested and the chain moves on. The
        // same happens when the configuration does not need a device id or the permission is
        // already present. Otherwise the request is explained and made, and both outcomes register
        // the device id before continuing to the camera step.
        async Task CheckAndRequestPhoneStatePermission(Bundle bundle)
        {
            // ensure had required permissions for READ_PHONE_STATE
            if (Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.Q)
            {
                await CheckAndRequestCameraPermission(bundle);
            }
            else if (!Config.Config.Instance.NeedDeviceId || CheckHavePermission("android.permission.READ_PHONE_STATE"))
            {
                await CheckAndRequestCameraPermission(bundle);
            }
            else
            {
                var rights = new[] { "android.permission.READ_PHONE_STATE" };
                string message = LR.Get("To get IMEI or serial number, the app needs permission to access the device status.\n\nWithout this permission, you will have problems obtaining a license for the program.");
                ShowMessagePermission(this, message, () => CheckAndRequestPermissions(rights,
                    async () =>
                    {
                        MainApp.RegisterDeviceId();
                        await CheckAndRequestCameraPermission(bundle);
                    },
                    async () =>
                    {
                        MainApp.RegisterDeviceId();
                        await CheckAndRequestCameraPermission(bundle);
                    }, true));
            }
        }

        // First link of the chain; file access is mandatory. When access is granted, the logger is
        // initialized and the chain continues; the logger needs file access, so it starts only
        // here. On denial the permission is checked again. If it is still missing, a toast is
        // shown and the application finishes one second later; otherwise the chain continues after
        // the same delay.
        async Task CheckAndRequestStoragePermission(bool first, Bundle bundle)
        {
            // STORAGE member is mandatory - the applications is not work without 

            // ensure had required permissions for WRITE_EXTERNAL_STORAGE
            if (CheckHavePermission("android.permission.WRITE_EXTERNAL_STORAGE"))
            {
                await CheckAndRequestPhoneStatePermission(bundle);
            }
            else
            {
                var rights = new[] { "android.permission.WRITE_EXTERNAL_STORAGE" };
                string message = LR.Get("To use the app, you must obtain permission to access files.\n\nThis is mandatory – the app cannot work without this permission and will be closed. ");
                ShowMessagePermission(this, message, () => CheckAndRequestPermissions(rights,
                    async () =>
                    {
                        MainApp.InitLogger(this);
                        await CheckAndRequestPhoneStatePermission(bundle);
                    },
                    () =>
                    {
                        var start = true;
                        if (ContextCompat.CheckSelfPermission(this, "android.permission.WRITE_EXTERNAL_STORAGE") != Permission.Granted)
                        {
                            Toast.MakeText(this, LR.Get("You cannot continue without file access permission!"), ToastLength.Long).Show();
                            start = false;
                        }

                        // The one-second delay gives the toast time to appear before
                        // FinishApplication ends the process.
                        new Handler().PostDelayed(async () =>
                        {
                            if (start)
                            {
                                await CheckAndRequestPhoneStatePermission(bundle);
                            }
                            else
                            {
                                FinishApplication();
                            }
                        }, 1000);
                    }, first));
            }
        }

        async Task RequestPermissionsAndStart(bool first, Bundle bundle)
        {
            // Localization assets are loaded on the thread pool first, because every permission
            // dialog text goes through LR.Get.
            await System.Threading.Tasks.Task.Run(() => LR.InitializeAssets());
            await CheckAndRequestStoragePermission(first, bundle);
        }

        // Runs once permissions are settled. It installs exception handlers, requests lock task
        // mode, sets the shared contexts, loads extensions, clears forms and workspace views, and
        // runs the start-up initializers and the first async initialization. It then shows the
        // splash activity, applies the launching intent or else recent saved state, detects kiosk
        // hardware and starts InitializeThread. FormStack.Closed is subscribed here, so form
        // closings drive navigation from then on.
        async Task StartAfterRequestPermissions(Bundle bundle)
        {
            if (Thread.CurrentThread.Name != "GUI") { Thread.CurrentThread.Name = "GUI"; }
            InitUnhandledExceptionHandler();
            SetLockTaskAppIfNeed();

            // сразу выставляем флаг для персиста информации о запуске приложения при автозагрузке
            TryParseAutorunIntent();

            // have to be written before MainApp.StartupInitialize for correct application start logging record
            if (MainApp.Context == null)
            {
                MainApp.Context = this;
            }
            Alnotor.Common.Context = this;

            // Runs on the thread pool without being awaited, so start-up does not wait for it, and
            // any exception is discarded.
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    Alnotor.Common.LinkerDoNotLink();
                    // setting the control of application volume
                    VolumeControlStream = Android.Media.Stream.Music;
                }
                catch
                {
                }

            });
            // loading additional complimentary libraries
            Config.Config.LoadAssetsExtentions();
            // Forms left on the stack are removed before start-up shows new ones.
            CompactForms.FormStack.ClearFormStack();
            // clear all content on startup
            try
            {
                if (ActionSession.ActiveSession != null && ActionSession.ActiveSession.Workspace != null)
                {
                    ActionSession.ActiveSession.Workspace.RemoveAllViews();
                }
            }
            catch (Exception ex)
            {
                Log.Write(nameof(StartAfterRequestPermissions), ex, Log.LogType.Error);
            }

            CompactForms.FormStack.OwnerForm = this;
            // run all "startup" reflection initializers
            Alnotor.Common.RunOnStartup();
            await Alnotor.Warehouse.Compact.MainApp.StartupInitializeFirst(this);

            // The splash activity starts after the first initialization and stays open until
            // FormStack_Opened closes it.
            StartActivity(new Intent(this, typeof(Splash)));
            CompactForms.FloatingActionButton.DbDirectory = Alnotor.Warehouse.PathConfiguration.MainPath;

            // A launching intent that registers a scanned database takes precedence. Only
            // otherwise does LoadStateFromBundle restore state saved within the last 20 minutes.
            if (!TryParseIntent())
            {
                LoadStateFromBundle(bundle);
            }
            // Set before InitializeThread starts, because AfterInitHardwareThread reads Kiosk when
            // it computes the orientation and left-panel defaults.
            CompactForms.FormOptions.Kiosk = IsKiosk();
            // Device detection, styles and hardware set-up run on this new thread, off the UI
            // thread.
            new Thread(InitializeThread).Start();

            Alnotor.CompactForms.FormStack.Closed += FormStack_Closed;
            Services.ExchangeIntentService.CheckStart();
        }

        // Returns right after base.OnPause when start-up has not yet set Common.Context, so
        // MainApp is never paused before it exists. Update events are unsubscribed, so update
        // prompts appear only while the activity is in the foreground. The crash detector is
        // notified through OnApplicationClosing.
        protected override void OnPause()
        {
            base.OnPause();
            Log.Write("base.OnPause()", Log.LogType.Debug);
            if (Alnotor.Common.Context == null) { return; }
            MainApp.Pause();
            Log.Write("MainApp.Pause()", Log.LogType.Debug);
            CheckUpdate.UpdateAvailable -= BaseForm_UpdateAvailable;
            CheckUpdate.UpdateUnavailable -= CheckUpdate_UpdateUnavailable;
            CheckUpdate.PluginsUpdateAvailable -= CheckUpdate_PluginsUpdateAvailable;

            CompactForms.CrashDetect.CrashDetector.OnApplicationClosing(this);
            Log.Write("CompactForms.CrashDetect.CrashDetector.OnApplicationClosing(this)", Log.LogType.Debug);
        }

        // Mirror of OnPause. Before start-up sets the shared context nothing is done, so the first
        // OnResume after OnCreate usually subscribes nothing. Afterwards, each resume adds back
        // the three update handlers that the preceding pause removed, keeping one subscription
        // each.
        protected override void OnResume()
        {
            base.OnResume();
            Log.Write("base.OnResume()", Log.LogType.Debug);
            if (Alnotor.Common.Context == null) { return; }
            if (!registered)
            {
                var filter = new IntentFilter();
                filter.AddAction(Intent.ActionScreenOff);
                filter.AddAction(Intent.ActionScreenOn);
                RegisterReceiver(screenLockReceiver, filter);
                registered = true;
            }

            MainApp.Resume();
            Log.Write("MainApp.Resume()", Log.LogType.Debug);
            CheckUpdate.UpdateAvailable += BaseForm_UpdateAvailable;
            CheckUpdate.UpdateUnavailable += CheckUpdate_UpdateUnavailable;
            CheckUpdate.PluginsUpdateAvailable += CheckUpdate_PluginsUpdateAvailable;
        }

        // Offers plugin updates one at a time on a pool thread; the sender is the array of
        // available plugin descriptions. For each plugin, a Yes/No dialog is shown and the worker
        // blocks on waitEvent until the dialog callback sets it. No moves on to the next plugin.
        // Yes starts that plugin's download and stops the loop, so at most one plugin downloads
        // per notification.
        private void CheckUpdate_PluginsUpdateAvailable(object sender, EventArgs e)
        {
            try
            {
                ThreadPool.QueueUserWorkItem(x =>
                {
                    CheckUpdate.SoftwareVersionDescription[] availablePlugs = sender as CheckUpdate.SoftwareVersionDescription[];

                    bool isBreak = false;

                    ManualResetEvent waitEvent = new ManualResetEvent(false);
                    foreach (CheckUpdate.SoftwareVersionDescription plug in availablePlugs)
                    {
                        waitEvent.Reset();

                        MessageBox.Show(
                                        string.Format(LR.Get("Update is available\n {0}\n version {1}.\n Download and update now?"), plug.ProductName, plug.Version.ToString()),
                                        LR.Get("Updating"),
                                        MessageBoxButtons.YesNo,
                                        new string[] { LR.Get("Yes"), LR.Get("No") },
                                        (res) =>
                                        {
                                            if (res == DialogResult.Yes)
                                            {
                                                progress = new ProgressMessage(LR.Get("Downloading an update "), true);
                                                try
                                                {
                                                    progress.Show();

                                                    var dir = MainApp.LaunchDirectory + "/Updates/";
                                                    if (!System.IO.Directory.Exists(dir))
                                                    {
                                                        System.IO.Directory.CreateDirectory(dir);
                                                    }

                                                    // A new GUID in the file name gives each plugin
                                                    // package its own file: Updates/update, then a
                                                    // 36-character GUID, then .apk.
                                                    updateFilePath = dir + "update" + Guid.NewGuid() + ".apk";

                                                    CheckUpdate.DownloadProgress += CheckUpdate_DownloadProgress;
                                                    CheckUpdate.DownloadComplete += CheckUpdate_DownloadComplete;
                                                    CheckUpdate.Download(plug.FilePath, updateFilePath);
                                                }
                                                catch (Exception ex)
                                                {
                                                    // A failure before the download starts goes through
                                                    // the completion handler, which unsubscribes the
                                                    // events, hides the progress dialog and reports the
                                                    // error.
                                                    CheckUpdate_DownloadComplete(null, new AsyncCompletedEventArgs(ex, false, null));
                                                }
                                                finally
                                                {
                                                    // isBreak is set in finally, so a failed attempt
                                                    // also ends the loop.
                                                    isBreak = true;
                                                }
                                            }

                                            waitEvent.Set();
                                        });


                        waitEvent.WaitOne();

                        if (isBreak)
                            break;
                    }



                });
            }
            catch (Exception)
            {
            }
        }

        // Shown when no newer version exists. When any license has an expired update subscription,
        // the message names the first such license's SupportUntilDate instead of showing the plain
        // text.
        private void CheckUpdate_UpdateUnavailable(object sender, EventArgs e)
        {
            var outdatedLicInfos = Licensing.LicenseExpirationHelper.GetOutdatedLicsIfAvailable();
            if (outdatedLicInfos.Count > 0)
            {
                MessageBox.Show(
                                string.Format(LR.Get("New app version not found.\nThe subscription for updates expired on {0}.\nRenew the subscription to be able to get updates. "), outdatedLicInfos[0].SupportUntilDate.Value.ToShortDateString()),
                                LR.Get("Updating")
                                );
                return;
            }
            MessageBox.Show(LR.Get("New app version not found. "),
                    LR.Get("Updating"));
        }

        // Handles the three-button prompt from BaseForm_UpdateAvailable. Yes downloads in chunks
        // with a cancellable progress dialog; its Cancel button cancels the token given to
        // DownloadChunked. The third button, labelled as not asking again, returns Cancel and
        // stores the offered version in LastCheckUpdateVersion. No does nothing.
        private void UpdateMessageResult(DialogResult result, CheckUpdate.SoftwareVersionDescription plug)
        {
            if (result == DialogResult.Yes)
            {
                CancellationTokenSource cancelTokenSource = new CancellationTokenSource();
                CancellationToken token = cancelTokenSource.Token;
                progress = new ProgressMessage(LR.Get("Downloading an update "), true, false, LR.Get("Cancel"),
                    () =>
                    {
                        cancelTokenSource.Cancel();
                    });
                try
                {
                    progress.Show();

                    var dir = MainApp.LaunchDirectory + "/Updates/";
                    if (!System.IO.Directory.Exists(dir))
                    {
                        System.IO.Directory.CreateDirectory(dir);
                    }

                    // The file name is fixed, so each application update download replaces the
                    // previous file.
                    updateFilePath = dir + "update.apk";

                    CheckUpdate.DownloadProgress += CheckUpdate_DownloadProgress;
                    CheckUpdate.DownloadComplete += CheckUpdate_DownloadComplete;
                    CheckUpdate.DownloadChunked(plug.FilePath, updateFilePath, token);
                }
                catch (Exception ex)
                {
                    CheckUpdate_DownloadComplete(null, new AsyncCompletedEventArgs(ex, false, null));
                }

            }
            else if (result == DialogResult.Cancel)
            {
                var prs = PreferenceManager.GetDefaultSharedPreferences(FormStack.OwnerForm);
                if (prs != null)
                {
                    prs.Edit().PutString("LastCheckUpdateVersion", plug.Version.ToString()).Commit();
                }
            }
        }

        // Handles an available application update on a pool thread; the sender is the update
        // description. An expired update subscription only informs the user. Otherwise a
        // Yes/No/Cancel prompt leads to UpdateMessageResult. A SupportUntilLicensingException
        // thrown while checking licenses shows a message with the new version and a help link.
        private void BaseForm_UpdateAvailable(object sender, EventArgs e)
        {
            try
            {
                ThreadPool.QueueUserWorkItem(x =>
                {
                    CheckUpdate.SoftwareVersionDescription appUpd = sender as CheckUpdate.SoftwareVersionDescription;
                    try
                    {
                        var outdatedLicInfos = Licensing.LicenseExpirationHelper.GetOutdatedLicsIfAvailable();
                        if (outdatedLicInfos.Count > 0)
                        {
                            MessageBox.Show(
                                            string.Format(LR.Get("You can upgrade the app from version {0} to {1}. At the same time, {2} the subscription period for updates expired.\nsubscribe renewal is required to be able to upgrade."), MainApp.ProgramVersion, appUpd.Version.ToString(), outdatedLicInfos[0].SupportUntilDate.Value.ToShortDateString()),
                                            LR.Get("Updating"));
                        }
                        else
                        {
                            MessageBox.Show(
                                            string.Format(LR.Get("The app update from version {0} to {1} is available. Download and update now?"), MainApp.ProgramVersion, appUpd.Version.ToString()),
                                            LR.Get("Updating"),
                                            MessageBoxButtons.YesNoCancel,
                                            new string[] { LR.Get("Yes"), LR.Get("No"), LR.Get("Do not ask again") },
                                            (res) => UpdateMessageResult(res, appUpd));
                        }
                    }
                    catch (Licensing.SupportUntilLicensingException)
                    {
                        MessageBox.Show(
                                        string.Format(LR.Get("A new version of the program has been released {0}, but the update is not possible because the subscription period for the update has expired.\n<a href =\"https://www.alnotor.ru/support/70236/\">Читать подробнее</a>"), appUpd.Version.ToString()),
                                        LR.Get("Updating"));

                    }


                });
            }
            catch (Exception)
            {
            }
        }

        // Ends any download. Both event handlers are removed first, so each download attaches them
        // afresh and a later download never receives them twice. On success the file is announced
        // through NotifyFileChanged and handed to the package installer. A cancellation or an
        // error is reported to the user, and an error is also logged.
        void CheckUpdate_DownloadComplete(object sender, AsyncCompletedEventArgs e)
        {
            CheckUpdate.DownloadProgress -= CheckUpdate_DownloadProgress;
            CheckUpdate.DownloadComplete -= CheckUpdate_DownloadComplete;

            // progress is non-null here because every path that subscribes this handler creates
            // the dialog first.
            progress.Hide();
            progress = null;

            if (!e.Cancelled && e.Error == null)
            {
                MainApp.NotifyFileChanged(updateFilePath);
                AndroidOps.Install(this, updateFilePath);
            }
            else
            {
                if (e.Cancelled)
                {
                    MessageBox.Show(LR.Get("Application update interrupted."), LR.Get("Updating"));
                }
                else if (e.Error != null)
                {
                    Log.Write(e.Error.Message, e.Error);
                    MessageBox.Show(LR.Get("Error downloading an application update file."), LR.Get("Updating"));
                }

            }
        }

        // Updates the progress dialog. When the server gives no total size, TotalBytesToReceive is
        // -1 and the bar shows whole megabytes received, clamped to 0..100. Example: 35,500,000
        // bytes show 35, and anything over 100 MB shows 100. Otherwise ProgressPercentage is used.
        // Events arriving after the dialog is cleared are ignored, and exceptions are swallowed.
        void CheckUpdate_DownloadProgress(object sender, System.Net.DownloadProgressChangedEventArgs e)
        {
            try
            {
                if (progress == null)
                    return;

                progress.Indeterminate = false;
                if (e.TotalBytesToReceive == -1)
                {
                    progress.ProgressValue = Convert.ToInt32(e.BytesReceived / 1000000);
                    if (progress.ProgressValue > 100)
                    {
                        progress.ProgressValue = 100;
                    }
                    if (progress.ProgressValue < 0)
                    {
                        progress.ProgressValue = 0;
                    }
                }
                else
                {
                    progress.ProgressValue = e.ProgressPercentage;
                }
            }
            catch
            {
            }
        }

        // Restores a recent session after the process was recreated. State is used only when it
        // has a StateTime no more than 20 minutes old. Example: state saved 15 minutes ago is
        // restored, state saved 25 minutes ago is ignored. Restoring sets QuickRun and copies each
        // saved id into the session, which Login, SelectWarehouse and AfterOnLoad then use to skip
        // their selection forms.
        void LoadStateFromBundle(Bundle bundle)
        {
            if (bundle == null || !bundle.ContainsKey("StateTime"))
            {
                return;
            }

            // StateTime holds DateTime.Now.Ticks from SaveInstanceState, so both sides use local
            // time.
            var time = new DateTime(bundle.GetLong("StateTime"));
            if ((DateTime.Now - time).TotalMinutes > 20)
            {
                return;
            }

            FormStack.Session["QuickRun"] = true;
            if (bundle.ContainsKey("AppId"))
            {
                FormStack.Session["AppId"] = bundle.GetString("AppId");
            }
            if (bundle.ContainsKey("UserId"))
            {
                FormStack.Session["UserId"] = bundle.GetString("UserId");
            }
            if (bundle.ContainsKey("WarehouseId"))
            {
                FormStack.Session["WarehouseId"] = bundle.GetString("WarehouseId");
            }
            if (bundle.ContainsKey("OpenedDocumentId"))
            {
                FormStack.Session["OpenedDocumentId"] = bundle.GetString("OpenedDocumentId");
            }
            if (bundle.ContainsKey("OpenedDocumentTypeName"))
            {
                FormStack.Session["OpenedDocumentTypeName"] = bundle.GetString("OpenedDocumentTypeName");
            }
        }

        // True for a price-checker device or any model matched by the helpers below. It is called
        // before InitializeThread runs InitHardware, so the price-checker test only counts when
        // CommonDevice.Current was already set earlier.
        bool IsKiosk()
        {
            if ((CommonDevice.Current != null && CommonDevice.Current.IsPriceChecker) ||
                IsNewlandKiosk() ||
                IsAtolKiosk() ||
                IsCK100() ||
                IsCSIKiosk() ||
                IsCheckWayKiosk() ||
                IsZebraKiosk())
            {
                return true;
            }
            return false;
        }

        // Each helper below compares Build.Manufacturer and Build.Model without regard to letter
        // case. This one needs both values to start with the given prefixes.
        bool IsZebraKiosk()
        {
            var man = Build.Manufacturer;
            var model = Build.Model;
            return (man.StartsWith("zebra", StringComparison.OrdinalIgnoreCase)
                && model.StartsWith("cc6", StringComparison.OrdinalIgnoreCase));
        }

        // Both values must equal the given texts, ignoring case.
        static bool IsCheckWayKiosk()
        {
            var man = Build.Manufacturer;
            var model = Build.Model;
            return (string.Equals(man, "sinovoip", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(model, "checkway-id1101", StringComparison.OrdinalIgnoreCase));
        }

        // Lower-cases both values, then accepts any of three manufacturer names combined with a
        // model that starts with nq.
        static bool IsNewlandKiosk()
        {
            var man = Build.Manufacturer.ToLowerInvariant();
            var model = Build.Model.ToLowerInvariant();
            return ((man == "zdmid" || man == "rockchip" || man == "newland")
                    && model.StartsWith("nq"));
        }

        static bool IsAtolKiosk()
        {
            var man = Build.Manufacturer;
            var model = Build.Model;
            return (string.Equals(man, "allwinner", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(model, "quad-core a64 p3", StringComparison.OrdinalIgnoreCase));
        }

        static bool IsCK100()
        {
            var man = Build.Manufacturer;
            var model = Build.Model;
            return (string.Equals(man, "rockchip", StringComparison.OrdinalIgnoreCase)
                    && model.StartsWith("ck100", StringComparison.OrdinalIgnoreCase));
        }

        static bool IsCSIKiosk()
        {
            var man = Build.Manufacturer;
            var model = Build.Model;
            return (string.Equals(man, "poslab", StringComparison.OrdinalIgnoreCase)
                && string.Equals(model, "pchk-z83", StringComparison.OrdinalIgnoreCase));
        }

        // Finishes start-up once a device object exists. It is called from InitializeThread or,
        // after a plugin download prompt, from LoadPlugin. Keyboard, orientation and the
        // left-panel setting are settled first. Next, the action bar manager receives its resource
        // ids and the bottom bar is created, because InitLayout, posted to the UI thread next,
        // uses both. The exchange progress display and the data storage events that animate the
        // action bar are connected last.
        private void AfterInitHardwareThread()
        {
            SetHardKeyboard();
            UpdateOrientation();
            UpdateLeftMenuConfig();
            _actionBarManager = new Alnotor.CompactForms.ActionBar.ActionBarManager(this);
            _actionBarManager.SearchSrcText = Resource.Id.search_src_text;
            _actionBarManager.SearchMagIcon = Resource.Id.search_mag_icon;
            _actionBarManager.SearchCloseBtn = Resource.Id.search_close_btn;
            _actionBarManager.IcSearch = Resource.Drawable.ic_search_white_24dp;
            _actionBarManager.IcRfidPow = Resource.Drawable.ic_radiation_pow;
            _actionBarManager.OverflowIcon = Resource.Drawable.abc_ic_menu_moreoverflow_mtrl_alpha;
            _actionBarManager.IcBack = Resource.Drawable.ic_arrow_back;
            _actionBarManager.IcMenuSave = Resource.Drawable.ic_save;
            bottomBar = new Alnotor.Warehouse.Compact.Controls.BottomBar(this);
            this.bottomBar.Visibility = this.BottomBarVisibility;
            RunOnUiThread(InitLayout);
            MainExchangerSingleton.Current.InitExchangeProgressDisplay(null);

            DataStorage.Started += DataStorage_Started;
            DataStorage.Finished += DataStorage_Finished;
        }

        private void DataStorage_Finished(object sender, ExchangeEventArgs e)
        {
            _actionBarManager.StopAnimate();
        }

        private void DataStorage_Started(object sender, ExchangeEventArgs e)
        {
            _actionBarManager.StartAnimate();
        }

        // Intercepts barcodes that describe a Wi-Fi connection before normal scan handling. The
        // data goes into the session, the connection form opens, and Handled stops further
        // processing. Other barcodes pass through unchanged.
        void MainPreviewScanner_Scan(object sender, ScanEventArgs e)
        {
            if (e.BarcodeData.IsBarcodeWiFiConnection())
            {
                FormStack.Session["BarcodeData"] = e.BarcodeData;
                
                FormStack.Show(typeof(Forms.WiFiConnectionForm));
                e.Handled = true;
            }
        }

        // Background start-up. It runs MainApp.StartupInitialize, passes drawable resource ids to
        // the base class, logs build details when enabled, builds the styles and detects hardware.
        // AfterInitHardwareThread runs here only when a device object exists. When a plugin
        // download prompt is pending, the prompt callback runs it instead.
        void InitializeThread()
        {
            _startupInitialized = MainApp.StartupInitialize();

            _resBatteryRunOut = Resource.Drawable.ico_batrunout;
            _resCell = Resource.Drawable.ico_cell;
            _resError = Resource.Drawable.ico_error;
            _resIncoming = Resource.Drawable.ico_incoming;
            _resBarcode = Resource.Drawable.ico_barcode;
            _resRfid = Resource.Drawable.ico_radiation;
            _resMessage = Resource.Drawable.ico_msg;
            _resScan = Resource.Drawable.ic_stat_scan;
            _resCheckList = Resource.Drawable.ico_check;
            _resCamera = Resource.Drawable.ic_camera_white;
            _resBtnDefault = Resource.Drawable.btn_default_appear;
            _resBtnFocused = Resource.Drawable.btn_default_disappear;
            _resBtnPressed = Resource.Drawable.btn_pressed;

            DemoTextShape = Resource.Drawable.demotext_shape;

            WriteAndroidInfoToLog();

            InitializeStyle();
            InitHardware();

            if (CommonDevice.Current != null)
            {
                AfterInitHardwareThread();
            }
        }

        // Reads the four stored font sizes. A missing or zero value stays 0 in its output and
        // makes the result false; a null preference object or an exception also returns false.
        private static bool SetFontSizesFromConfiguration(out float nList, out float nNormalSmall, out float nNormal, out float nLarge)
        {
            bool result = true;
            nList = nNormalSmall = nNormal = nLarge = 0;
            using (var prefs = PreferenceManager.GetDefaultSharedPreferences(Alnotor.Common.Context))
            {
                try
                {
                    if (prefs == null) { return false; }
                    nNormalSmall = prefs.GetInt("normalSmall", 0);
                    if (nNormalSmall == 0)
                    {
                        result = false;
                    }
                    nNormal = prefs.GetInt("normal", 0);
                    if (nNormal == 0)
                    {
                        result = false;
                    }
                    nLarge = prefs.GetInt("large", 0);
                    if (nLarge == 0)
                    {
                        result = false;
                    }
                    nList = prefs.GetInt("list", 0);
                    if (nList == 0)
                    {
                        result = false;
                    }
                }
                catch (System.Exception ex)
                {
                    result = false;
                    Log.Write(LR.Get("Error getting font settings from shared preferences"), ex, Log.LogType.Error);
                }
            }
            return result;
        }

        // The style is made current before InitDefaultFonts and ResetFonts, which both write into
        // FormStyle.CurrentStyle. The resource ids set afterwards go into the same object.
        void InitializeStyle()
        {
            FormStyle style = new FormStyle(Resources);
            style.BackColor = Color.White;
            style.ForeColor = Color.Black;
            FormStyle.CurrentStyle = style;

            InitDefaultFonts();
            ResetFonts();

            style.ButtonBackgroundResId = Resource.Drawable.default_button_px;
            style.FlatButtonGreenBackgroundResId = Resource.Drawable.flat_button_green;
            style.FlatButtonBlueBackgroundResId = Resource.Drawable.flat_button_blue;
            style.FlatButtonGreyBackgroundResId = Resource.Drawable.flat_button_grey;
            style.SlideDownAnimationResId = Resource.Animation.slidedown;
            style.SlideUpAnimationResId = Resource.Animation.slideup;
            style.CheckBoxButtonResId = Resource.Drawable.checkbox_button;
            style.ListItemSelected = Resource.Drawable.container_selection;
            style.ToggleButton = Resource.Drawable.toggle_button;
            style.CollapseExpandResId = Resource.Drawable.collapse_expand;
        }

        public override bool IsDebugging => MainApp.Debugger != null && MainApp.Debugger.IsPanelConnected;
        // Builds or reuses the root content view. The side panel is permanent when quick actions
        // are enabled and the screen is landscape, either through the land argument or a landscape
        // RequestedOrientation; otherwise the navigation view sits in a drawer. The cached view is
        // returned when the action bar manager already has the needed mode. On the first call from
        // InitLayout, _panelLayout is null, so the view is always built.
        private View GetMaintViewlayout(RelativeLayout main, Alnotor.CompactForms.ActionBar.NavigationMenuManager navigationMenuManage, bool land = false)
        {
            bool needChangeLayoutFromClosed = this.showQuickActionsMenu && (land || this.RequestedOrientation == Android.Content.PM.ScreenOrientation.Landscape || this.RequestedOrientation == Android.Content.PM.ScreenOrientation.ReverseLandscape || this.RequestedOrientation == Android.Content.PM.ScreenOrientation.SensorLandscape);

            if (FormStack.OwnerForm.ActionBarManager != null && needChangeLayoutFromClosed == FormStack.OwnerForm.ActionBarManager.IsInLandscapeMode && _panelLayout != null)
            {
                return _panelLayout;
            }
            lock (_createLockObject)
            {
                // A view may have only one parent, and adding an attached view throws. The
                // navigation view and the main layout are therefore detached from the previous
                // panel before being added to the new one.
                if (navigationMenuManage.NavigationView != null && navigationMenuManage.NavigationView.Parent != null)
                {
                    ((ViewGroup)navigationMenuManage.NavigationView.Parent).RemoveView(navigationMenuManage.NavigationView);
                }

                if (main != null && main.Parent != null)
                {
                    ((ViewGroup)main.Parent).RemoveView(main);
                }

                if (!needChangeLayoutFromClosed)
                {
                    _panelLayout = LayoutInflater.From(this).Inflate(Resource.Layout.button_panel_layout, null);

                    ViewGroup navigationMenuContainer = (ViewGroup)_panelLayout.FindViewById(Resource.Id.drawer_layout);

                    // In drawer mode the navigation view wraps its content width and slides in
                    // from the start edge.
                    DrawerLayout.LayoutParams p = new DrawerLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.MatchParent, (int)GravityFlags.Start);

                    navigationMenuContainer.AddView(navigationMenuManage.NavigationView, p);
                }
                else
                {
                    _panelLayout = LayoutInflater.From(this).Inflate(Resource.Layout.button_panel_edge_layout, null);
                    ViewGroup navigationMenuContainer = (ViewGroup)_panelLayout;

                    navigationMenuManage.NavigationView.Visibility = ViewStates.Visible;

                    DisplayMetrics metrics = new DisplayMetrics();
                    this.WindowManager.DefaultDisplay.GetMetrics(metrics);
                    // The permanent panel takes 40% of the longer screen side. Example: a 1280 by
                    // 800 pixel screen gives 512 pixels in either orientation.
                    int w = (int)(Math.Max(metrics.WidthPixels, metrics.HeightPixels) * 0.4);

                    LinearLayout.LayoutParams p = new LinearLayout.LayoutParams(w, ViewGroup.LayoutParams.MatchParent);
                    navigationMenuContainer.AddView(navigationMenuManage.NavigationView, 0, p);
                }


                // Read before the toolbar is replaced; a missing action bar counts as visible.
                var actionBarWasVisible = (this.SupportActionBar == null || this.SupportActionBar.IsShowing);

                this.SetContentView(this._panelLayout);
                this._panelLayout.ContentDescription = "Panel Layout";
                contentLayout = this._panelLayout;

                MaterialToolbar tb = (MaterialToolbar)_panelLayout.FindViewById(Resource.Id.toolbar_top_actions);

                // The old menu is kept for OnCreateOptionsMenu, which copies its items into the
                // new toolbar's menu.
                oldMenu = menu;
                this.SetSupportActionBar(tb);
                menu = tb.Menu;

                tb.ContentDescription = "Toolbar";

                DrawerLayout drawer = (DrawerLayout)_panelLayout.FindViewById(Resource.Id.drawer_layout);
                navigationMenuManage.Drawer = drawer;
                this.ActionBarManager.InitializeActionBarDrawerToggle(drawer, tb, needChangeLayoutFromClosed);

                RelativeLayout mainFramelayout = (RelativeLayout)_panelLayout.FindViewById(Resource.Id.main_frame);
                RelativeLayout.LayoutParams relPms = new RelativeLayout.LayoutParams(RelativeLayout.LayoutParams.MatchParent, RelativeLayout.LayoutParams.MatchParent);
                mainFramelayout.AddView(main, relPms);

                // Switching visibility to the opposite state and back, on a pool thread, makes the
                // action bar manager reapply the earlier state to the new toolbar. This is skipped
                // while no bottom bar exists.
                ThreadPool.QueueUserWorkItem(t =>
                {
                    if (this.bottomBar != null)
                    {
                        FormStack.OwnerForm.ActionBarManager.SetActionBarVisibility(!actionBarWasVisible);
                        FormStack.OwnerForm.ActionBarManager.SetActionBarVisibility(actionBarWasVisible);
                    }
                });
                return _panelLayout;
            }
        }

        // Copies the items of the previous toolbar menu into the new one, keeping group, id,
        // order, title, icon and visibility, and forces them to always show as actions. Items with
        // submenus are not copied. The old menu is cleared under the shared lock, and the action
        // bar state is then reapplied on the UI thread.
        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            if (oldMenu != null)
            {
                lock (_createLockObject)
                {
                    for (int i = 0; i < oldMenu.Size(); i++)
                    {
                        var mi = oldMenu.GetItem(i);
                        if (!mi.HasSubMenu)
                        {
                            var item = menu.Add(mi.GroupId, mi.ItemId, mi.Order, mi.TitleFormatted);
                            item.SetIcon(mi.Icon);
                            item.SetShowAsAction(ShowAsAction.Always);
                            item.SetVisible(mi.IsVisible);
                        }
                    }
                    oldMenu = null;
                }
                FormStack.InvokeIfNeeded(new ThreadStart(() =>
                {
                    ActionBarManager.Apply();
                }));
            }
            return base.OnCreateOptionsMenu(menu);
        }

        // Compares the current pixel width and height; a square screen counts as portrait.
        private bool IsLandscape()
        {
            DisplayMetrics metrics = new DisplayMetrics();
            this.WindowManager.DefaultDisplay.GetMetrics(metrics);
            int width = metrics.WidthPixels;
            int height = metrics.HeightPixels;
            return width > height;
        }

        private void SetPrimaryColorTextState()
        {
            //без этой части цвета текста в панели будут пропадать при смене темы
            try
            {
                // Resolves the theme's primary and secondary text color attributes to color state
                // lists for item text and icon tint. An attribute that does not resolve leaves the
                // current color, and exceptions are ignored.
                var typedValue = new Android.Util.TypedValue();
                var theme = this.Theme;
                if (theme.ResolveAttribute(Android.Resource.Attribute.TextColorPrimary, typedValue, true))
                {
                    var colors = ContextCompat.GetColorStateList(this, typedValue.ResourceId);
                    _navigationView.ItemTextColor = colors;
                }
                if (theme.ResolveAttribute(Android.Resource.Attribute.TextColorSecondary, typedValue, true))
                {
                    var colors = ContextCompat.GetColorStateList(this, typedValue.ResourceId);
                    _navigationView.ItemIconTintList = colors;
                }
            }
            catch
            {
            }
        }

        // Handles both user and warehouse changes. The warehouse name is shown only when
        // warehouses exist and both a user and a warehouse are set. Labels change on the UI
        // thread, and only when the text differs. The header becomes visible when the user label
        // was empty and is hidden again when the new name is empty. Example: logging out sets the
        // name to empty and hides the header.
        void MainApp_CurrentUserChanged(object sender, EventArgs e)
        {
            var warehouse = "";
            if (Alnotor.Warehouse.Environment.Warehouses.Count > 0 && MainApp.CurrentUser != null && MainApp.CurrentWarehouse != null)
            {
                warehouse = MainApp.CurrentWarehouse.Name;
            }

            var user = "";
            if (MainApp.CurrentUser != null)
            {
                user = MainApp.CurrentUser.Name;
            }

            if (_userLabel != null && _userLabel.Text != user)
            {
                FormStack.InvokeIfNeeded(new ThreadStart(() =>
                {
                    if (_userLabel != null)
                    {
                        if (string.IsNullOrEmpty(_userLabel.Text))
                        {
                            _navigationView.GetHeaderView(0).Visibility = ViewStates.Visible;
                        }
                        _userLabel.Text = user;
                        if (string.IsNullOrEmpty(_userLabel.Text))
                        {
                            _navigationView.GetHeaderView(0).Visibility = ViewStates.Gone;
                        }
                    }
                }));
            }

            if (_userSubLabel != null && _userSubLabel.Text != warehouse)
            {
                FormStack.InvokeIfNeeded(new ThreadStart(() =>
                {
                    if (_userSubLabel != null)
                    {
                        _userSubLabel.Text = warehouse;
                    }
                }));
            }
        }

        // Builds the view tree on the UI thread. The navigation header starts hidden until a user
        // is set. Inside the main layout, the bottom bar container is aligned to the bottom and
        // gets a generated id. That id lets the content layout be placed above it and both
        // floating buttons anchor to it. AfterOnLoad starts only at the end, so database selection
        // begins after the layout exists.
        void InitLayout()
        {
            _layoutMain = new RelativeLayout(this);
            _layoutMain.ContentDescription = "Layout Main";

            _navigationView = new NavigationView(this);
            _navigationView.InflateHeaderView(Resource.Layout.nav_header);
            _navigationView.SetFitsSystemWindows(true);
            _navigationMenuManager = new CompactForms.ActionBar.NavigationMenuManager(this, _navigationView, Resource.Menu.left_drawer_menu);

            _userLabel = (TextView)_navigationView.GetHeaderView(0).FindViewById(Resource.Id.userLabel);
            _userSubLabel = (TextView)_navigationView.GetHeaderView(0).FindViewById(Resource.Id.userSubLabel);

            _navigationView.GetHeaderView(0).Visibility = ViewStates.Gone;

            // The same handler serves both events because it refreshes the user and warehouse
            // labels together.
            MainApp.CurrentUserChanged += new EventHandler(MainApp_CurrentUserChanged);
            MainApp.CurrentWarehouseChanged += new EventHandler(MainApp_CurrentUserChanged);

            SetPrimaryColorTextState();
            _panelLayout = GetMaintViewlayout(_layoutMain, _navigationMenuManager, IsLandscape());

            RelativeLayout.LayoutParams relPms = new RelativeLayout.LayoutParams(RelativeLayout.LayoutParams.MatchParent, RelativeLayout.LayoutParams.WrapContent);
            relPms.AddRule(LayoutRules.AlignParentBottom);

            bottomBarLayout = new LinearLayout(this);
            bottomBarLayout.ContentDescription = "BottomBar layout";
            bottomBarLayout.Id = Alnotor.Common.GetNextId();
            _layoutMain.AddView(bottomBarLayout, relPms);
            relPms = new RelativeLayout.LayoutParams(RelativeLayout.LayoutParams.MatchParent, RelativeLayout.LayoutParams.MatchParent);

            relPms.AddRule(LayoutRules.Above, bottomBarLayout.Id);
            _layout = new RelativeLayout(this);
            _layoutMain.AddView(_layout, relPms);

            relPms = new RelativeLayout.LayoutParams(RelativeLayout.LayoutParams.MatchParent, RelativeLayout.LayoutParams.WrapContent);
            bottomBar.ContentDescription = "BottomBar";
            bottomBarLayout.AddView(bottomBar, relPms);
            // Two floating buttons share the same anchor. The one created with last argument 0
            // gets a plus icon and a custom background color; the default one, created with 1,
            // gets the barcode icon.
            FloatingActionButton.NewOp.Create(this, _layoutMain, bottomBarLayout.Id, Resource.Layout.floating_action_button, 0);
            FloatingActionButton.NewOp.SetFloatingButtonResorceImage(Alnotor.CompactForms.Resource.Drawable.ic_add_white_36dp);
            FloatingActionButton.NewOp.CustomBackgroundColor = new Color(255, 127, 35);
            FloatingActionButton.Default.Create(this, _layoutMain, bottomBarLayout.Id, Resource.Layout.floating_action_button, 1);
            FloatingActionButton.Default.SetFloatingButtonResorceImage(Resource.Drawable.ic_barcode_scan);
            new Thread(AfterOnLoad).Start();
        }

        // Handles rotation and keyboard changes without recreating the activity. During the
        // crash-log dialog, or before start-up sets the shared context, only the base class is
        // called. Otherwise display metrics are refreshed, the panel is rebuilt for the new
        // orientation with theme and title reapplied, the drawer toggle is updated, and the
        // hardware keyboard setting is reapplied.
        public override void OnConfigurationChanged(Android.Content.Res.Configuration newConfig)
        {
            if (IsCrashDetectedAskToSendLogs || Alnotor.Common.Context == null)
            {
                base.OnConfigurationChanged(newConfig);
                return;
            }
            Alnotor.CompactForms.FormStack.UpdateDisplayMetricsParams();
            if (_panelLayout != null)
            {
                _panelLayout = GetMaintViewlayout(_layoutMain, _navigationMenuManager, newConfig.Orientation == Android.Content.Res.Orientation.Landscape);
                UpdateTheme();
                base.ActionBarManager.RefreshTitle();
            }

            if (base.ActionBarManager != null)
            {
                var toggle = base.ActionBarManager.GetActionBarDrawerToggle();
                if (toggle != null)
                {
                    toggle.OnConfigurationChanged(newConfig);
                }
            }

            SetHardKeyboard();

            // A running camera preview and scanner are stopped before base.OnConfigurationChanged
            // and restored afterwards to the state they had.
            var wasScanning = false;
            var wasCameraVisible = false;

            if (Camera.Device.Current != null)
            {
                wasCameraVisible = Camera.Device.Current.IsShowing;
                wasScanning = Camera.Device.Current.IsTurnedOn;
                if (wasCameraVisible)
                {
                    Camera.Device.Current.HideCameraPreviewUI();
                }

                if (wasScanning)
                {
                    Camera.Device.Current.TurnOff();
                }
            }

            base.OnConfigurationChanged(newConfig);

            if (Camera.Device.Current != null)
            {
                if (wasScanning)
                {
                    Camera.Device.Current.TurnOn();
                }

                if (wasCameraVisible)
                {
                    Camera.Device.Current.ShowCameraPreviewUI(false);
                }
            }

            FormStack.DefferedInvalidateAllViews(4, 250);
        }

        // Synchronizes the drawer toggle icon with the drawer's open or closed state after
        // restoration, as ActionBarDrawerToggle requires. This is skipped before start-up.
        protected override void OnPostCreate(Bundle savedInstanceState)
        {
            base.OnPostCreate(savedInstanceState);

            if (Alnotor.Common.Context == null) { return; }
            if (base.ActionBarManager != null)
            {
                ActionBarDrawerToggle toggle = base.ActionBarManager.GetActionBarDrawerToggle();
                if (toggle != null)
                {
                    toggle.SyncState();
                }
            }
        }

        void SetFormLayout()
        {
        }

        // The base dispatch runs first, and the text markup then receives every touch. An
        // exception is logged, and the event is reported as not handled.
        public override bool DispatchTouchEvent(MotionEvent ev)
        {
            try
            {
                var result = base.DispatchTouchEvent(ev);

                if (TextMarkup.HasMarkuper)
                {
                    TextMarkup.OnGlobalTouchEvent(ev);
                }

                return result;
            }
            catch (System.Exception ex)
            {
                Log.Write(LR.Get("Error handling dispatchTouchEvent"), ex, Log.LogType.Error);
                return false;
            }
        }

        // Routes key events through a keyboard processing strategy. Canceled events, and held
        // Back, Escape or Enter keys with RepeatCount above 0, go to the base dispatch unchanged.
        // Because && binds tighter than ||, the repeat test applies only to those three keys. A
        // strategy set during plugin set-up wins over one offered by the device; without either,
        // the base dispatch runs.
        public override bool DispatchKeyEvent(KeyEvent e)
        {
            Log.LogCatDiag($"{e.Action} {e.KeyCode}, time={e.EventTime}, repeat={e.RepeatCount}");

            if (e.IsCanceled || (e.KeyCode == Keycode.Back ||
                e.KeyCode == Keycode.Escape || e.KeyCode == Keycode.Enter)
                && e.RepeatCount > 0)
            {
                return base.DispatchKeyEvent(e);
            }

            IHasKeyboardProcessingStrategy scanner =
                (keyboardProcessingStrategy != null) ? keyboardProcessingStrategy :
                ((CommonDevice.Current is IHasKeyboardProcessingStrategy mobileComp) ? mobileComp : null);


            if (scanner is null)
            {
                return base.DispatchKeyEvent(e);
            }

            // The remapped event may become zero, one or several events. Each goes to
            // keyEventInternal, and the result is true when any of them was handled. Example: a
            // swallowed key yields an empty list and returns false.
            IEnumerable<KeyEvent> keys = scanner.GetActualEvents(RemapKey(e));

            var handled = false;
            foreach (var key in keys)
            {
                handled = keyEventInternal(key) || handled;
            }
            return handled;
        }

        // Chooses the next step when a form closes, comparing exact types, so subclasses of these
        // forms do not match. Closing the exit form does nothing. A pending application end starts
        // the exit workflow or, without one, changes the database or exits with saving. Closing
        // the login form checks the login, and closing database selection continues on a new
        // thread.
        void FormStack_Closed(object sender, EventArgs e)
        {
            if (sender.GetType() == typeof(ExitAppForm))
            {
                return;
            }

            if (MainApp.EndAppFlag && !_startOnExitHandler)
            {
                if (!BeginOnExitHandler())
                {
                    if (MainApp.ChangeAppFlag)
                        SelectApp(false);
                    else
                        Exit(true);
                }
                return;
            }

            if (sender.GetType() == typeof(BarcodeLoginForm))
            {
                PostLogin();
                return;
            }

            if (sender.GetType() == typeof(Infrastructure.AppSelection.AppSelectionForm))
            {
                var thread = new Thread(PostSelectApp);
                thread.Start();
                return;
            }

            // When no forms are left, closing the warehouse form returns to login if nothing was
            // chosen, and otherwise opens the main form.
            if (sender.GetType() == typeof(WarehouseSelectionForm) && FormStack.StackCount == 0)
            {
                if (MainApp.CurrentWarehouseWithNull == null)
                {
                    Login();
                }
                else
                {
                    StartMainForm();
                }
                return;
            }

            // Closing the main form with no database loaded does nothing. When no exit workflow is
            // already running, a pending database change runs the exit workflow or database
            // selection; otherwise the user is sent back to login.
            if (sender.GetType() == typeof(MainForm))
            {
                if (MainApp.CurrentApp == null)//если при первичном запуске не нашли базы
                    return;

                if (!_startOnExitHandler)
                {
                    if (MainApp.ChangeAppFlag)
                    {
                        if (!BeginOnExitHandler())
                        {
                            SelectApp(false);
                        }
                    }
                    else
                    {
                        Login();
                        return;
                    }
                }
                return;
            }

            // The error form leads back to database selection once no other forms remain.
            if (sender.GetType() == typeof(ShowErrorForm))
            {
                if (FormStack.StackCount == 0)
                {
                    SelectApp(false);
                }
                return;
            }

            // Closing an ActionForm clears the exit flag, so a later exit workflow can start.
            if (sender.GetType() == typeof(ActionForm))
            {
                if (_startOnExitHandler)
                    _startOnExitHandler = false;
            }
        }

        // Continues after database selection. If the session holds no selection, the application
        // exits with saving. Otherwise forced authorization is cleared and the database is opened.
        private void PostSelectApp()
        {
            var appInfo = FormStack.Session["selectedApp"] as Alnotor.Infrastructure.AppInstanceInfo;
            if (appInfo == null)
            {
                Exit(true);
                return;
            }

            BarcodeLoginForm.IsForceAuth = false;
            RunApp(appInfo);
        }

        // Opens the database with a full refresh. On success the start workflow runs, or Login
        // when no workflow is configured. A failure is handled inside CallSelectApp, which shows
        // the error form.
        void RunApp(Alnotor.Infrastructure.AppInstanceInfo appInfo, System.Action unAuthAction = null)
        {
            CallSelectApp(appInfo, fResult =>
            {
                if (fResult)
                {
                    if (!BeginOnStartHandler())
                    {
                        Login();
                    }
                }
            }, false, unAuthAction);
        }

        // Opens a database. Unless quick is set, the description is refreshed first. Its Id
        // becomes the base id and localization is loaded from its documents folder. When a
        // language is set, the Java default locale and the resource configuration switch to it.
        // MainApp.SelectApp then opens the database; its callback shows the error form on failure,
        // refreshes localization, the action bar and the saved configuration, and passes the
        // result on.
        void CallSelectApp(Alnotor.Infrastructure.AppInstanceInfo info, Action<bool> callback, bool quick = false, System.Action unAuthAction = null)
        {
            ShowWaitMessage($"{LR.Get("...updating database information...")}\r\n{LR.Get("...Please wait...")}");
            try
            {
                if (!quick)
                {
                    info = MainApp.RefreshAppInfo(info, false);
                }

                Alnotor.Common.AppBaseId = info.Id;

                LR.Initialize(info.GetDocumentsPath());
                if (LR.CurrentLocalizationAssets != null)
                {
                    var language = new Java.Util.Locale(LR.CurrentLocalizationAssets.LanguageCode);
                    Java.Util.Locale.Default = language;
                    Resources.Configuration.SetLocale(language);
                    Resources.UpdateConfiguration(Resources.Configuration, Resources.DisplayMetrics);
                }

                Alnotor.CompactForms.WaitMessage.Hide(this);
                ShowWaitMessage($"{LR.Get("...opening the database...")}\r\n{LR.Get("...Please wait...")}");

                try
                {
                    MainApp.SelectApp(info, fResult =>
                    {
                        if (!fResult)
                        {
                            Alnotor.CompactForms.WaitMessage.Hide(this);
                            Alnotor.CompactForms.FormStack.Show(typeof(ShowErrorForm));
                            SetFormLayout();
                        }

                        LR.InitializeBaseOnly(info.GetDocumentsPath());

                        FormStack.InvokeIfNeeded(new ThreadStart(() =>
                        {
                            UpdateActionBar(GetAppFolder(info));
                        }));

                        try
                        {
                            MainApp.Configuration.SaveDocument();
                        }
                        catch (Exception)
                        {
                            Log.Write(LR.GetLog("Failed to save client config file"), Log.LogType.Debug);
                        }

                        callback?.Invoke(fResult);
                    }, quick);
                }
                catch (UnauthorizedAccessException)
                {
                    // An UnauthorizedAccessException leads to forced authorization. The optional
                    // action runs, branding is reset to this database's folder, and the title
                    // falls back to Authorization unless a brand name was applied. Login then
                    // starts, and the callback receives false.
                    unAuthAction?.Invoke();

                    FormStack.InvokeIfNeeded(new ThreadStart(() =>
                    {
                        TextMarkup.CssStyleFolderDB = "";
                        Rebranding.HasBrandNameApplied = false;
                        TextMarkup.CssStyleFolderDB = info.GetDocumentsPath();
                        UpdateActionBar(GetAppFolder(info));

                        if (!Rebranding.HasBrandNameApplied)
                            base.ActionBarManager.SetTitle(LR.Get("Authorization"));
                    }));

                    BarcodeLoginForm.IsForceAuth = true;
                    MainApp.ProcessLogin();

                    callback.Invoke(false);
                }
            }
            catch (Exception ex)
            {
                // Any other exception is only logged, and the callback is not called.
                Log.Write("CallSelectApp error", ex, Log.LogType.Error);
            }
            finally
            {
                // Runs in every case, after MainApp.SelectApp returns or throws, and removes the
                // wait message.
                Log.Write("Select App finally start...", Log.LogType.Debug);

                SetFormLayout();
                Log.Write("Select App finally after SetFormLayout...", Log.LogType.Debug);

                Alnotor.CompactForms.WaitMessage.Hide(this);
                Log.Write("Select App finally exit...", Log.LogType.Debug);
            }
        }

        // The splash screen shows the message when it is open. Otherwise a wait message appears,
        // with the text passed through LR.Get once more.
        public void ShowWaitMessage(string text)
        {
            if (!Splash.SetMessage(text))
            {
                Alnotor.CompactForms.WaitMessage.Show(LR.Get(text), this);
            }
        }

        // Returns the part of ConfigurationPath after Documents/, which is ten characters long.
        // Example: /x/Documents/base1 gives base1. The database Id is returned when the marker is
        // missing or sits at position 0, or when reading the path throws. A null description
        // returns an empty string.
        private string GetAppFolder(Alnotor.Infrastructure.AppInstanceInfo info)
        {
            if (info == null)
                return "";

            try
            {
                var index = info.ConfigurationPath.IndexOf("Documents/", StringComparison.Ordinal);
                if (index > 0)
                {
                    return info.ConfigurationPath.Substring(index + 10);
                }
            }
            catch
            {
                return info.Id;
            }

            return info.Id;
        }

        // Installs only the first missing plugin, and only when its package ships in the
        // application's assets.
        private void AskPlugin()
        {
            var notFoundPlug = Alnotor.Warehouse.Compact.Plugins.PluginManagerBase.NotFoundPlugins();
            if (notFoundPlug.Length > 0 && Alnotor.Warehouse.Compact.Plugins.PluginManagerBase.IsPluginFileInMainApp(notFoundPlug[0]))
            {
                AndroidOps.DeployFromAsset(this, notFoundPlug[0] + ".apk", Alnotor.Warehouse.Compact.Plugins.PluginManagerBase.PluginsAssetsDir);
            }
        }
        // Runs on a background thread after the layout exists. A stored firmware warning is shown
        // first. If start-up initialization failed, the application exits when the session asks
        // for it and otherwise shows the error form. On success, the preview scan handler is
        // attached on the UI thread and the last database is reopened; in QuickRun mode it opens
        // quickly and goes straight to Login. Without a stored database, or after an exception,
        // database selection runs and auto-selects a single database.
        void AfterOnLoad()
        {
            AskPlugin();

            if (_incompatibleFirmwareMessage != null)
            {
                MessageBox.Show(FormStack.OwnerForm, _incompatibleFirmwareMessage, LR.Get("Warning!!! "));
            }

            if (!_startupInitialized)
            {
                if (System.Convert.ToBoolean(FormStack.Session["startupExit"]))
                {
                    Exit(false);
                }
                else
                {
                    FormStack.Show(typeof(ShowErrorForm));
                    SetFormLayout();
                }
            }
            else
            {
                RunOnUiThread(() =>
                {
                    CommonDevice.Current.PreviewScan += MainPreviewScanner_Scan;
                    MainApp.UpdateBTScannerStatus();
                });
                try
                {
                    var info = MainApp.GetAppInfo();
                    if (info != null)
                    {
                        CallSelectApp(info, fResult =>
                        {
                            if (FormStack.Session.GetBoolean("QuickRun", false))
                            {
                                Login();
                            }
                            else if (fResult)
                            {
                                if (!BeginOnStartHandler())
                                {
                                    Login();
                                }
                            }
                        }, FormStack.Session.GetBoolean("QuickRun", false));

                        return;
                    }
                }
                catch (Exception e)
                {
                    Log.Write(e);
                }

                SelectApp(true, fResult =>
                {
                    if (fResult)
                    {
                        if (!BeginOnStartHandler())
                        {
                            Login();
                        }
                    }
                });
            }
        }


        // Resets the current database and all data services, clears the change and end flags, and
        // starts a new log before choosing. A forced Id in the session is consumed and opened
        // directly when found and not filtered. With no databases, the selection form opens.
        // Exactly one unfiltered database opens automatically when auto-selection is allowed.
        // Otherwise the selection form opens with the list. The callback receives false whenever a
        // form is shown instead.
        void SelectApp(bool autoSelectIfOne, Action<bool> callback = null)
        {
            MainApp.CurrentApp = null;
            MainApp.DeinitializeAllDataAndServices();

            FormStack.Session["ChangeApp"] = null;
            FormStack.Session["EndApp"] = null;

            Alnotor.Diagnostics.DiagnosticsHelper.SetNewLog();

            var apps = GetCheckedAppList(true, true);
            var appId = FormStack.Session["forceSelectAppId"] as string;

            if (!string.IsNullOrEmpty(appId))
            {
                FormStack.Session["forceSelectAppId"] = null;
                if (apps != null)
                {
                    var info = apps.FindById(appId);
                    if (appId != null && !Config.Config.Instance.IsAppFiltered(info))
                    {
                        CallSelectApp(info, callback);
                        return;
                    }
                }
            }

            if (apps == null || apps.Count == 0)
            {
                FormStack.InvokeIfNeeded(new ThreadStart(() => UpdateActionBar(string.Empty)));
                FormStack.Show(typeof(Infrastructure.AppSelection.AppSelectionForm));

                SetFormLayout();

                if (callback != null)
                    callback(false);
                return;
            }
            if (apps.Count(x => !Config.Config.Instance.IsAppFiltered(x)) == 1 && autoSelectIfOne)
            {
                var firstApp = apps.FirstOrDefault(x => !Config.Config.Instance.IsAppFiltered(x));
                if (firstApp != null)
                {
                    // A demo database is opened automatically only when an application type is
                    // configured; otherwise the user sees the selection form.
                    if (!string.IsNullOrEmpty(Alnotor.Warehouse.Compact.Config.Config.Instance?.AppTypeId) || !firstApp.IsDemo)
                    {
                        CallSelectApp(firstApp, callback);
                        return;
                    }
                }
            }
            FormStack.InvokeIfNeeded(new ThreadStart(() => UpdateActionBar(string.Empty)));
            FormStack.Session["avaibleApps"] = apps;
            FormStack.Show(typeof(Infrastructure.AppSelection.AppSelectionForm));
            SetFormLayout();
            if (callback != null)
                callback(false);

        }

        // Searches the known databases. When none exist, extraction is allowed and an application
        // type is configured, the demo configuration may be extracted and the search repeated once
        // with extraction off. The recursion is therefore at most one level deep.
        static Alnotor.Infrastructure.AppInstanceInfoList GetCheckedAppList(bool extractDemoIfNotExist, bool needAll)
        {
            var apps = Alnotor.Infrastructure.AppInstanceInfo.SearchEarlyConnectedApps(needAll);
            if (apps == null || apps.Count == 0)
            {
                if (extractDemoIfNotExist && !string.IsNullOrEmpty(Config.Config.Instance.AppTypeId))
                {
                    if (Config.Config.Instance.NeedExtractDemo)
                    {
                        Config.Config.ExtractDemoConfig();
                    }

                    return GetCheckedAppList(false, needAll);
                }
            }

            return apps;
        }

        // Picks the warehouse after login. In QuickRun mode, a saved warehouse Id that is found in
        // the list is used directly. Otherwise the user's warehouse count decides. None shows a
        // message and exits without saving, one is taken automatically, and several open the
        // selection form, whose closing FormStack_Closed handles.
        void SelectWarehouse()
        {
            if (MainApp.CurrentUser == null)
            {
                return;
            }
            if (FormStack.Session.GetBoolean("QuickRun", false))
            {
                var id = FormStack.Session.GetString("WarehouseId");
                if (!string.IsNullOrEmpty(id))
                {
                    var wh = Alnotor.Warehouse.Environment.Warehouses.FindById(id);
                    if (wh != null)
                    {
                        MainApp.CurrentWarehouse = wh;
                        StartMainForm();
                        return;
                    }
                }
            }
            switch (MainApp.CurrentUser.WarehouseIds.Count)
            {
                case 0:
                    MessageBox.Show(LR.Get("No warehouse is available for this user."));
                    Exit(false);
                    break;
                case 1:
                    MainApp.CurrentWarehouse = MainApp.CurrentUser.GetWarehouse(0);
                    StartMainForm();
                    break;
                default:
                    FormStack.Show(typeof(WarehouseSelectionForm));
                    SetFormLayout();
                    CompactForms.WaitMessage.Hide(this);
                    break;
            }
        }

        // Refreshes the document type descriptions of the current group, hiding demo types when
        // the app setting says so. Errors are logged and, unless silent is set, also shown.
        static void PreloadDocs(bool silent)
        {
            try
            {
                if (MainApp.CurrentGroup != null)
                {
                    Alnotor.Warehouse.DocumentStorage.UpdateDescriptions(MainApp.CurrentGroup.GetDocumentTypes(MainApp.Configuration.AppSettings.GetBoolean("hideDemoDocumentTypes")));
                }
            }
            catch (Exception ex)
            {
                Log.Write(LR.Get("Error in document files. "), ex);
                if (!silent)
                {
                    MessageBox.Show(LR.Get("Error in document files. ") + ex.Message);
                }
            }
        }

        // Shows the main form unless a group login workflow starts; in that case the workflow
        // opens the main form when it ends. QuickRun skips the workflow. An exception from it
        // exits without saving. The wait message is hidden in every case.
        void StartMainForm()
        {
            try
            {
                PreloadDocs(true);
                try
                {
                    bool processLogin = false;
                    if (!FormStack.Session.GetBoolean("QuickRun", false))
                    {
                        processLogin = BeginOnLoginUserHandler();
                    }

                    if (!processLogin)
                    {
                        FormStack.Show(typeof(MainForm));

                        SetFormLayout();
                    }
                }
                catch (Exception ex)
                {
                    Log.Write("MainForm.BeginOnLoginUserHandler", ex);
                    MessageBox.Show("MainForm.BeginOnLoginUserHandler: " + ex.Message);
                    Exit(false);
                }
            }
            finally
            {
                CompactForms.WaitMessage.Hide(this);
            }
        }

        // Starts the configured start workflow and returns true, so callers skip Login, and
        // BeginOnStart_Ended continues with Login or exit. It returns false when no operation or
        // no actions are configured. needSetLayout becomes true when any action is interactive or
        // reading that flag throws. The operation is put into the session as the edited document
        // before the workflow is created.
        bool BeginOnStartHandler()
        {
            var operation = Alnotor.Warehouse.Environment.OnStartHandler;

            if (operation == null || operation.Actions == null || operation.Actions.Count == 0)
            {
                return false;
            }

            bool needSetLayout = false;
            foreach (Alnotor.Warehouse.Action a in operation.Actions)
            {
                try
                {
                    if (a.Interactive)
                    {
                        needSetLayout = true;
                        break;
                    }
                }
                catch (Exception ex)
                {
                    Log.Write("BeginOnStartHandler", ex);
                    needSetLayout = true;
                    break;
                }
            }

            operation.ParentActivity = null;

            CompactForms.WaitMessage.Show($"{LR.Get("...initializing... ")}\r\n{LR.Get("...Please wait...")}", this);
            FormStack.Session["editedDocument"] = operation;
            var workflow = ActionWorkflow.Create(operation, null);
            workflow.Ended += BeginOnStart_Ended;
            workflow.Start();
            if (needSetLayout)
            {
                SetFormLayout();
            }
            return true;
        }

        // At the end of the start workflow, an application end request exits without saving;
        // otherwise login continues.
        void BeginOnStart_Ended(object sender, WorkflowEventArgs e)
        {
            if (MainApp.EndAppFlag)
            {
                Exit(false);
            }
            else
            {
                Login();
            }
        }
        private bool _startOnStartLoginHandler = false;
        private bool _startOnLoginHandler = false;
        // Set by CheckTC55IncompatibleFirmware during hardware detection and shown by AfterOnLoad.
        // Only the most recent message is kept.
        private string _incompatibleFirmwareMessage = null;
        // Same pattern as BeginOnStartHandler, applied to the login workflow and used by
        // ProcessLogin. Here the wait message is hidden right after the workflow starts, and
        // OnStartLoginWorkflow_Ended continues.
        bool BeginOnLoginHandler()
        {
            var operation = Alnotor.Warehouse.Environment.OnLoginHandler;

            if (operation == null || operation.Actions == null || operation.Actions.Count == 0)
            {
                return false;
            }

            bool needSetLayout = false;
            foreach (Alnotor.Warehouse.Action a in operation.Actions)
            {
                try
                {
                    if (a.Interactive)
                    {
                        needSetLayout = true;
                        break;
                    }
                }
                catch (Exception ex)
                {
                    Log.Write("BeginOnStartHandler", ex);
                    needSetLayout = true;
                    break;
                }
            }

            operation.ParentActivity = null;

            CompactForms.WaitMessage.Show($"{LR.Get("...initializing... ")}\r\n{LR.Get("...Please wait...")}", this);
            FormStack.Session["editedDocument"] = operation;
            var workflow = ActionWorkflow.Create(operation, null);
            workflow.Ended += OnStartLoginWorkflow_Ended;
            workflow.Start();
            CompactForms.WaitMessage.Hide(this);
            if (needSetLayout)
            {
                SetFormLayout();
            }
            return true;
        }

        // Runs on the UI thread. An end request exits without saving. If no user was chosen, an
        // error balloon appears for 3000 ms and login starts again. If BackFinish is true, the
        // application exits instead.
        void OnStartLoginWorkflow_Ended(object sender, WorkflowEventArgs e)
        {
            FormStack.InvokeIfNeeded(new ThreadStart(() =>
            {
                if (FormStack.Session["EndApp"] != null && (bool)FormStack.Session["EndApp"])
                {
                    Exit(false);
                }
                else
                {
                    if (!CheckLogin())
                    {
                        if (!FormStack.Session.Contains("BackFinish") || !(bool)FormStack.Session["BackFinish"])
                        {
                            Alnotor.Warehouse.Baloon.ShowErrorAnyway(LR.Get("No user selected"), 3000);
                            ProcessLogin();
                        }
                        else
                        {
                            Exit(false);
                        }
                    }
                }
            }));
        }

        // Tries to log in without a prompt, in order: the user saved for QuickRun, a forced second
        // login, a single user whose password is empty or the MD5 of an empty string, then
        // automatic login. Example: one user with a blank password is logged in at once. Otherwise
        // interactive login starts and the wait message is hidden.
        void Login()
        {
            if (FormStack.Session.GetBoolean("QuickRun", false))
            {
                var id = FormStack.Session.GetString("UserId");
                if (!string.IsNullOrEmpty(id))
                {
                    var user = Alnotor.Warehouse.Environment.Users.FindById(id);
                    if (user != null)
                    {
                        FormStack.Session["currentUser"] = user;

                        PostLogin();
                        return;
                    }
                }
            }
            if (BarcodeLoginForm.TryForceAuthSecondLogin())
            {
                PostLogin();
                return;
            }
            if (Alnotor.Warehouse.Environment.Users.Count == 1)
            {
                if (Alnotor.Warehouse.Environment.Users[0].Password == "" || Alnotor.Warehouse.MD5.IsMD5FromEmptyString(Alnotor.Warehouse.Environment.Users[0].Password))
                {
                    FormStack.Session["currentUser"] = Alnotor.Warehouse.Environment.Users[0];

                    PostLogin();
                    return;
                }
            }

            if (BarcodeLoginForm.TryAutologin())
            {
                PostLogin();
                return;
            }

            MainApp.ProcessLogin();
            SetFormLayout();
            CompactForms.WaitMessage.Hide(this);
        }

        // A failed login exits without saving the configuration.
        void PostLogin()
        {
            if (!CheckLogin())
            {
                Exit(false);
            }
        }

        // Resets alreadyLogined. With forced authorization, a password and an open database, the
        // database is reopened on a pool thread and true is returned, so the login form is not
        // shown; the unauthorized action shows a rights balloon. Otherwise the session's
        // currentUser is required, and without it false is returned. The warehouse is cleared
        // before the user is set, and SelectWarehouse then chooses a new one.
        bool CheckLogin()
        {
            if (FormStack.Session.Contains("alreadyLogined") && (bool)FormStack.Session["alreadyLogined"] == true)
            {
                FormStack.Session["alreadyLogined"] = false;
            }

            if (BarcodeLoginForm.IsForceAuth && !string.IsNullOrEmpty(BarcodeLoginForm.ForceAuthPwd) && MainApp.CurrentApp != null)
            {
                ThreadPool.QueueUserWorkItem(t =>
                {
                    RunApp(MainApp.CurrentApp, () =>
                    {
                        Baloon.ShowErrorAnyway(LR.Get("The user has insufficient rights to work on the device"), 3000);
                    });
                });
                return true;//не показываем форму авторизации, авторизуемся под другим логином
            }

            var user = FormStack.Session["currentUser"] as Alnotor.Warehouse.User;

            if (user == null)
            {
                return false;
            }

            MainApp.CurrentWarehouse = null;
            MainApp.CurrentUser = user;
            SelectWarehouse();

            return true;
        }

        // Looks up the group's start operation by name and follows the same workflow pattern. The
        // workflow ends in OnLoginUserWorkflow_Ended.
        bool BeginOnLoginUserHandler()
        {
            if (MainApp.CurrentGroup == null || string.IsNullOrEmpty(MainApp.CurrentGroup.OnStartHandlerName))
            {
                return false;
            }

            var operation = Alnotor.Warehouse.Environment.Operations.FindByName(MainApp.CurrentGroup.OnStartHandlerName);
            if (operation == null || operation.Actions == null || operation.Actions.Count == 0)
            {
                return false;
            }

            bool needSetLayout = false;
            foreach (Alnotor.Warehouse.Action a in operation.Actions)
            {
                try
                {
                    if (a.Interactive)
                    {
                        needSetLayout = true;
                        break;
                    }
                }
                catch (Exception ex)
                {
                    Log.Write("BeginOnStartHandler", ex);
                    needSetLayout = true;
                    break;
                }
            }

            operation.ParentActivity = null;

            FormStack.Session["editedDocument"] = operation;
            CompactForms.WaitMessage.Show($"{LR.Get("...user logging in...")}\r\n{LR.Get("...Please wait...")}", this);
            var workflow = ActionWorkflow.Create(operation, null);
            workflow.Ended += OnLoginUserWorkflow_Ended;
            workflow.Start();
            if (needSetLayout)
            {
                SetFormLayout();
            }
            return true;
        }

        // Shows the main form whatever the workflow's outcome.
        void OnLoginUserWorkflow_Ended(object sender, WorkflowEventArgs e)
        {
            FormStack.Show(typeof(MainForm));
            SetFormLayout();
            CompactForms.WaitMessage.Hide(this);
        }
        // Runs the login workflow when one is configured; otherwise shows the barcode login form.
        public override void ProcessLogin()
        {
            if (!BeginOnLoginHandler())
            {
                FormStack.Show(typeof(BarcodeLoginForm));
            }
        }

        // Clears the exit flag, then sets it again only when an exit workflow actually starts. It
        // returns false when no operation or no actions are configured.
        bool BeginOnExitHandler()
        {
            _startOnExitHandler = false;
            var operation = Alnotor.Warehouse.Environment.OnExitHandler;

            if (operation == null || operation.Actions == null || operation.Actions.Count == 0)
            {
                return false;
            }

            operation.ParentActivity = null;

            _startOnExitHandler = true;
            FormStack.Session["editedDocument"] = operation;
            var workflow = ActionWorkflow.Create(operation, null);
            workflow.Ended += OnExitWorkflow_Ended;
            workflow.Start();

            return true;
        }

        // After the exit workflow, a pending database change reopens selection without
        // auto-selecting; otherwise the application exits with saving.
        void OnExitWorkflow_Ended(object sender, WorkflowEventArgs e)
        {
            if (FormStack.Session["ChangeApp"] != null && (bool)FormStack.Session["ChangeApp"])
            {
                SelectApp(false);
            }
            else
            {
                Exit(true);
            }
        }

        /// <summary>
        /// Выход
        /// </summary>
        /// <param name="savedoc">Сохранять ли файл конфигурации на диск</param>
        void Exit(bool savedoc)
        {
            // Saving and device release come first. The finally block then leaves kiosk lock mode,
            // releases devices and finishes the application, each step in its own try, so one
            // failure does not skip the later steps.
            try
            {
                if (savedoc)
                {
                    MainApp.Configuration.SaveDocument();
                    MainApp.NotifyFileChanged(MainApp.Configuration.FileName);
                }

                CommonDevice.DisposeAll();
            }
            catch (Exception ex)
            {
                Log.Write("Exit", ex);
            }
            finally
            {
                try
                {
                    if (FormOptions.Kiosk && CommonDevice.Current != null)
                    {
                        CommonDevice.Current.ExitLockMode();
                    }
                }
                catch (System.Exception ex)
                {
                    Log.Write("Ошибка выхода из режима блокировки интерфейса киоска", ex, Log.LogType.Warning);
                }

                try
                {
                    CommonDevice.DisposeAll();
                }
                catch (System.Exception ex)
                {
                    Log.Write("Ошибка освобождения ресурсов CommonDevice", ex, Log.LogType.Warning);
                }

                try
                {
                    FinishApplication();
                }
                catch (System.Exception ex)
                {
                    Log.Write("Ошибка завершения приложения", ex, Log.LogType.Warning);
                }
            }
        }

        // Dumps the current log buffer to logcat.log in the main data folder. -d writes the buffer
        // and exits, and -v long selects the long format. The call waits for the process before
        // announcing the file, and errors are logged.
        public override void DumpLogcat()
        {
            try
            {
                var filePathLogcat = System.IO.Path.Combine(Alnotor.Warehouse.PathConfiguration.MainPath, "logcat.log");
                Java.Lang.Runtime.GetRuntime().Exec(new[] { "logcat", "-d", "-v", "long", "-f", filePathLogcat }).WaitFor();
                MainApp.NotifyFileChanged(filePathLogcat);
            }
            catch (Exception ex)
            {
                Log.Write(LR.Get("Logcat file creation error"), ex, Log.LogType.Error);
            }
        }

        // Logs every public static property of Build, but only when the android/debug
        // configuration value parses as true. A missing, empty or unparsable value returns without
        // logging. Null property values are logged as empty text.
        private static void WriteAndroidInfoToLog()
        {
            if (MainApp.Configuration == null)
            {
                return;
            }
            var presource = MainApp.Configuration["android"]["debug"];
            if (string.IsNullOrEmpty(presource))
            {
                return;
            }
            bool debugmode;

            bool.TryParse(presource, out debugmode);

            if (!debugmode)
            {
                return;
            }

            Log.Write("Android.OS.Build:");

            Type type = typeof(global::Android.OS.Build);

            foreach (var prop in type.GetProperties(BindingFlags.Static | BindingFlags.Public))
            {
                Log.Write("\t" + prop.Name + " = " + prop.GetValue(null)?.ToString());
            }
        }

        // Installs the .NET unhandled-exception logger. It also makes this activity the Java
        // uncaught-exception handler for the current thread and for threads without their own
        // handler.
        void InitUnhandledExceptionHandler()
        {
            try
            {
                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
                Java.Lang.Thread.CurrentThread().UncaughtExceptionHandler = this;
                Java.Lang.Thread.DefaultUncaughtExceptionHandler = this;
            }
            catch (Exception ex)
            {
                Log.Write("Set unhandled exception handlers failed", ex);
            }
        }

        // Logs the exception; an object that is not an Exception is logged by its text.
        void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (e.ExceptionObject is Exception ex)
            {
                Log.Write(nameof(CurrentDomain_UnhandledException), ex);
            }
            else
            {
                Log.Write($"{nameof(CurrentDomain_UnhandledException)}: {e.ExceptionObject?.ToString()}");
            }
        }

        // Called for a Java uncaught exception. It logs the exception with the thread name. When
        // autorun is set, it restarts with exit code 2 and the crash extra; otherwise it finishes
        // with exit code 2.
        public void UncaughtException(Java.Lang.Thread thread, Java.Lang.Throwable ex)
        {
            var threadInfo = "UncaughtException";
            if (thread != null && !string.IsNullOrEmpty(thread.Name))
            {
                threadInfo = $"{threadInfo}: {thread.Name}";
            }
            Log.Write(threadInfo, ex);
            if (StartupReceiver.AutoRunSet)
            {
                RestartApplication(2, true);
            }
            else
            {
                FinishApplication(2);
            }
        }

        // The bundle is filled before the base class saves the view hierarchy into it.
        protected override void OnSaveInstanceState(Bundle outState)
        {
            SaveInstanceState(outState);
            base.OnSaveInstanceState(outState);
        }

        // Saves state only while an action session has an open document. A non-virtual document's
        // Id and type name are written and the document is persisted. Database, user and warehouse
        // ids and the StateTime timestamp are written in the same branch. Without an open document
        // no StateTime exists, so LoadStateFromBundle restores nothing.
        static void SaveInstanceState(Bundle outState)
        {
            if (ActionSession.ActiveSession != null && ActionSession.ActiveSession.Document != null)
            {
                var document = ActionSession.ActiveSession.Document;
                if (document != null && document.DocumentType != null && !document.DocumentType.Virtual)
                {
                    outState.PutString("OpenedDocumentId", document.Id);
                    outState.PutString("OpenedDocumentTypeName", document.DocumentTypeName);
                    DocumentStorage.Persist(document);
                }
                if (MainApp.CurrentApp != null)
                {
                    outState.PutString("AppId", MainApp.CurrentApp.Id);
                }

                
                if (MainApp.CurrentUser != null)
                {
                    outState.PutString("UserId", MainApp.CurrentUser.Id);
                }

                if (MainApp.CurrentWarehouse != null)
                {
                    outState.PutString("WarehouseId", MainApp.CurrentWarehouseId);
                }
                outState.PutLong("StateTime", DateTime.Now.Ticks);
            }
        }

        protected override void OnRestoreInstanceState(Bundle savedInstanceState)
        {
            base.OnRestoreInstanceState(savedInstanceState);
        }

        public override void OnRestoreInstanceState(Bundle savedInstanceState, PersistableBundle persistentState)
        {
            base.OnRestoreInstanceState(savedInstanceState, persistentState);
        }

        // Releases the receivers: the lock receiver when still registered, ignoring errors; the
        // connectivity and USB receivers registered in OnCreate; and the screen receiver only when
        // OnResume registered it. The debugger is disposed in debug mode, and logging shuts down
        // after base.OnDestroy.
        protected override void OnDestroy()
        {
            if (lockReceiver != null)
            {
                try
                {
                    UnregisterReceiver(lockReceiver);
                }
                catch (Exception)
                {

                } finally
                {
                    lockReceiver = null;
                }
            }

            UnregisterReceiver(_connectionCheckState);
            if (registered)
            {
                UnregisterReceiver(screenLockReceiver);
            }
            UnregisterReceiver(_usbCheckState);
            if (MainApp.IsDebug)
            {
                MainApp.Debugger.Dispose();
            }

            base.OnDestroy();
            Log.Shutdown();
            // hack for restart application - close app anyway
            if (IsFinishing)
            {
                Android.OS.Process.KillProcess(Android.OS.Process.MyPid());
            }
        }

        // Sets the action bar logo and title for a database folder. The logo comes from the
        // database's caption, else the global caption, else the built-in images loaded without
        // density scaling. It is scaled to a square of the app icon size, and
        // HasLogoCaptionApplied is true only for a custom caption. The title uses the database's
        // brand name, else the global one; without either, the title stays unchanged. Exceptions
        // are logged.
        private void UpdateActionBar(string baseFolder)
        {
            try
            {
                var fCustom = false;
                var bmp = Rebranding.GetBaseLogotypeCaption(baseFolder) ?? Rebranding.GetLogotypeCaption();

                if (bmp == null)
                {
                    var options = new BitmapFactory.Options()
                    {
                        InScaled = false
                    };
                    bmp = Rebranding.GetLogotypeCaptionDefault(Resources,
                                                                Resource.Drawable.corelogo,
                                                                Resource.Drawable.corelogoland,
                                                                Resource.Drawable.corelogoland_small,
                                                                options);
                }
                else
                {
                    fCustom = true;
                }

                if (base.ActionBarManager != null)
                {
                    int h = Resources.GetDimensionPixelSize(Android.Resource.Dimension.AppIconSize);
                    bmp = Bitmap.CreateScaledBitmap(bmp, h, h, true);
                    base.ActionBarManager.SetLogo(new Android.Graphics.Drawables.BitmapDrawable(bmp));
                    Rebranding.HasLogoCaptionApplied = fCustom;
                }

                UpdateTheme();

                string strBrandLabel = null;
                var needUpdateTitle = false;
                if (Rebranding.HasBaseBrandName(baseFolder))
                {
                    strBrandLabel = Rebranding.GetBaseBrandName(baseFolder);
                    needUpdateTitle = true;
                }
                else if (Rebranding.HasBrandName)
                {
                    strBrandLabel = Rebranding.GetBrandName();
                    needUpdateTitle = true;
                }


                if (needUpdateTitle)
                {
                    if (base.ActionBarManager != null)
                    {
                        base.ActionBarManager.SetTitle(strBrandLabel);
                    }
                    Rebranding.HasBrandNameApplied = true;
                }
            }
            catch (Exception ex)
            {
                Log.Write("UpdateActionBar", ex);
            }
        }

        // Reapplies the fixed LightColoredDark theme to the action bar on the UI thread;
        // exceptions are logged.
        public void UpdateTheme()
        {
            FormStack.InvokeIfNeeded(new ThreadStart(() =>
            {
                try
                {
                    base.ActionBarManager.UpdateTheme(CompactForms.ActionBar.ActionBarTheme.LightColoredDark);
                }
                catch (Exception ex)
                {
                    Log.Write("UpdateTheme", ex);
                }
            }));
        }

        // Returns true when the Android API level is below code, and stores a warning naming the
        // installed release and the required version text; AfterOnLoad shows it. Example: API 21
        // checked against LollipopMr1, which is API 22, returns true.
        bool CheckTC55IncompatibleFirmware(BuildVersionCodes code, string stringCode)
        {
            var result = false;

            if (Android.OS.Build.VERSION.SdkInt < code)
            {
                result = true;
                _incompatibleFirmwareMessage = string.Format(LR.Get("Mobile device has firmware version {0} installed. It requires at least version {1} to work correctly. We recommend updating the version!"), Build.VERSION.Release, stringCode);
            }

            return result;
        }

        // Polls every 100 ms for at most 10000 ms, so up to 100 checks, until the device reports
        // it is connected. A null device returns at once.
        private static void WaitUntilPluginScannerConnected(MobileComputer comp)
        {
            if (comp != null)
            {
                int maxWait = 10000;
                while (maxWait > 0 && !comp.IsConnected)
                {
                    Thread.Sleep(100);
                    maxWait -= 100;
                }
            }
        }

        // True only while a plugin download prompt is pending. InitHardware then skips
        // AfterInitHardwareInt, because the prompt's callback runs it.
        bool _loadPluginRequested = false;

        // Connects a scanner plugin when this model has one. With no plugin it returns false, and
        // InitKnownHardwareInt falls through to its device switch. Some models get an Enter key
        // remap and a pound-key strategy, others hide the bottom panel, and an old firmware
        // cancels loading and also returns false. Otherwise any running plugin service is stopped
        // first, and the plugin is then loaded with a 30-second connection timeout.
        bool InitPluginIfAvailable()
        {
            _loadPluginRequested = false;
            var (pluginIntentName, pluginPackageName) = GetMobileComputerPluginInfoIfAvailable();

            if (string.IsNullOrEmpty(pluginIntentName) && string.IsNullOrEmpty(pluginPackageName))
            {
                return false;
            }

            var manufacturer = Build.Manufacturer.ToLowerInvariant();
            var model = Build.Model.ToLowerInvariant();

            TimeSpan loadDelay = TimeSpan.FromSeconds(30);
            var isNeedLoadPlugin = true;
            switch (manufacturer)
            {
                case "alps":
                    if (model == "simphone" || model == "n5s")
                    {
                        CompactForms.FormOptions.EnterKey = Keycode.DpadCenter;
                        long poundEventTime = 0;
                        // Turns each pound press into one clean press. A key-up at least 100 ms
                        // after the previous pound event produces a key-down with the same time
                        // and a key-up 20 ms later. Every other pound event is swallowed and only
                        // updates the timestamp. Example: down at 1000 and up at 1150 give down at
                        // 1150 and up at 1170; an up at 1050 is swallowed.
                        keyboardProcessingStrategy = KeyboardProcessingStrategy.Create(key =>
                        {
                            // switch # on key end
                            if (key.KeyCode == Keycode.Pound && key.Action == KeyEventActions.Up && key.EventTime - poundEventTime > 100)
                            {
                                poundEventTime = key.EventTime;
                                var keyDown = key.WithKeyAction(KeyEventActions.Down);
                                var keyUp = key.WithEventTime(key.EventTime + 20);
                                return new[] { keyDown, keyUp };
                            }

                            if (key.KeyCode == Keycode.Pound)
                            {
                                poundEventTime = key.EventTime;
                                return Enumerable.Empty<KeyEvent>();
                            }

                            return new[] { key };
                        });
                    }
                    break;

                case "seuic":
                case "autoid":

                    if (model == "pdt-60p" || model == "pdt-90p" || model == "pdt-90f" || model == "pdt-d3p" || model == "autoid q7"
                        || model == "cruise1"
                        )
                    {
                        // An old firmware cancels plugin loading; the warning stored by the check
                        // is shown later.
                        if (CheckTC55IncompatibleFirmware(BuildVersionCodes.LollipopMr1, "5.1.1."))
                        {
                            isNeedLoadPlugin = false;
                            break;
                        }
                        MainApp.ShowBottomPanel = false;
                    }

                    break;

                case "i9":
                    if (model == "i9")
                    {
                        MainApp.ShowBottomPanel = false;
                    }
                    break;

                case "unknown":
                    if (model == "pdt-60p" || model == "pdt-90p")
                    {
                        if (!CheckTC55IncompatibleFirmware(BuildVersionCodes.LollipopMr1, "5.1.1."))
                        {
                            MainApp.ShowBottomPanel = false;
                        }
                        else
                        {
                            isNeedLoadPlugin = false;
                        }
                    }
                    break;
            }

            if (isNeedLoadPlugin)
            {
                TryStopPlugin(pluginIntentName);
                LoadPlugin(pluginIntentName, pluginPackageName, loadDelay);

                return true;
            }
            return false;
        }

        // Creates the device object from the lower-cased manufacturer and model when no plugin was
        // loaded; several devices also hide the bottom panel. A combination not listed leaves
        // CommonDevice.Current null. AfterInitHardwareInt then tries a generic plugin intent and
        // falls back to a plain Android device.
        void InitKnownHardwareInt()
        {
            if (InitPluginIfAvailable())
            {
                return;
            }

            var man = Build.Manufacturer.ToLowerInvariant();
            var model = Build.Model.ToLowerInvariant();

            switch (man)
            {
                case "android":
                    if (model == "a25")
                    {
                        CommonDevice.Current = new Alnotor.Compact.Hardware.iData.iData25MobileComputer(Alnotor.Common.Context);
                    }
                    break;

                case "newland":
                    if (model.StartsWith("nq1000"))
                    {
                        CommonDevice.Current = new Alnotor.Compact.Core.Newland.NQ1000MobileComputer();
                    }
                    else if (model.StartsWith("nq700"))
                    {
                        CommonDevice.Current = new Newland.Nq700MobileComputer(Alnotor.Common.Context);
                    }
                    else if (model == "nquire 300")
                    {
                        CommonDevice.Current = new Newland.Nq300MobileComputer(Alnotor.Common.Context);
                    }
                    else if (model == "nls-nft10")
                    {
                        CommonDevice.Current = new Newland.NFT10MobileComputer(Alnotor.Common.Context);
                    }
                    else if (model == "nls-n7")
                    {
                        CommonDevice.Current = new Newland.N7MobileComputer(Alnotor.Common.Context);
                    }
                    break;

                case "bluebird":
                    if (model == "ef400")
                    {
                        CommonDevice.Current = new Alnotor.Compact.Core.Bluebird.EF400MobileComputer(Alnotor.Common.Context);
                    }
                    break;

                case "sinovoip":
                    if (model == "checkway-id1101")
                    {
                        CommonDevice.Current = new Alnotor.Compact.Hardware.CheckWay.MobileComputers.CheckWayID1101MobileComputer(ApplicationContext);
                    }
                    break;

                case "poslab":
                    if (model == "pchk-z83")
                    {
                        CommonDevice.Current = new Alnotor.Compact.Core.CSI.Z83MobileComputer();
                    }
                    break;

                case "rockchip":
                    if (model.StartsWith("ck100"))
                    {
                        CommonDevice.Current = new Alnotor.Compact.Core.Bluebird.CK100MobileComputer();
                    }
                    else if (model.StartsWith("nq1000"))
                    {
                        CommonDevice.Current = new Alnotor.Compact.Core.Newland.NQ1000MobileComputer();
                    }
                    else if (model.StartsWith("nq700"))
                    {
                        CommonDevice.Current = new Newland.Nq700MobileComputer(Alnotor.Common.Context);
                    }
                    break;

                // These manufacturers get this device class for any model.
                case "m3mobile":
                case "emdoor":
                    CommonDevice.Current = new Alnotor.Compact.Core.M3.M3MobileComputer(ApplicationContext);
                    break;

                case "vanstone":
                    if (model == "a90")
                    {
                        CommonDevice.Current = new Alnotor.Compact.Core.Aisino.AisinoMobileComputer();
                    }
                    break;

                case "atol":
                    if (model == "atol smart.lite")
                    {
                        CommonDevice.Current = new Alnotor.Compact.Core.SmartLite.AtolSmartLiteMobileComputer(ApplicationContext);
                        MainApp.ShowBottomPanel = false;
                    }
                    else if (model == "smart.slim plus" || model == "smart_slim_plus")
                    {
                        CommonDevice.Current = new Alnotor.Compact.Hardware.Atol.SmartSlim.AtolSmartSlimPlusMobileComputer(ApplicationContext);
                        MainApp.ShowBottomPanel = false;
                    }
                    else if (model == "atol smart.slim")
                    {
                        CommonDevice.Current = new Alnotor.Compact.Hardware.Atol.SmartSlim.AtolSmartSlimMobileComputer(ApplicationContext);
                        MainApp.ShowBottomPanel = false;
                    }
                    break;

                case "hytera":
                    if (model == "ptc760")
                    {
                        CommonDevice.Current = new Alnotor.Compact.Core.Hytera.HyteraMobileComputer();
                    }
                    break;

                case "zdmid":
                    if (model == "nquire1000")
                    {
                        CommonDevice.Current = new Alnotor.Compact.Core.Newland.NQ1000MobileComputer();
                    }
                    else if (model == "nq700")
                    {
                        CommonDevice.Current = new Newland.Nq700MobileComputer(Alnotor.Common.Context);
                    }
                    break;

                case "wtk":
                case "handheld":
                case "chainway":
                case "sim":
                    switch (model)
                    {
                        case "c61":
                            CommonDevice.Current = new Alnotor.Compact.Core.Chainway.ChainwayC60MobileComputer(ApplicationContext, true);
                            break;
                        case "c71":
                            CommonDevice.Current = new Alnotor.Compact.Core.Chainway.ChainwayC71MobileComputer(ApplicationContext);
                            break;
                        case "c72":
                        case "c72e":
                        case "c70":
                        case "c76":
                            CommonDevice.Current = new Alnotor.Compact.Core.Chainway.ChainwayC72MobileComputer(ApplicationContext);
                            break;
                        case "c6000":
                        case "handheld":
                            CommonDevice.Current = new Alnotor.Compact.Core.Chainway.ChainwayC6000MobileComputer(ApplicationContext);
                            break;
                        case "c4000":
                            CommonDevice.Current = new Alnotor.Compact.Core.Chainway.ChainwayMobileComputer(ApplicationContext);
                            break;
                        case "c4050-q4":
                        case "c4050":
                            CommonDevice.Current = new Alnotor.Compact.Core.Chainway.ChainwayC4050MobileComputer(ApplicationContext);
                            break;
                    }
                    break;

                case "cipherlab":
                case "mobiwire":
                case "coship":
                    switch (model)
                    {
                        case "9700a":
                            CommonDevice.Current = new Alnotor.Hardware.CipherLab.CipherLab9700MobileComputer(ApplicationContext);
                            break;
                        case "rk25":
                        case "rk25wo":
                        case "rk95":
                            CommonDevice.Current = new Alnotor.Hardware.CipherLab.CipherLabRK25MobileComputer(ApplicationContext);
                            MainApp.ShowBottomPanel = false;
                            break;
                        case "cipherlab rs30":
                        case "mercury":
                        case "rs50":
                        case "rs51_hs":
                            CommonDevice.Current = new Alnotor.Hardware.CipherLab.CipherLabRS50MobileComputer(ApplicationContext);
                            MainApp.ShowBottomPanel = false;
                            break;
                        case "rs35":
                            CommonDevice.Current = new Alnotor.Hardware.CipherLab.CipherLabRS30MobileComputer(ApplicationContext);
                            MainApp.ShowBottomPanel = false;
                            break;
                    }
                    break;

                // Models starting with cc6 are handled before the switch. Unlike most cases, any
                // other model of this manufacturer gets a generic class.
                case "zebra technologies":
                    if (model.StartsWith("cc6"))
                    {
                        CommonDevice.Current = new Alnotor.Compact.Hardware.EmdkX.CC600.CC600MobileComputer(ApplicationContext);
                        break;
                    }

                    switch (model)
                    {
                        case "mc36":
                            CommonDevice.Current = new Alnotor.Warehouse.Compact.ZebraMC36.ZebraMC36MobileComputer(ApplicationContext);
                            MainApp.ShowBottomPanel = false;
                            break;
                        case "mc33":
                            CommonDevice.Current = new Alnotor.Compact.Core.Zebra.MC33MobileComputer(ApplicationContext);
                            MainApp.ShowBottomPanel = false;
                            break;
                        case "tc20":
                            CommonDevice.Current = new Alnotor.Compact.Core.Zebra.TC20MobileComputer(ApplicationContext);
                            break;
                        case "tc21":
                            CommonDevice.Current = new Alnotor.Compact.Core.Zebra.TC21MobileComputer(ApplicationContext);
                            break;
                        case "tc25":
                            CommonDevice.Current = new Alnotor.Compact.Core.Zebra.TC25MobileComputer(ApplicationContext);
                            break;
                        case "tc55":
                            CommonDevice.Current = new Alnotor.Compact.Core.Zebra.TC55MobileComputer(ApplicationContext);
                            // Here the firmware check only stores a warning; the device class is
                            // kept either way.
                            CheckTC55IncompatibleFirmware(BuildVersionCodes.Kitkat, "4.4.X.");
                            break;
                        case "tc52":
                            CommonDevice.Current = new Alnotor.Compact.Core.Zebra.TC52MobileComputer(ApplicationContext);
                            break;
                        case "tc51":
                        case "tc56":
                            CommonDevice.Current = new Alnotor.Compact.Core.Zebra.TC56MobileComputer(ApplicationContext);
                            CheckTC55IncompatibleFirmware(BuildVersionCodes.Kitkat, "4.4.X.");
                            break;
                        case "tc8000":
                            CommonDevice.Current = new Alnotor.Compact.Core.Zebra.TC8000MobileComputer(ApplicationContext);
                            MainApp.ShowBottomPanel = false;
                            break;
                        case "tc75":
                            CommonDevice.Current = new Alnotor.Compact.Core.Zebra.TC75MobileComputer(ApplicationContext);
                            break;
                        case "ec30":
                            CommonDevice.Current = new Alnotor.Compact.Core.Zebra.EC30MobileComputer(ApplicationContext);
                            break;
                        case "mc93":
                            CommonDevice.Current = new Alnotor.Compact.Core.Zebra.MC93MobileComputer(ApplicationContext);
                            break;
                        case "mc2200":
                            CommonDevice.Current = new Alnotor.Compact.Core.Zebra.MC2200MobileComputer(ApplicationContext);
                            break;
                        default:
                            CommonDevice.Current = new Alnotor.Compact.Core.Zebra.ZebraMobileComputer(ApplicationContext);
                            break;
                    }
                    break;

                case "motorola solutions":
                    // One model uses the older class only on the JellyBean API level. On other
                    // levels, the soft keyboard is kept hidden on the UI thread and a newer class
                    // is used. SetHardKeyboard enables the hardware keyboard for the same
                    // combination.
                    if (model == "mc40n0" || model == "tc55" || model == "et1")
                    {
                        CommonDevice.Current = new MotorolaMobileComputer();
                    }
                    else if (model == "mc32n0")
                    {
                        MainApp.ShowBottomPanel = false;
                        if (Build.VERSION.SdkInt == BuildVersionCodes.JellyBean)
                        {
                            CommonDevice.Current = new MotorolaMobileComputer();
                        }
                        else
                        {
                            FormStack.Invoke(new ThreadStart(() =>
                            {
                                this.Window.SetSoftInputMode(SoftInput.StateAlwaysHidden);
                            }), false);
                            CommonDevice.Current = new Alnotor.Compact.Core.Zebra.MC32N0MobileComputer(this);
                        }
                    }
                    break;

                case "foxconn":
                case "foxconn international holdings limited":
                    if (model == "cn51 nn0" || model == "d75e")
                    {
                        CommonDevice.Current = new Alnotor.Warehouse.Compact.Honeywell.HoneywellDataCollectionMobileComputer(ApplicationContext, false);
                        MainApp.ShowBottomPanel = false;
                    }
                    else if (model == "dolphin 70e black")
                    {
                        CommonDevice.Current = new Alnotor.Warehouse.Compact.Honeywell.HoneywellMobileComputer();
                        MainApp.ShowBottomPanel = false;
                    }
                    break;

                case "honeywell":
                case "universal global scientific industrial co., ltd.":
                    switch (model)
                    {
                        case "glory50":
                        case "eda60":
                        case "eda70":
                        case "eda50":
                        case "eda51":
                        case "scanpal eda50":
                            CommonDevice.Current = new Alnotor.Warehouse.Compact.Honeywell.HoneywellDataCollectionMobileComputer(ApplicationContext, false);
                            MainApp.ShowBottomPanel = false;
                            break;
                        case "eda50k":
                        case "eda60k":
                        case "eda61k":
                        case "cx75 bn0":
                        case "cx75 an0":
                        case "cx75 ac0":
                        case "cn80":
                            CommonDevice.Current = new Alnotor.Warehouse.Compact.Honeywell.HoneywellDataCollectionMobileComputer(ApplicationContext, true);
                            MainApp.ShowBottomPanel = false;
                            break;
                        case "ck65":
                            CommonDevice.Current = new Alnotor.Warehouse.Compact.Honeywell.HoneywellCK65MobileComputer(ApplicationContext);
                            MainApp.ShowBottomPanel = false;
                            break;
                        case "eda51k":
                            CommonDevice.Current = new Alnotor.Warehouse.Compact.Honeywell.HoneywellEDA51KMobileComputer(ApplicationContext);
                            MainApp.ShowBottomPanel = false;
                            break;
                        case "ct40":
                            CommonDevice.Current = new Alnotor.Warehouse.Compact.Honeywell.HoneywellCT40MobileComputer(ApplicationContext);
                            break;
                        case "ct60":
                        case "eda71_g":
                            CommonDevice.Current = new Alnotor.Warehouse.Compact.Honeywell.HoneywellCT60MobileComputer(ApplicationContext);
                            break;
                    }
                    break;

                case "pitech":
                    if (model == "lpt82")
                    {
                        CommonDevice.Current = new Alnotor.Warehouse.Compact.PiTECH.PiTECHMobileComputer();
                        MainApp.ShowBottomPanel = false;
                    }
                    break;

                case "alps":
                    if (model == "magcomm82_slt_cb_kk")
                    {
                        CommonDevice.Current = new Alnotor.Warehouse.Compact.PiTECH.PiTECHMobileComputer();
                        MainApp.ShowBottomPanel = false;
                    }
                    else if (model == "pda" || model == "moby_one")
                    {
                        CommonDevice.Current = new Alnotor.Compact.Hardware.CSI.CSIMobileOneComputer(ApplicationContext);
                    }
                    break;

                case "daishin":
                    if (model.StartsWith("ds9"))
                    {
                        CommonDevice.Current = new Alnotor.Warehouse.Compact.MobilebaseDS9.MobileBaseDS9MobileComputer(ApplicationContext);
                        MainApp.ShowBottomPanel = false;
                    }
                    else if (model.StartsWith("ds2"))
                    {
                        CommonDevice.Current = new Alnotor.Warehouse.Compact.MobilebaseDS9.MobileBaseDS9MobileComputer(ApplicationContext, false);
                    }
                    else if (model.StartsWith("ds5"))
                    {
                        CommonDevice.Current = new Alnotor.Warehouse.Compact.MobilebaseDS9.MobileBaseDS5MobileComputer(ApplicationContext);
                        MainApp.ShowBottomPanel = false;
                    }
                    break;

                // Within this case the model alone selects the class.
                case "unknown":
                    switch (model)
                    {
                        case "ks8223":
                            CommonDevice.Current = new Alnotor.Compact.Core.AzurPOS.AzurPosMobileComputer();
                            break;
                        case "v5000s":
                        case "i6200s":
                        case "sq41":
                        case "sq42":
                        case "sq43":
                        case "sq44":
                        case "sq50":
                        case "sq51":
                        case "sq60":
                            CommonDevice.Current = new UrovoMobileComputer();
                            MainApp.ShowBottomPanel = false;
                            break;
                        case "i6200 series":
                            CommonDevice.Current = new UrovoMobileComputer();
                            break;
                    }
                    break;

                // Any model other than the one listed gets the general class.
                case "urovo":
                    if (model == "p8100")
                    {
                        CommonDevice.Current = new UrovoP8100MobileComputer();
                    }
                    else
                    {
                        CommonDevice.Current = new UrovoMobileComputer();
                    }
                    break;

                // One model is handled before the switch, and other unlisted models fall to the
                // general class.
                case "ubx":
                    if (model == "i9000s")
                    {
                        CommonDevice.Current = new Alnotor.Compact.Core.Urovo.i6200s.Urovo9000MobileComputer();
                        break;
                    }

                    switch (model)
                    {
                        case "sq46":
                        case "u2":
                            CommonDevice.Current = new Alnotor.Compact.Core.Urovo.i6200s.UrovoUBXSQ46MobileComputer();
                            break;
                        case "sq31q":
                            CommonDevice.Current = new Alnotor.Compact.Core.UrovoV5100.UrovoV5100MobileComputer(ApplicationContext);
                            break;
                        default:
                            CommonDevice.Current = new UrovoMobileComputer();
                            break;
                    }
                    break;

                case "qualcomm":
                    if (model == "c60")
                    {
                        CommonDevice.Current = new Alnotor.Compact.Core.Chainway.ChainwayC60MobileComputer(ApplicationContext, true);
                    }
                    else if (model.StartsWith("i6"))
                    {
                        CommonDevice.Current = new UrovoMobileComputer();
                    }
                    break;

                case "allwinner":
                    if ("quad-core a64 p3".Equals(Build.Model, StringComparison.OrdinalIgnoreCase))
                    {
                        CommonDevice.Current = new Alnotor.Compact.Core.Atol.AtolKioskMobileComputer(ApplicationContext);
                    }
                    else if (model.Equals("xq-840") || model.Equals("xq-84x"))
                    {
                        CommonDevice.Current = new Alnotor.Compact.Core.BixolonXQ840.BixolonXQ840MobileComputer(ApplicationContext, MainLooper);
                    }
                    break;
            }
        }

        // Maps the lower-cased manufacturer and model to a plugin service action and a plugin
        // package file name; both stay empty when no plugin applies. The pair is logged to logcat
        // first. Some branches run the firmware check, which stores a warning as a side effect.
        public override (string PluginIntentName, string PluginPackageName) GetMobileComputerPluginInfoIfAvailable()
        {
            var man = Build.Manufacturer.ToLowerInvariant();
            var model = Build.Model.ToLowerInvariant();
            var pluginIntentName = string.Empty;
            var pluginPackageName = string.Empty;

            Log.LogCat(man + ":" + model, "MOBILESMARTS");
            switch (man)
            {
                case "idata":
                    if (model == "95w series")
                    {
                        pluginIntentName = "alnotor.com.plugin.idatabarcodescanner";
                        pluginPackageName = "com.alnotor.android.MobileSMARTS.v3.iData.apk";
                    }
                    break;
                case "kaicom":
                    if (model == "k7")
                    {
                        pluginIntentName = "alnotor.com.plugin.kaicombarcodescanner";
                        pluginPackageName = "com.alnotor.android.MobileSMARTS.v3.Kaicom.apk";
                    }
                    break;
                case "atol":
                    if (model == "smart.pro")
                    {
                        pluginIntentName = "alnotor.com.plugin.AtolSmartProbarcodescanner";
                        pluginPackageName = "com.alnotor.android.MobileSMARTS.v3.AtolSmartPro.apk";
                    }
                    break;
                case "casio computer co., ltd.":
                    if (model == "it-g400")
                    {
                        pluginIntentName = "alnotor.com.plugin.casioitg400barcodescanner";
                        pluginPackageName = "com.alnotor.android.MobileSMARTS.v3.Casio.apk";
                    }
                    break;
                case "alps":
                    switch (model)
                    {
                        case "atol smart.pro":
                            pluginIntentName = "alnotor.com.plugin.AtolSmartProbarcodescanner";
                            pluginPackageName = "com.alnotor.android.MobileSMARTS.v3.AtolSmartPro.apk";
                            break;
                        case "simphone":
                            pluginIntentName = "alnotor.com.plugin.newlandn2sbarcodescanner";
                            pluginPackageName = "com.alnotor.android.MobileSMARTS.v3.Newland.apk";
                            break;
                        case "n5s":
                            pluginIntentName = "alnotor.com.plugin.newlandn5sbarcodescanner";
                            pluginPackageName = "com.alnotor.android.MobileSMARTS.v3.NewlandN5S.apk";
                            break;
                        case "thimfone":
                        case "n7000-ce":
                            pluginIntentName = "alnotor.com.plugin.newlandn5000barcodescanner";
                            pluginPackageName = "com.alnotor.android.MobileSMARTS.v3.N5000.apk";
                            break;
                        case "n7000r":
                            pluginIntentName = "alnotor.com.plugin.newlandn7000rbarcodescanner";
                            pluginPackageName = "com.alnotor.android.MobileSMARTS.v3.NewlandN7000R.apk";
                            break;
                    }
                    break;
                case "newland":
                case "droi":
                    if (model == "nls-mt65" || model == "nls-mt65w" || model == "nls-mt66" || model == "nls-mt90")
                    {
                        pluginIntentName = "alnotor.com.plugin.newlandnlsmt65barcodescanner";
                        pluginPackageName = "com.alnotor.android.MobileSMARTS.NLSMT65W.apk";
                    }
                    break;
                case "jb":
                    switch (model)
                    {
                        case "ht380k":
                            // Reads a vendor system property through reflection on
                            // android.os.SystemProperties.get. A value containing SOFT selects the
                            // first plugin, and any other value the second.
                            if (Java.Lang.Class.ForName("android.os.SystemProperties").GetDeclaredMethod("get", Java.Lang.Class.FromType(typeof(Java.Lang.String)))
                                .Invoke(null, "ro.jiebao.version").ToString().Contains("SOFT"))
                            {
                                pluginIntentName = "com.alnotor.barcoding.DT92BarcodeService";
                                pluginPackageName = "com.alnotor.android.MobileSMARTS.v3.DT92.apk";
                            }
                            else
                            {
                                pluginIntentName = "alnotor.com.plugin.dt92_3680BarcodeService";
                                pluginPackageName = "com.alnotor.android.MobileSMARTS.v3.DT_92_3680.apk";
                            }
                            break;
                        case "jb-ht380d":
                            pluginIntentName = "alnotor.com.plugin.dt94";
                            pluginPackageName = "com.alnotor.android.MobileSMARTS.v3.dt94.apk";
                            break;
                    }
                    break;
                case "bbpos":
                    {
                        // This branch sets only the action name. InitPluginIfAvailable still
                        // proceeds, because it needs just one of the two values to be non-empty.
                        if (model == "bbpos_wsc10")
                        {
                            pluginIntentName = "alnotor.com.plugin.bbposwsc10barcodescanner";
                            //no plugin
                        }
                    }
                    break;
                case "seuic":
                case "autoid":
                    if (CheckTC55IncompatibleFirmware(BuildVersionCodes.LollipopMr1, "5.1.1."))
                        break;

                    pluginIntentName = "alnotor.com.plugin.seuicpdtbarcodescanner";
                    pluginPackageName = "com.alnotor.android.MobileSMARTS.v3.Seuic.apk";
                    break;

                case "i9":
                    if (model == "i9")
                    {
                        pluginIntentName = "alnotor.com.plugin.dt990barcodescanner";
                        pluginPackageName = "com.alnotor.android.MobileSMARTS.v3.DT99.apk";
                    }
                    break;

                case "unknown"://other pda
                    if (model == "pdt-60p" || model == "pdt-90p")
                    {
                        if (CheckTC55IncompatibleFirmware(BuildVersionCodes.LollipopMr1, "5.1.1."))
                            break; // incopatible

                        pluginIntentName = "alnotor.com.plugin.seuicpdtbarcodescanner";
                        pluginPackageName = "com.alnotor.android.MobileSMARTS.v3.Seuic.apk";
                    }
                    break;

                case "zdj":
                    if (model.StartsWith("ea360"))
                    {
                        pluginIntentName = "alnotor.com.plugin.unitechea360barcodescanner";
                        pluginPackageName = "com.alnotor.android.MobileSMARTS.v3.Unitechea360.apk";
                    }
                    break;

                case "ubx":
                    if (model.StartsWith("ea600"))
                    {
                        pluginIntentName = "alnotor.com.plugin.unitechea600barcodescanner";
                        pluginPackageName = "com.alnotor.android.MobileSMARTS.v3.Unitechea600.apk";
                    }
                    break;

                case "portable innovation technology":
                    if (model == "st93")
                    {
                        pluginIntentName = "alnotor.com.plugin.TouchDroidbarcodescanner";
                        pluginPackageName = "com.alnotor.android.MobileSMARTS.v3.TouchDroid.apk";
                    }
                    break;

                case "pointmobile":
                case "point mobile co., ltd.":
                    switch (model)
                    {
                        case "pm80":
                        case "pm66":
                        case "pm550":
                        case "pm451":
                            pluginIntentName = "alnotor.com.plugin.PointMobilebarcodescanner";
                            pluginPackageName = "com.alnotor.android.MobileSMARTS.v3.PointMobile.apk";
                            break;

                        case "pm450":
                            pluginIntentName = "com.alnotor.barcoding.PM450BarcodeService";
                            pluginPackageName = "com.alnotor.android.MobileSMARTS.v3.PM450.apk";
                            break;
                    }
                    break;

                case "basewin":
                case "qualcomm":
                case "odm":
                    // Both prefix tests run; the second assigns after the first, and each needs a
                    // different model start.
                    if (model.StartsWith("c6000") || model.StartsWith("c5000"))
                    {
                        pluginIntentName = "alnotor.com.plugin.globalposbarcodescanner";
                        pluginPackageName = "com.alnotor.android.MobileSMARTS.v3.GlobalPos.apk";
                    }

                    if (model.StartsWith("nls-mt66") || model.StartsWith("nls-mt65"))
                    {
                        pluginIntentName = "alnotor.com.plugin.newlandnlsmt65barcodescanner";
                        pluginPackageName = "com.alnotor.android.MobileSMARTS.NLSMT65W.apk";
                    }
                    break;

                case "bitatek":
                    if (model == "it4301" || model == "et5001")
                    {
                        pluginIntentName = "alnotor.com.plugin.bitatekfreyscanner";
                        pluginPackageName = "com.alnotor.android.MobileSMARTS.v3.Bitatek.apk";
                    }
                    break;

                case "supoin":
                case "csi":
                    switch (model)
                    {
                        case "mcs63":
                        case "pda":
                        case "sht3x-4g":
                        case "mobypro":
                        case "mobyone":
                        case "mobymini":
                            pluginIntentName = "alnotor.com.plugin.supoins63barcodescanner";
                            pluginPackageName = "com.alnotor.android.MobileSMARTS.v3.Supoin.apk";
                            break;

                        case "sht":
                            pluginIntentName = "alnotor.com.plugin.supoins63barcodescanner";
                            pluginPackageName = "com.alnotor.android.MobileSMARTS.v3.SupoinOld.apk";
                            break;
                    }
                    break;
                case "sunmi":
                    if (model == "l2" || model == "l2k" || model == "l2s")
                    {
                        pluginIntentName = "alnotor.com.plugin.SunmiBarcodeScanner";
                        pluginPackageName = "com.alnotor.android.MobileSMARTS.Sunmi.apk";
                    }
                    break;
                // Every model of this manufacturer gets the plugin.
                case "datalogic":
                    pluginIntentName = "alnotor.com.plugin.datalogicscanner";
                    pluginPackageName = "com.alnotor.android.MobileSMARTS.v3.Datalogic.apk";
                    break;
            }

            return (pluginIntentName, pluginPackageName);
        }

        // Stops any running instance of the plugin service before it is loaded again. Services
        // answering the action are stopped. When none answer, every installed package is searched
        // for a service whose class name equals the action name. Errors are logged.
        public void TryStopPlugin(string pluginIntentName)
        {
            try
            {
                var pm = Alnotor.Common.Context.PackageManager;
                Intent svcIntent = new Intent(pluginIntentName);

                var plugServList = pm.QueryIntentServices(svcIntent, PackageInfoFlags.Services);

                if (plugServList.Count == 0)
                {
                    FindServiceAndStopServiceInAllPackages(pluginIntentName);
                }

                foreach (var svc in plugServList)
                {
                    StopServiceByIntent(pluginIntentName, svc.ServiceInfo);
                }
            }
            catch (Exception ex)
            {
                Alnotor.Log.Write(string.Format(Alnotor.LR.Get("Возникло исключение в '{0}'."), nameof(TryStopPlugin)), ex, Alnotor.Log.LogType.Error);
            }
        }

        /// <summary>
        /// Останавливает службу плагина, перебирая службы всех установленных пакетов
        /// </summary>
        /// <param name="pluginIntentName"></param>
        private void FindServiceAndStopServiceInAllPackages(string pluginIntentName)
        {
            // With the Services flag, GetInstalledPackages fills each package's service list;
            // packages without services have a null list.
            foreach (var package in Alnotor.Common.Context.PackageManager.GetInstalledPackages(PackageInfoFlags.Services))
            {
                if (package.Services != null)
                {
                    foreach (var svc in package.Services)
                    {
                        if (svc.Name == pluginIntentName)
                        {
                            StopServiceByIntent(pluginIntentName, svc);
                        }
                    }
                }
            }
        }

        // Builds the component from the service's package and from pluginIntentName as the class
        // name, not from svc.Name.
        private void StopServiceByIntent(string pluginIntentName, ServiceInfo svc)
        {
            try
            {
                var cn = new ComponentName(svc.PackageName, pluginIntentName);
                var intent = new Intent();
                intent.SetComponent(cn);
                StopService(intent);
            }
            catch (Exception ex)
            {
                Alnotor.Log.Write(string.Format(Alnotor.LR.Get("Возникло исключение в ходе закрытия службы '{0}'."), svc?.Name ?? "null"), ex, Alnotor.Log.LogType.Error);
            }
        }

        // Completes the device choice. Without a device object, a generic plugin intent is tried,
        // then a plain Android device. Start-up waits up to 10 seconds for the scanner connection
        // and registers the device id. It then copies the device's arrow-key flag, custom Enter
        // and Escape key codes, and bottom-panel preference; the preference overrides values set
        // during detection.
        void AfterInitHardwareInt()
        {
            if (CommonDevice.Current == null)
            {
                CommonDevice.Current = Plugins.PluginBarcodeMobileComputer.ConnectPluginMobileComputerByIntent("com.alnotor.intent.barcodeSdkDevicePlugin") ??
                    AndroidMobileComputer.CreateAndroidMobile();
            }

            WaitUntilPluginScannerConnected(CommonDevice.Current);

            MainApp.RegisterDeviceId();

            if (CommonDevice.Current != null)
            {
                Common.IsArrows = CommonDevice.Current.HasArrows;
                if (CommonDevice.Current.CustomEnterKeyCode != null)
                {
                    CompactForms.FormOptions.EnterKey = (Keycode)CommonDevice.Current.CustomEnterKeyCode;
                }
                if (CommonDevice.Current.CustomEscapeKeyCode != null)
                {
                    CompactForms.FormOptions.EscapeKey = (Keycode)CommonDevice.Current.CustomEscapeKeyCode;
                }
                if (CommonDevice.Current.PreferredBottomPanelHidden != null)
                {
                    MainApp.ShowBottomPanel = !CommonDevice.Current.PreferredBottomPanelHidden.Value;
                }
            }
        }

        // Runs AfterInitHardwareInt unless a plugin download prompt is pending with no device
        // object; in that case the prompt's callback runs it.
        void InitHardware()
        {
            Log.Write("Manufacturer: " + Build.Manufacturer.ToLowerInvariant() + " Model: " + Build.Model.ToLowerInvariant());
            InitKnownHardwareInt();
            if (CommonDevice.Current != null || !_loadPluginRequested)
            {
                AfterInitHardwareInt();
            }
        }

        // An installed plugin is connected and given the timeout to connect. On timeout a help
        // dialog appears and CommonDevice.Current is left as it was. A missing plugin sets
        // _loadPluginRequested, and a pool thread asks over the splash screen whether to download
        // it. Either answer then runs AfterInitHardwareInt and AfterInitHardwareThread, which
        // InitializeThread skipped.
        private void LoadPlugin(string intentName, string fileName, TimeSpan timeout)
        {
            if (Alnotor.Warehouse.Compact.Plugins.PluginManagerBase.FindPlugins(intentName))
            {
                Plugins.PluginBarcodeMobileComputer plugin = Plugins.PluginBarcodeMobileComputer.ConnectPluginMobileComputer(intentName);

                if (!plugin.WaitForConnection(timeout))
                {
                    NotifyPluginConnectionTimedOut(intentName, timeout);
                }
                else
                    CommonDevice.Current = plugin;
            }
            else
            {
                _loadPluginRequested = true;
                ThreadPool.QueueUserWorkItem(x =>
                {
                    var splashInstance = Splash.WaitForInstance();

                    // Manufacturer and model are joined without a separator, the same form as the
                    // entries in PDTRequiringDeviceRebootAfterInstallationPlugin; matching models
                    // get a reboot message after the download.
                    var pdtName = Build.Manufacturer.ToLower() + Build.Model.ToLower();
                    MessageBox.Show(splashInstance,
                                    string.Format(LR.Get("Download a plugin for correct equipment operation"), fileName) + "\r\n" +
                                        LR.Get("After installation, restart the app. If you refuse to do so, some functions will be limited. ") + "\r\n" +
                                        LR.Get("Download?"),
                                    LR.Get("Plugin download "),
                                    MessageBoxButtons.YesNo,
                                    (bres) =>
                                    {
                                        if (bres)
                                        {
                                            ThreadPool.QueueUserWorkItem(x1 =>
                                            {
                                                if (!Alnotor.Warehouse.Compact.Plugins.PluginManagerBase.DeployFromUrl(fileName, splashInstance))
                                                {
                                                    MessageBox.Show(LR.Get("Plugin download not completed. Some device functions may work incorrectly. "), LR.Get("Plugin download "));
                                                }
                                                AfterInitHardwareInt();
                                                AfterInitHardwareThread();

                                                if (PDTRequiringDeviceRebootAfterInstallationPlugin.Contains(pdtName))
                                                    Alnotor.CompactForms.MessageBox.Show(Alnotor.LR.Get("Необходимо перезагрузить устройство для корректной работы плагина интеграции!"));
                                            });
                                        }
                                        else
                                        {
                                            AfterInitHardwareInt();
                                            AfterInitHardwareThread();
                                        }
                                    });
                });
            }
        }

        // Logs the timeout and shows a Yes/No dialog over the splash screen. Yes opens the help
        // page with NewTask, which Android requires when an activity is started from the
        // application context.
        private void NotifyPluginConnectionTimedOut(string intentName, TimeSpan timeout)
        {
            string helpUri = "https://help.example/support/70235/";

            Alnotor.Log.Write(string.Format(Alnotor.LR.Get("Не удалось подключиться к плагину '{0}' за {1:c}."), intentName, timeout), Alnotor.Log.LogType.Error);
            string messageMarkup = string.Format(
                LR.Get(" Не удалось запустить плагин интеграции мобильного устройства." +
                " Без плагина корректная работа устройства невозможна.\n" +
                "Как решить проблему, <a href=\"{0}\">читайте здесь</a>."), helpUri);
            string titleText = LR.Get("Не удалось запустить плагин");

            MessageBox.Show(Splash.WaitForInstance(), messageMarkup, titleText, MessageBoxButtons.YesNo,
                (result) =>
                {
                    if (result == DialogResult.Yes)
                    {
                        var uri = Android.Net.Uri.Parse(helpUri);
                        var intent = new Intent(Intent.ActionView, uri);
                        intent.AddFlags(ActivityFlags.NewTask);
                        global::Android.App.Application.Context.StartActivity(intent);
                    }
                });
        }

        // Default sizes in sp: list 16, normal 16, bigger 18, and large 20 in bold.
        void InitDefaultFonts()
        {
            FormStyle.CurrentStyle.DefaultListFont = new Font(FontName, 16, ComplexUnitType.Sp, TypefaceStyle.Normal, false);
            FormStyle.CurrentStyle.DefaultNormalFont = new Font(FontName, 16, ComplexUnitType.Sp, TypefaceStyle.Normal, false);
            FormStyle.CurrentStyle.DefaultBiggerFont = new Font(FontName, 18, ComplexUnitType.Sp, TypefaceStyle.Normal, false);
            FormStyle.CurrentStyle.DefaultLargeFont = new Font(FontName, 20, ComplexUnitType.Sp, TypefaceStyle.Bold, false);
        }

        // Builds the current fonts from the defaults. Unless defaults is true, each size is
        // overridden by a stored non-zero value. The keys shift: normalSmall sets the normal font,
        // normal the bigger font, list the list font, and large the large font. Example: with only
        // normal stored as 22, the bigger font becomes 22 and the normal font stays 16.
        public override void ResetFonts(bool defaults = false)
        {
            base.ResetFonts(defaults);

            float nListDefault = FormStyle.CurrentStyle.DefaultListFont.Size;
            float nNormalDefault = FormStyle.CurrentStyle.DefaultNormalFont.Size;
            float nBiggerDefault = FormStyle.CurrentStyle.DefaultBiggerFont.Size;
            float nLargeDefault = FormStyle.CurrentStyle.DefaultLargeFont.Size;

            if (!defaults)
            {
                float nList;
                float nNormalSmall;
                float nNormal;
                float nLarge;
                BaseForm.SetFontSizesFromConfiguration(out nList, out nNormalSmall, out nNormal, out nLarge);
                if (nList != 0)
                {
                    nListDefault = nList;
                }
                if (nNormalSmall != 0)
                {
                    nNormalDefault = nNormalSmall;
                }
                if (nNormal != 0)
                {
                    nBiggerDefault = nNormal;
                }
                if (nLarge != 0)
                {
                    nLargeDefault = nLarge;
                }
            }

            FormStyle.CurrentStyle.ListFont = new Font(FontName, nListDefault, TypefaceStyle.Normal);
            FormStyle.CurrentStyle.NormalFont = new Font(FontName, nNormalDefault, TypefaceStyle.Normal);
            FormStyle.CurrentStyle.BiggerFont = new Font(FontName, nBiggerDefault, TypefaceStyle.Normal);
            FormStyle.CurrentStyle.LargeFont = new Font(FontName, nLargeDefault, TypefaceStyle.Bold);
        }

        // Reuses the current device when it is already an AndroidMobileComputer; otherwise returns
        // a new one without storing it.
        public override object CreateDefaultMobileComputer()
        {
            return (CommonDevice.Current != null && CommonDevice.Current is AndroidMobileComputer) ? CommonDevice.Current : AndroidMobileComputer.CreateAndroidMobile();
        }

        // Only the two listed model and API combinations enable the hardware keyboard; every other
        // device passes false.
        void SetHardKeyboard()
        {
            var enable = false;
            var manufacturer = Build.Manufacturer.ToLowerInvariant();
            var model = Build.Model.ToLowerInvariant();
            switch (manufacturer)
            {
                case "motorola solutions":
                    if (model.Equals("mc32n0") && Build.VERSION.SdkInt != BuildVersionCodes.JellyBean)
                    {
                        enable = true;
                    }
                    break;
                case "alps":
                    if (model.Equals("ww808_emmc"))
                    {
                        enable = true;
                    }
                    break;
            }
            SetHardKeyboard(enable);
        }

        // Calls hidden framework methods through reflection. The first declared getService of the
        // status bar service object returns the internal service, and that service's first public
        // setHardKeyboardEnabled is called with the boxed flag. A null service or result returns
        // quietly; other failures are logged.
        private void SetHardKeyboard(bool fEnable)
        {
            try
            {
                Java.Lang.Object oService = GetSystemService("statusbar");
                if (oService == null) { return; }

                foreach (Java.Lang.Reflect.Method method1 in oService.Class.GetDeclaredMethods().Where(method1 => method1.Name == "getService"))
                {
                    method1.Accessible = true;
                    Java.Lang.Object oStatusBarManager = method1.Invoke(oService);
                    if (oStatusBarManager == null) { return; }
                    Java.Lang.Boolean tEnable = new Java.Lang.Boolean(fEnable);
                    foreach (Java.Lang.Reflect.Method method2 in oStatusBarManager.Class.GetMethods().Where(method2 => method2.Name == "setHardKeyboardEnabled"))
                    {
                        method2.Invoke(oStatusBarManager, tEnable);
                        break;
                    }
                    break;
                }
            }
            catch (System.Exception ex)
            {
                Log.Write(nameof(SetHardKeyboard), ex);
            }
        }

        // Set only by InitPluginIfAvailable for certain models. DispatchKeyEvent prefers it over a
        // strategy offered by the device.
        IHasKeyboardProcessingStrategy keyboardProcessingStrategy;

        // Entries are the lower-cased manufacturer and model joined without a separator, checked
        // in LoadPlugin.
        HashSet<string> PDTRequiringDeviceRebootAfterInstallationPlugin = new HashSet<string>() { "idata95w series" };

        private void SetSoftInputAlwaysHidden()
        {
            this.Window.SetSoftInputMode(SoftInput.StateAlwaysHidden);
        }

        // Receives the helper's result broadcast and runs the given action only when the
        // resultFlag extra is true. A missing extra, or an error while reading it, leaves the lock
        // flag unsaved on this path. A null action is never called.
        class LockReceiver : BroadcastReceiver
        {
            private System.Action registerLock;

            public LockReceiver (System.Action action)
            {
                if (action != null)
                {
                    registerLock = action;
                }
                    
            }

            public override void OnReceive(Context context, Intent intent)
            {
                if (intent.Action == "alnotor.InstallHelper.Result")
                {
                    var resultFlag = false;
                    try {
                        if (intent.HasExtra("resultFlag"))
                        {
                            resultFlag = intent.GetBooleanExtra("resultFlag", false);
                        } 
                    } catch (Exception)
                    {

                    }

                    if (resultFlag && registerLock != null)
                    {
                        registerLock();
                    }
                }
            }
        }

    }
}

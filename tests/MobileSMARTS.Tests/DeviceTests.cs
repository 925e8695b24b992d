/*
 * Checks how the app adapts to the device it runs on. Each scripted test fakes a manufacturer, a
 * model and a list of installed packages through a LauncherRun, then feeds it a script of waits,
 * key presses, taps and scan broadcasts. The expected output fragments are checked with
 * LauncherRun.InOrder, and any timeout fails the test. The scenarios cover hardware scanners
 * against the camera [Scan] button, scanner plugins that are used or offered for download,
 * firmware warnings, a pinned kiosk and special key handling. The last test instead works in
 * process on a BaseForm through reflection, so it changes environment variables and static
 * settings and restores them in finally.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Alnotor.Barcoding;
using Alnotor.CompactForms;
using Alnotor.Warehouse.Compact;
using Android.Views;
using Xunit;
using static Android.Views.KeyEventActions;

namespace MobileSMARTS.Tests;

public class DeviceTests
{
    const string Scan = "broadcast standin.intent.action.SCAN data=", Login = "wait <User\n", Apk = "com.alnotor.android.MobileSMARTS.v3.Datalogic.apk",
        N2s = "alnotor.com.plugin.newlandn2sbarcodescanner";

    /// <summary>
    /// Grants permissions up front, sets the manufacturer and model through the variables that
    /// Build.Manufacturer and Build.Model look up, and writes packages.txt. The package list is
    /// empty by default, so no plugin or helper is present.
    /// </summary>
    static LauncherRun Device(string man, string model, string packages = "")
    {
        var run = new LauncherRun();
        run.GrantPermissions();
        run.Env["ANDROID_MANUFACTURER"] = man;
        run.Env["ANDROID_MODEL"] = model;
        File.WriteAllText(run.Storage + "/system/packages.txt", packages);
        return run;
    }

    /// <summary>
    /// The parts are passed to LauncherRun.InOrder, and the run fails if its output reports a
    /// timeout. The output is returned for further checks.
    /// </summary>
    static string Run(LauncherRun run, string script, params string[] parts)
    {
        var output = run.Run(script);
        LauncherRun.InOrder(output, parts);
        Assert.DoesNotContain("timeout:", output);
        return output;
    }

    [Theory]
    [InlineData("Zebra Technologies", "TC20")]
    [InlineData("Honeywell", "EDA51K")]
    public void VendorTerminals(string man, string model)
    {
        using var run = Device(man, model);
        var output = Run(run, Login + "key DpadCenter\n" + Scan + "1\nwait Shop\n");
        // The scan comes through the hardware scanner, so the [Scan] button must not appear.
        Assert.DoesNotContain("[Scan]", output);
        Assert.Equal(model == "EDA51K", output.Contains("Enter the user name"));
    }

    [Fact]
    public void PluginIsUsedOrOffered()
    {
        // There are two cases: a Datalogic device with its vendor plugin service, and a generic
        // device with the generic SDK plugin service. Each must reach warehouse selection after
        // the plugin's own broadcast, with no [Scan] button shown.
        foreach (var (man, service) in new[] { ("Datalogic", "alnotor.com.plugin.datalogicscanner"), ("generic", "com.alnotor.intent.barcodeSdkDevicePlugin") })
        {
            using var device = Device(man, "x", "com.plugin service " + service);
            var output = Run(device, Login + Scan + "1\nbroadcast " + service + " data=1\nwait Shop\n", "broadcast: standin.intent.action.SCAN data=1", "Select a warehouse");
            Assert.DoesNotContain("[Scan]", output);
        }
        // Next comes a Datalogic device with no plugin installed. A local file server offers the
        // plugin APK.
        using var server = new FileServer();
        server.Put(Apk, "plugin");
        using var run = Device("Datalogic", "x");
        var build = run.Storage + "/build";
        // The app is copied into the run's storage so its Config.xml can point PluginsUrl at the
        // local server without changing the files under AppContext.BaseDirectory.
        Process.Start("cp", $"-r {AppContext.BaseDirectory} {build}").WaitForExit();
        File.WriteAllText(build + "/Assets/Config.xml", $"<Config AppTypeId=\"Warehouse\" NeedExtractDemo=\"true\" PluginsUrl=\"http://{server.Host}/\"/>");
        var launcher = run.LauncherDll;
        run.LauncherDll = build + "/Launcher.dll";
        // Answering Yes on the splash downloads the APK into Updates and opens it as an Android
        // package archive.
        Run(run, "wait Download\ntap Yes\n" + Login, "== Splash", "Download a plugin", "package-archive");
        Assert.Equal("plugin", File.ReadAllText(run.MainPath + "/Updates/" + Apk));
        // Back on the normal launcher, answering No leaves the device without a plugin, so
        // scanning falls back to the [Scan] button.
        run.LauncherDll = launcher;
        Run(run, "wait Download\ntap No\n" + Login, "[Scan]");
    }

    [Fact]
    public void N7000RLoadsItsPluginOnceAndAsksOnceWhenItIsMissing()
    {
        const string n7000r = "alnotor.com.plugin.newlandn7000rbarcodescanner";
        // This N7000R has its plugin installed. A QX-0000 scan sent through the plugin broadcast
        // fills the login and is refused with "Wrong user or password".
        using var run = Device("alps", "N7000R", "com.plugin service " + n7000r);
        var output = Run(run, Login + "broadcast " + n7000r + " data=QX-0000\nwait Wrong\ntap OK\nscreen\n", "Wrong user or password");
        // Only the text after the last "==" header is checked, so the earlier error dialog is
        // allowed, but the final screen must not still show it.
        Assert.DoesNotContain("Wrong", output.Substring(output.LastIndexOf("==")));
        // Emptying packages.txt removes the plugin, so the second run must ask about downloading
        // it.
        File.WriteAllText(run.Storage + "/system/packages.txt", "");
        // The check below counts "-- dialog" in the text before the first "\n==" header: a Split
        // giving 2 pieces means exactly one dialog appeared there.
        output = Run(run, "wait Download\ntap No\n" + Login + "screen\n", "Download a plugin", "== BaseForm \"Login\"");
        // One question on the splash, not one per load.
        Assert.Equal(2, output.Substring(0, output.IndexOf("\n==", StringComparison.Ordinal)).Split("-- dialog").Length);
        // Once past the splash, the login screen must not offer the download again.
        Assert.DoesNotContain("Download", output.Substring(output.LastIndexOf("==")));
    }

    [Fact]
    public void OldSeuicFirmware()
    {
        using var run = Device("SEUIC", "PDT-90P");
        run.Env["ANDROID_SDK"] = "21";
        Run(run, "wait firmware\ntap OK\n" + Login, "5.0 installed. It requires at least version 5.1.1.", "[Scan]");
    }

    [Fact]
    public void KioskRunsPinned()
    {
        // NQ1000 is a price checker. With the InstallHelper receiver present, the app pins itself
        // with lock task, shows the login in landscape, and on back unpins and exits with 0.
        using var run = Device("Newland", "NQ1000", "com.helper receiver alnotor.InstallHelper");
        Run(run, Login + "back\nwait exit\n", "lock task: start", "== BaseForm landscape\n  <User", "lock task: stop", "exit: 0");
        // The lock is recorded in the default shared preferences file, found by its
        // _preferences.xml suffix anywhere under the run's storage.
        Assert.Contains("lockAcquired", File.ReadAllText(Directory.GetFiles(run.Storage, "*_preferences.xml", SearchOption.AllDirectories)[0]));
    }

    [Fact]
    public void SimphoneKeys()
    {
        using var run = Device("alps", "SimPhone", "com.plugin service " + N2s);
        // Pound on the login form must show as "#" in the User field. Typing the credentials and
        // pressing DpadCenter then logs in to warehouse selection.
        Run(run, Login + "key Pound\ntype User Administrator\ntype Password 123\nkey DpadCenter\nwait Shop\n", "<User: #>");
    }

    [Fact]
    public void PhoneScansWithCamera()
    {
        using var run = Device("generic", "phone");
        var output = Run(run, Login + Scan + "1\ntap Scan\n" + Scan + "WIFI:T:WPA;P:Zq81;;\nwait Connect\ntap Connect\nwait Could not\ntap OK\ntap Cancel\n"
            + Scan + "WIFI:S:Depot;T:WPA;P:pw;;\nwait Connect\ntap Connect\n" + Scan + "1\nwait Shop\n",
            "broadcast: standin.intent.action.SCAN", "Could not connect to the network.", "wifi: connect \"Depot\"", "Connecting to Depot");
        // A connect line with an empty quoted name would mean a configuration without a network
        // name got through.
        Assert.DoesNotContain("wifi: connect \"\"", output);
    }

    [Fact]
    public void SimphoneTypesAPoundOnItsUpAndSwallowsOneRepeatedWithin100Ms()
    {
        // This test runs in the test process. The current Context is saved so the finally block
        // can put it back.
        var (form, flags, context) = (new BaseForm(), BindingFlags.NonPublic | BindingFlags.Instance, Alnotor.Common.Context);
        try
        {
            SetDevice("alps", "SimPhone");
            Alnotor.Common.Context = Android.App.Application.Context; // no plugin installed here: it is offered on a splash that never opens
            // InitPluginIfAvailable is private, so it is called through reflection. The strategy
            // it sets for the SimPhone is then read back from the private field.
            typeof(BaseForm).GetMethod("InitPluginIfAvailable", flags).Invoke(form, null);
            var strategy = (IHasKeyboardProcessingStrategy)typeof(BaseForm).GetField("keyboardProcessingStrategy", flags).GetValue(form);
            // Pound goes down at 1000 ms, up at 1150 and up again at 1200. The down yields
            // nothing, the first up yields a Down and Up pair, and the repeat 50 ms later is
            // swallowed. The three results, "", "Down Up" and "", join to "|Down Up|".
            var keys = new[] { (1000, Down), (1150, Up), (1200, Up) }.Select(k => string.Join(" ", strategy.GetActualEvents(new KeyEvent(0, k.Item1, k.Item2, Keycode.Pound, 0)).Select(e => e.Action)));
            Assert.Equal("|Down Up|", string.Join("|", keys));
        }
        finally
        {
            SetDevice(null, null);
            Alnotor.Common.Context = context;
            // FormOptions.EnterKey is static, so it is put back to Enter in case the SimPhone
            // setup changed it.
            FormOptions.EnterKey = Keycode.Enter;
        }
    }

    /// <summary>
    /// Sets the test process's own environment, which Build.Manufacturer and Build.Model look up
    /// through Device.Env. Passing null removes the variables.
    /// </summary>
    static void SetDevice(string man, string model)
    {
        Environment.SetEnvironmentVariable("ANDROID_MANUFACTURER", man);
        Environment.SetEnvironmentVariable("ANDROID_MODEL", model);
    }
}

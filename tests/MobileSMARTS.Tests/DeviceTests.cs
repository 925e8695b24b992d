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

    static LauncherRun Device(string man, string model, string packages = "")
    {
        var run = new LauncherRun();
        run.GrantPermissions();
        run.Env["ANDROID_MANUFACTURER"] = man;
        run.Env["ANDROID_MODEL"] = model;
        File.WriteAllText(run.Storage + "/system/packages.txt", packages);
        return run;
    }

    // Runs the launcher, or a Datalogic on a copy of its build (own Config.xml).
    static string Run(LauncherRun run, string script, string build, params string[] parts)
    {
        using var process = build == null ? null : Process.Start(new ProcessStartInfo("dotnet", build + "/Launcher.dll")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, Environment = { ["ANDROID_STORAGE"] = run.Storage, ["ANDROID_MANUFACTURER"] = "Datalogic" }
        });
        process?.StandardInput.Write(script);
        process?.StandardInput.Close();
        var output = process?.StandardOutput.ReadToEnd() ?? run.Run(script);
        LauncherRun.InOrder(output, parts);
        Assert.DoesNotContain("timeout:", output);
        return output;
    }

    [Theory]
    [InlineData("Zebra Technologies", "TC20")]
    [InlineData("Honeywell", "EDA51K")]
    [InlineData("Urovo", "SQ51")]
    public void VendorTerminals(string man, string model)
    {
        using var run = Device(man, model);
        var output = Run(run, Login + "key DpadCenter\n" + Scan + "1\nwait Shop\n", null);
        Assert.DoesNotContain("[Scan]", output);
        Assert.Equal(model == "EDA51K", output.Contains("Enter the user name"));
    }

    [Fact]
    public void PluginIsUsedOrOffered()
    {
        foreach (var (man, service) in new[] { ("Datalogic", "alnotor.com.plugin.datalogicscanner"), ("generic", "com.alnotor.intent.barcodeSdkDevicePlugin") })
        {
            using var device = Device(man, "x", "com.plugin service " + service);
            Assert.DoesNotContain("[Scan]", Run(device, Login + Scan + "1\nwait Shop\n", null));
        }
        using var server = new FileServer();
        server.Put(Apk, "plugin");
        using var run = Device("Datalogic", "x");
        var build = run.Storage + "/build";
        Process.Start("cp", $"-r {AppContext.BaseDirectory} {build}").WaitForExit();
        File.WriteAllText(build + "/Assets/Config.xml", $"<Config AppTypeId=\"Warehouse\" NeedExtractDemo=\"true\" PluginsUrl=\"http://{server.Host}/\"/>");
        Run(run, "wait Download\ntap Yes\n" + Login, build, "== Splash", "Download a plugin", "package-archive");
        Assert.Equal("plugin", File.ReadAllText(run.MainPath + "/Updates/" + Apk));
        Run(run, "wait Download\ntap No\n" + Login, null, "[Scan]");
    }

    [Fact]
    public void OldSeuicFirmware()
    {
        using var run = Device("SEUIC", "PDT-90P");
        run.Env["ANDROID_SDK"] = "21";
        Run(run, "wait firmware\ntap OK\n" + Login, null, "5.0 installed. It requires at least version 5.1.1.", "[Scan]");
    }

    [Fact]
    public void KioskRunsPinned()
    {
        using var run = Device("Newland", "NQ1000", "com.helper receiver alnotor.InstallHelper");
        Run(run, Login + "back\nwait exit\n", null, "lock task: start", "== BaseForm landscape\n  <User", "lock task: stop", "exit: 0");
        Assert.Contains("lockAcquired", File.ReadAllText(Directory.GetFiles(run.Storage, "*_preferences.xml", SearchOption.AllDirectories)[0]));
    }

    [Fact]
    public void SimphoneKeys()
    {
        using var run = Device("alps", "SimPhone", "com.plugin service " + N2s);
        Run(run, Login + "key Pound\ntype User Administrator\ntype Password 123\nkey DpadCenter\nwait Shop\n", null, "<User: #>");
    }

    [Fact]
    public void PhoneScansWithCamera()
    {
        using var run = Device("generic", "phone");
        Run(run, Login + Scan + "1\ntap Scan\n" + Scan + "WIFI:S:Depot;T:WPA;P:pw;;\nwait Connect\ntap Connect\n" + Scan + "1\nwait Shop\n", null,
            "broadcast: standin.intent.action.SCAN", "wifi: connect \"Depot\"", "Connecting to Depot");
    }

    [Fact]
    public void ModelRules()
    {
        var (form, type, flags) = (new BaseForm(), typeof(BaseForm), BindingFlags.NonPublic | BindingFlags.Instance);
        try
        {
            foreach (var (man, model, kiosk, plugin) in new[] { ("newland", "NQ1000", true, ""), ("Zebra Technologies", "CC600", true, ""), ("alps", "SimPhone", false, N2s) })
            {
                SetDevice(man, model);
                Assert.Equal(kiosk, type.GetMethod("IsKiosk", flags).Invoke(form, null));
                Assert.Equal(plugin, form.GetMobileComputerPluginInfoIfAvailable().PluginIntentName);
            }
            Alnotor.Common.Context = null; // binding the plugin then fails
            Assert.Throws<TargetInvocationException>(() => type.GetMethod("InitPluginIfAvailable", flags).Invoke(form, null));
            var strategy = (IHasKeyboardProcessingStrategy)type.GetField("keyboardProcessingStrategy", flags).GetValue(form);
            var keys = new[] { (1000, Down), (1150, Up), (1200, Up) }.Select(k => string.Join(" ", strategy.GetActualEvents(new KeyEvent(0, k.Item1, k.Item2, Keycode.Pound, 0)).Select(e => e.Action)));
            Assert.Equal("|Down Up|", string.Join("|", keys));
        }
        finally
        {
            SetDevice(null, null);
            FormOptions.EnterKey = Keycode.Enter;
        }
    }

    static void SetDevice(string man, string model)
    {
        Environment.SetEnvironmentVariable("ANDROID_MANUFACTURER", man);
        Environment.SetEnvironmentVariable("ANDROID_MODEL", model);
    }
}

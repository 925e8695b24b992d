using System.IO;
using Xunit;

namespace MobileSMARTS.Tests
{
    public class ScreenTests
    {
        const string Pkg = "com.alnotor.android.MobileSMARTS.v3";

        static LauncherRun Start(string extra = "", string style = "", string prefs = "")
        {
            var run = new LauncherRun();
            run.GrantPermissions();
            // One user with an empty password and one warehouse, so a run goes straight to the
            // main menu. "{main}" in extra becomes MainPath.
            run.AddDatabase("B", "<Environment OnStartHandler='Hi'><User Id='1' Name='U' Password='' Group='G'><Warehouse Id='1'/></User>"
                + $"<Warehouse Id='1' Name='W'/><Group Name='G'><DocumentType Name='Receipt'/></Group>{extra.Replace("{main}", run.MainPath)}</Environment>");
            // The attributes of the style element set orientation and action-bar options.
            File.WriteAllText(run.MainPath + "/Configuration.xml", $"<configuration><style {style}/></configuration>");
            run.WritePreferences(prefs);
            return run;
        }

        /// <summary>
        /// The last "==" line is the header of the form shown at the end.
        /// </summary>
        static string Header(string o) => o.Substring(o.LastIndexOf("==")).Split('\n')[0];

        /// <summary>
        /// A header ending in "BaseForm" plus orientation means no title bar. A style orientation
        /// outranks the display size, and the user preference outranks the style.
        /// </summary>
        [Theory]
        [InlineData("ScreenOrientation='Landscape'", "", "", "Main menu\" landscape")]
        [InlineData("ScreenOrientation='Portrait'", "", "1920x1080@420", "Main menu\" portrait")]
        [InlineData("ScreenOrientation='Portrait'", "1", "", "Main menu\" landscape")]
        [InlineData("ScreenOrientation='Landscape'", "2", "", "Main menu\" portrait")]
        [InlineData("", "", "1920x1200@240", "Main menu\" landscape")]
        [InlineData("", "", "1920x1080@420", "Main menu\" portrait")]
        [InlineData("ShowActionBar='False'", "", "", "BaseForm portrait")]
        [InlineData("ForceHideActionBar='True' ShowActionBar='True'", "", "", "BaseForm portrait")]
        [InlineData("", "", "240x320@120", "BaseForm portrait")]
        [InlineData("", "", "cc600", "BaseForm landscape")]
        public void HeaderFollowsOrientationAndActionBarRules(string style, string orientation, string display, string header)
        {
            // orientationValue21 turns on the choice in orientationValue22; in these cases 1 gives
            // landscape and 2 portrait.
            var prefs = orientation == "" ? "" : $"<boolean name='orientationValue21' value='true'/><int name='orientationValue22' value='{orientation}'/>";
            using var run = Start("", style, prefs);
            // A value with "@" is read as a display of the form WxH@N, and any other value as a
            // model name. An empty value becomes "phone".
            run.Env[display.Contains('@') ? "ANDROID_DISPLAY" : "ANDROID_MODEL"] = display == "" ? "phone" : display;
            run.Env["ANDROID_MANUFACTURER"] = display == "cc600" ? "zebra" : "generic";
            Assert.EndsWith(header, Header(run.Run("wait Receipt\n")));
        }

        [Fact]
        public void RotateSwitchesMenuLayoutKeepingTheForm()
        {
            using var run = Start();
            // Landscape lists the menu items inline, and portrait shows a Menu button instead. The
            // camera preview stays through both rotations.
            var output = run.Run("wait Receipt\ntap Scan\nwait camera\nrotate\nrotate\n");
            LauncherRun.InOrder(output, "\"Main menu\" landscape\n  U\n  W\n  [Change database]", "[Exit]\n  U\n  W\n  [Receipt]\n  camera preview",
                "\"Main menu\" portrait\n  [Menu]\n  U\n  W\n  [Receipt]\n  camera preview");
            // Without font preferences, no sp sizes are printed.
            Assert.DoesNotContain("sp)", output);
        }

        [Fact]
        public void FontPreferencesSizeTheFormTexts()
        {
            using var run = Start("", "", "<int name='normalSmall' value='24'/>");
            // normalSmall sets the size printed after each text.
            LauncherRun.InOrder(run.Run("wait Receipt\n"), "U (24sp)", "W (24sp)", "[Receipt] (24sp)");
        }

        [Fact]
        public void BrandOfTheDatabaseTitlesTheActionBar()
        {
            using var run = Start("<Brand Name='Acme' Logo='logo.png'/>");
            File.WriteAllBytes(run.MainPath + "/Documents/B/logo.png", new byte[8]);
            Assert.Equal("== BaseForm \"Acme\" portrait", Header(run.Run("wait Receipt\n")));
        }

        [Fact]
        public void LinksInAnActionTextOpenInOtherApps()
        {
            using var run = Start("<Operation Name='Hi'><Action Name='I' Interactive='true' Text='See &lt;a href=&quot;http://127.0.0.1:9/h&quot;&gt;help&lt;/a&gt; "
                + "or &lt;a href=&quot;file:{main}/m.pdf&quot;&gt;manual&lt;/a&gt;'/></Operation>");
            LauncherRun.InOrder(run.Run("wait help\ntap help\ntap manual\n"), "started: android.intent.action.VIEW http://127.0.0.1:9/h",
                $"content://{Pkg}.provider/Android/data/{Pkg}/files/MobileSMARTS/m.pdf application/pdf");
        }

        [Fact]
        public void ScreenOffAndOnAreLogged()
        {
            using var run = Start();
            run.Run("wait Receipt\nbroadcast android.intent.action.SCREEN_OFF\nbroadcast android.intent.action.SCREEN_ON\n");
            LauncherRun.InOrder(run.Logs(), "Screen Off!", "Screen On!");
        }

        [Fact]
        public void UsbConnectedShowsFilesOnceIn30Seconds()
        {
            using var run = Start();
            var usb = "broadcast android.hardware.usb.action.USB_STATE connected=true\n";
            // Two parts mean one media scan for two USB broadcasts in quick succession, while
            // three parts in the log mean both were logged.
            Assert.Equal(2, run.Run("wait Receipt\n" + usb + usb).Split("SCAN_FILE file://" + run.MainPath + "/Apps/B.xml").Length);
            Assert.Equal(3, run.Logs().Split("usbConnected True").Length);
        }

        [Fact]
        public void ExchangeTakesInboxSendsOutboxAndShowsInActionBar()
        {
            using var run = Start();
            var b = run.MainPath + "/Documents/B/";
            // notes.xml is not a Document: it stays in Inbox and is logged, while the three
            // documents move to Documents/Receipt.
            File.WriteAllText(Directory.CreateDirectory(b + "Inbox").FullName + "/notes.xml", "<Note>shift notes</Note>");
            foreach (var id in new[] { "in", "mid", "zz" })
            {
                File.WriteAllText(b + $"Inbox/{id}.xml", $"<Document><Id>{id}</Id><DocumentTypeName>Receipt</DocumentTypeName></Document>");
            }
            var net = "broadcast android.net.conn.CONNECTIVITY_CHANGE noConnectivity=";
            // The receipt confirmed with OK lands in Outbox/Receipt on exchange. Connectivity is
            // dropped and restored twice.
            run.Run($"wait Receipt\ntap Receipt\ntap OK\nwait Receipt\n{net}true\n{net}false\n{net}true\n{net}false\n");
            Assert.All(new[] { "in", "mid", "zz" }, id => Assert.True(File.Exists(b + $"Documents/Receipt/{id}.xml") && !File.Exists(b + $"Inbox/{id}.xml")));
            Assert.True(File.Exists(b + "Inbox/notes.xml"));
            Assert.Contains("Inbox/notes.xml", run.Logs());
            Assert.Single(Directory.GetFiles(b + "Outbox/Receipt"));
            // Reading a FIFO with no writer blocks, so the next run stays in exchange and its
            // header shows "(exchange)".
            System.Diagnostics.Process.Start("mkfifo", b + "Inbox/slow.xml").WaitForExit();
            Assert.Contains("\"Main menu\" portrait (exchange)", run.Run("wait (exchange)\n"));
        }
    }
}

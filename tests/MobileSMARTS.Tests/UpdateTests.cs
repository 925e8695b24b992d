using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace MobileSMARTS.Tests
{
    public class UpdateTests : IDisposable
    {
        const string App = "com.alnotor.android.MobileSMARTS.v3", Manual = "wait Receipt\ntap Menu\ntap Check for updates\n", Env = "<Environment><User Id=\"7\" Name=\"P\" Group=\"G\">"
            + "<Warehouse Id=\"1\"/></User><Warehouse Id=\"1\" Name=\"D\"/><Group Name=\"G\"><DocumentType Name=\"Receipt\"/></Group></Environment>";

        readonly FileServer server = new FileServer();

        public void Dispose() => server.Dispose();

        LauncherRun Open(string plugin = "")
        {
            var run = new LauncherRun();
            run.GrantPermissions();
            File.WriteAllText(run.Storage + "/system/packages.txt", "my.plugin service my.SCAN " + plugin);
            server.Put("Upd/Environment.xml", Env);
            server.Put("Updates/app.apk", "apk");
            run.AddDatabase("Upd", Env, $"<MSServerAddress>{server.Host}</MSServerAddress>");
            return run;
        }

        // "<package> <version> [<file or host:port/file>]"
        void Offer(params string[] entries) => server.Put("Updates/Updates.xml", "<ArrayOfSoftwareVersionDescription>" + string.Concat(entries.Select(e => (e + " app.apk").Split(' '))
            .Select(p => $"<SoftwareVersionDescription><ProductName>{p[0]}</ProductName><Version>{p[1]}</Version><FilePath>http://{(p[2].Contains(':') ? p[2] : server.Host + "/Updates/" + p[2])}"
                + $"</FilePath><PackageName>{p[0]}</PackageName></SoftwareVersionDescription>")) + "</ArrayOfSoftwareVersionDescription>");

        // Sends half of a file, then stalls until the app drops the connection.
        static string Stalled()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            System.Threading.Tasks.Task.Run(() =>
            {
                using var stream = listener.AcceptTcpClient().GetStream();
                stream.Read(new byte[4096]);
                stream.Write(System.Text.Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 1000\r\n\r\n" + new string('x', 500)));
                while (stream.Read(new byte[1]) > 0)
                {
                }
                listener.Stop();
            });
            return listener.LocalEndpoint + "/a.apk";
        }

        [Fact]
        public void AutomaticCheckDownloadsAndInstallsOrSaysCancelledOrMissing()
        {
            using var run = Open();
            Offer($"{App} 9.0.0.0 {Stalled()}");
            LauncherRun.InOrder(run.Run("wait available\ntap Yes\nwait 50%\ntap Cancel\nwait interrupted\n"), "The app update from version 3.3.0.0 to 9.0.0.0 is available. Download and update now?",
                "[Do not ask again]", "Downloading an update", "50%", "[Cancel]", "Application update interrupted.");
            Offer($"{App} 9.0.0.0");
            LauncherRun.InOrder(run.Run("wait available\ntap Yes\nscreen\n"), "started: android.intent.action.VIEW content://", "Updates/update.apk application/vnd.android.package-archive");
            Assert.Equal("apk", File.ReadAllText(run.MainPath + "/Updates/update.apk"));
            Offer($"{App} 9.0.0.0 none.apk");
            Assert.Contains("Error downloading an application update file.", run.Run("wait available\ntap Yes\nwait Error\n"));
        }

        [Fact]
        public void DeclinedVersionIsOfferedOnlyByTheManualCheck()
        {
            using var run = Open();
            Offer($"{App} 9.0.0.0");
            run.Run("wait available\ntap Do not ask again\n");
            Assert.Contains("9.0.0.0", File.ReadAllText($"{run.Storage}/data/{App}/shared_prefs/{App}_preferences.xml"));
            var output = run.Run(Manual + "wait available\n");
            Assert.DoesNotContain("available", output.Substring(0, output.IndexOf("[Check for updates]")));
            LauncherRun.InOrder(output, "[Check for updates]", "from version 3.3.0.0 to 9.0.0.0 is available");
        }

        [Fact]
        public void ManualCheckOffersTheHighestNewerVersionElseNotFound()
        {
            using var run = Open();
            Offer($"{App} 3.9.0.0", $"{App} 3.10.0.0");
            Assert.Contains("from version 3.3.0.0 to 3.10.0.0 is available", run.Run(Manual + "wait available\ntap No\n"));
            Offer($"{App} 3.3.0.0", $"{App} 3.2.9.9");
            LauncherRun.InOrder(run.Run(Manual + "wait found\n"), "[Check for updates]", "New app version not found.");
        }

        [Fact]
        public void ExpiredOrNoSubscriptionAnnouncesVersionWithoutDownload()
        {
            using var run = Open();
            var license = Directory.CreateDirectory(run.MainPath + "/Licenses").FullName + "/a.xml";
            File.WriteAllText(license, "<LicenseInfo><SupportUntilDate>2020-01-31</SupportUntilDate></LicenseInfo>");
            var date = new DateTime(2020, 1, 31).ToShortDateString();
            Offer($"{App} 9.0.0.0");
            Assert.Contains($"to 9.0.0.0. At the same time, {date} the subscription period for updates expired.", run.Run("wait expired\ntap OK\nscreen\n"));
            Offer($"{App} 3.3.0.0");
            Assert.Contains($"The subscription for updates expired on {date}.", run.Run(Manual + "wait expired\n"));
            File.WriteAllText(license, "<LicenseInfo/>");
            Offer($"{App} 9.0.0.0");
            Assert.Contains("9.0.0.0, but the update is not possible", run.Run("wait not possible\n"));
            Assert.Empty(Directory.GetFiles(run.MainPath + "/Updates"));
        }

        [Fact]
        public void OlderInstalledPluginIsDownloadedToTheInstaller()
        {
            using var run = Open("1.0.0.0");
            Offer("my.plugin 1.1.0.0");
            LauncherRun.InOrder(run.Run("wait 1.1.0.0\ntap Yes\nscreen\n"), "Update is available", "my.plugin", "version 1.1.0.0.", "[No]",
                "started: android.intent.action.VIEW", "Updates/update", ".apk application/vnd.android.package-archive");
        }
    }
}

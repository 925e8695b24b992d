/*
 * Covers how the launcher reacts to being started from outside: VIEW intents carrying a connection
 * link, an intent from another app naming a base and a document, the boot broadcast, and relaunch
 * after the process was killed. It also checks connection-string parsing and the app-type filter
 * directly. Links point at a FileServer so registration downloads real files, and Link adds the
 * VIEW action and URL as launcher arguments.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Alnotor.Infrastructure;
using Xunit;

namespace MobileSMARTS.Tests
{
    public class IntentTests
    {
        /// <summary>
        /// Alice has two warehouses, so the Login script below ends on warehouse selection by
        /// tapping Yard.
        /// </summary>
        const string Env = "<Environment><User Id=\"1\" Name=\"Alice\"><Warehouse Id=\"1\"/><Warehouse Id=\"2\"/></User><User Id=\"2\" Name=\"Bob\"/>"
            + "<Warehouse Id=\"1\" Name=\"Depot\"/><Warehouse Id=\"2\" Name=\"Yard\"/><Group><DocumentType Name=\"Receipt\"/></Group></Environment>";
        const string Login = "wait <User\ntype User Alice\ntap OK\nwait Yard\ntap Yard\n", LoginForm = "== BaseForm \"Login\"", Ms = "com.alnotor.mobilesmarts";
        const string Boot = "android.intent.action.BOOT_COMPLETED", Error = "Error when scanning the database barcode.";

        static string Link(LauncherRun run, string script, string url) => run.Run(script, "--action", "android.intent.action.VIEW", "--data", url);

        static LauncherRun NewRun()
        {
            var run = new LauncherRun();
            run.GrantPermissions();
            return run;
        }

        [Fact]
        public void LinkRegistersTheBaseOfTheFirstHostThatAnswers()
        {
            using var server = new FileServer();
            server.Put("Srv1/AppInstance.xml", "<AppInstanceInfo><Id>Srv1</Id><AppTypeId>Warehouse</AppTypeId></AppInstanceInfo>");
            server.Put("Srv1/Environment.xml", Env);
            using var run = NewRun();
            // The first host is a freshly freed port where nothing listens, so the launcher must
            // fall back to the second, and MSServerAddress records that host.
            var output = Link(run, Login, $"mobilesmarts://127.0.0.1:{FileServer.FreePort()},{server.Host}/Srv1");
            LauncherRun.InOrder(output, LoginForm, "Select a warehouse", "[Yard]");
            var apps = run.MainPath + "/Apps/Srv1.xml";
            Assert.Contains($"<MSServerAddress>{server.Host}</MSServerAddress>", File.ReadAllText(apps));

            // Renames the configured folder to Old inside the registration; linking the same base
            // again must keep that path and download Environment.xml into Documents/Old.
            File.WriteAllText(apps, File.ReadAllText(apps).Replace("/Srv1</", "/Old</"));
            Assert.Contains("[Yard]", Link(run, Login, $"mobilesmarts://{server.Host}/Srv1"));
            Assert.Contains("Documents/Old</ConfigurationPath>", File.ReadAllText(apps));
            Assert.True(File.Exists(run.MainPath + "/Documents/Old/Environment.xml"));
        }

        [Fact]
        public void ForeignOrMalformedLinkStartsAsUsual()
        {
            using var server = new FileServer();
            server.Put("Shop/AppInstance.xml", "<AppInstanceInfo><Id>Shop</Id><AppTypeId>Retail</AppTypeId></AppInstanceInfo>");
            using var run = NewRun();
            // A Retail app type is filtered (see the last test), so no registration is written and
            // no scan error logged; the literal "port" makes the second link unparsable, which is
            // logged as the barcode error.
            Assert.Contains(LoginForm, Link(run, "wait <User\n", $"mobilesmarts://{server.Host}/Shop"));
            Assert.False(File.Exists(run.MainPath + "/Apps/Shop.xml"));
            Assert.DoesNotContain(Error, run.Logs());
            Assert.Contains(LoginForm, Link(run, "wait <User\n", "mobilesmarts://127.0.0.1:port/Shop"));
            Assert.Contains(Error, run.Logs());
        }

        [Fact]
        public void AnotherAppOpensABaseAndADocument()
        {
            using var run = NewRun();
            run.AddDatabase("B1", Env);
            run.AddDatabase("B2", "<Environment/>");
            // AppId chooses B1 directly, IntentDocument opens document D42, and IntentReply names
            // the broadcast that returns the document after OK.
            var output = run.Run(Login + "wait D42\ntap OK\nwait Main menu\n", "--action", Ms, "--extra", "AppId=B1",
                "--extra", "IntentDocument=<Document><Id>D42</Id><DocumentTypeName>Receipt</DocumentTypeName></Document>", "--extra", "IntentReply=my.REPLY");
            LauncherRun.InOrder(output, LoginForm, "Document D42", "broadcast: my.REPLY IntentDocument=<Document>", "<Id>D42</Id>", "\"Main menu\"", "Yard");
            // Without AppId the same action falls back to database selection, which lists B2.
            Assert.Contains("[B2 base]", run.Run("wait Database selection\n", "--action", Ms));
        }

        [Fact]
        public void AutoRunStartsAtBoot()
        {
            using var run = NewRun();
            // Before SetAutoRun is passed, the boot broadcast opens no form.
            Assert.DoesNotContain("BaseForm", run.Run("screen\n", "--broadcast", Boot));
            run.Run("wait <User\n", "--extra", "SetAutoRun=true");
            Assert.Contains(LoginForm, run.Run("wait <User\n", "--broadcast", Boot));
        }

        [Fact]
        public void KilledAppReopensItsDocument()
        {
            using var run = NewRun();
            run.AddDatabase("B1", Env);
            var state = run.Storage + "/system/saved-state.xml";
            run.Run(Login + "wait Main menu\nkill\n");
            // A kill at the main menu leaves no StateTime in the saved state.
            Assert.DoesNotContain("StateTime", File.ReadAllText(state));
            // The document id is taken from the "Document <id>" line so the restored document can
            // be matched.
            var id = Regex.Match(run.Run(Login + "wait Receipt\ntap Receipt\nwait Document\nkill\n"), @"Document (\w+)").Groups[1].Value;
            var saved = File.ReadAllText(state);
            var output = run.Run("wait Document\ntap OK\nwait Main menu\n");
            LauncherRun.InOrder(output, "Document " + id, "\"Main menu\"", "Alice", "Yard");
            // Rewrites each Int64 value in the saved state to a time 21 minutes ago in ticks; with
            // that older state the app starts at Login instead of the document.
            File.WriteAllText(state, Regex.Replace(saved, @"Int64"">\d+", "Int64\">" + DateTime.Now.AddMinutes(-21).Ticks));
            Assert.Contains(LoginForm, run.Run("wait <User\n"));
        }

        [Fact]
        public void ConnectionStringsAndAppFilter()
        {
            var one = MSConnectionString.Parse("mobilesmarts://10.0.0.5:8080/Base1");
            Assert.Equal(("mobilesmarts", "10.0.0.5:8080", "Base1", false), (one.UrlScheme, one.MainHost, one.BaseIdentifierAsString, one.HaveAltHosts));
            var alt = MSConnectionString.Parse("mobilesmarts://a:1,b:2,c/B");
            Assert.Equal("a:1 b:2,c", alt.MainHost + " " + string.Join(",", alt.AltHosts));
            // Rejected: no scheme, no base, an empty first host and an extra path segment.
            foreach (var bad in new[] { "h:80/B", "mobilesmarts://h:80", "mobilesmarts://,h/B", "mobilesmarts://h/B/C" })
            {
                Assert.Throws<FormatException>(() => MSConnectionString.Parse(bad));
            }
            var config = Alnotor.Warehouse.Compact.Config.Config.Instance;
            // A null app and a Retail app count as filtered; only the Warehouse type passes.
            Assert.True(config.IsAppFiltered(null) && config.IsAppFiltered(new AppInstanceInfo { AppTypeId = "Retail" }));
            Assert.False(config.IsAppFiltered(new AppInstanceInfo { AppTypeId = "Warehouse" }));
        }
    }
}

/*
 * Checks how the launcher runs operations named as handlers in a database's Environment.xml: on
 * start, in place of login, after a group's warehouse is chosen, and on exit or change of
 * database. It also covers crash restart, an unreadable environment and back-navigation between
 * forms. Each test builds storage with granted permissions and databases through Start, drives the
 * launcher with a newline-separated script of wait, tap, type and back commands, and checks that
 * expected fragments appear in the output in order.
 */
using System.IO;
using Xunit;

namespace MobileSMARTS.Tests
{
    public class HandlerTests
    {
        /// <summary>
        /// Bob gives an environment a second user; Plain is a minimal database without handlers.
        /// </summary>
        const string Bob = "<User Id=\"2\" Name=\"Bob\" Password=\"\"><Warehouse Id=\"1\"/></User>";
        const string Plain = "<Environment>" + Bob + "<Warehouse Id=\"1\" Name=\"Store\"/></Environment>";

        /// <summary>
        /// root is spliced into the Environment tag and group into the Group tag, so a handler
        /// attribute can sit at either level; more inserts extra elements before Ann. Operation Op
        /// has one interactive action, shown as a form, and one without Interactive, which the
        /// tests expect only in the logs as "Op: Quiet".
        /// </summary>
        static string Env(string root, string group = "", string more = "") =>
            $"<Environment {root}>{more}<User Id=\"1\" Name=\"Ann\" Password=\"\" Group=\"G\"><Warehouse Id=\"1\"/><Warehouse Id=\"2\"/></User>"
            + $"<Warehouse Id=\"1\" Name=\"Depot\"/><Warehouse Id=\"2\" Name=\"Shop\"/><Group Name=\"G\" {group}><DocumentType Name=\"Receipt\"/></Group>"
            + "<Operation Name=\"Op\"><Action Name=\"Step\" Interactive=\"true\" Text=\"Check the forklift\"/><Action Name=\"Quiet\"/></Operation></Environment>";

        /// <summary>
        /// Each tuple becomes Apps/&lt;id&gt;.xml plus Documents/&lt;id&gt;/Environment.xml;
        /// permissions are granted beforehand so no permission dialogs come before the handler
        /// forms.
        /// </summary>
        static LauncherRun Start(params (string id, string env)[] databases)
        {
            var run = new LauncherRun();
            run.GrantPermissions();
            foreach (var (id, env) in databases)
            {
                run.AddDatabase(id, env);
            }
            return run;
        }

        [Fact]
        public void StartHandlerShowsItsInteractiveActionLogsTheOtherAndGoesOnToLogin()
        {
            using var run = Start(("Hb", Env("OnStartHandler=\"Op\"", "", Bob)));
            var output = run.Run("wait forklift\ntap OK\nwait <User\n");
            LauncherRun.InOrder(output, "== BaseForm \"Step\"", "Check the forklift", "[OK]", "== BaseForm \"Login\"");
            Assert.Contains("Op: Quiet", run.Logs());
        }

        [Fact]
        public void LoginHandlerReplacesTheLoginFormRepeatsWithoutUserAndBackEnds()
        {
            using var run = Start(("Hb", Env("OnLoginHandler=\"Op\"", "", Bob)));
            // After OK the login handler ends with no user chosen, so a toast appears and the
            // handler runs again; back from that form exits with code 0 and the Login form never
            // appears.
            var output = run.Run("wait forklift\ntap OK\nwait forklift\nback\nwait exit:\n");
            LauncherRun.InOrder(output, "== BaseForm \"Step\"", "toast: No user selected", "== BaseForm \"Step\"", "exit: 0");
            Assert.DoesNotContain("\"Login\"", output);
        }

        [Fact]
        public void GroupHandlerRunsAfterTheWarehouseIsChosenThenTheMainFormOpens()
        {
            using var run = Start(("Hb", Env("", "OnStartHandler=\"Op\"")));
            var output = run.Run("wait Shop\ntap Shop\nwait forklift\ntap OK\nwait Receipt\n");
            LauncherRun.InOrder(output, "\"Select a warehouse\"", "== BaseForm \"Step\"", "Check the forklift", "== BaseForm \"Main menu\"", "Shop", "[Receipt]");
        }

        [Fact]
        public void ChangeDatabaseAndExitRunTheTwoStepExitHandlerOnceEach()
        {
            const string twoSteps = "<Operation Name=\"Two\"><Action Name=\"Quiet\"/><Action Name=\"Step\" Interactive=\"true\" Text=\"Check the forklift\"/>"
                + "<Action Name=\"Gate\" Interactive=\"true\" Text=\"Lock the gate\"/></Operation>";
            using var run = Start(("Aa", Env("OnExitHandler=\"Two\"", "", twoSteps)), ("Bb", Plain));
            var output = run.Run("wait Aa base\ntap Aa base\nwait Shop\ntap Depot\nwait Receipt\ntap Menu\ntap Change database\nwait forklift\ntap OK\nwait gate\ntap OK\n"
                + "wait Bb base\ntap Bb base\nwait Store\nback\nwait Store\ntap Menu\ntap Change database\nwait Aa base\ntap Aa base\nwait Shop\ntap Depot\n"
                + "wait Receipt\ntap Menu\ntap Exit\ntap No\nwait Receipt\ntap Menu\ntap Exit\ntap Yes\nwait forklift\ntap OK\nwait gate\ntap OK\nwait exit:\n");
            // After the exit handler's forms, the output must show a media-scan broadcast of
            // Configuration.xml before exit, and the file is checked below.
            LauncherRun.InOrder(output, "== BaseForm \"Step\"", "== BaseForm \"Gate\"", "== BaseForm \"Database selection\"", "Bob", "Store", "[Change database]",
                "== BaseForm \"Database selection\"", "[Receipt]", "Exit the application?", "== BaseForm \"Main menu\"", "Exit the application?",
                "== BaseForm \"Step\"", "== BaseForm \"Gate\"", "broadcast: android.intent.action.MEDIA_SCANNER_SCAN_FILE file://", "Configuration.xml", "exit: 0");
            Assert.Equal(0, run.ExitCode);
            // Splitting on a marker and subtracting one counts its occurrences: two give three
            // pieces, so 2 means one run for changing away from Aa and one for the confirmed exit;
            // declining with No runs nothing.
            Assert.Equal(2, run.Logs().Split("Two: Quiet").Length - 1);
            Assert.True(File.Exists(Path.Combine(run.MainPath, "Configuration.xml")));
        }

        [Fact]
        public void UnreadableEnvironmentShowsTheErrorThenTheDatabaseSelection()
        {
            // Truncated XML that cannot be parsed.
            using var run = Start(("Bad", "<Environment><User"));
            var output = run.Run("wait Error\ntap OK\nwait Database selection\n");
            LauncherRun.InOrder(output, "\"Error\"", "The database \"Bad base\" cannot be opened", "[OK]", "\"Database selection\"", "[Bad base]");
        }

        [Fact]
        public void CrashRestartsWithAutoRunAndTheNextLaunchOffersToSendTheLogs()
        {
            using var run = Start(("Bb", Plain));
            // With autoRun set, a crash must schedule an alarm before the process exits with code
            // 2.
            run.WritePreferences("<boolean name=\"autoRun\" value=\"true\"/>");
            var output = run.Run("wait Store\ncrash\n");
            LauncherRun.InOrder(output, "Store", "alarm: ", "BaseForm crash=true", "exit: 2");
            Assert.Equal(2, run.ExitCode);
            Assert.Contains("RuntimeException: crash", run.Logs());

            // The relaunch passes crash=true as the restarted app would get it; answering Yes
            // shares logcat.log from the Log folder with read permission granted.
            output = run.Run("wait Send\ntap Yes\nwait Store\n", "--extra", "crash=true");
            LauncherRun.InOrder(output, "Send the logs", "started: android.intent.action.SEND_MULTIPLE",
                "STREAM=content://com.alnotor.android.MobileSMARTS.v3.provider/", "/Log/", "logcat.log", "flags=GrantReadUriPermission", "== BaseForm \"Main menu\"", "Store");
            Assert.True(File.Exists(Path.Combine(run.MainPath, "logcat.log")));

            // A leftover CrashDetector.Running flag also triggers the send-logs offer; answering
            // No must start no intent.
            run.WritePreferences("<boolean name=\"CrashDetector.Running\" value=\"true\"/>");
            output = run.Run("wait Send\ntap No\nwait Store\n");
            LauncherRun.InOrder(output, "Send the logs", "== BaseForm \"Main menu\"", "Store");
            Assert.DoesNotContain("started:", output);
        }

        [Fact]
        public void ClosedFormsRouteWarehousesBackToLoginAndLoginToDatabaseSelection()
        {
            using var run = Start(("Hb", Env("", "", Bob)));
            // Ann reaches warehouse selection, back there returns to Login, and back from Database
            // selection exits with code 0.
            var output = run.Run("wait <User\ntype User Ann\ntap OK\nwait Shop\nback\nwait <User\ntap Menu\ntap Change database\nwait Hb base\nback\nwait exit:\n");
            LauncherRun.InOrder(output, "\"Select a warehouse\"", "== BaseForm \"Login\"", "[Change database]", "== BaseForm \"Database selection\"", "exit: 0");
        }
    }
}

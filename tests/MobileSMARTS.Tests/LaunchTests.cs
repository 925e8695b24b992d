/*
 * Checks the launcher's start from empty storage: permission prompts, the demo base, a failed then
 * a correct login, warehouse selection, the main menu and exit, then that a second run skips the
 * prompts. It also checks that denying file access ends the app and that a sole user with an empty
 * password skips the form. The attribute turns off xUnit's parallel test runs for the whole
 * assembly, so launcher processes run one at a time.
 */
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MobileSMARTS.Tests
{
    public class LaunchTests
    {
        [Fact]
        public void FirstLaunchFromTheIconWalksToTheMainFormAndSecondGoesStraightToLogin()
        {
            using var run = new LauncherRun();
            // Password 12 must fail with "Wrong user or password" before 123 is accepted.
            var output = run.Run("tap OK\ntap Allow\nwait camera\ntap OK\ntap Allow\nwait <User\ntap OK\ntap OK\n"
                + "type User Administrator\ntype Password 12\ntap OK\ntap OK\ntype Password 123\ntap OK\nwait Shop\ntap Shop\nwait Receipt\ntap Menu\n"
                + "tap Menu\nback\nwait <User\nback\n");
            LauncherRun.InOrder(output, "access files", "Allow android.permission.WRITE_EXTERNAL_STORAGE?", "access the camera",
                "Allow android.permission.CAMERA?", "== BaseForm \"Login\"", "Enter the user name", "Wrong user or password",
                "== BaseForm \"Select a warehouse\"", "[Main warehouse]", "[Shop]", "== BaseForm \"Main menu\"", "Administrator", "Shop",
                "[Receipt]", "[Shipment]", "Administrator", "Shop", "[Change database]", "[Check for updates]", "[Exit]",
                "== BaseForm \"Login\"", "exit: 0");
            Assert.Equal(0, run.ExitCode);
            // The first launch registers the demo base as Apps/Demo.xml, which the second run
            // finds.
            Assert.True(System.IO.File.Exists(System.IO.Path.Combine(run.MainPath, "Apps", "Demo.xml")));

            // The grants made on the first run stay in the storage, so no prompt appears.
            output = run.Run("wait <User\n");
            Assert.DoesNotContain("Allow", output);
            Assert.Contains("== BaseForm \"Login\"", output);
        }

        [Fact]
        public void DenyingFileAccessEndsTheApp()
        {
            using var run = new LauncherRun();
            var output = run.Run("tap OK\ntap Deny\nwait exit:\n");
            LauncherRun.InOrder(output, "toast: You cannot continue without file access permission!", "exit: 0");
        }

        [Fact]
        public void SingleUserWithTheMd5OfAnEmptyPasswordLogsInWithoutTheForm()
        {
            using var run = new LauncherRun();
            run.GrantPermissions();
            run.AddDatabase("Solo", "<Environment><User Id=\"7\" Name=\"Picker\" Password=\"D495655882F9D46F63A4F23FEACB0C09\" Group=\"G\"><Warehouse Id=\"1\"/></User>"
                + "<Warehouse Id=\"1\" Name=\"Depot\"/><Group Name=\"G\"><DocumentType Name=\"Receipt\"/></Group></Environment>");
            // No user name is typed: the main menu for Picker must open straight away.
            var output = run.Run("wait Receipt\n");
            LauncherRun.InOrder(output, "== BaseForm \"Main menu\"", "Picker", "Depot", "[Receipt]");
            Assert.DoesNotContain("\"Login\"", output);
        }
    }
}

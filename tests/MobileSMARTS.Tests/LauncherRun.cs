/*
 * Runs the launcher as a dotnet child process against its own temporary storage folder, passed as
 * ANDROID_STORAGE, writes a whole command script to its standard input, and captures the output
 * and exit code. Helpers prepare that storage as an earlier launch would have left it:
 * permissions, registered databases and preferences. Logs reads what the app wrote, InOrder checks
 * output order, and Dispose deletes the storage. One instance may Run several times, and later
 * runs see the files earlier runs left.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace MobileSMARTS.Tests
{
    // Runs examples/Launcher as a child process on its own stand-in storage, feeding it a script of console commands.
    public sealed class LauncherRun : IDisposable
    {
        public string Storage { get; } = Path.Combine(Path.GetTempPath(), "ms-test-" + Guid.NewGuid().ToString("N"));

        public Dictionary<string, string> Env { get; } = new Dictionary<string, string>();

        public string Output { get; private set; }

        public int ExitCode { get; private set; }

        /// <summary>
        /// The app's files folder inside the storage; Apps, Documents, Log and Updates live here.
        /// </summary>
        public string MainPath => Path.Combine(Storage, "Android/data/com.alnotor.android.MobileSMARTS.v3/files/MobileSMARTS");

        // The launcher build to run; a test may point it at a copy with its own assets.
        public string LauncherDll { get; set; } = DefaultLauncherDll;

        /// <summary>
        /// Climbs from the test binaries until a folder containing examples/Launcher exists, taking
        /// the configuration from the test output's parent folder, e.g. bin/Debug/net10.0 gives
        /// Debug; with no such ancestor dir becomes null and the loop throws.
        /// </summary>
        static string DefaultLauncherDll
        {
            get
            {
                var dir = new DirectoryInfo(AppContext.BaseDirectory);
                var configuration = dir.Parent.Name;
                while (!Directory.Exists(Path.Combine(dir.FullName, "examples", "Launcher")))
                {
                    dir = dir.Parent;
                }
                return Path.Combine(dir.FullName, "examples", "Launcher", "bin", configuration, "net10.0", "Launcher.dll");
            }
        }

        public string Run(string script, params string[] args)
        {
            var info = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            info.ArgumentList.Add(LauncherDll);
            foreach (var arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            // Env entries are applied afterwards, so they can override ANDROID_STORAGE.
            info.Environment["ANDROID_STORAGE"] = Storage;
            foreach (var pair in Env)
            {
                info.Environment[pair.Key] = pair.Value;
            }
            using (var process = Process.Start(info))
            {
                // Both streams are read before any input is written, so a full output pipe cannot
                // stall the child while the script is written.
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEndAsync();
                // Carriage returns are removed so scripts keep Unix line ends; closing stdin marks
                // the end of the script.
                process.StandardInput.Write(script.Replace("\r", ""));
                process.StandardInput.Close();
                // After two minutes the whole process tree is killed; the second WaitForExit then
                // waits for it to end so ExitCode can be read.
                if (!process.WaitForExit(120000))
                {
                    process.Kill(true);
                }
                process.WaitForExit();
                Output = output.Result;
                ExitCode = process.ExitCode;
                // Standard error is drained but its text is not kept.
                error.Wait();
            }
            return Output;
        }

        // The storage and camera permissions, as granted on an earlier launch.
        public void GrantPermissions()
        {
            Directory.CreateDirectory(Path.Combine(Storage, "system"));
            File.WriteAllText(Path.Combine(Storage, "system", "permissions.txt"), "android.permission.WRITE_EXTERNAL_STORAGE\nandroid.permission.CAMERA\n");
        }

        // Registers a database as an earlier launch would have: Apps/<id>.xml and its folder with Environment.xml.
        public string AddDatabase(string id, string environment, string extra = "")
        {
            var folder = Path.Combine(MainPath, "Documents", id);
            Directory.CreateDirectory(folder);
            Directory.CreateDirectory(Path.Combine(MainPath, "Apps"));
            File.WriteAllText(Path.Combine(folder, "Environment.xml"), environment);
            // ConfigurationPath and DocumentsPath both point at the database folder; extra goes
            // inside AppInstanceInfo, e.g. an MSServerAddress element.
            File.WriteAllText(Path.Combine(MainPath, "Apps", id + ".xml"), $"<AppInstanceInfo><Id>{id}</Id><Name>{id} base</Name><AppTypeId>Warehouse</AppTypeId>"
                + $"<ConfigurationPath>{folder}</ConfigurationPath><DocumentsPath>{folder}</DocumentsPath>{extra}</AppInstanceInfo>");
            return folder;
        }

        // What the app wrote to its log files.
        public string Logs() => string.Concat(Directory.GetFiles(Path.Combine(MainPath, "Log")).Select(File.ReadAllText));

        // Writes the app's preferences, as an earlier launch would have left them.
        public void WritePreferences(string items)
        {
            const string package = "com.alnotor.android.MobileSMARTS.v3";
            // The whole preferences file is overwritten, so each call replaces earlier items.
            var dir = Directory.CreateDirectory(Path.Combine(Storage, "data", package, "shared_prefs")).FullName;
            File.WriteAllText(Path.Combine(dir, package + "_preferences.xml"), $"<map>{items}</map>");
        }

        // Asserts that the parts stand in the output in this order.
        public static void InOrder(string output, params string[] parts)
        {
            // Each part is searched from just after the previous match, so parts must appear in
            // order without overlapping; a failure message includes the whole output.
            var at = 0;
            foreach (var part in parts)
            {
                var found = output.IndexOf(part, at, StringComparison.Ordinal);
                Xunit.Assert.True(found >= 0, $"'{part}' not found after position {at} in:\n{output}");
                at = found + part.Length;
            }
        }

        public void Dispose()
        {
            try
            {
                // Only IOException is swallowed; other exceptions from deletion propagate.
                Directory.Delete(Storage, true);
            }
            catch (IOException)
            {
            }
        }
    }
}

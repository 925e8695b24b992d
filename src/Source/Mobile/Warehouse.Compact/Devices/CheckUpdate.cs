/*
 * Checks the manager server for newer versions of this app and of installed companion packages,
 * and downloads files with progress and cancellation. CheckForUpdates runs the check on a pool
 * thread and reports through static events; the results are delivered from that thread. Downloads
 * are asynchronous and end by raising DownloadComplete after the client has been disposed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml.Serialization;

using Android.Content.PM;
using Android.Preferences;

using Alnotor.CompactForms;

namespace Alnotor.Warehouse.Compact
{
    public static class CheckUpdate
    {
        public static event EventHandler UpdateAvailable;
        public static event EventHandler UpdateUnavailable;
        public static event EventHandler PluginsUpdateAvailable;
        public static event DownloadProgressChangedEventHandler DownloadProgress;
        public static event AsyncCompletedEventHandler DownloadComplete;

        /// <summary>
        /// One entry of the server's update list, read with XmlSerializer from an array of these
        /// elements.
        /// </summary>
        public class SoftwareVersionDescription
        {
            public string ProductName { get; set; }

            [XmlElement("Version")]
            public string VersionText { get; set; }

            /// <summary>
            /// Parsed on every access; a malformed version string throws.
            /// </summary>
            [XmlIgnore]
            public Version Version => Version.Parse(VersionText);

            public string FilePath { get; set; }
            public string PackageName { get; set; }
        }

        public static void CheckForUpdates(bool manual)
        {
            ThreadPool.QueueUserWorkItem(x =>
            {
                try
                {
                    Check(manual);
                }
                catch (Exception ex)
                {
                    Log.Write("CheckForUpdates", ex, Log.LogType.Warning);
                    // Only a manual check tells the user about a failure; automatic checks only
                    // log it.
                    if (manual)
                    {
                        MessageBox.Show(LR.Get("Could not check for updates. "), LR.Get("Updating"));
                    }
                }
            });
        }

        static void Check(bool manual)
        {
            // Without a server address there is nothing to ask, and only a manual check reports
            // that no update exists.
            var server = MainApp.CurrentApp?.MSServerAddress;
            if (string.IsNullOrEmpty(server))
            {
                if (manual)
                {
                    UpdateUnavailable?.Invoke(null, EventArgs.Empty);
                }
                return;
            }

            SoftwareVersionDescription[] all;
            using (var client = new WebClient())
            using (var reader = new StringReader(client.DownloadString("http://" + server + "/Updates/Updates.xml")))
            {
                all = (SoftwareVersionDescription[])new XmlSerializer(typeof(SoftwareVersionDescription[])).Deserialize(reader);
            }

            var context = Common.Context;
            // The highest version listed for this package wins; Version ordering treats "1.2" as
            // lower than "1.2.0", since an absent component counts as lower than zero.
            var app = all.Where(d => d.PackageName == context.PackageName).OrderByDescending(d => d.Version).FirstOrDefault();
            var appNewer = app != null && app.Version > Version.Parse(MainApp.ProgramVersion);
            if (appNewer && !manual)
            {
                using (var prefs = PreferenceManager.GetDefaultSharedPreferences(context))
                {
                    // An automatic check does not report a version equal to the one stored under
                    // "LastCheckUpdateVersion": server 1.3.0 against stored "1.3.0" turns appNewer
                    // off, while a manual check still reports it.
                    appNewer = prefs.GetString("LastCheckUpdateVersion", null) != app.Version.ToString();
                }
            }

            var plugins = new List<SoftwareVersionDescription>();
            foreach (var d in all.Where(d => d.PackageName != context.PackageName))
            {
                var installed = InstalledVersion(d.PackageName);
                // Companion packages that are not installed give null and are never offered; only
                // installed, older ones are.
                if (installed != null && d.Version > installed)
                {
                    plugins.Add(d);
                }
            }

            // BaseForm subscribes on resume: while the splash screen is on top, the answer waits for it.
            for (var i = 0; UpdateAvailable == null && i < 300; i++)
            {
                Thread.Sleep(100);
            }
            if (appNewer)
            {
                // The sender is the version description, not a source object.
                UpdateAvailable?.Invoke(app, EventArgs.Empty);
            }
            if (plugins.Count > 0)
            {
                // The sender is the array of outdated companion packages.
                PluginsUpdateAvailable?.Invoke(plugins.ToArray(), EventArgs.Empty);
            }
            if (manual && !appNewer && plugins.Count == 0)
            {
                UpdateUnavailable?.Invoke(null, EventArgs.Empty);
            }
        }

        static Version InstalledVersion(string packageName)
        {
            try
            {
                var info = Common.Context.PackageManager.GetPackageInfo(packageName, 0);
                // A package that is missing or has an unparsable VersionName gives null.
                return Version.TryParse(info?.VersionName, out var v) ? v : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns at once; the result arrives through DownloadComplete.
        /// </summary>
        public static void Download(string url, string path)
        {
            DownloadChunked(url, path, CancellationToken.None);
        }

        public static void DownloadChunked(string url, string path, CancellationToken token)
        {
            var client = new CancelableClient();
            client.DownloadProgressChanged += (s, e) => DownloadProgress?.Invoke(s, e);
            client.DownloadFileCompleted += (s, e) =>
            {
                // The client is disposed before subscribers run, so DownloadComplete handlers must
                // not use it.
                client.Dispose();
                DownloadComplete?.Invoke(s, e);
            };
            // Cancelling closes the current response as well, so a body read in progress also
            // stops.
            token.Register(() =>
            {
                client.CancelAsync();
                client.Response?.Dispose();
            });
            client.DownloadFileAsync(new Uri(url), path);
        }

        // CancelAsync alone does not stop a read of the response body that is under way: closing the response does.
        sealed class CancelableClient : WebClient
        {
            internal WebResponse Response;

            protected override WebResponse GetWebResponse(WebRequest request, IAsyncResult result)
            {
                return Response = base.GetWebResponse(request, result);
            }
        }
    }
}

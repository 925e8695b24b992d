/*
 * Finds plugin services by intent name and installs missing plugin packages. NotFoundPlugins
 * reports at most one missing plugin. Its intent and file name are obtained from the owner form
 * and cached in _pluginInfo. DeployFromUrl downloads a package into the Updates folder and hands
 * it to installation while a wait dialog is shown.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;

using Android.Content;
using Android.Content.PM;

using Alnotor.CompactForms;

namespace Alnotor.Warehouse.Compact.Plugins
{
    public static class PluginManagerBase
    {
        public const string PluginsAssetsDir = "Plugins";

        public static bool FindPlugins(string intentName)
        {
            return Common.Context.PackageManager.QueryIntentServices(new Intent(intentName), PackageInfoFlags.Services).Count > 0;
        }

        /// <summary>
        /// Null until first requested. After that it always holds a value, so the owner form is
        /// never asked again.
        /// </summary>
        static (string intentName, string fileName)? _pluginInfo;

        // Only a plugin file that the app carries can be deployed from it. The form is asked once, and only then.
        public static string[] NotFoundPlugins()
        {
            // An empty assets folder returns an empty array without asking the form.
            if (Common.Context.Assets.List(PluginsAssetsDir).Length == 0)
            {
                return new string[0];
            }
            var (intentName, fileName) = _pluginInfo ??= FormStack.OwnerForm.GetMobileComputerPluginInfoIfAvailable();
            // Nothing is missing when no intent name is known or a service for it is already
            // installed.
            if (string.IsNullOrEmpty(intentName) || FindPlugins(intentName))
            {
                return new string[0];
            }
            // A file name of "scanner.apk" is reported as "scanner", the form
            // IsPluginFileInMainApp expects before it adds ".apk" back.
            return new[] { Path.GetFileNameWithoutExtension(fileName) };
        }

        public static bool IsPluginFileInMainApp(string name)
        {
            return Common.Context.Assets.List(PluginsAssetsDir).Contains(name + ".apk");
        }

        public static bool DeployFromUrl(string fileName, Context activity)
        {
            // Saved as <main path>/Updates/<fileName>. The download URL is PluginsUrl and fileName
            // joined as plain strings, so PluginsUrl must end with its own separator.
            var path = Path.Combine(MainApp.LaunchDirectory, "Updates", fileName);
            WaitMessage.Show(LR.Get("Plugin download "), activity);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (var client = new WebClient())
                {
                    client.DownloadFile(Config.Config.Instance.PluginsUrl + fileName, path);
                }
                // Reports true once Install returns without an exception.
                AndroidOps.Install(activity, path);
                return true;
            }
            catch (Exception ex)
            {
                Log.Write("DeployFromUrl " + fileName, ex);
                return false;
            }
            finally
            {
                // The wait dialog is hidden on both success and failure.
                WaitMessage.Hide(activity);
            }
        }
    }
}

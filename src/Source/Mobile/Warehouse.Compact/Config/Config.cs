/*
 * Loads the packaged Assets/Config.xml once into a shared Config and offers asset-based setup
 * helpers. The app-type setting drives IsAppFiltered, which the database search and selection form
 * use to hide records of other app types. ExtractDemoConfig copies the bundled Demo assets to disk
 * and saves a matching instance record, and LoadAssetsExtentions loads every bundled extension DLL
 * into the running process.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml.Linq;

using Android.Content.Res;

using Alnotor.Infrastructure;

namespace Alnotor.Warehouse.Compact.Config
{
    public class Config
    {
        static Config _instance;

        public string AppTypeId { get; private set; }
        public bool NeedExtractDemo { get; private set; }
        public bool NeedDeviceId { get; private set; }
        public string PluginsUrl { get; private set; }

        /// <summary>
        /// Loaded on first access and then reused for the life of the process.
        /// </summary>
        public static Config Instance => _instance ??= Load();

        static AssetManager Assets => (Common.Context ?? Android.App.Application.Context).Assets;

        /// <summary>
        /// A missing asset or unreadable XML is logged and yields a Config with null strings and
        /// false flags rather than an exception.
        /// </summary>
        static Config Load()
        {
            var config = new Config();
            try
            {
                using (var stream = Assets.Open("Config.xml"))
                {
                    var root = XDocument.Load(stream).Root;
                    // Missing attributes cast to null; a flag with text that is not a boolean
                    // throws, and the fields after it keep their defaults.
                    config.AppTypeId = (string)root.Attribute("AppTypeId");
                    config.NeedExtractDemo = (bool?)root.Attribute("NeedExtractDemo") ?? false;
                    config.NeedDeviceId = (bool?)root.Attribute("NeedDeviceId") ?? false;
                    config.PluginsUrl = (string)root.Attribute("PluginsUrl");
                }
            }
            catch (Exception ex)
            {
                Log.Write("Assets/Config.xml", ex);
            }
            return config;
        }

        /// <summary>
        /// Null records are always filtered; with no AppTypeId configured nothing else is, and
        /// otherwise the types must match: config "X" against a record of "Y" returns true.
        /// </summary>
        public bool IsAppFiltered(AppInstanceInfo info)
        {
            return info == null || (!string.IsNullOrEmpty(AppTypeId) && info.AppTypeId != AppTypeId);
        }

        public static void ExtractDemoConfig()
        {
            try
            {
                // This is the folder DefaultFolder gives for Id "Demo", so the record's explicit
                // paths agree with the defaults.
                var folder = Path.Combine(PathConfiguration.MainPath, "Documents", "Demo");
                CopyAssets("Demo", folder);
                var info = new AppInstanceInfo
                {
                    Id = "Demo",
                    Name = LR.Get("Demo database"),
                    AppTypeId = Instance.AppTypeId,
                    IsDemo = true,
                    ConfigurationPath = folder,
                    DocumentsPath = folder
                };
                // Saving to Apps/Demo.xml is what makes the demo appear in
                // SearchEarlyConnectedApps.
                info.Save();
            }
            catch (Exception ex)
            {
                Log.Write("ExtractDemoConfig", ex);
            }
        }

        /// <summary>
        /// Copies an asset tree recursively, overwriting existing files with File.Create.
        /// </summary>
        static void CopyAssets(string assetDir, string targetDir)
        {
            Directory.CreateDirectory(targetDir);
            foreach (var name in Assets.List(assetDir))
            {
                var asset = assetDir + "/" + name;
                var target = Path.Combine(targetDir, name);
                // An entry with its own listing is treated as a folder and copied by recursion;
                // anything else is opened as a file.
                if (Assets.List(asset).Length > 0)
                {
                    CopyAssets(asset, target);
                    continue;
                }
                using (var input = Assets.Open(asset))
                using (var output = File.Create(target))
                {
                    input.CopyTo(output);
                }
            }
        }

        public static void LoadAssetsExtentions()
        {
            try
            {
                // The try wraps the whole loop, so one failing assembly stops the ones after it
                // from loading.
                foreach (var name in Assets.List("Extensions"))
                {
                    if (name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                    {
                        using (var input = Assets.Open("Extensions/" + name))
                        using (var memory = new MemoryStream())
                        {
                            input.CopyTo(memory);
                            // The assembly is loaded from a byte array, so no copy is written to
                            // disk.
                            Assembly.Load(memory.ToArray());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write("LoadAssetsExtentions", ex);
            }
        }
    }
}

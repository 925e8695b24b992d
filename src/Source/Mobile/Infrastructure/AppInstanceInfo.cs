/*
 * Keeps the record of each database instance the app knows, stored as one XML file per instance
 * under MainPath/Apps. Save writes the record named by its Id, and SearchEarlyConnectedApps reads
 * all such files back, skipping any that fail to load, optionally filtering by the configured app
 * type and sorting by name. When no explicit folder is set, the configuration and documents
 * folders both default to MainPath/Documents/<Id>.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Alnotor.DataExchanging;
using Alnotor.Warehouse;

namespace Alnotor.Infrastructure
{
    public class AppInstanceInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string AppTypeId { get; set; }
        public bool IsDemo { get; set; }
        public string ConfigurationPath { get; set; }
        public string DocumentsPath { get; set; }
        public string MSServerAddress { get; set; }

        /// <summary>
        /// Both Save and SearchEarlyConnectedApps use this folder, so a record saved here is the
        /// one the search finds on the next run.
        /// </summary>
        static string AppsFolder => Path.Combine(PathConfiguration.MainPath, "Apps");

        /// <summary>
        /// Only computes the effective folder; unlike FillPathes it neither stores the default back
        /// nor creates the directory.
        /// </summary>
        public string GetDocumentsPath() => string.IsNullOrEmpty(DocumentsPath) ? DefaultFolder(Id) : DocumentsPath;

        public void Save()
        {
            Directory.CreateDirectory(AppsFolder);
            // The file name comes from Id, so saving two records with the same Id leaves only the
            // later one on disk.
            File.WriteAllText(Path.Combine(AppsFolder, Id + ".xml"), Serializer.Serialize(this));
        }

        /// <summary>
        /// Both empty paths get the same default folder, so configuration and documents share one
        /// directory unless set apart; both directories are created even when they were already
        /// set.
        /// </summary>
        public static void FillPathes(AppInstanceInfo info)
        {
            if (string.IsNullOrEmpty(info.ConfigurationPath))
            {
                info.ConfigurationPath = DefaultFolder(info.Id);
            }
            if (string.IsNullOrEmpty(info.DocumentsPath))
            {
                info.DocumentsPath = DefaultFolder(info.Id);
            }
            Directory.CreateDirectory(info.ConfigurationPath);
            Directory.CreateDirectory(info.DocumentsPath);
        }

        /// <summary>
        /// With needAll false, records whose AppTypeId does not match the configured one are left
        /// out; a missing Apps folder gives an empty list rather than an error.
        /// </summary>
        public static AppInstanceInfoList SearchEarlyConnectedApps(bool needAll)
        {
            var result = new AppInstanceInfoList();
            if (!Directory.Exists(AppsFolder))
            {
                return result;
            }
            foreach (var file in Directory.GetFiles(AppsFolder, "*.xml"))
            {
                try
                {
                    // A file that deserializes to some other type is skipped silently, while one
                    // that throws is logged and skipped, so a single bad file never stops the
                    // scan.
                    if (Serializer.Deserialize(File.ReadAllText(file)) is AppInstanceInfo info
                        && (needAll || !Alnotor.Warehouse.Compact.Config.Config.Instance.IsAppFiltered(info)))
                    {
                        result.Add(info);
                    }
                }
                catch (System.Exception ex)
                {
                    Log.Write(file, ex);
                }
            }
            // Ordering ignores case in the current culture, so "alpha" and "Beta" come out in that
            // order.
            result.Sort((a, b) => string.Compare(a.Name, b.Name, System.StringComparison.CurrentCultureIgnoreCase));
            return result;
        }

        static string DefaultFolder(string id) => Path.Combine(PathConfiguration.MainPath, "Documents", id);
    }

    public class AppInstanceInfoList : List<AppInstanceInfo>
    {
        /// <summary>
        /// Returns the first record with a matching Id, or null when there is none.
        /// </summary>
        public AppInstanceInfo FindById(string id) => Find(a => a.Id == id);
    }
}

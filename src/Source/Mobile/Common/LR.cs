/*
 * Translates UI strings through a key-to-text table loaded from Localization.xml files.
 * InitializeAssets reads the copy bundled in the app assets and keeps it as a base. Initialize
 * then layers a database folder's file over a fresh copy of that base, while InitializeBaseOnly
 * layers it over the table currently in use. Each load swaps in a whole new dictionary. It takes
 * the language from the file's Language attribute, or else keeps the earlier language.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Alnotor
{
    public class LocalizationAssets
    {
        public string LanguageCode { get; set; }
    }

    public static class LR
    {
        const string FileName = "Localization.xml";
        static Dictionary<string, string> _assets = new Dictionary<string, string>();
        static string _assetsLanguage;
        static Dictionary<string, string> _strings = new Dictionary<string, string>();

        public static LocalizationAssets CurrentLocalizationAssets { get; private set; }

        /// <summary>
        /// Unknown or null text comes back unchanged, so untranslated strings still display.
        /// </summary>
        public static string Get(string text) => text != null && _strings.TryGetValue(text, out var s) ? s : text;

        /// <summary>
        /// Returns its input unchanged; log text is not looked up in the table.
        /// </summary>
        public static string GetLog(string text) => text;

        public static void InitializeAssets()
        {
            try
            {
                var assets = global::Android.App.Application.Context.Assets;
                if (assets.List("").Contains(FileName))
                {
                    using (var stream = assets.Open(FileName))
                    {
                        // _assets is replaced before reading, so repeated calls keep no keys from
                        // an earlier load.
                        _assetsLanguage = Read(XDocument.Load(stream), _assets = new Dictionary<string, string>());
                    }
                    // A copy is applied, so later loads that merge into the active table never
                    // change the asset base.
                    Apply(new Dictionary<string, string>(_assets), _assetsLanguage);
                }
            }
            catch (System.Exception ex)
            {
                Log.Write("LR.InitializeAssets", ex);
            }
        }

        public static void Initialize(string dbFolder)
        {
            Load(dbFolder, new Dictionary<string, string>(_assets), _assetsLanguage);
        }

        public static void InitializeBaseOnly(string dbFolder)
        {
            Load(dbFolder, new Dictionary<string, string>(_strings), CurrentLocalizationAssets?.LanguageCode);
        }

        static void Load(string dbFolder, Dictionary<string, string> strings, string language)
        {
            var path = Path.Combine(dbFolder, FileName);
            try
            {
                if (File.Exists(path))
                {
                    // A file without a Language attribute keeps the language passed in; a missing
                    // or unreadable file still applies the copied table.
                    language = Read(XDocument.Load(path), strings) ?? language;
                }
            }
            catch (System.Exception ex)
            {
                Log.Write(path, ex);
            }
            Apply(strings, language);
        }

        static string Read(XDocument doc, Dictionary<string, string> strings)
        {
            foreach (var e in doc.Root.Elements("String"))
            {
                // A later duplicate key overwrites the earlier one, and a String element without
                // Value maps its key to itself.
                strings[(string)e.Attribute("Key")] = (string)e.Attribute("Value") ?? (string)e.Attribute("Key");
            }
            return (string)doc.Root.Attribute("Language");
        }

        static void Apply(Dictionary<string, string> strings, string language)
        {
            _strings = strings;
            CurrentLocalizationAssets = string.IsNullOrEmpty(language) ? null : new LocalizationAssets { LanguageCode = language };
        }
    }
}

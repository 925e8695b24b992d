/*
 * Reads optional branding, a display name and a logo image, from the first Brand element of an
 * Environment.xml file. That file is looked for either in the current app's configuration folder
 * or in a named folder under MainPath/Documents. A missing folder, file, element or attribute
 * gives null. An exception while reading the XML is logged and also gives null.
 * GetLogotypeCaptionDefault picks a built-in logo resource by screen orientation instead.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

using Android.Content.Res;
using Android.Graphics;

namespace Alnotor.Warehouse.Compact
{
    public static class Rebranding
    {
        public static bool HasBrandNameApplied { get; set; }
        public static bool HasLogoCaptionApplied { get; set; }

        public static bool HasBrandName => GetBrandName() != null;

        public static string GetBrandName() => BrandName(MainApp.CurrentApp?.ConfigurationPath);

        public static bool HasBaseBrandName(string folder) => GetBaseBrandName(folder) != null;

        public static string GetBaseBrandName(string folder) => BrandName(DatabasePath(folder));

        public static Bitmap GetBaseLogotypeCaption(string folder) => Logo(DatabasePath(folder));

        public static Bitmap GetLogotypeCaption() => Logo(MainApp.CurrentApp?.ConfigurationPath);

        public static Bitmap GetLogotypeCaptionDefault(Resources resources, int portrait, int landscape, int landscapeSmall, BitmapFactory.Options options)
        {
            var id = portrait;
            if (resources.Configuration.Orientation == Orientation.Landscape)
            {
                var metrics = resources.DisplayMetrics;
                // In landscape the shorter screen side picks the resource: 1280x400 gives
                // landscapeSmall because 400 < 480, while 1280x720 gives landscape.
                id = Math.Min(metrics.WidthPixels, metrics.HeightPixels) < 480 ? landscapeSmall : landscape;
            }
            return BitmapFactory.DecodeResource(resources, id, options);
        }

        static string DatabasePath(string folder)
        {
            // A null or empty folder gives null rather than the Documents directory itself.
            return string.IsNullOrEmpty(folder) ? null : System.IO.Path.Combine(PathConfiguration.MainPath, "Documents", folder);
        }

        static XElement Brand(string path)
        {
            try
            {
                var file = path == null ? null : System.IO.Path.Combine(path, "Environment.xml");
                return file != null && File.Exists(file) ? XDocument.Load(file).Root.Elements("Brand").FirstOrDefault() : null;
            }
            catch (Exception ex)
            {
                Log.Write("Rebranding", ex);
                return null;
            }
        }

        static string BrandName(string path)
        {
            var name = (string)Brand(path)?.Attribute("Name");
            // A blank or whitespace-only name counts as having no brand name.
            return string.IsNullOrWhiteSpace(name) ? null : name;
        }

        static Bitmap Logo(string path)
        {
            var logo = (string)Brand(path)?.Attribute("Logo");
            // The Logo attribute is a file path relative to the folder that holds Environment.xml.
            var file = string.IsNullOrEmpty(logo) ? null : System.IO.Path.Combine(path, logo);
            return file != null && File.Exists(file) ? BitmapFactory.DecodeFile(file) : null;
        }
    }
}

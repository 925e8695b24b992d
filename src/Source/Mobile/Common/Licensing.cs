/*
 * Checks the license files in the Licenses folder under the main path and returns those whose
 * support date is before today. Each file is read as XML into LicenseInfo.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

using Alnotor.Warehouse;

namespace Alnotor.Licensing
{
    public class LicenseInfo
    {
        public DateTime? SupportUntilDate { get; set; }
    }

    public class SupportUntilLicensingException : Exception
    {
        public SupportUntilLicensingException(string message) : base(message)
        {
        }
    }

    public static class LicenseExpirationHelper
    {
        public static List<LicenseInfo> GetOutdatedLicsIfAvailable()
        {
            var result = new List<LicenseInfo>();
            var folder = Path.Combine(PathConfiguration.MainPath, "Licenses");
            if (!Directory.Exists(folder))
            {
                return result;
            }
            var serializer = new XmlSerializer(typeof(LicenseInfo));
            // Every file in the folder is deserialized, whatever its extension, and a malformed
            // file makes Deserialize throw.
            foreach (var file in Directory.GetFiles(folder))
            {
                LicenseInfo license;
                using (var stream = File.OpenRead(file))
                {
                    license = (LicenseInfo)serializer.Deserialize(stream);
                }
                // One license without a date stops the whole check with
                // SupportUntilLicensingException, so no list is returned.
                if (license.SupportUntilDate == null)
                {
                    throw new SupportUntilLicensingException(string.Format(LR.Get("The license {0} has no update subscription."), Path.GetFileName(file)));
                }
                // The date is compared with today at midnight, so a support date of today still
                // counts as current.
                if (license.SupportUntilDate < DateTime.Today)
                {
                    result.Add(license);
                }
            }
            return result;
        }
    }
}

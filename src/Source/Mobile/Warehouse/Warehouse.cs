/*
 * Shared helpers for the warehouse app: the main path setting, MD5 hex hashing for passwords, a
 * logged toast for errors, and the document model with its file storage. Documents are saved as
 * serialized files under DocumentsPath/Documents/<type name>/<id>.xml. A document's type is
 * resolved by name from DocumentStorage.DocumentTypes unless it was set directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

using Android.App;
using Android.Widget;

using Alnotor.DataExchanging;

namespace Alnotor.Warehouse
{
    public static class PathConfiguration
    {
        public static string MainPath { get; set; }
    }

    public static class MD5
    {
        const string EmptyHash = "d41d8cd98f00b204e9800998ecf8427e";

        /// <summary>
        /// Hashes the UTF-8 bytes and returns 32 lowercase hex digits; null is hashed like the
        /// empty string.
        /// </summary>
        public static string Hash(string text) => Convert.ToHexStringLower(System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes(text ?? "")));

        public static bool IsMD5FromEmptyString(string hash) => string.Equals(hash, EmptyHash, StringComparison.OrdinalIgnoreCase);
    }

    public static class Baloon
    {
        public static void ShowErrorAnyway(string text, int ms)
        {
            // The message is always logged as a warning, but a toast appears only when
            // Common.Context is an Activity.
            Log.Write(text, Log.LogType.Warning);
            if (Common.Context is Activity activity)
            {
                // Android toasts have only two fixed lengths, so ms just chooses between them,
                // with anything over 2000 giving the long one.
                activity.RunOnUiThread(() => Toast.MakeText(activity, text, ms > 2000 ? ToastLength.Long : ToastLength.Short).Show());
            }
        }
    }

    public class Document
    {
        DocumentType _type;

        public string Id { get; set; }
        public string DocumentTypeName { get; set; }

        /// <summary>
        /// Only DocumentTypeName is serialized, and the type object is found again from that name
        /// after loading.
        /// </summary>
        [XmlIgnore]
        public DocumentType DocumentType
        {
            // Without an explicitly set type, the name is looked up on every read, so it follows
            // later UpdateDescriptions calls; an unknown name gives null.
            get => _type ?? DocumentStorage.DocumentTypes.FirstOrDefault(t => t.Name == DocumentTypeName);
            set
            {
                _type = value;
                DocumentTypeName = value?.Name;
            }
        }
    }

    public static class DocumentStorage
    {
        public static string DocumentsPath { get; set; }
        public static List<DocumentType> DocumentTypes { get; private set; } = new List<DocumentType>();

        public static void UpdateDescriptions(IEnumerable<DocumentType> types) => DocumentTypes = types.ToList();

        public static void Persist(Document document)
        {
            var path = FilePath(document.DocumentTypeName, document.Id);
            // Creates the type folder on the first save, and an existing file with the same id is
            // overwritten.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, Serializer.Serialize(document));
        }

        public static Document Load(string typeName, string id)
        {
            var path = FilePath(typeName, id);
            // A missing file gives null, and so does content that deserializes to something other
            // than a Document.
            return File.Exists(path) ? Serializer.Deserialize(File.ReadAllText(path)) as Document : null;
        }

        static string FilePath(string typeName, string id) => Path.Combine(DocumentsPath, "Documents", typeName, id + ".xml");
    }
}

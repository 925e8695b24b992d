/*
 * Converts objects to indented XML that has no declaration or namespace attributes. It converts
 * back by matching the root element's local name against public, concrete, non-generic types in
 * this assembly.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace Alnotor.DataExchanging
{
    public static class Serializer
    {
        static readonly ConcurrentDictionary<string, Type> _types = new ConcurrentDictionary<string, Type>();

        public static string Serialize(object obj)
        {
            var writer = new StringWriter();
            using (var xml = XmlWriter.Create(writer, new XmlWriterSettings { OmitXmlDeclaration = true, Indent = true }))
            {
                var ns = new XmlSerializerNamespaces();
                // An empty prefix mapped to an empty namespace keeps the serializer from writing
                // its default xsi and xsd declarations on the root.
                ns.Add("", "");
                new XmlSerializer(obj.GetType()).Serialize(xml, obj, ns);
            }
            return writer.ToString();
        }

        public static object Deserialize(string xml)
        {
            using (var reader = XmlReader.Create(new StringReader(xml)))
            {
                reader.MoveToContent();
                // The lookup result is cached per name, including null for an unknown name, so
                // each name searches the assembly once.
                var type = _types.GetOrAdd(reader.LocalName, FindType);
                if (type == null)
                {
                    throw new InvalidOperationException(string.Format(LR.Get("Unknown data type '{0}'."), reader.LocalName));
                }
                return new XmlSerializer(type).Deserialize(reader);
            }
        }

        /// <summary>
        /// When two types share a simple name in different namespaces, the first one returned by
        /// GetTypes wins.
        /// </summary>
        static Type FindType(string name) => typeof(Serializer).Assembly.GetTypes()
            .FirstOrDefault(t => t.Name == name && (t.IsPublic || t.IsNestedPublic) && !t.IsAbstract && !t.IsGenericTypeDefinition);
    }
}

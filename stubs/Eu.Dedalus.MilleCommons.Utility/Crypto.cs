// Stand-in for the maker's Eu.Dedalus.MilleCommons.Utility: Crypto encrypts log text for the current
// user (DPAPI through ProtectedData, base64 out); MilleUtilsExtensionMethods serializes an object
// to XML, and for a type that XmlSerializer can't take (a WebResponse) writes its readable
// properties instead of throwing.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Eu.Dedalus.MilleCommons.Utility
{
    public static class Crypto
    {
        public static string EncryptText(string text)
        {
            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(text ?? ""), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(data);
        }
    }

    public static class MilleUtilsExtensionMethods
    {
        public static string Serialize<T>(T value, bool indent, XmlSerializerNamespaces namespaces)
        {
            StringWriter writer = new StringWriter();
            try
            {
                new XmlSerializer(typeof(T)).Serialize(writer, value, namespaces);
                return writer.ToString();
            }
            catch (InvalidOperationException)
            {
                writer = new StringWriter();
                using (XmlWriter xml = XmlWriter.Create(writer, new XmlWriterSettings { Indent = indent }))
                {
                    xml.WriteStartElement(typeof(T).Name);
                    foreach (var property in value.GetType().GetProperties())
                    {
                        if (property.GetIndexParameters().Length > 0) continue;
                        object v;
                        try { v = property.GetValue(value, null); }
                        catch (Exception) { continue; }
                        xml.WriteElementString(property.Name, Convert.ToString(v));
                    }
                    xml.WriteEndElement();
                }
                return writer.ToString();
            }
        }
    }
}

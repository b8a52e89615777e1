// Stand-in for the maker's Eu.Dedalus.MilleCommons.Beans: a queue entry's parameters, written as
// <parameter name="...">value</parameter> one after another, and a professional's host id.
using System.Collections.Generic;
using System.Xml;

namespace Eu.Dedalus.MilleCommons.Beans
{
    public class QueueParameter
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public static class QueueParameterExtensionMethods
    {
        public static Dictionary<string, QueueParameter> DecodeParameters(string text)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<parameters>" + text + "</parameters>");
            Dictionary<string, QueueParameter> parameters = new Dictionary<string, QueueParameter>();
            foreach (XmlElement p in doc.DocumentElement.SelectNodes("parameter"))
                parameters[p.GetAttribute("name")] = new QueueParameter { Name = p.GetAttribute("name"), Value = p.InnerText };
            return parameters;
        }
    }
}

namespace Eu.Dedalus.MilleCommons.Beans.Beans
{
    public class IdMwUser
    {
        public string IdEsa { get; set; }

        public static IdMwUser GetIdMw(string id)
        {
            return new IdMwUser { IdEsa = id };
        }
    }
}

// Stand-in for the maker's TraceExtension: a SOAP extension that keeps the XML of the last request
// sent and the last answer received (XmlRequest, XmlResponse), for the callers' exchange logs.
using System;
using System.IO;
using System.Web.Services.Protocols;
using System.Xml;

namespace TraceExtension
{
    [AttributeUsage(AttributeTargets.Method)]
    public class TraceExtensionAttribute : SoapExtensionAttribute
    {
        public override Type ExtensionType
        {
            get { return typeof(TraceExtension); }
        }

        public override int Priority { get; set; }
    }

    public class TraceExtension : SoapExtension
    {
        private Stream oldStream;
        private Stream newStream;

        public static XmlDocument XmlRequest { get; private set; }
        public static XmlDocument XmlResponse { get; private set; }

        public override Stream ChainStream(Stream stream)
        {
            oldStream = stream;
            newStream = new MemoryStream();
            return newStream;
        }

        public override object GetInitializer(LogicalMethodInfo methodInfo, SoapExtensionAttribute attribute)
        {
            return null;
        }

        public override object GetInitializer(Type serviceType)
        {
            return null;
        }

        public override void Initialize(object initializer)
        {
        }

        public override void ProcessMessage(SoapMessage message)
        {
            if (message.Stage == SoapMessageStage.AfterSerialize)
            {
                XmlRequest = Load(newStream);
                XmlResponse = null;
                newStream.Position = 0;
                newStream.CopyTo(oldStream);
            }
            else if (message.Stage == SoapMessageStage.BeforeDeserialize)
            {
                oldStream.CopyTo(newStream);
                XmlResponse = Load(newStream);
                newStream.Position = 0;
            }
        }

        private static XmlDocument Load(Stream stream)
        {
            stream.Position = 0;
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.Load(new StreamReader(stream));
            }
            catch (XmlException)
            {
                return null;
            }
            return doc;
        }
    }
}

// Stand-in for the host's Millennium.Log: AddToLogger makes a log4net repository of that name,
// configured from the file named when it exists; LoggerObject is one logged exchange.
using System.IO;
using System.Linq;
using log4net;
using log4net.Config;
using log4net.Repository;

namespace Millennium.Log
{
    public static class LoggerManager
    {
        private static readonly object sync = new object();

        public static void AddToLogger(string repositoryName, FileInfo configFile)
        {
            lock (sync)
            {
                if (LogManager.GetAllRepositories().Any(r => r.Name == repositoryName))
                    return;
                ILoggerRepository repository = LogManager.CreateRepository(repositoryName);
                if (configFile != null && configFile.Exists)
                    XmlConfigurator.Configure(repository, configFile);
            }
        }
    }
}

namespace Millennium.Log
{
    /// <summary>One exchange for the batch logs: the XML with the doctor and the region.</summary>
    public class LoggerObject
    {
        public LoggerObject(string xml, string cfMedico, string codRegione)
        {
            Xml = xml;
            CfMedico = cfMedico;
            CodRegione = codRegione;
        }

        public string Xml { get; }
        public string CfMedico { get; }
        public string CodRegione { get; }

        public override string ToString()
        {
            return CfMedico + " " + CodRegione + " " + Xml;
        }
    }
}

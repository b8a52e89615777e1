// Stand-in for the host's Millennium.Log: AddToLogger makes a log4net repository of that name,
// configured from the file named when it exists.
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

// Stand-in for the host's DAO.Millewin.ManagerProxy: the host's properties, certificates, debug log
// and forced-exchange files. Properties hold what a test or the example sets; certificates are files
// under the program's folder or entries of the certificate stores; the debug log goes to log4net; the
// forced-exchange lookup answers nothing, so every call reaches the network.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using DAO.Millewin.DataManager;

namespace DAO.Millewin
{
    public class ManagerProxy
    {
        private static readonly ManagerProxy instance = new ManagerProxy();

        public static ManagerProxy getInstance()
        {
            return instance;
        }

        public PropertiesManager PropertiesManager { get; } = new PropertiesManager();
        public DebugLogManager DebugLogManager { get; } = new DebugLogManager();
        public DebugMessageManager DebugMessageManager { get; } = new DebugMessageManager();
        public CertManager CertManager { get; } = new CertManager();
    }
}

namespace DAO.Millewin.DataManager
{

    public class PropertiesManager
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        /// <summary>Sets a property as the host's configuration would hold it (region-independent).</summary>
        public void Set(string section, string key, object value)
        {
            values[section + "|" + key] = value;
        }

        public object getResourceForRegion(string section, string key, string region)
        {
            object value;
            return values.TryGetValue(section + "|" + key, out value) ? value : null;
        }

        public object getResourceForNation(string section, string key)
        {
            return getResourceForRegion(section, key, null);
        }
    }

    public class DebugLogManager
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(DebugLogManager));

        public void LogRequest(string message, string module, string service, string detail, bool crypt)
        {
            log.Debug(module + " " + service + " request: " + message);
        }

        public void LogResponse(string message, string module, string service, string detail, bool crypt)
        {
            log.Debug(module + " " + service + " response: " + message);
        }
    }

    public class DebugMessageManager
    {
        public string GetForcedExchangeFile(string module, string method, bool request)
        {
            return null;
        }
    }

    public class CertManager
    {
        /// <summary>A certificate file of the region's resources (a path under the program's folder); null when absent.</summary>
        public X509Certificate2 getResourceForRegion(string path, string region)
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path.Replace('\\', Path.DirectorySeparatorChar));
            return File.Exists(file) ? new X509Certificate2(file) : null;
        }

        /// <summary>A certificate by serial number, from the LocalMachine store when localMachine, else CurrentUser.</summary>
        public X509Certificate2 getResourceFromStore(string serialNumber, bool localMachine)
        {
            X509Store store = new X509Store(StoreName.My, localMachine ? StoreLocation.LocalMachine : StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                X509Certificate2Collection found = store.Certificates.Find(X509FindType.FindBySerialNumber, serialNumber, false);
                return found.Count > 0 ? found[0] : null;
            }
            finally
            {
                store.Close();
            }
        }
    }
}

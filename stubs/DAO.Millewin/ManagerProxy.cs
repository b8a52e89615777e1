// Stand-in for the host's DAO.Millewin.ManagerProxy: the host's properties, certificates, debug log
// and forced-exchange files. Properties hold what a test or the example sets; the debug log goes to
// log4net; the forced-exchange lookup answers nothing, so every call reaches the network.
using System.Collections.Generic;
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
}

using System;
using System.IO;
using DAO.Millewin;
using Millennium.Security.SmartcardLibrary;
using Stubs;
using Xunit;

// The stand-ins keep static state (properties, the virtual card, the registry): no parallel tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Starts the replacement regional services and sets the host up as it is before a job.</summary>
    public abstract class HostTest : IDisposable
    {
        protected const string Medico = "RSSMRA70A01H501S";
        protected const string Bianchi = "BNCGNN80A41H501U";
        protected const string Verdi = "VRDLGU52C15L219X";
        protected readonly RegionServer server = new RegionServer();
        protected static readonly string ConfigDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CONFIG");

        protected HostTest()
        {
            if (Directory.Exists(ConfigDir)) Directory.Delete(ConfigDir, true);
            SmartcardManager.GetManager().CardInserted = true;
            ManagerProxy.getInstance().PropertiesManager.Set("NRE_WEBSERVICE_URL", "", server.UrlOf("https://apimed.regione.tornerix.it/InvioEventiGestioneNreMMG/v1"));
        }

        public virtual void Dispose()
        {
            server.Dispose();
        }
    }
}

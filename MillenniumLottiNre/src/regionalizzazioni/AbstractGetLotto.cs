/*
 * Base for the regional lot clients: subclasses implement PrendiLotto, and this constructor
 * registers a log configuration and picks the loggers. Both logger fields are static, so every
 * construction reassigns them for all instances.
 */
using Millennium.Log;
using System;
using System.IO;
using log4net;
using Millennium.LottiNre.RichiestaLottoServiceReference;
using TraceExtension;

using System.Net.Security;
using System.Security.Cryptography.X509Certificates;


namespace Millennium.LottiNre.regionalizzazioni
{
    public abstract class AbstractGetLotto : IGetLotto
    {
        protected static ILog logger;
        protected static ILog loggerRequest;
        public AbstractGetLotto(bool isNRC = false)
        {
            string logFileName = (isNRC ? "LottiNRC" : "LottiNRE");
            // With isNRC the file read is logCfg\LottiNRC.log.xml under the application base
            // directory, otherwise logCfg\LottiNRE.log.xml. Both loggers below come from the
            // repository registered under that same name.
            string logFilePath = Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logCfg"), logFileName + ".log.xml");
            LoggerManager.AddToLogger(logFileName, new FileInfo(logFilePath));
            logger = LogManager.GetLogger(logFileName, "LottiLogger");
            loggerRequest = LogManager.GetLogger(logFileName, (isNRC ? "LottiNrcLogger" : "LottiSacLogger"));
        }
        public abstract LottoRicevutaNRE PrendiLotto(string cfMedico, string codRegione, string identificativoLotto, string user, string pwd, string ProxyServer = "", string ProxyUsername = "", string ProxyPassword = "");

    }
}

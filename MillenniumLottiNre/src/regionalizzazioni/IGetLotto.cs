/*
 * Declares one operation that takes doctor, region, lot identifier and credentials and returns a
 * LottoRicevutaNRE.
 */
using Millennium.LottiNre.RichiestaLottoServiceReference;

namespace Millennium.LottiNre.regionalizzazioni
{
    public interface IGetLotto
    {
        /// <summary>
        /// Proxy arguments default to empty strings, so callers can omit all three.
        /// </summary>
        LottoRicevutaNRE PrendiLotto(string cfMedico, string codRegione, string identificativoLotto, string user, string pwd, string ProxyServer = "", string ProxyUsername = "", string ProxyPassword = "");
    }
}

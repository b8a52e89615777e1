/*
 * Tests the NRE batch manager against the test server's batch service. Batches are fetched per
 * region and type or added by hand, stored under a fresh temporary folder, listed while valid,
 * handed out one number at a time, reported as XML and deleted. Refusals come back as
 * LottiNreException codes. The constructor points every regional batch URL setting at the test
 * server and clears the active projects setting, because property values outlive a test and that
 * setting changes the error texts.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using DAO.Millewin;
using DAO.Millewin.DataManager;
using Millennium.LottiNre;
using Xunit;

namespace Tests
{
    public class LottiNreManagerTests : HostTest
    {
        /// <summary>
        /// Credentials the test server accepts; the refusal test swaps in other user names and
        /// passwords to get each error code.
        /// </summary>
        private const string User = "LOTTIUSR";
        private const string Pwd = "Segreta1";
        /// <summary>
        /// A unique folder for each test instance, so batches stored by one test are not seen by
        /// another.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly LottiNreManager manager;
        private readonly string lottiUrl;

        public LottiNreManagerTests()
        {
            Directory.CreateDirectory(dir);
            // An empty store name; the named-store test builds its manager with "NRC" instead.
            manager = new LottiNreManager("", dir);
            lottiUrl = server.UrlOf("https://mirservice.sanita.finanze.it/ricettaElettronicaServicesWeb/services/nreRichiestaLottoPort");
            PropertiesManager properties = ManagerProxy.getInstance().PropertiesManager;
            // All five regional URL keys get the same address, so each region's client reaches the
            // test server unless a test overrides one.
            foreach (string key in new[] { "sac_nre_url", "SIRPE_url_lotti_nre", "SAL_url_RecuperoLotti", "BOLZANO_NRE_url", "UMBRIA_NRE_url" })
                properties.Set("mw_gate", key, lottiUrl);
            // Reset to null because GetInfoErrore_BolzanoTexts sets it, and the value would
            // otherwise carry into later tests.
            properties.Set("mw_gate", "DEMAT_lista_progetti_attivi", null);
        }

        public override void Dispose()
        {
            // base.Dispose stops the test server before the folder is removed.
            base.Dispose();
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Returns the caught exception so the caller can check its Code or Message.
        /// </summary>
        private LottiNreException Refused(Action action)
        {
            return Assert.Throws<LottiNreException>(action);
        }

        [Fact]
        public void PrendiLottoSAC_FetchesAndStoresTheBatch()
        {
            manager.PrendiLottoSAC(Medico, "120", "1", null, User, Pwd, null, false);

            Lotto lotto = manager.GetListaLottiValidi(Medico).Single();
            Assert.Equal("120", lotto.CodRegione);
            Assert.Equal("B2", lotto.CodRagLotto);
            Assert.Equal("000001", lotto.CodLotto);
            Assert.Equal(1000, lotto.TotNre);
            // The expected NRE is region, grouping, type and code followed by a three-digit
            // counter: 120 + B2 + 1 + 000001 + 000.
            Assert.Equal("120B21000001000", lotto.Nre);
        }
    
        [Fact]
        public void PrendiLottoSAC_RegionalClients()
        {
            manager.PrendiLottoSAC(Medico, "010", "0", null, User, Pwd, null, false);
            // The request asks for type "0", yet the stored batch reports IdentificativoLotto "1".
            Assert.Equal("1", manager.GetListaLottiValidi(Medico).Single().IdentificativoLotto);

            manager.PrendiLottoSAC(Medico, "070", "1", null, User, Pwd, null, false);
            Assert.Equal("070", manager.GetListaLottiValidi(Medico).Last().CodRegione);

            manager.PrendiLottoSAC(Medico, "100", "1", null, User, Pwd, null, false);
            // Region 100 returns ten batches in one call, each with a seven-character code.
            Lotto[] umbria = manager.GetListaLottiValidi(Medico).Where(l => l.CodRegione == "100").ToArray();
            Assert.Equal(10, umbria.Length);
            Assert.All(umbria, l => Assert.Equal(7, l.CodLotto.Length));

            // A region with no client fails with a plain Exception, not a LottiNreException.
            Assert.Equal("Regione non gestita", Assert.Throws<Exception>(() => manager.PrendiLottoSAC(Medico, "090", "1", null, User, Pwd, null, false)).Message);
        }

        [Fact]
        public void PrendiLottoSAC_RegionalClientsUnderANamedStore()
        {
            // Log repositories last as long as their AppDomain: a new one holds only what the named store makes.
            foreach (string regione in new[] { "010", "070" })
            {
                // Each region runs in its own AppDomain with the host's setup. Statics such as the
                // properties manager exist once per domain, so the callback has to set the URLs
                // again.
                AppDomain domain = AppDomain.CreateDomain("NamedStore" + regione, null, AppDomain.CurrentDomain.SetupInformation);
                try
                {
                    // Inputs travel through SetData because the callback takes no arguments and
                    // runs in the other domain; the result comes back through GetData.
                    domain.SetData("url", lottiUrl);
                    domain.SetData("dir", Path.Combine(dir, regione));
                    domain.SetData("regione", regione);
                    domain.DoCallBack(NamedStoreFetchesABatch);
                    Assert.Equal(regione, (string)domain.GetData("lotto"));
                }
                finally
                {
                    // Unloading in finally discards the domain and its state even when the
                    // assertion fails.
                    AppDomain.Unload(domain);
                }
            }
        }

        /// <summary>
        /// Runs inside the new domain through DoCallBack. It reads its inputs from domain data,
        /// fetches one batch with a manager named "NRC", and writes back that batch's region.
        /// </summary>
        private static void NamedStoreFetchesABatch()
        {
            AppDomain domain = AppDomain.CurrentDomain;
            string regione = (string)domain.GetData("regione");
            // Only these two URL keys are set here, since none of the constructor's settings exist
            // in the new domain.
            foreach (string key in new[] { "SIRPE_url_lotti_nre", "SAL_url_RecuperoLotti" })
                ManagerProxy.getInstance().PropertiesManager.Set("mw_gate", key, (string)domain.GetData("url"));
            Directory.CreateDirectory((string)domain.GetData("dir"));
            LottiNreManager named = new LottiNreManager("NRC", (string)domain.GetData("dir"));
            named.PrendiLottoSAC(Medico, regione, "1", null, User, Pwd, null, false);
            domain.SetData("lotto", named.GetListaLottiValidi(Medico).Single().CodRegione);
        }

        [Fact]
        public void PrendiLottoSAC_UrlFromArgumentOrSetting()
        {
            PropertiesManager properties = ManagerProxy.getInstance().PropertiesManager;
            // An address nobody listens on, so any call that takes its URL from this setting
            // fails.
            properties.Set("mw_gate", "BOLZANO_NRE_url", "http://127.0.0.1:1/nessuno");
            manager.PrendiLottoSAC(Medico, "041", "1", lottiUrl, User, Pwd, null, false);
            // The same call without an explicit URL falls back to the unreachable setting and is
            // refused with code -8.
            Assert.Equal(-8, Refused(() => manager.PrendiLottoSAC(Medico, "041", "1", null, User, Pwd, null, false)).Code);

            // For region 050 this succeeds despite the unreachable argument, so the address comes
            // from sac_nre_url, which still points at the test server.
            manager.PrendiLottoSAC(Medico, "050", "3", "http://127.0.0.1:1/nessuno", User, Pwd, null, false);
            properties.Set("mw_gate", "sac_nre_url", "http://127.0.0.1:1/nessuno");
            // Now sac_nre_url is unreachable, and the call still succeeds with the last flag true,
            // so in that case the argument is used.
            manager.PrendiLottoSAC(Medico, "050", "3", lottiUrl, User, Pwd, null, true);
            // One batch from 041 and one from each of the two 050 calls: three in all.
            Assert.Equal(3, manager.GetListaLottiValidi(Medico).Count);
        }

        [Fact]
        public void PrendiLottoSAC_RefusalsAndTheirCodes()
        {
            // Each bad credential maps to its own code: a wrong password, the user SCADUTO and the
            // user NESSUNO.
            Assert.Equal(LottiNreManager.LOTTI_ERR_SERV_CRED_NOT_VALID, Refused(() => manager.PrendiLottoSAC(Medico, "120", "1", null, User, "Sbagliata", null, false)).Code);
            Assert.Equal(LottiNreManager.LOTTI_ERR_SERV_PASSW_EXPIRED, Refused(() => manager.PrendiLottoSAC(Medico, "120", "1", null, "SCADUTO", "Vecchia1", null, false)).Code);
            Assert.Equal(LottiNreManager.LOTTI_ERR_SERV_USER_INVALID, Refused(() => manager.PrendiLottoSAC(Medico, "120", "1", null, "NESSUNO", Pwd, null, false)).Code);
            // Type "4" cannot be fetched, although AggiungiLotto accepts it by hand.
            Assert.Contains("Tipo lotto non gestito", Refused(() => manager.PrendiLottoSAC(Medico, "120", "4", null, User, Pwd, null, false)).Message);
            // Region 010 reports bad credentials as a plain Exception rather than a coded
            // LottiNreException.
            Assert.Contains("Credenziali non valide", Assert.Throws<Exception>(() => manager.PrendiLottoSAC(Medico, "010", "1", null, User, "Sbagliata", null, false)).Message);

            // With the server stopped, the next two codes must be decided before any request goes
            // out.
            server.Dispose();
            Assert.Equal(LottiNreManager.LOTTI_ERR_BLOCK_CRED, Refused(() => manager.PrendiLottoSAC(Medico, "120", "1", null, User, "_BLOCKED", null, false)).Code);
            Assert.Equal(LottiNreManager.LOTTI_ERR_DATI_KO, Refused(() => manager.PrendiLottoSAC(Medico, "120", "1", null, User, "", null, false)).Code);
            // None of the refused calls stored a batch.
            Assert.Empty(manager.GetListaLottiValidi(Medico));
        }

        [Fact]
        public void AggiungiLotto_ChecksTheBatchAndItsRange()
        {
            // The counter range 10 to 19 gives TotNre 10, and the NRE ends with the first number
            // padded to three digits, "010".
            manager.AggiungiLotto(Medico, DateTime.Now, "120", "B2", "1", "000123", 10, 19);
            Lotto lotto = manager.GetListaLottiValidi(Medico).Single();
            Assert.Equal(10, lotto.TotNre);
            Assert.Equal("120B21000123010", lotto.Nre);

            // A five-character code for type 1 and a two-character region are both rejected as bad
            // data.
            Assert.Equal(LottiNreManager.LOTTI_ERR_DATI_KO, Refused(() => manager.AggiungiLotto(Medico, DateTime.Now, "120", "B2", "1", "00123", 0, 0)).Code);
            Assert.Equal(LottiNreManager.LOTTI_ERR_DATI_KO, Refused(() => manager.AggiungiLotto(Medico, DateTime.Now, "12", "B2", "1", "000123", 0, 0)).Code);
            // Each maximum is one digit too wide for the counter that is left after the code: 1000
            // with a six-character code, 10000 with five, 100000 with four.
            Assert.Equal(LottiNreManager.LOTTI_ERR_MINMAX_KO, Refused(() => manager.AggiungiLotto(Medico, DateTime.Now, "120", "B2", "1", "000124", 0, 1000)).Code);
            Assert.Equal(LottiNreManager.LOTTI_ERR_MINMAX_KO, Refused(() => manager.AggiungiLotto(Medico, DateTime.Now, "120", "B2", "2", "00124", 0, 10000)).Code);
            Assert.Equal(LottiNreManager.LOTTI_ERR_MINMAX_KO, Refused(() => manager.AggiungiLotto(Medico, DateTime.Now, "120", "B2", "3", "0124", 0, 100000)).Code);

            // Type 4 is accepted with an empty code and no range; its NRE is the prefix and the
            // type followed by nine zeros.
            manager.AggiungiLotto(Medico, DateTime.Now, "120", "B2", "4", "", 0, 0);
            Assert.Equal("120B24000000000", manager.GetListaLottiValidi(Medico).Single(l => l.IdentificativoLotto == "4").Nre);
        }

        [Fact]
        public void DammiNre_CacheFirstThenTheBatchesInOrder()
        {
            // The type 1 batch is dated a minute earlier and holds 998 and 999. The type 0 batch
            // has a seven-character code and a two-digit counter.
            manager.AggiungiLotto(Medico, DateTime.Now.AddMinutes(-1), "120", "B2", "1", "000001", 998, 999);
            manager.AggiungiLotto(Medico, DateTime.Now, "120", "B2", "0", "0000002", 0, 0);
            // The same cached NRE is added twice but handed out only once.
            manager.AggiungiNreToCache(Medico, DateTime.Now, "120B20000009999");
            manager.AggiungiNreToCache(Medico, DateTime.Now, "120B20000009999");

            string[] nre = Enumerable.Range(0, 5).Select(i => manager.DammiNre(Medico)).ToArray();

            // The order traced: the cached number first, then 998 and 999 from the older batch,
            // then counters 00 and 01 from the type 0 batch.
            Assert.Equal(new[] { "120B20000009999", "120B21000001998", "120B21000001999", "120B20000000200", "120B20000000201" }, nre);
            // The drained older batch is no longer listed as valid.
            Assert.Single(manager.GetListaLottiValidi(Medico));
            // A doctor with no stored data gets the SQL error code.
            Assert.Equal(LottiNreManager.LOTTI_ERR_SQL, Refused(() => manager.DammiNre("ZZZZZZ00A00Z000Z")).Code);
        }

        [Fact]
        public void AggiungiLottoTrust_AddsAConsumedBatchOnce()
        {
            manager.AggiungiLottoTrust(Medico, DateTime.Now, "120", "B2", "1", "000007", 0, 999, 1000, 1000, 1000, "");
            // The second identical call must neither fail nor list the doctor twice in
            // GetListaCodiciFiscali.
            manager.AggiungiLottoTrust(Medico, DateTime.Now, "120", "B2", "1", "000007", 0, 999, 1000, 1000, 1000, "");

            Assert.True(manager.EsisteLotto(Medico, "120", "B2", "1", "000007", 0));
            // The batch exists but is not among the valid ones.
            Assert.Empty(manager.GetListaLottiValidi(Medico));
            Assert.Equal(new[] { Medico }, manager.GetListaCodiciFiscali());
        }

        [Fact]
        public void GetInfoLotto_ReportsEveryBatch()
        {
            manager.AggiungiLotto(Medico, new DateTime(2026, 1, 2, 15, 4, 5), "120", "B2", "1", "000001", 998, 999);
            // One number is taken from a batch holding 998 and 999, so one remains and erogati is
            // 1.
            manager.DammiNre(Medico);

            InfoLotto info = manager.GetInfoLotto(Medico);

            Assert.Equal(1, info.Rimaste);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(info.Xml);
            // Selects the valid batch under the user element keyed by the doctor's fiscal code.
            XmlNode lotto = doc.SelectSingleNode("/utente[@CF='" + Medico + "']/lotto[@valido='true']");
            Assert.Equal("120", lotto["regione"].InnerText);
            Assert.Equal("000001", lotto["codice"].InnerText);
            Assert.Equal("1", lotto["erogati"].InnerText);
            // NRE shows the next number to issue, 999, not the one just handed out.
            Assert.Equal("120B21000001999", lotto["NRE"].InnerText);
        }

        [Fact]
        public void EliminaLotto_DeletesOrRefusesAnUnknownBatch()
        {
            manager.AggiungiLotto(Medico, DateTime.Now, "120", "B2", "1", "000001", 0, 0);

            manager.EliminaLotto(Medico, "120", "B2", "1", "000001");

            Assert.False(manager.EsisteLotto(Medico, "120", "B2", "1", "000001", 0));
            // Deleting the same batch a second time is refused with LOTTI_ERR_NOT_FOUND.
            Assert.Equal(LottiNreManager.LOTTI_ERR_NOT_FOUND, Refused(() => manager.EliminaLotto(Medico, "120", "B2", "1", "000001")).Code);
        }

        [Fact]
        public void GetInfoErrore_BolzanoTexts()
        {
            // With no active projects set, the expired-password text is the plain constant.
            Assert.Equal(LottiNreManager.MSG_SERV_PASSW_EXPIRED, LottiNreManager.GetInfoErrore(LottiNreManager.LOTTI_ERR_SERV_PASSW_EXPIRED));
            // Listing Bolzano among the active projects switches to the Bolzano-specific text.
            ManagerProxy.getInstance().PropertiesManager.Set("mw_gate", "DEMAT_lista_progetti_attivi", "DEMAT|Bolzano");
            Assert.StartsWith("Password DEMAT BOLZANO scaduta", LottiNreManager.GetInfoErrore(LottiNreManager.LOTTI_ERR_SERV_PASSW_EXPIRED));
        }
    }
}

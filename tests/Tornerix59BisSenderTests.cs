/*
 * Checks the 59-bis flow sender. Each patient's visits, admissions and PPIPs become flows posted
 * to the test server, which records their fields in Flussi59Bis. The constructor points the
 * anagrafica and flow URLs at the server, maps IdEsa 101 to a private id, and answers the card PIN
 * prompt in advance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Beans;
using CalreMex;
using LACN;
using Millennium.Millewin.Contract;
using Millennium.Security;
using Millennium.Security.SmartcardLibrary;
using Xunit;

namespace Tests
{
    public class Tornerix59BisSenderTests : HostTest
    {
        private readonly Millewin millewin = new Millewin();
        /// <summary>
        /// A fixed timestamp, so the expected ticks and erogation id are exact.
        /// </summary>
        private static readonly DateTime Data = new DateTime(2025, 5, 4, 9, 30, 15);

        public Tornerix59BisSenderTests()
        {
            millewin.Opzioni[@"Risorsa|mw_gate\TORNERIX\url_anagrafica"] = server.UrlOf(TornerixManager.URL_ANAGRAFICA);
            millewin.Opzioni[@"Risorsa|mw_gate\TORNERIX\url_flussi59bis"] = server.UrlOf(TornerixManager.URL_FLUSSI59BIS);
            millewin.IdPrivati["tornerix|101"] = "TX0000101";
            UserAtKeyboard.AnswerPin(CertificateManager.CardPin);
        }

        private void Send(string medico, params Assistito59Bis[] assistiti)
        {
            new Tornerix59BisSender().send(assistiti.ToList(), new User { CodiceFiscale = medico }, millewin);
        }

        [Fact]
        public void Send_OneFlowPerActivity()
        {
            Assistito59Bis a = new Assistito59Bis { CodiceFiscale = HostTest.Bianchi };
            a.IdMw.IdEsa = "101";
            // One visit for each Tipologia value.
            foreach (Tipologia t in Enum.GetValues(typeof(Tipologia)))
                a.Visite.Add(new Visita { DataEffettuazione = Data, Tipologia = t });
            a.Ricoveri.Add(new Ricovero { DataEffettuazione = Data });
            a.Ppips.Add(new PPIP { DataEffettuazione = Data, Codice = "ModelloA" });
            // Two PPIP codes that differ only in case.
            a.Ppips.Add(new PPIP { DataEffettuazione = Data, Codice = "modelloa" });

            Send(Medico, a);

            // The six visit types yield five query names, two of them Amb. The two case variants
            // of ModelloA give a single Ppip flow.
            Assert.Equal(new[] { "Prelievo", "Ps", "AmbRadiologica", "AmbVisiva", "Amb", "Amb", "Ricovero", "Ppip_ModelloA_" }, server.Flussi59Bis.Select(f => f["tipoquery"]));
            Assert.All(server.Flussi59Bis, f =>
            {
                // Every flow carries the structure id for Medico, the private id mapped from IdEsa
                // 101, the year, the timestamp's ticks as the prescription id, and the timestamp
                // formatted as yyyyMMddHHmmss as the erogation id.
                Assert.Equal("STR0900042", f["idstruttura"]);
                Assert.Equal("TX0000101", f["idassistito"]);
                Assert.Equal("2025", f["annoreferenza"]);
                Assert.Equal(Data.Ticks.ToString(), f["idprescrizione"]);
                Assert.Equal("20250504093015", f["iderogazione"]);
            });
        }

        [Fact]
        public void Send_PatientIdFromFiscalCodeOrNone()
        {
            Assistito59Bis byCf = new Assistito59Bis { CodiceFiscale = HostTest.Verdi };
            byCf.Ricoveri.Add(new Ricovero { DataEffettuazione = Data });
            Assistito59Bis none = new Assistito59Bis();
            none.Ricoveri.Add(new Ricovero { DataEffettuazione = Data });

            Send(Medico, byCf, none);

            // The Verdi patient has no IdEsa, so its id is obtained by fiscal code. A patient
            // without a fiscal code is sent with an empty id.
            Assert.Equal(new[] { "TX0000102", "" }, server.Flussi59Bis.Select(f => f["idassistito"]));
        }

        [Fact]
        public void Send_UnknownDoctorSendsNothing()
        {
            Assistito59Bis a = new Assistito59Bis { CodiceFiscale = HostTest.Verdi };
            a.Ricoveri.Add(new Ricovero { DataEffettuazione = Data });

            // A doctor without a structure code makes send fail before any flow is posted.
            Exception e = Assert.Throws<Exception>(() => Send("ZZZZZZ00A00Z000Z", a));
            Assert.Contains("codice struttura", e.Message);
            Assert.Empty(server.Flussi59Bis);
        }
    }
}

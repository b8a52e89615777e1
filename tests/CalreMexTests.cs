/*
 * Each test calls one of the services of CalreMex or TornerixManager against the local replacement
 * server that the inherited server field holds, reached by turning each service's default URL into
 * a local one with UrlOf. The tests then check the returned text against the data the server
 * answers from. Errors are looked for in two ways: by the text the call returns, or by the
 * exception it throws. The smart card tests instead change the card state through SmartcardManager
 * and the files in ConfigDir.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using CalreMex;
using Millennium.Security.SmartcardLibrary;
using Xunit;

namespace Tests
{
    public class CalreMexTests : HostTest
    {
        private readonly CalreMex.CalreMex com = new CalreMex.CalreMex();

        private string Url(string defaultUrl) => server.UrlOf(defaultUrl);

        /// <summary>
        /// Start and end dates may be null, and the doctor defaults to the inherited Medico.
        /// </summary>
        private string Lista(string dal, string al, StatoPazienti stato, string medico = Medico)
        {
            return com.GetListaPazienti(medico, dal, al, stato, Url(TornerixManager.URL_LISTAPAZIENTI), false, 10, null, null, null);
        }

        private string Anagrafica(string cf, string sesso)
        {
            return com.GetAnagraficaPaziente(Medico, cf, sesso, Url(TornerixManager.URL_ANAGRAFICA), false, 10, null, null, null);
        }

        private string Nre(string medico, string tipo)
        {
            // The url given points nowhere, yet the tests below expect an NRE made by the local
            // server, so this call must reach that server some other way.
            return com.GetNre(medico, tipo, "http://unused", false, 10, null, null, null);
        }

        [Fact]
        public void ReaderAndCard_SendFailsWhenTheCardIsOut()
        {
            Assert.Equal(1, com.ContaLettori);
            Assert.True(com.CardPresent);

            TornerixManager manager = new TornerixManager();
            manager.GetCertificate(Medico, false, out CardData _);
            // A certificate was fetched while the card was in. Taking the card out afterwards must
            // still make the send fail with the card error.
            SmartcardManager.GetManager().CardInserted = false;
            Assert.False(com.CardPresent);
            Exception e = Assert.Throws<Exception>(() => manager.GetListaPazienti(Medico, null, null, StatoPazienti.Scelto, Url(TornerixManager.URL_LISTAPAZIENTI), false, 10, null, null, null, false, null, ""));
            Assert.Contains("nessuna carta trovata", e.Message);

            // After the remembered certificate is cleared, with the card still out, there is
            // nothing left to give, so GetCertificate throws.
            manager.ClearCertificate(Medico);
            e = Assert.Throws<Exception>(() => manager.GetCertificate(Medico, false, out CardData _));
            Assert.Equal("Certificato del medico non disponibile", e.Message);
        }

        [Fact]
        public void GetCertificate_PicksTheCardAndRemembersIt()
        {
            string xml = com.GetCertificate(Medico, false);

            Assert.Contains("<Id>5A17C0DE2026</Id>", xml);
            // The card's Id is saved in ConfigDir under the doctor's code, and a PIN file is made
            // beside it.
            Assert.Equal("5A17C0DE2026", File.ReadAllText(Path.Combine(ConfigDir, Medico + ".xml")));
            Assert.True(File.Exists(Path.Combine(ConfigDir, Medico + "PIN.xml")));
        }

        [Fact]
        public void GetCertificate_EmptyCfAndPinFile()
        {
            // An empty code gives a message as the return value rather than an exception.
            Assert.Equal("Codice fiscale medico necessario per generare il certificato", com.GetCertificate("", false));

            Directory.CreateDirectory(ConfigDir);
            string pinFile = Path.Combine(ConfigDir, Medico + "PIN.xml");
            File.WriteAllText(pinFile, CertificateManager.CardPin);
            Assert.Contains("<Pin>" + CertificateManager.CardPin + "</Pin>", com.GetCertificate(Medico, false));

            // A wrong PIN in the file makes a fresh instance return an empty string and delete the
            // file.
            File.WriteAllText(pinFile, "00000000");
            Assert.Equal("", new CalreMex.CalreMex().GetCertificate(Medico, false));
            Assert.False(File.Exists(pinFile));
        }

        [Fact]
        public void GetListaPazienti_ChosenPatientsOfTheDoctor()
        {
            string lista = Lista(null, null, StatoPazienti.Scelto);

            Assert.Contains("<cf>" + Bianchi + "</cf>", lista);
            Assert.Contains("<cf>" + Verdi + "</cf>", lista);
            // This patient is left out here because the same doctor has them only as revoked (see
            // below).
            Assert.DoesNotContain("NRAPLA90E50F205Z", lista);
        }

        [Fact]
        public void GetListaPazienti_IntervalAndState()
        {
            // The server drops patients chosen before the start date, which is why Verdi stays in
            // and Bianchi goes out.
            string dal2016 = Lista("2016-01-01", null, StatoPazienti.Scelto);
            Assert.Contains(Verdi, dal2016);
            Assert.DoesNotContain(Bianchi, dal2016);

            Assert.Contains("NRAPLA90E50F205Z", Lista(null, null, StatoPazienti.Revocato));
            // The server drops revocations later than the end date, so this revoked patient
            // disappears.
            Assert.DoesNotContain("NRAPLA90E50F205Z", Lista(null, "2022-01-01", StatoPazienti.Revocato));

            // An unknown doctor makes the server fault, and the call returns the fault text.
            Assert.Contains("Medico non riconosciuto", Lista(null, null, StatoPazienti.Scelto, "ZZZZZZ00A00Z000Z"));
        }

        [Fact]
        public void GetAnagraficaPaziente_ByFiscalCodeAndById()
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(Anagrafica(Bianchi, null));
            Assert.Equal("ws.tcen.dedalus.eu", doc.DocumentElement.NamespaceURI);
            Assert.Equal("getAnagraficaPazienteResponse", doc.DocumentElement.LocalName);
            Assert.Equal("TX0000101", doc.DocumentElement.GetAttribute("InternoId"));

            string byId = com.GetAnagraficaPazienteById(Medico, "TX0000102", Url(TornerixManager.URL_ANAGRAFICA), false, 10, null, null, null);
            Assert.Contains("<cf>" + Verdi + "</cf>", byId);
        }

        [Fact]
        public void GetAnagraficaPaziente_SexDoctorAndUnknown()
        {
            Assert.Contains("InternoId=\"TX0000101\"", Anagrafica(Bianchi, "F"));
            // The server matches the sex attribute exactly, so "M" finds no one and the answer is
            // a fault.
            Assert.Contains("Fault", Anagrafica(Bianchi, "M"));
            // The server looks the code up among doctors as well as patients, so the doctor's own
            // code is found too.
            Assert.Contains("InternoId=\"STR0900042\"", Anagrafica(Medico, null));
            Assert.Contains("Fault", Anagrafica("ZZZZZZ00A00Z000Z", null));
        }

        [Fact]
        public void GetEsenzioniPaziente_ListsTheExemptions()
        {
            Assert.Contains("codice=\"048\"", com.GetEsenzioniPaziente(Medico, Bianchi, Url(TornerixManager.URL_ESENZIONI), false, 10, null, null, null));
            // The server faults for an unknown patient, and this call turns that into an empty
            // string.
            Assert.Equal("", com.GetEsenzioniPaziente(Medico, "ZZZZZZ00A00Z000Z", Url(TornerixManager.URL_ESENZIONI), false, 10, null, null, null));
        }

        [Fact]
        public void GetNre_AssignsTheNextNumberAndListsIt()
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(Nre(Medico, "AL"));
            string nre = doc.SelectSingleNode("//*[local-name()='invioEventiSmmgRispostaItem']").InnerText;
            // The server builds 15 characters: region, grouping and type (six characters), then
            // the doctor's pack, then a count per prefix starting at 1.
            Assert.Equal(15, nre.Length);
            Assert.StartsWith("090A11", nre);

            NrePacchetto p = new TornerixManager().GetListaNreAssegnati(Medico, null, false, 10, null, null, null, false, null, "").Single();
            // The listed pack split into its parts must join back into exactly the NRE just
            // assigned.
            Assert.Equal(nre, p.CodRegione + p.CodRagPacchetto + p.IdentificativoPacchetto + p.CodPacchetto + p.PrimoNrePacchetto);
        }

        [Fact]
        public void GetNre_TypeFourPackAndUnknownDoctor()
        {
            // For type 4 the server pads the pack to five characters, giving "00042". The prefix
            // is then 6 + 5 = 11 characters, so the count takes 15 - 11 = 4 digits, giving "0001".
            Nre(Medico, "DM");
            NrePacchetto p = new TornerixManager().GetListaNreAssegnati(Medico, null, false, 10, null, null, null, false, null, "").Single();
            Assert.Equal("4", p.IdentificativoPacchetto);
            Assert.Equal("00042", p.CodPacchetto);
            Assert.Equal("0001", p.PrimoNrePacchetto);

            Assert.Contains("Medico non riconosciuto", Nre("ZZZZZZ00A00Z000Z", "AL"));
        }

        [Fact]
        public void InviaPatientSummary_IsKeptAndAcknowledged()
        {
            string ack = com.InviaPatientSummary(Medico, "<ClinicalDocument>" + Bianchi + "</ClinicalDocument>", Url(TornerixManager.URL_PATSUM), false, 10, null, null, null);

            // Single requires that this call stored exactly one summary, and its key is the id the
            // acknowledgement carries.
            string id = server.PatientSummary.Keys.Single();
            Assert.Contains("<idDocumento>" + id + "</idDocumento>", ack);
            Assert.Contains(Bianchi, server.PatientSummary[id]);
            // Empty content makes the server fault with this text, which the call returns.
            Assert.Contains("Patient summary vuoto", com.InviaPatientSummary(Medico, "", Url(TornerixManager.URL_PATSUM), false, 10, null, null, null));
        }

        [Fact]
        public void GetLibrettoVaccinalePaziente_ListsTheVaccinations()
        {
            string url = Url(TornerixManager.URL_VACCINI_SERVIZIO);
            Assert.Contains("J07BX03", com.GetLibrettoVaccinalePaziente(Medico, Medico, Bianchi, url, false, 10, null, null, null));
            // An unknown patient comes back as the server's fault text rather than an exception.
            Assert.Contains("Assistito non trovato", com.GetLibrettoVaccinalePaziente(Medico, Medico, "ZZZZZZ00A00Z000Z", url, false, 10, null, null, null));
        }
    }
}

// Replacement regional services, continued: the batch service (richiestaLotto) of the national and
// regional NRE systems. It checks the HTTP Basic credentials against the data and assigns the next
// batch of the region and type asked for.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Xml;

namespace Stubs
{
    public partial class RegionServer
    {
        const string LottoRicevuta = "http://lottoricevuta.xsd.nre.mirsac.sanita.finanze.it";

        /// <summary>Batches assigned, by region and type.</summary>
        public Dictionary<string, int> LottiAssegnati { get; } = new Dictionary<string, int>();

        private string RichiestaLotto(NameValueCollection headers, XmlDocument request)
        {
            string[] credenziali = Encoding.UTF8.GetString(Convert.FromBase64String((headers["Authorization"] ?? "Basic ").Substring(6))).Split(new[] { ':' }, 2);
            XmlElement utente = Dati.SelectNodes("/dati/utenteLotti").Cast<XmlElement>().FirstOrDefault(u => u.GetAttribute("user") == credenziali[0]);
            if (utente == null)
                throw new Fault(500, Soap11, "Utente non valido");
            if (credenziali.Length < 2 || utente.GetAttribute("password") != credenziali[1])
                throw new Fault(500, Soap11, "Credenziali invalide");
            if (utente.GetAttribute("scaduta") == "true")
                throw new Fault(500, Soap11, "Password scaduta");

            XmlElement lotti = (XmlElement)Dati.SelectSingleNode("/dati/lotti");
            string regione = Val(request, "CodRegione");
            string tipo = Val(request, "IdentificativoLotto");
            string cf = Val(request, "CFMedico");
            StringBuilder sb = new StringBuilder("<LottoRicevutaNRE xmlns=\"" + LottoRicevuta + "\">");
            if (!lotti.GetAttribute("tipi").Split(' ').Contains(tipo))
                return Envelope(Soap11, sb.Append(Elem("CFMedico", cf) + Elem("CodEsito", "02") + Elem("Esito", "Tipo lotto non gestito: " + tipo) + "</LottoRicevutaNRE>").ToString());
            string chiave = regione + "|" + tipo;
            LottiAssegnati[chiave] = LottiAssegnati.TryGetValue(chiave, out int n) ? n + 1 : 1;
            // The batch code's length goes with the type: 7 digits for type 0 down to 4 for type 3.
            string codLotto = LottiAssegnati[chiave].ToString().PadLeft(7 - int.Parse(tipo), '0');
            sb.Append(Elem("CodRegione", regione) + Elem("CodRagLotto", lotti.GetAttribute("raggruppamento")) + Elem("IdentificativoLotto", tipo) + Elem("CodLotto", codLotto));
            return Envelope(Soap11, sb.Append(Elem("CFMedico", cf) + Elem("CodEsito", "00") + Elem("Esito", "Lotto assegnato") + "</LottoRicevutaNRE>").ToString());
        }
    }
}

/*
 * Declares the dispatch-only COM interface that late-bound clients call by member name at run
 * time. Every method takes cfMedico and askPin and returns a string; all except GetCertificate
 * also take a url, a timeout and three proxy settings.
 */
using System.Runtime.InteropServices;

namespace CalreMex
{
    /// <summary>
    /// ICalreMex COM interface
    /// </summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    interface ICalreMex
    {
        bool Debug { get; set; }
        string Debugdir { get; set; }
        /// <summary>
        /// Read-only, so COM clients can query the reader count but never set it.
        /// </summary>
        int ContaLettori { get; }
        bool CardPresent { get; }
        string GetCertificate(string cfMedico, bool askPin);
        /// <summary>
        /// The date range arrives as plain strings, so nothing in this signature fixes their
        /// format; the StatoPazienti enum crosses COM as its underlying integer.
        /// </summary>
        string GetListaPazienti(string cfMedico, string dataInizio, string dataFine, StatoPazienti stato, string url, bool askPin, int timeout, string proxyServer, string proxyUser, string proxyPassword);
        string GetAnagraficaPaziente(string cfMedico, string cfPaziente, string sessoPaziente, string url, bool askPin, int timeout, string proxyServer, string proxyUser, string proxyPassword);
        string GetAnagraficaPazienteById(string cfMedico, string idPaziente, string url, bool askPin, int timeout, string proxyServer, string proxyUser, string proxyPassword);
        string GetEsenzioniPaziente(string cfMedico, string cfPaziente, string url, bool askPin, int timeout, string proxyServer, string proxyUser, string proxyPassword);
        string GetNre(string cfMedico, string tipo, string url, bool askPin, int timeout, string proxyServer, string proxyUser, string proxyPassword);
        string InviaPatientSummary(string cfMedico, string patsumXml, string url, bool askPin, int timeout, string proxyServer, string proxyUser, string proxyPassword);

        /// <summary>
        /// Unlike the other lookups, this one takes idMedico alongside cfMedico.
        /// </summary>
        string GetLibrettoVaccinalePaziente(string cfMedico, string idMedico, string idPaziente, string url, bool askPin, int timeout, string proxyServer, string proxyUser, string proxyPassword);
    }
}

/*
 * Defines a dispatch-only COM contract with properties for debug settings, a count (ContaLettori)
 * and card presence, and methods that each return a string. Most methods end with the same group
 * of url, askPin, timeout and three proxy arguments, so connection settings are passed again on
 * every call.
 */
using System.Runtime.InteropServices;
using CalreMex;

namespace HealthCardInterop
{
	/// <summary>
	/// Exposed only through IDispatch, so late-bound clients resolve each member by dispatch ID at
	/// run time rather than through a vtable.
	/// </summary>
	[ComVisible(true)]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	internal interface IHealthCardGateway
	{
		bool Debug { get; set; }

		string Debugdir { get; set; }

		int ContaLettori { get; }

		bool CardPresent { get; }

		/// <summary>
		/// Callers bind the parameters by position.
		/// </summary>
		string GetCertificate(string cfMedico, bool askPin);

		/// <summary>
		/// stato crosses the COM boundary as its integer value, as set by StatoPazienti.
		/// </summary>
		string GetListaPazienti(string cfMedico, string dataInizio, string dataFine, StatoPazienti stato, string url, bool askPin, int timeout, string proxyServer, string proxyUser, string proxyPassword);

		string GetAnagraficaPaziente(string cfMedico, string cfPaziente, string sessoPaziente, string url, bool askPin, int timeout, string proxyServer, string proxyUser, string proxyPassword);

		string GetAnagraficaPazienteById(string cfMedico, string idPaziente, string url, bool askPin, int timeout, string proxyServer, string proxyUser, string proxyPassword);

		string GetEsenzioniPaziente(string cfMedico, string cfPaziente, string url, bool askPin, int timeout, string proxyServer, string proxyUser, string proxyPassword);

		string GetNre(string cfMedico, string tipo, string url, bool askPin, int timeout, string proxyServer, string proxyUser, string proxyPassword);

		string InviaPatientSummary(string cfMedico, string patsumXml, string url, bool askPin, int timeout, string proxyServer, string proxyUser, string proxyPassword);

		string GetLibrettoVaccinalePaziente(string cfMedico, string idMedico, string idPaziente, string url, bool askPin, int timeout, string proxyServer, string proxyUser, string proxyPassword);

		/// <summary>
		/// Takes only the XML, with no caller code, PIN prompt, timeout or proxy settings.
		/// </summary>
		string InviaSchedaValutazioneSanitaria(string xml);
	}
}

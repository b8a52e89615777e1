/*
 * Maps a region code to the client that requests lots for it, and adjusts the lot identifier sent
 * in the request. GetLottiClient sends nine listed regions and non-NRC Veneto to the national SAC
 * client. NRC Veneto, Bolzano and Umbria get a SAC client with a given or region-configured
 * endpoint, Piemonte and Liguria get their own classes, and any other code gets null.
 * GetInfoForLottiRequest does not call GetLottiClient; it only rewrites the identifier and a
 * counter.
 */
using System;

using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

using DAO.Millewin;


namespace Millennium.LottiNre.regionalizzazioni
{
	public static class GetLottoFactory
	{
		public const string ABRUZZO = "130";
		public const string BASILICATA = "170";
		public const string BOLZANO = "041";
		public const string CALABRIA = "180";
		public const string CAMPANIA = "150";
		public const string EMILIA_ROMAGNA = "080";
		public const string FRIULI_VENEZIA_GIULIA = "060";
		public const string LAZIO = "120";
		public const string LIGURIA = "070";
		public const string LOMBARDIA = "030";
		public const string MARCHE = "110";
		public const string MOLISE = "140";
		public const string PIEMONTE = "010";
		public const string PUGLIA = "160";
		public const string SARDEGNA = "200";
		public const string SICILIA = "190";
		public const string TORNERIX = "090";
		public const string TRENTO = "042";
		public const string UMBRIA = "100";
		public const string VALDAOSTA = "020";
		public const string VENETO = "050";


        /// <summary>
        /// region must not be null, because isSac calls Equals on it first. A code that matches no
        /// branch, such as LOMBARDIA "030", returns null.
        /// </summary>
        public static IGetLotto GetLottiClient(string region, string url, X509Certificate2 SSLClientCertificate, bool isNRC)
		{
			if (isSac(region))
			{
				return new GetLottoSAC(false);
			}
            else if (VENETO.Equals(region))
            {
                return isNRC ? new GetLottoSAC(url, SSLClientCertificate, true) : new GetLottoSAC(false);
            }

            else if (BOLZANO.Equals(region) || UMBRIA.Equals(region))
			{
				// An empty caller url falls back to the region's property. If that is empty too,
				// the GetLottoSAC constructor substitutes its national default.
				string urlRegione = null;
				if (string.IsNullOrEmpty(url))
				{
                    if (BOLZANO.Equals(region))
                    {
                        urlRegione = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "BOLZANO_NRE_url", region);
                    }
                    else if (UMBRIA.Equals(region))
                    {
                        urlRegione = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "UMBRIA_NRE_url", region);
                    }
                }
				else
				{
					urlRegione = url;
				}
				return new GetLottoSAC(urlRegione, null, false);
			}
			else
			{
				if (PIEMONTE.Equals(region))
				{
					return new GetLottoPiemonte();
				}
				if (LIGURIA.Equals(region))
				{
					return new GetLottoLiguria();
				}
			}
			return null;
		}

		public static string GetInfoForLottiRequest(string region, string identificativoLotti, bool isNRC, out int counter)
		{
			// counter stays 1 unless a rule below changes it. For example, UMBRIA "100" with "1"
			// returns "0" and counter 10. UMBRIA with "5", or VENETO with isNRC true, returns the
			// identifier unchanged with counter 1.
			counter = 1;
			if (PIEMONTE.Equals(region))
			{
				identificativoLotti = "1";
			}
			else if (identificativoLotti == "1" && UMBRIA.Equals(region))
			{
				identificativoLotti = "0";
				counter = 10;
			}
            else if (VENETO.Equals(region))
            {
                if (!isNRC)
                {
                    if (identificativoLotti == "1")
                    {
                        identificativoLotti = "0";
                        counter = 10;
                    }
                }

            }

            return identificativoLotti;
		}
		private static bool isSac(string region)
		{
			// Exact ordinal match against nine codes, so "130" gives true and "030" gives false.
			if (
				region.Equals(VALDAOSTA)
				|| region.Equals(MARCHE)
				|| region.Equals(LAZIO)
				|| region.Equals(ABRUZZO)
				|| region.Equals(MOLISE)
				|| region.Equals(CAMPANIA)
				|| region.Equals(BASILICATA)
				|| region.Equals(CALABRIA)
				|| region.Equals(SICILIA)
			)
            {
                return true;
            }

			return false;
		}
	}
}

/*
 * Plain data holder for one stored NRE batch or one cached NRE, filled and read by LottiNreManager
 * and its DAO.
 */
using System;

namespace Millennium.LottiNre
{
	public class Lotto
	{
		#region public

		public string Cf {get;set;}
		public DateTime Data {get;set;}
		public string CodRegione {get;set;}
		public string CodRagLotto {get;set;}
		public string IdentificativoLotto {get;set;}
		public string CodLotto {get;set;}
		public int MinProtocollo {get;set;}
		public int MaxProtocollo {get;set;}
		public int TotNre {get;set;}
		/// <summary>
		/// N counts NREs handed out; Protocollo and Nre hold the next protocol number and its NRE,
		/// both advanced by DammiNre.
		/// </summary>
		public int N {get;set;}
		public int Protocollo {get;set;}
		public string Nre {get;set;}
		public DateTime DataUpd {get;set;}

		#endregion
	}
}
